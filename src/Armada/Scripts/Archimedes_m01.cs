/*
 * Runs a survival mission in which faction 0 must last _survivalTime seconds against timed enemy
 * structure waves, while a secondary objective counts lit campfires. StartOnce builds five
 * fortified camps on random campsite minerals, places the commanders and starting armies, and
 * tunes the music transitions. It reads _playerFaction, so it relies on PostLoad having set it.
 * Update refreshes the objective HUD and points factions 1 and 3 at random player structures every
 * 20 seconds. Every 45 seconds it has factions 2 and 3 spend a food budget that grows with match
 * time. Killing an enemy actor refunds its production cost to the player as food.
 */
using Microsoft.Xna.Framework;
using System.Collections.Generic;
using System;
using System.Linq;
using ArmadaData;

namespace Armada.Scripts
{
    public class Archimedes_m01 : MissionScript
    {
        private Faction _playerFaction;
        private List<Faction> _enemyFactions;

        /// <summary>
        /// Counts down in Update; each time it reaches zero or below, _waveTime is added back and
        /// factions 2 and 3 each spawn a wave. It is public, so outside code can set it to move the
        /// next wave.
        /// </summary>
        public FInt WaveTimer;
        /// <summary>
        /// Seconds until factions 1 and 3 are next sent at player structures: the first retarget
        /// comes after 5 s, then one every 20 s.
        /// </summary>
        private FInt _migrateTimer = 5;
        private FInt _waveTime = 45;

        // Map 1
        private FInt _incomeDelta = 1.5;

        /// <summary>
        /// Campsite minerals counted by the campfire objective. StartOnce replaces this empty list,
        /// so until then the objective title reads 0/0.
        /// </summary>
        private List<Mineral> _campfires = new List<Mineral>();
        /// <summary>
        /// How many entries in _campfires have a finished structure on their tile, recounted in
        /// Update while the secondary objective is in progress.
        /// </summary>
        private int _progress = 0;

        /// <summary>
        /// Length of the survival objective, and also the end of the HUD countdown shown in Update.
        /// </summary>
        private int _survivalTime = 360; // in seconds 
        /// <summary>
        /// For this many seconds of match time the music is forced to tier 3, both by
        /// MusicIntensityOverride and by GetSkirmishMusicTier.
        /// </summary>
        private int _intenseMusicTime = 20;

        public Archimedes_m01()
            : base()
        {
            AddSurvivalObjective(Localization.Get(ArmadaData.LocString.Mission_Objective_Survive), _survivalTime);

            // Secondary
            AddSecondaryObjective(Localization.Get(ArmadaData.LocString.Mission_Objective_LightCampfires),
                (state) => { return _progress.ToString() + "/" + _campfires.Count; },
                Eval_LightFires,
                Exec_LightFires);

            // Hidden
            AddHiddenObjective(Eval_DestroyPlayerHQs, Exec_DestroyHQs, true);

            Rules.Add(new Rule(Localization.Get(ArmadaData.LocString.Mission_Rule_AM_m01)));
        }

        public override void OnSessionEnded(object sender, GameResult result)
        {
            // StoryModeWin runs before the base handler, and only when the local player won.
            if (result.GetLocalWinState() == GameResult.WinState.WIN)
            {
                StoryModeWin();
            }

            base.OnSessionEnded(sender, result);
        }

        public override void PostLoad(Session session, World world)
        {
            base.PostLoad(session, world);

            // Initialize some references
            _playerFaction = World.Factions[0];
            // Every faction whose team differs from faction 0's, so the player and any allies are
            // left out.
            _enemyFactions = World.Factions.Values.Where(f => f.Team != _playerFaction.Team).ToList();

            RespawnTime = 3;
        }

        public override void StartOnce(SessionDescription description)
        {
            base.StartOnce(description);

            // Increase income scale with difficulty
            _incomeDelta = 1 + difficulty / 2;

            // Enemies get free food
            World.Factions[2].InfiniteFood = true;
            World.Factions[3].InfiniteFood = true;

            // Custom music settings for this mission
            SkirmishMusicTransitions[(int)MusicManager.SkirmishMusicTransition.T0to1] = 0.1f;
            SkirmishMusicTransitions[(int)MusicManager.SkirmishMusicTransition.T1to0] = 0f;
            SkirmishMusicTransitions[(int)MusicManager.SkirmishMusicTransition.T1to2] = 0.3f;
            SkirmishMusicTransitions[(int)MusicManager.SkirmishMusicTransition.T2to1] = 0.2f;
            SkirmishMusicTransitions[(int)MusicManager.SkirmishMusicTransition.T2to3] = 0.5f;
            SkirmishMusicTransitions[(int)MusicManager.SkirmishMusicTransition.T3to4] = 0.3f;
            SkirmishMusicTransitions[(int)MusicManager.SkirmishMusicTransition.T4to3] = 0.5f;
            SkirmishMusicTransitions[(int)MusicManager.SkirmishMusicTransition.T4to0] = 0.1f;

            // Initialize player base
            _campfires = _session.World.EntityMinerals.Where(m => m.GetData() == DataSet.Active.CampsiteData).ToList();
            // A second list of the same campsites. Picks are removed from this one, which leaves
            // _campfires whole for the objective count.
            var spawns = _session.World.EntityMinerals.Where(m => m.GetData() == DataSet.Active.CampsiteData).ToList();
            // Five campsites are drawn at random without repeats. The first one drawn becomes the
            // player's home camp.
            for (int i = 0; i < 5; i++)
            {
                // Create empty campfire
                var campfire = new Structure();
                // Creates a campfire for player 0 on the drawn campsite's tile. It then raises the
                // build-complete event, adds the campfire to the world and spawns it before
                // CampfireComplete.
                campfire.OnCreate(World, DataSet.Active.CampfireData, 0, GameUtils.SelectRandomAndRemove(World.Random, spawns).GridPosition, true);
                campfire.ExecuteEvent(EventType.OnBuildComplete, null);
                World.AddAndRemoveEntities();
                campfire.Spawn();
                CampfireComplete(campfire, false);
                if (i == 0) // In the initial center camp
                {
                    // Surround with warrens
                    SpawnStructure("warren_toad", campfire.GridPosition + new Point2(2, 0), 0, true, true, null, true);
                    SpawnStructure("warren_toad", campfire.GridPosition + new Point2(0, 2), 0, true, true, null, true);
                    SpawnStructure("warren_toad", campfire.GridPosition + new Point2(-2, 0), 0, true, true, null, true);
                    SpawnStructure("warren_toad", campfire.GridPosition + new Point2(0, -2), 0, true, true, null, true);
                }
                // Every camp, the home camp included, gets four machine guns at (-2,-2), (-2,3),
                // (3,-2) and (3,3), a square that reaches one tile further on the positive side.
                SpawnStructure("structure_machinegun", campfire.GridPosition + new Point2(-2, -2), 0, true, true, null, true);
                SpawnStructure("structure_machinegun", campfire.GridPosition + new Point2(-2, 3), 0, true, true, null, true);
                SpawnStructure("structure_machinegun", campfire.GridPosition + new Point2(3, -2), 0, true, true, null, true);
                SpawnStructure("structure_machinegun", campfire.GridPosition + new Point2(3, 3), 0, true, true, null, true);

                if (i == 0)
                {
                    // The player spawn sits at (2,2) from the home campfire, and the commander and
                    // the 400 food of starting toads appear there.
                    World.SpawnPositions[0] = campfire.GridPosition + new Point2(2, 2);
                }
            }
            SpawnCommanderAtPosition(0, World.GetWorldPosition(World.SpawnPositions[0]), true);

            // Initialize some defense without food
            SpawnActorGroup(0, 400, World.SpawnPositions[0], new List<ActorData>() { ActorData.GetData("toad") });

            // Territory is recomputed once all camps and their structures exist.
            World.UpdateTerritory();

            // Initialize enemy
            Point2 result_Enemy;
            FindOpenPosition(out result_Enemy, new List<int>() { 0 }, 0);
            World.SpawnPositions[2] = result_Enemy;
            SpawnCommanderAtPosition(2, World.GetWorldPosition(World.SpawnPositions[2]), true);
            // Faction 1's starting army starts at 2000 food and loses 200 per difficulty step,
            // floored at zero; difficulty 3 gives 1400.
            SpawnInitialActors(1, FInt.Max(0, 2000 - 200 * difficulty).IntValue, 3, new List<ActorData>() { ActorData.GetData("skunk"), ActorData.GetData("pigeon") });
            SpawnInitialActors(2, 200, 1, new List<ActorData>() { ActorData.GetData("squirrel") });
            SpawnInitialActors(3, 1200, 3, new List<ActorData>() { ActorData.GetData("squirrel"), ActorData.GetData("chameleon") });

            (_playerFaction.Commander.VoiceOver as ActorVOCommander).SuppressTooMuchFood = true;

            Singleton<MusicManager>.Use.PlayScore(MusicManager.ScoreEvents.Skirmish);
        }

        public override void Update(FInt dt)
        {
            base.Update(dt);

            // -1 is set once the first _intenseMusicTime seconds have passed.
            MusicIntensityOverride = _session.MatchTime < _intenseMusicTime ? 3 : -1;

            // Primary
            ObjectivesPrimary[0].UpdateTitle();

            // Secondary
            if (ObjectivesSecondary[0].State == ObjectiveState.InProgress)
            {
                // Update number of campfires
                _progress = _campfires.Count(m =>
                {
                    // A campfire counts as lit when a finished structure stands on its mineral's
                    // grid tile; a missing or unfinished structure does not count.
                    var s = _session.World.GetStructure(m.GridPosition);
                    return s != null && s.BuildComplete;
                });

                // Update the objective HUD
                ObjectivesSecondary[0].UpdateTitle();
            }

            // Timer
            ShowObjectiveHUDTimer(Localization.Get(ArmadaData.LocString.Mission_Objective_Survive), _session.MatchTime, _survivalTime - 10, _survivalTime, true);

            // Enemy Waves
            _migrateTimer -= dt;
            if (_migrateTimer <= 0)
            {
                // Adding 20 instead of resetting keeps the 20 s cadence even when dt pushed the
                // timer below zero.
                _migrateTimer += 20;

                // Any player-0 structure can be a target: campfires, warrens and machine guns
                // alike.
                var towers = World.EntityStructures.Where(t => t.PlayerIndex == 0).ToList();
                // With no player structures left, the retarget is skipped and rally points keep
                // their last values.
                if (towers.Count > 0)
                {
                    // Update spawn rally positions
                    foreach (var actor in World.EntityActors)
                    {
                        // Only factions 1 and 3 are redirected; faction 2's units keep their own
                        // rally points.
                        if (actor.PlayerIndex == 1 || actor.PlayerIndex == 3)
                        {
                            // Each actor draws its own random target, which spreads the attack
                            // across the camps.
                            var point = towers[World.Random.Next(towers.Count)].GridPosition;
                            actor.RallyPosition = World.GetWorldPosition(point);
                            actor.RallyPositionChanged = true;
                        }
                    }
                }
            }

            WaveTimer -= dt;
            if (WaveTimer <= 0)
            {
                WaveTimer += _waveTime;
                // The food budget starts at 60 and grows by _incomeDelta per match second, capped
                // at 240 for faction 2 and 180 for faction 3. With difficulty 2 the delta is 2, so
                // at 50 s both factions get 160, and from 90 s faction 2 stays at 240.
                SpawnWave(2, System.Math.Min(240, 60 + (int)(_session.MatchTime * _incomeDelta)));
                SpawnWave(3, System.Math.Min(180, 60 + (int)(_session.MatchTime * _incomeDelta)));
                // No spawn sound plays in the first five seconds, so a wave at session start is
                // silent.
                if (_session.MatchTime > 5)
                {
                    Singleton<AudioManager>.Use.PlayCue("event:/sfx/story/general/enemy_spawn");
                }
            }
        }

        /// <summary>
        /// Spends the food on structures drawn from the faction's own deck, placed anywhere and
        /// spawned already built.
        /// </summary>
        private void SpawnWave(int playerIndex, int food)
        {
            var faction = World.Factions[playerIndex];

            var cards = new List<StructureData>();
            foreach (var card in faction.Deck.Cards)
            {
                cards.Add(card.Data);
            }

            var list = SpawnDefensiveStructuresAnywhere(playerIndex, food, cards, spawnComplete: true);
        }

        protected override void OnUnitDeath(object source, Buildable unit)
        {
            base.OnUnitDeath(source, unit);

            // Only actors on another team pay out; structures and the player's own units give
            // nothing.
            if (unit.TeamIndex != _playerArmy.Team && unit is Actor)
            {
                // The player receives the dead unit's full production cost.
                _playerArmy.AddFood((unit as Actor).GetData().GetProductionCost(), unit);

                World.Particles.CreateSystem("unitsoldemitter", unit.WorldPosition.ToVector3(), 0, 0, null, Vector3.Zero);

                Singleton<AudioManager>.Use.PlayCue("event:/sfx/story/04_archimedes/kill_gulp");
            }
        }

        protected ObjectiveState Eval_LightFires(FInt dt)
        {
            // Because the check is >=, the objective also completes at once if no campsite
            // minerals were found.
            if (_progress >= _campfires.Count)
            {
                return ObjectiveState.Completed;
            }

            return ObjectiveState.InProgress;
        }

        protected void Exec_LightFires(ObjectiveState objectiveState)
        {
            Singleton<AudioManager>.Use.PlayCue(objectiveState == ObjectiveState.Completed ? "event:/sfx/story/general/heroic_complete" : "event:/sfx/story/general/heroic_failed");

            if (objectiveState == ObjectiveState.Completed)
            {
                CompleteHeroic(AchievementsManager.AchievementType.Archimedes_m01);
            }
        }

        public override int GetSkirmishMusicTier(Faction audioSourceFaction)
        {
            if (_session.MatchTime < _intenseMusicTime)
            {
                return 3;
            }
            // Past the opening, the tier rises every 90 s: at 200 s it is (110 / 90) + 1 = 2, and
            // from 270 s it is 3. Before 90 s the clamp holds it at 1.
            return ArmadaMathHelper.Clamp((int)((_session.MatchTime - 90) / 90) + 1, 1, 3);
        }
    }
}
