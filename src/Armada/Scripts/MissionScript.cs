/*
 * Base class for story-mode missions. On start and load it sets up the factions and subscribes to
 * world events: recruiting, unit death, unit sale, finished buildings and session end. Each frame
 * it advances an optional day/night cycle and the dialog bark and queue system. It also offers
 * helpers that missions call to spawn armies, defenses, walls, prison camps, campfire recruits and
 * market stalls on randomly chosen free tiles. Shared fields link these parts: _guards and
 * _recruits record what the spawn helpers created, so OnUnitDeath and CampfireComplete can later
 * hand the captives over. _foodLost grows from the death and sale events, and _timerCue is started
 * by ShowObjectiveHUDTimer and stopped by Stop or by that same method.
 */
using Armada.Network;
using Armada.Utils;
using ArmadaData;
using static ArmadaData.Bindings;
using Microsoft.Xna.Framework;
using Steamworks;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace Armada.Scripts
{
    public abstract class MissionScript : StandardScript
    {
        /// <summary>
        /// A repeating random line for one entity group. UpdateDialog counts CurrentWaitTimer down.
        /// When it reaches zero and nobody in the group is mid-dialog, it shows one of
        /// DialogChoices and rearms the timer with a fresh wait drawn from MinBarkWait and
        /// MaxBarkWait.
        /// </summary>
        private class DialogBark
        {
            public List<string> DialogChoices;
            public int MinBarkWait;
            public int MaxBarkWait;
            public string GroupName;
            public FInt CurrentWaitTimer;
        }

        /// <summary>
        /// Keyed by group name. CreateDialogBark replaces any existing entry for the same name, so
        /// each group has at most one active bark.
        /// </summary>
        private Dictionary<String, DialogBark> DialogBarks = new Dictionary<string, DialogBark>();
        /// <summary>
        /// Pending dialog for each entity. SetDialog overwrites an entry, so only the newest
        /// request for an entity is kept. UpdateDialog applies it once the entity's current dialog
        /// is no longer active.
        /// </summary>
        private Dictionary<GameplayEntity, Tuple<string, DialogType>> NextDialogStates = new Dictionary<GameplayEntity, Tuple<string, DialogType>>();

        /// <summary>
        /// Set to faction 0 in StartOnce. The death, sale and spoil logic compare against it to
        /// decide what belongs to the player.
        /// </summary>
        protected Faction _playerArmy;
        /// <summary>
        /// Every guard that CreatePrisonCamp spawns. OnUnitDeath tests membership here to tell a
        /// camp guard's death from any other death, and then frees that guard's captives.
        /// </summary>
        protected List<Buildable> _guards = new List<Buildable>();
        /// <summary>
        /// Maps each campsite mineral to the neutral actors AddCampfireRecruits placed around it.
        /// CampfireComplete looks up the mineral under a finished campfire to hand those actors
        /// over.
        /// </summary>
        protected Dictionary<Mineral, List<Actor>> _recruits = new Dictionary<Mineral, List<Actor>>();
        public DeckData EnemyDeck;
        /// <summary>
        /// Player index that freed prison captives receive in OnUnitDeath. When it is 0, the
        /// default, that handler also plays the recruit cue and voice line and adds deck cards for
        /// the player.
        /// </summary>
        protected int _prisonerFaction = 0;
        /// <summary>
        /// Excluded from XML serialization. StartOnce rebuilds it, holding only faction 1.
        /// </summary>
        [XmlIgnore] public Dictionary<int, Faction> EnemyFactions { get; private set; }
        /// <summary>
        /// Starts at one. StartOnce overwrites it with the story difficulty chosen in the options.
        /// </summary>
        protected FInt difficulty = FIntConst.OneF;
        /// <summary>
        /// Optional. Update advances the cycle only when a mission has assigned one.
        /// </summary>
        public DayNightCycle DayNight = null;
        /// <summary>
        /// Set by CompleteHeroic. OnSessionEnded copies it onto the game result, so the flag
        /// reaches the result even when the results object did not exist yet at completion time.
        /// </summary>
        private bool _heroicAchieved = false;
        /// <summary>
        /// Countdown sound started by ShowObjectiveHUDTimer. It is stopped when the timer window
        /// ends and again in Stop, so it cannot outlive the mission.
        /// </summary>
        private AudioInstance _timerCue;
        /// <summary>
        /// Delay in seconds that DoBurrowHint waits after a burrow before showing the hint. It is
        /// set to 3 while burrowing and counted down afterwards.
        /// </summary>
        protected FInt _burrowHintTimer = 0;
        /// <summary>
        /// Food value the player has lost. Each death adds the full production or build cost, and
        /// each sale adds the cost minus the refund.
        /// </summary>
        private FInt _foodLost;
        /// <summary>
        /// Written only by StoryModeWin when a leaderboard upload happens. Otherwise it stays 0,
        /// and so do FinalScore and FinalTime.
        /// </summary>
        private int _storyModeScore;
        private int _storyModeTime;

        /// <summary>
        /// Reports the packed-away score from StoryModeWin, which is the player's net worth plus
        /// food at the win. It stays 0 when no leaderboard upload ran.
        /// </summary>
        public override int FinalScore
        {
            get { return _storyModeScore; }
        }

        /// <summary>
        /// Match time in hundredths of a second, as recorded by StoryModeWin. For example, 123.45
        /// seconds gives 12345.
        /// </summary>
        public override int FinalTime
        {
            get { return _storyModeTime; }
        }

        protected MissionScript() : base()
        {

        }


        /// <summary>
        /// Runs once when the mission begins. It applies per-player food and starvation settings,
        /// builds EnemyFactions and stores the player army. It assumes faction keys match player
        /// slots in the description, because index p is used on both.
        /// </summary>
        public override void StartOnce(SessionDescription description)
        {
            base.StartOnce(description);
            //Set up the difficulty to be modified by the player's chosen difficulty
            difficulty = OptionsData.Active.Other.StoryModeDifficulty;



            //Set up the starvation states, and the food of players that produce without paying
            for (int p = 0; p < description.Players.Count; p++)
            {
                // The |= keeps infinite food already set on the faction. A description entry of
                // false therefore never switches it off.
                World.Factions[p].InfiniteFood |= description.Players[p].InfiniteFood;
                // Only factions controlled by a player keep starvation. AI factions never starve,
                // whatever their food.
                if (!World.Factions[p].PlayerControlled)
                {
                    World.Factions[p].StarvationEnabled = false;
                }
            }

            //Set up the streams that are the entry points of the enemies
            EnemyFactions = new Dictionary<int, Faction>
            {
                { 1, World.GetFaction(1) }
            };

            // The player is always faction 0. This is the reference all later food-loss and
            // recruit logic compares against.
            _playerArmy = _session.World.Factions[0];
        }

        /// <summary>
        /// Subscribes the event handlers and renames AI factions. OnSessionEnded is registered with
        /// ListenOnce, so the unlock and failure bookkeeping runs a single time per session.
        /// </summary>
        public override void PostLoad(Session session, World world)
        {
            base.PostLoad(session, world);
            _session.World.Events.RecruitEvent.Listen(OnRecruit);
            _session.SessionEndedEvent.ListenOnce(OnSessionEnded);
            World.Events.BuildCompleteEvents.Listen(OnBuildStructureComplete);

            _session.World.Events.UnitDeath.Listen(OnUnitDeath);
            _session.World.Events.UnitSold.Listen(OnUnitSold);
            foreach (KeyValuePair<int, Faction> faction in World.Factions)
            {
                // The faction key is used as an index into the description's player list, so the
                // AI commander name comes from the matching player slot.
                if (!faction.Value.PlayerControlled)
                    faction.Value.Identity.Name = session.Description.Players[faction.Key].Faction.Data.CommanderName;
            }
        }

        public override void Start(SessionDescription description)
        {
            base.Start(description);
        }

        /// <summary>
        /// Halts a countdown sound that is still playing, so it does not keep sounding after the
        /// mission stops.
        /// </summary>
        public override void Stop()
        {
            base.Stop();

            if (_timerCue != null && _timerCue.Emitter != null)
                _timerCue.Emitter.Stop();
        }

        /// <summary>
        /// Order each frame: base logic, then the day/night cycle if one is set, then dialog barks
        /// and queued dialog.
        /// </summary>
        public override void Update(FInt dt)
        {
            base.Update(dt);
            if (DayNight != null)
            {
                DayNight.Update(dt, World);
            }
            UpdateDialog(dt);
        }

        /// <summary>
        /// Works in two phases. First it fires any bark whose timer has run out and whose group is
        /// quiet. Then it flushes queued SetDialog requests to entities that have finished talking.
        /// </summary>
        public void UpdateDialog(FInt dt)
        {
            // Only fields on the bark objects change inside this loop, never the dictionary
            // itself, so enumerating Keys stays valid.
            foreach (string key in DialogBarks.Keys)
            {
                DialogBark bark = DialogBarks[key];
                // An empty group passes the silence check below. DisplayDialog then finds no
                // entity and shows nothing, but the timer is still rearmed.
                IEnumerable<GameplayEntity> group = GetGroup(bark.GroupName);
                // The timer counts down every frame, even while the bark is blocked. It stays at
                // or below zero, so a blocked bark fires on the first frame its group falls
                // silent.
                bark.CurrentWaitTimer -= dt;
                if (bark.CurrentWaitTimer <= 0)
                {
                    // A bark never interrupts: it waits while any member that can show dialog is
                    // already showing some.
                    if (!group.Any(x => x.CanDisplayDialog && x.DialogComponent.IsDialogActive))
                    {
                        string toDisplay = bark.DialogChoices[World.Random.Next(0, bark.DialogChoices.Count - 1)];
                        DisplayDialog(bark.GroupName, toDisplay);
                        // After firing, the next bark is scheduled a random wait from the min and
                        // max bounds later. For example, bounds of 10 and 20 give a wait in that
                        // span.
                        bark.CurrentWaitTimer = World.Random.Next(bark.MinBarkWait, bark.MaxBarkWait);
                    }
                }
            }

            // Finished entries are collected here and removed after the loop, because removing
            // from a Dictionary while enumerating it throws.
            List<GameplayEntity> deleteMe = new List<GameplayEntity>();
            foreach (KeyValuePair<GameplayEntity, Tuple<string, DialogType>> pair in NextDialogStates)
            {
                // An entity without a dialog component counts as idle, so its queued dialog is
                // applied on the next update.
                if (pair.Key.DialogComponent == null || !pair.Key.DialogComponent.IsDialogActive)
                {
                    pair.Key.SetDialog(pair.Value.Item1, pair.Value.Item2);
                    deleteMe.Add(pair.Key);
                }
            }

            foreach (GameplayEntity entity in deleteMe)
            {
                NextDialogStates.Remove(entity);
            }
        }

        /// <summary>
        /// Sets the dialog text
        /// If the thing is already talking, will queue up the dialog
        /// </summary>
        /// <param name="dialogActorGroup"></param>
        /// <param name="newDialog"></param>
        /// <param name="type"></param>
        protected void SetDialog(String dialogActorGroup, String newDialog, DialogType type = DialogType.PersistentTalk)
        {
            // Only the first entity of the group receives the dialog. An empty group makes the
            // call do nothing.
            GameplayEntity ent = GetGroup(dialogActorGroup).FirstOrDefault();
            if (ent != null)
            {
                // Add for a new entity, overwrite for an existing one. Requests do not accumulate,
                // so a newer line replaces an older line that is still waiting.
                if (!NextDialogStates.ContainsKey(ent))
                {
                    NextDialogStates.Add(ent, new Tuple<string, DialogType>(newDialog, type));
                }
                else
                {
                    NextDialogStates[ent] = new Tuple<string, DialogType>(newDialog, type);
                }
            }
        }

        /// <summary>
        /// Unlike SetDialog, this shows the text at once as PersistentTalk, even if the entity is
        /// talking. It targets only the first entity of the group and is the path barks use.
        /// </summary>
        protected void DisplayDialog(String dialogActorGroup, String textToDisplay)
        {
            GameplayEntity ent = GetGroup(dialogActorGroup).FirstOrDefault();
            if (ent != null)
            {
                ent.SetDialog(textToDisplay, DialogType.PersistentTalk);
            }
        }

        /// <summary>
        /// Registers or replaces the bark for a group. The first bark is delayed by a random wait
        /// within the same bounds, so it does not fire on the next frame.
        /// </summary>
        protected void CreateDialogBark(String groupName, int minWait, int maxWait, params string[] barkStrings)
        {
            DialogBark newBark = new DialogBark
            {
                GroupName = groupName,
                DialogChoices = barkStrings.ToList(),
                MinBarkWait = minWait,
                MaxBarkWait = maxWait,
                CurrentWaitTimer = World.Random.Next(minWait, maxWait)
            };
            //Override the existing one!
            if (DialogBarks.ContainsKey(groupName))
            {
                DialogBarks[groupName] = newBark;
            }
            else
            {
                DialogBarks.Add(groupName, newBark);
            }
        }


        /// <summary>
        /// Sets a rally point for every actor in the group and reports whether the whole group has
        /// settled. Ground actors count as settled once their horizontal speed is at most 0.1.
        /// Flying actors count as settled within 2 units of the tile centre. Entities that are not
        /// actors are ignored. With attackMove, RallyActive is cleared; for a plain move it is set.
        /// A null group returns false.
        /// </summary>
        protected bool MoveTo(string groupName, Point2 position, bool attackMove)
        {
            IEnumerable<GameplayEntity> group = GetGroup(groupName);
            if (group == null)
            {
                return false;
            }

            //return true if all within a close distance
            bool inRange = true;

            //The middle spot of the grid position, just for dist calculations
            FPoint middleGridPosition = new FPoint(position.X + FIntConst.OneHalf, 0, position.Z + FIntConst.OneHalf);

            foreach (GameplayEntity entity in group)
            {
                Actor actor = entity as Actor;
                if (actor != null)
                {
                    bool actorInRange = true;

                    if (actor.Velocity.LengthXZ() > 0.1 && !actor.IsFlying())
                    {
                        inRange = false;
                    }
                    if (actor.IsFlying())
                    {
                        if ((middleGridPosition - entity.WorldPosition).LengthXZ() > 2)
                        {
                            inRange = false;
                        }
                    }
                    if (actorInRange)
                    {
                        // The rally point is the tile corner, without the half-tile offset used
                        // for the distance check. It is reassigned on every call, so callers may
                        // poll MoveTo each frame until it returns true.
                        actor.RallyPosition = new FPoint(position.X, 0, position.Z);
                        actor.RallyPositionChanged = true;
                        actor.RallyActive = !attackMove;
                    }
                }
            }

            return inRange;
        }

        /// <summary>
        /// Moves one group to the tile GetGroupPosition reports for another group, as a plain move.
        /// The arrival result is discarded.
        /// </summary>
        protected void MoveToGroup(string movers, string groupToMoveTo)
        {
            Point2 position = GetGroupPosition(groupToMoveTo);
            MoveTo(movers, position, false);
        }

        /// <summary>
        /// Places every member directly at the world position of the target group's tile. They all
        /// land on the same spot, with no pathing.
        /// </summary>
        protected void TeleportGroupTo(string groupName, string to)
        {
            IEnumerable<GameplayEntity> group = GetGroup(groupName);
            Point2 position = GetGroupPosition(to);
            foreach (GameplayEntity entity in group)
            {
                entity.WorldPosition = World.GetWorldPosition(position);
            }
        }

        /// <summary>
        /// Picks a random structure of the target player and attack-moves the group to its tile. If
        /// that player owns no structures, it returns null and nobody moves.
        /// </summary>
        public GameplayEntity AttackMoveToRandomStructure(string groupName, int targetArmy)
        {
            GameplayEntity targetStructure = GetRandomStructure(targetArmy);

            if (targetStructure != null)
            {
                MoveTo(groupName, targetStructure.GridPosition, true);
            }

            return targetStructure;
        }

        /// <summary>
        /// Attack-moves the attackers to the defenders' group position as reported by
        /// GetGroupPosition.
        /// </summary>
        protected void AttackGroup(string attackers, string defenders)
        {
            Point2 position = GetGroupPosition(defenders);
            MoveTo(attackers, position, true);
        }

        /// <summary>
        /// Filters structures by player index and picks one with a random index. Returns null when
        /// the player owns none.
        /// </summary>
        protected GameplayEntity GetRandomStructure(int targetFaction)
        {
            var structures = World.EntityStructures.Where(structure => structure.PlayerIndex == targetFaction);

            return structures.Count() == 0 ? null : structures.ElementAt(World.Random.Next(structures.Count()));
        }

        protected Point2 GetRandomSpawnPoint()
        {
            return new Point2(0, 0);
        }

        /// <summary>
        /// Opens or closes only structures whose data marks them as gates. Any other member of the
        /// group is left untouched.
        /// </summary>
        protected void SetGateOpen(string groupName, bool open)
        {
            IEnumerable<GameplayEntity> group = GetGroup(groupName);
            foreach (GameplayEntity entity in group)
            {
                if (entity is Structure)
                {
                    Structure st = entity as Structure;
                    if (st.GetData().Gate)
                    {
                        st.Open = open;
                    }
                }
            }
        }

        /// <summary>
        /// SortedDictionary runs both passes in ascending player index. Every player's main base
        /// and commander are spawned before any secondary base. Territory is recomputed once at the
        /// end instead of after each spawn.
        /// </summary>
        protected void FullScaledSpawn(SessionDescription description, SortedDictionary<int, FInt> scalePerPlayer)
        {
            foreach (var pair in scalePerPlayer)
            {
                ScaledSpawnPerPlayer(description, pair.Key, pair.Value);
            }
            foreach (var pair in scalePerPlayer)
            {
                ScaledSecondariesPerPlayer(description, pair.Key, pair.Value);
            }
            World.UpdateTerritory();
        }

        /// <summary>
        /// Spawns the player's main HQ with scaled farms and its commander on the mineral at that
        /// player's spawn position. Players with no spawn entries get nothing.
        /// </summary>
        protected void ScaledSpawnPerPlayer(SessionDescription description, int playerIndex, FInt scale)
        {
            var p = playerIndex;
            if (description.Players[p].Spawns.Count > 0)
            {
                Mineral farmland = World.GetMineral(World.SpawnPositions[p]);
                int farms = description.Players[p].Spawns[0].Farms;
                // Scaled farm count is clamped between Math.Min(1, farms) and 8 before IntValue.
                // For example, 3 farms at scale 1.5 gives 4.5, inside the bounds. 6 farms at scale
                // 2 gives 12, capped at 8. A base with 0 farms has a lower bound of 0, so it is
                // never forced to one.
                SpawnHQAndFarms(p, farmland, FInt.Clamp(farms * scale, Math.Min(1, farms), 8).IntValue, true, BalanceData.SpawnFarmLayouts.L);

                Actor command = SpawnCommander(p, true);
            }
        }

        /// <summary>
        /// Each spawn entry after the first becomes an extra HQ on the free windmill closest to the
        /// player's spawn position, using the same farm scaling as the main base. If no free
        /// windmill is found, that entry is skipped.
        /// </summary>
        protected void ScaledSecondariesPerPlayer(SessionDescription description, int playerIndex, FInt scale)
        {
            var p = playerIndex;
            for (int i = 1; i < description.Players[p].Spawns.Count; i++)
            {
                Mineral spawn = FindClosestWindmill(World.SpawnPositions[p]);
                if (spawn != null)
                {
                    int farms = description.Players[p].Spawns[i].Farms;
                    SpawnHQAndFarms(p, spawn, FInt.Clamp(farms * scale, Math.Min(1, farms), 8).IntValue, true, BalanceData.SpawnFarmLayouts.L);
                }
            }
        }

        /// <summary>
        /// Same two-pass layout as FullScaledSpawn, but for every player in the description, with
        /// unscaled farm counts taken from each spawn entry.
        /// </summary>
        protected void StandardSpawn(SessionDescription description)
        {
            for (int p = 0; p < description.Players.Count; p++)
            {

                //Spawn the starting HQ for players

                if (description.Players[p].Spawns.Count > 0)
                {
                    Mineral farmland = World.GetMineral(World.SpawnPositions[p]);
                    SpawnHQAndFarms(p, farmland, description.Players[p].Spawns[0].Farms, true, BalanceData.SpawnFarmLayouts.L);

                    Actor command = SpawnCommander(p, true);
                }
            }

            for (int p = 0; p < description.Players.Count; p++)
            {
                for (int i = 1; i < description.Players[p].Spawns.Count; i++)
                {
                    //Spawn producer structures!
                    Mineral spawn = FindClosestWindmill(World.SpawnPositions[p]);
                    if (spawn != null)
                    {
                        SpawnHQAndFarms(p, spawn, description.Players[p].Spawns[i].Farms, true, BalanceData.SpawnFarmLayouts.L);
                    }
                }
            }
            World.UpdateTerritory();
        }

        /// <summary>
        /// Finds windmill minerals with no structure on their tile and returns the nearest by
        /// squared grid distance. Comparing squared lengths gives the same order as real distances
        /// without a square root. Callers treat null as no free windmill.
        /// </summary>
        protected Mineral FindClosestWindmill(Point2 pos)
        {
            var matches = World.EntityMinerals.Where(m => m.GetData() == DataSet.Active.WindmillData && World.GetStructure(m.GridPosition) == null).ToList();
            Mineral closest = GameUtils.GetMin(matches, m => (FInt)(m.GridPosition - pos).LengthSquared());
            return closest;
        }

        /// <summary>
        /// Deals fire damage of dt × rate to each of the faction's actors outside its team's
        /// territory, so rate is damage per second. For example, rate 5 at dt 0.02 gives 0.1 per
        /// frame.
        /// </summary>
        protected void HarmOutsideTerritory(FInt dt, FInt rate, Faction playerFaction)
        {
            Territory territory = _session.World.Teams[playerFaction.Team].Territory;
            foreach (Actor actor in World.EntityActors)
            {
                if (actor.Faction == playerFaction && !territory.IsInTerritory(actor.GridPosition))
                {
                    actor.Damage(dt * rate, ArmadaData.WeaponData.DamageType.FIRE, null);
                }
            }
        }

        /// <summary>
        /// Spends a food budget on randomly picked actor types and places them in clusters on free
        /// tiles. Free tiles are buildable, outside every structure's attack range and the avoid
        /// radius, unoccupied, and outside other teams' territory. Spawning stops when the food
        /// left is below the first type's cost, when no tiles remain, or when a search fails.
        /// Neutral spawns (playerIndex -1) become recruitable if makeRecruitable is set.
        /// </summary>
        protected List<Actor> SpawnInitialActors(int playerIndex, int foodToSpend, int clusterMax, List<ActorData> actorTypes, List<Point2> avoid = null, int avoidDist = 0, bool makeRecruitable = true)
        {
            List<Actor> result = new List<Actor>();

            //Calculate the cheapest cost, so effecitvely it will stop spawning if the player has less than
            //that count of food
            int minCost = actorTypes[0].GetProductionCost();

            // Only types whose cost fits the starting budget are eligible. Weights are 1 / cost,
            // so with costs 2 and 6 the weights are 0.5 and about 0.167, and the cheaper type is
            // picked three times as often.
            var shareList = new ShareList<ActorData>();

            foreach (var type in actorTypes)
            {
                var cost = type.GetProductionCost();

                if (cost <= foodToSpend)
                    shareList.Add(FIntConst.OneF / type.GetProductionCost(), type); //1 / cost gives the most expensive units a correspondingly lower percent share
            }

            // A player keeps its own team, so its territory is allowed. Neutral spawns use -1,
            // which matches no team, so every team's territory is off limits for them.
            int team = -1;
            if (playerIndex >= 0)
            {
                team = _session.World.Factions[playerIndex].Team;
            }

            int clusterRemaining = 0;
            int avoidDist2 = avoidDist * avoidDist;
            Point2 spawnPoint = default(Point2);
            int maxTries = 200;
            // Working copy of the buildable tiles. Tiles are removed from it, so the world's list
            // is never changed.
            List<Point2> safeArea = World.BuildableAreaList.ToList();


            // Tiles inside any structure's attack range are removed, whatever its owner. Actors
            // therefore never start under a tower, not even a friendly one.
            foreach (var structure in _session.World.EntityStructures)
            {
                // As in SpawnActors, tiles outside the world are skipped before indexing
                // BuildableArea.
                ArmadaData.Utils.JaggedRadiusLoop(structure.GridPosition, structure.GetData().GetAttackRange(), (x, z) =>
                {
                    if (World.IsInWorld(x, z) && World.BuildableArea[x, z])
                    {
                        safeArea.Remove(new Point2(x, z));
                    }
                });
            }

            if (avoid != null)
            {
                foreach (Point2 p in avoid)
                {
                    ArmadaData.Utils.JaggedRadiusLoop(p, avoidDist, (x, z) =>
                    {
                        if (World.IsInWorld(x, z) && World.BuildableArea[x, z])
                        {
                            safeArea.Remove(new Point2(x, z));
                        }
                    });
                }
            }

            // A single pick is not checked against the food that remains. The last actor can push
            // foodToSpend below zero, which then ends the loop.
            while (foodToSpend >= minCost && safeArea.Count > 0)
            {
                var data = shareList.Choose(World.Random);
                // A new spawn point is searched only when the current cluster is used up. Every
                // actor in a cluster shares the same tile.
                if (clusterRemaining == 0)
                {
                    int tries = 0;
                    for (tries = 0; tries < maxTries; tries++)
                    {
                        // A rejected candidate stays in safeArea and can be drawn again. Only
                        // tiles that actually received a spawn are removed.
                        spawnPoint = safeArea[World.Random.Next(safeArea.Count)];

                        List<DrawableEntity> entities = _session.World.GetEntitiesAtGridPosition(spawnPoint);
                        if (!entities.Any(e => e is Structure || e is Actor))
                        {
                            if (!_session.World.Teams.Any(a => a.Key != team && a.Value.Territory.IsInTerritory(spawnPoint)))
                            {
                                break;
                            }
                        }
                    }
                    // tries reaches maxTries only when all 200 draws were rejected. Spawning then
                    // stops, and only what was already placed is returned.
                    if (tries == maxTries)
                    {
                        //couldn't find a good spawn point
                        break;
                    }
                    // Sets how many actors share this tile. For example, with clusterMax 4, a draw
                    // of 3 places three actors on this point before a new search.
                    clusterRemaining = World.Random.Next(1, clusterMax);
                }
                clusterRemaining--;
                Actor actor = CreateAndSpawnActor(data.GetName(), playerIndex, spawnPoint);

                // Uses the non-short-circuit &, so both operands are evaluated. The result is the
                // same as && here.
                if (playerIndex == -1 & makeRecruitable)
                {
                    actor.MakeRecruitable();
                }
                result.Add(actor);
                foodToSpend -= data.GetProductionCost();
                // Removing the tile keeps later clusters off it. Removing it again for the next
                // member of the same cluster is a no-op, because List.Remove returns false when
                // the item is absent.
                safeArea.Remove(spawnPoint);
            }
            return result;
        }

        /// <summary>
        /// Spends a food budget on weighted random actor types, all placed on the single tile pos,
        /// with no free-tile search. Neutral spawns are always made recruitable. The loop runs
        /// until the food left is below the first type's cost.
        /// </summary>
        protected List<Actor> SpawnActorGroup(int playerIndex, int foodToSpend, Point2 pos, List<ActorData> actorTypes)
        {
            List<Actor> result = new List<Actor>();

            //Calculate the cheapest cost, so effecitvely it will stop spawning if the player has less than
            //that count of food
            int minCost = actorTypes[0].GetProductionCost();

            var shareList = new ShareList<ActorData>();

            foreach (var type in actorTypes)
            {
                var cost = type.GetProductionCost();

                if (cost <= foodToSpend)
                    shareList.Add(FIntConst.OneF / type.GetProductionCost(), type); //1 / cost gives the most expensive units a correspondingly lower percent share
            }

            int team = -1;
            if (playerIndex >= 0)
            {
                team = _session.World.Factions[playerIndex].Team;
            }

            while (foodToSpend >= minCost)
            {
                var data = shareList.Choose(World.Random);
                Actor actor = CreateAndSpawnActor(data.GetName(), playerIndex, pos);

                if (playerIndex == -1)
                {
                    actor.MakeRecruitable();
                }
                result.Add(actor);
                foodToSpend -= data.GetProductionCost();
            }
            return result;
        }

        /// <summary>
        /// Searches once, as SpawnInitialActors does, for a free tile away from structures, avoid
        /// points and other teams' territory. It then places one actor of each listed type there.
        /// If 200 draws all fail, it returns an empty list and spawns nothing.
        /// </summary>
        protected List<Actor> SpawnActors(int playerIndex, List<ActorData> actorTypes, List<Point2> avoid = null, int avoidDist = 0)
        {
            List<Actor> result = new List<Actor>();

            int team = -1;
            if (playerIndex >= 0)
            {
                team = _session.World.Factions[playerIndex].Team;
            }
            int avoidDist2 = avoidDist * avoidDist;
            Point2 spawnPoint = default(Point2);
            int maxTries = 200;
            List<Point2> safeArea = World.BuildableAreaList.ToList();


            foreach (Structure structure in _session.World.EntityStructures)
            {
                ArmadaData.Utils.JaggedRadiusLoop(structure.GridPosition, structure.GetData().GetAttackRange(), (x, z) =>
                {
                    if (World.IsInWorld(x, z) && World.BuildableArea[x, z])
                    {
                        safeArea.Remove(new Point2(x, z));
                    }
                });
            }

            if (avoid != null)
            {
                foreach (Point2 p in avoid)
                {
                    ArmadaData.Utils.JaggedRadiusLoop(p, avoidDist, (x, z) =>
                    {
                        if (World.IsInWorld(x, z) && World.BuildableArea[x, z])
                        {
                            safeArea.Remove(new Point2(x, z));
                        }
                    });
                }
            }

            int tries = 0;

            for (tries = 0; tries < maxTries; tries++)
            {
                spawnPoint = safeArea[World.Random.Next(safeArea.Count)];

                List<DrawableEntity> entities = _session.World.GetEntitiesAtGridPosition(spawnPoint);
                if (!entities.Any(e => e is Structure || e is Actor))
                {
                    if (!_session.World.Teams.Any(a => a.Key != team && a.Value.Territory.IsInTerritory(spawnPoint)))
                    {
                        break;
                    }
                }
            }

            if (tries == maxTries)
            {
                //couldn't find a good spawn point
                return result;
            }

            //now that we have the point, spawn the units
            foreach (ActorData data in actorTypes)
            {
                Actor actor = CreateAndSpawnActor(data.GetName(), playerIndex, spawnPoint);
                if (playerIndex == -1)
                {
                    actor.MakeRecruitable();
                }
                result.Add(actor);
            }
            return result;
        }

        /// <summary>
        /// Spawns exactly one actor of each listed type on pos, in list order. Neutral actors are
        /// made recruitable.
        /// </summary>
        protected List<Actor> SpawnActors(int playerIndex, List<ActorData> actorTypes, Point2 pos)
        {
            List<Actor> result = new List<Actor>();
            foreach (ActorData data in actorTypes)
            {
                Actor actor = CreateAndSpawnActor(data.GetName(), playerIndex, pos);
                if (playerIndex == -1)
                {
                    actor.MakeRecruitable();
                }
                result.Add(actor);
            }
            return result;
        }

        /// <summary>
        /// Sorting ascending makes structureTypes[0] the cheapest type, which sets the loop's stop
        /// threshold. The sort reorders the caller's list in place.
        /// </summary>
        protected List<Structure> SpawnDefensiveStructuresAnywhere(int playerIndex, int foodToSpend, List<StructureData> structureTypes, bool spawnComplete = true, bool allowInsideEnemyTerritory = false, string group = null, bool sellable = false)
        {
            structureTypes.Sort((a, b) => a.BuildCost - b.BuildCost);

            var shareList = new ShareList<StructureData>();

            foreach (var data in structureTypes)
            {
                if (data.BuildCost <= foodToSpend)
                    shareList.Add(FIntConst.OneF / data.BuildCost, data); //1 / cost gives the most expensive units a correspondingly lower percent share
            }

            List<Structure> result = new List<Structure>();
            while (foodToSpend >= structureTypes[0].BuildCost)
            {
                StructureData data = shareList.Choose(World.Random);
                Point2? spawnPoint = FindSpawnPositionsForInitialDefense(data, playerIndex, allowInsideEnemyTerritory);
                // Food is deducted even when no position is found, so failed placements still use
                // budget. Every pass spends at least the cheapest cost, so the loop always ends.
                // For example, a budget of 10 with only type costs 3 and 5 allows at most three
                // passes.
                if (spawnPoint != null)
                {
                    Structure structure = SpawnStructure(data.GetName(), spawnPoint.Value, playerIndex, true, spawnComplete, group, sellable);
                    result.Add(structure);
                }
                foodToSpend -= data.BuildCost;
            }
            return result;
        }

        /// <summary>
        /// Sorted descending, so structureTypes[0] is the most expensive type and the loop runs
        /// only while that cost still fits. Every type is eligible regardless of budget. For
        /// example, costs 5 and 2 with budget 9: a 2 then a 5 leaves 2, which ends the loop.
        /// </summary>
        protected List<Structure> SpawnDefensiveStructuresInTerritory(int playerIndex, int foodToSpend, List<StructureData> structureTypes, bool sellable = false, bool spawnComplete = true)
        {
            structureTypes.Sort((a, b) => b.BuildCost - a.BuildCost);

            var shareList = new ShareList<StructureData>();

            foreach (var data in structureTypes)
            {
                shareList.Add(FIntConst.OneF / data.BuildCost, data); //1 / cost gives the most expensive units a correspondingly lower percent share
            }

            List<Structure> result = new List<Structure>();
            Faction faction = _session.World.Factions[playerIndex];
            while (foodToSpend >= structureTypes[0].BuildCost)
            {
                StructureData data = shareList.Choose(World.Random);

                Point2 pos = new Point2();

                // Rebuilt every pass, so tiles rejected for one structure can be tried for the
                // next. Within a pass, at most 10 distinct territory tiles are tried, because each
                // one is removed after drawing.
                var list = _session.World.Teams[faction.Team].Territory.GetTerritoryList().ToList();

                //For now try up to 10 times to find a territory that we can build there
                for (int i = 0; i < 10; i++)
                {

                    if (list.Count == 0)
                        break;

                    pos = list[_session.World.Random.Next(list.Count)];
                    list.Remove(pos);

                    if (!_session.World.IsInPlayArea(pos))
                        continue;

                    //Don't spawn structures nearly adjacent to obstacles, (such as rocks or crates)
                    //as they often walk around in a silly manner
                    if (!World.BuildableArea[pos.X, pos.Z])
                        continue;

                    // CanBuild returns a flag set. The tile is accepted only when no flags outside
                    // the listed ones are raised, so food, mineral and permission responses do not
                    // block a direct script spawn.
                    int error = faction.Army.CanBuild(data, pos);
                    if (!Bitwise.HasOnly(error, Army.BuildResponse.Valid | Army.BuildResponse.MustBuildOnMineral | Army.BuildResponse.NotAllowed | Army.BuildResponse.NeedFood | Army.BuildResponse.NotAllowed))
                        continue;
                    // A defense is never placed with an enemy structure or unit already inside its
                    // attack range.
                    if (AnyEnemiesInRange(faction.Team, pos, data.GetAttackRange()))
                        continue;

                    // Every tile of the structure's footprint must be free of actors, or the
                    // candidate is skipped.
                    if (data.Tiles.Any(tile => World.GetActors(pos + tile).Count > 0))
                        continue;

                    Structure structure = SpawnStructure(data.GetName(), pos, playerIndex, true, spawnComplete);
                    structure.Sellable = sellable;
                    result.Add(structure);
                    break;
                }

                // Cost is charged whether or not a tile was found in the 10 tries.
                foodToSpend -= data.BuildCost;
            }
            return result;

        }

        /// <summary>
        /// Same as SpawnDefensiveStructuresAnywhere, except the position search also excludes tiles
        /// within avoidDist of each avoid point. It also sorts the caller's list cheapest first.
        /// </summary>
        protected List<Structure> SpawnDefensiveStructuresAvoid(int playerIndex, int foodToSpend, List<StructureData> structureTypes, List<Point2> avoidPos, int avoidDist, bool spawnComplete = true, string group = null, bool sellable = false)
        {
            structureTypes.Sort((a, b) => a.BuildCost - b.BuildCost);

            var shareList = new ShareList<StructureData>();

            foreach (var data in structureTypes)
            {
                if (data.BuildCost <= foodToSpend)
                    shareList.Add(FIntConst.OneF / data.BuildCost, data); //1 / cost gives the most expensive units a correspondingly lower percent share
            }


            List<Structure> result = new List<Structure>();
            while (foodToSpend >= structureTypes[0].BuildCost)
            {
                StructureData data = shareList.Choose(World.Random);
                Point2? spawnPoint = FindSpawnPositionsForInitialDefense(data, playerIndex, avoidPos, avoidDist);
                if (spawnPoint != null)
                {
                    Structure structure = SpawnStructure(data.GetName(), spawnPoint.Value, playerIndex, true, spawnComplete, group, sellable);
                    result.Add(structure);
                }
                foodToSpend -= data.BuildCost;
            }
            return result;
        }
        /// <summary>
        /// Scans every in-play tile within the jagged radius for a structure or actor whose team
        /// differs from team. Only owned units with PlayerIndex 0 or above count, so neutral
        /// captives and recruits are never enemies. A range of 0 returns false without scanning.
        /// The scan does not stop early once an enemy is found.
        /// </summary>
        protected bool AnyEnemiesInRange(int team, Point2 pos, int range)
        {
            if (range == 0)
            {
                return false;
            }
            bool enemyInRange = false;
            ArmadaData.Utils.JaggedRadiusLoop(pos, range, (x, z) =>
            {
                Point2 checkPos = new Point2(x, z);
                if (World.IsInPlayArea(checkPos))
                {
                    Structure structure = World.GetStructure(checkPos);
                    if (structure != null && structure.TeamIndex != team && structure.PlayerIndex >= 0)
                    {
                        enemyInRange = true;
                    }
                    List<Actor> actors = World.GetActors(checkPos);
                    foreach (Actor actor in actors)
                    {
                        if (actor != null && actor.TeamIndex != team && actor.PlayerIndex >= 0)
                        {
                            enemyInRange = true;
                        }
                    }
                }
            });
            return enemyInRange;
        }
        /// <summary>
        /// Picks one start tile with the initial-defense search, then grows a wall chain from
        /// there. If no start tile is found, it returns an empty list.
        /// </summary>
        protected List<Structure> SpawnDefensiveWallsAnywhere(int playerIndex, int foodToSpend, StructureData structureType, bool sellable = false, bool allowInsideEnemyTerritory = false)
        {
            Point2? spawnPoint = FindSpawnPositionsForInitialDefense(structureType, playerIndex, allowInsideEnemyTerritory);
            if (spawnPoint == null)
                return new List<Structure>();
            return SpawnDefensiveWall(playerIndex, foodToSpend, structureType, spawnPoint.Value, sellable);
        }
        /// <summary>
        /// Candidates are buildable tiles inside the player's team territory that pass CanBuild,
        /// with OutsideTerritory also tolerated. A random candidate seeds the wall chain, and no
        /// candidates gives an empty list.
        /// </summary>
        protected List<Structure> SpawnDefensiveWallsInTerritory(int playerIndex, int foodToSpend, StructureData structureType, bool sellable = false)
        {
            Faction faction = _session.World.Factions[playerIndex];
            Territory territory = _session.World.Teams[faction.Team].Territory;
            List<Point2> buildableTiles = new List<Point2>();
            foreach (var gridPosition in _session.World.BuildableAreaList)
            {
                if (territory.IsInTerritory(gridPosition))
                {
                    if (World.BuildableArea[gridPosition.X, gridPosition.Z])
                    {
                        int error = faction.Army.CanBuild(structureType, gridPosition);
                        if (Bitwise.HasOnly(error, Army.BuildResponse.Valid | Army.BuildResponse.MustBuildOnMineral | Army.BuildResponse.NotAllowed | Army.BuildResponse.NeedFood | Army.BuildResponse.NotAllowed | Army.BuildResponse.OutsideTerritory))
                            buildableTiles.Add(gridPosition);
                    }
                }

            }
            if (buildableTiles.Count == 0)
                return new List<Structure>();
            Point2 startingPos = buildableTiles[_session.World.Random.Next(buildableTiles.Count)];
            return SpawnDefensiveWall(playerIndex, foodToSpend, structureType, startingPos, sellable);
        }
        /// <summary>
        /// Grows a connected wall by a random walk. Each pass tries the four neighbours of the
        /// current tile. The first acceptable one gets a wall and becomes the new current tile. The
        /// start tile itself never gets a wall. If all four fail, the cost is still charged and the
        /// next pass retries from the same tile.
        /// </summary>
        protected List<Structure> SpawnDefensiveWall(int playerIndex, int foodToSpend, StructureData structureType, Point2 startingPos, bool sellable)
        {
            List<Structure> result = new List<Structure>();
            List<Point2> indexOffset = new List<Point2>
            {
                new Point2(0, 1),
                new Point2(1, 0),
                new Point2(-1, 0),
                new Point2(0, -1)
            };
            Faction faction = _session.World.Factions[playerIndex];
            while (foodToSpend >= structureType.BuildCost)
            {
                int startingIndex = _session.World.Random.Next(4);
                for (int i = 0; i < 4; i++)
                {
                    // Checks rotate from a random first direction. For example, startingIndex 2
                    // checks (-1,0), (0,-1), (0,1) and then (1,0).
                    int checkIndex = (startingIndex + i) % 4;
                    Point2 newPos = startingPos + indexOffset[checkIndex];
                    if (_session.World.IsInPlayArea(newPos))
                    {
                        // Neighbours inside any other team's territory are skipped.
                        if (!_session.World.Teams.Any(a => a.Key != faction.Team && a.Value.Territory.IsInTerritory(newPos)))
                        {
                            int error = faction.Army.CanBuild(structureType, newPos);
                            if (Bitwise.HasOnly(error, Army.BuildResponse.Valid | Army.BuildResponse.MustBuildOnMineral | Army.BuildResponse.NotAllowed | Army.BuildResponse.NeedFood | Army.BuildResponse.NotAllowed | Army.BuildResponse.OutsideTerritory))
                            {
                                startingPos = newPos;
                                Structure structure = SpawnStructure(structureType.GetName(), newPos, playerIndex, true, true);
                                structure.Sellable = sellable;
                                result.Add(structure);
                                break;
                            }
                        }
                    }
                }
                foodToSpend -= structureType.BuildCost;
            }
            return result;
        }

        /// <summary>
        /// Tries up to 10 random buildable tiles, drawn without replacement. A tile must be at
        /// least 8 tiles from player 0's spawn position and pass CanBuild within the allowed flags.
        /// Its footprint must be free of actors, and no enemy may sit inside its attack range.
        /// Returns null when all 10 draws fail.
        /// </summary>
        protected Point2? FindSpawnPositionsForInitialDefense(StructureData structureData, int playerIndex, bool allowInsideEnemyTerritory)
        {
            Point2 corner = new Point2(World.SpawnPositions[0].X, World.SpawnPositions[0].Z);
            int minSpawnDistSquared = 8 * 8;
            int maxTries = 10;
            Faction faction = World.Factions[playerIndex];
            int team = faction.Team;
            List<Point2> buildableTiles = World.BuildableAreaList.ToList();

            if (!allowInsideEnemyTerritory)
            {
                var enemyTeams = World.Teams.Where(t => t.Key != team);
                // Unless allowed, tiles inside any other team's territory are dropped before
                // drawing.
                buildableTiles.RemoveAll(t => enemyTeams.Any(et => et.Value.Territory.IsInTerritory(t)));
            }

            for (int i = 0; i < maxTries; i++)
            {
                Point2 spawnPoint;
                int index = World.Random.Next(buildableTiles.Count);
                spawnPoint = buildableTiles[index];
                buildableTiles.RemoveAt(index);
                // Squared comparison against 64. For example, an offset of (5,6) gives 61 and is
                // rejected, while (6,6) gives 72 and is accepted.
                if ((corner - spawnPoint).LengthSquared() >= minSpawnDistSquared)
                {
                    int error = faction.Army.CanBuild(structureData, spawnPoint);
                    // Unlike the in-territory helpers, MustBuildOnMineral is not tolerated here,
                    // so structures that need a mineral are never placed by this search.
                    if (Bitwise.HasOnly(error, Army.BuildResponse.Valid | Army.BuildResponse.NotAllowed | Army.BuildResponse.NeedFood | Army.BuildResponse.OutsideTerritory))
                    {
                        if (!structureData.Tiles.Any(tile => World.GetActors(spawnPoint + tile).Count > 0) && !AnyEnemiesInRange(team, spawnPoint, structureData.GetAttackRange()))
                        {
                            return spawnPoint;
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Same 10-draw search as the overload above, minus tiles within avoidDist of each avoid
        /// point. Enemy territory is not filtered out here.
        /// </summary>
        protected Point2? FindSpawnPositionsForInitialDefense(StructureData structureData, int playerIndex, List<Point2> avoidPos, int avoidDist)
        {
            Point2 corner = new Point2(World.SpawnPositions[0].X, World.SpawnPositions[0].Z);
            int minSpawnDistSquared = 8 * 8;
            int maxTries = 10;
            Faction faction = World.Factions[playerIndex];
            int team = faction.Team;
            List<Point2> buildableTiles = World.BuildableAreaList.ToList();
            foreach (Point2 pos in avoidPos)
            {
                ArmadaData.Utils.JaggedRadiusLoop(pos, avoidDist, (x, z) =>
                {
                    if (World.IsInWorld(x, z) && World.BuildableArea[x, z])
                    {
                        buildableTiles.Remove(new Point2(x, z));
                    }
                });
            }

            for (int i = 0; i < maxTries; i++)
            {
                Point2 spawnPoint;
                int index = World.Random.Next(buildableTiles.Count);
                spawnPoint = buildableTiles[index];
                buildableTiles.RemoveAt(index);
                if ((corner - spawnPoint).LengthSquared() >= minSpawnDistSquared)
                {
                    int error = faction.Army.CanBuild(structureData, spawnPoint);
                    if (Bitwise.HasOnly(error, Army.BuildResponse.Valid | Army.BuildResponse.NotAllowed | Army.BuildResponse.NeedFood | Army.BuildResponse.OutsideTerritory))
                    {
                        if (!structureData.Tiles.Any(tile => World.GetActors(spawnPoint + tile).Count > 0) && !AnyEnemiesInRange(team, spawnPoint, structureData.GetAttackRange()))
                        {
                            return spawnPoint;
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// While the player's food is above threshold, one food spoils every _foodSpoilTime
        /// seconds. The onset sound and voice line play only on the first frame of each spoiling
        /// stretch. Falling back to the threshold or below resets the flag, so the next crossing
        /// announces it again.
        /// </summary>
        protected void SpoilFood(FInt dt, int threshold)
        {
            //spoil food if we have too much

            if (_playerArmy.Food > threshold)
            {
                if (!_foodSpoiling)
                {
                    //just started spoiling
                    AudioManager.Use.PlayCue("event:/sfx/general/food_spoil_onset");
                    _playerArmy.Commander.VoiceOver.Speak(LocString.VO_FoodSpoiling, DialogType.CommanderBarkAlert);
                }
                _foodSpoiling = true;

                FoodSpoilTimer -= dt;
                // FoodSpoilTimer starts at 0, so the first food is lost on the first frame over
                // the threshold. With the default 0.1 seconds, about ten food per second are lost.
                if (FoodSpoilTimer <= 0)
                {
                    _foodSpoiled += 1;
                    _playerArmy.Food -= 1;
                    FoodSpoilTimer = _foodSpoilTime;
                    AudioManager.Use.PlayCue("event:/sfx/general/food_spoil_tick");
                }
            }
            else
            {
                _foodSpoiling = false;
            }
        }

        /// <summary>
        /// Sets the stored food of every farmland mineral in the world to the same amount.
        /// </summary>
        protected void SetFarmStartingFood(FInt food)
        {
            foreach (Mineral mineral in _session.World.EntityMinerals)
            {
                if (mineral.GetData() == DataSet.Active.FarmlandData)
                {
                    mineral.Minerals = food;
                }
            }
        }

        protected void MakeRecruitable(Buildable b)
        {
            b.MakeRecruitable();
        }

        /// <summary>
        /// Handles a recruit request, where the sender is the recruiting actor. If that actor's
        /// faction can pay the recruit's sell cost, or has infinite food, the recruit changes owner
        /// and gets effects. The matching deck card is added, and the cost is shown as floating
        /// text. Otherwise an error line and an invalid-build sound play, and the recruit is left
        /// as it was.
        /// </summary>
        protected virtual void OnRecruit(object sender, Buildable recruit)
        {
            Actor recruiter = sender as Actor;
            FInt cost = recruit.GetSellCost();
            if (recruiter.Faction.Food >= cost || recruiter.Faction.InfiniteFood)
            {
                // Brief invincibility so the new recruit is not killed during the handover.
                recruit.InvincibleTimer = 1;

                // Food is subtracted even when the faction has infinite food.
                recruiter.Faction.Food -= cost;
                recruit.SetPlayerIndex(recruiter.PlayerIndex);
                recruit.CanRecruit = false;
                recruit.RemoveAttachedParticles();
                recruit.ExecuteEvent(EventType.OnSalute, null);
                // The cue is chosen by priority: commander first, then the production facility's
                // tier from 1 to 3. Recruits without a facility and not commanders play no recruit
                // cue.
                StructureData revive = (recruit as Actor).GetData().ProductionFacility;
                if ((recruit as Actor).GetData().IsCommander)
                    AudioManager.Use.PlayCue("event:/sfx/story/general/recruit_group");
                else if (revive?.Tier == 1)
                    AudioManager.Use.PlayCue("event:/sfx/story/general/recruit_t1");
                else if (revive?.Tier == 2)
                    AudioManager.Use.PlayCue("event:/sfx/story/general/recruit_t2");
                else if (revive?.Tier == 3)
                    AudioManager.Use.PlayCue("event:/sfx/story/general/recruit_t3");

                if (revive != null)
                {
                    if (revive.CanBeInDeck)
                    {
                        // Faction is read after SetPlayerIndex, so the card check uses the
                        // recruit's new owner. A card is added only when the facility may be in a
                        // deck and is not already there.
                        if (!recruit.Faction.Deck.ContainsCard(revive))
                        {
                            recruit.Faction.Deck.AddCard(revive);
                        }
                    }
                }
                // A free recruit shows no text. For example, a cost of 5 shows "-5" over the
                // recruiter.
                if (cost > 0)
                {
                    World.Events.HUDTextEvents.FireEvent(this, 
                        new WorldEvents.EventArgsHUDText() {
                            PlayerIndex = recruiter.PlayerIndex, 
                            Entity = recruiter, 
                            Text = "-" + cost,
                            Color = GUIManager.GameTextColor }
                    );
                }
                recruiter.VoiceOver.Speak(LocString.VO_Recruit, DialogType.PersistentQuest);
                _session.World.Particles.CreateSystem("questcompleteemitter", recruit.WorldPosition.ToVector3(), 0, 0, null, Vector3.Zero);
            }
            else
            {
                recruiter.VoiceOver.Speak(LocString.VO_CantAffordRecruit, DialogType.CommanderBarkError);
                AudioManager.Use.PlayCue("event:/sfx/general/build_invalid");
            }
        }

        /// <summary>
        /// Adds a primary objective that shows the time left and completes once match time passes
        /// seconds. Its end callback then ends the session.
        /// </summary>
        protected void AddSurvivalObjective(string title, FInt seconds)
        {            
            // Taken before adding, so the update lambda refreshes the title of the objective at
            // the index the new one is expected to occupy.
            int objectiveIndex = ObjectivesPrimary.Count;

            AddPrimaryObjective(title,
                (state) =>
                {
                    // The title counts down. For example, seconds 300 at match time 254.3 leaves
                    // 45.7, shown as "0:46".
                    return GetTimerString(seconds - _session.MatchTime);
                },
                (dt) =>
                {
                    ObjectivesPrimary[objectiveIndex].UpdateTitle();
                    if (_session.MatchTime > seconds)
                    {
                        return ObjectiveState.Completed;
                    }

                    return ObjectiveState.InProgress;
                },
                (state) =>
                {
                    // On completion the session ends with team 0 as the winner, on failure with
                    // team 1.
                    GameResult result = new GameResult(state == ObjectiveState.Completed ? 0 : 1, World.Factions);
                    EndSession(result);
                });
        }

        /// <summary>
        /// Removes every entity of any kind on the size × size square. pos is the corner, and the
        /// square extends toward +X and +Z.
        /// </summary>
        protected void Flatten(Point2 pos, int size)
        {
            for (int x = 0; x < size; x++)
            {
                for (int z = 0; z < size; z++)
                {
                    Point2 p = new Point2(pos.X + x, pos.Z + z);
                    foreach (Entity entity in _session.World.GetEntitiesAtGridPosition(p))
                    {
                        entity.Remove();
                    }
                }
            }
        }

        /// <summary>
        /// Up to 1000 random buildable tiles are tried as the corner of a size × size square. Every
        /// tile must share the corner's elevation, lie outside the listed teams' territory and have
        /// buildable terrain. It may hold only decor that does not block movement. Returns false
        /// and Point2.Zero after 1000 misses.
        /// </summary>
        protected bool FindOpenPosition(out Point2 pos, List<int> avoidTerritory, int size)
        {
            int maxAttempts = 1000;
            for (int n = 0; n < maxAttempts; n++)
            {
                pos = World.BuildableAreaList[World.Random.Next(World.BuildableAreaList.Count)];
                // Keeps the square from reaching past the play area's right and bottom edges.
                if (pos.X <= World.PlayArea.Right - size && pos.Z <= World.PlayArea.Bottom - size)
                {
                    bool clear = true;
                    int level = World.GetElevation(pos);
                    for (int x = 0; x < size && clear; x++)
                    {
                        for (int z = 0; z < size && clear; z++)
                        {
                            Point2 p = new Point2(pos.X + x, pos.Z + z);
                            if (World.GetElevation(p) != level)
                            {
                                // The break leaves only the z loop. Setting clear also ends the x
                                // loop through its condition.
                                clear = false;
                                break;
                            }
                            if (avoidTerritory != null && World.Teams.Any(t => avoidTerritory.Contains(t.Key) && t.Value.Territory.IsInTerritory(p)))
                            {
                                clear = false;
                                break;
                            }
                            TerrainData td = World.GetTerrainData(p.X, p.Z);
                            if (td == null || !td.CanBuild)
                            {
                                clear = false;
                                break;
                            }
                            //make sure no obstacle decor is there
                            foreach (Entity entity in _session.World.GetEntitiesAtGridPosition(p))
                            {
                                // Any entity that is not decor, or any blocking decor, rejects the
                                // tile. A decor-only tile that does not block movement stays
                                // usable.
                                if (!(entity is Decor) || (entity as Decor).GetData().BlockMovement)
                                {
                                    clear = false;
                                    break;
                                }
                            }
                        }
                    }
                    if (clear)
                    {
                        return true;
                    }
                }
            }
            pos = Point2.Zero;
            return false;
        }

        /// <summary>
        /// Same search, but every tile of the square must be at least avoidDistance from
        /// avoidPosition. For example, with avoidDistance 10, a tile offset by (6,7) gives 85 &lt;
        /// 100 and is rejected.
        /// </summary>
        protected bool FindOpenPosition(out Point2 pos, Point2 avoidPosition, int avoidDistance, int size)
        {
            int maxAttempts = 1000;
            for (int n = 0; n < maxAttempts; n++)
            {
                pos = World.BuildableAreaList[World.Random.Next(World.BuildableAreaList.Count)];
                if (pos.X <= World.PlayArea.Right - size && pos.Z <= World.PlayArea.Bottom - size)
                {
                    bool clear = true;
                    int level = World.GetElevation(pos);
                    for (int x = 0; x < size && clear; x++)
                    {
                        for (int z = 0; z < size && clear; z++)
                        {
                            Point2 p = new Point2(pos.X + x, pos.Z + z);
                            if ((avoidPosition - p).LengthSquared() < avoidDistance * avoidDistance)
                            {
                                clear = false;
                                break;
                            }
                            if (World.GetElevation(p) != level)
                            {
                                clear = false;
                                break;
                            }
                            TerrainData td = World.GetTerrainData(p.X, p.Z);
                            if (td == null || !td.CanBuild)
                            {
                                clear = false;
                                break;
                            }
                            //make sure no obstacle decor is there
                            foreach (Entity entity in _session.World.GetEntitiesAtGridPosition(p))
                            {
                                if (!(entity is Decor) || (entity as Decor).GetData().BlockMovement)
                                {
                                    clear = false;
                                    break;
                                }
                            }
                        }
                    }
                    if (clear)
                    {
                        return true;
                    }
                }
            }
            pos = Point2.Zero;
            return false;
        }

        /// <summary>
        /// Same search, but every tile of the square must lie in insideRect. XNA's
        /// Rectangle.Contains treats the right and bottom edges as exclusive.
        /// </summary>
        protected bool FindOpenPosition(out Point2 pos, int size, Rectangle insideRect)
        {
            int maxAttempts = 1000;
            for (int n = 0; n < maxAttempts; n++)
            {
                pos = World.BuildableAreaList[World.Random.Next(World.BuildableAreaList.Count)];
                if (pos.X <= World.PlayArea.Right - size && pos.Z <= World.PlayArea.Bottom - size)
                {
                    bool clear = true;
                    int level = World.GetElevation(pos);
                    for (int x = 0; x < size && clear; x++)
                    {
                        for (int z = 0; z < size && clear; z++)
                        {
                            Point2 p = new Point2(pos.X + x, pos.Z + z);
                            if (!insideRect.Contains(p.X, p.Z))
                            {
                                clear = false;
                                break;
                            }
                            if (World.GetElevation(p) != level)
                            {
                                clear = false;
                                break;
                            }
                            TerrainData td = World.GetTerrainData(p.X, p.Z);
                            if (td == null || !td.CanBuild)
                            {
                                clear = false;
                                break;
                            }
                            //make sure no obstacle decor is there
                            foreach (Entity entity in _session.World.GetEntitiesAtGridPosition(p))
                            {
                                if (!(entity is Decor) || (entity as Decor).GetData().BlockMovement)
                                {
                                    clear = false;
                                    break;
                                }
                            }
                        }
                    }
                    if (clear)
                    {
                        return true;
                    }
                }
            }
            pos = Point2.Zero;
            return false;
        }

        /// <summary>
        /// Builds a 5 × 5 camp centred on pos. Barbed wire sits at the middle of each side,
        /// barriers fill the rest of the border, and an optional guard stands in the centre.
        /// Captives stand on the inner ring. Guard, wire and captives share one group, which
        /// OnUnitDeath uses to free the captives when the guard dies. The barrier decor has no
        /// group. Returns the guard, or null.
        /// </summary>
        protected Buildable CreatePrisonCamp(Point2 pos, ActorData prisoner, int numPrisoners, BuildableData guardType, int guardFaction)
        {
            //the prisoner and barrels should all be part of the same group so that they go into the defense script and attack together
            string group = "camp_" + pos.X + "_" + pos.Z;
            //the prisoner is always in the center of a 5x5
            pos.X -= 2;
            // From here on pos is the camp's corner, so the offsets below run from 0 to 4.
            pos.Z -= 2;
            SpawnStructure("structure_barbedwire", pos + new Point2(2, 0), guardFaction, true, true, group);
            SpawnStructure("structure_barbedwire", pos + new Point2(2, 4), guardFaction, true, true, group);
            SpawnStructure("structure_barbedwire", pos + new Point2(0, 2), guardFaction, true, true, group);
            SpawnStructure("structure_barbedwire", pos + new Point2(4, 2), guardFaction, true, true, group);
            SpawnDecor("autumn_barrier_a", pos + new Point2(0, 0), guardFaction);
            SpawnDecor("autumn_barrier_a", pos + new Point2(1, 0), guardFaction);
            SpawnDecor("autumn_barrier_a", pos + new Point2(3, 0), guardFaction);
            SpawnDecor("autumn_barrier_a", pos + new Point2(4, 0), guardFaction);
            SpawnDecor("autumn_barrier_a", pos + new Point2(4, 1), guardFaction);
            SpawnDecor("autumn_barrier_a", pos + new Point2(4, 3), guardFaction);
            SpawnDecor("autumn_barrier_a", pos + new Point2(4, 4), guardFaction);
            SpawnDecor("autumn_barrier_a", pos + new Point2(3, 4), guardFaction);
            SpawnDecor("autumn_barrier_a", pos + new Point2(1, 4), guardFaction);
            SpawnDecor("autumn_barrier_a", pos + new Point2(0, 4), guardFaction);
            SpawnDecor("autumn_barrier_a", pos + new Point2(0, 3), guardFaction);
            SpawnDecor("autumn_barrier_a", pos + new Point2(0, 1), guardFaction);

            Buildable result = null;
            if (guardType != null)
            {
                if (guardType is StructureData)
                {
                    result = SpawnStructure(guardType.GetName(), pos + new Point2(2, 2), guardFaction, true, true, group);
                }
                else
                {
                    result = CreateAndSpawnActor(guardType.GetName(), guardFaction, pos + new Point2(2, 2), group);
                }
                // Recording the guard lets OnUnitDeath recognise its death as the trigger for
                // releasing this camp.
                _guards.Add(result);
            }

            List<Point2> prisonerPositions = new List<Point2>
            {
                new Point2(1, 1),
                new Point2(2, 1),
                new Point2(3, 1),
                new Point2(3, 2),
                new Point2(3, 3),
                new Point2(2, 3),
                new Point2(1, 3),
                new Point2(1, 2)
            };

            if (prisoner != null)
            {
                for (int i = 0; i < numPrisoners; i++)
                {
                    // Each captive takes a distinct ring tile, drawn without replacement. The ring
                    // has eight tiles.
                    int index = _session.Random.Next(prisonerPositions.Count);
                    Point2 prisonerPos = prisonerPositions[index];
                    prisonerPositions.RemoveAt(index);
                    // Captives are neutral (-1). OnUnitDeath uses that index to pick them out from
                    // the guard's own units.
                    Actor captive = CreateAndSpawnActor(prisoner.GetName(), -1, pos + prisonerPos, group);
                    World.Particles.CreateSystem(ParticleSystemData.GetData("meatambientemitter"), Vector3.Zero, 0, 0, null, Vector3.Zero, captive);
                }
            }

            return result;
        }

        /// <summary>
        /// Makes one camp attempt per entry of prisonerTypes, counted at the start. Each attempt
        /// picks a random guard type and prisoner type, where Item1 is the captive count and Item2
        /// the actor type. It looks for a 7 × 7 open area outside playerTeam's territory. A failed
        /// attempt uses up its turn but keeps both types. Returns the centre of each camp built.
        /// </summary>
        protected List<Point2> CreatePrisonCampAnywhere(int playerTeam, int enemyFaction, List<Tuple<int, ActorData>> prisonerTypes, List<BuildableData> guardTypes)
        {
            List<Point2> result = new List<Point2>();

            for (int i = 0, prisonerCount = prisonerTypes.Count; i < prisonerCount; i++)
            {
                int guardIndex = _session.Random.Next(guardTypes.Count);
                int prisonerTypeIndex = _session.Random.Next(prisonerTypes.Count);
                Point2 pos;
                // The check uses the guard faction's team, so it is units of other teams, such as
                // the player's, near the centre within the guard's attack range that reject the
                // site.
                if (FindOpenPosition(out pos, new List<int> { playerTeam }, 7)
                    && !AnyEnemiesInRange(World.Factions[enemyFaction].Team, pos + new Point2(3, 3), guardTypes[guardIndex].GetAttackRange()))
                {
                    // The whole 7 × 7 area is cleared. Moving to its centre leaves a one-tile
                    // border around the 5 × 5 camp.
                    Flatten(pos, 7);
                    pos += new Point2(3, 3);
                    CreatePrisonCamp(pos, prisonerTypes[prisonerTypeIndex].Item2, prisonerTypes[prisonerTypeIndex].Item1, guardTypes[guardIndex], enemyFaction);
                    // Used guard and prisoner types are removed, so each is used by at most one
                    // camp. This changes the caller's lists.
                    guardTypes.RemoveAt(guardIndex);
                    prisonerTypes.RemoveAt(prisonerTypeIndex);
                    result.Add(pos);
                    // Applies pending additions and removals, so the next search sees this camp as
                    // occupied.
                    World.AddAndRemoveEntities();
                }
            }

            return result;
        }

        /// <summary>
        /// Same as the overload above, but camp squares must keep every tile at least avoidDist
        /// from avoidPos instead of avoiding a team's territory.
        /// </summary>
        protected List<Point2> CreatePrisonCampAnywhere(int playerTeam, int enemyFaction, Point2 avoidPos, int avoidDist, List<Tuple<int, ActorData>> prisonerTypes, List<BuildableData> guardTypes)
        {
            List<Point2> result = new List<Point2>();

            for (int i = 0, prisonerCount = prisonerTypes.Count; i < prisonerCount; i++)
            {
                int guardIndex = _session.Random.Next(guardTypes.Count);
                int prisonerTypeIndex = _session.Random.Next(prisonerTypes.Count);
                Point2 pos;
                if (FindOpenPosition(out pos, avoidPos, avoidDist, 7)
                    && !AnyEnemiesInRange(World.Factions[enemyFaction].Team, pos + new Point2(3, 3), guardTypes[guardIndex].GetAttackRange()))
                {
                    Flatten(pos, 7);
                    pos += new Point2(3, 3);
                    CreatePrisonCamp(pos, prisonerTypes[prisonerTypeIndex].Item2, prisonerTypes[prisonerTypeIndex].Item1, guardTypes[guardIndex], enemyFaction);
                    guardTypes.RemoveAt(guardIndex);
                    prisonerTypes.RemoveAt(prisonerTypeIndex);
                    result.Add(pos);
                    World.AddAndRemoveEntities();
                }
            }

            return result;
        }
        /// <summary>
        /// Counts only the player's sales. The loss is cost minus refund; for example, a unit
        /// costing 8 that sells for 4 adds 4.
        /// </summary>
        protected virtual void OnUnitSold(object sender, Buildable unit)
        {
            if (_playerArmy == unit.Faction)
            {
                if (unit is Actor)
                    _foodLost += (unit as Actor).GetData().GetProductionCost() - unit.GetSellCost();
                else
                    _foodLost += (unit as Structure).GetData().BuildCost - unit.GetSellCost();
            }
        }

        /// <summary>
        /// A player death adds the unit's full cost to _foodLost. If the dead unit is a recorded
        /// camp guard, the rest of its group is processed. Neutral captives pass to
        /// _prisonerFaction with two seconds of invincibility and effects, and units owned by the
        /// guard's player are destroyed.
        /// </summary>
        protected virtual void OnUnitDeath(object sender, Buildable unit)
        {
            if (_playerArmy == unit.Faction)
            {
                if (unit is Actor)
                    _foodLost += (unit as Actor).GetData().GetProductionCost();
                else
                    _foodLost += (unit as Structure).GetData().BuildCost;
            }

            if (unit.Group != null && _guards.Contains(unit))
            {
                IEnumerable<GameplayEntity> group = GetGroup(unit.Group);
                // The cue and voice line play once per freed camp, only when captives go to the
                // player and the group still has members.
                if (_prisonerFaction == 0 && group.Count() > 0)
                {
                    AudioManager.Use.PlayCue("event:/sfx/general/build_pre_small");
                    _playerArmy.Commander.VoiceOver.Speak(LocString.VO_Recruit, DialogType.PersistentQuest);
                }
                foreach (GameplayEntity entity in group)
                {
                    if (entity != unit)
                    {
                        if (entity.PlayerIndex == -1)
                        {
                            entity.RemoveAttachedParticles();
                            entity.SetPlayerIndex(_prisonerFaction);
                            (entity as Buildable).InvincibleTimer = 2.0;
                            _session.World.Particles.CreateSystem("questcompleteemitter", Vector3.Zero, 0, 0, null, Vector3.Zero, entity);
                            entity.ExecuteEvent(EventType.OnSalute, null);
                            if (_prisonerFaction == 0)
                            {
                                Actor a = entity as Actor;
                                // The deck is checked for the captive's own data, but the card
                                // added is its production facility.
                                if (a != null && !_playerArmy.Deck.ContainsCard(a.GetData()))
                                {
                                    StructureData data = (entity as Actor).GetData().ProductionFacility;
                                    _playerArmy.Deck.AddCard(data);
                                }
                            }
                        }
                        else if (entity.PlayerIndex == unit.PlayerIndex)
                        {
                            // The camp's barbed wire shares the guard's owner, so it is destroyed
                            // here with environment damage, which opens the camp.
                            entity.Die(null, ArmadaData.WeaponData.DamageType.ENVIRONMENT);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Decorates the 5 × 5 square whose corner is pos. The square gets one furniture piece,
        /// parts on the inner tiles, and loose clutter scattered at fractional offsets. A merchant
        /// actor is placed on one edge and a meat position on the adjacent edge. Pending entities
        /// are flushed first and after key spawns, so the blocking checks see decor placed just
        /// before.
        /// </summary>
        protected void CreateMarketStall(int faction, string guard, string groupName, Point2 pos, out Point2 meatPos, out Actor merchant)
        {
            _session.World.AddAndRemoveEntities();
            List<string> furnituresList = new List<string>
            {
                "autumn_supplytent_empty",
                "autumn_supplytent1",
                "autumn_supplytent2",
                "autumn_supplytent3",
                "autumn_supplies2x2_1",
                "autumn_supplies2x2_2",
                "autumn_tent1",
                "desert_bonepile2x2_1",
                "autumn_tent2",
                "autumn_tent2",
                "desert_yurt1",
                "desert_yurt2"
            };

            List<string> partsList = new List<string>
            {
                "desert_barrels",
                "desert_barrels",
                "desert_mapcraterifle",
                "desert_supplies1x1_1",
                "desert_supplies1x1_2",
                "desert_supplies1x1_3",
                "autumn_choppedwood1",
                "autumn_choppedwood2",
                "autumn_stlmnt_well",
                "autumn_stlmnt_waterpump",
                "desert_bonepile1x1_1",
                "desert_bonepile1x1_2",
                "autumn_stlmnt_shed1",
                "autumn_stlmnt_shed2"
            };

            List<string> otherList = new List<string>
            {
                "autumn_stlmnt_grate",
                "autumn_stlmnt_floorhatch",
                "desert_dirtbits",
                "desert_dirtbits",
                "desert_dirtbits",
                "desert_dirtbits",
                "desert_dirtbits",
                "desert_rocks",
                "desert_rocks",
                "desert_rocks",
                "desert_rocks",
                "desert_singlebones",
                "desert_singlebones",
                "desert_singlebones",
                "autumn_deadplanks",
                "autumn_deadplanks",
                "autumn_deadplanks",
                "autumn_loosebones",
                "autumn_loosebones",
                "autumn_loosebones",
                "autumn_loosebones"
            };

            List<string> groundList = new List<string>
            {
                "bottle_green",
                "bottle_purple",
                "bottle_green",
                "bottle_purple",
                "bottle_green",
                "bottle_purple",
                "desert_dirtbits",
                "desert_dirtbits",
                "desert_dirtbits",
                "desert_dirtbits",
                "desert_rocks",
                "desert_rocks",
                "desert_rocks",
                "desert_rocks",
                "desert_singlebones",
                "desert_singlebones",
                "desert_singlebones"
            };

            string furniture = furnituresList[_session.Random.Next(furnituresList.Count)];
            // Furniture goes on one of the inner tiles from (1,1) to (2,2).
            Decor d = SpawnDecor(furniture, pos + new Point2(1 + _session.Random.Next(2), 1 + _session.Random.Next(2)), faction);
            d.Angle = _session.Random.Next(2);

            _session.World.AddAndRemoveEntities();

            for (int i = 1; i < 4; i++)
            {
                for (int j = 1; j < 4; j++)
                {
                    Point2 p = new Point2(pos.X + i, pos.Z + j);
                    if (_session.Random.Next(1) == 0)
                    {
                        // A part is placed only where no movement-blocking decor already stands,
                        // such as the furniture. Parts are drawn without replacement from a list
                        // of 14, which covers all nine inner tiles.
                        if (_session.World.GetDecor(p).Count(decor => decor.BlockMovement()) == 0)
                        {
                            int index = _session.Random.Next(partsList.Count);
                            string part = partsList[index];
                            partsList.RemoveAt(index);
                            d = SpawnDecor(part, p, faction);
                            d.Angle = _session.Random.Next(2);
                            _session.World.AddAndRemoveEntities();
                        }
                    }
                }
            }

            for (int i = 0; i < _session.Random.Next(5); i++)
            {
                int index = _session.Random.Next(otherList.Count);
                string other = otherList[index];
                otherList.RemoveAt(index);
                d = SpawnDecor(other, pos, faction);
                d.Angle = _session.Random.Next(2);
                // Clutter is moved to a random point within 5 tiles of pos on X and Z, keeping its
                // spawned height.
                d.WorldPosition = new FPoint(pos.X + _session.Random.NextDouble() * 5, d.WorldPosition.Y, pos.Z + _session.Random.NextDouble() * 5);
            }

            for (int i = 0; i < _session.Random.Next(5); i++)
            {
                int index = _session.Random.Next(groundList.Count);
                string ground = groundList[index];
                groundList.RemoveAt(index);
                d = SpawnDecor(ground, pos, faction);
                d.Angle = _session.Random.Next(2);
                d.WorldPosition = new FPoint(pos.X + _session.Random.NextDouble() * 5, d.WorldPosition.Y, pos.Z + _session.Random.NextDouble() * 5);
            }

            meatPos = pos;
            Point2 merchPos;
            // A coin flip decides the layout. Either the merchant stands on the right edge (X + 4)
            // and the meat goes on the bottom edge (Z + 4), or the other way round.
            if (_session.Random.NextBool())
            {
                merchPos = new Point2(pos.X + 4, _session.Random.Next(4) + pos.Z);
                // Up to 10 tries for a meat tile that ground units can reach. If none qualifies,
                // the last tile tried is kept.
                for (int i = 0; i < 10; i++)
                {
                    meatPos = new Point2(_session.Random.Next(5) + pos.X, pos.Z + 4);
                    if (_session.World.CanTraverseGround(meatPos))
                    {
                        break;
                    }
                }
            }
            else
            {
                merchPos = new Point2(_session.Random.Next(4) + pos.X, pos.Z + 4);
                for (int i = 0; i < 10; i++)
                {
                    meatPos = new Point2(pos.X + 4, _session.Random.Next(5) + pos.Z);
                    if (_session.World.CanTraverseGround(meatPos))
                    {
                        break;
                    }
                }
            }

            merchant = CreateAndSpawnActor(guard, faction, merchPos, groupName);
            World.AddAndRemoveEntities();
        }

        /// <summary>
        /// Rounds up to whole seconds and formats as minutes and seconds. For example, 65.2 becomes
        /// 66 seconds, shown as "1:06".
        /// </summary>
        protected static string GetTimerString(FInt time)
        {
            TimeSpan span = new TimeSpan(FInt.Ceiling(time) * TimeSpan.TicksPerSecond);
            return span.ToString(@"m\:ss");
        }

        /// <summary>
        /// Completes once player 0 has been starving for at least the data set's StarvationTime.
        /// </summary>
        protected ObjectiveState Eval_StarvePlayerOnly(FInt dt)
        {
            if (Starvation.ContainsKey(0) && Starvation[0].IsStarving && Starvation[0].Progress >= DataSet.Active.BalanceData.StarvationTime)
            {
                return ObjectiveState.Completed;
            }
            return ObjectiveState.InProgress;
        }

        /// <summary>
        /// Marks the result heroic if CompleteHeroic ran. On a local win, the mission's save key is
        /// unlocked when one is set. Any result other than a win records this mission's description
        /// in HubScript.FailedMission.
        /// </summary>
        public virtual void OnSessionEnded(object sender, GameResult result)
        {
            if (_heroicAchieved)
            {
                result.HeroicAchieved = true;
            }

            //If we won, unlock next campaign mission, and unlock the playable mission
            if (result.GetLocalWinState() == GameResult.WinState.WIN && _session.Description.SaveKey != null)
            {
                SaveData.Unlock(_session.Description.SaveKey.Value);
            }

            if (result.GetLocalWinState() != GameResult.WinState.WIN)
            {
                HubScript.FailedMission = _session.Description;
            }
        }

        /// <summary>
        /// Only finished campfires trigger the recruit handover. They are passed spawnWave = true.
        /// </summary>
        private void OnBuildStructureComplete(object sender, Buildable structure)
        {
            if (structure.GetData() == DataSet.Active.CampfireData)
            {
                CampfireComplete(structure, true);
            }
        }

        /// <summary>
        /// Looks up the recruits registered for the mineral under the campfire. If at least one is
        /// still neutral, every recruit in that list becomes the builder's, including any already
        /// owned. A production card is added only if it may be in a deck, is not already there, and
        /// no existing card already produces this actor.
        /// </summary>
        protected virtual void CampfireComplete(Buildable structure, bool spawnWave)
        {
            if (_recruits.TryGetValue(World.GetMineral(structure.GridPosition), out List<Actor> value))
            {
                if (value.Count(r => r.PlayerIndex == -1) > 0)
                {
                    int foodRecovered = 0;
                    foreach (Actor recruit in value)
                    {
                        recruit.SetPlayerIndex(structure.PlayerIndex);
                        foodRecovered += recruit.GetData().GetProductionCost();
                        _session.World.Particles.CreateSystem("questcompleteemitter", Vector3.Zero, 0, 0, null, Vector3.Zero, recruit);
                        StructureData reviveBuilding = recruit.GetData().ProductionFacility;
                        if (reviveBuilding != null && reviveBuilding.CanBeInDeck && !recruit.Faction.Deck.ContainsCard(reviveBuilding)
                            && !recruit.Faction.Deck.Cards.Any(c => { BehaviorDataProduction b = c.Data.GetBehavior<BehaviorDataProduction>(); return b?.GetProductionData() == recruit.GetData(); }))
                        {
                            recruit.Faction.Deck.AddCard(reviveBuilding);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Pairs free campsites with recruit types at random, removing both from their lists so
        /// each is used once. For each pair it spawns Item1 neutral actors of type Item2 and
        /// registers them under the site for CampfireComplete. It stops when either list runs out.
        /// </summary>
        protected void AddCampfireRecruits(List<Tuple<int, string>> recruitTypes)
        {
            MineralData campsiteData = MineralData.GetData("campsite");
            List<Mineral> campsites = _session.World.EntityMinerals.Where(m => m.GetData() == campsiteData && World.GetStructure(m.GridPosition) == null && !m.IsRemoving()).ToList();
            while (campsites.Count > 0 && recruitTypes.Count > 0)
            {
                // The twelve tiles bordering the square from (-1,-1) to (2,2), which rings a 2 × 2
                // campsite. Drawing without replacement gives every recruit at a site its own
                // tile.
                List<Point2> offsets = new List<Point2>
                {
                    new Point2(-1, -1),
                    new Point2(-1, 0),
                    new Point2(-1, 1),
                    new Point2(-1, 2),
                    new Point2(0, 2),
                    new Point2(1, 2),
                    new Point2(2, 2),
                    new Point2(2, 1),
                    new Point2(2, 0),
                    new Point2(2, -1),
                    new Point2(1, -1),
                    new Point2(0, -1)
                };
                List<Actor> recruits = new List<Actor>();
                Mineral site = GameUtils.SelectRandomAndRemove(World.Random, campsites);
                Tuple<int, string> spawn = GameUtils.SelectRandomAndRemove(World.Random, recruitTypes);
                _recruits.Add(site, recruits);
                for (int n = 0; n < spawn.Item1; n++)
                {
                    Point2 p = GameUtils.SelectRandomAndRemove(World.Random, offsets);
                    recruits.Add(CreateAndSpawnActor(spawn.Item2, -1, site.GridPosition + p));
                }
            }
        }

        /// <summary>
        /// First, if the player has no living, fully built refinery, the whole player faction dies.
        /// The objective then completes when every living faction is on one team, or when none is
        /// alive. For example, living factions on teams 0 and 1 keep it in progress.
        /// </summary>
        protected ObjectiveState Eval_DestroyPlayerHQs(FInt dt)
        {
            //kill player if their refinery is destroyed and a townhall doesn't exist
            if (!World.EntityStructures.Any(a => a.GetData().Refinery && a.Faction == _playerArmy && a.BuildProgress >= a.GetData().BuildTime && a.Alive))
            {
                _playerArmy.Die();
            }

            int factions = 0;
            int firstTeam = 0;
            foreach (Faction f in World.Factions.Values)
            {
                if (!f.Alive)
                {
                    continue;
                }
                if (factions == 0)
                {
                    firstTeam = f.Team;
                }
                factions++;
                if (f.Team != firstTeam)
                {
                    return ObjectiveState.InProgress;
                }
            }

            return ObjectiveState.Completed;
        }

        /// <summary>
        /// Collects one buildable tile per column or row along each play-area edge. Each scan walks
        /// inward from the edge by at most maxDistFromEdge tiles and takes the first buildable tile
        /// it meets. The outer loops skip the first and last column or row of each side.
        /// </summary>
        protected List<Point2> GetEdgeOfMapSpawnPositions(int maxDistFromEdge = 200)
        {
            List<Point2> edge = new List<Point2>();
            // Top edge: for each column, the scan steps down from the top.
            for (int x = World.PlayArea.X + 1; x <= World.PlayArea.Right - 1; x++)
            {
                for (int z = World.PlayArea.Y; z <= World.PlayArea.Bottom && z <= World.PlayArea.Y + maxDistFromEdge; z++)
                {
                    if (World.BuildableArea[x, z])
                    {
                        edge.Add(new Point2(x, z));
                        break;
                    }
                }
            }
            // Right edge: for each row, the scan steps left from the right.
            for (int z = World.PlayArea.Y + 1; z <= World.PlayArea.Bottom - 1; z++)
            {
                for (int x = World.PlayArea.Right; x >= World.PlayArea.X && x >= World.PlayArea.Right - maxDistFromEdge; x--)
                {
                    if (World.BuildableArea[x, z])
                    {
                        edge.Add(new Point2(x, z));
                        break;
                    }
                }
            }
            // Bottom edge: for each column, the scan steps up from the bottom.
            for (int x = World.PlayArea.Right - 1; x >= World.PlayArea.X + 1; x--)
            {
                for (int z = World.PlayArea.Bottom; z >= World.PlayArea.Top && z >= World.PlayArea.Bottom - maxDistFromEdge; z--)
                {
                    if (World.BuildableArea[x, z])
                    {
                        edge.Add(new Point2(x, z));
                        break;
                    }
                }
            }
            // Left edge: for each row, the scan steps right from the left.
            for (int z = World.PlayArea.Bottom - 1; z >= World.PlayArea.Y + 1; z--)
            {
                for (int x = World.PlayArea.X; x <= World.PlayArea.Right && x <= World.PlayArea.X + maxDistFromEdge; x++)
                {
                    if (World.BuildableArea[x, z])
                    {
                        edge.Add(new Point2(x, z));
                        break;
                    }
                }
            }

            return edge;
        }

        /// <summary>
        /// Shows the HUD countdown only while currentTime lies strictly between minTime and
        /// maxTime, with the time left equal to maxTime - currentTime. For example, a window of 60
        /// to 90 at time 75 shows 15. Outside the window it clears the HUD timer, stops the
        /// countdown sound and returns false.
        /// </summary>
        protected bool ShowObjectiveHUDTimer(string text, FInt currentTime, FInt minTime, FInt maxTime, bool overrideStarving = true)
        {
            // The sound starts only when the shown text changes and no countdown cue is already
            // playing, so it is not restarted every frame.
            if (text != ObjectiveHUDText)
            {
                if (currentTime > minTime && currentTime < maxTime)
                {
                    if (_timerCue == null || _timerCue.Emitter == null || _timerCue.Emitter.HasFinished())
                    {
                        _timerCue = AudioManager.Use.PlayPersistentCue("event:/sfx/story/general/timer_countdown", 1f);
                    }
                }
            }

            if (currentTime > minTime && currentTime < maxTime)
            {
                ObjectiveHUDText = text;
                ObjectiveHUDTimer = maxTime - currentTime;
                ObjectiveHUDOverrideStarving = overrideStarving;
                return true;
            }
            else
            {
                ObjectiveHUDText = null;
                ObjectiveHUDTimer = 0;
                if (_timerCue != null && _timerCue.Emitter != null)
                {
                    _timerCue.Emitter.Stop();
                    _timerCue = null;
                }

                return false;
            }
        }

        /// <summary>
        /// Plays the feedback cue and a major completion effect attached to the player's commander.
        /// </summary>
        protected void MissionObjectiveSubSuccess()
        {
            AudioManager.Use.PlayCue("event:/sfx/story/general/tutorial_feedback");
            World.Particles.CreateSystem("questcompleteemittermajor", Vector3.Zero, 0, 0, null, Vector3.Zero, _playerArmy.Commander);
        }

        /// <summary>
        /// Records a heroic completion: the achievement, the heroic save key and the local flag.
        /// Reading HeroicKey.Value throws if the mission has no heroic key. It also grants the
        /// campaign-complete achievement once the campaign or every heroic is done.
        /// </summary>
        protected void CompleteHeroic(AchievementsManager.AchievementType achievement)
        {
            AchievementsManager.Use.CompleteAchievement(achievement);
            SaveData.Unlock(_session.Description.HeroicKey.Value);
            _heroicAchieved = true;

            AudioManager.Use.PlayCue("event:/sfx/story/general/objective_complete");

            // Results may not exist yet. In that case OnSessionEnded applies the flag later
            // through _heroicAchieved.
            if (_session.Results != null)
                _session.Results.HeroicAchieved = true;

            //Campaign is complete!
            if (SaveData.IsCampaignComplete() || AchievementsManager.Use.AllHeroicsUnlocked())
            {
                AchievementsManager.Use.CompleteAchievement(AchievementsManager.AchievementType.Campaign_Complete);
            }
        }

        /// <summary>
        /// Returns true while the player's commander is outside team 0's territory, and clears the
        /// hint first on every call. While the burrow-home posture is active, the delay is held at
        /// 3 seconds. After the burrow it counts down, and then the warp-home hint is shown. With
        /// the field starting at 0, a commander who walks out without burrowing sees the hint at
        /// once.
        /// </summary>
        protected bool DoBurrowHint(FInt dt)
        {
            ButtonHintText = null;
            //Check to see if we can do the burrow hint
            //First, if outside the territory, and not burrowing, be done with it.
            if (!World.Teams[0].Territory.IsInTerritory(_playerArmy.Commander.GridPosition))
            {
                if (!_playerArmy.Commander.IsPostureInactive(PostureType.BURROW_HOME))
                {
                    //Checks to see if we are just coming back from a burrow
                    _burrowHintTimer = 3;
                }
                else
                {
                    if (_burrowHintTimer > 0)
                    {
                        _burrowHintTimer -= dt;
                    }
                    else
                    {
                        ButtonHintText = Localization.Get(LocString.HUD_BurrowHome, "");
                        ButtonHintAction = GameActions.WarpHome;
                    }
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Unlocks the mission's save key. In a standard session without cheats, on a platform with
        /// story leaderboards, it packs time and score into one number, uploads it and stores both
        /// for FinalScore and FinalTime.
        /// </summary>
        protected void StoryModeWin()
        {
            SaveData.Unlock(_session.Description.SaveKey.GetValueOrDefault());

            if (_session.IsStandard && !_session.Rules.HasCheated && PlatformManager.Use.SupportsStoryModeLeaderboards())
            {
                int time = (int)(_session.MatchTime * 100);
                int timeMask = 0x1ffff; //131071 (2^17 - 1), 17 bits
                int foodMask = 0x3fff; //16383 (2^14 -1), thus 16383 food is max, 14 bits
                int score = (_playerArmy.NetWorth + (int)_playerArmy.Food);
                // Time takes the bits above the low 14, and the low 14 hold 16383 minus the score,
                // so less time and a higher score both lower the value. For example, 120 s (12000)
                // and a score of 500 give 12000 × 16384 + 15883 = 196623883.
                int leaderboardScore = (((MathHelper.Clamp(time, 0, timeMask) & timeMask) << 14) + ((MathHelper.Clamp(foodMask - score, 0, foodMask)) & foodMask));
                Network.PlatformLeaderboard.UploadScore(_session.Description.SaveKey.GetValueOrDefault().ToString(), leaderboardScore, new int[] { time, score }, Network.PlatformLeaderboard.UploadMethod.KeepBest);

                _storyModeScore = score;
                _storyModeTime = time;
            }
        }

        /// <summary>
        /// Seconds between losses of one spoiled food.
        /// </summary>
        protected FInt _foodSpoilTime = 0.1;
        public FInt FoodSpoilTimer = 0;
        protected FInt _foodSpoiled = 0;
        private bool _foodSpoiling;

        [Serializable]
        public class Merchant
        {
            public Actor Me;
            public Point2 MeatPos;
            public FInt Timer;
            public Structure Meat;
        }

        /// <summary>
        /// Cycles through weather phases. Timer counts down the current phase's seconds. On expiry
        /// the index advances (wrapping to 0 adds a day), the next phase's Time is added so
        /// overshoot carries over, weather blending starts and OnStart runs. The phase's Update
        /// callback runs every frame. The OnStart and Update actions are not serialized and must be
        /// set again after a load.
        /// </summary>
        [Serializable]
        public class DayNightCycle
        {
            [Serializable]
            public class Cycle
            {
                public DataReference<WeatherData> Weather;
                public int Time;
                [XmlIgnore] public Action OnStart;
                [XmlIgnore] public Action<FInt, World> Update;
            }

            public List<Cycle> Cycles;
            public int CycleIndex;
            public int Days;
            public FInt Timer;

            [XmlIgnore]
            public Rule RuleToUpdate = null;

            private bool _needsInit;

            /// <summary>
            /// XmlSerializer also builds objects through this parameterless constructor, so a
            /// loaded cycle restarts its current phase's full Time on the first Update.
            /// </summary>
            public DayNightCycle()
            {
                _needsInit = true;
            }

            public void Update(FInt dt, World world)
            {
                if (_needsInit)
                {
                    _needsInit = false;
                    Timer = Cycles[CycleIndex].Time;
                }
                Timer -= dt;
                if (Timer <= 0)
                {
                    CycleIndex = (CycleIndex + 1) % Cycles.Count;
                    // Adding rather than assigning keeps overshoot. For example, a Timer of -0.3
                    // with a next phase of 60 becomes 59.7. Only one phase is advanced per frame.
                    Timer += Cycles[CycleIndex].Time;
                    world.Weather.InterpolateTo(Cycles[CycleIndex].Weather.Data, 0.5);
                    world.Ambience.UpdateWeather();
                    if (CycleIndex == 0)
                    {
                        Days++;
                    }
                    if (Cycles[CycleIndex].OnStart != null)
                    {
                        Cycles[CycleIndex].OnStart();
                    }
                }
                if (Cycles[CycleIndex].Update != null)
                {
                    Cycles[CycleIndex].Update(dt, world);
                }

                if (RuleToUpdate != null)
                {
                    RuleToUpdate.UpdateTitle();
                }
            }
        }
    }
}
