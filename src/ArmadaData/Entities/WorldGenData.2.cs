/*
 * Holds the settings for procedurally generating a world map, read from XML: map and sector size,
 * team slot layout, weather, terrain and decor references, fairness weights, and min/max ranges
 * for bases, campsites, elevation, water, forests and roads. The terrain and decor defaults are
 * looked up by name in the active data set whenever an instance is constructed, so that set must
 * already hold those entries. Clone returns a copy with its own forest list, so forest entries can
 * be added or removed on the copy without touching the original.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using ArmadaData.Core;

namespace ArmadaData.Entities
{
    public class WorldGenData : ArmadaData.BaseData, ICloneable    
    {
		public Point2 WorldDimensions = new Point2(80, 80);

		public int SectorMargin = 2;


		/// <summary>
		/// Stored as a byte. The six configurations take values 0 to 5 and NUM_TEAM_CONFIGURATIONS
		/// is 6; NUM_BITS of 3 covers values 0 to 7, which is enough to pack any configuration.
		/// </summary>
		public enum TeamConfig : byte
		{
			FFA_2P = 0,		FFA_3P,		FFA_4P,		
			Team_2v2,		Team_2v1,	Team_3v1,		

			NUM_TEAM_CONFIGURATIONS,
			NUM_BITS = 3,
		};         
		
		/// <summary>
		/// Total player slots per configuration; each entry equals the sum of that configuration's
		/// TeamConfigNumSlotsByTeam array, e.g. Team_2v1 gives 2 + 1 = 3.
		/// </summary>
		public static Dictionary<TeamConfig, int> TeamConfigNumSlots = new Dictionary<TeamConfig, int> 
		{
			{ TeamConfig.FFA_2P,	2 },
			{ TeamConfig.FFA_3P,	3 },
			{ TeamConfig.FFA_4P,	4 },
			{ TeamConfig.Team_2v2,	4 },
			{ TeamConfig.Team_2v1,	3 },
			{ TeamConfig.Team_3v1,	4 }
		};

		/// <summary>
		/// The array length is the number of teams and each element is the number of players on
		/// that team, so free-for-all modes use one slot per team.
		/// </summary>
		public static Dictionary<TeamConfig, int[]> TeamConfigNumSlotsByTeam = new Dictionary<TeamConfig, int[]> 
		{
			{ TeamConfig.FFA_2P,				new []{ 1, 1 }},			// Per team count
			{ TeamConfig.FFA_3P,				new [] { 1, 1, 1 }},			// 3 FFA slots [1, 1, 1]
			{ TeamConfig.FFA_4P,				new [] { 1, 1, 1, 1 }},			// 4 FFA slots [1, 1, 1, 1]
			{ TeamConfig.Team_2v2,				new [] { 2, 2 }},				// 2 teams of 2 [2, 2]
			{ TeamConfig.Team_2v1,				new [] { 2, 1 }},				// 1 team of 2 vs 1 team of 1 [2, 1]
			{ TeamConfig.Team_3v1,				new [] { 3, 1 }},				// 1 team of 3 vs 1 team of 1 [3, 1]		
		};


		public TeamConfig TeamConfiguration;


		[XmlArrayItem("WeatherChance")]
		public List<WeatherChance> WeatherTypes = new List<WeatherChance>();

		public WeatherData.ClimateType Climate;

		[XmlArrayItem("Layer")]
		public List<DataReference<TerrainLayerData>> TerrainElevationLayers = new List<DataReference<TerrainLayerData>>();
		/// <summary>
		/// These initializers run on every construction, including when the XML serializer creates
		/// the object before setting members; elements present in the file then replace the
		/// defaults.
		/// </summary>
		public DataReference<TerrainLayerData> TerrainShoreline = new DataReference<TerrainLayerData>(TerrainLayerData.GetData("autumn_watershore"));
		public DataReference<TerrainLayerData> TerrainShallowWater = new DataReference<TerrainLayerData>(TerrainLayerData.GetData("autumn_water1"));
		public DataReference<TerrainLayerData> TerrainMediumWater = new DataReference<TerrainLayerData>(TerrainLayerData.GetData("autumn_water2"));
		public DataReference<TerrainLayerData> TerrainDeepWater = new DataReference<TerrainLayerData>(TerrainLayerData.GetData("autumn_water3"));
		public DataReference<TerrainLayerData> TerrainRamp = new DataReference<TerrainLayerData>(TerrainLayerData.GetData("autumn_layer_ramp"));
	
		public DataReference<TerrainData> TerrainDefault = new DataReference<TerrainData>(TerrainData.GetData("grass"));
        public DataReference<TerrainData> TerrainOutOfBounds = new DataReference<TerrainData>(TerrainData.GetData("impassable"));

        public DataReference<TerrainData> TerrainRampNatural = new DataReference<TerrainData>(TerrainData.GetData("grass_ramp"));
        public DataReference<TerrainData> TerrainRampConstructed = new DataReference<TerrainData>(TerrainData.GetData("stone_ramp"));

        public DataReference<TerrainData> TerrainCliffNatural = new DataReference<TerrainData>(TerrainData.GetData("grass_cliff"));
        public DataReference<TerrainData> TerrainCliffConstructed = new DataReference<TerrainData>(TerrainData.GetData("stone_cliff"));

		public DataReference<TerrainData> TerrainRoad = new DataReference<TerrainData>(TerrainData.GetData("cobblestone"));
		public DataReference<TerrainData> TerrainWater = new DataReference<TerrainData>(TerrainData.GetData("water"));
		public DataReference<TerrainData> TerrainBridge = new DataReference<TerrainData>(TerrainData.GetData("bridge"));

		public DataReference<DecorData> FillerDecor = new DataReference<DecorData>(DecorData.GetData("autumn_rocks"));
		[XmlArrayItem("Decor")]
		public List<DataReference<DecorData>> MapEdgeDecor = new List<DataReference<DecorData>>();
		
		//
		// Assigns importance values to the edges of the map, can be subtracted by proximity to friendly or ememy bases to make unclaimed resources for example more natural
		public int EdgeOfMapImportance = 0;
		public int ProximityToEnemyImportance = 0;
		public int ProximityToFriendlyImportance = 0;
		

        //
        // 'Fairness' adjusts slot order to improve teams/player's starting position after the map has been generated

        // Minimal distance between a friendly base and an enemy base (speeds up gameplay, spawn campers + friendly fire)
        public FInt MinEnemyDistance;


		/// <summary>
		/// Fairness weights are fixed-point fractions, and float literals such as 0.075f are
		/// converted through the FInt cast.
		/// </summary>
		public FInt FairnessMin;
		public FInt FairnessSpawnNearEnemyImportance = (FInt)0.5;
		public FInt FairnessExpansionsPerTeamImportance = (FInt)0.5;
		public FInt FairnessAverageExpansionDistanceImportance = (FInt)0.75;
		public FInt FairnessElevationImportance = (FInt)0.075f;
		public FInt FairnessTeammateProximityImportance = (FInt)0.85f;
		public FInt FairnessBestNaturalImportance = (FInt)0.5;
		public FInt FairnessBestNaturalMinEquality = (FInt)0.75;

		public FInt FairnessThresholdReductionPerFailure;
		public int FairnessMaxNaturalDistance = 50;
		

		//
		// Bases
		
		[XmlArrayItem("Block")]
		public DataList<string> SpawnBases;
		
		/// <summary>
		/// Blocks are listed by name under Block elements; SpawnBases, ExpansionBases and Campsites
		/// have no default instance, so each stays null unless the file lists it.
		/// </summary>
		[XmlArrayItem("Block")]
        public DataList<string> ExpansionBases;

		/// <summary>
		/// This min/max pair and the ones below default to 0, so a file that omits both leaves both
		/// ends at 0.
		/// </summary>
		public int BaseCountMin = 0;
		public int BaseCountMax = 0;

		public bool KeepBlocksInPlayableArea = false;
		public bool UseCabins = false;


		//
		// Campsites

		[XmlArrayItem("Block")]
		public DataList<string> Campsites;

		public int CampsiteCountMin = 0;
		public int CampsiteCountMax = 0;



		//
		// Elevation

		[XmlArrayItem("ElevationChance")]
		public DataList<Point2> ElevationChances;

		public FInt ChanceOfStone;
        public bool SoftenBaseElevations = false;
		public Point2 DimensionsMin;
		public Point2 DimensionsMax;
		public Point2 SectorsMin;
		public Point2 SectorsMax;

		public int GeologyIterations = 0;
		public int GeologyRadiusMin  = 0;
		public int GeologyRadiusMax  = 0;

		public int RampsMin = 0;
		public int RampsMax = 0;

		public int LakesMin = 0;
		public int LakesMax = 0;
		public int LakeSizeMin = 0;
		public int LakeSizeMax = 0;

		public int RiversMin = 0;
		public int RiversMax = 0;
		public int RiverSizeMin = 0;
		public int RiverSizeMax = 0;


		//
		// Forest

		[XmlArrayItem(typeof(MeanderingForestData), ElementName = "MeanderingForest")]
		[XmlArrayItem(typeof(SparseForestData), ElementName = "SparseForest")]
		[XmlArrayItem(typeof(DenseForestData), ElementName = "DenseForest")]
		[XmlArrayItem(typeof(MixedForestData), ElementName = "MixedForest")]
		public DataList<ForestData> Forests;
		

		//
		// - Pathways/Roads

        public int MinPathWidth = 0;
        public int MaxPathWidth = 0;

        [XmlArrayItem("RoadChance")]
        public DataList<int> RoadChancePerElevation;

        public int RoadMin = 0;
        public int RoadMax = 0;

        public int RoadMinWidth = 0;
        public int RoadMaxWidth = 0;



        /// <summary>
        /// Looks up a named generator configuration in the active data set.
        /// </summary>
        public static WorldGenData GetData(string dataName)
        {
            return ArmadaData.DataSet.Active.GetData<WorldGenData>(dataName);
        }

        public override void LoadContent(ContentManager content, GraphicsDevice graphicsDevice, string name, ArmadaData.DataSet set)
        {            
            base.LoadContent(content, graphicsDevice, name, set);
        }


        //
        // Deep copy for nested objects (two levels deep e.g parents and child objects of that parent)

        public object Clone()
		{
			// MemberwiseClone copies fields shallowly, so every list other than Forests, such as
			// WeatherTypes, SpawnBases and ElevationChances, stays shared with the original.
			object clone = MemberwiseClone();

			WorldGenData wrk = clone as WorldGenData;
			if (wrk != null && wrk.Forests != null)
			{
				DataList<ForestData> forests = new DataList<ForestData>();
				
				// Forests has no default, so it is only copied when present.
				foreach (ForestData forest in wrk.Forests)
				{
					// ForestData.Clone is itself shallow, so each cloned forest still refers to
					// the same TreeTypes and GrassTypes lists as the original's.
					forests.Add((ForestData)forest.Clone());
				}

				// Swapping in the new list keeps forests added to or removed from the clone away
				// from the original.
				wrk.Forests = forests;
			}

			return clone;
		} 


		//
		// - Weather Types

		public class WeatherChance 
		{
			public int Chance;
			public DataReference<WeatherData> Weather;
		}


		//
		// - Forests

		public class ForestData : ICloneable
		{
			/// <summary>
			/// Base settings shared by the four forest kinds; the XML element name inside Forests
			/// picks the subclass.
			/// </summary>
			[XmlArrayItem("TreeType")]
			public DataList<DataReference<DecorData>> TreeTypes = new DataList<DataReference<DecorData>>();
			
			[XmlArrayItem("GrassType")]
			public DataList<DataReference<DecorData>> GrassTypes = new DataList<DataReference<DecorData>>();

			
			public DataReference<TerrainData> Terrain = new DataReference<TerrainData>();

			[XmlAttribute]
			public int MinForests;
			[XmlAttribute]
			public int MaxForests;			
			
			[XmlAttribute]
			public int SpawnElevation = -1;		// -1 = all elevations
			[XmlAttribute]
			public bool SingleElevation = false;

			/// <summary>
			/// Returns a shallow copy; subclasses inherit it, and MemberwiseClone keeps their
			/// runtime type and extra fields.
			/// </summary>
			public object Clone()
			{
				object clone = MemberwiseClone();

				return clone;
			} 
		}



		/// <summary>
		/// Forest kinds add tile counts, per-tile amounts or radii as XML attributes;
		/// SparseForestData's DensityMin and DensityMax lack XmlAttribute, so they are read as
		/// child elements instead.
		/// </summary>
		public class MeanderingForestData : ForestData 
		{
			[XmlAttribute]
			public bool SpawnInWater = false;
			
			[XmlAttribute]
			public int MinTiles;
			[XmlAttribute]
			public int MaxTiles;			

			[XmlAttribute]
			public int TreesPerTileMin;
			
			[XmlAttribute]
			public int TreesPerTileMax;			
		}
		

		public class SparseForestData : ForestData
		{
			[XmlAttribute]
			public int RadiusMin;
						
			[XmlAttribute]
			public int RadiusMax;	
			
			public FInt DensityMin;
			public FInt DensityMax;	
		}


		public class DenseForestData : ForestData
		{
			[XmlAttribute]
			public int MinTiles;
			
			[XmlAttribute]
			public int MaxTiles;


			[XmlAttribute]
			public int MinGrassPerTile;

			[XmlAttribute]
			public int MaxGrassPerTile;


			/// <summary>
			/// TilesPerTree defaults to 1 when the attribute is absent.
			/// </summary>
			[XmlAttribute]
			public int TilesPerTree = 1;
		}


		/// <summary>
		/// Declares the same fields as DenseForestData but is a separate type, so XML selects it
		/// only through the MixedForest element.
		/// </summary>
		public class MixedForestData : ForestData
		{
			[XmlAttribute]
			public int MinTiles;
			
			[XmlAttribute]
			public int MaxTiles;


			[XmlAttribute]
			public int MinGrassPerTile;

			[XmlAttribute]
			public int MaxGrassPerTile;


			[XmlAttribute]
			public int TilesPerTree = 1;
		}
	} 
}
