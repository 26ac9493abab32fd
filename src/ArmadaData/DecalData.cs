/*
 * Describes a decal: a lifetime with variance, a list of textures, a key list and a sprite. It is
 * not a simulated object. LoadContent loads every texture, then calls Keys.LoadContent, so the XML
 * must supply Keys. Post-load adds nothing beyond the base.
 */
using System.Xml.Serialization;
using ArmadaData;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace ArmadaData
{
    public class DecalData : BaseData
    {
        public FInt Lifetime;

        public FInt LifetimeVariance;

        [XmlArrayItem(typeof(DataTexture), ElementName = "Texture")]
        public DataList<DataTexture> Textures = new DataList<DataTexture>();

        public KeyList Keys;

        public SpriteData Sprite; 

        public static DecalData GetData(string dataName)
        {
            return DataSet.Active.GetData<DecalData>(dataName);
        }

        public override bool IsSimulatedObject()
        {
            return false;
        }

        public override void LoadContent(ContentManager content, GraphicsDevice graphicsDevice, string name, DataSet set)
        {
            base.LoadContent(content, graphicsDevice, name, set);
            // Each texture is loaded and copied into a fresh list in the same order, which then
            // replaces the field.
            var textures = new DataList<DataTexture>();
            foreach (DataTexture texture in Textures)
            {
                texture.LoadContent();
                textures.Add(texture);
            }
            Textures = textures;
            // Assumes Keys was deserialized; the field has no default instance.
            Keys.LoadContent();
        }

        public override void LoadPostContent(ContentManager content)
        {
            base.LoadPostContent(content);
        }

    }
}
