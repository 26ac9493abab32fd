/*
 * Shared match logic for scripted sessions: starvation that kills factions left without food,
 * victory by destroyed HQs or surrender, countdown timers that drive triggers, deck edits, and
 * helpers that create actors, structures, decor, starting bases and commanders. PostLoad fills
 * short decks for non-local matches before the base load, then stores the session and restores the
 * starvation table. Update advances starvation before the base update. Creation helpers follow one
 * order: OnCreate, then World.AddAndRemoveEntities to register the entity, then Spawn.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ArmadaData;
using Armada.Behaviors;

namespace Armada.Scripts
{
    public class StandardScript : Script
    {
        /// <summary>
        /// Assigned in PostLoad.
        /// </summary>
        protected Session _session;
        /// <summary>
        /// Next timer id; post-increment gives the first timer id 0.
        /// </summary>
        public int LastTimerId = 0;
        /// <summary>
        /// Remaining time per timer id; an entry is removed when its timer completes.
        /// </summary>
        public SerializableDictionary<int, FInt> Timers = new SerializableDictionary<int, FInt>();

        public StandardScript()
        {
        }

        public override void PostLoad(Session session, World world)
        {
            FillUpIncompleteDecks(session, world);

            base.PostLoad(session, world);

            _session = session;

            // Older saves might not have starvation data
            if (Starvation == null)
            {
                // Each faction key gets a fresh entry, since Update indexes this table by faction
                // key.
                Starvation = new SerializableDictionary<int, StarvationProgress>();
                foreach (var faction in World.Factions)
                {
                    Starvation.Add(faction.Key, new StarvationProgress());
                }
            }
        }

        public override void Update(FInt dt)
        {
            // Time accumulates only while a faction has no farms and no active campfire with food;
            // any food source resets it to zero. Example: with StarvationTime 60 and dt 0.5, 120
            // starving updates in a row kill the faction, while one fed update in between restarts
            // the count. A dead faction fails the Alive check and is skipped afterwards.
            if (StarvationEnabled)
            {
                foreach (var faction in World.Factions)
                {
                    if (faction.Value.Active && faction.Value.Alive && faction.Value.StarvationEnabled)
                    {
                        // If we have no more farms nor campfires with food, we are starving
                        var starving = faction.Value.Farms.Count == 0 && faction.Value.ActiveCampfireWithFoodCount == 0;
                        Starvation[faction.Key].IsStarving = starving;
                        if (starving)
                        {
                            Starvation[faction.Key].Progress += dt;
                            if (Starvation[faction.Key].Progress >= DataSet.Active.BalanceData.StarvationTime)
                            {
                                faction.Value.Die();
                            }
                        }
                        else
                        {
                            Starvation[faction.Key].Progress = 0;
                        }
                    }
                }
            }

            base.Update(dt);
        }

        protected Script.ObjectiveState Eval_Surrender(FInt dt)
        {
            // If any faction is surrendering, the match is over
            if (World.Factions.Values.Any(a => a.FactionInputController != null && a.FactionInputController.IsSurrendering()))
                return ObjectiveState.Completed;

            return ObjectiveState.InProgress;
        }

        protected void Exec_Surrender(Script.ObjectiveState state)
        {
            // The result is built with the fixed value 2 in the winning-team argument.
            GameResult result = new GameResult(2, World.Factions);
            EndSession(result);
        }

        /// <summary>
        /// A faction with a commander but no alive, fully built gristmill or campfire dies. The
        /// match then goes on only while living factions with commanders span two or more teams;
        /// one team, or none, completes it. Example: living teams 1, 1, 2 return InProgress at the
        /// third faction, while 1, 1 return Completed.
        /// </summary>
        protected virtual ObjectiveState Eval_DestroyHQs(FInt dt)
        {
            foreach (var faction in World.Factions.Values)
            {
                if (faction.Commander != null && !World.EntityStructures.Any(a => (a.GetData() == DataSet.Active.GristmillData || a.GetData() == DataSet.Active.CampfireData) && a.Faction == faction && a.BuildProgress >= a.GetData().BuildTime && a.Alive))
                {
                    // This is the HQ or the campfire and it has been destroyed.  Kill the faction!
                    faction.Die();
                }
            }

            int teams = 0;
            int lastTeam = 0;
            foreach (Faction faction in World.Factions.Values)
            {
                if (faction.Alive && faction.Commander != null)
                {
                    if (teams == 0) lastTeam = faction.Team;
                    teams++;

                    if (faction.Team != lastTeam)
                        return Script.ObjectiveState.InProgress;
                }
            }

            return ObjectiveState.Completed;
        }

        protected virtual void Exec_DestroyHQs(Script.ObjectiveState state)
        {
            // Collect the survivors and lift the fog for all active factions
            List<Faction> winners = new List<Faction>();
            foreach (Faction faction in this.World.Factions.Values)
            {
                if (faction.Active)
                {
                    if(faction.Alive)
                    {
                        winners.Add(faction);
                    }
                    faction.Camera.IgnoreFog = true;
                }
            }

            // A failed objective (the Lose cheat) is lost by the players.
            if (state == Script.ObjectiveState.Failed)
            {
                winners.RemoveAll(f => f.PlayerControlled);
            }

            // Only the first winner's team is reported; -1 means nobody was left.
            int winningTeam = -1;
            if (winners.Count > 0)
            {
                winningTeam = winners[0].Team;
            }

            GameResult result = new GameResult(winningTeam, World.Factions);
            EndSession(result);
        }

        /// <summary>
        /// Registers a trigger that subtracts each evaluation's dt from the stored time and runs
        /// exec once it reaches zero or below. obj is assigned only after AddTrigger returns, so
        /// the closure checks it for null.
        /// </summary>
        public void AddTimer(FInt time, Script.Trigger.ExecutionFunction exec, string objectiveText = null)
        {
            int timerId = LastTimerId++;
            Timers.Add(timerId, time);
            Script.Objective obj = null;
            obj = AddTrigger((dt) =>
            {
                FInt remaining = Timers[timerId] - dt;

                if (objectiveText != null && obj != null)
                {
                    // Print the remaining time after the objective text
                    TimeSpan span = TimeSpan.FromSeconds((int)remaining);
                    obj.Title = string.Format("{0} ({1})", objectiveText, span.ToString(@"mm\:ss"));
                }

                if (remaining <= 0)
                {
                    Timers.Remove(timerId);
                    return Script.ObjectiveState.Completed;
                }
                else
                {
                    Timers[timerId] = remaining;
                    return Script.ObjectiveState.InProgress;
                }
            }, exec, objectiveText);
        }

        /// <summary>
        /// A negative playerIndex means faction 0. The card is added only while the deck is below
        /// the session's deck size and does not hold that card's data yet, so repeated calls add it
        /// once.
        /// </summary>
        protected void AddToDeck(string card, int group = 1, int playerIndex = -1)
        {
            Faction f = World.Factions[playerIndex >= 0 ? playerIndex : 0];
            StructureData data = StructureData.GetData(card);
            if (f.Deck.Count < _session.Description.DeckSize && !f.Deck.Cards.Any(s => s.Data == data))
                f.Deck.AddCard(data);
        }

        /// <summary>
        /// Removes the card from the deck and, where present, from the per-card stats by data and
        /// the items by name.
        /// </summary>
        protected void RemoveFromDeck(string card, int armyIndex = 0)
        {
            StructureData data = StructureData.GetData(card);
            _session.World.Factions[armyIndex].Deck.RemoveCard(data);
            _session.World.Factions[armyIndex].DeckStats?.Remove(data);
            _session.World.Factions[armyIndex].DeckItems?.Remove(card);
        }

        /// <summary>
        /// Only non-local matches are filled, up to the session deck size capped by the number of
        /// valid deck items. Tiers are visited in the order 1, 2, 3, 0, wrapping. Example: tiers
        /// 1:[a,b], 2:[c], 3:[], 0:[d], deck [a], target 4: a is held so b is added, then c, tier 3
        /// is skipped, then d, giving [a,b,c,d].
        /// </summary>
        private void FillUpIncompleteDecks(Session session, World world)
        {
            if (!session.IsLocalMatch)
            {
                foreach (var faction in world.Factions)
                {
                    DeckData deck = faction.Value.Deck;
                    int actualDeckSize = deck.Count;
                    int expectedDeckSize = Math.Min(session.Description.DeckSize, StructureData.GetValidDeckItems().Count);
                    // if we have cards missing in our deck, add some randoms (prefer to completely fill one tech level before getting cards out of other levels)
                    if (actualDeckSize < expectedDeckSize)
                    {
                        List<StructureData>[] validDataPerTechLevel = new List<StructureData>[4]
                        {
                            StructureData.GetValidDeckItems().Where(s => s.Tier == 1).ToList(),
                            StructureData.GetValidDeckItems().Where(s => s.Tier == 2).ToList(),
                            StructureData.GetValidDeckItems().Where(s => s.Tier == 3).ToList(),
                            StructureData.GetValidDeckItems().Where(s => s.Tier == 0).ToList()
                        };
                        int techLevel = 0;
                        int index = 0;
                        var validData = validDataPerTechLevel[0];
                        while (actualDeckSize < expectedDeckSize)
                        {
                            // After each card is added, the fill moves on to the next tier and
                            // restarts at that tier's first card. Cards the deck already holds are
                            // skipped by stepping index; empty tiers, and tiers whose cards the deck
                            // all holds, are skipped.
                            validData = validDataPerTechLevel[techLevel % validDataPerTechLevel.Length];
                            if (validData.Count == 0)
                            {
                                techLevel++;
                                continue;
                            }
                            StructureData structureData = validData[index % validData.Count];
                            if (deck.ContainsCard(structureData))
                            {
                                index++;
                                if (index >= validData.Count)
                                {
                                    techLevel++;
                                    index = 0;
                                }
                                continue;
                            }
                            deck.AddCard(structureData);
                            actualDeckSize++;
                            techLevel++;
                            index = 0;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The actor stands on the terrain: y comes from the world's elevation at x and z. It is
        /// registered but not spawned.
        /// </summary>
        protected Actor CreateActor(string name, int armyIndex, Point2 pos, string group = null)
        {
            Actor actorEntity = new Actor();
            actorEntity.OnCreate(World, ActorData.GetData(name), armyIndex, new FPoint(pos.X, World.GetElevation(pos.X, pos.Z), pos.Z), null);
            actorEntity.Group = group;

            World.AddAndRemoveEntities();

            return actorEntity;
        }

        /// <summary>
        /// Like the position overload, but the place comes from the named group's position.
        /// </summary>
        protected Actor CreateActor(string name, int armyIndex, string groupToSpawnAt, string groupToAssignTo = null)
        {
            Actor actorEntity = new Actor();
            Point2 point = GetGroupPosition(groupToSpawnAt);
            actorEntity.OnCreate(World, ActorData.GetData(name), armyIndex, new FPoint(point.X, World.GetElevation(point.X, point.Z), point.Z), null);
            actorEntity.Group = groupToAssignTo;

            World.AddAndRemoveEntities();
            
            return actorEntity;
        }

        protected Actor CreateAndSpawnActor(string name, int playerIndex, Point2 pos, string group = null)
        {
            Actor actorEntity = CreateActor(name, playerIndex, pos, group);

            World.AddAndRemoveEntities();

            actorEntity.Spawn();

            return actorEntity;
        }

        protected Structure SpawnStructure(string name, Point2 pos, int armyIndex, bool spawn = true, bool spawnComplete = true, string group = null, bool sellable = false)
        {
            Structure s = new Structure();
            s.OnCreate(this.World, StructureData.GetData(name), armyIndex, pos, spawnComplete);
            s.Group = group;
            s.Sellable = sellable;

            World.AddAndRemoveEntities();

            s.Spawn();

            return s;
        }

        protected Decor SpawnDecor(string name, Point2 pos, int armyIndex, bool spawn = true, string group = null)
        {
            Decor d = new Decor();
            d.OnCreate(this.World, DecorData.GetData(name), armyIndex, pos);
            d.Group = group;

            World.AddAndRemoveEntities();

            d.Spawn();

            return d;
        }

        /// <summary>
        /// Places a gristmill on the hq mineral and numFarms farms, each with a pig, on the eight
        /// grid spots around it. Returns null with nothing placed when hq is null, and null after
        /// the gristmill is already placed when there are not exactly eight neighbours.
        /// </summary>
        public Structure SpawnHQAndFarms(int playerIndex, Mineral hq, int numFarms, bool spawn = true, BalanceData.SpawnFarmLayouts spawnFarmLayout = BalanceData.SpawnFarmLayouts.L)
        {
            if (hq == null)
            {
                return null;
            }

            Structure gristmill = new Structure();
            gristmill.OnCreate(World, DataSet.Active.GristmillData, playerIndex, hq.GridPosition);
            gristmill.ExecuteEvent(EventType.OnBuildComplete, null);
            World.AddAndRemoveEntities();
            // With spawn, the gristmill is raised to its data's MaxLevel, healed to the resulting
            // max health and given 20 XP.
            if (spawn)
            {
                gristmill.Spawn();
                // instantly level the gristmill
                while (gristmill.Level < gristmill.GetData().MaxLevel)
                {
                    gristmill.LevelUp();
                }
                gristmill.Health = gristmill.GetMaxHealth();
                gristmill.XP = 20;
            }
            // The eight points are reordered to 0,1,2,4,7,6,5,3 and then indexed modulo 8, so
            // stepping wraps round that sequence.
            List<Point2> points = World.GetNeighboringFarms(hq).ToList();
            if(points.Count != 8)
            {
                return null;
            }
            // Force the farms into a specific order, so the first few are always the same location
            List<Point2> neighborLocations = new List<Point2>
            {
                points[0],
                points[1],
                points[2],
                points[4],
                points[7],
                points[6],
                points[5],
                points[3]
            };
            
            //Set up where to start in list of farms for diferent types of farm layouts
            int neighborIndex = spawnFarmLayout == BalanceData.SpawnFarmLayouts.X ? 0 : 1;
            int startingIndex = neighborIndex;
            // X starts at slot 0 and other layouts at slot 1; L and Random start at a random slot
            // instead.
            if (spawnFarmLayout == BalanceData.SpawnFarmLayouts.L || spawnFarmLayout == BalanceData.SpawnFarmLayouts.Random)
            {
                neighborIndex = World.Random.Next(neighborLocations.Count);
            }

            for (int i = 0; i < numFarms; ++i)
            {
                Structure farm = new Structure();
                farm.OnCreate(World, DataSet.Active.FarmData, playerIndex, neighborLocations[neighborIndex % neighborLocations.Count]);

                //Determine next farm
                if (spawnFarmLayout == BalanceData.SpawnFarmLayouts.Random)
                {
                    neighborLocations.RemoveAt(neighborIndex);
                    neighborIndex = World.Random.Next(neighborLocations.Count);
                }
                else if (i == 3 || spawnFarmLayout == BalanceData.SpawnFarmLayouts.L)
                {
                    neighborIndex += 1;
                }
                else if (i == 0 || i == 2)
                {
                    neighborIndex += 4;
                }
                else
                {
                    neighborIndex += 2;
                }

                // Each pig is created for its farm, registered with it and recorded in the farm's
                // Production list; the pig is spawned even when spawn is false.
                Actor pig = new Actor();
                pig.OnCreate(World, DataSet.Active.PigData, playerIndex, farm.WorldPosition, farm);

                World.AddAndRemoveEntities();

                farm.GetBehavior<Production>().Produced.Add(new EntityReference<GameplayEntity>(pig));
                pig.Spawn();

                if (spawn)
                    farm.Spawn();
            }

            return gristmill;
        }

        /// <summary>
        /// An existing commander actor of the player is registered on the faction without spawning.
        /// Otherwise one is placed beside the player's first Refinery or BurrowTarget structure,
        /// offset (3,0,3) from a gristmill and (2,0,2) from anything else, or else at the first
        /// entity of group "spawn", or at a default FPoint.
        /// </summary>
        public Actor SpawnCommander(int playerIndex, bool spawn = true)
        {
            Actor cmdr = World.EntityActors.FirstOrDefault(x => x.PlayerIndex == playerIndex && x.GetData().IsCommander);
            if (cmdr != null)
            {
                World.Factions[playerIndex].SetCommander(cmdr);
            }
            else
            {
                Structure hq = World.EntityStructures.FirstOrDefault(a => a.PlayerIndex == playerIndex && (a.GetData().Refinery || a.GetData().BurrowTarget));
                if (hq != null)
                {
                    // Populate Commander around the HQ
                    if (hq.GetData() == DataSet.Active.GristmillData)
                    {
                        cmdr = SpawnCommanderAtHQ(hq, new FPoint(3, 0, 3), spawn);
                    }
                    else
                    {
                        cmdr = SpawnCommanderAtHQ(hq, new FPoint(2, 0, 2), spawn);
                    }
                }
                else
                {
                    GameplayEntity spawnPoint = GetGroup("spawn").FirstOrDefault();
                    cmdr = SpawnCommanderAtPosition(playerIndex, spawnPoint != null ? spawnPoint.WorldPosition : new FPoint(), spawn);
                }
            }
            return cmdr;
        }

        protected Actor SpawnCommanderAtHQ(Structure hq, FPoint offset, bool spawn = true)
        {
            return SpawnCommanderAtPosition(hq.PlayerIndex, hq.WorldPosition + offset, spawn);
        }
        /// <summary>
        /// The commander starts with posture 3 active, a burrow home timer of 1 and cause
        /// INITIAL_SPAWN. Setting the army's attack position, registering and SetCommander happen
        /// only when the faction has an army.
        /// </summary>
        protected Actor SpawnCommanderAtPosition(int playerIndex, FPoint position, bool spawn = true)
        {
            Faction faction = World.Factions[playerIndex];
            Actor cmdr = new Actor();
            cmdr.OnCreate(World, ActorData.GetData(faction.Data.Commander), playerIndex, position, null);

            if (spawn)
                cmdr.Spawn();

            cmdr.Postures[3].SetState(PostureState.Active, 0);
            cmdr.BurrowHomeTimer = 1;
            cmdr.BurrowCause = BurrowType.INITIAL_SPAWN;

            // Point the army at the commander
            if (cmdr.World.Factions[playerIndex].Army != null)
            {
                cmdr.World.Factions[playerIndex].Army.AttackPosition = cmdr.WorldPosition;

                World.AddAndRemoveEntities();

                faction.SetCommander(cmdr);
            }

            return cmdr;
        }
    }
}
