/*
 * Tunable settings for procedural map generation: team layout, size and count ranges, fairness
 * weights, terrain and decor references, and forest, lake, river and road parameters. Instances
 * are fetched by name from the active DataSet through GetData. When XML is read, the forest
 * subclass is chosen by element name. Clone gives a shallow copy, except that the Forests list and
 * each forest entry are copied, so forest settings on the copy can change without touching the
 * source.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace ArmadaData.Entities
{
    /// <summary>
    /// Implements ICloneable through Clone below, which copies Forests one level deeper than every
    /// other member.
    /// </summary>
    public class WorldGenData : BaseData, ICloneable
    {
        public enum TeamConfig : byte
        {
            FFA_2P,
            FFA_3P,
            FFA_4P,
            Team_2v2,
            Team_2v1,
            Team_3v1,

            /// <summary>
            /// Equals 6, the count of the layouts above it, because members number from zero.
            /// Neither sentinel has an entry in the slot tables.
            /// </summary>
            NUM_TEAM_CONFIGURATIONS,
            /// <summary>
            /// Set explicitly to 3, because three bits hold 0 to 7, which covers the six layouts
            /// and the count value.
            /// </summary>
            NUM_BITS = 3
        }

        /// <summary>
        /// The key into both slot tables below.
        /// </summary>
        public TeamConfig TeamConfiguration;
        /// <summary>
        /// Total player slots per layout. Each value equals the sum of the matching
        /// TeamConfigNumSlotsByTeam array, for example Team_2v1 is 3 = 2 + 1, so editing one table
        /// means editing the other.
        /// </summary>
        public static Dictionary< TeamConfig, int > TeamConfigNumSlots = new Dictionary<TeamConfig, int>
        {
            { TeamConfig.FFA_2P, 2 },
            { TeamConfig.FFA_3P, 3 },
            { TeamConfig.FFA_4P, 4 },
            { TeamConfig.Team_2v2, 4 },
            { TeamConfig.Team_2v1, 3 },
            { TeamConfig.Team_3v1, 4 }
        };
        /// <summary>
        /// Players per team, with one array element per team, so the array length is the team
        /// count. FFA_4P has four teams of one, and Team_3v1 has a team of three and a team of one.
        /// The field is static, so a change here is seen by every instance.
        /// </summary>
        public static Dictionary<TeamConfig, int[]> TeamConfigNumSlotsByTeam = new Dictionary<TeamConfig, int[]>
        {
            { TeamConfig.FFA_2P, new int[] { 1, 1 } },
            { TeamConfig.FFA_3P, new int[] { 1, 1, 1 } },
            { TeamConfig.FFA_4P, new int[] { 1, 1, 1, 1 } },
            { TeamConfig.Team_2v2, new int[] { 2, 2 } },
            { TeamConfig.Team_2v1, new int[] { 2, 1 } },
            { TeamConfig.Team_3v1, new int[] { 3, 1 } }
        };


        public WeatherData.ClimateType Climate;

        // world dimensions must be in increments of 10
        public Point2 WorldDimensions = new Point2( 80, 80 );
        /// <summary>
        /// WorldDimensions defaults to 80 by 80, which keeps the multiple-of-ten rule above. These
        /// bounds have no defaults and read as zero unless loaded.
        /// </summary>
        public Point2 DimensionsMin;
        public Point2 DimensionsMax;

        // units cannot path within this many sectors of the map edge
        public int SectorMargin = 2;

        // spawn bases per sector.  1 or 2, preferably 1
        public Point2 SectorsMin;
        /// <summary>
        /// Upper bound paired with SectorsMin. Neither has a default.
        /// </summary>
        public Point2 SectorsMax;

        /// <summary>
        /// Both default to zero. Nothing in this class checks that Min does not exceed Max, here or
        /// in the other Min/Max pairs.
        /// </summary>
        public int BaseCountMin;
        public int BaseCountMax;
        // verify that we met a minimum fairness level
        public FInt FairnessSpawnNearEnemyImportance = (FInt)0.5;
        public FInt FairnessExpansionsPerTeamImportance = (FInt)0.5;
        public FInt FairnessAverageExpansionDistanceImportance = (FInt)0.75;
        /// <summary>
        /// 0.075f is a float literal, while its neighbours are doubles. The FInt cast decides how
        /// exactly each fraction is stored.
        /// </summary>
        public FInt FairnessElevationImportance = (FInt)0.075f;
        public FInt FairnessTeammateProximityImportance = (FInt)0.85f;
        public FInt FairnessBestNaturalImportance = (FInt)0.5;
        public FInt FairnessBestNaturalMinEquality = (FInt)0.75;
        /// <summary>
        /// An integer distance, unlike the FInt weights above, and it defaults to 50.
        /// </summary>
        public int FairnessMaxNaturalDistance = 50;

        public int CampsiteCountMin;
        public int CampsiteCountMax;

        /// <summary>
        /// Plain integer weights with no defaults, so they are zero unless the data sets them.
        /// </summary>
        public int EdgeOfMapImportance;
        public int ProximityToEnemyImportance;
        public int ProximityToFriendlyImportance;

        /// <summary>
        /// Read from WeatherChance elements, each pairing an integer Chance with a weather
        /// reference. Starts empty.
        /// </summary>
        [System.Xml.Serialization.XmlArrayItem("WeatherChance")]
        public List<WeatherChance> WeatherTypes = new List<WeatherChance>();

        /// <summary>
        /// Elevation layers kept in list order, with each element named Layer.
        /// </summary>
        [System.Xml.Serialization.XmlArrayItem("Layer")]
        public List<DataReference<TerrainLayerData>> TerrainElevationLayers = new List<DataReference<TerrainLayerData>>();

        /// <summary>
        /// Each default is looked up by name every time an instance is constructed, before any
        /// loaded values replace it.
        /// </summary>
        public DataReference<TerrainLayerData> TerrainShoreline = new DataReference<TerrainLayerData>( TerrainLayerData.GetData( "autumn_watershore" ) );
        public DataReference<TerrainLayerData> TerrainShallowWater = new DataReference<TerrainLayerData>( TerrainLayerData.GetData( "autumn_water1" ) );
        public DataReference<TerrainLayerData> TerrainMediumWater = new DataReference<TerrainLayerData>( TerrainLayerData.GetData( "autumn_water2" ) );
        public DataReference<TerrainLayerData> TerrainDeepWater = new DataReference<TerrainLayerData>( TerrainLayerData.GetData( "autumn_water3" ) );
        public DataReference<TerrainLayerData> TerrainRamp = new DataReference<TerrainLayerData>( TerrainLayerData.GetData( "autumn_layer_ramp" ) );

        /// <summary>
        /// The terrain defaults are likewise looked up by name through TerrainData.GetData for
        /// every new instance.
        /// </summary>
        public DataReference<TerrainData> TerrainDefault = new DataReference<TerrainData>( TerrainData.GetData( "grass" ) );
        public DataReference<TerrainData> TerrainOutOfBounds = new DataReference<TerrainData>( TerrainData.GetData( "impassable" ) );
        public DataReference<TerrainData> TerrainRampNatural = new DataReference<TerrainData>( TerrainData.GetData( "grass_ramp" ) );
        public DataReference<TerrainData> TerrainRampConstructed = new DataReference<TerrainData>( TerrainData.GetData( "stone_ramp" ) );
        public DataReference<TerrainData> TerrainCliffNatural = new DataReference<TerrainData>( TerrainData.GetData( "grass_cliff" ) );
        public DataReference<TerrainData> TerrainCliffConstructed = new DataReference<TerrainData>( TerrainData.GetData( "stone_cliff" ) );
        public DataReference<TerrainData> TerrainRoad = new DataReference<TerrainData>( TerrainData.GetData( "cobblestone" ) );
        public DataReference<TerrainData> TerrainWater = new DataReference<TerrainData>( TerrainData.GetData( "water" ) );
        public DataReference<TerrainData> TerrainBridge = new DataReference<TerrainData>( TerrainData.GetData( "bridge" ) );

        /// <summary>
        /// The default filler decor, resolved by name in the same way as the terrain references.
        /// </summary>
        public DataReference<DecorData> FillerDecor = new DataReference<DecorData>( DecorData.GetData( "autumn_rocks" ) );

        [System.Xml.Serialization.XmlArrayItem("Decor")]
        public List<DataReference<DecorData>> MapEdgeDecor = new List<DataReference<DecorData>>();

        /// <summary>
        /// Block names stored as plain strings. These lists have no initializer, so they stay null
        /// unless the data supplies them.
        /// </summary>
        [System.Xml.Serialization.XmlArrayItem("Block")]
        public DataList<string> SpawnBases;
        [System.Xml.Serialization.XmlArrayItem("Block")]
        public DataList<string> ExpansionBases;
        [System.Xml.Serialization.XmlArrayItem("Block")]
        public DataList<string> Campsites;

        /// <summary>
        /// A list of Point2 entries, null until loaded.
        /// </summary>
        [System.Xml.Serialization.XmlArrayItem("ElevationChance")]
        public DataList<Point2> ElevationChances;

        public bool KeepBlocksInPlayableArea;
        public bool UseCabins;

        public bool SoftenBaseElevations;

        /// <summary>
        /// FInt thresholds with no defaults, so they are zero unless loaded.
        /// </summary>
        public FInt MinEnemyDistance;
        public FInt FairnessMin;
        public FInt FairnessThresholdReductionPerFailure;

        public FInt ChanceOfStone;

        public int GeologyIterations;
        public int GeologyRadiusMin;
        public int GeologyRadiusMax;

        public int RampsMin;
        public int RampsMax;

        public int LakesMin;
        public int LakesMax;

        public int LakeSizeMin;
        public int LakeSizeMax;

        public int RiversMin;
        public int RiversMax;

        public int RiverSizeMin;
        public int RiverSizeMax;

        /// <summary>
        /// One weighted weather option, with Chance as an integer read from the data.
        /// </summary>
        public class WeatherChance
        {
            public int Chance;
            public DataReference<WeatherData> Weather;
        }

        /// <summary>
        /// Base for the forest kinds. Fields marked XmlAttribute come from attributes of the forest
        /// element, while the lists and Terrain come from child elements.
        /// </summary>
        public class ForestData : ICloneable
        {
            [System.Xml.Serialization.XmlAttribute]
            public int MinForests;
            [System.Xml.Serialization.XmlAttribute]
            public int MaxForests;
            [System.Xml.Serialization.XmlAttribute]
            public bool SingleElevation;

            /// <summary>
            /// MemberwiseClone keeps the runtime subclass but copies only one level deep, so
            /// TreeTypes, GrassTypes and Terrain in the copy still point to the original's objects.
            /// </summary>
            public object Clone()
            {
                return this.MemberwiseClone();
            }

            [System.Xml.Serialization.XmlArrayItem("TreeType")]
            public DataList<DataReference<DecorData>> TreeTypes = new DataList<DataReference<DecorData>>();
            [System.Xml.Serialization.XmlArrayItem("GrassType")]
            public DataList<DataReference<DecorData>> GrassTypes = new DataList<DataReference<DecorData>>();

            public DataReference<TerrainData> Terrain = new DataReference<TerrainData>();

            /// <summary>
            /// Defaults to -1, unlike the zero default of the other integer attributes.
            /// </summary>
            [System.Xml.Serialization.XmlAttribute]
            public int SpawnElevation = -1;
        }
        /// <summary>
        /// Created from MeanderingForest elements, and adds water and per-tile tree count settings.
        /// </summary>
        public class MeanderingForestData : ForestData
        {
            [System.Xml.Serialization.XmlAttribute]
            public bool SpawnInWater;
            [System.Xml.Serialization.XmlAttribute]
            public int MinTiles;
            [System.Xml.Serialization.XmlAttribute]
            public int MaxTiles;
            [System.Xml.Serialization.XmlAttribute]
            public int TreesPerTileMin;
            [System.Xml.Serialization.XmlAttribute]
            public int TreesPerTileMax;
        }
        /// <summary>
        /// Created from SparseForest elements. The radius bounds are attributes, but DensityMin and
        /// DensityMax have no XmlAttribute and are read as child elements.
        /// </summary>
        public class SparseForestData : ForestData
        {
            [System.Xml.Serialization.XmlAttribute]
            public int RadiusMin;
            [System.Xml.Serialization.XmlAttribute]
            public int RadiusMax;

            public FInt DensityMin;
            public FInt DensityMax;
        }
        /// <summary>
        /// DenseForestData and MixedForestData declare the same fields with the same defaults. They
        /// stay separate types, so only the element name tells them apart.
        /// </summary>
        public class DenseForestData : ForestData
        {
            [System.Xml.Serialization.XmlAttribute]
            public int MinTiles;
            [System.Xml.Serialization.XmlAttribute]
            public int MaxTiles;
            [System.Xml.Serialization.XmlAttribute]
            public int MinGrassPerTile;
            [System.Xml.Serialization.XmlAttribute]
            public int MaxGrassPerTile;
            [System.Xml.Serialization.XmlAttribute]
            public int TilesPerTree = 1;
        }
        public class MixedForestData : ForestData
        {
            [System.Xml.Serialization.XmlAttribute]
            public int MinTiles;
            [System.Xml.Serialization.XmlAttribute]
            public int MaxTiles;
            [System.Xml.Serialization.XmlAttribute]
            public int MinGrassPerTile;
            [System.Xml.Serialization.XmlAttribute]
            public int MaxGrassPerTile;
            [System.Xml.Serialization.XmlAttribute]
            public int TilesPerTree = 1;
        }

        /// <summary>
        /// Polymorphic list in which each child element name maps to a subclass; for example, a
        /// SparseForest element becomes a SparseForestData. It has no initializer, and Clone needs
        /// it to be non-null.
        /// </summary>
        [System.Xml.Serialization.XmlArrayItem(typeof(MeanderingForestData), ElementName = "MeanderingForest")]
        [System.Xml.Serialization.XmlArrayItem(typeof(SparseForestData), ElementName = "SparseForest")]
        [System.Xml.Serialization.XmlArrayItem(typeof(DenseForestData), ElementName = "DenseForest")]
        [System.Xml.Serialization.XmlArrayItem(typeof(MixedForestData), ElementName = "MixedForest")]
        public DataList<ForestData> Forests;

        public int MinPathWidth;
        public int MaxPathWidth;

        /// <summary>
        /// Integer entries named RoadChance, with no initializer.
        /// </summary>
        [System.Xml.Serialization.XmlArrayItem("RoadChance")]
        public DataList<int> RoadChancePerElevation;

        public int RoadMin;
        public int RoadMax;
        public int RoadMinWidth;
        public int RoadMaxWidth;

        /// <summary>
        /// Looks the name up in DataSet.Active, so the result depends on which set is active at
        /// call time.
        /// </summary>
        public static WorldGenData GetData(string dataName)
        {
            return DataSet.Active.GetData<WorldGenData>(dataName);
        }

        /// <summary>
        /// Adds nothing beyond the base loading.
        /// </summary>
        public override void LoadContent(ContentManager content, GraphicsDevice graphicsDevice, string name, DataSet set)
        {
            base.LoadContent(content, graphicsDevice, name, set);
        }

        /// <summary>
        /// Every field is shallow-copied except Forests, which gets a new list of cloned entries.
        /// WeatherTypes, SpawnBases, the other lists and all references stay shared with the
        /// source.
        /// </summary>
        public object Clone()
        {
            // MemberwiseClone keeps the runtime type, so the cast below yields a WorldGenData.
            object newObj = this.MemberwiseClone();
            WorldGenData newData = newObj as WorldGenData;

            // new copies of the forests
            var newForest = new DataList<ForestData>();
            // At this point the copy's Forests still points to the source list, which is only read
            // here. A null Forests throws.
            foreach (var forest in newData.Forests)
            {
                newForest.Add((ForestData)forest.Clone());
            }
            // The new list is swapped in only after the loop, so the source list is never altered.
            newData.Forests = newForest;

            return newObj;
        }
    }
}
