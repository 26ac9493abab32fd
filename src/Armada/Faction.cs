/*
 * Holds one side's state in a match: identity, team, food, deck cooldowns, commander, AI brain and
 * per-tick statistics. A faction is built or read by XmlSerializer, then PostLoad binds it to a
 * Session; SetPlayer or SetNeutral assigns identity and team, and Init sets starting food and deck
 * entries. Update runs each tick. The static UpdateStats rebuilds every team's visible-target
 * lists and every faction's counters from the world's structures and actors, and GetFocusTarget
 * later reads those lists. Die kills the faction's entities, raises a lost event and can end other
 * factions in turn.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using Microsoft.Xna.Framework;
using ArmadaData;
using ArmadaData.Entities;

namespace Armada
{
    public class Faction
    {
        /// <summary>
        /// Stays Nil until SetPlayer copies the player's identity.
        /// </summary>
        public PlayerId Identity = PlayerId.Nil;
        /// <summary>
        /// When false, Init marks every cell of the map explored and visible for this faction's
        /// team.
        /// </summary>
        public bool UseVisibility = true;
        public bool PlayerControlled = false;
        /// <summary>
        /// Indexes world.Teams; the value -2 marks the neutral faction, as IsNeutral and SetNeutral
        /// show.
        /// </summary>
        public int Team = 0;
        public bool Active = false;
        /// <summary>
        /// Serialized under the element name "Camera" and resolved against the session world by the
        /// Camera property.
        /// </summary>
        [XmlElement("Camera")]
        public EntityReference<Camera> CameraRef = new EntityReference<Camera>(null);
        /// <summary>
        /// When set, GetBuildCost returns 0 and CanAfford returns true whatever Food holds.
        /// </summary>
        public bool InfiniteFood = false;
        [XmlIgnore]
        public int FarmBonus = 0;
        /// <summary>
        /// Changed by AddFood, reset by Init, and compared against build cost in CanAfford.
        /// </summary>
        public FInt Food = 0;
        [XmlIgnore]
        public FInt FarmRate = 1;
        public Brain Brain = null;
        public Army Army = null;
        [XmlIgnore]
        public Color Color = Color.White;
        public DataReference<FlagData> Flag = null;
        
        /// <summary>
        /// Serialized as "Data"; the Data property reads it and wraps any assigned value in a new
        /// reference.
        /// </summary>
        [XmlElement("Data")]
        public DataReference<FactionData> _data = new DataReference<FactionData>();

        public DataReference<PersonalityData> Personality = new DataReference<PersonalityData>();
        public DeckData Deck = new DeckData();
        /// <summary>
        /// Keyed by card name and holding each card's cooldown. Init and AddCard add entries, and
        /// Update counts them down.
        /// </summary>
        public SerializableDictionary<string, DeckItem> DeckItems = new SerializableDictionary<string, DeckItem>();
        [XmlIgnore]
        public bool IsLocal = true;
        [XmlIgnore]
        public bool StarvationEnabled = true;
        [XmlIgnore]
        public bool CanBuildGristmills = true;
        [XmlIgnore]
        public bool CanBuildFarms = true;
        [XmlIgnore]
        public bool CanBuild = true;

        /// <summary>
        /// Set only in PostLoad. Camera, SetPlayer, Init, Update, Die, GetBuildCost and
        /// GetFocusTarget all use it, so PostLoad must run first.
        /// </summary>
        Session _session;

        [XmlIgnore]
        public FactionInput FactionInputController = null;

        [XmlIgnore]
        public Actor Commander = null;

        public bool IsNeutral
        {
            get { return Team == -2; }
        }

        [XmlIgnore]
        public Camera Camera
        {
            // The reference is resolved again on each access, and it needs _session to be set.
            get { return CameraRef.Get(_session.World); }
        }
        
        [XmlIgnore]
        public FactionData Data
        {
            get { return _data.Data; }
            set { _data = new DataReference<FactionData>(value); }
        }

        [XmlIgnore]
        public bool Alive = false;

        [XmlIgnore]
        public Structure StructureToBeSold { get; set; }
        [XmlIgnore]
        public List<ComplexInput> UnappliedInputs = new List<ComplexInput>();

        [XmlIgnore]
        public bool WaterHeals = false;
        [XmlIgnore]
        public bool OutsideTerritoryGroundDamage = false;

        /// <summary>
        /// Recomputed by UpdateStats as the build cost of every live structure, queued ones
        /// included, plus the production cost of the facility of each non-pig actor.
        /// </summary>
        [XmlIgnore]
        public FInt TotalFriendlyFactionValue { get; private set; }
        /// <summary>
        /// This counter and the lists and values below are cleared and refilled on every
        /// UpdateStats pass. They only mean something after that call.
        /// </summary>
        [XmlIgnore]
        public int ActiveCampfireWithFoodCount = 0;
        /// <summary>
        /// Counts completed active farms plus completed active campfires.
        /// </summary>
        [XmlIgnore]
        public int BuiltFarmCount = 0;
        [XmlIgnore]
        public List<Structure> Farms = new List<Structure>();
        [XmlIgnore]
        public List<Structure> Gristmills = new List<Structure>();
        [XmlIgnore]
        public List<Structure> Campfires = new List<Structure>();
        [XmlIgnore]
        public List<Structure> SpawnPoints = new List<Structure>();
        /// <summary>
        /// Only computed for local player-controlled factions; for any other faction it stays false
        /// after each reset.
        /// </summary>
        [XmlIgnore]
        public bool HasAvailableFarms = false;
        /// <summary>
        /// Lists every live structure and actor without IgnoreRally. The capacity of 200 avoids
        /// growth during the per-tick refill.
        /// </summary>
        [XmlIgnore]
        public List<Buildable> RallyableUnits = new List<Buildable>(200);
        [XmlIgnore]
        public GameplayEntity ClosestInteractive = null;
        /// <summary>
        /// Starts each pass at 1 and is raised to the highest Tier among the production facilities
        /// of non-pig actors.
        /// </summary>
        [XmlIgnore]
        public int HighestTier = 1;
        [XmlIgnore]
        public int EconValue = 0;
        [XmlIgnore]
        public int ArmyValue = 0;
        [XmlIgnore]
        public int NetWorth = 0;
        /// <summary>
        /// Kept only for local player-controlled factions; it limits the search radius for
        /// PotentialTargetVizOnly.
        /// </summary>
        [XmlIgnore]
        public int LongestAggroRange = 0;
        [XmlIgnore]
        public GameplayEntity PotentialTargetVizOnly = null;
        [XmlIgnore]
        public GameplayEntity FocusTarget = null;
        [XmlIgnore]
        public DialogComponent TalkTarget = null;
        /// <summary>
        /// Keyed by each deck card's StructureData. UpdateStats adds missing entries and zeroes
        /// existing ones each pass instead of rebuilding the dictionary.
        /// </summary>
        [XmlIgnore]
        public Dictionary<StructureData, DeckStat> DeckStats = new Dictionary<StructureData, DeckStat>();

        public enum StarvationInstruction
        {
            NotStarving,
            BuildGristmill,
            BuildFarm,
            ProtectFarm
        }
        
        public Faction()
        {
            Color = Color.White;
        }
        /// <summary>
        /// Must precede any call that touches the session. The input controller is created only
        /// when a gameManager is given, and Color is refreshed from faction data when that data is
        /// present.
        /// </summary>
        public void PostLoad(GameWrapper gameManager, Session session, int playerIndex)
        {
            _session = session;
            if (gameManager != null)
                FactionInputController = new FactionInput(gameManager.InputMgr, _session, playerIndex);

            if(Data != null)
                Color = Data.Color.Get();

            if (Brain != null)
            {
                Brain.PostLoad(_session.World);
            }
        }

        /// <summary>
        /// Copies a lobby player's settings onto this faction and marks it Active. Army must
        /// already be assigned, since SetTeam is called on it without a check, and _session must be
        /// set, because the new Brain is post-loaded against its world.
        /// </summary>
        public void SetPlayer(Player player)
        {
            Identity = player.Identity;
            PlayerControlled = !player.IsBot;
            IsLocal = player.Local;
            Active = true;
            Deck = player.Deck;
            Flag = new DataReference<FlagData>(FlagData.GetFlagData(player.Flag));
            Personality = player.Personality;
            // Replaces the faction data with the entry for player.FactionId; Color is then derived
            // from it.
            Data = DataSet.Active.Factions[player.FactionId];
            Color = Data.Color.Get();
            Team = player.Team;
            Army.SetTeam(Team);
            
            // Example: a bot with difficulty 4 gets FarmBonus 2, and with difficulty 2 gets 0.
            // Human players keep their existing bonus.
            if (player.IsBot && player.Personality.Data != null)
                FarmBonus = player.Personality.Data.Difficulty - 2;

            // Personality now holds player.Personality, so a new Brain replaces any earlier one
            // only when that personality has data.
            if (Personality != null && Personality.Data != null)
            {
                Brain = new Brain();
                Brain.OnCreate(player.ArmyIndex, Personality.Data);
                Brain.PostLoad(_session.World);
            }
        }

        /// <summary>
        /// Turns this faction into the neutral side with Team -2. Unlike SetPlayer, it tolerates a
        /// missing Army.
        /// </summary>
        public void SetNeutral()
        {
            PlayerControlled = false;
            Active = true;
            Data = DataSet.Active.NeutralFaction;
            Color = Data.Color.Get();
            Team = -2;
            Army?.SetTeam(Team);
        }

        /// <summary>
        /// Starts the faction for play by marking it Alive, which Die checks, and setting Food.
        /// Deck cards are also registered for cooldown tracking.
        /// </summary>
        public void Init(int startingFood)
        {
            Alive = true;
            Food = startingFood;

            if (!UseVisibility)
            {
                // Loops over every cell, with i from 0 to Dimensions.X-1 and j from 0 to
                // Dimensions.Z-1, so the whole team sees the whole map.
                Team team = _session.World.Teams[Team];
                for (int i = 0; i < _session.World.Dimensions.X; ++i)
                {
                    for (int j = 0; j < _session.World.Dimensions.Z; ++j)
                    {
                        team.Visibility.SetExplored(i, j);
                        team.Visibility.SetVisible(new Point2(i, j));
                    }
                }
            }

            // Null cards are skipped, and entries are keyed by card.Name, the same key Update uses
            // to look up the weapon data.
            foreach (var card in Deck.Cards)
            {
                if (card != null && DeckItems != null)
                {
                    DeckItems.Add(card.Name, new DeckItem());
                }
            }
        }

        /// <summary>
        /// The actor becomes commander only if it is spawned, alive and not being removed, and the
        /// camera then targets and follows it. Brain.Start runs even when the actor is rejected.
        /// </summary>
        public void SetCommander(Actor actor)
        {
            if (actor.Spawned && !actor.IsRemoving() && actor.Alive)
            {
                Commander = actor;

                if (Camera != null)
                {
                    Camera.SetTarget(Commander);
                    Camera.SetBehaviorFollow(Commander);
                }
            }

            if (Brain != null)
            {
                Brain.Start();
            }
        }

        public Color GetColor()
        {
            return Color;
        }

        /// <summary>
        /// Reads Data directly, so faction data must be assigned first.
        /// </summary>
        public float GetHueShift()
        {
            return Data.HueShift;
        }

        /// <summary>
        /// Per-card state: BuildingDisabled is written as an XML attribute, and Cooldown is the
        /// remaining time that Update counts down.
        /// </summary>
        public class DeckItem
        {
            [XmlAttribute]
            public bool BuildingDisabled;
            public FInt Cooldown;
        }
        
        /// <summary>
        /// Runs once per tick. It counts down card cooldowns, updates the army and polls the input
        /// controller.
        /// </summary>
        public void Update(FInt dt)
        {
            if (DeckItems != null)
            {
                foreach (var item in DeckItems)
                {
                    if (item.Value.Cooldown > 0)
                    {
                        // Example: a cooldown of 0.5 with dt 1 becomes -0.5; the next check clamps
                        // it to 0, plays the ready cue and raises WeaponReadyEvent once.
                        item.Value.Cooldown -= dt;

                        if (item.Value.Cooldown < 0)
                        {
                            item.Value.Cooldown = 0;
                            Singleton<AudioManager>.Use.PlayCue("event:/sfx/story/03_quartermaster/sugar_ready", 1f, 0f, 1f);
                            // The weapon data is looked up from the dictionary key, the card name.
                            _session.World.Events.WeaponReadyEvent.FireEvent(this, new WorldEvents.EventArgsWeaponReady()
                            {
                                Faction = this,
                                Weapon = StructureData.GetData(item.Key)
                            });
                        }
                    }
                }
            }

            if(Army != null)
                Army.Update(dt);

            FactionInputController.Update();
        }

        /// <summary>
        /// Eliminates this faction. Repeated calls and calls on the neutral faction return at once.
        /// </summary>
        public void Die()
        {
            if (!Alive || IsNeutral)
                return;

            // Alive is cleared before the cascade below, so any nested Die call that reaches this
            // faction again returns early instead of recursing.
            Alive = false;
            // The query is materialized with ToList so the filter runs once before any entity
            // dies. Cameras are excluded, so the faction's camera survives.
            var gameEntities = _session.World.Entities.OfType<GameplayEntity>().Where((gameEnt) => gameEnt.Faction == this && gameEnt.Alive && gameEnt.Spawned && !gameEnt.IsRemoving() && !(gameEnt is Camera)).ToList();
            foreach(GameplayEntity gameEntity in gameEntities)
            {
                gameEntity.Die(null, WeaponData.DamageType.EXPLOSION);
            }

            _session.World.Events.FactionLostEvent.FireEvent(null, new WorldEvents.EventArgsFactionLost()
            {
                Faction = this
            });

            // The end-game cascade applies only when a player-controlled faction dies and the
            // world script asks the game to end on player death.
            if (PlayerControlled && _session.World.Script.EndGameWhenPlayerDies)
            {
                // Both queries are lazy LINQ, so every later Count or foreach re-reads Alive, and
                // deaths caused inside the cascade show up in later checks.
                var playerFactions = _session.World.Factions.Where(kvp => kvp.Value.PlayerControlled && kvp.Value.Alive);
                var factionsOnTeam = _session.World.Factions.Where(kvp => kvp.Value.Team == Team && kvp.Value.Alive);
                if (factionsOnTeam.Count() > 0)
                {
                    int playerFactionsOnTeam = 0;
                    foreach(var playerFaction in playerFactions)
                    {
                        if (playerFaction.Value.Team == Team)
                        {
                            ++playerFactionsOnTeam;
                        }
                    }
                    // If living teammates remain but none is player-controlled, they are killed.
                    // Example: human A and bot B share team 1, A dies, so the count is 0 and
                    // B.Die() runs. B is not player-controlled, so its own call skips this
                    // cascade.
                    if (playerFactionsOnTeam == 0)
                    {
                        foreach (var faction in factionsOnTeam)
                        {
                            if (faction.Value != this)
                            {
                                faction.Value.Die();
                            }
                        }
                    }
                }

                // When no living player-controlled faction is left, the game is settled among the
                // other teams still alive.
                if (playerFactions.Count() == 0)
                {
                    var myTeam = Team;
                    // Collects the distinct Team values of living factions on other teams. With
                    // one team left nothing happens here.
                    var factionTeams = _session.World.Factions.Where( kvp => kvp.Value.Team != Team && kvp.Value.Alive ).Select( f => f.Value.Team ).Distinct();
                    var remainingTeamCount = factionTeams.Count();
                    // Example: teams 2 and 3 remain, so the first in enumeration order, say 2, is
                    // kept and every faction not on it has Die called. Factions already dead, this
                    // one included, return at once.
                    if (remainingTeamCount > 1)
                    {
                        var leaderTeam = factionTeams.First();
                        foreach (var faction in _session.World.Factions.Values)
                        {
                            if (faction.Team != leaderTeam)
                                faction.Die();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Food can go down as well as up. The floating text appears only for a nonzero change with
        /// a source entity, shown as "+5" for 5 and "-5" for -5.
        /// </summary>
        public void AddFood(int food, GameplayEntity source)
        {
            Food += food;

            if (food != 0 && source != null)
            {
                var text = (food < 0 ? food.ToString() : "+" + food);

                _session.World.Events.HUDTextEvents.FireEvent(this, new WorldEvents.EventArgsHUDText()
                {
                    PlayerIndex = 0,
                    Entity = source,
                    Text = text,
                    Color = GUIManager.GameTextColor,
                    Size = 0,
                    AllowRedundant = true,
                    UponRedundantRefreshTimer = false,
                    Time = 1.0f,
                    FollowEntity = false
                });
            }
        }

        /// <summary>
        /// Returns the food cost of placing a structure at pos. Connective structures cost half
        /// when any of the four orthogonal neighbours, checked left, right, below and above, holds
        /// a completed structure of the same team.
        /// </summary>
        public FInt GetBuildCost(StructureData structureData, Point2 pos)
        {
            if (InfiniteFood)
                return 0;

            if (structureData.Connective)
            {
                var neighborPos = pos + new Point2(-1, 0);
                Structure neighbor = null;
                // IsInPlayArea is checked before each GetStructure, so edge cells never look
                // outside the play area. The first matching neighbour returns at once; for
                // example, a BuildCost of 10 gives 5.
                if (_session.World.IsInPlayArea(neighborPos))
                {
                    neighbor = _session.World.GetStructure(neighborPos);
                    if (neighbor != null && neighbor.BuildComplete && neighbor?.TeamIndex == Team)
                        return structureData.BuildCost / 2;
                }

                neighborPos = pos + new Point2(1, 0);
                if (_session.World.IsInPlayArea(neighborPos))
                {
                    neighbor = _session.World.GetStructure(neighborPos);
                    if (neighbor != null && neighbor.BuildComplete && neighbor?.TeamIndex == Team)
                        return structureData.BuildCost / 2;
                }

                neighborPos = pos + new Point2(0, -1);
                if (_session.World.IsInPlayArea(neighborPos))
                {
                    neighbor = _session.World.GetStructure(neighborPos);
                    if (neighbor != null && neighbor.BuildComplete && neighbor?.TeamIndex == Team)
                        return structureData.BuildCost / 2;
                }

                neighborPos = pos + new Point2(0, 1);
                if (_session.World.IsInPlayArea(neighborPos))
                {
                    neighbor = _session.World.GetStructure(neighborPos);
                    if (neighbor != null && neighbor.BuildComplete && neighbor?.TeamIndex == Team)
                        return structureData.BuildCost / 2;
                }
            }
            return structureData.BuildCost;
        }

        /// <summary>
        /// Food exactly equal to the cost is enough.
        /// </summary>
        public bool CanAfford(StructureData structureData, Point2 pos)
        {
            return InfiniteFood || GetBuildCost(structureData, pos) <= Food;
        }

        /// <summary>
        /// A farm counts as active only if it is a farm of this faction, stands on a mineral cell
        /// with minerals left, is not in its owner's build queue and is not being removed.
        /// </summary>
        private bool IsActiveFarm(Structure structure)
        {
            if (structure.GetData() != DataSet.Active.FarmData)
                return false;
            if (structure.Faction != this)
                return false;

            var mineral = structure.World.GetMineral(structure.GridPosition);
            if (mineral == null)
                return false;
            if (mineral.Minerals == 0)
                return false;
            // The owner is found through structure.PlayerIndex in the world's faction table, so
            // that index must have an entry there.
            if (structure.World.Factions[structure.PlayerIndex].Army.BuildQueue.Contains(structure))
                return false;
            if (structure.IsRemoving())
                return false;

            return true;
        }

        /// <summary>
        /// Same test as IsActiveFarm for campfires, except that campfires still in the build queue
        /// can count as active.
        /// </summary>
        public bool IsActiveCampfire(Structure structure)
        {
            if (structure.GetData() != DataSet.Active.CampfireData)
                return false;
            if (structure.Faction != this)
                return false;

            var mineral = structure.World.GetMineral(structure.GridPosition);
            if (mineral == null)
                return false;
            if (mineral.Minerals == 0)
                return false;
            if (structure.IsRemoving())
                return false;

            return true;
        }
        
        /// <summary>
        /// Per-card totals rebuilt by UpdateStats. MaxProgress is the best progress fraction, from
        /// 0 to 1, among that card's producers. Blocked means a producer is queued but idle.
        /// MaxSupply sums spawn limits, and UnitCount counts the card's units or structures.
        /// </summary>
        public class DeckStat
        {
            public bool Blocked = false;
            public FInt MaxProgress;
            public int MaxSupply = 0;
            public int UnitCount = 0;
        }
        /// <summary>
        /// Rebuilds the derived state for the whole world in four passes: it resets the lists and
        /// counters, scans live structures, then live actors, and finally picks each faction's
        /// targets. Anything that reads VisibleTargets, FocusTarget or the faction counters sees
        /// the last pass.
        /// </summary>
        public static void UpdateStats(World world)
        {
            //Clear team entity lists
            foreach (var team in world.Teams.Values)
            {
                // Each target-class list of every team is emptied, so entities that died or became
                // hidden drop out.
                for (int i = 0; i < (int)Armada.Team.TargetClass.NumTargetClasses; ++i)
                {
                    team.VisibleTargets[i].Clear();
                }
                team.SpawnPoints.Clear();
            }
            
            //Deck stats
            foreach (var faction in world.Factions.Values)
            {
                foreach (var deckCard in faction.Deck.Cards)
                {
                    DeckStat deckStat;
                    // Deck cards get a DeckStat entry on first sight; later passes only zero the
                    // existing entry.
                    if(!faction.DeckStats.TryGetValue(deckCard.Data, out deckStat))
                    {
                        deckStat = new DeckStat();
                        faction.DeckStats.Add(deckCard.Data, deckStat);
                    }
                    deckStat.MaxProgress = 0;
                    deckStat.Blocked = false;
                    deckStat.MaxSupply = 0;
                    deckStat.UnitCount = 0;
                }
                
                faction.TotalFriendlyFactionValue = 0;
                faction.BuiltFarmCount = 0;
                faction.ActiveCampfireWithFoodCount = 0;
                faction.HighestTier = 1;
                faction.LongestAggroRange = 0;
                faction.EconValue = 0;
                faction.ArmyValue = 0;
                faction.NetWorth = 0;
                faction.RallyableUnits.Clear();
                faction.Farms.Clear();
                faction.Campfires.Clear();
                faction.Gristmills.Clear();
                faction.SpawnPoints.Clear();
                faction.HasAvailableFarms = false;

                // Without a commander, ClosestInteractive keeps its value from an earlier pass.
                if (faction.Commander != null)
                {
                    faction.ClosestInteractive = world.GetClosestDialogGiver(faction.Commander) as GameplayEntity;
                }
            }

            //Gather List of structures by team
            foreach (var entStructure in world.EntityStructures)
            {
                if (entStructure.Spawned && entStructure.Alive)
                {
                    var structFaction = entStructure.Faction;
                    
                    if (structFaction != null)
                    {
                        // Every team sorts the structure: its own team lists it as Friendly, a
                        // team that sees it lists it as Enemy and NonCommanders, and otherwise a
                        // cloaked structure is listed as Cloaked. Structures never enter the
                        // Commander class.
                        foreach (var team in world.Teams.Values)
                        {
                            if (team.TeamIndex == structFaction.Team)
                            {
                                team.VisibleTargets[(int)Armada.Team.TargetClass.Friendly].Add(entStructure);
                            }
                            else if (team.IsVisible(entStructure))
                            {
                                team.VisibleTargets[(int)Armada.Team.TargetClass.Enemy].Add(entStructure);
                                team.VisibleTargets[(int)Armada.Team.TargetClass.NonCommanders].Add(entStructure);
                            }
                            else if(entStructure.IsPostureActive(PostureType.CLOAK))
                            {
                                team.VisibleTargets[(int)Armada.Team.TargetClass.Cloaked].Add(entStructure);
                            }
                        }

                        if (!entStructure.IgnoreRally)
                        {
                            structFaction.RallyableUnits.Add(entStructure);
                        }
                        
                        // NetWorth leaves out structures still waiting in the build queue, while
                        // the next line counts them toward TotalFriendlyFactionValue.
                        if (!structFaction.Army.BuildQueue.Contains(entStructure))
                        {
                            structFaction.NetWorth += entStructure.GetData().BuildCost;
                        }
                        structFaction.TotalFriendlyFactionValue += entStructure.GetData().BuildCost;

                        // These branches are exclusive. An active farm adds economy value, a
                        // refinery goes to the gristmill path, and everything else, farms that
                        // fail the active test included, goes to the last branch.
                        if (structFaction.IsActiveFarm(entStructure))
                        {
                            structFaction.EconValue += entStructure.GetData().BuildCost;
                            structFaction.Farms.Add(entStructure);

                            if (entStructure.BuildComplete)
                            {
                                structFaction.BuiltFarmCount++;
                            }
                        }
                        else if(entStructure.GetData().Refinery)
                        {
                            // Every refinery, campfires included, is listed in Gristmills. Once
                            // built, it also becomes a spawn point for both the faction and its
                            // team.
                            structFaction.Gristmills.Add(entStructure);
                            if (entStructure.BuildComplete)
                            {
                                structFaction.SpawnPoints.Add(entStructure);
                                world.Teams[structFaction.Team].SpawnPoints.Add(entStructure);
                            }
                            // A campfire is always added to Campfires. It adds economy value and
                            // counts toward ActiveCampfireWithFoodCount only while
                            // IsActiveCampfire holds.
                            if(entStructure.GetData() == DataSet.Active.CampfireData)
                            {
                                if (structFaction.IsActiveCampfire(entStructure))
                                {
                                    structFaction.EconValue += entStructure.GetData().BuildCost;
                                    structFaction.ActiveCampfireWithFoodCount++;

                                    if (entStructure.BuildComplete)
                                    {
                                        structFaction.BuiltFarmCount++;
                                    }
                                }
                                structFaction.Campfires.Add(entStructure);
                            }
                        }
                        else 
                        {
                            // Completed BurrowTarget structures also serve as spawn points for the
                            // faction and team.
                            if(entStructure.GetData().BurrowTarget && entStructure.BuildComplete)
                            {
                                structFaction.SpawnPoints.Add(entStructure);
                                world.Teams[structFaction.Team].SpawnPoints.Add(entStructure);
                            }
                            DeckStat deckStat;
                            // Only structures whose data matches one of the faction's deck cards
                            // update deck stats.
                            if(structFaction.DeckStats.TryGetValue(entStructure.GetData(), out deckStat))
                            {
                                var behaviorData = entStructure.GetData().GetBehavior<BehaviorDataProduction>();
                                if (behaviorData != null)
                                {
                                    deckStat.MaxSupply += behaviorData.MaxSpawnedAtOnce;

                                    var production = entStructure.GetBehavior<Behaviors.Production>();
                                    if (production != null)
                                    {
                                        FInt totalProgress;
                                        FInt currentProgress;
                                        // Summoning producers measure progress by their own
                                        // BuildProgress over BuildTime, and other producers by
                                        // ProductionProgress over ProductionTime.
                                        if (behaviorData.Summon)
                                        {
                                            totalProgress = entStructure.GetData().BuildTime;
                                            currentProgress = entStructure.BuildProgress;
                                        }
                                        else
                                        {
                                            totalProgress = entStructure.GetData().ProductionTime;
                                            currentProgress = production.ProductionProgress;
                                        }

                                        // A zero total is skipped to avoid dividing by it.
                                        // Example: progress 3 of 12 gives 0.25, and MaxProgress
                                        // keeps the highest such fraction across all structures of
                                        // that card.
                                        if (totalProgress > 0)
                                        {
                                            // A producer that is idle with no progress but has an
                                            // enqueued order marks the card as Blocked.
                                            if (production.IsProducing || currentProgress > 0)
                                            {
                                                deckStat.MaxProgress = FInt.Max(deckStat.MaxProgress, currentProgress / totalProgress);
                                            }
                                            else if (production.IsEnqueued())
                                            {
                                                deckStat.Blocked = true;
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // A deck structure without a production behavior counts as a
                                    // unit in its own right and adds its build cost to ArmyValue.
                                    ++deckStat.UnitCount;
                                    structFaction.ArmyValue += entStructure.GetData().BuildCost;
                                }
                            }
                        }
                    }
                }
            }

            foreach (var actor in world.EntityActors)
            {
                if (actor.Spawned && actor.Alive)
                {
                    var actFaction = actor.Faction;
                    if (actFaction != null)
                    {
                        foreach (var team in world.Teams.Values)
                        {
                            // Actors are sorted the same way as structures, except that the team
                            // comes from actor.TeamIndex and visible commanders go to Commander
                            // instead of NonCommanders.
                            if (team.TeamIndex == actor.TeamIndex)
                            {
                                team.VisibleTargets[(int)Armada.Team.TargetClass.Friendly].Add(actor);
                            }
                            else if (team.IsVisible(actor))
                            {
                                team.VisibleTargets[(int)Armada.Team.TargetClass.Enemy].Add(actor);

                                if (actor.GetData().IsCommander)
                                {
                                    team.VisibleTargets[(int)Armada.Team.TargetClass.Commander].Add(actor);
                                }
                                else
                                {
                                    team.VisibleTargets[(int)Armada.Team.TargetClass.NonCommanders].Add(actor);
                                }
                            }
                            else if (actor.IsPostureActive(PostureType.CLOAK))
                            {
                                team.VisibleTargets[(int)Armada.Team.TargetClass.Cloaked].Add(actor);
                            }
                        }

                        if (!actor.IgnoreRally)
                        {
                            actFaction.RallyableUnits.Add(actor);
                        }
                        
                        // Aggro range is tracked only for the local human faction, because only
                        // that faction's viz-only target search uses it.
                        if (actFaction.IsLocal && actFaction.PlayerControlled)
                        {
                            var attack = actor.GetBehavior<Behaviors.Attack>();
                            if (attack != null)
                            {
                                actFaction.LongestAggroRange = Math.Max(actFaction.LongestAggroRange, attack.GetAggroRange());
                            }
                        }

                        // Every actor adds its production cost to NetWorth, but pigs are left out
                        // of ArmyValue.
                        var actorCost = actor.GetData().GetProductionCost();
                        actFaction.NetWorth += actorCost;
                        if (actor.GetData() != DataSet.Active.PigData)
                        {
                            actFaction.ArmyValue += actorCost;
                        }

                        // The actor's producing structure comes from its Home reference when that
                        // resolves, and otherwise from the data's ProductionFacility.
                        var actProductionData = actor.Home.Get(world)?.GetData() as StructureData;
                        if (actProductionData == null)
                        {
                            actProductionData = actor.GetData().ProductionFacility;
                        }

                        if (actProductionData != null && actor.GetData() != DataSet.Active.PigData)
                        {
                            actFaction.HighestTier = Math.Max(actFaction.HighestTier, actProductionData.Tier);
                            actFaction.TotalFriendlyFactionValue += actProductionData.ProductionCost;
                            DeckStat deckStat;
                            // The unit counts toward its facility's deck card. Otherwise it counts
                            // toward the first card, in dictionary order, whose production
                            // behavior makes this actor's data.
                            if (actFaction.DeckStats.TryGetValue(actProductionData, out deckStat))
                            {
                                deckStat.UnitCount++;
                            }
                            else
                            {
                                foreach (var kvp in actFaction.DeckStats)
                                {
                                    if (kvp.Key.GetBehavior<BehaviorDataProduction>()?.GetProductionData() == actor.GetData())
                                    {
                                        kvp.Value.UnitCount++;
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
            }

            foreach (var faction in world.Factions.Values)
            {
                var commander = faction.Commander;
                if (commander != null)
                {
                    // GetFocusTarget reads Commander, which is non-null here, together with the
                    // team lists filled above.
                    faction.FocusTarget = faction.GetFocusTarget(commander.WorldPosition);
                }

                if (faction.IsLocal && faction.PlayerControlled)
                {
                    if (commander != null)
                    {
                        var visibleEnemies = world.Teams[faction.Team].VisibleTargets[(int)Armada.Team.TargetClass.NonCommanders];
                        var visibleCommanders = world.Teams[faction.Team].VisibleTargets[(int)Armada.Team.TargetClass.Commander];

                        // While eRallyGroup2 is active in the current frame's input, no potential
                        // target is shown.
                        if (faction.FactionInputController.GetCurrentFrameInput_VIZ_ONLY().GetAction(Input.ActionType.eRallyGroup2))
                        {
                            faction.PotentialTargetVizOnly = null;
                        }
                        else
                        {
                            // The nearest visible non-commander enemy within LongestAggroRange is
                            // preferred; enemy commanders are searched only when none is found.
                            faction.PotentialTargetVizOnly = Buildable.GetClosestToPosition<GameplayEntity>(commander.WorldPosition, commander, visibleEnemies, Buildable.EntitiesEnemiesVisible, faction.LongestAggroRange);
                            if (faction.PotentialTargetVizOnly == null)
                            {
                                faction.PotentialTargetVizOnly = Buildable.GetClosestToPosition<GameplayEntity>(commander.WorldPosition, commander, visibleCommanders, Buildable.EntitiesEnemiesVisible, faction.LongestAggroRange);
                            }
                        }
                    }
                    
                    // HasAvailableFarms becomes true as soon as any gristmill has a neighbouring
                    // farm cell that is empty and still has minerals. Both loops then stop early.
                    foreach (var gristmill in faction.Gristmills)
                    {
                        var neighbors = world.GetNeighboringFarms(world.GetMineral(gristmill.GridPosition));
                        foreach (var n in neighbors)
                        {
                            if (world.GetStructure(n) == null && world.GetMineral(n).Minerals > 0)
                            {
                                faction.HasAvailableFarms = true;
                                break;
                            }
                        }
                        if (faction.HasAvailableFarms)
                        {
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Finds the nearest focusable visible enemy in the team's NonCommanders list within the
        /// balance FocusFireRange, searching from the commander. Commander must be non-null, and
        /// the list holds what the last UpdateStats pass put in it.
        /// </summary>
        public GameplayEntity GetFocusTarget(FPoint position)
        {
            return Buildable.GetClosestToPosition<GameplayEntity>(Commander.WorldPosition, Commander, _session.World.Teams[Team].VisibleTargets[(int)Armada.Team.TargetClass.NonCommanders], Buildable.EntitiesFocusableEnemiesVisible, DataSet.Active.BalanceData.FocusFireRange);
        }

        /// <summary>
        /// Like the overload above, but measured for the given source entity and filtered with
        /// EntitiesFocusableValidTarget.
        /// </summary>
        public GameplayEntity GetFocusTarget(FPoint position, Buildable source)
        {
            return Buildable.GetClosestToPosition<GameplayEntity>(Commander.WorldPosition, source, _session.World.Teams[Team].VisibleTargets[(int)Armada.Team.TargetClass.NonCommanders], Buildable.EntitiesFocusableValidTarget, DataSet.Active.BalanceData.FocusFireRange);
        }

        /// <summary>
        /// Adds a card during play and gives it a fresh cooldown entry keyed by data.GetName().
        /// </summary>
        public void AddCard(StructureData data)
        {
            Deck.AddCard(data);
            DeckItems.Add(data.GetName(), new DeckItem());
        }
    }
}
