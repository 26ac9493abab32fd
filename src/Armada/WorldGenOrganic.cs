/*
 * Builds a playable world for a session, either a flat editor map or a seeded random map with
 * hills, cliffs, water, forests, bases and roads. Generate runs up to 100 attempts. Each attempt
 * raises terrain in the _elevation grid, places sector bases and stamps block templates, then
 * writes heights and terrain into the session's World and decorates it. Attempts that fail
 * placement, smoothing or the pathing check are dropped, and the rest are scored by GetFairness
 * against a threshold that loosens after each unfair map. The instance fields (_sectors,
 * _elevation, _water, _locked, _terraformed) are rebuilt at the start of every attempt and shared
 * by all the helper steps, so those steps must run in the order Generate calls them.
 */
using ArmadaData;
using ArmadaData.Entities;
using ArmadaDebug;
using Microsoft.Xna.Framework;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace Armada
{
    /// <summary>
    /// Generator for both the random maps and the blank maps. It reads and writes _session,
    /// _random, _dimensions and _pathFinder, which are not declared in this class. The static entry
    /// points each create a fresh instance, so the per-attempt grids are never shared between two
    /// generated sessions.
    /// </summary>
    public class WorldGenOrganic: WorldGenerator<WorldGenOrganic>
    {
        /// <summary>
        /// Number of sector columns (X) and rows (Z) that the play area is cut into. Bases,
        /// campsites and player spawns are assigned per sector, and the road hub is also chosen per
        /// sector.
        /// </summary>
        Point2 _sectors;

        /// <summary>
        /// Working height grid covering the whole world. GenerateBasicGeology and
        /// NormalizeElevation fill it and the out-of-bounds step doubles it. It is written into the
        /// World only by LowerElevationForCliffs, and FindRampPositions still reads it afterwards.
        /// </summary>
        int[,] _elevation;
        /// <summary>
        /// Water mask filled by GenerateLake and GenerateRiver. A value above zero makes
        /// AssignTerrainTypes lay water on that tile, unless a mineral stands there. GenerateRamp
        /// skips masked tiles.
        /// </summary>
        FInt[,] _water;
        /// <summary>
        /// Tiles covered by stamped base blocks. Lakes, rivers, forests and decor never use a
        /// locked tile. If a locked tile still has an odd (cliff) height after stamping,
        /// SmoothElevationsNearBases fails the whole attempt.
        /// </summary>
        bool[,] _locked;
        /// <summary>
        /// Tiles from a block's stone positions that were picked by the ChanceOfStone roll. On
        /// these tiles AssignTerrainTypes uses constructed cliffs and MakeRamp uses constructed
        /// ramps instead of the natural versions.
        /// </summary>
        bool[,] _terraformed;


        /// <summary>
        /// Integer size of one sector in tiles. The division truncates, so a play area 100 wide
        /// with 3 sector columns gives sectors 33 wide and leaves the last column of tiles outside
        /// every sector.
        /// </summary>
        Point2 SectorSize { get { return new Point2(_session.World.PlayArea.Width / _sectors.X, _session.World.PlayArea.Height / _sectors.Z); } }

        /// <summary>
        /// Generates a seeded random world through Generate. It returns null when none of the 100
        /// attempts gives a map that is both pathable and fair enough.
        /// </summary>
        public static Session GenerateRandomWorld(string worldSeed, SessionDescription description)
        {
            WorldGenOrganic gen = new WorldGenOrganic();
            Session result = gen.Generate(worldSeed, description);
            return result;
        }

        /// <summary>
        /// Returns whatever GenerateBlank builds for the given dimensions. It does no terrain
        /// generation and places no bases.
        /// </summary>
        public static Session GenerateBlankGame(Point2 dimensions, SessionDescription desc)
        {
            WorldGenOrganic gen = new WorldGenOrganic();
            Session result = gen.GenerateBlank(dimensions, desc);
            return result;
        }

        /// <summary>
        /// Returns a flat editor world, with starting bases placed for every slot of the
        /// description's team configuration.
        /// </summary>
        public static Session GenerateBlankEditorGame(SessionDescription desc)
        {
            WorldGenOrganic gen = new WorldGenOrganic();
            Session result = gen.GenerateFlat(desc);
            return result;
        }

        /// <summary>
        /// Builds the flat editor map. The playable rectangle is centred in the world using
        /// DimensionsMin, and heights are 0 inside it and 2 outside it. No randomness is used, so
        /// the result depends only on the description.
        /// </summary>
        public Session GenerateFlat(SessionDescription description)
        {
            Dictionary<string, Session> blocks = SessionIO.GetBlocks("/blocks");

            WorldGenData data = description.WorldGen;

            // _dimensions must be set before GenerateBlank and the play-area loop below, because
            // both use it.
            _dimensions = data.WorldDimensions;
            Point2 playableDimensions = data.DimensionsMin;

            // Init gets an empty seed here, while Generate passes the real seed to Init.
            _session = GenerateBlank(_dimensions, description);
            _session.Init("", description, 0);

            _session.World.WorldType = new DataReference<WorldGenData>(data);

            _session.World.ElevationLayers = data.TerrainElevationLayers;

            _session.World.TerrainDeepWater = data.TerrainDeepWater;
            _session.World.TerrainMediumWater = data.TerrainMediumWater;
            _session.World.TerrainRamp = data.TerrainRamp;
            _session.World.TerrainShallowWater = data.TerrainShallowWater;
            _session.World.TerrainShoreline = data.TerrainShoreline;

            // Centres the play area. For example, a 128 by 128 world with a 96 by 96 playable size
            // starts the rectangle at (16, 16). The division truncates, so an odd margin puts the
            // extra tile on the far side.
            _session.World.PlayArea = new Rectangle((_dimensions.X - playableDimensions.X) / 2, (_dimensions.Z - playableDimensions.Z) / 2, playableDimensions.X, playableDimensions.Z);

            for (int i = 0; i < _session.World.Dimensions.X; i++)
            {
                for (int j = 0; j < _session.World.Dimensions.Z; j++)
                {
                    // Out-of-bounds tiles sit at height 2, which is one full plateau step above
                    // the playable ground in this file's doubled height scale.
                    if (_session.World.IsInPlayArea(i, j))
                        _session.World.SetElevation(i, j, 0);
                    else
                        _session.World.SetElevation(i, j, 2);
                }
            }

            // Editor maps always use the first configured weather type. If WeatherTypes is empty,
            // First() throws.
            _session.World.Weather.OnCreate(data.WeatherTypes.First().Weather.Data);

            // Applies pending entity changes before bases are stamped, as Generate also does
            // between its stages.
            _session.World.AddAndRemoveEntities();

            // Counts slots across all teams, so every slot gets its own player index and its own x
            // offset.
            int playerIndex = 0;
            // Place the player bases
            for (int i = 0; i < WorldGenData.TeamConfigNumSlotsByTeam[description.TeamConfig].Length; i++)
            {
                for (int j = 0; j < WorldGenData.TeamConfigNumSlotsByTeam[description.TeamConfig][i]; j++)
                {
                    // Bases are laid out in one row, 10 tiles in from the top-left corner of the
                    // play area and 10 tiles apart. Player 2, for example, sits at PlayArea.X +
                    // 30. A configuration with many slots can run past the right edge of a small
                    // play area.
                    Point2 p = new Point2(_session.World.PlayArea.X + 10 + 10 * playerIndex, _session.World.PlayArea.Y + 10);

                    StampSimpleBase(p, playerIndex, blocks["windmill_02"].World);

                    playerIndex++;
                }
            }

            return _session;
        }

        /// <summary>
        /// Places a minimal base at p: a windmill mineral, a gristmill structure owned by
        /// playerIndex, and the faction commander 5 tiles diagonally away, linked to the gristmill.
        /// The block argument is not read. The position is recorded both as a base and as this
        /// player's spawn.
        /// </summary>
        void StampSimpleBase(Point2 p, int playerIndex, World block)
        {
            Mineral windmill = new Mineral();
            windmill.OnCreate(_session.World, DataSet.Active.WindmillData, p);
            Structure gristmill = new Structure();
            gristmill.OnCreate(_session.World, DataSet.Active.GristmillData, playerIndex, p, true);
            Actor commander = new Actor();
            commander.OnCreate(_session.World, ActorData.GetData(DataSet.Active.Factions[playerIndex].Commander), playerIndex, new FPoint(p.X + 5, 0, p.Z + 5), gristmill);

            _session.World.BasePositions.Add(p);
            _session.World.SpawnPositions.Add(playerIndex, p);
        }

        /// <summary>
        /// Random-map pipeline. The seed hash initialises _random, so the same seed and description
        /// repeat the same sequence of draws and give the same map. Each attempt rebuilds the
        /// session and grids from scratch, and a `continue` drops the attempt. The first pathable
        /// map is returned when FairnessMin is zero or less. Otherwise the best-scoring map is kept
        /// until its score reaches the current threshold.
        /// </summary>
        public Session Generate(string worldSeed, SessionDescription description)
        {
            _random = new NetRandom(GameUtils.ComputeHash(worldSeed));

            Dictionary<string, Session> blocks = SessionIO.GetBlocks("/blocks");

            WorldGenData data = description.WorldGen;

            DebugTools.Write<string>("Generating world with seed '{0}'", worldSeed);

            // Weather is chosen once, before the attempt loop, so every retry of this seed shares
            // the same weather. The choice is weighted by each entry's Chance.
            Armada.Utils.ShareList<WeatherData> weatherToChooseFrom = new Armada.Utils.ShareList<WeatherData>();

            foreach (WorldGenData.WeatherChance weather in data.WeatherTypes)
                weatherToChooseFrom.Add(weather.Chance, weather.Weather.Data);

            WeatherData chosenWeather = weatherToChooseFrom.Choose(_random);

            // Starts far below any clamped fairness value (0 to 1), so the first scored map always
            // becomes bestMap.
            FInt bestFairnessRating = -10000;
            Session bestMap = null;

            FInt fairnessThreshold = data.FairnessMin;

            // Caps the work at 100 attempts. Failing the pathing step, player placement or base
            // smoothing does not lower the threshold. Only maps that were scored and judged unfair
            // loosen it.
            for (int attempt = 0; attempt < 100; attempt++)
            {
                DebugTools.Write<int>("Generating map, attempt {0}", attempt + 1);

                _dimensions = data.WorldDimensions;
                // The playable size is DimensionsMin plus a random extra per axis drawn with
                // Next(Max - Min). Sector counts below are drawn with an extra + 1 in the
                // argument.
                Point2 playableDimensions = data.DimensionsMin + new Point2(_random.Next(data.DimensionsMax.X - data.DimensionsMin.X),
                                                            _random.Next(data.DimensionsMax.Z - data.DimensionsMin.Z));
                _sectors = data.SectorsMin + new Point2(_random.Next(data.SectorsMax.X - data.SectorsMin.X + 1),
                                                            _random.Next(data.SectorsMax.Z - data.SectorsMin.Z + 1));
                // Bases are capped at one per sector. For example, 3 by 2 sectors allow at most 6
                // bases, so a drawn count of 8 becomes 6.
                int basesToPlace = Math.Min(data.BaseCountMin + _random.Next(data.BaseCountMax - data.BaseCountMin + 1), _sectors.X * _sectors.Z);
                // Campsites only fill sectors left over after bases. With 6 sectors and 4 bases,
                // at most 2 campsites are placed.
                int campsitesToPlace = Math.Min(data.CampsiteCountMin + _random.Next(data.CampsiteCountMax - data.CampsiteCountMin + 1), (_sectors.X * _sectors.Z) - basesToPlace);

                // The draw below picks the maximum height level, weighted by the Z of each
                // ElevationChances entry, with X being the level itself.
                int elevationWeightTotal = 0;
                int maxElevation = 0;

                foreach (Point2 p in data.ElevationChances)
                    elevationWeightTotal += p.Z;

                int rand = _random.Next(elevationWeightTotal);

                // Picks the entry whose weight band contains rand. Take entries (2, weight 30) and
                // (3, weight 70). A draw of 10 stays non-negative only for the first entry, so the
                // result is 2. A draw of 50 is still 20 when the second entry is checked, so the
                // result is 3.
                foreach(Point2 p in data.ElevationChances)
                {
                    if (rand >= 0)
                        maxElevation = p.X;
                    rand -= p.Z;
                }

                // A fresh session is built for every attempt, so nothing from a rejected map
                // carries over.
                _session = GenerateBlank(_dimensions, description);
                _session.Init(worldSeed, description, 0);

                _session.World.WorldType = new DataReference<WorldGenData>(data);

                _session.World.ElevationLayers = data.TerrainElevationLayers;

                _session.World.TerrainDeepWater = data.TerrainDeepWater;
                _session.World.TerrainMediumWater = data.TerrainMediumWater;
                _session.World.TerrainRamp = data.TerrainRamp;
                _session.World.TerrainShallowWater = data.TerrainShallowWater;
                _session.World.TerrainShoreline = data.TerrainShoreline;

                _session.World.PlayArea = new Rectangle((_dimensions.X - playableDimensions.X) / 2, (_dimensions.Z - playableDimensions.Z) / 2, playableDimensions.X, playableDimensions.Z);

                _session.World.Weather.OnCreate(chosenWeather);

                XmlSerializer saver = new XmlSerializer(typeof(World));
                MemoryStream writer = new MemoryStream();

                saver.Serialize(writer, _session.World);

                int bytes = GameUtils.ComputeHash(writer.GetBuffer());

                // Resets all four per-attempt grids to the full world size. Every later stage
                // indexes them by world coordinates.
                _elevation = new int[_dimensions.X, _dimensions.Z];
                _water = new FInt[_dimensions.X, _dimensions.Z];
                _locked = new bool[_dimensions.X, _dimensions.Z];
                _terraformed = new bool[_dimensions.X, _dimensions.Z];

                // Remove all preexisting entities
                foreach (Entity e in _session.World.Entities)
                    e.Remove();

                // Applies the removals above before any new entities are stamped.
                _session.World.AddAndRemoveEntities();

                // Generate geology
                GenerateBasicGeology(data.GeologyIterations, data.GeologyRadiusMin, data.GeologyRadiusMax);

                // Normalize elevation
                NormalizeElevation(maxElevation);

                // Per-sector state. bases holds the block template chosen for each sector, or null
                // for an empty sector. The two flag grids mark where spawns or expansions go and
                // where campsites go.
                World[,] bases = new World[_sectors.X, _sectors.Z];
                bool[,] sectorHasBase = new bool[_sectors.X, _sectors.Z];
                bool[,] sectorHasCampsite = new bool[_sectors.X, _sectors.Z];

                // Get the home positions for each player
                Dictionary<int, Point2> playerPositions;

                // Claims one sector for each player that has a spawn, and marks those sectors in
                // sectorHasBase.
                if (!GetPlayerPositions(out playerPositions, description, ref sectorHasBase))
                {
                    DebugTools.Info("Failed to get player positions.");
                    continue;
                }

                // Next, we split up the remaining open areas (the ones that are not assigned as bases for players)

                // We gather the blocks first, and then set them up according to their type, because their type
                // might depend on neighboring blocks
                int expansionsToPlace = 0;
                // When explicit players are given, the count subtracted from basesToPlace comes
                // from players whose Spawns list is non-empty. Otherwise it comes from the slot
                // count of the data's team configuration. The rest of basesToPlace becomes
                // expansion sectors.
                if (description.Players != null && description.Players.Count > 0)
                {
                    int spawnlessPlayers = 0;
                    foreach (SessionDescription.PlayerDescription player in description.Players)
                    {
                        if (player.Spawns.Count > 0)
                            spawnlessPlayers++;
                    }
                    expansionsToPlace = basesToPlace - spawnlessPlayers;
                }
                else
                    expansionsToPlace = basesToPlace - WorldGenData.TeamConfigNumSlots[data.TeamConfiguration];

                // Expansions and campsites are picked at random from sectors that are still free.
                // Campsites are picked only after expansions, so they never take a base sector.
                GetExpansions(_sectors.X, _sectors.Z, expansionsToPlace, ref sectorHasBase);
                GetCampsites(_sectors.X, _sectors.Z, campsitesToPlace, sectorHasBase, ref sectorHasCampsite);
                // Turns the sector flags into concrete block templates. Player sectors get spawn
                // blocks and the others get expansion or campsite blocks.
                SetupBaseTypes(data, blocks, sectorHasBase, sectorHasCampsite, playerPositions, bases);

                // Normalize out of bounds
                for (int i = 0; i < _dimensions.X; i++)
                {
                    for (int j = 0; j < _dimensions.Z; j++)
                    {
                        // Raises every tile outside the play area by one level, so the map border
                        // stands above the ground next to it.
                        if (!IsInPlayAreaPlusOne(new Point2(i, j)))
                        {
                            _elevation[i, j] += 1;
                        }

                        // Doubles every height. Plateaus then sit on even values, and the odd
                        // values in between are kept for cliff tiles: AssignTerrainTypes turns any
                        // odd world height into a cliff.
                        _elevation[i, j] *= 2;
                    }
                }

                // Repeats until a full pass changes nothing. The upper bound (maxElevation + 1) *
                // 2 is the largest value after the raise and doubling, because normalised levels
                // go up to maxElevation.
                do
                {
                } while (EnforceOneTileElevationChanges(0, (maxElevation + 1) * 2));

                // This is the point where _elevation is first written into the World, with cliff
                // rims lowered by one.
                LowerElevationForCliffs();

                // Stamp the bases
                Point2[,] baseLocations;
                // Picks the top-left tile for each sector's block inside that sector.
                FindBaseLocations(data, _sectors.X, _sectors.Z, basesToPlace, bases, out baseLocations);
                // Stamping locks tiles, so it must come before lakes, forests and decor, which all
                // skip locked tiles.
                StampBases(data, bases, baseLocations, data.ChanceOfStone, playerPositions);

                // Add new stuff, we need the new blocks for height adjustments
                _session.World.AddAndRemoveEntities();

                // Adjust heights around bases
                if (!SmoothElevationsNearBases())
                {
                    DebugTools.Info("Failed to smooth elevations near bases.");
                    continue;
                }

                // Place lakes
                SetupLakes(data, 0);

                // Assign terrain types based on height
                AssignTerrainTypes(data);

                // Place forests
                SetupForests(data);

                // Place villages
                SetupVillages();

                // Add a few ramps to create additional accessibility
                AddRandomRamps(data);

                // Filler decor is placed after the ramps, so the diagonal check uses final
                // traversability.
                SpawnFillerDecor(data);

                // Figure out where we need cobblestone roads to link the bases together
                List<Point2>[,] paths = new List<Point2>[_sectors.X, _sectors.Z];
                bool[,] pathUsesBridges = new bool[_sectors.X, _sectors.Z];
                // In each axis with more than two sectors, the hub avoids the outer rows by
                // drawing from Next(1, length - 1). With 4 columns, for example, the draw is made
                // from 1 up to 3. Smaller axes draw from the full range.
                Point2 hub = new Point2(baseLocations.GetLength(0) > 2 ? _random.Next(1, baseLocations.GetLength(0) - 1) : _random.Next(baseLocations.GetLength(0)),
                                        baseLocations.GetLength(1) > 2 ? _random.Next(1, baseLocations.GetLength(1) - 1) : _random.Next(baseLocations.GetLength(1)));

                // Redraws the hub over all sectors until it lands on one that holds a block. This
                // needs at least one non-null entry in bases.
                while (bases[hub.X, hub.Z] == null)
                {
                    hub = new Point2(_random.Next(0, baseLocations.GetLength(0)), _random.Next(0, baseLocations.GetLength(1)));
                }

                Point2 hubPos = baseLocations[hub.X, hub.Z];
                for (int i = 0; i < _sectors.X; i++)
                {
                    for (int j = 0; j < _sectors.Z; j++)
                    {
                        if (hub.X == i && hub.Z == j)
                            continue;

                        if (bases[i, j] == null)
                            continue;

                        // A sector gets a guaranteed bridged path if a player spawns in it, or if
                        // the hub sector itself is a player's spawn sector.
                        bool ensurePath = playerPositions.Any(p => p.Value.X == i && p.Value.Z == j) || playerPositions.Any(p => p.Value == hub);

                        // Other sectors use bridges on a coin flip. Without bridges, TerraformPath
                        // re-paths with CanWalkOrSwim instead of CanWalk.
                        pathUsesBridges[i, j] = ensurePath || _random.NextBool();
                        // Each base is linked only to the hub, so all bases are connected through
                        // that one sector rather than to each other.
                        paths[i, j] = FindRequiredPaths(baseLocations[i, j], hubPos, pathUsesBridges[i, j]);
                    }
                }

                for (int i = 0; i < _sectors.X; i++)
                {
                    for (int j = 0; j < _sectors.Z; j++)
                    {
                        // The path width is drawn per path, between MinPathWidth and MaxPathWidth.
                        if (paths[i, j] != null)
                            TerraformPath(data, paths[i, j], _random.Next(data.MinPathWidth, data.MaxPathWidth), pathUsesBridges[i, j]);
                    }
                }

                // Roads run between BasePositions entries, so they join stamped bases after the
                // hub paths have already opened the terrain.
                GenerateCobblestoneRoads(data);

                // Runs after roads and paths so that any cliffs still standing near spawns become
                // ramps.
                PreventInaccessibleHighGroundNearSpawn(data);

                RemoveDecorOutsideRenderArea(data);

                // Commits decor removals before BlockMapEdges checks which ground can be crossed.
                _session.World.AddAndRemoveEntities();

                // Flood fills from the hub and plugs each place where walkable ground leaves the
                // play area.
                BlockMapEdges(data, hubPos);

                // With cabins on, the mineral at each campsite returned by CampsitesNearSpawns(14)
                // is removed.
                if (data.UseCabins)
                {
                    foreach (Point2 p in CampsitesNearSpawns(14))
                        _session.World.GetMineral(p).Remove();
                }

                // Test to see if the map is pathable.
                if (!VerifyPathable())
                {
                    DebugTools.Info("Map unpathable");
                    continue;
                }

                // A threshold of zero or less skips scoring, and the first pathable map is
                // accepted.
                if (fairnessThreshold <= 0)
                    // If our fairness threshold is zero, we don't need to check. Return the map.
                    return _session;

                // The score is a 0 to 1 ratio of the weakest team's rating to the strongest's. The
                // >= comparison lets a later map with an equal score replace the stored one. If
                // the best score is still under the threshold, the threshold is lowered by
                // FairnessThresholdReductionPerFailure. With FairnessMin 0.8 and a step of 0.05,
                // for example, the fifth scored failure leaves it at 0.55.
                FInt fairness = GetFairness(data, maxElevation);

                // If a better rating has been found, save the map and the rating
                if (fairness >= bestFairnessRating)
                {
                    bestFairnessRating = fairness;
                    bestMap = _session;
                }

                // Save this world if it is good enough
                if (bestFairnessRating >= fairnessThreshold)
                    return bestMap;

                // If the world isn't good enough, lower the fairness threshold

                fairnessThreshold -= data.FairnessThresholdReductionPerFailure;

                DebugTools.Info("Map unfair");
            }

            // If we couldn't find something suitable, return null
            return null;
        }

        /// <summary>
        /// Chooses a block template for each sector. Each template list is built from the names in
        /// the data, looked up in blocks. A name not found there makes the Dictionary indexer throw
        /// KeyNotFoundException. A sector that is flagged but whose template list is empty stays
        /// null, so nothing is stamped there and the hub and paths ignore it.
        /// </summary>
        private void SetupBaseTypes(WorldGenData data, Dictionary<string, Session> blocks, bool[,] sectorHasBase, bool[,] sectorHasCampsite, Dictionary<int, Point2> playerPositions, World[,] bases)
        {
            List<World> spawnBases = new List<World>();
            if (data.SpawnBases != null)
            {
                foreach (string name in data.SpawnBases)
                {
                    Session s = blocks[name];
                    spawnBases.Add(s.World);
                }
            }

            List<World> expansionBases = new List<World>();
            if (data.ExpansionBases != null)
            {
                foreach (string name in data.ExpansionBases)
                {
                    Session s = blocks[name];
                    expansionBases.Add(s.World);
                }
            }

            List<World> campsites = new List<World>();
            if (data.Campsites != null)
            {
                foreach (string name in data.Campsites)
                {
                    Session s = blocks[name];
                    campsites.Add(s.World);
                }
            }

            // Uses the same sector grid as _sectors, so the bool grids and bases must all have
            // been allocated at that size.
            for (int i = 0; i < _sectors.X; i++)
            {
                for (int j = 0; j < _sectors.Z; j++)
                {
                    if (sectorHasBase[i, j])
                    {
                        // A player's sector takes a spawn template when any exist. Otherwise it
                        // falls back to the expansion list, so a spawn can look like an expansion.
                        if (playerPositions.Values.Contains(new Point2(i, j)) && spawnBases.Count > 0)
                            bases[i, j] = spawnBases[_random.Next(spawnBases.Count)];
                        else if (expansionBases.Count > 0)
                            bases[i, j] = expansionBases[_random.Next(expansionBases.Count)];

                    }
                    else if (sectorHasCampsite[i, j] && campsites.Count > 0)
                    {
                        // Campsites are only considered for sectors with no base flag, because the
                        // else branch is taken only then.
                        bases[i, j] = campsites[_random.Next(campsites.Count)];
                    }
                }
            }
        }

        /// <summary>
        /// Lays a random number of cobblestone roads between randomly paired base positions. A pair
        /// that draws the same index twice is skipped and not redrawn, so fewer than roadCount
        /// roads can appear.
        /// </summary>
        void GenerateCobblestoneRoads(WorldGenData data)
        {
            List<Point2> spawns = _session.World.BasePositions;

            // The road count is drawn with RoadMax + 1 passed as the upper argument.
            int roadCount = _random.Next(data.RoadMin, data.RoadMax + 1);
            for(int i = 0; i < roadCount; i++)
            {
                int randIndex1 = _random.Next(spawns.Count);
                int randIndex2 = _random.Next(spawns.Count);

                if(randIndex1 != randIndex2)
                {
                    // The width draw uses RoadMaxWidth - RoadMinWidth as its argument and then
                    // adds RoadMinWidth.
                    int width = _random.Next(data.RoadMaxWidth - data.RoadMinWidth) + data.RoadMinWidth;
                    GenerateCobblestoneRoad(data, spawns[randIndex1], spawns[randIndex2], width);
                }
            }
        }

        /// <summary>
        /// Paints road terrain in a square brush along a walkable path from hq1 to hq2. The brush
        /// runs from -width/2 to -width/2 + width inclusive, so it is width + 1 tiles across. For
        /// width 3, C# division gives -1, so the brush covers offsets -1 to 2, four tiles. The path
        /// is searched with a limit of 200 and stops at hq2.
        /// </summary>
        void GenerateCobblestoneRoad(WorldGenData data, Point2 hq1, Point2 hq2, int width)
        {
            List<Point2> path;
            _pathFinder.CreatePath(out path, CanWalk, null, hq1, hq2, 200, false, false, false, (p) => p == hq2);

            int dimFrom = -width / 2;
            int dimTo = dimFrom + width;

            foreach(Point2 pos in path)
            {
                for(int x = pos.X + dimFrom; x <= pos.X + dimTo; x++)
                {
                    for (int z = pos.Z + dimFrom; z <= pos.Z + dimTo; z++)
                    {
                        Point2 newPos = new Point2(x, z);

                        // Tiles outside the world and tiles holding minerals are never paved.
                        if (!_session.World.IsInWorld(newPos) || _session.World.GetMineral(newPos) != null)
                            continue;

                        TerrainData tData = _session.World.GetTerrainData(newPos.X, newPos.Z);

                        // Ramps become constructed ramps every time, without the elevation roll
                        // used for flat ground. Cliffs, bridges and water are left as they are.
                        if (tData.Ramp != null)
                            _session.World.SetTerrain(newPos, data.TerrainRampConstructed.Data);
                        else if (tData.Cliff != null || tData.Bridge || tData.Water)
                            continue;
                        else
                        {
                            int elevation = _session.World.GetElevation(newPos);

                            // The chance is a percentage looked up by the tile's height. Heights
                            // past the end of RoadChancePerElevation get 0, so high ground stays
                            // unpaved.
                            int chance = 0;
                            if (elevation < data.RoadChancePerElevation.Count)
                                chance = data.RoadChancePerElevation[elevation];

                            // For example, a chance of 40 paves the tile when Next(100) returns
                            // less than 40. Paving also removes any decor on the tile.
                            if (_random.Next(100) < chance)
                            {
                                _session.World.SetTerrain(newPos, data.TerrainRoad.Data);
                                foreach (Entity e in _session.World.GetDecor(newPos))
                                    e.Remove();
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Turns higher cliff tiles near each spawn into ramps, so high ground close to a start
        /// position can be reached. The window is offsets -5 to 6 on each axis, a 12 tile square.
        /// With SoftenBaseElevations it is -7 to 6, a 14 tile square.
        /// </summary>
        void PreventInaccessibleHighGroundNearSpawn(WorldGenData data)
        {
            int min = -5;
            int max = 6;

            if (data.SoftenBaseElevations)
            {
                min = -7;
            }

            foreach (Point2 p in _session.World.SpawnPositions.Values)
            {
                int elevation = _session.World.GetElevation(p);

                for (int x = min; x <= max; x++)
                {
                    for (int z = min; z <= max; z++)
                    {
                        Point2 newPos = new Point2(p.X + x, p.Z + z);

                        // Only tiles inside the play area are changed, so the window can reach
                        // past a spawn near the border without affecting the outer ring.
                        if (!_session.World.IsInPlayArea(newPos))
                            continue;

                        // Only tiles strictly higher than the spawn tile are turned into ramps.
                        // Level or lower ground is left alone.
                        if (_session.World.GetElevation(newPos) <= elevation)
                            continue;

                        // Only tiles whose terrain has a Cliff entry are converted. Plain higher
                        // ground that is not a cliff tile stays as it is.
                        if (_session.World.GetTerrainData(newPos.X, newPos.Z).Cliff == null)
                            continue;

                        MakeRamp(data, newPos.X, newPos.Z);
                    }
                }
            }
        }

        /// <summary>
        /// Breadth-first search over ground-traversable tiles, starting at the hub. Whenever the
        /// search would step from the play area onto walkable ground outside it, that outside tile
        /// is recorded together with the direction of the step. Each recorded tile then gets the
        /// map-edge decor for its direction, which closes the gap. FillerDecor is the fallback if
        /// an orientation matches no case.
        /// </summary>
        void BlockMapEdges(WorldGenData data, Point2 hubPosition)
        {
            // FIFO queue, so tiles are expanded in order of their step count from the hub.
            Queue<Point2> open = new Queue<Point2>();
            // Marks tiles already queued, so each play-area tile is expanded only once.
            bool[,] closed = new bool[_dimensions.X, _dimensions.Z];

            List<BadMapEdge> badEgdes = new List<BadMapEdge>();

            // The hub is marked closed before the loop, so it is never queued a second time.
            open.Enqueue(hubPosition);
            closed[hubPosition.X, hubPosition.Z] = true;
            while (open.Count > 0)
            {
                Point2 p = open.Dequeue();

                AddNeighborBFS(GetNeighborN(p), DecorOrientation.North, open, closed, badEgdes);
                AddNeighborBFS(GetNeighborE(p), DecorOrientation.East, open, closed, badEgdes);
                AddNeighborBFS(GetNeighborS(p), DecorOrientation.South, open, closed, badEgdes);
                AddNeighborBFS(GetNeighborW(p), DecorOrientation.West, open, closed, badEgdes);
            }

            foreach(BadMapEdge edge in badEgdes)
            {
                // MapEdgeDecor must hold at least four entries, indexed North 0, East 1, South 2,
                // West 3. The switch maps by name, so the enum's own order does not matter.
                DecorData edgeDecor = data.FillerDecor.Data;
                switch(edge.Orientation)
                {
                    case DecorOrientation.North:
                        edgeDecor = data.MapEdgeDecor[0].Data;
                        break;
                    case DecorOrientation.East:
                        edgeDecor = data.MapEdgeDecor[1].Data;
                        break;
                    case DecorOrientation.South:
                        edgeDecor = data.MapEdgeDecor[2].Data;
                        break;
                    case DecorOrientation.West:
                        edgeDecor = data.MapEdgeDecor[3].Data;
                        break;
                }

                Decor d = new Decor();
                // Set to -1 because this has no team, and is just decoration
                d.OnCreate(_session.World, edgeDecor, -1, edge.Position);
                // The random angle is a whole number of degrees from Next(360), turned into
                // radians by dividing by 360 and multiplying by two pi.
                d.Spawn();
                if (edgeDecor.CanFlipHorizontal)
                    d.Angle = FInt.CreateWithMultiple(_random.Next(360)) / 360 * FIntConst.TwoPi;
            }
        }

        /// <summary>
        /// Handles one neighbour during the search. The neighbour must be in the world, not closed
        /// and traversable. Outside the play area it becomes a bad edge and is not queued, so the
        /// search never spreads past the border. Such a tile is also not marked closed, so it can
        /// be recorded again when reached from another side.
        /// </summary>
        private void AddNeighborBFS(Point2 n, DecorOrientation orientation, Queue<Point2> open, bool[,] closed, List<BadMapEdge> badEdges)
        {
            if (_session.World.IsInWorld(n) && !closed[n.X, n.Z] && _session.World.CanTraverseGround(n))
            {
                if (!IsInPlayArea(n))
                {
                    BadMapEdge edge = new BadMapEdge();
                    edge.Position = n;
                    edge.Orientation = orientation;
                    badEdges.Add(edge);
                    return;
                }
                open.Enqueue(n);
                closed[n.X, n.Z] = true;
            }
        }

        /// <summary>
        /// Looks for diagonal gaps in 2 by 2 windows, where two blocked tiles touch only at a
        /// corner and the other two tiles are open, as drawn below. It then puts filler decor on
        /// one of the two open tiles. The whole grid is scanned three times. The scan stops one
        /// tile short of each far edge, so x + 1 and z + 1 stay inside the world.
        /// </summary>
        private void SpawnFillerDecor(WorldGenData data)
        {
            for (int i = 0; i < 3; i++)
            {
                for (int x = 0; x < _dimensions.X - 1; x++)
                {
                    for (int z = 0; z < _dimensions.Z - 1; z++)
                    {
                        Point2 decorLocation = new Point2(x, z);

                        // This little mess basically adds little secrets floating around the world, where individual
                        // units can path around them, but vehicles can't.

                        // +--+
                        // |OX|
                        // |XO|
                        // +--+

                        bool topLeft = !_session.World.CanTraverseGround(new Point2(x, z));
                        bool topRight = !_session.World.CanTraverseGround(new Point2(x + 1, z));
                        bool bottomRight = !_session.World.CanTraverseGround(new Point2(x + 1, z + 1));
                        bool bottomLeft = !_session.World.CanTraverseGround(new Point2(x, z + 1));

                        Point2 decorAt = new Point2(0, 0);

                        bool success = false;

                        // Blocked top-left and bottom-right: the decor goes on the top-right or
                        // bottom-left open tile, chosen by a coin flip, unless a mineral is
                        // already there.
                        if (topLeft && bottomRight && !topRight && !bottomLeft)
                        {
                            decorAt = _random.NextBool() ? new Point2(x + 1, z) : new Point2(x, z + 1);
                            if (_session.World.GetMineral(decorAt) == null)
                                success = true;
                        }
                        else if (topRight && bottomLeft && !topLeft && !bottomRight)
                        {
                            // The mirrored pattern. Blocked top-right and bottom-left put the
                            // decor on the open top-left or bottom-right tile.
                            decorAt = _random.NextBool() ? decorLocation : new Point2(x + 1, z + 1);
                            if (_session.World.GetMineral(decorAt) == null)
                                success = true;
                        }

                        if (success)
                        {
                            Decor d = new Decor();
                            // Set to -1 because this has no team, and is just decoration
                            d.OnCreate(_session.World, data.FillerDecor.Data, -1, decorAt);
                            d.Spawn();
                            if (data.FillerDecor.Data.CanFlipHorizontal)
                                d.Angle = FInt.CreateWithMultiple(_random.Next(360)) / 360 * FIntConst.TwoPi;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Removes every decor whose grid position fails IsInRenderArea. Generate commits the
        /// removals with AddAndRemoveEntities afterwards.
        /// </summary>
        void RemoveDecorOutsideRenderArea(WorldGenData data)
        {
            foreach (Decor d in _session.World.EntityDecor)
            {
                if (!IsInRenderArea(d.GridPosition))
                {
                    d.Remove();
                }
            }
        }

        /// <summary>
        /// Resolves the odd-height (cliff) tiles left after stamping bases. A tile with no higher
        /// neighbour drops to the even level below it. A tile with no lower neighbour rises to the
        /// even level above it. A tile with both stays a cliff. Returns false as soon as a locked
        /// tile with odd height is found, and Generate then drops the attempt.
        /// </summary>
        bool SmoothElevationsNearBases()
        {
            for (int i = 0; i < _dimensions.X; i++)
            {
                for (int j = 0; j < _dimensions.Z; j++)
                {
                    // Reads heights from the World, not from _elevation, so it sees the heights
                    // written by the stamped blocks.
                    int elevation = _session.World.GetElevation(i, j);

                    // Odd heights are cliff levels in the doubled scale. For example, height 3
                    // lies between plateaus 2 and 4.
                    if (elevation % 2 == 1)
                    {
                        // An odd height inside a stamped block means that block cannot sit on one
                        // plateau, and the attempt is abandoned without checking the rest.
                        if (_locked[i, j])
                        {
                            return false;
                        }

                        // wallN is set when any of the eight neighbours is lower, and wallS when
                        // any is higher.
                        bool wallN = false, wallS = false;

                        for (int x = -1; x <= 1; x++)
                        {
                            for (int z = -1; z <= 1; z++)
                            {
                                if (x != 0 || z != 0)
                                {
                                    Point2 n = new Point2(i + x, j + z);

                                    if (_session.World.IsInWorld(n))
                                    {
                                        int n_elevation = _session.World.GetElevation(n.X, n.Z);

                                        if (n_elevation < elevation)
                                            wallN = true;
                                        else if (n_elevation > elevation)
                                            wallS = true;
                                    }
                                }
                            }
                        }

                        // Changes are written immediately during the scan, so tiles checked later
                        // see the new heights of tiles already changed.
                        if (!wallS)
                        {
                            _session.World.SetElevation(i, j, elevation - 1);
                        }
                        else if (!wallN)
                        {
                            _session.World.SetElevation(i, j, elevation + 1);
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Stamps each sector's block template at its chosen location. It picks an even base
        /// height, locks the tiles the block covers, may mark the block's stone tiles as
        /// terraformed, and records the block's centre as a base position. For player sectors the
        /// centre is also stored as that player's spawn.
        /// </summary>
        void StampBases(WorldGenData data, World[,] bases, Point2[,] baseLocations, FInt chanceOfStone, Dictionary<int, Point2> playerPositions)
        {
            for (int i = 0; i < _sectors.X; i++)
            {
                for (int j = 0; j < _sectors.Z; j++)
                {
                    if (bases[i, j] != null)
                    {
                        // The base position is the block's centre. A 10 by 8 block at (40, 20),
                        // for example, is centred at (45, 24).
                        Point2 basePosition = baseLocations[i, j] + new Point2(bases[i, j].Dimensions.X / 2, bases[i, j].Dimensions.Z / 2);
                        int baseElevation = _session.World.GetElevation(basePosition);
                        // An odd height at the centre is a cliff tile, so the base is lifted to
                        // the plateau above it.
                        if (baseElevation % 2 == 1)
                        {
                            // Set the base elevation to +1 (even) if it's currently -1 (odd)
                            // ie. the base is ABOVE the area it's in
                            baseElevation += 1;
                        }

                        // Soften mode ignores the centre height and instead averages the lowest
                        // and highest heights on the block's rectangle outline. min starts at 10
                        // and max at 0, so outline heights above 10 leave min at 10. For example,
                        // min 2 and max 6 give 4. Min 2 and max 4 give 3, which is then raised to
                        // 4.
                        if (data.SoftenBaseElevations)
                        {
                            Point2 baseLoc = baseLocations[i, j];
                            // With sides set to 0, the scanned outline is the block's own
                            // rectangle, from offset 0 to its dimension inclusive on each axis.
                            int sides = 0;

                            int minElevation = 10;
                            int maxElevation = 0;
                            for (int x = -sides; x <= bases[i, j].Dimensions.X + sides; x++)
                            {
                                for (int z = -sides; z <= bases[i, j].Dimensions.Z + sides; z++)
                                {
                                    if (x == -sides || x == bases[i, j].Dimensions.X + sides || z == -sides || z == bases[i, j].Dimensions.Z + sides)
                                    {
                                        int elevation = _session.World.GetElevation(new Point2(baseLoc.X + x, baseLoc.Z + z));
                                        minElevation = Math.Min(minElevation, elevation);
                                        maxElevation = Math.Max(maxElevation, elevation);
                                    }
                                }
                            }

                            baseElevation = (minElevation + maxElevation) / 2;
                            if (baseElevation % 2 == 1)
                                baseElevation += 1;
                        }


                        List<Point2> tilesTaken;
                        List<Point2> stonePositions;
                        // StampBlock writes the block at the chosen height and returns the tiles
                        // it took and its stone positions.
                        StampBlock(bases[i, j], baseLocations[i, j], baseElevation, out tilesTaken, out stonePositions);

                        _session.World.BasePositions.Add(basePosition);

                        // Locking these tiles keeps later lakes, forests and decor out of the base
                        // footprint, and makes SmoothElevationsNearBases fail if an odd height is
                        // left inside it.
                        foreach (Point2 p in tilesTaken)
                        {
                            _locked[p.X, p.Z] = true;
                        }

                        // One roll per block. With ChanceOfStone 0.25, for example, the block
                        // passes when Next(10000) is below 2500. It then gets constructed cliffs
                        // and ramps on all of its stone positions.
                        if (_random.Next(10000) < chanceOfStone * 10000)
                        {
                            foreach (Point2 p in stonePositions)
                                _terraformed[p.X, p.Z] = true;
                        }

                        Point2 pos = new Point2(i, j);
                        // SpawnPositions is keyed by player index, taken from the first
                        // playerPositions entry whose sector is (i, j).
                        if (playerPositions.ContainsValue(pos))
                        {
                            _session.World.SpawnPositions.Add(playerPositions.First(p => p.Value == pos).Key, basePosition);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Copies _elevation into the World. Any tile higher than at least one of its eight
        /// neighbours is written one lower. Going from a doubled plateau at 4 down to 2, for
        /// example, the rim tiles become 3, which AssignTerrainTypes later turns into cliff.
        /// </summary>
        void LowerElevationForCliffs()
        {
            for (int i = 0; i < _dimensions.X; i++)
            {
                for (int j = 0; j < _dimensions.Z; j++)
                {
                    bool cliff = false;
                    for (int x = -1; x <= 1; x++)
                    {
                        for (int z = -1; z <= 1; z++)
                        {
                            if (x != 0 || z != 0)
                            {
                                Point2 n = new Point2(i + x, j + z);

                                if (_session.World.IsInWorld(n))
                                {
                                    // Neighbours outside the world are ignored, so the outermost
                                    // ring is only compared with tiles inside.
                                    if (_elevation[i, j] > _elevation[n.X, n.Z])
                                        cliff = true;
                                }
                            }
                        }
                    }

                    // Only the World gets the lowered height. _elevation keeps the unlowered
                    // value, and FindRampPositions compares against that.
                    if (cliff)
                        _session.World.SetElevation(i, j, _elevation[i, j] - 1);
                    else
                        _session.World.SetElevation(i, j, _elevation[i, j]);
                }
            }
        }

        /// <summary>
        /// Draws a number of ramps between RampsMin and RampsMax. It finds candidate cliff tiles
        /// facing each direction, and widens each chosen ramp sideways along the cliff line: east
        /// and west for north and south ramps, north and south for east and west ramps.
        /// </summary>
        void AddRandomRamps(WorldGenData data)
        {
            List<Point2> rampsN, rampsE, rampsS, rampsW;
            int numRamps = _random.Next(data.RampsMin, data.RampsMax + 1);
            FindRampPositions(numRamps, out rampsN, out rampsE, out rampsS, out rampsW);

            foreach (Point2 homePos in rampsN)
                GenerateRamp(data, homePos, 0, GetNeighborE, GetNeighborW, GetNeighborN, GetNeighborS);
            foreach (Point2 homePos in rampsE)
                GenerateRamp(data, homePos, 1, GetNeighborN, GetNeighborS, GetNeighborE, GetNeighborW);
            foreach (Point2 homePos in rampsS)
                GenerateRamp(data, homePos, 2, GetNeighborE, GetNeighborW, GetNeighborN, GetNeighborS);
            foreach (Point2 homePos in rampsW)
                GenerateRamp(data, homePos, 3, GetNeighborN, GetNeighborS, GetNeighborE, GetNeighborW);
        }

        /// <summary>
        /// Collects empty, unlocked tiles exactly at minElevation as water sources, then runs the
        /// drawn number of lakes and rivers from sources picked at random. Sources may repeat. If
        /// there is no candidate, no water is made at all.
        /// </summary>
        void SetupLakes(WorldGenData data, int minElevation)
        {
            // Get a list of all the viable spots to begin creating water
            List<Point2> lakeLocations = new List<Point2>();
            for (int i = 0; i < _dimensions.X; i++)
            {
                for (int j = 0; j < _dimensions.Z; j++)
                {
                    Point2 loc = new Point2(i, j);
                    int elevation = _session.World.GetElevation(i, j);
                    if (elevation == minElevation)
                    {
                        // Tiles with any entity at their grid position are excluded, so water
                        // never starts under a stamped block, mineral or decor.
                        if (!_locked[loc.X, loc.Z] && _session.World.GetEntitiesAtGridPosition(loc).Count == 0)
                            lakeLocations.Add(loc);
                    }
                }
            }

            if (lakeLocations.Count > 0)
            {
                int lakes = _random.Next(data.LakesMin, data.LakesMax + 1);
                for (int i = 0; i < lakes; i++)
                {
                    GenerateLake(lakeLocations[_random.Next(0, lakeLocations.Count)], _random.Next(data.LakeSizeMin, data.LakeSizeMax + 1));
                }

                int rivers = _random.Next(data.RiversMin, data.RiversMax + 1);
                for (int i = 0; i < rivers; i++)
                {
                    GenerateRiver(lakeLocations[_random.Next(0, lakeLocations.Count)], _random.Next(data.RiverSizeMin, data.RiverSizeMax + 1));
                }
            }
        }

        /// <summary>
        /// Returns every tile whose terrain data is non-null and marked Water, in X-major order.
        /// </summary>
        List<Point2> GetWaterTiles()
        {
            List<Point2> locations = new List<Point2>();
            for (int i = 0; i < _dimensions.X; i++)
            {
                for (int j = 0; j < _dimensions.Z; j++)
                {
                    TerrainData data = _session.World.GetTerrainData(i, j);
                    if (data != null && data.Water)
                        locations.Add(new Point2(i, j));
                }
            }

            return locations;
        }

        /// <summary>
        /// Builds a tile path from a towards b. It tries a to b first. If that stops short, it
        /// tries b to a and keeps whichever path ended closer to its target. Whatever gap remains
        /// is filled with single straight steps. The caller relies on path[0] being the end point
        /// and the last element being the start.
        /// </summary>
        List<Point2> FindRequiredPaths(Point2 a, Point2 b, bool useBridges)
        {
            // We attempt to find a path A -> B *and* one from B -> A, since we need to check whether there are
            // obstacles that can be taken in one direction but not in the other
            List<Point2> path1, path2;
            PathManager.CanTravelFn travelFunc = CanWalk;
            // Path search with CanWalk and a limit of 200. The predicate stops the search on
            // reaching b exactly.
            _pathFinder.CreatePath(out path1, travelFunc, null, a, b, 200, true, false, false, p => p == b);

            // If a equals b, path1 is returned as it is. If path1's first element is b, the path
            // reached its target.
            if (a == b || path1.Count > 0 && path1[0] == b)
                // If path1 managed to reach B, return the path
                return path1;

            List<Point2> path = path1;

            // Searching the reverse direction finds routes that can be taken one way but not the
            // other, such as a route down a one-way drop.
            _pathFinder.CreatePath(out path2, travelFunc, null, b, a, 200, true, false, false, p => p == a);

            // If the path from B to A gets closer, prefer using that, and reverse the process, because otherwise the
            // path will be 'stray', ie. not optimal

            if (Point2.TileDistance(path1[0], b) > Point2.TileDistance(path2[0], a))
            {
                path = path2;
                b = a;
                a = path[0];
            }

            // Fills the gap one tile at a time. Each step moves along X or Z, with odds weighted
            // by the remaining distance on each axis. From a = (10, 10) to b = (13, 11), for
            // example, the first step moves along X three times out of four. Each tile is inserted
            // at index 0 before the step, so the filled tiles come before the found path.
            while (a != b)
            {
                Armada.Utils.ShareList<bool> l = new Armada.Utils.ShareList<bool>();
                l.Add(FInt.Abs(a.X - b.X), true);
                l.Add(FInt.Abs(a.Z - b.Z), false);

                if (l.Choose(_random))
                {
                    path.Insert(0, a);
                    a.X += Math.Sign(b.X - a.X);
                }
                else
                {
                    path.Insert(0, a);
                    a.Z += Math.Sign(b.Z - a.Z);
                }
            }
            return path;
        }

        /// <summary>
        /// Opens a walkable strip along a path. The path is walked from its last element, the
        /// start, towards index 0. A square brush running from -width/2 to width/2 is applied at
        /// each point, so width 3 covers a 3 by 3 area and width 4 covers 5 by 5. Walls become
        /// ramps, water on the centre tile becomes a bridge when useBridges is set, and decor that
        /// blocks movement is removed.
        /// </summary>
        void TerraformPath(WorldGenData data, List<Point2> path, int width, bool useBridges)
        {
            for (int i = path.Count - 1; i >= 0; i--)
            {
                bool lastPointHandled = false;

                for (int j = -width / 2; j <= width / 2; j++)
                {
                    for (int k = -width / 2; k <= width / 2; k++)
                    {
                        Point2 newPos = new Point2(path[i].X + j, path[i].Z + k);
                        if (IsInPlayArea(newPos))
                        {
                            TerrainData t = _session.World.GetTerrainData(newPos.X, newPos.Z);

                            // Walls must turn into ramps, because cliffs would otherwise cut the
                            // path.
                            if (t.Wall)
                            {
                                // If the path hits a cliff, we MUST make it into a ramp
                                MakeRamp(data, newPos.X, newPos.Z);
                                lastPointHandled = true;
                            }
                            else if (useBridges && t.Water && j == 0 && k == 0)
                            {
                                _session.World.SetTerrain(newPos, data.TerrainBridge.Data);
                                lastPointHandled = true;
                            }

                            // Removing blocking decor also resets the tile's terrain to
                            // TerrainDefault, wiping any forest terrain painted under it.
                            foreach (Entity e in _session.World.GetEntitiesAtGridPosition(newPos))
                            {
                                if (e is Decor && (e as Decor).GetData().BlockMovement)
                                {
                                    e.Remove();
                                    _session.World.SetTerrain(newPos, data.TerrainDefault.Data);
                                    lastPointHandled = true;
                                }
                            }
                        }
                    }
                }

                // After any change, the route is searched again from the start to path[0], because
                // the change may open a shorter or different route. The search uses CanWalk when
                // bridges are used and CanWalkOrSwim when they are not.
                if (lastPointHandled)
                {
                    PathManager.CanTravelFn travelFunc;
                    if (!useBridges)
                        travelFunc = CanWalkOrSwim;
                    else
                        travelFunc = CanWalk;

                    Point2 endpoint = path[0];

                    List<Point2> newPath;
                    // If a new path is found, the index is set to its last element, and the loop's
                    // decrement resumes at the element after the start.
                    if (_pathFinder.CreatePath(out newPath, travelFunc, null, path[path.Count - 1], endpoint, 200, false, false, false, p => p == endpoint))
                    {
                        path = newPath;
                        i = path.Count - 1;
                    }
                }
            }
        }

        /// <summary>
        /// Constructed ramps are used only on terraformed tiles, and only when the data defines a
        /// constructed ramp. All other ramps are natural.
        /// </summary>
        void MakeRamp(WorldGenData data, int i, int j)
        {
            if (_terraformed[i, j] && data.TerrainRampConstructed.Data != null)
                _session.World.SetTerrain(new Point2(i, j), data.TerrainRampConstructed.Data);
            else
                _session.World.SetTerrain(new Point2(i, j), data.TerrainRampNatural.Data);
        }

        /// <summary>
        /// Sets every tile's terrain from its World height, the water mask and the play area. The
        /// checks are made in this order: odd height gives cliff, then water without a mineral,
        /// then default ground inside the play area, then out-of-bounds terrain. It overwrites all
        /// terrain, so ramps, bridges, roads and forest ground are placed only after it runs.
        /// </summary>
        void AssignTerrainTypes(WorldGenData data)
        {
            for (int i = 0; i < _dimensions.X; i++)
            {
                for (int j = 0; j < _dimensions.Z; j++)
                {
                    TerrainData t = null;
                    Point2 tPos = new Point2(i, j);
                    int elevation = _session.World.GetElevation(i, j);

                    // Any odd height becomes a cliff, even where the water mask is set, so water
                    // never covers a cliff tile.
                    if (elevation % 2 == 1)
                    {
                        if (_terraformed[i, j])
                            t = data.TerrainCliffConstructed.Data;
                        else
                            t = data.TerrainCliffNatural.Data;
                    }
                    else if(_water[i, j] > 0 && _session.World.GetMineral(tPos) == null)
                    {
                        t = data.TerrainWater.Data;
                    }
                    else if (IsInPlayArea(tPos))
                    {

                        t = data.TerrainDefault.Data;
                    }
                    else
                    {
                        t = data.TerrainOutOfBounds.Data;
                    }

                    if (t != null)
                        _session.World.SetTerrain(tPos, t);
                }
            }
        }

        /// <summary>
        /// Places every configured forest node. Tiles are first grouped by height so a node can
        /// start at a given elevation. Each node type then runs its own growth routine a number of
        /// times drawn between its MinForests and MaxForests.
        /// </summary>
        void SetupForests(WorldGenData data)
        {
            List<Point2> waterTiles = GetWaterTiles();
            // The buckets assume every World height is below 100. The largest height used here is
            // (maxElevation + 1) * 2.
            List<Point2>[] elevations = new List<Point2>[100]; ;

            for (int i = 0; i < 100; i++)
            {
                elevations[i] = new List<Point2>();
            }

            for (int i = 0; i < _session.World.Dimensions.X; i++)
            {
                for (int j = 0; j < _session.World.Dimensions.Z; j++)
                {
                    elevations[_session.World.GetElevation(i, j)].Add(new Point2(i, j));
                }
            }

            foreach (WorldGenData.ForestData node in data.Forests)
            {
                int numForests = _random.Next(node.MinForests, node.MaxForests + 1);

                for (int i = 0; i < numForests; i++)
                {

                    if (node is WorldGenData.DenseForestData)
                    {
                        WorldGenData.DenseForestData dense = node as WorldGenData.DenseForestData;
                        int numTiles = _random.Next(dense.MinTiles, dense.MaxTiles + 1);

                        GenerateDenseForest(GetForestPosition(node.SpawnElevation, elevations), numTiles, node.TreeTypes, dense.TilesPerTree, dense.GrassTypes, dense.MinGrassPerTile, dense.MaxGrassPerTile, node.SingleElevation, dense.Terrain.Data);
                    }
                    else if (node is WorldGenData.MixedForestData)
                    {
                        WorldGenData.MixedForestData mixed = node as WorldGenData.MixedForestData;
                        int numTiles = _random.Next(mixed.MinTiles, mixed.MaxTiles + 1);

                        GenerateMixedForest(GetForestPosition(node.SpawnElevation, elevations), numTiles, node.TreeTypes, mixed.TilesPerTree, mixed.GrassTypes, mixed.MinGrassPerTile, mixed.MaxGrassPerTile, node.SingleElevation, mixed.Terrain.Data);
                    }
                    else if (node is WorldGenData.SparseForestData)
                    {
                        WorldGenData.SparseForestData sparse = node as WorldGenData.SparseForestData;
                        int radius = _random.Next(sparse.RadiusMin, sparse.RadiusMax + 1);
                        // Draws a random fraction of the FInt value range and scales it into the
                        // node's DensityMin to DensityMax interval.
                        FInt sparsity = (FInt)_random.Next((int)(FIntConst.MaxValue - FIntConst.MinValue)) / (FIntConst.MaxValue - FIntConst.MinValue) * (sparse.DensityMax - sparse.DensityMin) + sparse.DensityMin;
                        // The tree count is the circle's area times the density. For radius 5 and
                        // density 0.2, for example, 25 times pi times 0.2 is about 15.7, which the
                        // cast truncates to 15.
                        int numTrees = (int)(radius * radius * FIntConst.PI * sparsity);

                        Point2 spawnPos;
                        // A negative SpawnElevation, or one with no tiles, falls back to a random
                        // tile anywhere in the world. The play area is not required.
                        if (sparse.SpawnElevation >= 0 && elevations[sparse.SpawnElevation].Count > 0)
                            spawnPos = elevations[sparse.SpawnElevation][_random.Next(elevations[sparse.SpawnElevation].Count)];
                        else
                            spawnPos = new Point2(_random.Next(0, _dimensions.X), _random.Next(0, _dimensions.Z));

                        GenerateSparseForest(spawnPos, radius, numTrees, node.TreeTypes, node.SingleElevation, node.Terrain.Data);
                    }
                    else if (node is WorldGenData.MeanderingForestData)
                    {
                        Point2 spawnPos;
                        if ((node as WorldGenData.MeanderingForestData).SpawnInWater)
                        {
                            // With no water tiles, break ends this node's remaining forests, not
                            // just this one.
                            if (waterTiles.Count == 0)
                                break;
                            spawnPos = waterTiles[_random.Next(0, waterTiles.Count)];
                        }
                        else
                            spawnPos = GetForestPosition(node.SpawnElevation, elevations);

                        int tiles = _random.Next((node as WorldGenData.MeanderingForestData).MinTiles, (node as WorldGenData.MeanderingForestData).MaxTiles + 1);

                        GenerateMeanderingForest(spawnPos, tiles, (node as WorldGenData.MeanderingForestData).TreesPerTileMin, (node as WorldGenData.MeanderingForestData).TreesPerTileMax, node.TreeTypes, node.SingleElevation, node.Terrain.Data);
                    }
                }
            }
        }

        void SetupVillages()
        {
        }

        /// <summary>
        /// Marks numBases distinct free sectors at random. The loop ends only after that many new
        /// sectors are marked, so the caller must keep numBases within the number of unmarked
        /// sectors. A count of zero or less marks nothing.
        /// </summary>
        void GetExpansions(int sectorsX, int sectorsZ, int numBases, ref bool[,] bases)
        {
            while (numBases > 0)
            {
                Point2 location = new Point2(_random.Next(sectorsX), _random.Next(sectorsZ));
                if (!bases[location.X, location.Z])
                {
                    bases[location.X, location.Z] = true;
                    numBases--;
                }
            }
        }

        /// <summary>
        /// Same random rejection loop as GetExpansions, but a sector must be free of both a base
        /// and a campsite. numBases here is the number of campsites to mark, and it must not exceed
        /// the sectors still free.
        /// </summary>
        void GetCampsites(int sectorsX, int sectorsZ, int numBases, bool[,] bases, ref bool[,] campsites)
        {
            while (numBases > 0)
            {
                Point2 location = new Point2(_random.Next(sectorsX), _random.Next(sectorsZ));
                if (!bases[location.X, location.Z] && !campsites[location.X, location.Z])
                {
                    campsites[location.X, location.Z] = true;
                    numBases--;
                }
            }
        }

        /// <summary>
        /// Picks each block's top-left tile inside its sector, keeping up to SectorMargin tiles
        /// from the sector's sides. Sectors whose template is null get no location.
        /// </summary>
        void FindBaseLocations(WorldGenData data, int sectorsX, int sectorsZ, int numBases, World[,] bases, out Point2[,] baseLocations)
        {

            baseLocations = new Point2[sectorsX, sectorsZ];

            for (int i = 0; i < sectorsX; i++)
            {
                for (int j = 0; j < sectorsZ; j++)
                {
                    if (bases[i, j] != null)
                    {
                        // Each margin is the smaller of SectorMargin and half the spare room. With
                        // sectors 40 wide, a block 20 wide and SectorMargin 4, for example, half
                        // of 20 is 10, so both margins are 4. The offset is then drawn with
                        // Next(4, 40 - 20 - 4 + 1), that is Next(4, 17).
                        int width = Math.Min(data.SectorMargin, FInt.Floor((FInt)(SectorSize.X - bases[i, j].Dimensions.X) / 2));
                        int widthFarther = Math.Min(data.SectorMargin, FInt.Ceiling((FInt)(SectorSize.X - bases[i, j].Dimensions.X) / 2));
                        int height = Math.Min(data.SectorMargin, FInt.Floor((FInt)(SectorSize.Z - bases[i, j].Dimensions.Z) / 2));
                        int heightFarther = Math.Min(data.SectorMargin, FInt.Ceiling((FInt)(SectorSize.Z - bases[i, j].Dimensions.Z) / 2));
                        Point2 p = new Point2(_session.World.PlayArea.X + i * SectorSize.X, _session.World.PlayArea.Y + j * SectorSize.Z);

                        int offsetX = _random.Next(width, SectorSize.X - bases[i, j].Dimensions.X - widthFarther + 1);
                        int offsetZ = _random.Next(height, SectorSize.Z - bases[i, j].Dimensions.Z - heightFarther + 1);

                        // In the first column or row, an offset sitting exactly at the minimum
                        // margin is moved one tile further in, away from the play area's outer
                        // edge.
                        if (data.KeepBlocksInPlayableArea)
                        {
                            if (i == 0 && offsetX == width)
                                offsetX++;

                            if (j == 0 && offsetZ == height)
                                offsetZ++;
                        }
                        p.X += offsetX;
                        p.Z += offsetZ;
                        baseLocations[i, j] = p;
                    }
                }
            }
        }

        /// <summary>
        /// Gives each player with a spawn a sector, one player at a time in random order. Each free
        /// sector is rated from the data's importance settings, and the sector is chosen at random
        /// weighted by that rating. Sectors already taken are skipped. It always returns true. The
        /// picked sectors are also marked in sectorHasBase.
        /// </summary>
        bool GetPlayerPositions(out Dictionary<int, Point2> spawnPositions, SessionDescription desc, ref bool[,] sectorHasBase)
        {
            WorldGenData data = desc.WorldGen;

            List<int> playerOrder, playerTeams;
            GetPlayerTeams(desc, out playerOrder, out playerTeams);

            Dictionary<int, Point2> playerPositions = new Dictionary<int, Point2>();

            while (playerOrder.Count > 0)
            {
                int i = _random.Next(playerOrder.Count);
                int player = playerOrder[i];
                playerOrder.RemoveAt(i);

                // With explicit players, those whose Spawns list is empty are given no sector and
                // leave no entry in the result.
                if (desc.Players != null && desc.Players.Count > 0)
                {
                    // Don't handle players with no spawn
                    if (desc.Players[player].Spawns.Count == 0)
                        continue;
                }

                // Enemies and teammates are drawn only from players already placed, so the first
                // player drawn is rated on edge distance alone.
                List<int> enemies = playerPositions.Keys.Where(p => p != player && playerTeams[p] != playerTeams[player]).ToList();
                List<int> teammates = playerPositions.Keys.Where(p => p != player && playerTeams[p] == playerTeams[player]).ToList();

                // Candidate sectors with their weights. Choose later picks one in proportion to
                // these ratings.
                Armada.Utils.ShareList<Point2> availableSectors = new Armada.Utils.ShareList<Point2>();

                for (int x = 0; x < _sectors.X; x++)
                {
                    for (int z = 0; z < _sectors.Z; z++)
                    {
                        // A sector already given to another player is never offered again.
                        if (playerPositions.ContainsValue(new Point2(x,z)))
                            continue;

                        FInt rating = FIntConst.OneF;

                        // Positive importance favours edges. Distance from the edge is the smaller
                        // of the two axis distances, each divided by its sector count. In a 4 by 4
                        // grid, for example, sector (1, 1) has distance 0.25, giving a base of
                        // (0.5 - 0.25) * 2 = 0.5, while an edge sector gives 1. The base is raised
                        // to the importance and multiplied by 100.
                        if (data.EdgeOfMapImportance > 0)
                        {
                            FInt distanceFromEdge = FInt.Min(FInt.Min(x, _sectors.X - x - 1) / _sectors.X, FInt.Min(z, _sectors.Z - z - 1) / _sectors.Z);
                            rating *= FInt.Pow((FIntConst.OneHalf - distanceFromEdge) * 2, data.EdgeOfMapImportance) * 100;
                        }
                        // Negative importance uses one minus that base, which favours central
                        // sectors instead, with the absolute importance as the exponent.
                        if (data.EdgeOfMapImportance < 0)
                        {
                            FInt distanceFromEdge = FInt.Min(FInt.Min(x, _sectors.X - x - 1) / _sectors.X, FInt.Min(z, _sectors.Z - z - 1) / _sectors.Z);
                            rating *= FInt.Pow(FIntConst.OneF - (FIntConst.OneHalf - distanceFromEdge) * 2, -data.EdgeOfMapImportance) * 100;
                        }

                        // The grid diagonal is the largest possible sector distance, used to turn
                        // distances into fractions between 0 and 1.
                        FInt maxDistance = FInt.Sqrt(_sectors.X * _sectors.X + _sectors.Z * _sectors.Z);

                        // The distance returned for the enemy is divided by the diagonal and
                        // raised to the importance, so sectors further from enemies score higher.
                        // If no enemy is placed yet, the rating is left unchanged.
                        if (data.ProximityToEnemyImportance > 0 && GameUtils.FindBest(out int closestEnemy, out FInt enemyDistance, enemies, false,
                            (p) => FInt.Sqrt((playerPositions[p].X - x) * (playerPositions[p].X - x) + (playerPositions[p].Z - z) * (playerPositions[p].Z - z))))
                        {
                            rating *= FInt.Pow(enemyDistance / maxDistance, data.ProximityToEnemyImportance) * 100;
                        }

                        // Positive friendly importance multiplies by one minus the teammate's
                        // distance fraction, which favours sectors near teammates. The negative
                        // branch below calls FindBest with true, treats its teammate as the
                        // farthest, and favours distance instead.
                        if (data.ProximityToFriendlyImportance > 0)
                        {
                            if (GameUtils.FindBest(out int closestTeammate, out FInt teammateDistance, teammates, false,
                            (p) => FInt.Sqrt((playerPositions[p].X - x) * (playerPositions[p].X - x) + (playerPositions[p].Z - z) * (playerPositions[p].Z - z))))
                            {
                                rating *= FInt.Pow(FIntConst.OneF - teammateDistance / maxDistance, data.ProximityToFriendlyImportance) * 100;
                            }
                        }
                        else if(data.ProximityToFriendlyImportance < 0)
                        {
                            if (GameUtils.FindBest(out int farthestTeammate, out FInt teammateDistance, teammates, true,
                            (p) => FInt.Sqrt((playerPositions[p].X - x) * (playerPositions[p].X - x) + (playerPositions[p].Z - z) * (playerPositions[p].Z - z))))
                            {
                                rating *= FInt.Pow(teammateDistance / maxDistance, -data.ProximityToFriendlyImportance) * 100;
                            }
                        }

                        // Multiplying by 100 at each factor keeps small fractional weights from
                        // shrinking towards zero when several factors apply.
                        availableSectors.Add(rating, new Point2(x, z));
                    }
                }

                // Removes sectors within MinEnemyDistance, measured in straight sector units, of
                // any placed enemy. It stops removing when one candidate is left, so a player is
                // always placed even if every sector is too close.
                if (data.MinEnemyDistance > 0)
                {
                    foreach(Point2 p in availableSectors.GetList())
                    {
                        if (availableSectors.Count <= 1)
                            break;
                        foreach (int i2 in enemies)
                        {
                            if (availableSectors.Count <= 1)
                                break;

                            if (FInt.Sqrt((playerPositions[i2].X - p.X) * (playerPositions[i2].X - p.X) + (playerPositions[i2].Z - p.Z) * (playerPositions[i2].Z - p.Z)) <= data.MinEnemyDistance)
                                availableSectors.Remove(p);
                        }
                    }
                }

                // Choose picks one sector at random, weighted by the ratings added above.
                Point2 sector = availableSectors.Choose(_random);
                playerPositions.Add(player, sector);

                sectorHasBase[sector.X, sector.Z] = true;
            }

            // The result is a copy of the internal dictionary, keyed by player index, with sector
            // coordinates as values.
            spawnPositions = new Dictionary<int, Point2>();
            foreach (KeyValuePair<int, Point2> spawn in playerPositions)
            {
                spawnPositions.Add(spawn.Key, spawn.Value);
            }
            return true;
        }

        /// <summary>
        /// Fills a team number and a placement order for every player. Explicit players give their
        /// own Team values. Otherwise the slot counts are expanded, so a configuration of {2, 2}
        /// gives teams [0, 0, 1, 1] and order [0, 1, 2, 3].
        /// </summary>
        static void GetPlayerTeams(SessionDescription desc, out List<int> playerOrder, out List<int> playerTeams)
        {
            playerOrder = new List<int>();
            playerTeams = new List<int>();
            if (desc.Players != null && desc.Players.Count > 0)
            {
                for (int i = 0; i < desc.Players.Count; i++)
                {
                    playerTeams.Add(desc.Players[i].Team);
                    playerOrder.Add(i);
                }
            }
            else
            {
                int[] teamNumbers = WorldGenData.TeamConfigNumSlotsByTeam[desc.TeamConfig];
                int numTeams = teamNumbers.Length;
                for (int i = 0; i < numTeams; i++)
                {
                    int numSlots = teamNumbers[i];
                    for (int j = 0; j < numSlots; j++)
                    {
                        playerTeams.Add(i);
                    }

                }

                for (int i = 0; i < playerTeams.Count; i++)
                {
                    playerOrder.Add(i);
                }
            }
        }

        /// <summary>
        /// True when the tile lies in the half-open tile range of the given sector, measured from
        /// the play area's top-left corner. Tiles past the last whole sector belong to none.
        /// </summary>
        bool IsInSector(Point2 gridPos, Point2 sectorIndex)
        {
            return (gridPos.X >= _session.World.PlayArea.X + sectorIndex.X * SectorSize.X && gridPos.X < _session.World.PlayArea.X + (sectorIndex.X + 1) * SectorSize.X &&
                    gridPos.Z >= _session.World.PlayArea.Y + sectorIndex.Z * SectorSize.Z && gridPos.Z < _session.World.PlayArea.Y + (sectorIndex.Z + 1) * SectorSize.Z);
        }

        /// <summary>
        /// Makes rough terrain by adding +1 or -1 to square patches of _elevation, many times over.
        /// Each iteration draws a step of -1, 0 or +1, and a 0 step adds nothing. Patch centres may
        /// lie outside the map by up to radius - 1, so edge patches are cut off.
        /// </summary>
        void GenerateBasicGeology(int iterations, int minRadius, int maxRadius)
        {
            for (int i = 0; i < iterations; i++)
            {
                int elevation = _random.Next(0, 3) - 1;
                if (elevation != 0)
                {
                    int radius = _random.Next(minRadius, maxRadius);
                    int centerX = _random.Next(-radius + 1, _dimensions.X + radius - 1);
                    int centerZ = _random.Next(-radius + 1, _dimensions.Z + radius - 1);

                    // The patch bounds are clamped to the world. Take radius 5 centred at (2, 3):
                    // x runs from 0 to 6 and z from 0 to 7, because the end bounds (7 and 8) are
                    // exclusive.
                    int startX = Math.Max(0, centerX - radius);
                    int startZ = Math.Max(0, centerZ - radius);
                    int endX = Math.Min(_dimensions.X, centerX + radius);
                    int endZ = Math.Min(_dimensions.Z, centerZ + radius);

                    for (int x = startX; x < endX; x++)
                    {
                        for (int z = startZ; z < endZ; z++)
                        {
                            _elevation[x, z] += elevation;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Floods a lake downhill from startPos. Candidate tiles are kept in lists indexed by
        /// height. Each step takes the front entry of the lowest non-empty list, floods around it,
        /// and queues its valid neighbours. Water therefore fills low ground before it spreads
        /// upwards. The fill stops after 1000 steps, after waterCount steps that found dry tiles,
        /// or once every list from the current height up to 19 is empty.
        /// </summary>
        void GenerateLake(Point2 startPos, int waterCount)
        {
            List<Point2> checkedSpots = new List<Point2>();
            // One list per height from 0 to 19. World heights at the start tile or any queued
            // neighbour must stay below 20.
            List<WaterPos>[] m_elevations = new List<WaterPos>[20];
            for (int i = 0; i < 20; i++)
                m_elevations[i] = new List<WaterPos>();

            // elevation tracks the current flood level. It only rises when all lower lists are
            // empty, and drops when a lower neighbour is found.
            int elevation = _session.World.GetElevation(startPos);

            m_elevations[elevation].Add(new WaterPos() { Position = startPos, Distance = 0 });
            for (int i = 0; i < 1000; i++)
            {
                // Find the bottom-most elevation
                while (m_elevations[elevation].Count == 0)
                {
                    elevation++;
                    if (elevation >= 20)
                        return;
                }

                // Get the top position for a given elevation and remove it from the list
                WaterPos current = m_elevations[elevation].First();
                m_elevations[elevation].Remove(current);
                checkedSpots.Add(current.Position);

                // The size picks the flood block: 0 floods just the tile, and 1 floods a 2 by 2
                // block shifted at random by up to one tile on each axis.
                int randWaterSize = _random.Next(0, 2);

                // Only steps whose tile was still dry count against waterCount, so revisiting
                // water already placed costs nothing.
                if (_water[current.Position.X, current.Position.Z] == 0)
                {
                    // Flood
                    int offset = randWaterSize / 2;
                    int randX = randWaterSize % 2 == 0 ? 0 : _random.Next(-1, 1);
                    int randZ = randWaterSize % 2 == 0 ? 0 : _random.Next(-1, 1);

                    // The block is flooded only where tiles are inside the world, unlocked, and no
                    // higher than the current flood level, so water never climbs over a ridge.
                    for (int m = current.Position.X - offset + randX; m <= current.Position.X - offset + randX + randWaterSize; m++)
                    {
                        for (int n = current.Position.Z - offset + randZ; n <= current.Position.Z - offset + randZ + randWaterSize; n++)
                        {
                            if (_session.World.IsInWorld(m, n) && !_locked[m, n] && _session.World.GetElevation(m, n) <= elevation)
                                _water[m, n] = 1;
                        }
                    }

                    waterCount--;
                    if (waterCount <= 0)
                        break;
                }

                Point2 neighbor = current.Position;

                // Add a random neighbor
                List<int> available = new List<int>() { 0, 1, 2, 3 };
                // All four directions are tried in a random order without repeats, and each
                // direction that passes the checks is queued.
                for (int j = 0; j < 4; j++)
                {
                    switch (GameUtils.SelectRandomAndRemove(_random, available))
                    {
                        case 0:
                            neighbor = GetNeighborE(current.Position);
                            break;
                        case 1:
                            neighbor = GetNeighborW(current.Position);
                            break;
                        case 2:
                            neighbor = GetNeighborN(current.Position);
                            break;
                        case 3:
                            neighbor = GetNeighborS(current.Position);
                            break;
                    }

                    if (_session.World.IsInWorld(neighbor))
                    {
                        int elevationOfNeighbor = _session.World.GetElevation(neighbor);
                        // A neighbour is queued only if it is unlocked, no higher than the flood
                        // level, and holds no entity, so lakes go around stamped blocks and decor.
                        if (!_locked[neighbor.X, neighbor.Z] &&
                            elevationOfNeighbor <= elevation &&
                            _session.World.GetEntitiesAtGridPosition(neighbor).Count == 0)
                        {
                            // Skips tiles already waiting in their height list or already taken
                            // from the queue.
                            bool found1 = m_elevations[elevationOfNeighbor].Any(o => o.Position == neighbor);
                            if (!found1 && !checkedSpots.Contains(neighbor))
                            {
                                if (elevationOfNeighbor < elevation)
                                    elevation = elevationOfNeighbor;
                                // sqrt(u) leans towards 1, so new tiles are usually inserted near
                                // the back of the list, and the lake grows in a round, near
                                // breadth-first shape. With 4 entries and u = 0.25, for example,
                                // sqrt gives 0.5 and the insert index is 2.
                                int randIndex = Math.Min(m_elevations[elevation].Count, (int)(FInt.Sqrt((FInt)_random.NextDouble()) * m_elevations[elevation].Count));
                                m_elevations[elevation].Insert(randIndex, new WaterPos() { Position = neighbor, Distance = Math.Min(Math.Abs(neighbor.X - startPos.X), Math.Abs(neighbor.Z - startPos.Z)) });
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Floods like GenerateLake, but snakes. Each new neighbour is inserted at the front, so
        /// the last one queued is the next one taken, which gives depth-first growth. Recently used
        /// directions get lower weight. The flood width is mostly a single tile.
        /// </summary>
        void GenerateRiver(Point2 startPos, int waterCount)
        {
            List<Point2> checkedSpots = new List<Point2>();
            List<WaterPos>[] m_elevations = new List<WaterPos>[20];
            for (int i = 0; i < 20; i++)
                m_elevations[i] = new List<WaterPos>();

            int elevation = _session.World.GetElevation(startPos);

            m_elevations[elevation].Add(new WaterPos() { Position = startPos, Distance = 0 });
            // Holds the directions of the most recent moves. It is trimmed to at most three
            // entries.
            Queue<int> lastFour = new Queue<int>();
            for (int i = 0; i < 1000; i++)
            {
                // Find the bottom-most elevation
                while (m_elevations[elevation].Count == 0)
                {
                    elevation++;
                    if (elevation >= 20)
                        return;
                }

                // Get the top position for a given elevation and remove it from the list
                WaterPos current = m_elevations[elevation].First();
                m_elevations[elevation].Remove(current);
                checkedSpots.Add(current.Position);

                // Cubing a uniform draw keeps the size usually at 0. For example, u = 0.9 gives
                // 0.729 * 3 = 2.187, which truncates to size 2, a 3 by 3 block. Size 2 has an even
                // value, so that block gets no random shift.
                int randWaterSize = (int)(FInt.Pow((FInt)_random.NextDouble(), 3) * 3);

                if (_water[current.Position.X, current.Position.Z] == 0)
                {
                    // Flood
                    int offset = randWaterSize / 2;
                    int randX = randWaterSize % 2 == 0 ? 0 : _random.Next(-1, 1);
                    int randZ = randWaterSize % 2 == 0 ? 0 : _random.Next(-1, 1);

                    for (int m = current.Position.X - offset + randX; m <= current.Position.X - offset + randX + randWaterSize; m++)
                    {
                        for (int n = current.Position.Z - offset + randZ; n <= current.Position.Z - offset + randZ + randWaterSize; n++)
                        {
                            if (_session.World.IsInWorld(m, n) && !_locked[m, n] && _session.World.GetElevation(m, n) <= elevation)
                                _water[m, n] = 1;
                        }
                    }

                    waterCount--;
                    if (waterCount <= 0)
                        break;
                }

                Point2 neighbor = current.Position;

                // Add a random neighbor
                Armada.Utils.ShareList<int> available = new Armada.Utils.ShareList<int>();
                for (int j = 0; j < 4; j++)
                {
                    // A direction's weight is 1 / (times it appears in lastFour + 1). With
                    // lastFour [0, 0, 2], for example, east weighs 1/3, north weighs 1/2, and west
                    // and south weigh 1.
                    available.Add(FIntConst.OneF / (lastFour.Count(l => l == j) + 1), j);
                }

                for (int j = 0; j < 4; j++)
                {
                    int dir = available.Choose(_random);
                    available.Remove(dir);
                    switch (dir)
                    {
                        case 0:
                            neighbor = GetNeighborE(current.Position);
                            break;
                        case 1:
                            neighbor = GetNeighborW(current.Position);
                            break;
                        case 2:
                            neighbor = GetNeighborN(current.Position);
                            break;
                        case 3:
                            neighbor = GetNeighborS(current.Position);
                            break;
                    }

                    if (_session.World.IsInWorld(neighbor))
                    {
                        int elevationOfNeighbor = _session.World.GetElevation(neighbor);
                        if (!_locked[neighbor.X, neighbor.Z] &&
                            elevationOfNeighbor <= elevation &&
                            _session.World.GetEntitiesAtGridPosition(neighbor).Count == 0)
                        {
                            bool found1 = m_elevations[elevationOfNeighbor].Any(o => o.Position == neighbor);
                            if (!found1 && !checkedSpots.Contains(neighbor))
                            {
                                if (elevationOfNeighbor < elevation)
                                    elevation = elevationOfNeighbor;
                                m_elevations[elevation].Insert(0, new WaterPos() { Position = neighbor, Distance = Math.Min(Math.Abs(neighbor.X - startPos.X), Math.Abs(neighbor.Z - startPos.Z)) });

                                // Only the fourth direction tried is recorded, and only when it
                                // was queued. It was inserted last at the front, so it is the
                                // direction the river takes next.
                                if (j == 3)
                                {
                                    lastFour.Enqueue(dir);
                                    while (lastFour.Count > 3)
                                        lastFour.Dequeue();
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Tries up to 100 random tiles for a forest start: a tile of the requested height if any
        /// exist, otherwise any world tile. The tile must be free of decor and not locked.
        /// </summary>
        Point2 GetForestPosition(int elevation, List<Point2>[] elevations)
        {
            Point2 pos;
            for (int p = 0; p < 100; p++)
            {
                if (elevation >= 0 && elevations[elevation].Count > 0)
                    pos = elevations[elevation][_random.Next(elevations[elevation].Count)];
                else
                    pos = new Point2(_random.Next(0, _dimensions.X), _random.Next(0, _dimensions.Z));

                if (_session.World.GetDecor(pos).Count == 0 && !_locked[pos.X, pos.Z])
                    return pos;
            }

            // After 100 misses, the default Point2 is returned and the forest grows from there.
            return new Point2();
        }

        /// <summary>
        /// Places one decor at pos if every tile of its footprint is inside the world, is plain
        /// ground (no wall, water, ramp, cliff or bridge), holds no mineral or decor, is unlocked,
        /// and has the same height as pos. On success it can also paint terrainData under the
        /// footprint. Returns false with nothing changed when decorData is null or any check fails.
        /// </summary>
        bool PlaceDecor(DecorData decorData, Point2 pos, TerrainData terrainData = null)
        {
            if (decorData != null)
            {
                int level = _session.World.GetElevation(pos);

                foreach (Point2 tile in decorData.Tiles)
                {
                    Point2 tilePos = tile + pos;

                    if (!_session.World.IsInWorld(tilePos))
                        return false;

                    TerrainData t = _session.World.GetTerrainData(tilePos.X, tilePos.Z);

                    // Terrain data must exist for each footprint tile, so unassigned tiles reject
                    // the decor.
                    if (t == null || t.Wall || t.Water || t.Ramp != null || t.Cliff != null || t.Bridge)
                        return false;

                    if (_session.World.GetMineral(tilePos) != null || _locked[tilePos.X, tilePos.Z] || _session.World.GetDecor(tilePos).Count > 0)
                        return false;

                    if (decorData.BlockMovement)
                    {
                        if (_session.World.GetDecor(tilePos).Any(e => e.BlockMovement()))
                            return false;
                    }

                    // Make sure a decor doesn't span multiple elevations
                    if (level != _session.World.GetElevation(tilePos))
                        return false;
                }

                // The footprint is painted only after every tile passed, so a rejected placement
                // leaves no terrain behind.
                if (terrainData != null)
                {
                    foreach (Point2 tile in decorData.Tiles)
                    {
                        Point2 tilePos = tile + pos;

                        if (!_session.World.IsInWorld(tilePos))
                            return false;

                        _session.World.SetTerrain(tilePos, terrainData);
                    }
                }

                Decor d = new Decor();
                // Set to -1 because this has no team, and is just decoration
                d.OnCreate(_session.World, decorData, -1, pos);
                // The scale draw gives values from 1.0 down to 0.82 in steps of 0.02. For example,
                // a draw of 9 gives 1 - 0.9 * 0.2 = 0.82.
                d.Scale = FIntConst.OneF - (FInt.CreateWithMultiple(_random.Next(10)) / 10 * FInt.Create(0.2f));
                d.Spawn();

                if (decorData.CanFlipHorizontal)
                    d.Angle = FInt.CreateWithMultiple(_random.Next(360)) / 360 * FIntConst.TwoPi;

                // If we can walk through the decor, make it a bit random
                // so it's not always in the middle of the tile
                if (!decorData.BlockMovement)
                {
                    // The offsets fall between -0.5 and 0.5 of a tile on each axis. Only decor
                    // that does not block movement is moved, so blocking decor keeps its tile
                    // centre.
                    FInt x = (FInt)_random.NextSingle() - FIntConst.OneHalf; // Moves it a bit randomly in the X toward one of the neighboring tiles
                    FInt z = (FInt)_random.NextSingle() - FIntConst.OneHalf; // Moves it a bit randomly in the Z toward one of the neighboring tiles
                    d.WorldPosition += new FPoint(x, 0, z);
                    d.UpdateDrawInfo();
                }

                // Unlike the other forest routines, this commits entity changes after every single
                // placement.
                _session.World.AddAndRemoveEntities();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Grows a forest breadth-first from startPos for up to 1000 steps, stopping after numTiles
        /// suitable tiles. Each suitable tile gets terrainData. Roughly one tile in tilesPerTree
        /// also gets a tree through PlaceDecor, and the others get a random number of grass decors.
        /// </summary>
        void GenerateDenseForest(Point2 startPos, int numTiles, List<DataReference<DecorData>> treeTypes, int tilesPerTree, List<DataReference<DecorData>> grassTypes, int minDecorPerTile, int maxDecorPerTile, bool onlyAllowOnSingleElevation, TerrainData terrainData)
        {
            Queue<Point2> m_open = new Queue<Point2>();
            m_open.Enqueue(startPos);

            HashSet<Point2> m_checkedSpots = new HashSet<Point2>();
            int level = _session.World.GetElevation(startPos);
            for (int i = 0; i < 1000; i++)
            {
                if (m_open.Count == 0)
                    return;

                Point2 current = m_open.Dequeue();
                // A tile is marked as checked when taken from the queue, so each tile is handled
                // at most once.
                m_checkedSpots.Add(current);
                // No entity at the same position
                if (_session.World.GetMineral(current) == null && !_locked[current.X, current.Z] && _session.World.GetDecor(current).Count == 0)
                {
                    TerrainData t = _session.World.GetTerrainData(current.X, current.Z);
                    if (t != null && !t.Wall && !t.Water && !t.Bridge && t.Ramp == null && t.Cliff == null)
                    {
                        if (terrainData != null)
                            _session.World.SetTerrain(current, terrainData);

                        DecorData decorData = null;

                        // With tilesPerTree 4, for example, Next(4) == 0 gives a tree on about one
                        // tile in four. A tree that fails PlaceDecor still counts the tile towards
                        // numTiles.
                        if (_random.Next(tilesPerTree) == 0)
                        {
                            decorData = treeTypes[_random.Next(treeTypes.Count)].Data;
                            PlaceDecor(decorData, current, terrainData);
                        }
                        else
                        {
                            // Add grass
                            if (grassTypes.Count > 0)
                            {
                                int grassCount = _random.Next(minDecorPerTile, maxDecorPerTile + 1);
                                for (int grass = 0; grass < grassCount; grass++)
                                {
                                    decorData = grassTypes[_random.Next(grassTypes.Count)].Data;
                                    PlaceDecor(decorData, current);
                                }
                            }
                        }

                        numTiles--;

                        if (numTiles <= 0)
                            break;
                    }
                }

                // Neighbours are queued in a rotation of E, W, N, S that starts at a random
                // direction, so the forest's shape varies between runs.
                int randStart = _random.Next(0, 4);
                Point2 neighbor = current;
                for (int j = randStart; j < randStart + 4; j++)
                {
                    switch (j % 4)
                    {
                        case 0:
                            neighbor = GetNeighborE(current);
                            break;
                        case 1:
                            neighbor = GetNeighborW(current);
                            break;
                        case 2:
                            neighbor = GetNeighborN(current);
                            break;
                        case 3:
                            neighbor = GetNeighborS(current);
                            break;
                    }

                    if (_session.World.IsInWorld(neighbor))
                    {
                        // The single-elevation test checks the current tile, not the neighbour. A
                        // tile off the starting level can still be entered, but the fill does not
                        // spread beyond it.
                        if (!onlyAllowOnSingleElevation || _session.World.GetElevation(current) == level)
                        {
                            if (!m_checkedSpots.Contains(neighbor) && !m_open.Contains(neighbor))
                            {
                                m_open.Enqueue(neighbor);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Same breadth-first growth as the dense forest, but tiles that already have a
        /// TerrainLayer are skipped, and trees are created directly instead of through PlaceDecor.
        /// A tree that blocks movement needs a clear ring one tile wider than its bounds. Grass is
        /// placed without any footprint checks.
        /// </summary>
        void GenerateMixedForest(Point2 startPos, int numTiles, List<DataReference<DecorData>> treeTypes, int tilesPerTree, List<DataReference<DecorData>> grassTypes, int minDecorPerTile, int maxDecorPerTile, bool onlyAllowOnSingleElevation, TerrainData terrainData)
        {
            Queue<Point2> m_open = new Queue<Point2>();
            m_open.Enqueue(startPos);

            HashSet<Point2> m_checkedSpots = new HashSet<Point2>();
            int level = _session.World.GetElevation(startPos);
            for (int i = 0; i < 1000; i++)
            {
                if (m_open.Count == 0)
                    return;

                Point2 current = m_open.Dequeue();
                m_checkedSpots.Add(current);
                // No entity at the same position
                if (_session.World.GetMineral(current) == null && !_locked[current.X, current.Z] && _session.World.GetDecor(current).Count == 0)
                {
                    TerrainData t = _session.World.GetTerrainData(current.X, current.Z);
                    if (t != null && !t.Wall && !t.Water && !t.Bridge && t.Ramp == null && t.Cliff == null && t.TerrainLayer == null)
                    {
                        if (terrainData != null)
                            _session.World.SetTerrain(current, terrainData);

                        if (treeTypes.Count > 0 && _random.Next(tilesPerTree) == 0)
                        {
                            DecorData decorData = treeTypes[_random.Next(treeTypes.Count)].Data;
                            if (decorData != null)
                            {
                                bool canPlace = true;
                                if (decorData.BlockMovement)
                                {
                                    // The checked rectangle is the decor's bounds plus one tile on
                                    // every side, relative to the current tile. Any out-of-world
                                    // tile, locked tile, blocking decor, wall, water, ramp or
                                    // cliff cancels the tree.
                                    Rectangle rect = decorData.GetBounds();
                                    for (int x = rect.X - 1; x <= rect.Right + 1 && canPlace; x++)
                                    {
                                        for (int z = rect.Y - 1; z <= rect.Bottom + 1 && canPlace; z++)
                                        {
                                            Point2 pos = new Point2(current.X + x, current.Z + z);
                                            if (!_session.World.IsInWorld(pos))
                                            {
                                                canPlace = false;
                                                break;
                                            }

                                            if (_locked[pos.X, pos.Z])
                                            {
                                                canPlace = false;
                                                break;
                                            }

                                            if (_session.World.GetDecor(pos).Count(d => d.BlockMovement()) > 0)
                                            {
                                                canPlace = false;
                                                break;
                                            }

                                            t = _session.World.GetTerrainData(pos.X, pos.Z);
                                            if (t == null || t.Wall || t.Water || t.Ramp != null || t.Cliff != null)
                                            {
                                                canPlace = false;
                                                break;
                                            }
                                        }
                                    }
                                }
                                if (canPlace)
                                {
                                    Decor d = new Decor();
                                    // Set to -1 because this has no team, and is just decoration
                                    d.OnCreate(_session.World, decorData, -1, current);
                                    d.Scale = FIntConst.OneF - (FInt.CreateWithMultiple(_random.Next(10)) / 10 * FInt.Create(0.2f));
                                    d.Spawn();

                                    if (decorData.CanFlipHorizontal)
                                        d.Angle = FInt.CreateWithMultiple(_random.Next(360)) / 360 * FIntConst.TwoPi;

                                    if (!decorData.BlockMovement)
                                    {
                                        FInt x = (FInt)_random.NextSingle() - FIntConst.OneHalf;
                                        FInt z = (FInt)_random.NextSingle() - FIntConst.OneHalf;
                                        d.WorldPosition += new FPoint(x, 0, z);
                                        d.UpdateDrawInfo();
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Add grass
                            if (grassTypes.Count > 0)
                            {
                                int grassCount = _random.Next(minDecorPerTile, maxDecorPerTile + 1);
                                for (int grass = 0; grass < grassCount; grass++)
                                {
                                    DecorData decorData = grassTypes[_random.Next(grassTypes.Count)].Data;
                                    if (decorData != null)
                                    {
                                        // Grass is created without terrain or occupancy checks.
                                        // Only the current tile had to pass the checks above.
                                        Decor d = new Decor();
                                        // Set to -1 because this has no team, and is just decoration
                                        d.OnCreate(_session.World, decorData, -1, current);
                                        d.Scale = FIntConst.OneF - (FInt.CreateWithMultiple(_random.Next(10)) / 10 * FInt.Create(0.2f));

                                        if (decorData.CanFlipHorizontal)
                                            d.Angle = FInt.CreateWithMultiple(_random.Next(360)) / 360 * FIntConst.TwoPi;

                                        d.Spawn();

                                        // If the grass can be walked through, make it a bit random
                                        // so it's not always in the middle of the tile
                                        if (!decorData.BlockMovement)
                                        {
                                            FInt x = (FInt)_random.NextSingle() - FIntConst.OneHalf;
                                            FInt z = (FInt)_random.NextSingle() - FIntConst.OneHalf;
                                            d.WorldPosition += new FPoint(x, 0, z);
                                            d.UpdateDrawInfo();
                                        }
                                    }
                                }
                            }
                        }

                        numTiles--;

                        if (numTiles <= 0)
                            break;
                    }
                }

                int randStart = _random.Next(0, 4);
                Point2 neighbor = current;
                for (int j = randStart; j < randStart + 4; j++)
                {
                    switch (j % 4)
                    {
                        case 0:
                            neighbor = GetNeighborE(current);
                            break;
                        case 1:
                            neighbor = GetNeighborW(current);
                            break;
                        case 2:
                            neighbor = GetNeighborN(current);
                            break;
                        case 3:
                            neighbor = GetNeighborS(current);
                            break;
                    }

                    if (_session.World.IsInWorld(neighbor))
                    {
                        if (!onlyAllowOnSingleElevation || _session.World.GetElevation(current) == level)
                        {
                            if (!m_checkedSpots.Contains(neighbor) && !m_open.Contains(neighbor))
                            {
                                m_open.Enqueue(neighbor);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Grows a winding patch of decor. Each new neighbour is inserted at a random place in the
        /// open list, so growth jumps around instead of spreading as a ring. Every suitable tile
        /// gets terrainData and between minDecorPerTile and maxDecorPerTile random decors from
        /// structureTypes, with no footprint checks.
        /// </summary>
        void GenerateMeanderingForest(Point2 startPos, int numTiles, int minDecorPerTile, int maxDecorPerTile, List<DataReference<DecorData>> structureTypes, bool onlyAllowOnSingleElevation, TerrainData terrainData)
        {
            List<Point2> open = new List<Point2>();

            open.Add(startPos);

            List<Point2> checkedSpots = new List<Point2>();
            int level = _session.World.GetElevation(startPos);
            for (int i = 0; i < 1000; i++)
            {
                if (open.Count == 0)
                    return;

                Point2 current = open[0];
                open.RemoveAt(0);
                checkedSpots.Add(current);

                // No entity at the same position
                if (_session.World.GetMineral(current) == null && !_locked[current.X, current.Z] && _session.World.GetDecor(current).Count == 0)
                {
                    TerrainData t = _session.World.GetTerrainData(current.X, current.Z);
                    if (t != null && !t.Wall && !t.Water && t.Ramp == null && t.Cliff == null && !t.Bridge && t.TerrainLayer == null)
                    {
                        if (terrainData != null)
                            _session.World.SetTerrain(current, terrainData);

                        // The count is drawn with the range size as the argument and then shifted
                        // up by minDecorPerTile.
                        int structures = _random.Next(maxDecorPerTile + 1 - minDecorPerTile) + minDecorPerTile;
                        for (int j = 0; j < structures; j++)
                        {
                            DecorData decorData = structureTypes[_random.Next(structureTypes.Count)].Data;

                            if (decorData != null)
                            {
                                Decor d = new Decor();
                                // Set to -1 because this has no team, and is just decoration
                                d.OnCreate(_session.World, decorData, -1, current);
                                d.Scale = FIntConst.OneF - (FInt.CreateWithMultiple(_random.Next(10)) / 10 * FInt.Create(0.2f));
                                if (decorData.CanFlipHorizontal)
                                    d.Angle = FInt.CreateWithMultiple(_random.Next(360)) / 360 * FIntConst.TwoPi;
                                d.Spawn();

                                // If we can walk through the decor, make it a bit random
                                // so it's not always in the middle of the tile
                                if (!decorData.BlockMovement)
                                {
                                    FInt x = (FInt)_random.NextSingle() - FIntConst.OneHalf; // Moves it a bit randomly in the X toward one of the neighboring tiles
                                    FInt z = (FInt)_random.NextSingle() - FIntConst.OneHalf; // Moves it a bit randomly in the Z toward one of the neighboring tiles
                                    d.WorldPosition += new FPoint(x, 0, z);
                                    d.UpdateDrawInfo();
                                }
                            }
                        }

                        numTiles--;

                        if (numTiles <= 0)
                            break;
                    }
                }

                int randStart = _random.Next(0, 4);
                Point2 neighbor = current;
                for (int j = randStart; j < randStart + 4; j++)
                {
                    switch (j % 4)
                    {
                        case 0:
                            neighbor = GetNeighborE(current);
                            break;
                        case 1:
                            neighbor = GetNeighborW(current);
                            break;
                        case 2:
                            neighbor = GetNeighborN(current);
                            break;
                        case 3:
                            neighbor = GetNeighborS(current);
                            break;
                    }

                    if (_session.World.IsInWorld(neighbor))
                    {
                        if (!onlyAllowOnSingleElevation || _session.World.GetElevation(current) == level)
                        {
                            if (!checkedSpots.Contains(neighbor) && !open.Contains(neighbor))
                            {
                                // The insert index is Next(open.Count). It is drawn before the
                                // insert and never equals the current count, so the neighbour is
                                // never added at the very end.
                                open.Insert(_random.Next(open.Count), neighbor);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Scatters numTrees decors at random points of a circle. Each tree gets up to 20 tries to
        /// find a suitable tile. Blocking decor needs its whole 3 by 3 neighbourhood clear.
        /// Non-blocking decor only avoids tiles that already have blocking decor, and is moved up
        /// to half a tile off centre.
        /// </summary>
        void GenerateSparseForest(Point2 center, int radius, int numTrees, List<DataReference<DecorData>> structureTypes, bool onlyAllowOnSingleElevation, TerrainData terrainData)
        {
            int tries = 20;
            // The reference height is read at the centre clamped into the world, because forest
            // centres can be random points anywhere.
            int level = _session.World.GetElevation(MathHelper.Clamp(center.X, 0, _dimensions.X - 1), MathHelper.Clamp(center.Z, 0, _dimensions.Z - 1));
            // The circle may reach outside the world. Such points are drawn but then rejected by
            // the world check below.
            List<Point2> tiles = ArmadaData.Utils.GetCirclePoints(center, radius);

            for (int i = 0; i < numTrees; i++)
            {
                for (int j = 0; j < tries; j++)
                {
                    // Make sure structures do not overlap

                    Point2 randPos = tiles[_random.Next(tiles.Count)];

                    if (!_session.World.IsInWorld(randPos))
                        continue;

                    if (_locked[randPos.X, randPos.Z])
                        continue;

                    TerrainData t = _session.World.GetTerrainData(randPos.X, randPos.Z);
                    if (t == null || t.Wall || t.Water || t.Ramp != null || t.Cliff != null || t.TerrainLayer != null)
                        continue;

                    // With onlyAllowOnSingleElevation set, a tile at another height is skipped,
                    // and that skip uses up a try.
                    if (!onlyAllowOnSingleElevation || _session.World.GetElevation(randPos) == level)
                    {
                        FPoint p = new FPoint(randPos.X + FIntConst.OneHalf, _session.World.GetElevation(randPos), randPos.Z + FIntConst.OneHalf);

                        DecorData decorData = structureTypes[_random.Next(structureTypes.Count)].Data;

                        if (decorData != null && decorData.BlockMovement)
                        {
                            bool canPlace = true;

                            for (int x = -1; x <= 1 && canPlace; x++)
                            {
                                for (int z = -1; z <= 1 && canPlace; z++)
                                {
                                    Point2 pos = new Point2(randPos.X + x, randPos.Z + z);
                                    if (!_session.World.IsInWorld(pos))
                                    {
                                        canPlace = false;
                                    }
                                    else if (_locked[pos.X, pos.Z])
                                    {
                                        canPlace = false;
                                    }
                                    else if (_session.World.GetDecor(pos).Count > 0)
                                    {
                                        canPlace = false;
                                    }
                                    else
                                    {
                                        t = _session.World.GetTerrainData(pos.X, pos.Z);
                                        if (t == null || t.Wall || t.Water || t.Ramp != null || t.Cliff != null)
                                            canPlace = false;
                                    }
                                }
                            }

                            if (!canPlace)
                                continue;
                        }
                        else
                        {
                            bool skip = false;

                            foreach(Decor d in _session.World.GetDecor(randPos))
                            {
                                if(d.GetData().BlockMovement)
                                    skip = true;
                            }

                            if(skip)
                                continue;

                            p.X += (FInt)_random.NextSingle() - FIntConst.OneHalf; // Moves it a bit randomly in the X toward one of the neighboring tiles
                            p.Z += (FInt)_random.NextSingle() - FIntConst.OneHalf; // Moves it a bit randomly in the Z toward one of the neighboring tiles
                        }

                        if (terrainData != null)
                            _session.World.SetTerrain(randPos, terrainData);

                        Decor d2 = new Decor();
                        // Set to -1 because this has no team, and is just decoration
                        d2.OnCreate(_session.World, decorData, -1, randPos);
                        d2.Scale = FIntConst.OneF - (FInt.CreateWithMultiple(_random.Next(10)) / 10 * FInt.Create(0.2f));

                        if (decorData.CanFlipHorizontal)
                            d2.Angle = FInt.CreateWithMultiple(_random.Next(360)) / 360 * FIntConst.TwoPi;
                        
                        // The world position is set explicitly: the tile centre, at the tile's
                        // height as y, plus any jitter. It is set after creation, so it replaces
                        // the grid-based position.
                        d2.WorldPosition = p;
                        d2.UpdateDrawInfo();
                        d2.Spawn();
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Turns the raw geology sums into levels 0 to maxDesiredElevation, using thresholds taken
        /// as quantiles of the play-area heights. Each level band then covers about the same share
        /// of the play area. Tiles outside the play area are mapped with the same thresholds. The
        /// play area must contain at least one tile.
        /// </summary>
        void NormalizeElevation(int maxDesiredElevation)
        {
            List<int> elevations = new List<int>();
            for (int x = _session.World.PlayArea.X; x < _session.World.PlayArea.Right; x++)
            {
                for (int z = _session.World.PlayArea.Y; z < _session.World.PlayArea.Bottom; z++)
                {
                    elevations.Add(_elevation[x, z]);
                }
            }

            elevations.Sort();

            List<int> normalLevels = new List<int>();

            int lastLevel = elevations[0];

            for (int i = 1; i <= maxDesiredElevation; i++)
            {
                // Threshold i is the height found at fraction i / (max + 1) of the sorted list.
                // With 900 tiles and max 2, for example, the thresholds are taken at indices 300
                // and 600.
                int normalLevel = elevations[i * elevations.Count / (maxDesiredElevation + 1)];
                // If a threshold equals the one before it, it is raised by one. Without this, two
                // bands would share a boundary and one level would almost vanish.
                if (normalLevel == lastLevel)
                {
                    normalLevel++;
                }
                normalLevels.Add(normalLevel);
                lastLevel = normalLevel;
            }

            // The final threshold is the highest play-area height. Every tile must still end in
            // some band, which the k == last test below also ensures.
            normalLevels.Add(elevations[elevations.Count - 1]);

            for (int i = 0; i < _dimensions.X; i++)
            {
                for (int j = 0; j < _dimensions.Z; j++)
                {
                    for (int k = 0; k < normalLevels.Count; k++)
                    {
                        // A tile takes the index of the first threshold it does not exceed. With
                        // thresholds [-1, 2, 5], for example, a raw height of 0 becomes level 1
                        // and a raw height of 7 becomes level 2.
                        if (_elevation[i, j] <= normalLevels[k] || k == normalLevels.Count - 1)
                        {
                            _elevation[i, j] = k;
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The neighbour helpers use north as z - 1, south as z + 1, east as x + 1 and west as x -
        /// 1. None of them checks world bounds.
        /// </summary>
        Point2 GetNeighborN(Point2 input)
        {
            return new Point2(input.X, input.Z - 1);
        }

        Point2 GetNeighborS(Point2 input)
        {
            return new Point2(input.X, input.Z + 1);
        }

        Point2 GetNeighborE(Point2 input)
        {
            return new Point2(input.X + 1, input.Z);
        }

        Point2 GetNeighborW(Point2 input)
        {
            return new Point2(input.X - 1, input.Z);
        }

        /// <summary>
        /// If the two tiles on opposite sides of pos are in the world and share a height that pos
        /// does not have, pos takes that height and copies the terrain of tile a. Returns true when
        /// it changed pos.
        /// </summary>
        bool SmoothTerrainNeighbor(Point2 pos, GetNeighbor neighborFuncA, GetNeighbor neighborFuncB)
        {
            Point2 a = neighborFuncA(pos);
            Point2 b = neighborFuncB(pos);

            if (_session.World.IsInWorld(a) && _session.World.IsInWorld(b))
            {
                int aElevation = _session.World.GetElevation(a.X, a.Z);
                int bElevation = _session.World.GetElevation(b.X, b.Z);

                // If the tiles in the specified directions are on the same elevation,
                // and this tile is not
                if (aElevation == bElevation && _session.World.GetElevation(pos.X, pos.Z) != aElevation)
                {
                    // Set the current tile's elevation to that elevation and copy the terrain
                    _session.World.SetElevation(pos.X, pos.Z, aElevation);
                    _session.World.SetTerrain(pos, _session.World.GetTerrainData(a.X, a.Z));
                    return true;
                }
            }


            return false;
        }

        /// <summary>
        /// Single pass over the world that fills one-tile dips and bumps. It tries the north-south
        /// pair first and the east-west pair only if nothing changed, so each tile is changed at
        /// most once per pass.
        /// </summary>
        void SmoothTerrain()
        {
            for (int i = 0; i < _dimensions.X; i++)
            {
                for (int j = 0; j < _dimensions.Z; j++)
                {
                    // This smoothes it out in the north and south direction.
                    if (!SmoothTerrainNeighbor(new Point2(i, j), GetNeighborN, GetNeighborS))
                        // If we didn't change anything above, try it in the east and west direction
                        SmoothTerrainNeighbor(new Point2(i, j), GetNeighborE, GetNeighborW);
                }
            }
        }

        // Ensure that no more than 1 step exists between two tiles
        bool EnforceOneTileElevationChanges(int minElevation, int maxElevation)
        {
            // Processes levels from low to high. Any of the eight neighbours of a tile at level e
            // that is higher than e + 1 is clamped to e + 1. The caller repeats this until no pass
            // changes anything. A 0 beside a 6, for example, becomes a staircase of 0, 1, 2 across
            // neighbouring tiles.
            bool changed = false;
            for (int e = minElevation; e <= maxElevation; e++)
            {
                for (int i = 0; i < _dimensions.X; i++)
                {
                    for (int j = 0; j < _dimensions.Z; j++)
                    {
                        if (_elevation[i, j] == e)
                        {
                            for (int n = -1; n <= 1; n++)
                            {
                                for (int m = -1; m <= 1; m++)
                                {
                                    if (n != 0 || m != 0)
                                    {
                                        Point2 newPos = new Point2(i + n, j + m);
                                        if (_session.World.IsInWorld(newPos))
                                        {
                                            // Because levels are processed upwards, a tile lowered
                                            // in this pass is handled again when its new level is
                                            // reached in the same pass.
                                            if (_elevation[newPos.X, newPos.Z] > e + 1)
                                            {
                                                _elevation[newPos.X, newPos.Z] = e + 1;
                                                changed = true;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return changed;
        }

        // Adds a tile to the list to add if conditions are matched
        bool FindRampTile(ref Point2 dimensions, ref int[,] elevation, ref List<Point2> listToAdd, Point2 pos, GetNeighbor neighborFunc)
        {
            // Adds the neighbour in one direction as a ramp candidate when three conditions hold.
            // pos must be traversable ground. The neighbour must be a wall exactly one level
            // higher in the given grid. The tile beyond the neighbour must be traversable and one
            // level higher again. For example, heights 2, 3, 4 with the 3 a wall. Returns true
            // when a candidate was added.
            if (!_session.World.CanTraverseGround(pos))
                return false;

            Point2 neighborPos = neighborFunc(pos);
            // Both tiles checked beyond pos must lie in the play area, so no ramp is ever proposed
            // on the border.
            if (IsInPlayArea(neighborPos))
            {
                int e2 = elevation[neighborPos.X, neighborPos.Z];
                if (e2 - elevation[pos.X, pos.Z] == 1 && _session.World.GetTerrainData(neighborPos.X, neighborPos.Z).Wall)
                {
                    Point2 neighborPos2 = neighborFunc(neighborPos);
                    if (IsInPlayArea(neighborPos2) && _session.World.CanTraverseGround(neighborPos2))
                    {
                        int e3 = elevation[neighborPos2.X, neighborPos2.Z];
                        if (e3 - e2 == 1)
                        {
                            listToAdd.Add(neighborPos);
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Collects candidates for every direction by scanning the play area, then makes numRamps
        /// draws. Each draw picks a random direction and takes a random candidate from that
        /// direction's list without replacement. A draw that hits an empty list adds nothing, so
        /// fewer ramps can result.
        /// </summary>
        void FindRampPositions(int numRamps, out List<Point2> rampsN, out List<Point2> rampsE, out List<Point2> rampsS, out List<Point2> rampsW)
        {
            List<Point2> potentialN = new List<Point2>();
            List<Point2> potentialE = new List<Point2>();
            List<Point2> potentialS = new List<Point2>();
            List<Point2> potentialW = new List<Point2>();

            rampsN = new List<Point2>();
            rampsE = new List<Point2>();
            rampsS = new List<Point2>();
            rampsW = new List<Point2>();

            for (int x = _session.World.PlayArea.X; x < _session.World.PlayArea.Right; x++)
            {
                for (int z = _session.World.PlayArea.Y; z < _session.World.PlayArea.Bottom; z++)
                {
                    // A tile that qualifies towards north is not checked towards south, and
                    // likewise for east and west.
                    if (!FindRampTile(ref _dimensions, ref _elevation, ref potentialN, new Point2(x, z), GetNeighborN))
                        FindRampTile(ref _dimensions, ref _elevation, ref potentialS, new Point2(x, z), GetNeighborS);
                }
            }

            for (int x = _session.World.PlayArea.X; x < _session.World.PlayArea.Right; x++)
            {
                for (int z = _session.World.PlayArea.Y; z < _session.World.PlayArea.Bottom; z++)
                {
                    if (!FindRampTile(ref _dimensions, ref _elevation, ref potentialE, new Point2(x, z), GetNeighborE))
                        FindRampTile(ref _dimensions, ref _elevation, ref potentialW, new Point2(x, z), GetNeighborW);
                }
            }

            for (int i = 0; i < numRamps; i++)
            {
                int d = _random.Next(0, 4);

                if (d == 0 && potentialN.Count > 0)
                {
                    int index = _random.Next(0, potentialN.Count);
                    rampsN.Add(potentialN[index]);
                    potentialN.RemoveAt(index);
                }
                else if (d == 1 && potentialE.Count > 0)
                {
                    int index = _random.Next(0, potentialE.Count);
                    rampsE.Add(potentialE[index]);
                    potentialE.RemoveAt(index);
                }
                else if (d == 2 && potentialS.Count > 0)
                {
                    int index = _random.Next(0, potentialS.Count);
                    rampsS.Add(potentialS[index]);
                    potentialS.RemoveAt(index);
                }
                else if (d == 3 && potentialW.Count > 0)
                {
                    int index = _random.Next(0, potentialW.Count);
                    rampsW.Add(potentialW[index]);
                    potentialW.RemoveAt(index);
                }
            }
        }

        /// <summary>
        /// Makes a short ramp along a cliff line. Even steps turn wall tiles into ramps moving away
        /// from homePos via rampNeighbor1. Odd steps do the same from homePos's rampNeighbor2 side,
        /// moving the other way. The ramp therefore widens on both sides. A position outside the
        /// play area or on water stops advancing.
        /// </summary>
        void GenerateRamp(WorldGenData data, Point2 homePos, int rampDir, GetNeighbor rampNeighbor1, GetNeighbor rampNeighbor2, GetNeighbor slopeNeighborA, GetNeighbor slopeNeighborB)
        {
            int rampLength = _random.Next(3, 4);
            Point2 slopePos1 = homePos;
            // The second position starts one tile over from homePos, so together with slopePos1
            // the first two steps cover two neighbouring tiles.
            Point2 slopePos2 = rampNeighbor2(homePos);
            for (int i = 0; i < rampLength; i++)
            {
                // Place two slopes next to each other that span the elevation of 1
                if (i % 2 == 0)
                {
                    // Only wall tiles are converted, but the position still advances over tiles
                    // that are not walls.
                    if (IsInPlayArea(slopePos1) && _water[slopePos1.X, slopePos1.Z] == 0)
                    {
                        if (_session.World.GetTerrainData(slopePos1.X, slopePos1.Z).Wall)
                        {
                            MakeRamp(data, slopePos1.X, slopePos1.Z);
                        }
                        slopePos1 = rampNeighbor1(slopePos1);
                    }
                }
                else
                {
                    if (IsInPlayArea(slopePos2) && _water[slopePos2.X, slopePos2.Z] == 0)
                    {
                        if (_session.World.GetTerrainData(slopePos2.X, slopePos2.Z).Wall)
                        {
                            MakeRamp(data, slopePos2.X, slopePos2.Z);
                        }
                        slopePos2 = rampNeighbor2(slopePos2);
                    }
                }
            }
        }

        /// <summary>
        /// Scores how evenly a map treats each team, as the weakest team rating divided by the
        /// strongest, clamped to 0 to 1. The rating combines the expansion share, the distance to
        /// the nearest windmill expansion, spawn elevation and, for even team sizes, teammate and
        /// enemy distances. It returns 0 at once if a team has no natural expansion close enough,
        /// if the natural distances differ too much, or if spawns are too close in NxN setups.
        /// </summary>
        FInt GetFairness(WorldGenData data, int maxElevation)
        {
            List<int> playerOrder, playerTeams;
            // SpawnPositions is read by player index, so every index from GetPlayerTeams needs a
            // spawn entry.
            GetPlayerTeams(_session.Description, out playerOrder, out playerTeams);

            int[] playersPerTeam = WorldGenData.TeamConfigNumSlotsByTeam[_session.Description.TeamConfig];

            Dictionary<int, FInt> teamRatings = new Dictionary<int, FInt>();

            for (int i = 0; i < playersPerTeam.Length; i++)
                teamRatings[i] = 0;

            // First, we check how close the teams are to each other - this will ensure that there
            // will definitely be fighting.

            // Find shortest distance between teams
            Dictionary<int, FInt> teamDistances = new Dictionary<int, FInt>();
            // Each team's shortest path distance to any enemy starts at FInt's maximum and is
            // lowered pair by pair.
            for (int i = 0; i < playersPerTeam.Length; i++)
                teamDistances[i] = FIntConst.MaxValue;

            for (int a = 0; a < playersPerTeam.Length - 1; a++)
            {
                for (int b = a + 1; b < playersPerTeam.Length; b++)
                {
                    for (int player1 = 0; player1 < playerTeams.Count; player1++)
                    {
                        if (playerTeams[player1] != a)
                            continue;

                        for (int player2 = 0; player2 < playerTeams.Count; player2++)
                        {
                            if (playerTeams[player2] != b)
                                continue;

                            FInt distance = FIntConst.MaxValue;

                            Point2 start = _session.World.SpawnPositions[player1];
                            Point2 end = _session.World.SpawnPositions[player2];

                            // Walk-or-swim path lengths between all cross-team spawn pairs, with a
                            // limit of 200. Each pair updates both teams' minimum.
                            _pathFinder.MeasurePath(out distance, CanWalkOrSwim, null, start, end, 200, true, false, false, (p) => p == end);

                            teamDistances[a] = FInt.Min(teamDistances[a], distance);
                            teamDistances[b] = FInt.Min(teamDistances[b], distance);
                        }
                    }
                }
            }

            // Next, we examine the quality of the expansions: each expansion is assigned to the
            // closest player and rated by its type, elevation and distance.

            FInt totalExpansionRating = 0;
            // totalExpansions sums expansion ratings per team. distanceFromBestNatural holds each
            // team's shortest rated distance to a windmill expansion, starting at
            // FairnessMaxNaturalDistance.
            Dictionary<int, FInt> totalExpansions = new Dictionary<int, FInt>();
            Dictionary<int, FInt> distanceFromBestNatural = new Dictionary<int, FInt>();

            for (int i = 0; i < playersPerTeam.Length; i++)
            {
                totalExpansions[i] = 0;
                distanceFromBestNatural[i] = data.FairnessMaxNaturalDistance;
            }

            // Expansions are base positions that are not spawns. Bases whose mineral is missing or
            // being removed are skipped below.
            List<Point2> baseExpansions = _session.World.BasePositions.Where(p => !_session.World.SpawnPositions.ContainsValue(p)).ToList();

            foreach (Point2 pos in baseExpansions)
            {
                Mineral m = _session.World.GetMineral(pos);
                if (m == null || m.IsRemoving())
                    continue;

                // Get closest player
                int closestP;
                int distance2;

                // Each expansion goes to the player with the lowest rating. That rating is the
                // path distance plus half of (50 minus the straight-line distance to that player's
                // nearest enemy spawn), with 0 as the minimum. For example, a path of 30 with the
                // nearest enemy 20 away gives 30 + 15 = 45.
                GameUtils.GetMin(out closestP, out distance2, playerOrder, p =>
                {
                    FInt distance = FIntConst.MaxValue;

                    Point2 start = _session.World.SpawnPositions[p];

                    // If the path cannot be measured, the distance is returned as it stands after
                    // the call, and no enemy adjustment is made.
                    if (!_pathFinder.MeasurePath(out distance, CanWalkOrSwim, null, start, pos, 100, true, false, false, (p2) => p2 == pos))
                        return distance.IntValue;

                    // The rating is the measured distance, adjusted by the straight-line distance
                    // to the closest enemy spawn. Minimum is 0.
                    FInt closestEnemyDistance = 200; // Max feasible distance for a path

                    for (int i = 0; i < _session.World.SpawnPositions.Count; i++)
                    {
                        if (i == p)
                            continue;

                        if (playerTeams[i] != playerTeams[p])
                            closestEnemyDistance = FInt.Min(closestEnemyDistance, (pos - _session.World.SpawnPositions[i]).Length()).IntValue;
                    }

                    DebugTools.Write("Expansion at " + pos.X + "|" + pos.Z + " has a distance of " + distance + " to Player " + p + " at " + start.X + "|" + start.Z, DebugTools.Categories.CustomLobbyEvents, DebugTools.Importance.VERBOSE);
                    DebugTools.Write("- Distance from closest enemy (flight): " + closestEnemyDistance + " ==> Distance Rating: " + FInt.Max(0, distance + (50 - closestEnemyDistance) / 2).IntValue, DebugTools.Categories.CustomLobbyEvents, DebugTools.Importance.VERBOSE);

                    return FInt.Max(0, distance + (50 - closestEnemyDistance) / 2).IntValue;
                });

                // A windmill expansion can lower its team's best-natural distance, even when the
                // distance is 200 or more.
                if (_session.World.GetMineral(pos)?.GetData() == DataSet.Active.WindmillData)
                    distanceFromBestNatural[playerTeams[closestP]] = FInt.Min(distanceFromBestNatural[playerTeams[closestP]], distance2);


                // Only expansions within a rating distance under 200 add to the expansion totals.
                if (distance2 < 200)
                {
                    FInt typeRating = (FInt)(m.GetData() == DataSet.Active.WindmillData ? 1.0 : 0.25);
                    FInt elevationRating = (FInt)(_session.World.GetElevation(pos) / 10.0);
                    // The distance term moves the total between 0 and double the base. A windmill
                    // at height 4 has base 1.4. At distance 20 the term is -1.4 * (20 - 40) / 80 =
                    // 0.35, giving 1.75. At distance 120 it reaches -1.4, giving 0.
                    FInt distanceRating = FInt.Clamp(-(typeRating + elevationRating) * (distance2 - 40) / (FInt)80.0, -(typeRating + elevationRating), (typeRating + elevationRating));
                    FInt total = typeRating + elevationRating + distanceRating;
                    totalExpansions[playerTeams[closestP]] += total;
                    totalExpansionRating += total;

                    DebugTools.Write("- Type Rating: " + typeRating, DebugTools.Categories.CustomLobbyEvents, DebugTools.Importance.VERBOSE);
                    DebugTools.Write("- Elevation Rating: " + elevationRating, DebugTools.Categories.CustomLobbyEvents, DebugTools.Importance.VERBOSE);
                    DebugTools.Write("- Distance Rating: " + distanceRating, DebugTools.Categories.CustomLobbyEvents, DebugTools.Importance.VERBOSE);
                    DebugTools.Write("--> Total Expansion Rating: " + total + " for Player " + closestP, DebugTools.Categories.CustomLobbyEvents, DebugTools.Importance.VERBOSE);
                }
            }

            FInt minNaturalDistance = 200;
            FInt maxNaturalDistance = -200;

            FInt maxClosestEnemyDistance = -200;
            FInt minClosestEnemyDistance = 200;

            FInt minNaturalDistance2 = 10;

            for (int i = 0; i < playersPerTeam.Length; i++)
            {
                // This term is the team's share of all expansion value, clamped to 0 to 1 and
                // scaled by its importance.
                FInt weight1 = data.FairnessExpansionsPerTeamImportance * FInt.Clamp(totalExpansions[i] / totalExpansionRating, FIntConst.Zero, FIntConst.OneF);
                teamRatings[i] += weight1;

                DebugTools.Write("Expansions for Team " + i + ": " + totalExpansions[i] + "; Score: " + weight1, DebugTools.Categories.CustomLobbyEvents, DebugTools.Importance.VERBOSE);

                // The natural term falls with distance squared. With a maximum of 30 and a
                // distance of 20, for example, (400 - 10) / (900 - 10) is about 0.438, so the term
                // is 0.562 times its importance.
                FInt weight3 = data.FairnessBestNaturalImportance * (FIntConst.OneF - FInt.Clamp((distanceFromBestNatural[i] * distanceFromBestNatural[i] - minNaturalDistance2) / (data.FairnessMaxNaturalDistance * data.FairnessMaxNaturalDistance - minNaturalDistance2), FIntConst.Zero, FIntConst.OneF));
                teamRatings[i] += weight3;

                DebugTools.Write("BestNatural for Team " + i + ": " + distanceFromBestNatural[i] + "; Score: " + weight3, DebugTools.Categories.CustomLobbyEvents, DebugTools.Importance.VERBOSE);

                // A zero natural term means no windmill expansion lies close enough to this team,
                // or that the importance is zero. The whole map then scores 0.
                if (weight3 == 0)
                {
                    DebugTools.WriteLine("No natural expansion for Team " + i + ".", DebugTools.Categories.None, false, DebugTools.Importance.INFO);
                    return 0;
                }

                minNaturalDistance = FInt.Min(weight3, minNaturalDistance);
                maxNaturalDistance = FInt.Max(weight3, maxNaturalDistance);

                maxClosestEnemyDistance = FInt.Max(distanceFromBestNatural[i], maxClosestEnemyDistance);
                minClosestEnemyDistance = FInt.Min(distanceFromBestNatural[i], minClosestEnemyDistance);

            }

            // Both ratios must reach FairnessBestNaturalMinEquality. One compares the smallest and
            // largest natural terms, the other the smallest and largest natural distances across
            // teams.
            FInt minEquality = minNaturalDistance / maxNaturalDistance;
            FInt minEquality2 = minClosestEnemyDistance / maxClosestEnemyDistance;

            DebugTools.Write("Natural expansion fairness comparison: " + minEquality + " | " + minEquality2 + "; threshold: " + data.FairnessBestNaturalMinEquality, DebugTools.Categories.CustomLobbyEvents, DebugTools.Importance.VERBOSE);

            if(minEquality < data.FairnessBestNaturalMinEquality || minEquality2 < data.FairnessBestNaturalMinEquality)
            {
                DebugTools.WriteLine("Best naturals too different.", DebugTools.Categories.None, false, DebugTools.Importance.INFO);
                return 0;
            }

            // Next, check the elevation of the player's HQ - we prefer it to be at a higher elevation
            for (int i = 0; i < playersPerTeam.Length; i++)
            {
                FInt elevationRating = 0;

                for (int p = 0; p < playerTeams.Count; p++)
                {
                    if (playerTeams[p] != i)
                        continue;

                    // Spawn heights are divided by maxElevation and summed per team, then averaged
                    // by the team's size below.
                    elevationRating += _session.World.GetElevation(_session.World.SpawnPositions[p]) / (FInt)maxElevation;
                }

                FInt weight = data.FairnessElevationImportance * elevationRating / playersPerTeam[i];

                // The elevation bonus is scaled by the team's rating so far, capped at 1. A team
                // with no expansion share gains little from high ground.
                teamRatings[i] += FInt.Min(1, teamRatings[i]) * weight;

                DebugTools.Write("Elevation for Team " + i + ": " + elevationRating / playersPerTeam[i] + "; Score: " + weight, DebugTools.Categories.CustomLobbyEvents, DebugTools.Importance.VERBOSE);
            }

            // If the configuration is NxN (where N > 1) the configuration gets an extra rating:
            // the distance from the two spawns in a team
            bool isNxN = playersPerTeam[0] > 1 && playersPerTeam.All(p => p == playersPerTeam[0]);

            // Only applies when every team has the same size and that size is above one, as in 2v2
            // or 3v3. These setups also score teammate spread and distance to the nearest enemy.
            if (isNxN)
            {
                Dictionary<int, FInt> longestTeammateDistance = new Dictionary<int, FInt>();

                // Find the distance between teammates
                for (int i = 0; i < playersPerTeam.Length; i++)
                {
                    longestTeammateDistance[i] = 0;
                }

                for (int i = 0; i < playersPerTeam.Length; i++)
                {
                    for (int p1 = 0; p1 < playerTeams.Count - 1; p1++)
                    {
                        if (playerTeams[p1] != i)
                            continue;

                        for (int p2 = p1 + 1; p2 < playerTeams.Count; p2++)
                        {
                            if (playerTeams[p2] != i)
                                continue;

                            FInt distance = FIntConst.MaxValue;

                            Point2 start = _session.World.SpawnPositions[p1];
                            Point2 end = _session.World.SpawnPositions[p2];

                            // Tracks the longest walk-or-swim path between any two teammates.
                            _pathFinder.MeasurePath(out distance, CanWalkOrSwim, null, start, end, 200, true, false, false, (p) => p == end);

                            longestTeammateDistance[i] = FInt.Max(longestTeammateDistance[i], distance);
                        }
                    }
                }

                FInt minDist = 10;
                // The spans are derived from the play area: the worst teammate spread is its width
                // plus height minus 12, and the ideal enemy distance is twice that span divided by
                // the number of teams.
                FInt worstTatMap = _session.World.PlayArea.Width + _session.World.PlayArea.Height - 6 - 6;
                FInt bestTatMap = (_session.World.PlayArea.Width + _session.World.PlayArea.Height - 6 - 6) * 2 / playersPerTeam.Length;

                for (int i = 0; i < playersPerTeam.Length; i++)
                {
                    // Teammates closer together score higher. A spread of 10 or less gives the
                    // full weight, and a spread at the worst span gives none.
                    FInt weight = data.FairnessTeammateProximityImportance * (FIntConst.OneF - FInt.Clamp((longestTeammateDistance[i] - minDist) / (worstTatMap - minDist), FIntConst.Zero, FIntConst.OneF));
                    teamRatings[i] += weight;

                    DebugTools.Write("FarthestTeammate for Team " + i + ": " + longestTeammateDistance[i] + "; Score: " + weight, DebugTools.Categories.CustomLobbyEvents, DebugTools.Importance.VERBOSE);

                    // Teams further from their nearest enemy score higher, capped at the ideal
                    // distance.
                    FInt weight2 = data.FairnessSpawnNearEnemyImportance * FInt.Clamp((teamDistances[i] - minDist) / (bestTatMap - minDist), FIntConst.Zero, FIntConst.OneF);
                    teamRatings[i] += weight2;

                    DebugTools.Write("ClosestOpponent for Team " + i + ": " + teamDistances[i] + "; Score: " + weight2, DebugTools.Categories.CustomLobbyEvents, DebugTools.Importance.VERBOSE);

                    // Rejects the map if an enemy is within 10 path tiles, or is closer than the
                    // team's own farthest teammate.
                    if (teamDistances[i] < minDist || teamDistances[i] < longestTeammateDistance[i])
                    {
                        DebugTools.WriteLine("Spawn too close to enemy.", DebugTools.Categories.None, false, DebugTools.Importance.INFO);
                        return 0;
                    }
                }

                for (int i = 0; i < playersPerTeam.Length; i++)
                {
                    // Divides each rating by the sum of the four importances used in NxN setups,
                    // so the ratings are on a comparable scale before they are compared.
                    teamRatings[i] /= (data.FairnessSpawnNearEnemyImportance + data.FairnessExpansionsPerTeamImportance + data.FairnessElevationImportance + data.FairnessTeammateProximityImportance);
                }
            }
            else
            {
                for (int i = 0; i < playersPerTeam.Length; i++)
                {
                    // Outside NxN setups the divisor is the sum of three importances.
                    teamRatings[i] /= (data.FairnessSpawnNearEnemyImportance + data.FairnessExpansionsPerTeamImportance + data.FairnessElevationImportance);
                }
            }

            // Finally, we check the min and max rating, and the difference between those ratings. The idea here
            // is twofold: try to ensure no team has an unfair advantage (min rating should be as close to the max
            // rating as possible), but generally make sure that all teams have a decent fairness rating

            List<FInt> ratings = teamRatings.Values.ToList();
            // The result compares only the extremes. Teams between the best and the worst do not
            // affect it.
            FInt max = GameUtils.GetMax(ratings, s => s);
            FInt min = GameUtils.GetMin(ratings, s => s);


            DebugTools.WriteLine(min + " / " + max + " = " + FInt.Clamp(min / max, FIntConst.Zero, FIntConst.OneF), DebugTools.Categories.None, false, DebugTools.Importance.INFO);

            // If every team rating is zero, the result is 0 instead of a division by zero.
            if (max == 0)
                return 0;

            return FInt.Clamp(min / max, FIntConst.Zero, FIntConst.OneF);
        }
        /// <summary>
        /// Queue entry for the lake and river floods: a tile, plus the smaller of its X and Z
        /// offsets from the flood's start.
        /// </summary>
        class WaterPos
        {
            public Point2 Position;
            public int Distance;
        }

        /// <summary>
        /// Direction step used to pass one of the GetNeighbor helpers into the smoothing and ramp
        /// routines.
        /// </summary>
        private delegate Point2 GetNeighbor(Point2 input);

        /// <summary>
        /// Side of the play area where a bad edge was found. It selects the MapEdgeDecor entry by
        /// name through the switch in BlockMapEdges.
        /// </summary>
        enum DecorOrientation
        {
            North,
            South,
            East,
            West
        }

        /// <summary>
        /// Tile outside the play area reached from inside it, together with the direction of the
        /// step that reached it.
        /// </summary>
        struct BadMapEdge
        {
            public Point2 Position;
            public DecorOrientation Orientation;
        }
    }
}
