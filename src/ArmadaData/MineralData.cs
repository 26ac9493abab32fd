/*
 * Defines a mineral deposit that sits on the grid, with its occupied tiles, collision tiles, map
 * color and an optional structure reference. LoadContent computes Bounds from Tiles.
 * LoadPostContent then makes sure the origin tile is listed, and copies Tiles into CollisionTiles
 * when none were given. GetBounds and GetCollisionBounds both reduce a tile list to a rectangle of
 * minimum corner and extent.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Linq;
using System.Xml.Serialization;

namespace ArmadaData
{
    public class MineralData : EntityData
    {
        public int StartingMinerals;
        [XmlArrayItem("Tile")]
        public DataList<Point2> Tiles = new DataList<Point2>();
        public DataReference<StructureData> Structure;
        public RGBAColor MapColor = new RGBAColor();
        public DataTexture Icon;
        public bool IsPhysicsMineral;
        public RGBAColor DeadFarmColor;
        public bool BlockMovement;
        public int BuildRange;

        [XmlArrayItem("Tile")]
        public DataList<Point2> CollisionTiles;
        [XmlIgnore]
        public Rectangle Bounds;

        public static MineralData GetData(string dataName)
        {
            return DataSet.Active.GetData<MineralData>(dataName);
        }

        public override bool IsGridEntity()
        {
            return true;
        }

        public override void LoadContent(ContentManager content, GraphicsDevice graphicsDevice, string name, DataSet set)
        {
            base.LoadContent(content, graphicsDevice, name, set);

            Icon.LoadContent();

            // Bounds is computed before LoadPostContent adds the origin tile, but GetBounds seeds
            // its minimum and maximum with Point2.Zero, so the origin always lies inside the
            // rectangle anyway.
            Bounds = GetBounds();
        }

        public override void LoadPostContent(ContentManager content)
        {
            base.LoadPostContent(content);

            if(!Tiles.Contains(Point2.Zero))
            {
                Tiles.Add(Point2.Zero);
            }

            // CollisionTiles has no initializer, but XmlSerializer gives it an empty list when
            // the data omits the element.
            if(CollisionTiles.Count == 0)
            {
                // A new list is filled one element at a time, so later changes to CollisionTiles
                // leave Tiles untouched.
                CollisionTiles = new DataList<Point2>();
                foreach (Point2 p in Tiles)
                {
                    CollisionTiles.Add(p);
                }
            }
        }

        private Rectangle GetBounds()
        {
            Point2 min = Point2.Zero;
            Point2 max = Point2.Zero;


            foreach (Point2 p in Tiles)
            {
                min.X = Math.Min(min.X, p.X);
                min.Z = Math.Min(min.Z, p.Z);
                max.X = Math.Max(max.X, p.X);
                max.Z = Math.Max(max.Z, p.Z);
            }

            // Width and height are max minus min, not tile counts; tiles (-1,0) and (1,2) give
            // Rectangle(-1, 0, 2, 2), although the footprint spans 3 tiles each way.
            return new Rectangle(min.X, min.Z, max.X - min.X, max.Z - min.Z);
        }

        public Rectangle GetCollisionBounds()
        {
            // Unlike GetBounds, this is seeded from the first collision tile instead of the
            // origin, so tiles (2,2) and (3,3) give Rectangle(2, 2, 1, 1), which does not contain
            // (0,0).
            Point2 min = CollisionTiles.FirstOrDefault();
            Point2 max = CollisionTiles.FirstOrDefault();


            foreach (Point2 p in CollisionTiles)
            {
                min.X = Math.Min(min.X, p.X);
                min.Z = Math.Min(min.Z, p.Z);
                max.X = Math.Max(max.X, p.X);
                max.Z = Math.Max(max.Z, p.Z);
            }

            return new Rectangle(min.X, min.Z, max.X - min.X, max.Z - min.Z);
        }
    }
}
