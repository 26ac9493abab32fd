namespace Armada
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using Armada.Audio;
    using Armada.Graphics;
    using Armada.Graphics.WorldRenderers;
    using Armada.Scripts;
    using Armada.Utils;
    using ArmadaData;
    using ArmadaData.Entities;
    using ArmadaDebug;
    using Microsoft.Xna.Framework;
    using Microsoft.Xna.Framework.Content;
    using Microsoft.Xna.Framework.Graphics;
    using Microsoft.Xna.Framework.Input;
    using System.Xml.Serialization;

    public class World 
    {
        /// <summary>
        /// Pixels of vertical screen offset per elevation unit: GetWorldPixelPosition subtracts Y *
        /// 6, so an entity at elevation 2 draws 12 pixels higher.
        /// </summary>
        public const int ElevationHeight = 6;
        /// <summary>
        /// Number of parallel behavior groups. It sizes the per-group path managers, random
        /// generators, buildable queues and reservation closed lists, and UpdateBehaviors starts
        /// one task per group.
        /// </summary>
        public const int BehaviorGroups = 4;

        public DataReference<WorldGenData> WorldType;

        public Weather Weather;
        
        public SceneManager Scene;

        public Point2 Dimensions;

        public Rectangle PlayArea;

        /// <summary>
        /// Highest entity id handed out so far; it is serialized with the map so AddEntity
        /// continues numbering after the loaded entities.
        /// </summary>
        public int LastEntityId = 0;

        /// <summary>
        /// Terrain grid serialized as a comma-separated list of indices into the terrain table. The
        /// setter reshapes the flat list into an X by Z jagged array using Dimensions, so
        /// Dimensions must already hold the map size when it runs; any entry that is not an integer
        /// makes int.Parse throw.
        /// </summary>
        [XmlElement("_terrain")]

        public string TerrainString
        {
            get
            {
                return String.Join(",", ArmadaData.Utils.ConvertToSingleDimensionalArray(this._terrain));            
            }
            set
            {
                this._terrain = ArmadaData.Utils.ConvertFromSingleDimensionalArray(value.Split(',').Select(n => int.Parse(n)).ToArray(), this.Dimensions.X, this.Dimensions.Z);
            }
        }

        /// <summary>
        /// Elevation grid in the same comma-separated form as TerrainString, with the same
        /// dependence on Dimensions when deserialized.
        /// </summary>
        [XmlElement("_elevation")]

        public string ElevationString
        {
            get
            {
                return String.Join(",", ArmadaData.Utils.ConvertToSingleDimensionalArray(this._elevation));
            }
            set
            {
                this._elevation = ArmadaData.Utils.ConvertFromSingleDimensionalArray(value.Split(',').Select(n => int.Parse(n)).ToArray(), this.Dimensions.X, this.Dimensions.Z);
            }
        }

        /// <summary>
        /// Spawned entities, for serialization. The getter builds a fresh array from EntitiesById
        /// on every read. The setter registers each entry under its id, binds it to this world and
        /// marks it spawned. Entries whose data reference does not resolve are dropped without a
        /// message, and an id that is already present makes Dictionary.Add throw.
        /// </summary>
        [XmlArray(ElementName = "Entities")]
        [XmlArrayItem(typeof(Bullet), ElementName = "Bullet")]
        [XmlArrayItem(typeof(Actor), ElementName = "Actor")]
        [XmlArrayItem(typeof(Structure), ElementName = "Structure")]
        [XmlArrayItem(typeof(Camera), ElementName = "Camera")]
        [XmlArrayItem(typeof(Decor), ElementName = "Decor")]
        [XmlArrayItem(typeof(TileEffect), ElementName = "TileEffect")]
        [XmlArrayItem(typeof(PhysicsMineral), ElementName = "PhysicsMineral")]
        [XmlArrayItem(typeof(Mineral), ElementName = "Mineral")]
        public Entity[] Spawned
        {
            get
            {
                List<Entity> spawned = new List<Entity>();
                foreach (Entity entity in this.EntitiesById.Values)
                {
                    if (entity.Spawned)
                    {
                        spawned.Add(entity);
                    }
                }

                return spawned.ToArray();
            }

            set
            {
                foreach (Entity entity in value)
                {
                    if (entity.GetData() != null)
                    {
                        this.EntitiesById.Add(entity.GetId(), entity);
                        entity.SetWorld(this);
                        entity.Spawned = true;
                    }
                }
            }
        }

        /// <summary>
        /// Unspawned counterpart of Spawned. Unlike that setter, this one logs an error for each
        /// entry whose data does not resolve before skipping it. Registered entries are marked not
        /// spawned, so SpawnArmy can bring them in later.
        /// </summary>
        [XmlArray(ElementName = "Unspawned")]
        [XmlArrayItem(typeof(Bullet), ElementName = "Bullet")]
        [XmlArrayItem(typeof(Actor), ElementName = "Actor")]
        [XmlArrayItem(typeof(Structure), ElementName = "Structure")]
        [XmlArrayItem(typeof(Camera), ElementName = "Camera")]
        [XmlArrayItem(typeof(Decor), ElementName = "Decor")]
        [XmlArrayItem(typeof(TileEffect), ElementName = "TileEffect")]
        [XmlArrayItem(typeof(PhysicsMineral), ElementName = "PhysicsMineral")]
        [XmlArrayItem(typeof(Mineral), ElementName = "Mineral")]
        public Entity[] UnspawnedEntityList
        {
            get
            {
                List<Entity> unspawned = new List<Entity>();
                foreach (Entity entity in this.EntitiesById.Values)
                {
                    if (!entity.Spawned)
                    {
                        unspawned.Add(entity);
                    }
                }

                return unspawned.ToArray();
            }

            set
            {
                foreach (Entity entity in value)
                {
                    if (entity.GetData() == null)
                    {
                        DebugTools.Write("Bad Data: {0}", entity.EntityId, DebugTools.Categories.None, DebugTools.Importance.ERROR);
                    }

                    if (entity.GetData() != null)
                    {
                        this.EntitiesById.Add(entity.GetId(), entity);
                        entity.SetWorld(this);
                        entity.Spawned = false;
                    }
                }
            }
        }

        /// <summary>
        /// Keyed by team index. PostLoad adds any missing team for each slot of the session's team
        /// config, plus a team -2 when a neutral faction exists.
        /// </summary>
        public SerializableDictionary<int, Team> Teams = new SerializableDictionary<int, Team>();
        /// <summary>
        /// Keyed by player index; PostLoad treats index -2 as the neutral faction.
        /// </summary>
        public SerializableDictionary<int, Faction> Factions = new SerializableDictionary<int, Faction>();
        /// <summary>
        /// Only the first entry is read in this class, as the seed tile of the buildable-area flood
        /// fill.
        /// </summary>
        public SerializableDictionary<int, Point2> SpawnPositions = new SerializableDictionary<int, Point2>();
        public List<Point2> BasePositions = new List<Point2>();
        
        /// <summary>
        /// PostLoad fills this with four default autumn layers when it is empty.
        /// </summary>
        [XmlArrayItem("Layer")]
        public List<DataReference<TerrainLayerData>> ElevationLayers = new List<DataReference<TerrainLayerData>>();

        /// <summary>
        /// PostLoad swaps each of these water, shoreline and ramp layers for a default layer when
        /// its data does not resolve.
        /// </summary>
        public DataReference<TerrainLayerData> TerrainShoreline = new DataReference<TerrainLayerData>();
        public DataReference<TerrainLayerData> TerrainShallowWater = new DataReference<TerrainLayerData>();
        public DataReference<TerrainLayerData> TerrainMediumWater = new DataReference<TerrainLayerData>();
        public DataReference<TerrainLayerData> TerrainDeepWater = new DataReference<TerrainLayerData>();
        public DataReference<TerrainLayerData> TerrainRamp = new DataReference<TerrainLayerData>();

        /// <summary>
        /// PostLoad gives these terraform terrains defaults in the same way.
        /// </summary>
        public DataReference<TerrainData> TerraformFloor = new DataReference<TerrainData>();
        public DataReference<TerrainData> TerraformCliff = new DataReference<TerrainData>();
        public DataReference<TerrainData> TerraformRamp = new DataReference<TerrainData>();

        /// <summary>
        /// Maps a terrain index to a terrain data name. PostLoad and AddTerrainType resolve these
        /// names into _terrainDataMap, and this map is what keeps the index numbering used by
        /// TerrainString stable across saves.
        /// </summary>
        public SerializableDictionarySimple<int, string, SimpleDictionaryConverter<int>, StringConverter> TerrainDictionary = new SerializableDictionarySimple<int, string, SimpleDictionaryConverter<int>, StringConverter>();

        public bool LoadElevationFromTerrain = true;

        [XmlIgnore]
        public WorldEvents Events = new WorldEvents();
        
        [XmlIgnore]
        public List<Entity> Entities = new List<Entity>();

        /// <summary>
        /// Registry of every entity by id, spawned or not; the Spawned and UnspawnedEntityList
        /// properties are both derived from it.
        /// </summary>
        [XmlIgnore]
        public Dictionary<int, Entity> EntitiesById = new Dictionary<int, Entity>();

        /// <summary>
        /// Only entities in this list receive Update calls each tick.
        /// </summary>
        [XmlIgnore]
        public List<Entity> EntitiesSimulated = new List<Entity>();

        /// <summary>
        /// Deferred queues that AddAndRemoveEntities drains at the end of each Update, so the lists
        /// iterated during the tick are not changed mid-loop.
        /// </summary>
        [XmlIgnore]
        public List<Entity> EntitiesToRemove = new List<Entity>();

        [XmlIgnore]
        public List<Entity> EntitiesToAdd = new List<Entity>();

        /// <summary>
        /// One round-robin queue per behavior group. The queues are created in PostLoad rather than
        /// in the constructor, so UpdateBehaviors needs PostLoad to have run first.
        /// </summary>
        [XmlIgnore]
        public Queue<Buildable>[] EntityBuildable = new Queue<Buildable>[BehaviorGroups];

        [XmlIgnore]
        public List<DialogComponent> EntityDialog = new List<DialogComponent>();

        [XmlIgnore]
        public List<Structure> EntityStructures = new List<Structure>();

        [XmlIgnore]
        public List<Actor> EntityActors = new List<Actor>();

        [XmlIgnore]
        public List<Decor> EntityDecor = new List<Decor>();

        [XmlIgnore]
        public List<Entity> EntityNonDecor = new List<Entity>();
       
        [XmlIgnore]
        public List<Mineral> EntityMinerals = new List<Mineral>();

        /// <summary>
        /// Tiles that the flood fill in InitBuildableArea found buildable; BuildableArea holds the
        /// same set as a lookup the size of the map.
        /// </summary>
        [XmlIgnore]
        public List<Point2> BuildableAreaList = new List<Point2>();

        [XmlIgnore]
        public WorldRenderer Renderer;

        [XmlIgnore]
        public PathManager[] PathFinder;

        /// <summary>
        /// One manager per ReservationType, Ground and Air. InitGrids creates them and passes true
        /// only for the Ground one.
        /// </summary>
        [XmlIgnore]
        public ReservationManager[] Reservations = new ReservationManager[2];

        /// <summary>
        /// One generator per behavior group, each seeded from Random in Spawn.
        /// </summary>
        [XmlIgnore]
        public NetRandom[] BehaviorRandom;

        [XmlIgnore]
        public NetRandom Random;

        [XmlIgnore]
        public List<Camera> Cameras = new List<Camera>();

        [XmlIgnore]
        public bool[,] BuildableArea;

        [XmlIgnore]
        public FQuadTree<GameplayEntity> Quadtree;

        public enum ReservationType
        {
            Ground,
            Air,
            NumReservationTypes,
        }

        [XmlIgnore]
        public ParticleManager Particles;

        [XmlIgnore]
        public DecalManager Decals;

        [XmlIgnore]
        public PooledResource<AnimatedSprite> Sprites;

        /// <summary>
        /// Per-group scratch arrays the size of the map, created in PostLoad.
        /// </summary>
        [XmlIgnore]
        public IterationArray[] ReservationClosedList;

        [XmlIgnore]
        public SquadList Squads;

        [XmlIgnore]
        public Visibility VisibilityManager;

        [XmlIgnore]
        public AmbienceManager Ambience;

        [XmlIgnore]
        public Script Script;

        [XmlIgnore]
        public bool DrawUnspawned = false;

        [XmlIgnore]
        public int LocalPlayerCount = 0;
        
        /// <summary>
        /// Terrain data by index. Slot 0 stays empty and means no terrain, which GetTerrainData
        /// reports as null; GetTerrainIndex places new terrain in the lowest free slot from 1
        /// upward.
        /// </summary>
        private TerrainData[] _terrainDataMap = new TerrainData[128];
        /// <summary>
        /// Per-tile lookup grids indexed [x][z], kept current by SetEntityGridPosition and
        /// RemoveEntityAtGridPosition. The structure and mineral grids hold one entity per tile;
        /// the others hold lists.
        /// </summary>
        private List<DrawableEntity>[][] _entityGrid;
        private Structure[][] _structureGrid;
        private List<Decor>[][] _decorGrid;
        private List<Actor>[][] _actorGrid;
        private Mineral[][] _mineralGrid;
        /// <summary>
        /// One bit per tile at index x + z * Dimensions.X; a set bit means ground movement is
        /// blocked. UpdateCollision rebuilds it one tile at a time.
        /// </summary>
        private BitArray _collision;
        private int[][] _terrain;      
        /// <summary>
        /// For a terrain piece that covers several tiles, each covered tile other than the anchor
        /// stores the anchor's coordinates; (-1, -1) marks an anchor or a single tile.
        /// </summary>
        private Point2[][] _terrainMother;
        private int[][] _elevation;
        /// <summary>
        /// One bit per tile, at the same index as _collision; a set bit means the tile does not
        /// block vision.
        /// </summary>
        private BitArray _visibility;
        /// <summary>
        /// Holds 1 / (X + Z), which GetWorldDepth uses to map x + z onto a depth between 0 and 1.
        /// </summary>
        private float _inverseDepthFactor;
        /// <summary>
        /// Input delay copied from the session in PostLoad; a value of zero selects the tighter
        /// skid thresholds for local commanders.
        /// </summary>
        private uint _inputDelay = 0U;
        /// <summary>
        /// View rectangles of the active cameras, kept both as one list and grouped by team.
        /// UpdateScreenRects rebuilds them, and the IsOnScreen overloads read them under lock.
        /// </summary>
        private List<Rectangle> _screenRects = new List<Rectangle>();
        private Dictionary<int, List<Rectangle>> _teamScreenRects = new Dictionary<int, List<Rectangle>>();
        /// <summary>
        /// Dirty flags: territory is recomputed once at the end of the next Update, and slopes on
        /// the next GetSlopeType call.
        /// </summary>
        private bool _territoryDirty = true;
        private bool _slopesDirty = true;
        private SlopeData.SlopeType[][] _slopeTypes;
        /// <summary>
        /// Pixel step per tile in the isometric projection: 18 horizontally per unit of x - z and
        /// 12 vertically per unit of x + z.
        /// </summary>
        public static Point TileOffset = new Point(18, 12);
        /// <summary>
        /// Scratch buffer holding the 3x3 elevation differences read by GetSlopeTypeInternal,
        /// indexed (dx + 1) + (dz + 1) * 3. Because it is static, every world shares it.
        /// </summary>
        private static int[] neighbor = new int[9];

        public delegate SerializableDictionary<int, Faction> GetFactionsDelegate();
        public delegate GameRules GetRulesDelegate();

        [XmlIgnore]
        public GetRulesDelegate GetRules = delegate { return null; };
        
        [XmlIgnore]
        public List<GameplayEntity> GhostEntities = new List<GameplayEntity>();

        public delegate bool TileOK(Point2 pos);

        [XmlIgnore]
        public SortedSet<int> LocalTeams = new SortedSet<int>();

        [XmlIgnore]
        public bool IsStarted
        {
            // True once Start has created the renderer; AddAndRemoveEntities uses it to decide
            // whether new entities also get Start.
            get { return this.Renderer != null; }
        }

        // Raw pixel values are too small / give big numbers that are annoying. Hardcoding a divisor instead/
        private static FInt _pushAmountHard = FInt.Create(1.0);
        /// <summary>
        /// Push scale applied between the hard and soft collision radii, and the fixed push used
        /// when two actors share an exact position.
        /// </summary>
        private static FInt _pushAmountSoft = FInt.Create(0.25);
        private static FInt _pushAmountSamePosition = FInt.Create(0.1f);

        /// <summary>
        /// Allocates the managers and the per-group arrays but not their contents. Path managers
        /// and reservations come from InitGrids, buildable queues and closed lists from PostLoad,
        /// and the random generators from Spawn.
        /// </summary>
        public World()
        {
            this.Cameras = new List<Camera>();
            this.Weather = new Weather();
            this.EntitiesById = new Dictionary<int, Entity>();
            this.Entities = new List<Entity>();
            this.Particles = new ParticleManager(this);
            this.Decals = new DecalManager(this);
            this.Sprites = new PooledResource<AnimatedSprite>();
            this.Squads = new SquadList();
            this.Scene = new SceneManager();
            this.Ambience = new AmbienceManager(this);
            this.ElevationLayers = new List<DataReference<TerrainLayerData>>();
            this.Factions = new SerializableDictionary<int, Faction>();
            this.PathFinder = new PathManager[World.BehaviorGroups];
            this.BehaviorRandom = new NetRandom[World.BehaviorGroups];
            this.ReservationClosedList = new IterationArray[World.BehaviorGroups];
            this.VisibilityManager = new Visibility(this, 20);
            this.LastEntityId = 0;
        }

        /// <summary>
        /// Resizes the map and replaces the terrain and elevation arrays with fresh ones. It then
        /// rebuilds every grid through InitGrids, lets each team re-derive its per-map data, and
        /// reloads the renderer if the world has started.
        /// </summary>
        public void SetDimensions(Point2 dimensions)
        {
            this.Dimensions = new Point2(dimensions.X, dimensions.Z);
            this.PlayArea = new Rectangle(0, 0, dimensions.X, dimensions.Z);
            ArmadaData.Utils.CreateJaggedArray(ref this._terrain, dimensions.X, dimensions.Z, false);
            ArmadaData.Utils.CreateJaggedArray(ref this._elevation, dimensions.X, dimensions.Z, false);
            this.InitGrids(dimensions);

            foreach (Team team in Teams.Values)
            {
                team.PostLoad(this);
            }

            if (this.Renderer != null)
            {
                this.Renderer.LoadContent();
                this.Renderer.SetDirty();
            }
        }

        /// <summary>
        /// Allocates all per-tile grids for the given size and discards their previous contents, so
        /// entity registrations, collision bits and visibility bits must be rebuilt afterward. It
        /// also recreates the per-group path managers, both reservation managers and the quadtree,
        /// then runs the buildable-area fill against the fresh collision mask, which has every tile
        /// open.
        /// </summary>
        private void InitGrids(Point2 dimensions)
        {
            // Example: a 64 by 64 map gives 1/128.
            this._inverseDepthFactor = 1.0f / (dimensions.X + dimensions.Z);
            ArmadaData.Utils.CreateJaggedArray(ref this._terrainMother, dimensions.X, dimensions.Z, new Point2(-1, -1));
            ArmadaData.Utils.CreateJaggedArray(ref this._entityGrid, dimensions.X, dimensions.Z, false);
            ArmadaData.Utils.CreateJaggedArray(ref this._decorGrid, dimensions.X, dimensions.Z, false);
            ArmadaData.Utils.CreateJaggedArray(ref this._actorGrid, dimensions.X, dimensions.Z, false);
            ArmadaData.Utils.CreateJaggedArray(ref this._structureGrid, dimensions.X, dimensions.Z, true);
            ArmadaData.Utils.CreateJaggedArray(ref this._mineralGrid, dimensions.X, dimensions.Z, true);
            ArmadaData.Utils.CreateJaggedArray(ref this._slopeTypes, dimensions.X, dimensions.Z, false);

            this._visibility = new BitArray(this.Dimensions.X * this.Dimensions.Z);
            this._collision = new BitArray(this.Dimensions.X * this.Dimensions.Z);

            for (int i = 0; i < World.BehaviorGroups; ++i)
            {
                this.PathFinder[i] = new PathManager(this);
            }

            for (int i = 0; i < (int)ReservationType.NumReservationTypes; ++i)
            {
                this.Reservations[i] = new ReservationManager(this, i == (int)ReservationType.Ground);
            }

            this.Quadtree = new FQuadTree<GameplayEntity>(new FPoint(2, 2, 0), 10);

            this.InitBuildableArea();
        }

        /// <summary>
        /// Rebuilds all runtime state after deserialization or a map load, in dependency order:
        /// derived lists, per-group queues, weather, session hooks, grids, default terrain layers,
        /// terrain table, teams and armies, entity and camera PostLoad, script and scene, then
        /// per-tile collision and visibility, the buildable area and territories. Collision must be
        /// filled in before InitBuildableArea, because the fill only spreads through tiles that
        /// CanTraverseGround reports as open.
        /// </summary>
        public void PostLoad(Session session)
        {
            this.Entities.Clear();
            this.EntityActors.Clear();
            this.EntityStructures.Clear();

            for (int i = 0; i < World.BehaviorGroups; ++i)
            {
                this.EntityBuildable[i] = new Queue<Buildable>();
                this.ReservationClosedList[i] = new IterationArray(this.Dimensions.X, this.Dimensions.Z);
            }

            this.EntityDecor.Clear();
            this.EntityMinerals.Clear();
            this.EntitiesSimulated.Clear();
            this.EntityNonDecor.Clear();
            this.EntityDialog.Clear();
            
            if (this.Weather != null)
            {
                this.Weather.PostLoad(this);
            }

            // A map saved without a play area gets the whole map.
            if (this.PlayArea.Width == 0)
            {
                this.PlayArea = new Rectangle(0, 0, this.Dimensions.X, this.Dimensions.Z);
            }

            this.Script = session.Script;
            this.GetRules = session.GetRules;
            this._inputDelay = session.InputDelay;
            this.InitGrids(this.Dimensions);

            // Default layers when the map defines none. Each later check fills a single slot whose
            // data reference does not resolve.
            if (this.ElevationLayers.Count == 0)
            {
                this.ElevationLayers.Add(new DataReference<TerrainLayerData>(TerrainLayerData.GetData("autumn_elevation0")));
                this.ElevationLayers.Add(new DataReference<TerrainLayerData>(TerrainLayerData.GetData("autumn_elevation1")));
                this.ElevationLayers.Add(new DataReference<TerrainLayerData>(TerrainLayerData.GetData("autumn_elevation2")));
                this.ElevationLayers.Add(new DataReference<TerrainLayerData>(TerrainLayerData.GetData("autumn_elevation3")));
            }

            if (this.TerrainDeepWater.Data == null)
            {
                this.TerrainDeepWater = new DataReference<TerrainLayerData>(TerrainLayerData.GetData("autumn_water3"));
            }

            if (this.TerrainMediumWater.Data == null)
            {
                this.TerrainMediumWater = new DataReference<TerrainLayerData>(TerrainLayerData.GetData("autumn_water2"));
            }

            if (this.TerrainShallowWater.Data == null)
            {
                this.TerrainShallowWater = new DataReference<TerrainLayerData>(TerrainLayerData.GetData("autumn_water1"));
            }

            if (this.TerrainShoreline.Data == null)
            {
                this.TerrainShoreline = new DataReference<TerrainLayerData>(TerrainLayerData.GetData("autumn_watershore"));
            }

            if (this.TerrainRamp.Data == null)
            {
                this.TerrainRamp = new DataReference<TerrainLayerData>(TerrainLayerData.GetData("autumn_layer_ramp"));
            }

            if (this.TerraformFloor.Data == null)
            {
                this.TerraformFloor = new DataReference<TerrainData>(TerrainData.GetData("grass"));
            }

            if (this.TerraformCliff.Data == null)
            {
                this.TerraformCliff = new DataReference<TerrainData>(TerrainData.GetData("grass_cliff"));
            }
            
            if (this.TerraformRamp.Data == null)
            {
                this.TerraformRamp = new DataReference<TerrainData>(TerrainData.GetData("grass_ramp"));
            }

            // Resolves each saved index and name pair into the lookup table, so the indices in
            // _terrain point to the same data as when the map was saved.
            foreach (KeyValuePair<int, string> terrain in this.TerrainDictionary)
            {
                this._terrainDataMap[terrain.Key] = TerrainData.GetData(terrain.Value);
            }

            // Makes sure a team exists for every slot index from 0 to n - 1 of the session's team
            // config; existing teams are left as they are.
            for (int t = 0; t < WorldGenData.TeamConfigNumSlotsByTeam[session.Description.TeamConfig].Length; t++)
            {
                if (!Teams.ContainsKey(t))
                {
                    Team team = new Team();
                    Teams.Add(t, team);
                    team.Init(this, t);
                }
            }

            // Every faction gets a new Army bound to this world, replacing any previous one.
            foreach (KeyValuePair<int, Faction> faction in Factions)
            {
                Factions[faction.Key].Army = new Army(this, faction.Key);
            }

            foreach (KeyValuePair<int, Team> teamKV in this.Teams)
            {
                teamKV.Value.PostLoad(this);
            }

            // Create the neutral players
            Faction neutral;
            // Team -2 is created here only when a faction -2 exists and there is no team -2 yet.
            // Its army is created and marked neutral before the team's PostLoad runs.
            if (Factions.TryGetValue(-2, out neutral))
            {
                if (!Teams.ContainsKey(-2))
                {
                    Team team = new Team();
                    Teams.Add(-2, team);
                    team.Init(this, -2);
                    neutral.Army = new Army(this, -2);
                    neutral.SetNeutral();
                    team.PostLoad(this);
                }
            }

            foreach (Entity entity in this.EntitiesById.Values)
            {
                entity.PostLoad();
            }

            foreach (Camera c in this.Cameras)
            {
                c.PostLoad();
            }

            this.Squads.PostLoad(this);

            // A map without a script falls back to StandardScript.
            if (this.Script == null)
            {
                this.Script = new StandardScript();
            }

            this.Script.PostLoad(session, this);

            this.Scene.PostLoad(this);

            // Rebuilds every tile's collision and visibility bit from its terrain and from
            // whatever entities are registered in the grids at this point.
            ArmadaData.Utils.JaggedLoop(this.Dimensions.X, this.Dimensions.Z, delegate(int i, int j)
                {
                    this.UpdateCollision(new Point2(i, j));
                    this.UpdateTileVisibility(i, j);
                });

            // Second run of the buildable-area fill, now against the real collision mask; the run
            // from InitGrids above saw a mask with every tile open.
            this.InitBuildableArea();

            foreach (KeyValuePair<int, Faction> faction in this.Factions)
            {
                this.Factions[faction.Key].Army.GetTerritory().UpdateTerritory();
            }

            this.UpdateTerritory();
            this.UpdateScreenRects();
        }

        /// <summary>
        /// Stores the world's random generator and derives one generator per behavior group from
        /// it. It then spawns the waiting entities of player -1, followed by each faction's, and
        /// updates each faction's territory once its army is in.
        /// </summary>
        public void Spawn(NetRandom r)
        {
            this.Random = r;

            // Behavior Random gets generated before anything else
            for (int i = 0; i < World.BehaviorGroups; ++i)
            {
                // Each group seed is the next value from Random, taken in group order, so the
                // group generators depend only on the generator passed in.
                this.BehaviorRandom[i] = new NetRandom(this.Random.Next());
            }

            List<int> playerIndexes = new List<int>();
            foreach (Actor a in EntityActors)
            {
                playerIndexes.Add(a.PlayerIndex);
            }

            // Entities with player index -1 spawn before any faction's entities.
            this.SpawnArmy(-1);

            foreach (KeyValuePair<int, Faction> kvp in this.Factions)
            {
                this.SpawnArmy(kvp.Key);
                this.Factions[kvp.Key].Army.GetTerritory().UpdateTerritory();
            }
        }

        /// <summary>
        /// Creates a new renderer, disposing any earlier one, and starts all listed entities. It
        /// then creates one orthographic camera per faction, tied to that faction's team, starts
        /// the scene and particles, and subscribes the damage, screen-shake and rumble handlers.
        /// PostLoad must run first, since this reads Factions and the entity lists.
        /// </summary>
        public void Start(Session session, ContentManager content)
        {
            DebugTools.Write("GA_Log: World.Start(session={0},content={1}) called", session, content, DebugTools.Categories.CustomLobbyEvents, DebugTools.Importance.VERBOSE);
            DebugTools.Write("GA_Log: starting Ambience", DebugTools.Categories.CustomLobbyEvents, DebugTools.Importance.VERBOSE);
            this.Ambience.Start();

            if (this.Renderer != null)
            {
                this.Renderer.Dispose();
            }

            this.Renderer = new WorldRenderer(session, content);

            foreach (Entity entity in this.Entities)
            {
                entity.Start();
            }

            foreach (KeyValuePair<int, Faction> faction in this.Factions)
            {
                // Each camera gets the faction's player index and team index, and is stored both
                // on the faction, through an entity reference, and in Cameras.
                Camera cam = new Camera();
                cam.PlayerIndex = faction.Key;
                cam.OnCreate(this, CameraData.GetData("orthographiccamera"), true);
                cam.TeamIndex = faction.Value.Team;
                cam.Spawn();
                this.Factions[faction.Key].CameraRef = new EntityReference<Camera>(cam);
                this.RegisterCamera(cam);
            }

            if (this.Scene != null)
            {
                this.Scene.Start();
            }

            this.Particles.Start(this.Cameras);

            this.Events.DamageEvents.Listen(this.OnDamageEvent);
            this.Events.ScreenShakeEvents.Listen(this.OnScreenShakeEvent);
            this.Events.ControllerRumbleEvents.Listen(this.OnControllerRumbleEvent);

            // Record the number of local players playing -- does not decrease when a player dies.
            this.LocalPlayerCount = this.Factions.Values.Count((Faction f) => f.Active && f.IsLocal && f.PlayerControlled);
        }

        /// <summary>
        /// Start must have run first, because the renderer is disposed without a null check.
        /// </summary>
        public void Stop()
        {
            this.Ambience.Stop();
            this.Renderer.Dispose();
            this.Events.Stop();
            this.Script.Stop();
        }

        /// <summary>
        /// Disposes every listed entity and the particles, and clears the entity collections and
        /// the decals; the renderer is left to Stop.
        /// </summary>
        public void Dispose()
        {
            foreach (Entity entity in this.Entities)
            {
                entity.Dispose();
            }

            this.Particles.Dispose();
            this.Decals.Clear();
            this.Entities.Clear();
            this.EntitiesById.Clear();
            this.EntityNonDecor.Clear();
            this.Weather = null;
        }

        /// <summary>
        /// Spawns every unspawned gameplay entity that belongs to player index t, is not being
        /// removed and is not set to wait. UnspawnedEntityList builds a new array, so entities
        /// spawning during the loop do not change what it iterates.
        /// </summary>
        public void SpawnArmy(int t)
        {
            foreach (GameplayEntity entity in this.UnspawnedEntityList)
            {
                if (entity.PlayerIndex == t && !entity.IsRemoving() && !entity.WaitToSpawn)
                {
                    entity.Spawn();
                }
            }
        }
        
        public void RegisterCamera(Camera camera)
        {
            this.Cameras.Add(camera);
        }

        /// <summary>
        /// Throws KeyNotFoundException for an unknown id, and returns null when the entity exists
        /// but is not a T.
        /// </summary>
        public T GetEntity<T>(int index) where T : Entity
        {
            return EntitiesById[index] as T;
        }

        /// <summary>
        /// Assigns the next free id above LastEntityId and registers the entity at once, but defers
        /// its PostLoad and Start to AddAndRemoveEntities. Example: with LastEntityId at 5 and ids
        /// 6 and 7 taken, the loop logs two warnings and returns 8.
        /// </summary>
        public int AddEntity(Entity e)
        {
            ++this.LastEntityId;
            while (this.EntitiesById.ContainsKey(this.LastEntityId))
            {
                ++this.LastEntityId;
                DebugTools.Write("Entity {0} with ID {1} already existed.", e.DataName, this.LastEntityId, DebugTools.Categories.None, DebugTools.Importance.WARNING);
            }

            this.EntitiesById.Add(this.LastEntityId, e);
            this.EntitiesToAdd.Add(e);
            return this.LastEntityId;
        }

        /// <summary>
        /// Re-registers an entity under the id it already carries instead of allocating a new one;
        /// for an id that is already present it does nothing.
        /// </summary>
        public void RestoreEntity(Entity e)
        {
            if (!this.EntitiesById.ContainsKey(e.EntityId))
            {
                this.EntitiesById.Add(e.EntityId, e);
                this.EntitiesToAdd.Add(e);
            }
        }

        /// <summary>
        /// Returns null when no faction has that index.
        /// </summary>
        public Faction GetFaction(int playerIndex)
        {
            return this.Factions.GetValueOrDefault(playerIndex);
        }

        /// <summary>
        /// Checks against the whole map; IsInPlayArea checks against PlayArea instead, whose Y
        /// holds the z range.
        /// </summary>
        public bool IsInWorld(Point2 gridPos)
        {
            if (gridPos.X < 0 || gridPos.Z < 0 || gridPos.X >= this.Dimensions.X || gridPos.Z >= this.Dimensions.Z)
            {
                return false;
            }

            return true;
        }

        public bool IsInWorld(int x, int z)
        {
            if (x < 0 || z < 0 || x >= this.Dimensions.X || z >= this.Dimensions.Z)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Rectangle.Right and Bottom are exclusive, so a play area at (0, 0) that is 64 wide
        /// accepts x from 0 to 63.
        /// </summary>
        public bool IsInPlayArea(Point2 gridPos)
        {
            if (gridPos.X < this.PlayArea.X || gridPos.Z < this.PlayArea.Y || gridPos.X >= this.PlayArea.Right || gridPos.Z >= this.PlayArea.Bottom)
            {
                return false;
            }

            return true;
        }

        public bool IsInPlayArea(int x, int z)
        {
            if (x < this.PlayArea.X || z < this.PlayArea.Y || x >= this.PlayArea.Right || z >= this.PlayArea.Bottom)
            {
                return false;
            }

            return true;
        }
        
        /// <summary>
        /// A null actor stands for any ground unit, and the check only asks whether the target tile
        /// is open. A flying-capable actor only needs the tile to be in the world. Any other actor
        /// must be able to step there from its current grid position, which also limits the
        /// elevation change to one level.
        /// </summary>
        public bool CanTravel(Point2 gridPos, Actor actor)
        {
            if (!IsInWorld(gridPos))
            {
                return false;
            }

            if (actor == null && !this.CanTraverseGround(gridPos))
            {
                return false;
            }

            if (actor != null && !actor.IsFlyingCapable() && !this.CanTravelGround(actor.GridPosition, gridPos))
            {
                return false;
            }

            return true;
        }
        
        public Point2 GetGridPosition(FPoint pos)
        {
            // Floors both axes, so -0.5 maps to tile -1 rather than 0, and each tile covers the
            // half-open interval [n, n+1).
            int x = (int)System.Math.Floor(pos.X.ToDouble());
            int z = (int)System.Math.Floor(pos.Z.ToDouble());
            return new Point2(x, z);
        }

        public Point2 GetGridPosition(FInt fx, FInt fz)
        {
            int x = (int)System.Math.Floor(fx.ToDouble());
            int z = (int)System.Math.Floor(fz.ToDouble());
            return new Point2(x, z);
        }

        public FPoint GetWorldPosition(Point2 pos)
        {
            // Returns the tile center: (3, 4) becomes (3.5, that tile's elevation, 4.5).
            FInt x = pos.X + FIntConst.OneHalf;
            FInt z = pos.Z + FIntConst.OneHalf;

            return new FPoint(x, this.GetElevation(pos.X, pos.Z), z);
        }

        public FPoint GetElevationPosition(FPoint pos)
        {
            return new FPoint(pos.X, this.GetElevation((int)pos.X, (int)pos.Z), pos.Z);
        }
        
        public int[,] GetCurrentWorldElevation()
        {
            // Copies the elevation grid into a rectangular array of the same size.
            int[,] elevation = new int[this.Dimensions.X, this.Dimensions.Z];
            for (int i = 0; i < this.Dimensions.X; ++i)
            {
                for (int j = 0; j < this.Dimensions.Z; ++j)
                {
                    elevation[i, j] = this.GetElevation(i, j);
                }
            }

            return elevation;
        }

        // Returns a pixel offset relative to world center
        public Vector3 GetPixelWorldPosition(Vector3 pos)
        {
            // center is half of X + Z. Example: a 64 by 64 map gives 64, and (10, 0, 4) becomes
            // (70, 0, 78); taking x - z and x + z turns the grid 45 degrees onto the screen axes.
            float center = (this.Dimensions.X + this.Dimensions.Z) / 2f;
            Vector3 windowPos = new Vector3(pos.X - pos.Z + center, 0, pos.X + pos.Z + center);
            return windowPos;
        }

        public Vector3 GetWorldPixelPosition(FPoint pos)
        {
            return GetWorldPixelPosition(pos.ToVector3());
        }
        
        public Point GetWorldPixelSize()
        {
            // Example: a 64 by 64 map gives 128 * 18 = 2304 by 128 * 12 = 1536 pixels, plus
            // GameView.WorldMargin on each axis.
            return new Point((this.Dimensions.X + this.Dimensions.Z) * TileOffset.X + GameView.WorldMargin.X, (this.Dimensions.X + this.Dimensions.Z) * TileOffset.Y + GameView.WorldMargin.Z);
        }

        // Sprites are bottom-centric. When they are drawn they need to be positioned based on their bottom instead of depth.
        public Vector3 GetWorldPixelPosition(Vector3 pos)
        {
            // Returns screen X in X, screen Y in Z, and the depth (x + z) * 12, before any
            // elevation lift, in Y for sorting. Example on a map whose Dimensions.Z is 64: (10, 2,
            // 4) has depth 168, screen X (10 - 4 + 64) * 18 = 1260 and screen Y 168 - 2 * 6 = 156,
            // each plus the margin.
            float depth = (float)(pos.X + pos.Z) * TileOffset.Y;
            pos.X = (pos.X - pos.Z + this.Dimensions.Z) * TileOffset.X + GameView.WorldMargin.X;
            pos.Z = depth - pos.Y * ElevationHeight + GameView.WorldMargin.Z;
            pos.Y = depth;
            return pos;
        }

        public static FPoint SpritePixelToWorldSpace(Point2 pixelSpace)
        {
            // Turns a pixel offset in sprite space into a world offset. Pixel Z becomes elevation
            // at 6 pixels per unit, and pixel X becomes equal and opposite steps in world x and z
            // at 30 pixels each. Example: (60, 12) gives z = 2 and x = -2, so the result is (2,
            // -2, -2).
            FInt x = (FInt)(-pixelSpace.Z) / ElevationHeight;
            FInt z = (FInt)pixelSpace.X / (TileOffset.Y + TileOffset.X);
            FPoint entityPos = FPoint.Create(z, x, -z);
            return entityPos;
        }

        // Useful for sorting by depth
        // Takes view window space so 0,0 is the center of the viewing area and then offsets it onto the world
        public Vector3 ScreenPixelToWorldSpaceVec3(Point2 pixelSpace)
        {
            // Inverts the isometric projection around the view center. After half the world
            // resolution is subtracted, the pixel offset is divided by a full tile width (36) and
            // tile height (24), and x + z and z - x then give world x and z around the map center.
            // Example: the exact center pixel maps to (Dimensions.X / 2, 0, Dimensions.Z / 2).
            Point resolution = WorldRenderer.GetWorldResolution(this.Dimensions);
            float x = (pixelSpace.X - resolution.X / 2) / (float)(TileOffset.X * 2);
            float z = (pixelSpace.Z - resolution.Y / 2) / (float)(TileOffset.Y * 2);
            Vector3 entityPos = new Vector3(x + z + (float)this.Dimensions.X / 2, 0, z - x + (float)this.Dimensions.Z / 2);
            return entityPos;
        }

        public FPoint GetClosestInWorldPoint(FPoint originalPoint)
        {
            // Clamps X and Z into the map, from 0 to size - 1; Y keeps its default value.
            return new FPoint()
            {
                X = FInt.Min(FInt.Max(0, originalPoint.X), this.Dimensions.X - 1),
                Z = FInt.Min(FInt.Max(0, originalPoint.Z), this.Dimensions.Z - 1)
            };
        }

        public Point2 GetClosestInWorldPoint(Point2 originalPoint)
        {
            return new Point2()
            {
                X = System.Math.Min(System.Math.Max(0, originalPoint.X), this.Dimensions.X - 1),
                Z = System.Math.Min(System.Math.Max(0, originalPoint.Z), this.Dimensions.Z - 1)
            };
        }

        public Point2 Get2x2GridPosition(Point2 pos)
        {
            // Rounds each axis down to an even value, so (5, 8) becomes (4, 8). The C# remainder
            // keeps the sign, so -3 becomes -2.
            pos.X = pos.X - (pos.X % 2);
            pos.Z = pos.Z - (pos.Z % 2);
            return pos;
        }

        public DrawableEntity GetClosestDialogGiver(DrawableEntity to)
        {
            // Scans a radius of 4 tiles around the entity and returns the nearest one, by XZ
            // distance, among the gameplay entities that can show dialog and whose own interaction
            // range in tiles reaches the caller; returns null when none qualifies.
            FInt bestDist = FIntConst.MaxValue;
            DrawableEntity closest = null;
            Point2 toGridPos = new Point2(to.WorldPosition);
            int RADIUS = 4;
            ArmadaData.Utils.JaggedRadiusLoop(
                toGridPos,
                RADIUS,
                delegate(int i, int j)
                {
                    Point2 GridPos = new Point2(i, j);
                    if (this.IsInWorld(GridPos))
                    {
                        List<DrawableEntity> list = this.GetEntitiesAtGridPosition(GridPos);
                        foreach (DrawableEntity en in list)
                        {
                            GameplayEntity gen = en as GameplayEntity;

                            if (gen != null && gen.CanDisplayDialog)
                            {
                                FInt dist = (to.WorldPosition - en.WorldPosition).LengthXZ();
                                if (dist < bestDist && Point2.TileDistance(to.GridPosition, en.GridPosition) <= gen.DialogComponent.InteractionRange)
                                {
                                    bestDist = dist;
                                    closest = en;
                                }
                            }
                        }
                    }
                });

            return closest;
        }
        
        // Gives highest priority to HQs to check if there are any fields
        public KeyValuePair<StructureData, Point2> GetNeighboringHQPosition(StructureData buildStructure, Point2 gridPoint)
        {
            // Scans tiles from bounds.X - 1 to bounds.Right + 1 and from bounds.Y - 1 to
            // bounds.Bottom + 1, offset by gridPoint. The first mineral found whose structure is
            // the gristmill wins, and its structure and grid position are returned; otherwise the
            // inputs come back unchanged.
            Rectangle bounds = buildStructure.GetBounds();

            for (int i = bounds.X - 1; i <= bounds.Right + 1; ++i)
            {
                for (int j = bounds.Y - 1; j <= bounds.Bottom + 1; ++j)
                {
                    Point2 p = new Point2(gridPoint.X + i, gridPoint.Z + j);
                    if (this.IsInWorld(p))
                    {
                        Mineral mineral = this.GetMineral(p);

                        if (mineral != null && mineral.GetData().Structure != null && mineral.GetData().Structure.Data == DataSet.Active.GristmillData)
                        {
                            Point2 conflictingPosition = mineral.GridPosition;
                            StructureData conflictingStructure = mineral.GetData().Structure.Data;
                            return new KeyValuePair<StructureData, Point2>(conflictingStructure, conflictingPosition);
                        }
                    }
                }
            }

            return new KeyValuePair<StructureData, Point2>(buildStructure, gridPoint);
        }

        // Gets all neighbors that are valid FARM fields - this does not count neighbors that are already being farmed.
        public SortedSet<Point2> GetNeighboringFarms(Mineral hq)
        {
            // Collects mineral positions around the HQ over the same expanded range as
            // GetNeighboringHQPosition. The set keeps each position once, even when the same
            // mineral is found in several scanned cells.
            SortedSet<Point2> neighbors = new SortedSet<Point2>();
            Rectangle bounds = hq.GetData().Bounds;

            for (int i = bounds.X - 1; i <= bounds.Right + 1; ++i)
            {
                for (int j = bounds.Y - 1; j <= bounds.Bottom + 1; ++j)
                {
                    Point2 p = new Point2(hq.GridPosition.X + i, hq.GridPosition.Z + j);
                    if (this.IsInWorld(p))
                    {
                        Mineral mineral = this.GetMineral(p);
                        if (mineral != null && mineral.GetData().StartingMinerals > 0) // Use this to identify which minerals are capable of being farmed for neutral minerals on the world.
                        {
                            neighbors.Add(mineral.GridPosition);
                        }
                    }
                }
            }

            return neighbors;
        }

        public Structure GetStructureToSell(Point2 gridPos)
        {
            // Selling targets whatever structure is registered on that tile.
            return this.GetStructure(gridPos);
        }

        private void HandlePathCacheInvalidation(Entity e)
        {
            // Any movement-blocking gameplay entity that enters or leaves a tile clears the path
            // caches of all behavior groups, since cached routes may cross that tile.
            if (e is GameplayEntity && (e as GameplayEntity).BlockMovement())
            {
                for (int i = 0; i < World.BehaviorGroups; ++i)
                {
                    this.PathFinder[i].InvalidateCache();
                }
            }
        }

        public List<DrawableEntity> GetEntitiesAtGridPosition(Point2 pos)
        {
            // Direct grid lookups with no bounds check: callers must pass an in-world position, or
            // the array index throws.
            return this._entityGrid[pos.X][pos.Z];
        }

        public Structure GetStructure(Point2 pos)
        {
            return this._structureGrid[pos.X][pos.Z];
        }

        public List<Decor> GetDecor(Point2 pos)
        {
            return this._decorGrid[pos.X][pos.Z];
        }

        public List<Actor> GetActors(Point2 pos)
        {
            return this._actorGrid[pos.X][pos.Z];
        }

        public Mineral GetMineral(Point2 pos)
        {
            return this._mineralGrid[pos.X][pos.Z];
        }

        public void RemoveEntityAtGridPosition(Point2 pos, DrawableEntity e)
        {
            // Unregisters the entity from the tile's general list and from its type-specific grid.
            // It then always rebuilds the tile's collision bit and, for vision blockers, its
            // visibility bit. Positions outside the map are ignored.
            if (!this.IsInWorld(pos))
            {
                return;
            }

            this.HandlePathCacheInvalidation(e);
            this._entityGrid[pos.X][pos.Z].Remove(e);

            if (e is Actor)
            {
                this._actorGrid[pos.X][pos.Z].Remove(e as Actor);
            }
            else if (e is Decor)
            {
                this._decorGrid[pos.X][pos.Z].Remove(e as Decor);
            }
            else if (e is Structure)
            {
                // Clears the slot without checking that it holds e.
                this._structureGrid[pos.X][pos.Z] = null;
            }
            else if (e is Mineral)
            {
                this._mineralGrid[pos.X][pos.Z] = null;
            }

            this.UpdateCollision(pos);

            if (e.GetData().BlockVision)
            {
                this.UpdateTileVisibility(pos.X, pos.Z);
            }
        }

        public void SetEntityGridPosition(Point2 pos, DrawableEntity e)
        {
            // Registers the entity on a tile once; a repeat call for the same tile does nothing.
            // Structures and minerals overwrite the tile's single slot. Collision is rebuilt only
            // when e blocks movement, since an entity that does not block cannot set the bit.
            if (!this.IsInWorld(pos))
            {
                return;
            }

            if (!this._entityGrid[pos.X][pos.Z].Contains(e))
            {
                this.HandlePathCacheInvalidation(e);
                this._entityGrid[pos.X][pos.Z].Add(e);
                if (e is Actor)
                {
                    this._actorGrid[pos.X][pos.Z].Add(e as Actor);
                }
                else if (e is Decor)
                {
                    this._decorGrid[pos.X][pos.Z].Add(e as Decor);
                }
                else if (e is Structure)
                {
                    this._structureGrid[pos.X][pos.Z] = e as Structure;
                }
                else if (e is Mineral)
                {
                    this._mineralGrid[pos.X][pos.Z] = e as Mineral;
                }

                if (e.BlockMovement())
                {
                    this.UpdateCollision(pos);
                }

                if (e.GetData().BlockVision)
                {
                    this.UpdateTileVisibility(pos.X, pos.Z);
                }
            }
        }

        public List<Entity> GetUnspawnedGridEntity(Point2 pos)
        {
            // Linear scan of Entities for drawable ones whose GridPosition equals pos, regardless
            // of Spawned.
            return this.Entities.Where(a => a is DrawableEntity && (a as DrawableEntity).GridPosition == pos).ToList();
        }

        public FInt GetRemainingFarmFood(Structure hq)
        {
            // Sums the farm minerals at the eight positions two tiles away in each straight and
            // diagonal direction, skipping the center. Example: an HQ at (10, 10) checks (8, 8),
            // (10, 8), (12, 8), (8, 10), (12, 10), (8, 12), (10, 12) and (12, 12). A position
            // counts only if it has a structure of the HQ's faction and a mineral still holding
            // more than zero.
            FInt total = 0;

            for (int i = -1; i <= 1; ++i)
            {
                for (int j = -1; j <= 1; ++j)
                {
                    if (i != 0 || j != 0)
                    {
                        Point2 pos = hq.GridPosition + new Point2(i, j) * 2;
                        if (this.IsInWorld(pos))
                        {
                            Mineral m = this.GetMineral(pos);
                            Structure s = this.GetStructure(pos);
                            if (s != null && s.Faction == hq.Faction && m != null && m.Minerals > 0)
                            {
                                total += m.Minerals;
                            }
                        }
                    }
                }
            }

            return total;
        }

        public SlopeData.SlopeType GetSlopeType(int x, int z)
        {
            // Recomputes the whole slope map on first use after anything has set _slopesDirty,
            // then reads the cached value.
            if (this._slopesDirty)
            {
                this.UpdateSlopes();
            }

            return this._slopeTypes[x][z];
        }

        public void SetSlopesDirty()
        {
            this._slopesDirty = true;
        }

        private void UpdateSlopes()
        {
            // Clears the flag first, then classifies every tile.
            this._slopesDirty = false;
            for (int i = 0; i < this.Dimensions.X; ++i)
            {
                for (int j = 0; j < this.Dimensions.Z; ++j)
                {
                    this._slopeTypes[i][j] = this.GetSlopeTypeInternal(i, j);
                }
            }
        }

        private SlopeData.SlopeType GetSlopeTypeInternal(int x, int z)
        {
            // Classifies a tile by its neighbours' elevations. Even elevations are flat. An odd
            // elevation is a ramp tile, and then every in-world neighbour must lie within one
            // level, at least one must be higher and one lower, and the higher neighbours must
            // form a single side or corner. neighbor[1] is z - 1 (north), [7] is z + 1 (south),
            // [3] is x - 1 (west), [5] is x + 1 (east), and [0], [2], [6], [8] are the corners.
            // Example: elevation 3 with only the z - 1 neighbour at 4 and the rest at 3 or 2
            // returns North.
            int elevation = this.GetElevation(x, z);
            // elevation%2 == 1 is the definition of ramps
            // there are 8 types of ramps - 4 sides, 4 corners
            // 4 of them are always going down, so no matter what only one of the neighbors is ever higher
            bool hasHigh = false;
            bool hasLow = false;

            // check immediate neighbors
            bool rampTile = elevation % 2 == 1;
            if (rampTile)
            {
                for (int x1 = 0; x1 < 3; ++x1)
                {
                    for (int y1 = 0; y1 < 3; ++y1)
                    {
                        if (this.IsInWorld(x + x1 - 1, z + y1 - 1))
                        {
                            int n = this.GetElevation(x + x1 - 1, z + y1 - 1) - elevation;
                            neighbor[x1 + y1 * 3] = n;

                            if (n < -1 || n > 1)
                            {
                                return SlopeData.SlopeType.Invalid;
                            }

                            // If this is a ramp, it should never connect to a ramp with the same slope
                            if (rampTile)
                            {
                                if (n == -1)
                                {
                                    hasLow = true;
                                }
                                else if (n == 1)
                                {
                                    hasHigh = true;
                                }
                            }
                        }
                        else
                        {
                            // A neighbour off the map counts as both higher and lower, so a ramp
                            // at the map edge is not rejected for lacking one side.
                            hasHigh = true;
                            hasLow = true;
                        }
                    }
                }

                if (!hasHigh || !hasLow)
                {
                    return SlopeData.SlopeType.Invalid;
                }

                // look for edge connections first
                if (neighbor[1] == 1)
                {
                    // Tiles higher on both the north and the south side cannot form one ramp.
                    if (neighbor[7] == 1)
                    {
                        return SlopeData.SlopeType.Invalid;
                    }

                    else if (neighbor[3] == 1)
                    {
                        // North plus west makes a diagonal ramp; a high east or south-east tile
                        // would add a second rising side.
                        if (neighbor[5] == 1 || neighbor[8] == 1)
                        {
                            return SlopeData.SlopeType.Invalid;
                        }

                        return SlopeData.SlopeType.NorthWest;
                    }
                    else if (neighbor[5] == 1)
                    {
                        // North plus east; a high south-west corner would rise on the opposite
                        // side.
                        if (neighbor[6] == 1)
                        {
                            return SlopeData.SlopeType.Invalid;
                        }

                        return SlopeData.SlopeType.NorthEast;
                    }
                    else if (neighbor[6] == 1 || neighbor[8] == 1)
                    {
                        return SlopeData.SlopeType.Invalid;
                    }

                    // Reached when only the north edge is high and neither southern corner is.
                    return SlopeData.SlopeType.North;
                }
                else if (neighbor[7] == 1)
                {
                    if (neighbor[3] == 1)
                    {
                        if (neighbor[2] == 1 || neighbor[5] == 1)
                        {
                            return SlopeData.SlopeType.Invalid;
                        }

                        return SlopeData.SlopeType.SouthWest;
                    }
                    else if (neighbor[5] == 1)
                    {
                        if (neighbor[0] == 1)
                        {
                            return SlopeData.SlopeType.Invalid;
                        }

                        return SlopeData.SlopeType.SouthEast;
                    }
                    else if (neighbor[0] == 1 || neighbor[2] == 1)
                    {
                        return SlopeData.SlopeType.Invalid;
                    }

                    return SlopeData.SlopeType.South;
                }
                else if (neighbor[3] == 1)
                {
                    // West edge alone: a high tile anywhere in the east column would make the ramp
                    // rise both ways.
                    if (neighbor[2] == 1 || neighbor[5] == 1 || neighbor[8] == 1)
                    {
                        return SlopeData.SlopeType.Invalid;
                    }

                    return SlopeData.SlopeType.West;
                }
                else if (neighbor[5] == 1)
                {
                    if (neighbor[0] == 1 || neighbor[6] == 1)
                    {
                        return SlopeData.SlopeType.Invalid;
                    }

                    return SlopeData.SlopeType.East;
                }

                // check the corners next
                else if (neighbor[0] == 1)
                {
                    // A north-west corner ramp needs the other three corners not to be high; all
                    // four edges are already known not to be high at this point.
                    if (neighbor[2] == 1 || neighbor[6] == 1 || neighbor[8] == 1)
                    {
                        return SlopeData.SlopeType.Invalid;
                    }
                    return SlopeData.SlopeType.NorthWestCorner;
                }
                else if (neighbor[6] == 1)
                {
                    if (neighbor[2] == 1 || neighbor[8] == 1)
                    {
                        return SlopeData.SlopeType.Invalid;
                    }
                    return SlopeData.SlopeType.SouthWestCorner;
                }
                else if (neighbor[2] == 1)
                {
                    if (neighbor[8] == 1)
                    {
                        return SlopeData.SlopeType.Invalid;
                    }
                    return SlopeData.SlopeType.NorthEastCorner;
                }
                else if (neighbor[8] == 1)
                {
                    return SlopeData.SlopeType.SouthEastCorner;
                }
                // no connections meet the requirements of ramps their type is invalid and should use the terrain specified
                else
                {
                    return SlopeData.SlopeType.Invalid;
                }
            }
            else
            {
                return SlopeData.SlopeType.Flat;
            }
        }

        public Color GetColor(int faction)
        {
            // Negative indices, including neutral -2 and -1, and unknown factions are drawn white.
            if (faction < 0)
            {
                return Color.White;
            }

            if (this.Factions.ContainsKey(faction))
            {
                return this.Factions[faction].GetColor();
            }

            return Color.White;
        }
        
        // Frustum culling
        public bool IsOnScreen(Rectangle rect)
        {
            // Locked because UpdateScreenRects clears and refills this list. Returns true when the
            // rectangle meets any active camera's view.
            lock (this._screenRects)
            {
                foreach (Rectangle rRect in this._screenRects)
                {
                    if (rRect.Intersects(rect))
                    {
                        return true;
                    }
                }
            }

            return false;
        }
        
        public bool IsOnScreen(DrawableEntity entity)
        {
            // Builds the screen rectangle from the first sprite's pivot and frame size; an entity
            // without a sprite is tested as a zero-size rectangle at its draw position.
            Vector3 worldPosition = this.GetWorldPixelPosition(entity.DrawPosition);
            AnimatedSprite sprite = entity.Sprites.FirstOrDefault();

            if (sprite != null)
            {
                Rectangle spriteRect = new Rectangle((int)(worldPosition.X - sprite.SpriteData.Pivot.X), (int)(worldPosition.Z - sprite.SpriteData.Pivot.Z), sprite.SpriteData.FrameWidth, sprite.SpriteData.FrameHeight);
                return this.IsOnScreen(spriteRect);
            }
            else
            {
                Rectangle rect = new Rectangle((int)worldPosition.X, (int)worldPosition.Z, 0, 0);
                return this.IsOnScreen(rect);
            }
        }

        // Is there a visible tile in the sprite that is onscreen?
        public bool IsOnScreen(Rectangle rect, int team)
        {
            lock (this._teamScreenRects)
            {
                // Returns false when the team has no active camera, so a team without a local view
                // never counts anything as on screen.
                if (!this._teamScreenRects.ContainsKey(team))
                {
                    return false;
                }

                foreach (Rectangle rRect in this._teamScreenRects[team])
                {
                    if (rRect.Intersects(rect))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        // Is there a visible tile in the sprite that is onscreen?
        public bool IsOnScreen(DrawableEntity entity, int team)
        {
            Vector3 worldPosition = this.GetWorldPixelPosition(entity.DrawPosition);
            AnimatedSprite sprite = entity.Sprites.FirstOrDefault();

            if (sprite != null)
            {
                Rectangle spriteRect = new Rectangle((int)(worldPosition.X - sprite.SpriteData.Pivot.X), (int)(worldPosition.Z - sprite.SpriteData.Pivot.Z), sprite.SpriteData.FrameWidth, sprite.SpriteData.FrameHeight);
                return this.IsOnScreen(spriteRect, team);
            }
            else
            {
                Rectangle rect = new Rectangle((int)worldPosition.X, (int)worldPosition.Z, 0, 0);
                return this.IsOnScreen(rect, team);
            }
        }

        public void ToggleWeather(WeatherData weatherToSet = null)
        {
            // With no argument, this advances to the weather after the current one in DataSet
            // order, wrapping around to the first. Example: with weathers a, b and c and c active,
            // a is chosen. If the current name is not found, nothing changes, because SetWeather
            // ignores null.
            if (weatherToSet == null)
            {
                List<WeatherData> weathers = DataSet.Active.GetAllData<WeatherData>();
                for (int i = 0; i < weathers.Count; ++i)
                {
                    if (weathers[i].GetName() == this.Weather.Data.GetName())
                    {
                        ++i;
                        if (i >= weathers.Count)
                        {
                            i = 0;
                        }
                        weatherToSet = weathers[i];
                        break;
                    }
                }
            }
            this.SetWeather(weatherToSet);
        }

        public void SetWeather(WeatherData weatherToSet)
        {
            // Stops the current weather and re-creates it in place from the new data, then
            // announces its name as an info message. Renderer content and ambience are reloaded
            // afterward so both pick up the new weather.
            if (weatherToSet == null)
            {
                return;
            }

            if (this.Weather != null)
            {
                this.Weather.Stop();
            }

            this.Weather.OnCreate(weatherToSet);
            this.Weather.PostLoad(this);
            this.Events.MessageEvents.FireEvent(this, new WorldEvents.EventArgsMessage { Text = this.Weather.Data.GetName(), MessageType = WorldEvents.WorldMessageType.Info });

            // Update the renderer
            if (this.Renderer != null)
            {
                this.Renderer.SetDirty();
                this.Renderer.LoadContent();
            }

            this.Ambience.UpdateWeather();
        }

        public void GetCommanderSkidVariables(bool isLocal, out FInt skidThreshold, out FInt stopRunningThreshold)
        {
            // A local commander with zero input delay gets a skid threshold of 0.9 and a
            // stop-running threshold of 0.1. With input delay, or for a remote commander, the
            // thresholds are 0.15 and 0.9.
            if (this._inputDelay == 0 && isLocal)
            {
                skidThreshold = 0.9f;
                stopRunningThreshold = 0.1f;
            }
            else
            {
                skidThreshold = 0.15;
                stopRunningThreshold = 0.9;
            }
        }

        public void Update(FInt dt)
        {
            this.Renderer.InterpolationTime = 0; // Turns off the renderer so it doesn't potentially read world data.
            // One simulation tick. Team AI runs on a task while Faction.UpdateStats runs on this
            // thread, and the wait before UpdateBehaviors means the two overlap only with each
            // other. Entity additions and removals queued during the tick are applied last, so no
            // list iterated above changes mid-loop, and territory is recomputed at most once per
            // tick however often it was marked dirty.
            this.Script.Update(dt);

            // Update Factions
            foreach (Faction faction in this.Factions.Values)
            {
                faction.Update(dt);
            }

            // Start the AI calculation: starts the thread but defers the wait until after collision physics is done
            Task AITask = Task.Factory.StartNew(() =>
            {
                foreach (KeyValuePair<int, Team> teamKVP in this.Teams)
                {
                    teamKVP.Value.Update(dt);
                }
            });

            // Update the stats of all factions/bases
            Faction.UpdateStats(this);

            // Finish the AI calculation
            AITask.Wait();

            // Build spawning and collision and etc...
            this.UpdateBehaviors(dt);
            this.UpdateEntities(dt);
            this.CollideActors();

            if (this._territoryDirty)
            {
                this._territoryDirty = false;
                this.UpdateTerritory();
            }

            this.AddAndRemoveEntities();
        }
        
        public void UpdateCameras(float elapsedTime)
        {
            // Runs once per frame. It snapshots the interpolation time, copies each actor's draw
            // position into GUIPosition, moves the cameras, and rebuilds the screen rectangles
            // from their new views.
            this.Renderer.LastInterpolationTime = this.Renderer.InterpolationTime;

            foreach (Actor actor in this.EntityActors)
            {
                actor.GUIPosition = actor.DrawPosition;
            }

            // Update the cameras
            foreach (Camera camera in this.Cameras)
            {
                camera.Update(elapsedTime);
            }

            // Update onscreen stuff
            this.UpdateScreenRects();
        }
        
        public void PrepDraw(float elapsedTime)
        {
            this.Ambience.Update();
            this.Renderer.PrepDraw(elapsedTime);
        }
        
        public void Draw(float dt, bool drawUI)
        {
            this.Renderer.Draw(dt, drawUI);
        }

        private void UpdateBehaviors(FInt dt)
        {
            // Each behavior group runs on its own task over its own queue. A task dequeues up to
            // 15 items: an item not being removed goes back to the tail, so the next tick
            // continues after it, while a removing item is dropped from the queue for good. Only
            // items that are spawned, alive and not being removed evaluate their behavior.
            // Example: a queue of 40 items evaluates items 1 to 15 this tick and 16 to 30 on the
            // next.
            int updateCount = 15;
            Task[] tasks = new Task[World.BehaviorGroups];
            for (int i = 0; i < World.BehaviorGroups; ++i)
            {
                // Copied so that each task captures its own group index rather than the loop
                // variable that all iterations share.
                int index = i;
                tasks[i] = Task.Factory.StartNew(
                    () =>
                    {
                        for (int j = 0; j < Math.Min(updateCount, this.EntityBuildable[index].Count); ++j)
                        {
                            Buildable item = this.EntityBuildable[index].Dequeue();
                            if (!item.IsRemoving())
                            {
                                this.EntityBuildable[index].Enqueue(item);
                            }

                            if (item.Spawned && !item.IsRemoving() && item.Alive)
                            {
                                item.UpdateBehaviorEval();
                            }
                        }
                    });
            }
            
            Task.WaitAll(tasks);
        }

        private void UpdateEntities(FInt dt)
        {
            // Only entities in EntitiesSimulated that are spawned and not being removed get
            // updated; dialogs are then updated by index.
            foreach (Entity entity in this.EntitiesSimulated)
            {
                if (entity.Spawned && !entity.IsRemoving())
                {
                    entity.Update(dt);
                }
            }

            // Dialogs type their lines and fire their completion events.
            for (int i = 0; i < this.EntityDialog.Count; i++)
            {
                this.EntityDialog[i].Update(dt);
            }
        }

        public void UpdateEditorVisuals(FInt dt)
        {
            // Editor path: advances the sprite animations of every drawable entity without running
            // any game logic.
            foreach (Entity entity in this.Entities)
            {
                DrawableEntity renderEntity = entity as DrawableEntity;
                if (renderEntity != null)
                {
                    foreach (AnimatedSprite sprite in renderEntity.Sprites)
                    {
                        sprite.Update(dt);
                    }
                }
            }
        }

        public void AddAndRemoveEntities()
        {
            // Applies the queues gathered during the tick. New entities get PostLoad, and Start as
            // well once the renderer exists. A queued removal only goes through if the entity is
            // still removing at this point; it is then taken out of the entity list, the id
            // registry and the dialog, non-decor and simulated lists, and told of its removal.
            // Both queues are cleared either way.
            foreach (Entity entity in this.EntitiesToAdd)
            {
                entity.PostLoad();
                if (this.IsStarted)
                {
                    entity.Start();
                }
            }

            this.EntitiesToAdd.Clear();

            foreach (Entity entity in this.EntitiesToRemove)
            {
                if (entity.IsRemoving())
                {
                    this.Entities.Remove(entity);
                    this.EntitiesById.Remove(entity.EntityId);

                    if ((entity as GameplayEntity)?.DialogComponent != null)
                    {
                        this.EntityDialog.Remove((entity as GameplayEntity).DialogComponent);
                    }

                    if (!(entity is Decor))
                    {
                        this.EntityNonDecor.Remove(entity);
                    }

                    if (entity.GetData().IsSimulatedObject())
                    {
                        this.EntitiesSimulated.Remove(entity);
                    }

                    entity.OnActualRemoval();
                }
            }

            this.EntitiesToRemove.Clear();
        }
        
        public void UpdateScreenRects()
        {
            // Team-independent screen rects
            lock (this.LocalTeams)
            {
                this.LocalTeams.Clear();
                foreach (var camera in this.Cameras)
                {
                    if (camera.Active)
                    {
                        this.LocalTeams.Add(camera.TeamIndex);
                    }
                }
            }

            lock (this._teamScreenRects)
            {
                this._teamScreenRects.Clear();
                foreach (Camera camera in this.Cameras)
                {
                    if (camera.Active)
                    {
                        Rectangle rRect = camera.GetScreenWorldRect();
                        if (!this._teamScreenRects.ContainsKey(camera.TeamIndex))
                        {
                            this._teamScreenRects.Add(camera.TeamIndex, new List<Rectangle>());
                        }

                        this._teamScreenRects[camera.TeamIndex].Add(rRect);
                    }
                }
            }

            lock (this._screenRects)
            {
                this._screenRects.Clear();
                foreach (Camera camera in this.Cameras)
                {
                    if (camera.Active)
                    {
                        this._screenRects.Add(camera.GetScreenWorldRect());
                    }
                }
            }
        }

        public List<Rectangle> GetScreenRects()
        {
            // Returns a copy, so callers can iterate it without holding the lock.
            lock (this._screenRects)
            {
                return new List<Rectangle>(this._screenRects.ToList());
            }
        }

        public Dictionary<int, List<Rectangle>> GetTeamScreenRects()
        {
            // Copies the dictionary, but each team's list in the copy is the same list instance as
            // in _teamScreenRects.
            lock (this._teamScreenRects)
            {
                return new Dictionary<int, List<Rectangle>>(this._teamScreenRects);
            }
        }

        public List<Rectangle> GetScreenRects(int team)
        {
            // Returns a copy of the team's list, or an empty list when the team has no active
            // camera.
            lock (this._teamScreenRects)
            {
                List<Rectangle> rects;
                if (this._teamScreenRects.TryGetValue(team, out rects))
                {
                    return rects.ToList();
                }
            }

            return new List<Rectangle>();
        }

        // Pushes colliding actors away from each other
        // Only actors pushing into each other is handled here so the order of the loops doesn't bleed through
        private void CollideActors()
        {
            // Each colliding actor is checked against the structure on its tile and the other
            // actors on the same tile. A pair is pushed apart only when both are alive and on the
            // same flying plane, neither is a commander, neither stands on its reserved tile, and
            // they are not a same-team pair matching in attack range, speed and rally point. Each
            // pair is reached from both sides, so it can be pushed twice in one tick.
            for (int i = 0; i < this.EntityActors.Count; ++i)
            {
                Actor actor = this.EntityActors[i];
                if (!actor.Spawned || !actor.GetData().Collide || actor.IsRemoving() || !actor.Alive)
                {
                    continue;
                }

                if (actor.CurBehavior != null && actor.CurBehavior.IgnoreCollision())
                {
                    continue;
                }

                // Inertia from the actor's data, scaled by the current behavior's inertia factor;
                // it is set to zero below when the other actor is in siege posture.
                FInt inertia = actor.GetData().Inertia;
                if (actor.CurBehavior != null && actor.CurBehavior.Data != null)
                {
                    inertia *= (FInt)actor.CurBehavior.Data.Inertia;
                }

                Structure structure = this.GetStructure(actor.GridPosition);
                if (structure != null)
                {
                    actor.Collide(structure);
                }

                List<Actor> actorsInGridPos = this.GetActors(actor.GridPosition);
                if (actorsInGridPos.Count > 0)
                {
                    // Make a copy due to potential modification of the actor list by Collide.
                    foreach (Actor other in actorsInGridPos.ToList())
                    {
                        if (other == actor || !other.Spawned || !other.GetData().Collide || other.IsRemoving() || !other.Alive)
                        {
                            continue;
                        }

                        if (other.CurBehavior != null && other.CurBehavior.IgnoreCollision())
                        {
                            continue;
                        }

                        actor.Collide(other);

                        // If these two actors are in the same plane then compare sizes and push the smaller one out of the way
                        // We don't want air attempting to shove ground around or vice-versa
                        if (actor.IsFlying() != other.IsFlying())
                        {
                            continue;
                        }

                        if (actor.GetData().IsCommander || other.GetData().IsCommander)
                        {
                            continue;
                        }

                        if (other.CurBehavior != null && other.CurBehavior.Data != null && other.CurBehavior.IgnoreCollision())
                        {
                            continue;
                        }

                        // bugfix: If an actor and other are on same team and both attacking structures, for ranged-ranged or melee-melee pairs, prevent this code from running
                        // This prevents some types of collisions between actors killing structures in formation, so that more actors can attack at once
                        //     and greatly reduces the amount of collision calculation needed to stabilize actors.
                        if (actor.TeamIndex == other.TeamIndex 
                            && actor.GetCurrentAttackRange() == other.GetCurrentAttackRange()
                            && (actor.CurBehavior == null || !actor.CurBehavior.Data.IgnoreInertiaForUnlikeRanges)
                            && (other.CurBehavior == null || !other.CurBehavior.Data.IgnoreInertiaForUnlikeRanges)
                            && actor.GetSpeed() == other.GetSpeed()
                            && actor.RallyPosition == other.RallyPosition)
                        {
                            continue;
                        }

                        // diff points from other to actor, so adding it moves actor away and
                        // subtracting it moves other away.
                        FPoint diff = actor.WorldPosition - other.WorldPosition;
                        FInt dist2 = diff.LengthSquaredXZ();

                        // Inside the soft radius, the push grows with the overlap. Example: soft
                        // radii of 0.5 each sum to 1 and hard radii of 0.3 each sum to 0.6. At
                        // distance 0.5 the hard branch applies, diff * 1 * (0.6 - 0.5) / 0.5, a
                        // push of length 0.1; at distance 0.8 the soft branch applies, diff * 0.25
                        // * (1 - 0.8) / 0.8, a push of length 0.05.
                        FInt radius = actor.GetData().CollisionRadiusSoft + other.GetData().CollisionRadiusSoft;
                        if (dist2 < radius * radius)
                        {
                            diff.Y = FIntConst.Zero;

                            // If they are not at the exact same position
                            if (dist2 > FIntConst.Zero)
                            {
                                FInt radius2 = actor.GetData().CollisionRadiusHard + other.GetData().CollisionRadiusHard;
                                if (dist2 < radius2 * radius2)
                                {
                                    FInt length = FInt.Sqrt(dist2);
                                    diff = (diff * World._pushAmountHard) * (radius2 - length) / length;
                                }
                                else
                                {
                                    FInt length = FInt.Sqrt(dist2);
                                    diff = (diff * World._pushAmountSoft) * (radius - length) / length;
                                }
                            }
                            else
                            {
                                diff = new FPoint(World._pushAmountSamePosition, FIntConst.Zero, FIntConst.Zero); // Force something non-zero because they are at the exact same position
                            }

                            FInt otherInertia = other.GetData().Inertia;
                            if (other.CurBehavior != null && other.CurBehavior.Data != null)
                            {
                                otherInertia *= (FInt)other.CurBehavior.Data.Inertia;
                            }

                            // When either actor stands on the tile it has reserved, neither one is
                            // moved.
                            if (other.Reserved == other.GridPosition || actor.Reserved == actor.GridPosition)
                            {
                                continue;
                            }

                            // Some bolts are better at getting through crowds than others
                            if (!actor.IsPostureInactive(PostureType.SIEGE))
                            {
                                // An actor in siege posture sets the other's inertia to zero, so
                                // ratio becomes 0 and the actor holds still while the other takes
                                // the whole push; the next block is the mirror case.
                                otherInertia = FIntConst.Zero;
                            }

                            if (!other.IsPostureInactive(PostureType.SIEGE))
                            {
                                inertia = FIntConst.Zero;
                            }

                            // Inertia splits the push between the two. With inertia 2 and other
                            // inertia 1, ratio is 1/3, so the actor moves a third of diff and the
                            // other two thirds; when both are zero, neither moves.
                            if (inertia > FIntConst.Zero || otherInertia > FIntConst.Zero)
                            {
                                // If other is ignoring inertia then push actor A all the way out - this may not work all the time but it works most of the time
                                FInt ratio = otherInertia / (inertia + otherInertia);
                                actor.MoveTo(actor.WorldPosition + diff * ratio);
                                other.MoveTo(other.WorldPosition - diff * (FIntConst.OneF - ratio));
                            }
                        }
                    }
                }
            }
        }

        public void AddTerrainType(int index, string terrain)
        {
            // Registers or replaces the terrain name for an index and resolves it into the lookup
            // table; the index must be below 128, the table size.
            this.TerrainDictionary[index] = terrain;
            this._terrainDataMap[index] = TerrainData.GetData(terrain);
        }

        public TerrainData GetTerrainFromIndex(int index)
        {
            return this._terrainDataMap[index];
        }

        public int GetTerrainIndex(TerrainData t)
        {
            // Null terrain maps to 0, the empty slot. Known terrain returns its existing slot,
            // while new terrain takes the lowest empty slot from 1 upward and is registered by
            // name, so the numbering persists through TerrainDictionary. Example: with slots 1 and
            // 2 taken and slot 3 empty, the result is 3.
            int index = -1;

            if (t == null)
            {
                return 0;
            }

            for (int i = 0; i < this._terrainDataMap.Length; ++i)
            {
                if (this._terrainDataMap[i] == t)
                {
                    index = i;
                    break;
                }
            }

            if (index == -1)
            {
                index = 1;
                while (index < this._terrainDataMap.Length && this._terrainDataMap[index] != null)
                {
                    ++index;
                }

                this.AddTerrainType(index, t.GetName());
            }

            return index;
        }

        public bool GetVisibility(int x, int y)
        {
            // The bit index is x + y * Dimensions.X, where y is the z coordinate.
            return this._visibility[x + y * this.Dimensions.X];
        }

        // Call when something loses or gains their ability to block visision
        public void UpdateTileVisibility(int x, int y)
        {
            // Example: on a map 64 wide, tile (3, 2) uses bit 131. The tile starts out visible and
            // is cleared by the first vision-blocking structure or decor found on it.
            int i = x + y * this.Dimensions.X;
            this._visibility[i] = true;

            // Structure blocks vision
            Structure structure = this.GetStructure(new Point2(x, y));
            if (structure != null && structure.GetData().BlockVision)
            {
                this._visibility[i] = false;
                return;
            }

            // Does a Decor block vision?
            List<Decor> decorList = this.GetDecor(new Point2(x, y));
            foreach (Decor d in decorList)
            {
                if (d.GetData().BlockVision)
                {
                    this._visibility[i] = false;
                    return;
                }
            }
        }

        public int GetTerrainIndex(int x, int y)
        {
            return this._terrain[x][y];
        }

        public TerrainData GetTerrainData(int x, int y)
        {
            // Returns null when the table reference is null, the tile is off the map or its index
            // is 0; otherwise returns the table entry, which is also null for an index that was
            // never registered.
            if (this._terrainDataMap == null)
            {
                return null;
            }

            if (x < 0 || y < 0 || x >= this.Dimensions.X || y >= this.Dimensions.Z)
            {
                return null;
            }

            int i = this._terrain[x][y];
            if (i == 0)
            {
                return null;
            }

            return this._terrainDataMap[i];
        }

        public Texture2D GetTerrainTexture(int x, int y)
        {
            // Tiles of a multi-tile piece are redirected to their anchor, so the whole piece uses
            // one texture choice. The variant is (x * 7 + y * 143) modulo the texture count; for
            // example, anchor (2, 1) with 4 textures gives 157 mod 4 = 1.
            if (this._terrainMother == null || this._terrainDataMap == null)
            {
                return null;
            }

            Point2 mother = this._terrainMother[x][y];
            if (mother.X >= 0 && mother.Z >= 0)
            {
                x = mother.X;
                y = mother.Z;
            }

            if (this._terrain[x][y] == 0)
            {
                return null;
            }

            int r = ((x * 7) + (y * 143)) % this._terrainDataMap[this._terrain[x][y]].Textures.Count;

            return this._terrainDataMap[this._terrain[x][y]].Textures[r].Get(true).Texture;
        }

        public bool IsTerrainMotherTile(int x, int y)
        {
            // True for anchors and single tiles, false for tiles covered by another tile's piece.
            if (this._terrainMother[x][y].X >= 0 && this._terrainMother[x][y].Z >= 0)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Painting terrain that cannot be built on removes the tile from the buildable area. Only
        /// InitBuildableArea adds tiles to it.
        /// </summary>
        public void SetTerrain(Point2 pos, TerrainData t)
        {
            this.SetTerrain(pos, this.GetTerrainIndex(t));
            if (this.BuildableArea != null && (t == null || !t.CanBuild))
            {
                this.BuildableArea[pos.X, pos.Z] = false;
                this.BuildableAreaList.Remove(pos);
            }
        }

        public void SetTerrain(Point2 pos, int t)
        {
            // Places terrain index t with its footprint: the anchor plus each offset in the data's
            // Tiles. Whatever already lies on those tiles is erased first, whole pieces included,
            // so no tile is left pointing to a removed anchor, and offsets that fall off the map
            // are skipped. An index whose table slot is empty skips placement but still refreshes
            // the anchor's collision, dirties the renderer and fires TerrainChangedEvents.
            int x = pos.X, y = pos.Z;
            if (!this.IsInWorld(x, y))
            {
                return;
            }

            if (this._terrainDataMap[t] != null)
            {
                // Erase the thing we're replacing
                this.EraseTerrain(pos.X, pos.Z);
                foreach (Point2 tile in this._terrainDataMap[t].Tiles)
                {
                    Point2 end = pos + tile;
                    if (this.IsInWorld(end))
                    {
                        this.EraseTerrain(end.X, end.Z);
                    }
                }

                this._terrain[x][y] = t;
                // The anchor records no mother; the covered tiles record the anchor's coordinates
                // below.
                this._terrainMother[x][y].Set(-1, -1);

                this.UpdateTileVisibility(pos.X, pos.Z);

                foreach (Point2 tile in this._terrainDataMap[t].Tiles)
                {
                    Point2 end = pos + tile;
                    if (this.IsInWorld(end))
                    {
                        this._terrain[end.X][end.Z] = t;
                        this._terrainMother[end.X][end.Z].Set(x, y);

                        this.UpdateTileVisibility(end.X, end.Z);
                    }
                }
            }

            this.UpdateCollision(pos);

            if (this.Renderer != null)
            {
                this.Renderer.SetDirty();
            }

            if (this.Events != null)
            {
                this.Events.TerrainChangedEvents.FireEvent(this, null);
            }
        }

        public void EraseTerrain(int x, int z)
        {
            // Clears a whole piece: any of its tiles resolves to the anchor, and the anchor and
            // each offset in Tiles are reset to index 0 with no anchor. Collision and visibility
            // are refreshed for the offset tiles.
            Point2 pos = new Point2(x, z);
            Point2 mother = this._terrainMother[x][z];
            
            if (mother.X >= 0 && mother.Z >= 0)
            {
                pos = mother;
            }
            
            TerrainData t = this._terrainDataMap[this._terrain[pos.X][pos.Z]];
            if (t != null)
            {
                this._terrain[pos.X][pos.Z] = 0;
                this._terrainMother[pos.X][pos.Z].Set(-1, -1);

                foreach (Point2 tile in t.Tiles)
                {
                    Point2 end = pos + tile;
                    if (this.IsInWorld(end))
                    {
                        this._terrain[end.X][end.Z] = 0;
                        this._terrainMother[end.X][end.Z].Set(-1, -1);

                        this.UpdateTileVisibility(end.X, end.Z);
                        this.UpdateCollision(end);
                    }
                }
            }
        }

        public int GetElevation(int x, int y)
        {
            // No bounds check: an off-map tile makes the array index throw.
            return this._elevation[x][y];
        }

        public bool GetGridPositionIsValid(Point2 gridPos)
        {
            int x = gridPos.X;
            int y = gridPos.Z;
            return (x >= 0 && x < this.Dimensions.X && y >= 0 && y < this.Dimensions.Z);
        }

        public int GetElevation(Point2 gridPos)
        {
            return this._elevation[gridPos.X][gridPos.Z];
        }

        public void SetElevation(int x, int y, int e)
        {
            // Ignores off-map tiles. It moves any mineral or structure on the tile to the new
            // height, marks slopes dirty because ramp classification depends on neighbour heights,
            // and dirties the renderer.
            if (!this.IsInWorld(x, y))
            {
                return;
            }

            this._elevation[x][y] = e;
            
            Mineral mineral = this.GetMineral(new Point2(x, y));
            if (mineral != null)
            {
                mineral.WorldPosition = new FPoint(mineral.WorldPosition.X, e, mineral.WorldPosition.Z);
            }

            Structure structure = this.GetStructure(new Point2(x, y));
            if (structure != null)
            {
                structure.WorldPosition = new FPoint(structure.WorldPosition.X, e, structure.WorldPosition.Z);
            }

            this._slopesDirty = true;
            if (this.Renderer != null)
            {
                this.Renderer.SetDirty();
            }
        }
        
        public float GetWorldDepth(FPoint pos)
        {
            // Gives 1 where x + z = 0 and 0 where x + z = X + Z. Example: on a 64 by 64 map, (32,
            // y, 32) gives 0.5.
            return 1.0f - (float)(pos.X + pos.Z) * this._inverseDepthFactor;
        }

        public FInt GetVisibleElevation(FPoint pos)
        {
            // The height an entity shows at a point; off-map points return 0. On terrain with ramp
            // data the base drops one level and then rises by up to two across the tile, according
            // to the slope. Example: a North ramp at elevation 3 with fractional x 0.25 and
            // fractional z 0.75 gives 2 + 0.25 + 0.25 = 2.5.
            int gridX = (int)pos.X;
            int gridZ = (int)pos.Z;
            if (!this.IsInWorld(gridX, gridZ))
            {
                return 0;
            }

            FInt elevation = this._elevation[gridX][gridZ];
            Structure s = this.GetStructure(new Point2(gridX, gridZ));

            if (this._terrain[gridX][gridZ] != 0)
            {
                TerrainData data = this._terrainDataMap[this._terrain[gridX][gridZ]];
                if (data != null && data.Ramp != null)
                {
                    elevation = elevation - 1;
                    // Corner ramps rise by up to 2 along a single axis; edge and diagonal ramps
                    // add one fraction per axis. NorthEastCorner at z fraction 0 adds 2.
                    switch (this.GetSlopeType(gridX, gridZ))
                    {
                        case SlopeData.SlopeType.NorthEastCorner:
                            elevation = elevation + (FIntConst.OneF - (pos.Z % 1)) * 2;
                            break;

                        case SlopeData.SlopeType.SouthEastCorner:
                            elevation = elevation + ((pos.X % 1)) * 2;
                            break;

                        case SlopeData.SlopeType.NorthWestCorner:
                            elevation = elevation + ((pos.Z % 1)) * 2;
                            break;

                        case SlopeData.SlopeType.SouthWestCorner:
                            elevation = elevation + (FIntConst.OneF - (pos.X % 1)) * 2;
                            break;

                        case SlopeData.SlopeType.NorthEast:
                        case SlopeData.SlopeType.North:
                            elevation = elevation + ((pos.X % 1)) + (FIntConst.OneF - (pos.Z % 1));
                            break;

                        case SlopeData.SlopeType.SouthEast:
                        case SlopeData.SlopeType.East:
                            elevation = elevation + ((pos.X % 1)) + (pos.Z % 1);
                            break;

                        case SlopeData.SlopeType.NorthWest:
                        case SlopeData.SlopeType.South:
                            elevation = elevation + (FIntConst.OneF - (pos.X % 1)) + ((pos.Z % 1));
                            break;

                        case SlopeData.SlopeType.SouthWest:
                        case SlopeData.SlopeType.West:
                            elevation = elevation + (FIntConst.OneF - (pos.X % 1)) + (FIntConst.OneF - (pos.Z % 1));
                            break;
                    }
                }
            }

            return elevation;
        }

        public FInt GetMovementSpeed(Point2 p, Actor a)
        {
            // Terrain speed factor, or 1 for amphibious actors, multiplied by an operational
            // structure's factor; a tile without terrain gives 1.
            TerrainData td = this.GetTerrainData(p.X, p.Z);
            if (td == null)
            {
                return 1;
            }

            FInt speed = a.GetData().Amphibious ? 1 : td.MovementSpeed;

            Structure s = this.GetStructure(p);
            if (s != null && s.IsOperational())
            {
                speed *= s.GetData().MovementSpeed;
            }

            return speed;
        }

        public FInt GetPathingSpeed(Point2 p, Actor a)
        {
            // The same product for pathfinding costs, without the amphibious exemption. Callers
            // must pass a tile whose terrain data resolves, because td is read without a null
            // check.
            TerrainData td = this.GetTerrainData(p.X, p.Z);
            FInt baseSpeed = td.PathingSpeed;

            Structure s = this.GetStructure(p);
            if (s != null && s.IsOperational())
            {
                baseSpeed *= s.GetData().PathingSpeed;
            }

            return baseSpeed;
        }

        public void UpdateCollision(Point2 p)
        {
            // The tile is blocked when it has no terrain, a wall or a cliff. Otherwise the first
            // movement-blocking entity registered on it decides alone: a structure, mineral or
            // decor blocks only if the tile's offset from its GridPosition is in its
            // CollisionTiles, and any other blocker blocks the whole tile. Example: a structure at
            // (10, 10) that lists (1, 0) blocks tile (11, 10).
            int i = p.X + p.Z * this.Dimensions.X;
            this._collision[i] = false;
            TerrainData td = this.GetTerrainData(p.X, p.Z);

            if (td == null || td.Wall || td.Cliff != null)
            {
                this._collision[i] = true;
                return;
            }

            foreach (DrawableEntity e in this._entityGrid[p.X][p.Z])
            {
                if (e.BlockMovement())
                {
                    // Convert from structure-blocked tile space to misp-relative space
                    Point2 pos = p - e.GridPosition;

                    Structure s = e as Structure;
                    if (s != null)
                    {
                        if (s.GetData().CollisionTiles.Contains(pos))
                        {
                            this._collision[i] = true;
                        }

                        return;
                    }

                    Mineral m = e as Mineral;
                    if (m != null)
                    {
                        if (m.GetData().CollisionTiles.Contains(pos))
                        {
                            this._collision[i] = true;
                        }

                        return;
                    }

                    Decor d = e as Decor;
                    if (d != null)
                    {
                        if (d.GetData().CollisionTiles.Contains(pos))
                        {
                            this._collision[i] = true;
                        }

                        return;
                    }

                    this._collision[i] = true;
                    return;
                }
            }
        }

        public bool CanTravelGround(Point2 a, Point2 b)
        {
            // A ground step needs an open target and an elevation change of at most one, so moving
            // between levels 2 and 4 goes through the odd ramp level 3.
            if (!this.CanTraverseGround(b))
            {
                return false;
            }

            if (System.Math.Abs(this.GetElevation(b.X, b.Z) - this.GetElevation(a.X, a.Z)) > 1)
            {
                return false;
            }

            return true;
        }

        public bool CanTraverseGround(Point2 a)
        {
            // Reads the collision bit, with no bounds check.
            return !this._collision[a.X + a.Z * this.Dimensions.X];
        }

        public bool CanTravelFlier(Point2 a, Point2 b)
        {
            // Fliers ignore collision and elevation; only the map edge stops them.
            if (!this.IsInWorld(b))
            {
                return false;
            }

            return true;
        }

        public bool DepthFirstSearch(Point2 start, TileOK tileOKFunction, out Point2 pos, int maxSearchDistance)
        {
            // Explores tiles outward from start in first-in, first-out order within PlayArea, and
            // returns the first one that passes tileOKFunction through pos. maxSearchDistance caps
            // how many tiles are dequeued, not how far the search reaches. On failure, pos holds
            // the last tile tested and the result is false.
            Queue<Point2> open = new Queue<Point2>();
            List<Point2> closed = new List<Point2>();
            open.Enqueue(start);
            pos = start;
            for (int count = 0; count < maxSearchDistance; count++)
            {
                if (open.Count == 0)
                {
                    return false;
                }

                pos = open.Dequeue();

                if (tileOKFunction(pos))
                {
                    return true;
                }
                else
                {
                    closed.Add(pos);

                    for (int i = 0; i < 4; ++i)
                    {
                        Point2 nextPos = pos;
                        // When the tile lies farther from start along x than along z, its z
                        // neighbours are queued first; otherwise its x neighbours are.
                        if (Math.Abs(pos.X - start.X) > Math.Abs(pos.Z - start.Z))
                        {
                            // Check East/West directions
                            switch (i)
                            {
                                case 0:
                                    ++nextPos.Z;
                                    break;

                                case 1:
                                    --nextPos.Z;
                                    break;

                                case 2:
                                    ++nextPos.X;
                                    break;

                                case 3:
                                    --nextPos.X;
                                    break;
                            }
                        }
                        else
                        {
                            // Check North/South directions
                            switch (i)
                            {
                                case 0:
                                    ++nextPos.X;
                                    break;

                                case 1:
                                    --nextPos.X;
                                    break;

                                case 2:
                                    ++nextPos.Z;
                                    break;

                                case 3:
                                    --nextPos.Z;
                                    break;
                            }
                        }
                        if (this.IsInPlayArea(nextPos) && !closed.Contains(nextPos))
                        {
                            open.Enqueue(nextPos);
                        }
                    }
                }
            }

            return false;
        }

        public Bullet CreateBullet(BulletData data, GameplayEntity origin, int faction, FInt damage, GameplayEntity target, FPoint worldPosition, FPoint targetPosition, FInt angleOffset, FInt maxRange)
        {
            // Builds and spawns a bullet whose velocity is chosen by its data flags, checked in
            // this order. AttenuateLifetime scales life by distance over maxRange, so the bullet
            // reaches the target at the end of its shortened life: lifetime 2, distance 5 and
            // range 10 give life 1 and a velocity of delta / 1. Homing bullets and the plain
            // fallback cover the delta over the full lifetime. Colliding bullets fly along the aim
            // angle plus angleOffset in degrees, at unit speed multiplied by data.Speed when Speed
            // is not negative.
            Bullet bullet = new Bullet();
            FPoint vel;
            FInt life = data.Lifetime;

            if (data.AttenuateLifetime)
            {
                FInt distance = (targetPosition - worldPosition).LengthXZ();
                FInt result = distance / maxRange;
                life *= result;
                if (life > 0)
                {
                    vel = (targetPosition - worldPosition) / life;
                }
                else
                {
                    vel = FPoint.Zero;
                }
            }
            else if (data.Homing)
            {
                vel = (targetPosition - worldPosition) / data.Lifetime;
            }
            else if (data.Collide)
            {
                FPoint delta = targetPosition - worldPosition;
                FInt angle = FInt.Atan2(delta.Z, delta.X);
                if (angleOffset != 0)
                {
                    angle += angleOffset * FIntConst.PI / 180;
                }

                vel = new FPoint(FInt.Cos(angle), 0, FInt.Sin(angle));
                if (data.Speed >= 0)
                {
                    vel *= data.Speed;
                }
            }
            else
            {
                vel = (targetPosition - worldPosition) / data.Lifetime;
            }

            bullet.OnCreate(this, data, origin, faction, worldPosition, vel, target, life, damage);
            bullet.Spawn();
            return bullet;
        }

        public bool GetVisible(Team team, Point2 pos)
        {
            if (team == null)
            {
                return true;
            }

            return team.Visibility.GetVisible(pos);
        }
        
        public bool GetVisible(Camera camera, Point2 pos)
        {
            // A camera with no team sees everything, unless it uses shared fog, in which case it
            // sees whatever any team sees.
            if (camera.TeamIndex == -1)
            {
                return !camera.SharedFog || this.GetAnyTeamVisible(pos);
            }

            return this.Teams[camera.TeamIndex].Visibility.GetVisible(pos);
        }

        public bool GetVisible(int teamIndex, Point2 pos)
        {
            // Team -1 sees everything here, whereas the (team, x, z) overload below answers with
            // any team's view instead. Any other unknown index throws from the Teams lookup.
            if (teamIndex == -1)
            {
                return true;
            }

            return this.Teams[teamIndex].Visibility.GetVisible(pos);
        }
        
        public bool GetVisible(int team, int x, int z)
        {
            if (team == -1)
            {
                return this.GetAnyTeamVisible(x, z);
            }

            return this.Teams[team].Visibility.GetVisible(x, z);
        }

        public bool GetAnyTeamVisible(Point2 pos)
        {
            // Scans all teams without stopping early; returns true if any team sees the tile.
            bool visible = false;
            foreach (Team t in this.Teams.Values)
            {
                if (t.Visibility.GetVisible(pos))
                {
                    visible = true;
                }
            }
            return visible;
        }

        public bool GetAnyTeamVisible(int x, int z)
        {
            bool visible = false;
            foreach (Team t in this.Teams.Values)
            {
                if (t.Visibility.GetVisible(x, z))
                {
                    visible = true;
                }
            }
            return visible;
        }

        public bool GetExplored(int team, Point2 pos)
        {
            // Team -1 counts every tile as explored, and a null team does the same in the
            // overloads below.
            if (team == -1)
            {
                return true;
            }

            return this.GetExplored(this.Teams[team], pos.X, pos.Z);
        }

        public bool GetExplored(Team team, Point2 pos)
        {
            if (team == null)
            {
                return true;
            }

            return team.Visibility.GetExplored(pos.X, pos.Z);
        }
        
        public bool GetExplored(Team team, int x, int z)
        {
            if (team == null)
            {
                return true;
            }

            return team.Visibility.GetExplored(x, z);
        }

        public bool GetAnyTeamExplored(Point2 pos)
        {
            return this.GetAnyTeamExplored(pos.X, pos.Z);
        }

        public bool GetAnyTeamExplored(int x, int z)
        {
            foreach (Team t in this.Teams.Values)
            {
                if (t.Visibility.GetExplored(x, z))
                {
                    return true;
                }
            }
            return false;
        }

        public bool GetAnyTeamExplored(int index)
        {
            // The same check, by flat tile index.
            foreach (Team t in this.Teams.Values)
            {
                if (t.Visibility.GetExplored(index))
                {
                    return true;
                }
            }
            return false;
        }

        public bool IsTeamLocal(int team)
        {
            // LocalTeams is rebuilt from the active cameras in UpdateScreenRects.
            return this.LocalTeams.Contains(team);
        }
        
        public void UpdateTerritory()
        {
            // Recomputes every team's territory; Update calls this once per tick when
            // SetTerritoryDirty has been called.
            foreach (KeyValuePair<int, Team> kvp in this.Teams)
            {
                kvp.Value.Territory.UpdateTerritory();
            }
        }

        public void SetTerritoryDirty()
        {
            this._territoryDirty = true;
        }

        private void InitBuildableArea()
        {
            // Flood-fills outward from the first spawn position through open tiles that are inside
            // both the map and PlayArea, using four-way connections. A reached tile is marked
            // buildable when it holds no mineral or structure and its terrain allows building. The
            // start tile is marked visited before the loop, so it is never added itself, and tiles
            // reachable only through blocked tiles stay unbuildable. If SpawnPositions is empty,
            // FirstOrDefault supplies a default pair and the fill starts from its Value.
            this.BuildableArea = new bool[this.Dimensions.X, this.Dimensions.Z];
            this.BuildableAreaList = new List<Point2>();

            // Build a descriptor of the current world startzone 
            Queue<Point2> open = new Queue<Point2>();
            bool[,] allowsBFS = new bool[this.Dimensions.X, this.Dimensions.Z];
            Point2 start = this.SpawnPositions.FirstOrDefault().Value;
            open.Enqueue(start);
            allowsBFS[start.X, start.Z] = true;
            while (open.Count > 0)
            {
                Point2 next = open.Dequeue();
                this.AddNeighborBFS(new Point2(next.X, next.Z - 1), open, allowsBFS);
                this.AddNeighborBFS(new Point2(next.X, next.Z + 1), open, allowsBFS);
                this.AddNeighborBFS(new Point2(next.X - 1, next.Z), open, allowsBFS);
                this.AddNeighborBFS(new Point2(next.X + 1, next.Z), open, allowsBFS);
            }
        }

        private void AddNeighborBFS(Point2 n, Queue<Point2> open, bool[,] closed)
        {
            // Marks the tile visited whether or not it is open, so each tile is examined once and
            // blocked tiles never spread the fill.
            if (!this.IsInWorld(n))
            {
                return;
            }
            
            if (!closed[n.X, n.Z])
            {
                if (this.IsInWorld(n) && this.CanTraverseGround(n) && this.IsInPlayArea(n))
                {
                    open.Enqueue(n);
                    if (this.GetMineral(n) == null && this.GetStructure(n) == null)
                    {
                        TerrainData terrainData = this.GetTerrainData(n.X, n.Z);
                        if (terrainData != null && terrainData.CanBuild)
                        {
                            this.BuildableAreaList.Add(n);
                            this.BuildableArea[n.X, n.Z] = true;
                        }
                    }
                }

                closed[n.X, n.Z] = true;
            }
        }

        // FX events
        private void OnDamageEvent(object sender, WorldEvents.EventArgsDamage args)
        {
            // Gas and poison damage never raises alerts. Otherwise an alert fires when the damaged
            // entity, and its attacker if there is one, are both outside every view of the
            // victim's team, and that team is played locally.
            if (args.DamageType == WeaponData.DamageType.GAS || args.DamageType == WeaponData.DamageType.POISON)
            {
                return;
            }
            
            if (args.DamageTo != null && !this.IsOnScreen(args.DamageTo, args.DamageTo.TeamIndex)
                && (args.DamageFrom == null || !this.IsOnScreen(args.DamageFrom, args.DamageTo.TeamIndex)))
            {
                if (this.LocalTeams.Contains(args.DamageTo.TeamIndex))
                {
                    this.Events.AlertEvent.FireEvent(null, args);
                }
            }
        }

        private void OnScreenShakeEvent(object sender, WorldEvents.EventArgsScreenShake args)
        {
            // When PlayerIndex is 0 or more, only that player's cameras shake. With attenuation,
            // strength falls off linearly with camera distance: magnitude 10, attenuation 20 and
            // distance 5 give 7.5, and at a distance of 20 or more the camera is not shaken.
            foreach (Camera camera in this.Cameras)
            {
                if (args.PlayerIndex > -1 && camera.PlayerIndex != args.PlayerIndex)
                {
                    continue;
                }

                float magnitude = args.Magnitude;
                if (args.Attenuation > 0.0f)
                {
                    magnitude = magnitude * (1.0f - (float)(camera.WorldPosition - args.WorldPosition).Length() / args.Attenuation);
                }

                if (magnitude > 0.0f)
                {
                    camera.Shake(args.Time, magnitude, args.Additive);
                }
            }
        }

        private void OnControllerRumbleEvent(object sender, WorldEvents.EventArgsControllerRumble args)
        {
            // With attenuation, the strength becomes the linear falloff 1 - distance /
            // attenuation, clamped between 0 and the event magnitude, and it is written back into
            // args.Magnitude, so each later camera in the loop is capped by the value the earlier
            // one left. Example: magnitude 1, attenuation 10 and distance 4 give 0.6. Cameras
            // still rumble when the strength is zero.
            foreach (Camera camera in this.Cameras)
            {
                if (args.PlayerIndex != -1 && camera.PlayerIndex != args.PlayerIndex)
                {
                    continue;
                }

                if (args.Attenuation > 0.0f)
                {
                    FInt calc = (FInt)(1.0f - (float)(camera.WorldPosition - args.WorldPosition).Length() / args.Attenuation);
                    args.Magnitude = (float)FInt.Clamp(calc, 0, args.Magnitude);
                }

                camera.Rumble(args.Time, args.Magnitude, args.Additive);
            }
        }
    }
}
