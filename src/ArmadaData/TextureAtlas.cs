/*
 * Loads a sprite atlas: a texture plus a text file mapping names to source rectangles. Init caches
 * atlases by map file name in the static All dictionary, and Reset empties that cache.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ArmadaData;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Armada
{
    public class TextureAtlas
    {
        private DataTexture _texture;
        public static TextureAtlas Init(string mapFile)
        {
            TextureAtlas atlas;
            if (All.TryGetValue(mapFile, out atlas))
            {
                return atlas;
            }

            atlas = new TextureAtlas(mapFile);
            All.Add(mapFile, atlas);

            return atlas;
        }
        public static void Reset()
        {
            All = new Dictionary<string, TextureAtlas>();
        }
        public Texture2D Get()
        {
            return _texture.Get(true).Texture;
        }

        /// <summary>
        /// An unknown name returns an empty Rectangle at 0,0 with zero size, not an error.
        /// </summary>
        public Rectangle GetRect(string index)
        {
            if (_srcRectangles.ContainsKey(index))
            {
                return _srcRectangles[index];
            }
            return new Rectangle();
        }
        private Dictionary<string, Rectangle> _srcRectangles = new Dictionary<string, Rectangle>();
        public static Dictionary<string, TextureAtlas> All = new Dictionary<string, TextureAtlas>();

        /// <summary>
        /// Reads the .txt next to the mod's .png. Each line has the form "name = x y width height".
        /// A line without '=' or with fewer than four numbers throws, and a repeated name throws on
        /// Dictionary.Add.
        /// </summary>
        public TextureAtlas(string mapFile)
        {
            var mapPath = Filesystem.GetModFile(Path.Combine("textures", mapFile + ".png"));
            _texture = new DataTexture(Path.Combine(Path.GetDirectoryName(mapFile), Path.GetFileNameWithoutExtension(mapFile)));

            string file = mapPath.Replace(".png", ".txt");
            var stream = File.OpenRead(file);
            using (var sr = new StreamReader(stream))
            {
                while (!sr.EndOfStream)
                {
                    var line = sr.ReadLine();
                    var lineSplit = line.Split('=');
                    var vals = lineSplit[1].Trim().Split(' ');
                    var newRect = new Rectangle(int.Parse(vals[0]), int.Parse(vals[1]),
                                                int.Parse(vals[2]), int.Parse(vals[3]));
                    _srcRectangles.Add(lineSplit[0].Trim(), newRect);
                }
            }
        }
    }
}
