/*
 * Defines a terrain type: its textures, optional ramp and cliff slope sets, flags for wall, water,
 * bridge and building, particle and footstep classes, and movement speeds. LoadContent loads the
 * textures, then loads the nested slope sets under names suffixed "_cliff" and "_ramp".
 * LoadPostContent forwards only to those slope sets and does not call the base. GetTexture returns
 * the first texture, or null when there are none.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using System.Xml.Serialization;

namespace ArmadaData
{
    public class TerrainData : BaseData
    {
        public enum ParticleClasses
        {
            None,
            Dirt,
            Water,
            Sand,
            Snow
        }

        public enum FootstepClasses
        {
            Silent,
            Grass,
            Dirt,
            Stone,
            Mud,
            Wood,
            Sand,
            Snow,
            Water
        }

        [XmlArrayItem("Texture", typeof(DataTexture))]
        public DataList<DataTexture> Textures;
        public SlopeData Ramp;
        public SlopeData Cliff;
        public bool Wall;
        public bool Water;
        public bool Bridge;
        public DataReference<TerrainLayerData> TerrainLayer;
        public string AmbientSFX;

        public ParticleClasses ParticleClass;
        public int TerrainClass;
        [XmlArrayItem("Tile")]
        public DataList<Point2> Tiles = new DataList<Point2>();
        public bool CanBuild = true;

        public RGBAColor SaveColor = new RGBAColor();
        public RGBAColor MapColor;

        public FootstepClasses FootstepClass;

        private FInt _movementSpeed = (FInt)1;
        public FInt MovementSpeed { get => _movementSpeed; set {
                _movementSpeed = value;
                // Speeds within 0.35 of 1 path as if they were 1. With 1.3 PathingSpeed stays 1,
                // with 1.4 it becomes 1/1.4, about 0.71, and with 0.5 it becomes 2.
                if(FInt.Abs(value - FIntConst.OneF) > (FInt).35f)
                    _pathingSpeed = FIntConst.OneF / value;
                else
                    _pathingSpeed = (FInt)1;
            } }

        private FInt _pathingSpeed = (FInt)1;
        public FInt PathingSpeed { get => _pathingSpeed; }

        /// <summary>
        /// The integer value of FootstepClass, from Silent = 0 to Water = 8.
        /// </summary>
        [XmlIgnore]
        public int FootstepIndex { get => (int)FootstepClass; }

        public Point2 Pivot;
        public bool LockTo2x2Grid;

        public override bool IsGridEntity()
        {
            return true;
        }

        public static TerrainData GetData(string dataName)
        {
            return DataSet.Active.GetData<TerrainData>(dataName);
        }

        public override void LoadContent(ContentManager content, GraphicsDevice graphicsDevice, string name, DataSet set)
        {
            base.LoadContent(content, graphicsDevice, name, set);

            // Textures ends up as a new list holding the same DataTexture objects, each of them
            // loaded.
            DataList<DataTexture> loadedTextures = new DataList<DataTexture>();
            foreach (DataTexture t in Textures)
            {
                t.LoadContent();
                loadedTextures.Add(t);
            }

            // A terrain named "grass" loads its cliff set as "grass_cliff" and its ramp set as
            // "grass_ramp".
            if (Cliff != null)
                Cliff.LoadContent(content, graphicsDevice, name + "_cliff", set);
            if (Ramp != null)
                Ramp.LoadContent(content, graphicsDevice, name + "_ramp", set);
            Textures = loadedTextures;
        }

        /// <summary>
        /// The base LoadPostContent is not called; only the nested slope sets get the post-load
        /// step.
        /// </summary>
        public override void LoadPostContent(ContentManager content)
        {
            if (Cliff != null)
                Cliff.LoadPostContent(content);
            if (Ramp != null)
                Ramp.LoadPostContent(content);
        }

        public override DataTexture GetTexture()
        {
            if (Textures.Count == 0)
                return null;
            else
                return Textures[0];
        }
    }
}
