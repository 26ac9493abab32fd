/*
 * Maps each slope direction to a list of textures. The map is read from XML through a simple
 * dictionary whose keys and values are parsed from strings by the nested converters. LoadContent
 * rebuilds every list with new DataTexture objects whose Path is Directory and loads them.
 * GetTexture then picks one texture by slope type, wrapping the index.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace ArmadaData
{
    public class SlopeData : BaseData
    {
        public class SlopeTypeConverter : SimpleDictionaryConverter<SlopeType>
        {
            public override SlopeType ConvertFromString(string src)
            {
                SlopeType slopeType;
                // The parse ignores case, so "northeast" matches NorthEast; a string that does not
                // parse becomes North.
                if (Enum.TryParse<SlopeType>(src, true, out slopeType))
                    return slopeType;
                return SlopeType.North;
            }
        }

        public class DataTextureListConverter : SimpleDictionaryConverter<DataList<DataTexture>>
        {
            public override DataList<DataTexture> ConvertFromString(string src)
            {
                // Each entry is cut down to its file name without directory or extension but is
                // not trimmed, so "cliffs/a.png, b.png" gives the names "a" and " b".
                string[] textureNames = src.Split(',');

                DataList<DataTexture> textures = new DataList<DataTexture>();
                foreach (string texName in textureNames)
                {
                    DataTexture tex = new DataTexture();
                    tex.Name = System.IO.Path.GetFileNameWithoutExtension(texName);
                    textures.Add(tex);
                }

                return textures;
            }
        }

        public class DataTextureConverter : SimpleDictionaryConverter<DataTexture>
        {
            public override DataTexture ConvertFromString(string src)
            {
                DataTexture tex = new DataTexture();
                // A single texture gets the same reduction, so "slopes/ramp.png" becomes "ramp".
                tex.Name = System.IO.Path.GetFileNameWithoutExtension(src);
                return tex;
            }
        }

        public enum SlopeType
        {
            Flat,
            North,
            East,
            South,
            West,
            NorthEast,
            SouthEast,
            SouthWest,
            NorthWest,
            NorthEastCorner,
            SouthEastCorner,
            SouthWestCorner,
            NorthWestCorner,
            Invalid
        }

        public string Directory;

        public SerializableDictionarySimple<SlopeType, DataList<DataTexture>, SlopeTypeConverter, DataTextureListConverter> Slopes = new SerializableDictionarySimple<SlopeType, DataList<DataTexture>, SlopeTypeConverter, DataTextureListConverter>();

        public override bool IsGridEntity()
        {
            return true;
        }

        public override void LoadContent(ContentManager content, GraphicsDevice graphicsDevice, string name, DataSet set)
        {
            base.LoadContent(content, graphicsDevice, name, set);

            // A fresh dictionary is built rather than editing Slopes while it is being enumerated.
            var newSlopes = new SerializableDictionarySimple<SlopeType, DataList<DataTexture>, SlopeTypeConverter, DataTextureListConverter>();
            foreach (KeyValuePair<SlopeType, DataList<DataTexture>> tex in Slopes)
            {
                DataList<DataTexture> newTextures = new DataList<DataTexture>();
                
                foreach (DataTexture t in tex.Value)
                {
                    // The converters set only Name, so a texture is rebuilt from that name and
                    // from Directory as its Path.
                    DataTexture newTex = new DataTexture();
                    newTex.Name = t.Name;
                    newTex.Path = Directory;
                    newTex.LoadContent();
                    newTextures.Add(newTex);
                }

                newSlopes.Add(tex.Key, newTextures);
                // Reassigning Slopes here does not disturb the running foreach, which holds the
                // original dictionary's enumerator; after the last entry Slopes holds every
                // rebuilt list. When Slopes is empty it is left unchanged.
                Slopes = newSlopes;
            }
        }

        /// <summary>
        /// The empty override means the base post-load step is skipped.
        /// </summary>
        public override void LoadPostContent(ContentManager content)
        {
        }

        public Texture2D GetTexture(SlopeType slopeType, int index = 0)
        {
            DataList<DataTexture> textureList;
            if (Slopes.TryGetValue(slopeType, out textureList) == false)
                return null;
            // Returns null for a slope type with no entry; otherwise the index wraps, so with 3
            // textures an index of 7 picks textures[1].
            return textureList[index % textureList.Count].Get().Texture;
        }
    }
}
