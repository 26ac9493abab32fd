/*
 * Defines a light as an entity with a key list and a lifetime that can vary. LoadContent runs the
 * entity loading first and then loads Keys. LoadPostContent is overridden with an empty body, so
 * the base post-load step never runs for lights.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using System.Xml.Serialization;

namespace ArmadaData
{
    public class LightData : EntityData
    {
        public KeyList Keys;
        public FInt Lifetime;
        public int LifetimeVariance;

        public static LightData GetData(string dataName)
        {
            return DataSet.Active.GetData<LightData>(dataName);
        }

        public override void LoadContent(ContentManager content, GraphicsDevice graphicsDevice, string name, DataSet set)
        {
            base.LoadContent(content, graphicsDevice, name, set);
            Keys.LoadContent();
        }

        public override void LoadPostContent(ContentManager content)
        {
        }
    }
}
