/*
 * Runs a story mission in which faction 0, the player's side, starts from the leftmost camps and
 * must clear out factions 1, 2 and 3, which hold the rest of the map. StartOnce lays out the map
 * once and fills three rally-point lists with warrens, camps, farms, prisons and market stalls.
 * OnUnitDeath prunes those lists. The day and night cycle callbacks and Update read them to move
 * each faction's units between points, turn units on the player at night and restock meat at
 * stalls. The _commoners and _capitalists dictionaries remember each unit's current rally cell, so
 * a unit gets a new one only after it arrives. The objectives check which structures and actors
 * are still standing.
 */
using Microsoft.Xna.Framework;
using System;
using System.Collections.Generic;
using System.Linq;
using ArmadaData;
using Armada.Behaviors;

namespace Armada.Scripts
{
    public class Archimedes_m04 : MissionScript
    {
        #region Members
        FInt _migrateTimer = 0;
        List<Point2> _oases = new List<Point2>();
        Dictionary<GameplayEntity, Buildable> _targets = new Dictionary<GameplayEntity, Buildable>();
        List<Buildable> _friendlies = new List<Buildable>();
        List<Merchant> _merchants = new List<Merchant>();
        /// <summary>
        /// Delay between meat restocks at each market stall, counted down by Update's dt. StartOnce
        /// multiplies it by difficulty, so 60 becomes 90 at difficulty 1.5.
        /// </summary>
        int _meatRefreshTime = 60;
        /// <summary>
        /// Warrens handed to faction 0 at the start. Eval_Secondary exempts them from the heroic
        /// check, and once none of them is alive UpdateNight turns every hostile actor on the
        /// commander.
        /// </summary>
        List<Structure> _spawnWarrens = new List<Structure>();
        /// <summary>
        /// Buildables that this faction's units may be sent to. They are filled in StartOnce and
        /// pruned in OnUnitDeath, and the day and night pickers check Count before drawing from
        /// them.
        /// </summary>
        List<Buildable> _rallyPositionsCommoners;
        List<Buildable> _rallyPositionsMilitary;
        List<Buildable> _rallyPositionsCapitalists;
        /// <summary>
        /// Current rally grid cell per commoner or fox unit, used to tell whether the unit has
        /// arrived before it is given a new one.
        /// </summary>
        Dictionary<GameplayEntity, Point2> _commoners;
        /// <summary>
        /// Same bookkeeping as _commoners, for capitalist and owl units.
        /// </summary>
        Dictionary<GameplayEntity, Point2> _capitalists;
        /// <summary>
        /// One shared rally point for the whole military group. OnUnitDeath moves it to a killer's
        /// position, and UpdateDay moves it to a new military rally point once the group has
        /// gathered.
        /// </summary>
        FPoint _militaryRally;
        /// <summary>
        /// Player indices of the three hostile factions; index 0 is the player's side everywhere in
        /// this script.
        /// </summary>
        int _factionCapitalists = 1;
        int _factionCommoners = 2;
        int _factionMilitary = 3;
        /// <summary>
        /// Squared distance, so 5 cells or world units, within which a unit counts as having
        /// reached its rally point.
        /// </summary>
        int _patrolDistSquared = 25;
        #endregion


        #region Constructors

        /// <summary>
        /// Registers the objectives and rules, then builds a two-phase cycle whose day and night
        /// handlers drive all unit movement.
        /// </summary>
        public Archimedes_m04()
        {
            //...... Objectives.
            AddPrimaryObjective(Localization.Get(ArmadaData.LocString.Mission_Objective_AM_m04), null, Eval_SlaughterEnemy, Exec_SlaughterEnemy, false);
            AddSecondaryObjective(Localization.Get(ArmadaData.LocString.Mission_Objective_AM_m04_heroic), null, Eval_Secondary, Exec_Secondary, false);

            AddHiddenObjective(Eval_DestroyPlayerHQs, Exec_DestroyHQs, true);

            //...... Rules.

            Rules.Add(new Script.Rule(Localization.Get(ArmadaData.LocString.Mission_Rule_WaterHeals)));
            Rules.Add(new Script.Rule(Localization.Get(ArmadaData.LocString.Mission_Rule_MeatPickups)));

            // The rule's text is computed on demand from the cycle's timer, and the same rule
            // object is handed to the cycle below as RuleToUpdate.
            Rule rule = new Script.Rule(Localization.Get(ArmadaData.LocString.Mission_Rule_AM_m02), () => { return GetTimerString(DayNight.Timer); });
            Rules.Add(rule);

            //...... Day/Night.

            DayNight = new DayNightCycle
            {
                RuleToUpdate = rule,
                Cycles = new List<DayNightCycle.Cycle>()
                {
                    new DayNightCycle.Cycle
                    {
                        // Phase lengths grow as story difficulty falls below 1 and sit at their
                        // base from 1 upward. At 0, day lasts 90 + 100 = 190 and night 30 + 25 =
                        // 55; at 1 or more they are 90 and 30.
                        Time = 90 + (FInt.Max(0, 1.0f - OptionsData.Active.Other.StoryModeDifficulty ) * 100).IntValue,
                        Weather = new DataReference<WeatherData>( WeatherData.GetData("summerheat") ),
                        OnStart = OnDay,
                        Update = UpdateDay
                    },
                    new DayNightCycle.Cycle
                    {
                        Time = 30 + (FInt.Max(0, 1.0f - OptionsData.Active.Other.StoryModeDifficulty ) * 25).IntValue,
                        Weather = new DataReference<WeatherData>( WeatherData.GetData("snow_night_snowy") ),
                        OnStart = OnNight,
                        Update = UpdateNight
                    }
                }
            };
        }
        #endregion

        public override void OnSessionEnded(object sender, GameResult result)
        {
            // A story-mode win is recorded only when the local side won, and before the base class
            // handles the end.
            if (result.GetLocalWinState() == GameResult.WinState.WIN)
            {
                StoryModeWin();
            }
            base.OnSessionEnded(sender, result);
        }

        public override void PostLoad(Session session, World world)
        {
            base.PostLoad(session, world);
        }

        /// <summary>
        /// Builds the map once when the session starts. The order matters: base positions are
        /// sorted and the two rightmost are used up before the per-base loop, and the rally lists
        /// are filled before the spawn groups are moved onto them.
        /// </summary>
        public override void StartOnce(SessionDescription description)
        {
            base.StartOnce(description);

            // Example: at difficulty 1.5, 60 * 1.5 gives a restock delay of 90.
            _meatRefreshTime = (_meatRefreshTime * difficulty).IntValue;

            // Only the three hostile factions get unlimited food; faction 0 does not.
            World.Factions[1].InfiniteFood = true;
            World.Factions[2].InfiniteFood = true;
            World.Factions[3].InfiniteFood = true;

            // Water healing is turned on for the mission and for all four factions.
            WaterHeals = true;
            World.Factions[0].WaterHeals = true;
            World.Factions[1].WaterHeals = true;
            World.Factions[2].WaterHeals = true;
            World.Factions[3].WaterHeals = true;

            //...... Place Friendlies + Capitalists.

            List<Tuple<ActorData, int>> _pows = new List<Tuple<ActorData, int>>()
            {
                new Tuple<ActorData, int>( ActorData.GetData("badger"), 1 ),
                new Tuple<ActorData, int>( ActorData.GetData("mole"), 3 ),
                new Tuple<ActorData, int>( ActorData.GetData("mole"), 3 ),
                new Tuple<ActorData, int>( ActorData.GetData("badger"), 1 ),            
                new Tuple<ActorData, int>( ActorData.GetData("badger"), 1 )      
            };

            // _pows holds five prisoner sets, and each prison camp draws one without replacement.
            // Harder settings swap the last two entries for other prisoners. For example, above
            // 1.5 index 4 becomes three pigeons and index 3 becomes two snakes.
            if (difficulty > 1.1f)
            {
                _pows[4] = new Tuple<ActorData, int>(ActorData.GetData("pigeon"), 3);
            }
            if (difficulty > 1.5f)
            {
                _pows[3] = new Tuple<ActorData, int>(ActorData.GetData("snake"), 2);
            }

            // A separate pool of five defence structures; each prison camp draws one,
            // independently of its prisoner draw.
            List<BuildableData> _prisonStructures = new List<BuildableData>()
            {
                StructureData.GetData("structure_artillery"),
                StructureData.GetData("structure_balloon"),
                StructureData.GetData("structure_balloon"),
                StructureData.GetData("structure_machinegun"),      
                StructureData.GetData("structure_machinegun")      
            };

            List<Point2> basePositions = World.BasePositions.ToList();
            // Ascending X orders bases left to right. Indices 0 to 2 then get the player's starter
            // warrens, and the last two get the hostile warren clusters.
            basePositions.Sort( delegate( Point2 a, Point2 b )
            {
                return a.X - b.X;
            });

            _rallyPositionsCommoners = new List<Buildable>();        
            _rallyPositionsMilitary = new List<Buildable>();        
            _rallyPositionsCapitalists = new List<Buildable>();        
            List<int> baseKinds = new List<int>();
            
            //...... Create some Warrens.
            if (difficulty < 1.6f)
            {
                // Starter warrens for faction 0 with no group, fewer as difficulty rises. Below
                // 1.2 all eight are made. At 1.5 there are six: one pigeon, three lizards, the
                // skunk and the snake. From 1.8 only the three lizards and the skunk remain.
                _spawnWarrens.Add(CreateWarren("warren_pigeon", basePositions[0] + new Point2(0, 0), 0, true, null, true));       
            }
            if (difficulty < 1.4f)
            {
                _spawnWarrens.Add(CreateWarren("warren_pigeon", basePositions[0] + new Point2(0, 2), 0, true, null, true));       
            }
            if (difficulty < 1.2f)
            {
                _spawnWarrens.Add(CreateWarren("warren_lizard", basePositions[1] + new Point2(0, 0), 0, true, null, true));       
            }
            _spawnWarrens.Add(CreateWarren("warren_lizard", basePositions[1] + new Point2(0, 2), 0, true, null, true));       
            _spawnWarrens.Add(CreateWarren("warren_lizard", basePositions[1] + new Point2(2, 0), 0, true, null, true));       
            _spawnWarrens.Add(CreateWarren("warren_lizard", basePositions[1] + new Point2(0, 4), 0, true, null, true));       
            _spawnWarrens.Add(CreateWarren("warren_skunk", basePositions[2] + new Point2(0, 0), 0, true, null, true));
            if (difficulty < 1.8f)
            {
                _spawnWarrens.Add(CreateWarren("warren_snake", basePositions[2] + new Point2(0, 2), 0, true, null, true));
            }

              //...... Scattered balloons on easy difficulty.
            if (difficulty < 1)
            {
                // On easy settings faction 0 also gets balloons scattered through its territory,
                // with a budget of 240 / difficulty; for example, 0.5 gives 480.
                SpawnDefensiveStructuresInTerritory(0, (240 / difficulty).IntValue, new List<StructureData> { StructureData.GetData("structure_balloon") }, false, true);
            }
           
            //...... Build cliff access.
            for (int j = World.PlayArea.Y + 1; j < World.PlayArea.Bottom - 1; j++)
            {
                // Walks the column two cells in from the play area's left edge, skipping its first
                // and last rows. It deletes movement-blocking decor and turns every cliff tile
                // into a grass ramp, so the column becomes a passable route.
                Point2 waterPos = new Point2(World.PlayArea.X + 2, j);

                foreach (Decor entity in World.GetDecor(waterPos))
                {
                     if (entity.BlockMovement())
                     {
                         entity.Remove();
                     }
                }

                TerrainData terrain = World.GetTerrainData(waterPos.X, waterPos.Z);
                if (terrain != null && terrain.Cliff != null)
                {
                    World.SetTerrain(waterPos, TerrainData.GetData("grass_ramp"));
                }
            }

            //...... Farmland.
            List<Point2> loc = new List<Point2>()
            {
                new Point2(-2, -2),
                new Point2(0, -2),
                new Point2(2, -2),
                new Point2(2, 0),
                new Point2(2, 2),
                new Point2(0, 2),  
                new Point2(-2, 2), 
                new Point2(-2, 0), 
            };

            _capitalists = new Dictionary<GameplayEntity, Point2>();
            _commoners = new Dictionary<GameplayEntity, Point2>();

            // Eighteen candidate cells: a 3 by 3 grid spaced 2 apart on each of the two rightmost
            // bases. Every hostile warren below takes one at random. Above difficulty 0.8 the
            // count is 4 + 3 + 2 + 2 + 4 + 3 = 18, which uses all of them.
            List<Point2> structurePositions = new List<Point2>()
            {
                basePositions[basePositions.Count-1] + new Point2(0,0),
                basePositions[basePositions.Count-1] + new Point2(0,2),
                basePositions[basePositions.Count-1] + new Point2(0,4),
                basePositions[basePositions.Count-1] + new Point2(2,0),
                basePositions[basePositions.Count-1] + new Point2(2,2),
                basePositions[basePositions.Count-1] + new Point2(2,4),
                basePositions[basePositions.Count-1] + new Point2(4,0),
                basePositions[basePositions.Count-1] + new Point2(4,2),
                basePositions[basePositions.Count-1] + new Point2(4,4),
                basePositions[basePositions.Count-2] + new Point2(0,0),
                basePositions[basePositions.Count-2] + new Point2(0,2),
                basePositions[basePositions.Count-2] + new Point2(0,4),
                basePositions[basePositions.Count-2] + new Point2(2,0),
                basePositions[basePositions.Count-2] + new Point2(2,2),
                basePositions[basePositions.Count-2] + new Point2(2,4),
                basePositions[basePositions.Count-2] + new Point2(4,0),
                basePositions[basePositions.Count-2] + new Point2(4,2),
                basePositions[basePositions.Count-2] + new Point2(4,4),
            };

            // The two warren bases are dropped here so the per-base loop does not build on them
            // too.
            basePositions.RemoveAt(basePositions.Count - 1);
            basePositions.RemoveAt(basePositions.Count - 1);

            // Hostile warrens unlock in tiers by difficulty. The fourth argument decides whether a
            // warren is spawned and produces its units right away.
            if(difficulty > 0.2f)
            {
                CreateWarren("warren_squirrel", GameUtils.SelectRandomAndRemove(World.Random, structurePositions), _factionCapitalists, true);
                CreateWarren("warren_lizard", GameUtils.SelectRandomAndRemove(World.Random, structurePositions), _factionCommoners, true);
                CreateWarren("warren_ferret", GameUtils.SelectRandomAndRemove(World.Random, structurePositions), _factionCapitalists, false);                
                CreateWarren("warren_squirrel", GameUtils.SelectRandomAndRemove(World.Random, structurePositions), _factionCapitalists, false);
            }

            if(difficulty > 0.4f)
            {               
                CreateWarren("warren_chameleon", GameUtils.SelectRandomAndRemove(World.Random, structurePositions), _factionCommoners, false);
                CreateWarren("warren_squirrel", GameUtils.SelectRandomAndRemove(World.Random, structurePositions), _factionCapitalists, false);
                CreateWarren("warren_squirrel", GameUtils.SelectRandomAndRemove(World.Random, structurePositions), _factionCapitalists, false);
            }

            if (difficulty > 0.6f)
            {
                CreateWarren("warren_squirrel", GameUtils.SelectRandomAndRemove(World.Random, structurePositions), _factionCapitalists, true);
                CreateWarren("warren_squirrel", GameUtils.SelectRandomAndRemove(World.Random, structurePositions), _factionCapitalists, true);
            }

            if (difficulty > 0.8f)
            {
                CreateWarren("warren_squirrel", GameUtils.SelectRandomAndRemove(World.Random, structurePositions), _factionCapitalists, true);
                CreateWarren("warren_squirrel", GameUtils.SelectRandomAndRemove(World.Random, structurePositions), _factionCapitalists, true);
           }
           // These four hostile warrens are made at every difficulty.
           CreateWarren("warren_lizard", GameUtils.SelectRandomAndRemove(World.Random, structurePositions), _factionCommoners, false);
           CreateWarren("warren_falcon", GameUtils.SelectRandomAndRemove(World.Random, structurePositions), _factionMilitary, true);
           CreateWarren("warren_ferret", GameUtils.SelectRandomAndRemove(World.Random, structurePositions), _factionCapitalists, true);            
           CreateWarren("warren_lizard", GameUtils.SelectRandomAndRemove(World.Random, structurePositions), _factionCommoners, true);

            // The fox, wolf and owl warrens also become rally points for their own faction. The
            // fox and owl warrens get their own group names; the day and night updates steer
            // "fox-spawns" and "owl-spawns" separately.
            if(difficulty > 0.2f)
            {
                _rallyPositionsCommoners.Add(CreateWarren("warren_fox", GameUtils.SelectRandomAndRemove(World.Random, structurePositions), _factionCommoners, false, "fox"));
            }
            if (difficulty > 0.4f)
            {
                _rallyPositionsMilitary.Add(CreateWarren("warren_wolf", GameUtils.SelectRandomAndRemove(World.Random, structurePositions), _factionMilitary, false));
            }
            if (difficulty > 0.6f)
            {
                _rallyPositionsCapitalists.Add(CreateWarren("warren_owl", GameUtils.SelectRandomAndRemove(World.Random, structurePositions), _factionCapitalists, false, "owl"));
            }
            // The four leftmost remaining bases become faction 0 camps. The player's spawn point
            // and commander go to the first one, at offset (2, 2).
            for (int i = 0; i < basePositions.Count; ++i)
            {
                if (i < 4)
                {
                    // Camp.
                    Mineral campsite = new Mineral();
                    // Every entity here is placed in the same order: OnCreate,
                    // AddAndRemoveEntities, then Spawn. Structures also fire OnBuildComplete
                    // before that, and territory is recomputed after it, before CampfireComplete
                    // runs.
                    campsite.OnCreate(World, DataSet.Active.CampsiteData, basePositions[i]);
                    World.AddAndRemoveEntities();
                    campsite.Spawn();

                    Structure campfire = new Structure();
                    campfire.OnCreate(World, DataSet.Active.CampfireData, 0, basePositions[i], true);
                    campfire.ExecuteEvent(EventType.OnBuildComplete, null);
                    World.AddAndRemoveEntities();
                    campfire.Spawn();
                    World.UpdateTerritory();

                    CampfireComplete(campfire, false);

                    if (i == 0)
                    {
                        World.SpawnPositions[0] = basePositions[i] + new Point2(2,2);
                        SpawnCommanderAtPosition(0, World.GetWorldPosition(World.SpawnPositions[0]), true);
                    }
               
                }
                else
                {
                    // Later bases draw their kind from a bag of four that is refilled when empty.
                    // Each run of four bases therefore gets one recruit camp, one farm, one prison
                    // and one market, in random order.
                    if (baseKinds.Count == 0)
                    {
                        baseKinds = new List<int>() { 0, 1, 2, 3 };
                    }
                    int baseKind = GameUtils.SelectRandomAndRemove(World.Random, baseKinds);

                    if (baseKind == 0)
                    {
                        //...... Recuits.
                        
                        Mineral campsite = new Mineral();
                        campsite.OnCreate(World, DataSet.Active.CampsiteData, basePositions[i]);
                        World.AddAndRemoveEntities();
                        campsite.Spawn();

                        Structure campfire = new Structure();
                        campfire.OnCreate(World, DataSet.Active.CampfireData, _factionCommoners, basePositions[i], true);
                        campfire.ExecuteEvent(EventType.OnBuildComplete, null);
                        World.AddAndRemoveEntities();
                        campfire.Spawn();
                        World.UpdateTerritory();

                        CampfireComplete(campfire, false);

                        _rallyPositionsCommoners.Add(campfire);
                        _rallyPositionsMilitary.Add(campfire);

                        // Twelve cells surrounding the square from (0, 0) to (1, 1) relative to
                        // the campfire. Each of the three recruits takes a different cell.
                        List<Point2> poses = new List<Point2>
                        {
                            new Point2(-1, -1),
                            new Point2(0, -1),
                            new Point2(1, -1),
                            new Point2(2, -1),
                            new Point2(2, 0),
                            new Point2(2, 1),
                            new Point2(2, 2),
                            new Point2(1, 2),
                            new Point2(0, 2),
                            new Point2(-1, 2),
                            new Point2(-1, 1),
                            new Point2(-1, 0),
                        };
                        
                        for (int j = 0; j < 3; ++j)
                        {
                            // Recruits are created with player index -1 and then made recruitable,
                            // so they belong to none of the four factions.
                            Actor recruit = CreateAndSpawnActor("lizard", -1, campfire.GridPosition + GameUtils.SelectRandomAndRemove(World.Random, poses));
                            recruit.MakeRecruitable();
                        }
                    }
                    else if (baseKind == 1)
                    {
                        //...... Farmland.
                        Mineral windmill = new Mineral();
                        windmill.OnCreate(World, DataSet.Active.WindmillData, basePositions[i]);
                        World.AddAndRemoveEntities();
                        windmill.Spawn();

                        Structure farm = new Structure();
                        farm.OnCreate(World, DataSet.Active.GristmillData, _factionCapitalists, basePositions[i], true);
                        farm.ExecuteEvent(EventType.OnBuildComplete, null);
                        World.AddAndRemoveEntities();
                        farm.Spawn();
                        World.UpdateTerritory();

                        foreach (Point2 offset in loc)
                        {
                            Mineral farmland = new Mineral();
                            // loc supplies eight plots, each two cells from the gristmill along a
                            // row, column or diagonal. Each plot gets farmland with a capitalist
                            // crop on top.
                            farmland.OnCreate(World, DataSet.Active.FarmlandData, farm.GridPosition + offset);
                            World.AddAndRemoveEntities();
                            farmland.Spawn();

                            Structure crop = new Structure();
                            crop.OnCreate(World, DataSet.Active.FarmData, _factionCapitalists, farm.GridPosition + offset, true);
                            crop.ExecuteEvent(EventType.OnBuildComplete, null);
                            World.AddAndRemoveEntities();
                            crop.Spawn();
                        }

                        _rallyPositionsCapitalists.Add(farm);
                        _rallyPositionsMilitary.Add(farm);

                    }
                    else if (baseKind == 2)
                    {
                        //...... Prisoners.
                        Tuple<ActorData, int> pow = GameUtils.SelectRandomAndRemove(World.Random, _pows);
                        // The prisoner set and the defence structure are each removed from their
                        // pools, so no two camps share an entry.
                        Buildable prison = CreatePrisonCamp(basePositions[i], pow.Item1, pow.Item2 , GameUtils.SelectRandomAndRemove(World.Random, _prisonStructures), _factionMilitary);
                        _rallyPositionsMilitary.Add(prison);
                    }
                    else
                    {
                        Point2 meatPos;
                        Actor stall;
                        // The stall sits at the base minus (2, 2). Each merchant's first restock
                        // timer starts at a random value drawn with _meatRefreshTime as its limit,
                        // so the stalls are staggered.
                        CreateMarketStall(_factionCapitalists, "boar", null, basePositions[i] - new Point2(2, 2), out meatPos, out stall);
                        _merchants.Add(new Merchant()
                        {
                            Me = stall,
                            MeatPos = meatPos,
                            Timer = World.Random.Next(_meatRefreshTime)
                        });

                        _rallyPositionsCapitalists.Add(stall);
                        _rallyPositionsMilitary.Add(stall);

                    }
                }
            }

            // Units already in each spawn group are moved onto a random rally point of their own
            // faction and told to rally where they stand.
            foreach (GameplayEntity g in GetGroup("commoners-spawns"))
            {
                g.WorldPosition = _rallyPositionsCommoners[(World.Random.Next(_rallyPositionsCommoners.Count))].WorldPosition;
                (g as Actor).RallyPosition = g.WorldPosition;
            }
            foreach (GameplayEntity g in GetGroup("capitalists-spawns"))
            {
                g.WorldPosition = _rallyPositionsCapitalists[(World.Random.Next(_rallyPositionsCapitalists.Count))].WorldPosition;
                (g as Actor).RallyPosition = g.WorldPosition;
            }
            foreach (GameplayEntity g in GetGroup("military-spawns"))
            {
                g.WorldPosition = _rallyPositionsMilitary[(World.Random.Next(_rallyPositionsMilitary.Count))].WorldPosition;
                (g as Actor).RallyPosition = g.WorldPosition;
                // _militaryRally ends up at the position of the last military unit placed.
                _militaryRally = g.WorldPosition;
            }
        }

        /// <summary>
        /// Places a warren with its origin at pos minus (2, 2). A null groupName is filled in from
        /// the faction index; for any other index, such as 0, it stays null. When spawn is true,
        /// Produce runs until CanProduce returns false, so the warren starts with as many units as
        /// it can make.
        /// </summary>
        private Structure CreateWarren(string structureType, Point2 pos, int playerIndex, bool spawn = true, string groupName = null, bool sellable = false)
        {
            if (groupName == null)
            {
                if(playerIndex == _factionCapitalists)
                {
                    groupName = "capitalists";
                }
                else if (playerIndex == _factionCommoners)
                {
                    groupName = "commoners";
                }
                else if (playerIndex == _factionMilitary)
                {
                    groupName = "military";
                }
            }
            Structure warren = SpawnStructure(structureType, pos - new Point2(2, 2), playerIndex, true, spawn, groupName, sellable);
            if (spawn)
            {
                Production production = warren.GetBehavior<Production>();
                while (production.CanProduce())
                {
                    production.Produce();
                }
            }
            return warren;
        }

        protected override void OnUnitDeath(object source, Buildable unit)
        {
            base.OnUnitDeath(source, unit);           
            // A dead buildable can no longer be a rally point for any faction.
            _rallyPositionsCapitalists.Remove(unit);
            _rallyPositionsCommoners.Remove(unit);
            _rallyPositionsMilitary.Remove(unit);
            // Only losses of factions 1 and 2 trigger the military response; losses of the player
            // or the military itself do not.
            if(unit.PlayerIndex != 0 && unit.PlayerIndex != 3)
            {
                //...... Player is attacking us (the aggressors) so change the positions to be defenders.
                if (source != null)
                {
                    // The killer is resolved to a Buildable: an Actor directly, or the Origin of a
                    // Bullet or TileEffect. Any other source leaves it null, and nothing happens.
                    Buildable playerInTeyYtory = null;
                    if (source is Actor)
                    {
                        playerInTeyYtory = source as Actor;
                    }
                    else if (source is Bullet)
                    {
                        playerInTeyYtory = (source as Bullet).Origin.Get<Buildable>(World);
                    }
                    else if (source is TileEffect)
                    {
                        playerInTeyYtory = (source as TileEffect).Origin.Get<Buildable>(World);
                    }

                    if (playerInTeyYtory != null)
                    {
                        // The military reacts when a structure was lost, or when the victim or the
                        // killer stands in team 1's territory. Unit losses outside that territory
                        // are ignored.
                        if(unit is Structure || World.Teams[1].Territory.IsInTerritory(unit.GridPosition) || World.Teams[1].Territory.IsInTerritory(playerInTeyYtory.GridPosition))
                        {
                            // Every military unit is sent to the killer's position at the moment
                            // of the kill and flagged as changed.
                            _militaryRally = playerInTeyYtory.WorldPosition;
                            foreach (GameplayEntity g in GetGroup("military-spawns"))
                            {
                                (g as Actor).RallyPosition = _militaryRally;
                                (g as Actor).RallyPositionChanged = true;
                            }
                        }
                        
                    }
                }
            }
        }

        /// <summary>
        /// At dawn each commoner gets a new random commoner rally point, unless it is still more
        /// than 5 cells from its current one. Example: a unit at offset (3, 4) from its rally has
        /// squared distance 25, which is not over the limit, so it is reassigned. At (4, 4) the
        /// distance is 32, so it keeps walking.
        /// </summary>
        private void OnDay()
        {
            if (_rallyPositionsCommoners.Count > 0)
            {
                foreach (GameplayEntity g in GetGroup("commoners-spawns"))
                {
                    Point2 rally;
                    if(_commoners.TryGetValue(g, out rally))
                    {
                        if( (g.GridPosition - rally).LengthSquared() > _patrolDistSquared)
                        {
                            continue;
                        }
                    }
                    rally = _rallyPositionsCommoners[(World.Random.Next(_rallyPositionsCommoners.Count))].GridPosition;
                    _commoners[g] = rally;
                    (g as Actor).RallyPosition = World.GetWorldPosition(rally);
                    (g as Actor).RallyPositionChanged = true;
                }
            }
        }

        /// <summary>
        /// Builds a wave for one faction from every card in its deck and places defensive
        /// structures anywhere in the "spawners" group, passing food through as the amount. The
        /// spawn sound plays only after five seconds of match time and only when something was
        /// placed.
        /// </summary>
        private void SpawnWave(int playerIndex, int food)
        {
            Faction faction = World.Factions[playerIndex];
            List<StructureData> datas = new List<StructureData>();
            foreach (DeckData.Card card in faction.Deck.Cards)
            {
                datas.Add(card.Data);
            }

            List<Structure> structures = SpawnDefensiveStructuresAnywhere(playerIndex, food, datas, false, false, "spawners");

            if (_session.MatchTime > 5 && structures.Count > 0)
            {
                Singleton<AudioManager>.Use.PlayCue("event:/sfx/story/general/enemy_spawn");
            }
        }

        /// <summary>
        /// At nightfall every commoner is sent to a random structure owned by faction 0. _commoners
        /// is overwritten, so OnDay treats the unit as travelling until it is within 5 cells of
        /// that target. With no structures at all, nothing happens, not even the sound; with only
        /// hostile structures the sound plays but nobody moves.
        /// </summary>
        private void OnNight()
        {
            if (World.EntityStructures.Count == 0)
            {
                return;
            }

            Singleton<AudioManager>.Use.PlayCue("event:/sfx/story/general/enemy_spawn");
            List<Structure> valids = World.EntityStructures.Where(s => s.PlayerIndex == 0).ToList();

            if (valids.Count > 0)
            {
                foreach (GameplayEntity g in GetGroup("commoners-spawns"))
                {
                    Point2 rally = valids[World.Random.Next(valids.Count)].GridPosition;
                    _commoners[g] = rally;

                    (g as Actor).RallyPosition = World.GetWorldPosition(rally);
                    (g as Actor).RallyPositionChanged = true;
                }
            }
        }
        /// <summary>
        /// Each day tick shows a countdown to the end of the day phase, whose third argument is 10
        /// before the end. Capitalist and fox units patrol between rally points under the same
        /// within-5-cells rule as OnDay, and the military is herded as one group.
        /// </summary>
        private void UpdateDay(FInt dt, World world)
        { 
            //...... Update overlay.

            ShowObjectiveHUDTimer(Localization.Get(ArmadaData.LocString.Mission_AM_m02_Storm), _session.MatchTime,
                _session.MatchTime + DayNight.Timer - 10,
                _session.MatchTime + DayNight.Timer,
                false
            );
            if (_rallyPositionsCapitalists.Count > 0)
            {
                foreach (GameplayEntity g in GetGroup("capitalists-spawns"))
                {
                    Point2 rally;
                    if(_capitalists.TryGetValue(g, out rally))
                    {
                        if( (g.GridPosition - rally).LengthSquared() > _patrolDistSquared)
                        {
                            continue;
                        }
                    }
                    rally = _rallyPositionsCapitalists[(World.Random.Next(_rallyPositionsCapitalists.Count))].GridPosition;
                    _capitalists[g] = rally;
                    (g as Actor).RallyPosition = World.GetWorldPosition(rally);
                    (g as Actor).RallyPositionChanged = true;
                }
            }
            
            if (_rallyPositionsCommoners.Count > 0)
            {
                foreach (GameplayEntity g in GetGroup("fox-spawns"))
                {
                    Point2 rally;
                    if (_commoners.TryGetValue(g, out rally))
                    {
                        if ((g.GridPosition - rally).LengthSquared() > _patrolDistSquared)
                        {
                            continue;
                        }
                    }
                    rally = _rallyPositionsCommoners[(World.Random.Next(_rallyPositionsCommoners.Count))].GridPosition;
                    _commoners[g] = rally;
                    (g as Actor).RallyPosition = World.GetWorldPosition(rally);
                    (g as Actor).RallyPositionChanged = true;
                }
            }
           
            // Military units are re-sent to the shared rally every tick. A new rally is picked
            // only when none of them is more than 5 world units away in XZ, which is also the case
            // when the group is empty. The group therefore moves on together.
            bool newMilitary = false;
            foreach (GameplayEntity g in GetGroup("military-spawns"))
            {
                (g as Actor).RallyPosition = _militaryRally;
                (g as Actor).RallyPositionChanged = true;
                if ((g.WorldPosition - _militaryRally).LengthSquaredXZ() > _patrolDistSquared)
                {
                    newMilitary = true;
                }
            }
            if (newMilitary == false && _rallyPositionsMilitary.Count > 0)
            {
                _militaryRally = _rallyPositionsMilitary[(World.Random.Next(_rallyPositionsMilitary.Count))].WorldPosition;
            }
        }
        /// <summary>
        /// Each night tick clears the countdown and lets owl units patrol capitalist rally points.
        /// Once every starter warren of the player is dead, it also turns hostile actors on the
        /// commander.
        /// </summary>
        private void UpdateNight(FInt dt, World world)
        {
            //...... Remove timer.
            ShowObjectiveHUDTimer(null, _session.MatchTime, 0, 0);
            if (_rallyPositionsCapitalists.Count > 0)
            {
                foreach (GameplayEntity g in GetGroup("owl-spawns"))
                {
                    Point2 rally;
                    if (_capitalists.TryGetValue(g, out rally))
                    {
                        if ((g.GridPosition - rally).LengthSquared() > _patrolDistSquared)
                        {
                            continue;
                        }
                    }
                    rally = _rallyPositionsCapitalists[(World.Random.Next(_rallyPositionsCapitalists.Count))].GridPosition;
                    _capitalists[g] = rally;
                    (g as Actor).RallyPosition = World.GetWorldPosition(rally);
                    (g as Actor).RallyPositionChanged = true;
                }
            }
            //...... Rout commoners.
            if(!_spawnWarrens.Any(s => s.Alive))
            {
                // Every actor with player index above 0 is re-aimed at the commander's current
                // cell on every tick, so they keep chasing it. Each one is also written into
                // _commoners, whatever its faction.
                foreach(Actor actor in World.EntityActors.Where( p => p.PlayerIndex > 0))
                {
                    Point2 rally = _playerArmy.Commander.GridPosition;
                    _commoners[actor] = rally;

                    actor.RallyPosition = World.GetWorldPosition(rally);
                    actor.RallyPositionChanged = true;
                }
            }

            

        }


        /// <summary>
        /// Each tick, after the base update, restocks meat for living merchants and refreshes the
        /// heroic objective's title.
        /// </summary>
        public override void Update(FInt dt)
        {
            base.Update(dt);

            //...... Merchant shenanigans.

            foreach (Merchant merchant in _merchants)
            {
                if (!merchant.Me.Alive)
                {
                    continue;
                }

                // A stall's timer runs only while it has no living meat. When the timer expires,
                // new meat appears only if the cell holds no structure. Otherwise the timer keeps
                // falling below zero and the check repeats next tick.
                if (merchant.Meat == null || !merchant.Meat.Alive)
                {
                    merchant.Timer -= dt;
                    if (merchant.Timer <= 0 && World.GetStructure(merchant.MeatPos) == null)
                    {
                        merchant.Timer = _meatRefreshTime;

                        merchant.Meat = new Structure();
                        // The pickup belongs to faction 0 and is marked as an objective, and two
                        // particle systems are attached to it.
                        merchant.Meat.OnCreate(World, StructureData.GetData("food_pickup"), 0, merchant.MeatPos, true);
                        merchant.Meat.Spawn();
                        merchant.Meat.IsObjective = true;

                        World.Particles.CreateSystem("unitspawnemitter", Vector3.Zero, 0, 0, null, Vector3.Zero, merchant.Meat);
                        World.Particles.CreateSystem("meatcollectionemitter", Vector3.Zero, 0, 0, null, Vector3.Zero, merchant.Meat);
                    }
                }
            }
            ObjectivesSecondary[0].UpdateTitle();
        }

        protected Script.ObjectiveState Eval_SlaughterEnemy(FInt dt)
        {
            // Completed only when no structure or actor with player index above 0 remains;
            // recruits at index -1 do not count.
            if( World.EntityStructures.Any(s => s.PlayerIndex > 0) || World.EntityActors.Any(a => a.PlayerIndex > 0))
            {
                return Script.ObjectiveState.InProgress;
            }
            return Script.ObjectiveState.Completed;
        }
        private void Exec_SlaughterEnemy(Script.ObjectiveState state)
        {
            // The winner is the player's team on completion and team 1 otherwise.
            GameResult result = new GameResult(state == Script.ObjectiveState.Completed ? _playerArmy.Team : 1, World.Factions);
            EndSession(result);
        }

        private Script.ObjectiveState Eval_Secondary(FInt dt)
        {
            // Fails as soon as faction 0 owns a structure whose data has a production behaviour,
            // unless it is a campfire, farm, gristmill, mole warren or one of the starter warrens.
            // Completes once the session has results with team 0 as the winner.
            if (World.EntityStructures.Any(s => s.PlayerIndex == 0 && s.GetData() != DataSet.Active.CampfireData &&
            s.GetData() != DataSet.Active.FarmData && s.GetData() != DataSet.Active.GristmillData 
            &&  s.GetData() != StructureData.GetData("warren_mole")   && s.GetData().GetBehavior<BehaviorDataProduction>() != null &&
            !_spawnWarrens.Contains(s)))
            {
                return Script.ObjectiveState.Failed;
            }
            else if (_session.Results != null && _session.Results.WinningTeam == 0)
            {
                return Script.ObjectiveState.Completed;
            }
            return Script.ObjectiveState.InProgress;
        }
        protected void Exec_Secondary(Script.ObjectiveState objectiveState)
        {
            // Plays the heroic completed or failed cue; only completion grants the heroic reward.
            Singleton<AudioManager>.Use.PlayCue(objectiveState == Script.ObjectiveState.Completed ? "event:/sfx/story/general/heroic_complete" : "event:/sfx/story/general/heroic_failed");
            if (objectiveState == Script.ObjectiveState.Completed)
            {
                CompleteHeroic(AchievementsManager.AchievementType.Archimedes_m04);
            }
        }
    }
    
}
