/*
 * Entity data for a tile effect: its collision tiles, maximum spread distance, and editor-draw and
 * stacking flags, fetched by name from the active DataSet.
 */
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using System.Xml.Serialization;
using ArmadaData;

namespace ArmadaData
{
    public class TileEffectData : EntityData
    {
        [XmlArrayItem("Tile")]
        public DataList<Point2> CollisionTiles = new DataList<Point2>();

        public int MaxSpreadDistance;
        public bool OnlyDrawInEditor;
        public bool CanStack;

        public static TileEffectData GetData(string dataName)
        {
            return DataSet.Active.GetData<TileEffectData>(dataName);
        }

        public override void LoadContent(ContentManager content, GraphicsDevice graphicsDevice, string name, DataSet set)
        {
            base.LoadContent(content, graphicsDevice, name, set);
        }

        /// <summary>
        /// An empty override that does not call the base method, so no post-content step runs for
        /// this type.
        /// </summary>
        public override void LoadPostContent(ContentManager content)
        {
        }
    }
}
