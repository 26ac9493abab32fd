/*
 * Describes map decoration such as props and scenery: movement blocking, shadows, reflections,
 * occupied tiles, a map color, ambient sound and wind wiggle ranges. LoadPostContent makes sure
 * the origin tile is in Tiles, and if no collision tiles were given it copies Tiles into
 * CollisionTiles. Decor is a grid entity but not a simulated object. Unlike actors, it is not
 * stenciled by default.
 */
using System;
using System.Xml.Serialization;
using ArmadaData;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace ArmadaData
{
    public class DecorData : EntityData
    {
        public bool BlockMovement = true;
        public bool ApplyShadow = true;
        public bool DrawReflection = true;
        public bool CanFlipHorizontal = true;
        public bool RemoveUnderStructure = true;
        public bool ProvidesConcealment;
        public bool VisibleInEditorOnly;

        public bool RemoveWhenBuiltOn
        {
            // Only non-blocking decor is removed when something is built on it.
            get { return BlockMovement == false; }
        }

        /// <summary>
        /// Tile offsets from the decor's origin; the origin is added on load if missing.
        /// </summary>
        [XmlArrayItem("Tile")]
        public DataList<Point2> Tiles = new DataList<Point2>();

        [XmlArrayItem("Tile")]
        public DataList<Point2> CollisionTiles = new DataList<Point2>();

        public RGBAColor MapColor = new RGBAColor();

		public string AmbientSFX;

        private bool _obscuresOtherEntities = false;
        public override bool ObscuresOtherEntities
        {
            get { return _obscuresOtherEntities; }
            set { _obscuresOtherEntities = value; }
        }

        /// <summary>
        /// Defaults to false, the reverse of actors.
        /// </summary>
        private bool _canBeStenciled = false;
        public override bool CanBeStenciled
        {
            get { return _canBeStenciled; }
            set { _canBeStenciled = value; }
        }

        public bool WiggleInWind = false;
        public float MinWiggleTime = 0.5f;
        public float MaxWiggleTime = 1.0f;
        /// <summary>
        /// Angles are in radians, from pi/10 to pi/5; the speed bounds below allow up to four full
        /// turns either way.
        /// </summary>
        public float MinWiggleAngle = MathHelper.Pi / 10.0f;
        public float MaxWiggleAngle = MathHelper.Pi / 5.0f;
        public float MinWiggleSpeed = -MathHelper.TwoPi * 4;
        public float MaxWiggleSpeed = MathHelper.TwoPi * 4;
        public string WiggleAudio;

        public override bool IsSimulatedObject()
        {
            return false;
        }

        public static DecorData GetData(string dataName)
        {
            return DataSet.Active.GetData<DecorData>(dataName);
        }

        public Rectangle GetBounds()
        {            
            // Starting at the origin keeps (0, 0) inside the bounds even if every tile lies to one
            // side.
            var min = Point2.Zero;
            var max = Point2.Zero;
            foreach (Point2 tile in Tiles)
            {
                min.X = Math.Min(min.X, tile.X);
                min.Z = Math.Min(min.Z, tile.Z);
                max.X = Math.Max(max.X, tile.X);
                max.Z = Math.Max(max.Z, tile.Z);
            }

            // Width and height are max minus min without adding 1; tiles (0,0) and (2,1) give
            // Rectangle(0, 0, 2, 1).
            return new Rectangle(min.X, min.Z, max.X - min.X, max.Z - min.Z);
        }

        public override void LoadPostContent(ContentManager content)
        {
            // Adds the origin tile before the collision copy, so it is included there too.
            if (Tiles.Contains(Point2.Zero) == false)
            {
                Tiles.Add(Point2.Zero);
            }

            // Only an empty list is replaced; collision tiles given in XML are kept as they are.
            if (CollisionTiles.Count == 0)
            {
                CollisionTiles = new DataList<Point2>();
                foreach (Point2 tile in Tiles)
                {
                    CollisionTiles.Add(tile);
                }
            }

            base.LoadPostContent(content);
        }

        public override bool IsGridEntity()
        {
            return true;
        }
    }
}
