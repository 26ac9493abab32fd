/*
 * Defines a structure that is built on the grid, covering deck placement, tier and costs,
 * footprint tiles, portraits, selling rules and movement speeds. LoadContent fills unset costs,
 * times and health from the balance tables for its Tier and scales the collision radii by Tier.
 * LoadPostContent then completes the footprint, links a produced actor back to this structure and
 * localizes the text fields; it reads Tier again for the actor's MaxHeals. The other methods
 * derive portrait sizing, traits, bounds, costs and deck ordering from these fields and from the
 * production behavior.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace ArmadaData
{
    [Serializable]
    public class StructureData : BuildableData
    {
        public bool CanBeInDeck;
        public int DeckIndex;
        public int Tier;
        public bool IsSpell;
        public int MaxUpgradeLevel;
        public int BuildCost;
        public int Cooldown;
        public bool StartsUnlocked;
        public int CostToUnlock;
        public bool DiscoverMessage;
        
        public bool CanQueue;
        public bool BlockMovement;
        public bool BlockMovementWhileOperational;
        public bool BlockAir;

        public bool Refinery;
        public bool BurrowTarget;
        public bool Signpost;
        public bool Gate;
        public bool MustBuildNextToHQ;

        public bool BuildOnMineral;

        public bool RevealOnDeath;
        public bool RevealUnitType;

        /// <summary>
        /// Both speed fields start at 1, so PathingSpeed matches MovementSpeed until the setter
        /// runs.
        /// </summary>
        private FInt _movementSpeed = (FInt)1;
        public FInt MovementSpeed { get => _movementSpeed;
            set
            {
                _movementSpeed = value;
                // PathingSpeed always holds the reciprocal: a MovementSpeed of 2 gives a
                // PathingSpeed of 0.5.
                _pathingSpeed = (FIntConst.OneF / value);
            } 
        }

        private FInt _pathingSpeed = (FInt)1;
        public FInt PathingSpeed { get => _pathingSpeed; }

        public FInt StandingHeight;
        public string LongName = "";
        public DataTexture Portrait;
        public DataTexture PortraitHueMask;
        public DataTexture SmallPortrait;
        public DataTexture SmallPortraitHueMask;
        public DataTexture MenuPortrait;
        public DataTexture MenuPortraitHueMask;
        public Point2 PortraitOffset;
        public Point2 SmallPortraitOffset;
        public Point2 ADPortraitOffset;

        public string StrategyHint = "";
        public string TraitList = "";
        public bool CanSellInProgress = true;
        public FInt SellInProgressReturn = (FInt)1;
        public FInt SellCompleteReturn = (FInt)1;
        public FInt StartBuildHealth = (FInt).15f;
        public FInt BuildHealTime = (FInt)1.0f;

        [XmlArrayItem("Tile")]
        public DataList<Point2> Tiles = new DataList<Point2>();

        [XmlArrayItem("Tile")]
        public DataList<Point2> CollisionTiles;
        
        public DataTexture PogTexture;
        public DataTexture PogTint;
        public Point2 SpawnOffset;
        public bool ShowPog = true;

        public float ADPortraitScale = 1f;

        private bool _obscuresOtherEntities;
        /// <summary>
        /// These overrides use this class's own backing fields, which are separate from the private
        /// fields in EntityData.
        /// </summary>
        public override bool ObscuresOtherEntities { get { return _obscuresOtherEntities; } set { _obscuresOtherEntities = value; } }

        private bool _canBeStenciled;
        public override bool CanBeStenciled { get { return _canBeStenciled; } set { _canBeStenciled = value; } }

        public static StructureData GetData(string dataName)
        {
            // The name is lowercased before lookup, so "Barracks" and "barracks" resolve to the
            // same entry.
            return DataSet.Active.GetData<StructureData>(dataName.ToLower());
        }

        public override bool IsGridEntity()
        {
            return true;
        }

        public override void LoadContent(ContentManager content, GraphicsDevice graphicsDevice, string name, DataSet set)
        {
            base.LoadContent(content, graphicsDevice, name, set);

            // At Tier 0 every value stays as the XML gave it. At a higher tier, values left at
            // zero are taken from the balance tables indexed by Tier, and both radii are
            // multiplied by Tier, so Tier 2 doubles them.
            if (Tier > 0)
            {
                if (BuildCost == 0)
                    BuildCost = DataSet.Active.BalanceData.BuildCost[Tier];

                if (ProductionCost == 0)
                    ProductionCost = DataSet.Active.BalanceData.ProductionCost[Tier];

                // ProductionTime treats a negative value as unset, so an explicit 0 is kept.
                if (ProductionTime < 0)
                    ProductionTime = DataSet.Active.BalanceData.ProductionTime[Tier];
                
                if (BuildTime == 0)
                    BuildTime = DataSet.Active.BalanceData.BuildTime[Tier];

                if (Health == 0)
                    Health = DataSet.Active.BalanceData.WarrenHealth[Tier];

                CollisionRadiusSoft *= Tier;
                CollisionRadiusHard *= Tier;
            }
        }

        public override void LoadPostContent(ContentManager content)
        {
            base.LoadPostContent(content);

            // The origin tile is always part of the footprint, whatever the XML lists.
            if (!Tiles.Contains(Point2.Zero))
            {
                Tiles.Add(Point2.Zero);
            }
            
            // With no collision tiles given, the collision footprint is a separate copy of Tiles.
            if(CollisionTiles.Count == 0)
            {
                CollisionTiles = new DataList<Point2>();
                foreach (Point2 p in Tiles)
                {
                    CollisionTiles.Add(p);
                }
            }

            // The produced actor gets a back-reference to this structure and its MaxHeals from the
            // table row for this Tier. The actor's CanProxy is ORed in, so the structure can proxy
            // if either one can.
            if(GetBehavior<BehaviorDataProduction>() != null)
            { 
                ActorData aData = GetBehavior<BehaviorDataProduction>().GetProductionData() as ActorData;

                if(aData != null)
                {
                    aData.ProductionFacility = this;
                    aData.MaxHeals = DataSet.Active.BalanceData.MaxHeals[Tier];
                    CanProxy |= aData.CanProxy;
                }
            }

            // After this step the text fields hold localized strings, not their lookup keys.
            LongName = Localization.Get(LongName, "");
            Description = Localization.Get(Description, "");
            TraitList = Localization.Get(TraitList, "");
        }

        /// <summary>
        /// Picks the last sprite of the structure, or returns empty results when there is none. A
        /// producing structure uses its actor's last non-decal sprite instead. The first frame is
        /// then scaled to fit maxSize while keeping its aspect ratio: a 100x50 frame in a 64x64 box
        /// takes the width branch and gives 64x32, using integer division.
        /// </summary>
        public void GetPortraitInfo(Point maxSize, out Texture2D tex, out Point destSize, out Rectangle srcRectangle)
        {
            BehaviorDataProduction p = GetBehavior<BehaviorDataProduction>();
            SpriteData s = null;
            tex = null;

            // The loop leaves s on the last sprite, so later sprites take precedence.
            foreach (SpriteData t in Sprites)
                s = t;

            if(s == null)
            {
                tex = null;
                destSize = new Point();
                srcRectangle = new Rectangle();
                return;
            }

            if (p != null && p.GetProductionData() is ActorData)
            {
                SpriteData ps = null;
                foreach (SpriteData t in (p.GetProductionData() as ActorData).Sprites)
                {
                    // Decal sprites are skipped, and the last non-decal sprite wins.
                    if (t.IsDecal == false)
                        ps = t;
                }

                if (ps != null)
                {
                    tex = ps.Texture.Get().Texture;
                    s = ps;
                }
            }

            if(s != null)
            {
                tex = s.Texture.Get().Texture;
                srcRectangle = s.GetFrameRect(0);
            }
            else
            {
                srcRectangle = new Rectangle(0, 0, tex.Width, tex.Height);
            }

            if ((float)srcRectangle.Width / maxSize.X > (float)srcRectangle.Height / maxSize.Y)
            {
                destSize.X = maxSize.X;
                destSize.Y = srcRectangle.Height * maxSize.X / srcRectangle.Width;
            }
            else
            {
                destSize.Y = maxSize.Y;
                destSize.X = srcRectangle.Width * maxSize.Y / srcRectangle.Height;
            }
        }

        /// <summary>
        /// A producing structure reports the traits of the actor it produces; otherwise it reports
        /// its own.
        /// </summary>
        public DataList<Entities.TraitData> GetTraits()
        {
            BehaviorDataProduction p = GetBehavior<BehaviorDataProduction>();
            if (p != null && p.GetProductionData() is ActorData)
                return (p.GetProductionData() as ActorData).TraitDatas;

            return TraitDatas;
        }

        /// <summary>
        /// Seeded with Point2.Zero, so the rectangle always contains the origin; tiles (0,0) and
        /// (1,1) give Rectangle(0, 0, 1, 1).
        /// </summary>
        public Rectangle GetBounds()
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

            return new Rectangle(min.X, min.Z, max.X - min.X, max.Z - min.Z);   
        }

        public Rectangle GetCollisionBounds()
        {
            // Unlike MineralData.GetCollisionBounds, this is seeded with the origin, so the origin
            // always lies inside the result.
            Point2 min = Point2.Zero;
            Point2 max = Point2.Zero;


            foreach (Point2 p in CollisionTiles)
            {
                min.X = Math.Min(min.X, p.X);
                min.Z = Math.Min(min.Z, p.Z);
                max.X = Math.Max(max.X, p.X);
                max.Z = Math.Max(max.Z, p.Z);
            }

            return new Rectangle(min.X, min.Z, max.X - min.X, max.Z - min.Z);
        }

        public int GetProductionCost()
        {
            // Summoning or life-linked structures charge BuildCost; all others charge
            // ProductionCost.
            if ((GetBehavior<BehaviorDataProduction>() != null && GetBehavior<BehaviorDataProduction>().Summon) || LifeLinked)
                return BuildCost;
            return ProductionCost;
        }

        public int GetMaxProductionCost()
        {
            BehaviorDataProduction pData = GetBehavior<BehaviorDataProduction>();
            if (pData != null)
                return GetProductionCost() * pData.MaxSpawnedAtOnce;
            else
                return GetProductionCost();
        }

        /// <summary>
        /// The index is the DeckIndex field, not the structure's position in GetValidDeckItems.
        /// </summary>
        public static int GetStructureIndex(StructureData data)
        {
            return data.DeckIndex;
        }

        public static StructureData GetDeckItem(int structureIndex)
        {
            // Find returns null when no deck item has this index; when several share it, the first
            // one in sorted order wins.
            return GetValidDeckItems().Find(s => s.DeckIndex == structureIndex);
        }

        public static List<StructureData> GetValidDeckItems()
        {
            List<StructureData> validItems = DataSet.Active.GetAllData<StructureData>().Where(s => s.CanBeInDeck).ToList();

            // Sorts by DeckIndex ascending, then BuildCost ascending, then name; two items at
            // DeckIndex 2 costing 100 and 50 come out with the 50 one first.
            validItems.Sort((a, b) =>
            {
                if (a.DeckIndex == b.DeckIndex)
                {
                    if (a.BuildCost != b.BuildCost)
                        return a.BuildCost - b.BuildCost;

                    return a.GetName().CompareTo(b.GetName());
                }
                return a.DeckIndex - b.DeckIndex;
            });
            return validItems;
        }

        /// <summary>
        /// Calling Get forces the four main portrait textures to load; the menu portraits are not
        /// included.
        /// </summary>
        public void CachePortraits()
        {
            Portrait.Get();
            PortraitHueMask.Get();
            SmallPortrait.Get();
            SmallPortraitHueMask.Get();
        }

    }
}
