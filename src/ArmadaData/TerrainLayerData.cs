/*
 * Describes one terrain layer read from data. It holds elevation, layer index, water flags, mask
 * blur and noise perturbation settings, and a list of textures, each of which is loaded during
 * LoadContent.
 */
using ArmadaData;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace ArmadaData
{
    public class TerrainLayerData : BaseData
    {
        public int Elevation = -1;
        /// <summary>
        /// Applies to Textures despite the blank line between them, so each list item is read from
        /// a Texture element.
        /// </summary>
        [XmlArrayItem(typeof(DataTexture), ElementName = "Texture")]

        public List<DataTexture> Textures = new DataList<DataTexture>();

        public int Layer;
        public bool Ramp;
        public bool Water;
        public bool DeepWater;
        public bool Reflective;

        public int MaskBlurRadius;
        public float MaskBlurAmount;
        public int MaskBlurIterations;
        public float MaskThreshold;

        public DataTexture NoiseTexture;
        public FPoint PerturbTextureOffset;
        public float PerturbDistance;

        public static TerrainLayerData GetData(string dataName)
        {
            return DataSet.Active.GetData<TerrainLayerData>(dataName);
        }

        public override void LoadContent(ContentManager content, GraphicsDevice graphicsDevice, string name, DataSet set)
        {
            base.LoadContent(content, graphicsDevice, name, set);

            // Each texture is loaded in order and moved into a new DataList, which then replaces
            // Textures. The texture objects and their order are unchanged.
            DataList<DataTexture> newTextures = new DataList<DataTexture>();
            foreach (DataTexture tex in Textures)
            {
                tex.LoadContent();
                newTextures.Add(tex);
            }
            Textures = newTextures;
        }
    }
}
