/*
 * Runs a cold survival mission that is won by gathering 2000 food. Every harvest event adds to
 * FoodGathered, and once the total is reached the primary objective ends the session as a win.
 * StartOnce sets up campfire recruits, lights four random campfires for the player, spawns the
 * commander and a small army, and scatters enemy machine guns. Update spawns an enemy defense wave
 * every 40 seconds from the enemy deck and keeps each enemy actor rallying toward one of the
 * player's spawn points. The heroic fails once the player owns any structure other than campfires
 * and barbed wire.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;
using Armada.Scripts;
using Armada.Utils;
using ArmadaData;

#endregion

namespace Armada.Scripts
{
    /// <summary>
    /// Quartermaster's first mission, Thin Ice.
    /// </summary>
    public class Quartermaster_m01 : MissionScript
    {
        private const int _rallyTime = 10;

        private const int _startingFires = 4;
        /// <summary>
        /// Maps each enemy unit to the player spawn point it is being sent toward; kept across
        /// frames so units don't switch targets on every update.
        /// </summary>
        private Dictionary<GameplayEntity, Buildable> _targets = new Dictionary<GameplayEntity, Buildable>();
        private List<Mineral> _campfires = new List<Mineral>();

        private StructureData _barbedWire;
        private int _foodToGather = 2000;

        public FInt FoodGathered = 0;
        private FInt _foodRateIncreasePerSecond = 0.1f;
        /// <summary>
        /// Starting at zero makes the very first Update spawn a wave.
        /// </summary>
        public FInt WaveTimer = 0;
        public FInt RallyTimer = 0;

        private const int _waveTime = 40;
        public Quartermaster_m01()
        {
            _barbedWire = StructureData.GetData("structure_barbedwire");

            AddHiddenObjective(Eval_DestroyPlayerHQs, Exec_DestroyHQs);
            // The progress delegate shows FoodGathered, and OnHarvest refreshes it.
            AddPrimaryObjective(Localization.Format(ArmadaData.LocString.Mission_Objective_HR_m05_heroic, _foodToGather.ToString()), state => FoodGathered.ToString(), Eval_CollectFood, Exec_CollectFood);
            AddSecondaryObjective(Localization.Get(ArmadaData.LocString.Mission_Objective_AM_m04_heroic), null, Eval_Secondary, Exec_Secondary);
            Rules.Add(new Rule(Localization.Get(ArmadaData.LocString.Mission_Rule_FreezeOutsideTerritory)));
        }

        public override void OnSessionEnded(object sender, GameResult result)
        {
            if (result.GetLocalWinState() == GameResult.WinState.WIN)
            {
                StoryModeWin();
            }

            base.OnSessionEnded(sender, result);
        }

        public override void PostLoad(Session session, World world)
        {
            base.PostLoad(session, world);

            // Campsite minerals; StartOnce picks the starting campfires from those not already
            // taken by recruits.
            _campfires = World.EntityMinerals.Where(m => m.GetData() == DataSet.Active.CampsiteData).ToList();

            World.Events.HarvestEvent.Listen(OnHarvest);
        }

        public override void StartOnce(SessionDescription description)
        {
            base.StartOnce(description);

            SkirmishMusicTransitions[(int)MusicManager.SkirmishMusicTransition.T0to1] = 0.1f;
            SkirmishMusicTransitions[(int)MusicManager.SkirmishMusicTransition.T1to0] = 0.1f;
            SkirmishMusicTransitions[(int)MusicManager.SkirmishMusicTransition.T1to2] = 0.35f;
            SkirmishMusicTransitions[(int)MusicManager.SkirmishMusicTransition.T2to1] = 0.17f;
            SkirmishMusicTransitions[(int)MusicManager.SkirmishMusicTransition.T2to3] = 0.5f;
            SkirmishMusicTransitions[(int)MusicManager.SkirmishMusicTransition.T3to4] = 0.45f;
            SkirmishMusicTransitions[(int)MusicManager.SkirmishMusicTransition.T4to3] = 0.50f;
            SkirmishMusicTransitions[(int)MusicManager.SkirmishMusicTransition.T4to0] = 0.1f;


            Cold = true;
            World.Factions[1].InfiniteFood = true;

            // Counts truncate (3 - difficulty) or (4 - difficulty): at difficulty 1 that is two
            // skunks, two ferrets and three squirrels for each of the five squirrel entries.
            AddCampfireRecruits(new List<Tuple<int, string>>
            {
                new Tuple<int, string>((3-difficulty).IntValue, "skunk"),
                new Tuple<int, string>((3-difficulty).IntValue, "ferret"),
                new Tuple<int, string>((4-difficulty).IntValue, "squirrel"),
                new Tuple<int, string>((4-difficulty).IntValue, "squirrel"),
                new Tuple<int, string>((4-difficulty).IntValue, "squirrel"),
                new Tuple<int, string>((4-difficulty).IntValue, "squirrel"),
                new Tuple<int, string>((4-difficulty).IntValue, "squirrel")
            });

            // Leaves out campsites already keyed in _recruits, so starting fires never share a
            // site with recruit camps.
            var availableCampfires = _campfires.Where(c => !_recruits.ContainsKey(c)).ToList();

            // SelectRandomAndRemove draws without repeats, so at least four free sites are needed.
            // Each fire is created for player 0 and completed, then added to the world before
            // Spawn, with territory refreshed before CampfireComplete.
            for (int i = 0; i < _startingFires; ++i)
            {
                var campsite = GameUtils.SelectRandomAndRemove(World.Random, availableCampfires);
                var campfire = new Structure();
                campfire.OnCreate(World, DataSet.Active.CampfireData, 0, campsite.GridPosition, true);
                campfire.ExecuteEvent(EventType.OnBuildComplete, null);
                World.AddAndRemoveEntities();
                campfire.Spawn();
                World.UpdateTerritory();
                CampfireComplete(campfire, false);
            }


            var commander = SpawnCommander(0, true);

            CreateAndSpawnActor("squirrel", 0, commander.GridPosition);
            CreateAndSpawnActor("squirrel", 0, commander.GridPosition);
            CreateAndSpawnActor("squirrel", 0, commander.GridPosition);
            CreateAndSpawnActor("ferret", 0, commander.GridPosition);
            CreateAndSpawnActor("ferret", 0, commander.GridPosition);
            CreateAndSpawnActor("skunk", 0, commander.GridPosition);
            CreateAndSpawnActor("skunk", 0, commander.GridPosition);

            World.UpdateTerritory();
            World.Factions[1].InfiniteFood = true;

            // The budget is 360 × (1 + difficulty) / 2, which gives 360 at difficulty 1 and 270 at
            // difficulty 0.5.
            SpawnDefensiveStructuresAnywhere(1, (360 * (1 + difficulty) / 2).IntValue, new List<StructureData> { StructureData.GetData("structure_machinegun") });
        }

        public override void Update(FInt dt)
        {
            base.Update(dt);

            // Uses the HUD timer as a progress bar: the value is FoodGathered, the warning comes
            // 100 below the target, and it ends at the target.
            ShowObjectiveHUDTimer(Localization.Get(ArmadaData.LocString.Mission_Objective_Survive), FoodGathered, _foodToGather - 100, _foodToGather, overrideStarving: true);

            WaveTimer -= dt;
            if (WaveTimer <= 0)
            {
                // Adding instead of resetting keeps the overshoot, so waves come every 40 seconds.
                WaveTimer += _waveTime;
                SpawnWave(1);
            }

            // With no player spawn points there is nothing to pick, so retargeting is skipped and
            // units keep their last rally point.
            if (World.Factions[0].SpawnPoints.Count > 0)
            {
                foreach (var unit in World.Factions[1].RallyableUnits)
                {
                    if (unit is Actor)
                    {
                        Buildable target;
                        // A new random spawn point is chosen only when the unit has none yet or
                        // its target is dead or being removed; otherwise the same target is
                        // applied again each frame.
                        if (!_targets.TryGetValue(unit, out target) || !target.Alive || target.IsRemoving())
                        {
                            target = World.Factions[0].SpawnPoints[World.Random.Next(World.Factions[0].SpawnPoints.Count)];
                            _targets[unit] = target;
                        }
                        (unit as Actor).RallyPosition = target.WorldPosition;
                        (unit as Actor).RallyPositionChanged = true;
                    }
                }
            }
        }

        private void SpawnWave(int playerIndex)
        {
            // Keeps the cue silent for the wave spawned at the start of the match.
            if (_session.MatchTime > 5)
            {
                Singleton<AudioManager>.Use.PlayCue("event:/sfx/story/general/enemy_spawn");
            }

            var faction = World.Factions[playerIndex];

            var structures = new List<StructureData>();

            // Structure types come from the cards in the enemy deck, duplicates included.
            foreach (var card in faction.Deck.Cards)
            {
                structures.Add(card.Data);
            }

            // Each wave gets a fixed 60 of budget, then a second spawn whose budget is min(180 +
            // (difficulty² − 1) × 140, MatchTime × (0.25 + difficulty / 2)). At difficulty 1 and
            // 120 s that is min(180, 90) = 90. At difficulty 0.5 the cap drops to 75.
            SpawnDefensiveStructuresAnywhere(playerIndex, 60, structures, false);

            // Additional defenses
            SpawnDefensiveStructuresAnywhere(playerIndex, Math.Min(3 * 60 + ((difficulty * difficulty - 1) * 140).IntValue, (_session.MatchTime * (0.25 + difficulty /2)).IntValue), structures, false);
        }

        /// <summary>
        /// Counts the amount of every harvest event, with no faction check here, then refreshes the
        /// primary title so the shown total updates.
        /// </summary>
        void OnHarvest(object sender, FInt food)
        {
            FoodGathered += food;
            ObjectivesPrimary[0].UpdateTitle();
        }

        #region Evaluations

        protected ObjectiveState Eval_CollectFood(FInt dt)
        {
            // Only reaches Completed; this method never reports failure.
            if (FoodGathered >= _foodToGather)
            {
                return ObjectiveState.Completed;
            }
            return ObjectiveState.InProgress;
        }

        #endregion


        #region Executions
        protected void Exec_CollectFood(ObjectiveState objectiveState)
        {
            // Team 0 wins on Completed, and any other state hands the win to team 1.
            GameResult result = new GameResult(objectiveState == ObjectiveState.Completed ? 0 : 1, World.Factions);
            EndSession(result);
        }


        private ObjectiveState Eval_Secondary(FInt dt)
        {
            // This is checked first, so building even one other structure fails the heroic at
            // once, before any win can count.
            if (World.EntityStructures.Any(s => s.PlayerIndex == 0 && s.GetData() != DataSet.Active.CampfireData && s.GetData() != _barbedWire))
            {
                return ObjectiveState.Failed;
            }

            if (_session.Results != null && _session.Results.WinningTeam == 0)
            {
                return ObjectiveState.Completed;
            }

            return ObjectiveState.InProgress;
        }

        protected void Exec_Secondary(ObjectiveState objectiveState)
        {
            Singleton<AudioManager>.Use.PlayCue(objectiveState == ObjectiveState.Completed
                ? "event:/sfx/story/general/heroic_complete"
                : "event:/sfx/story/general/heroic_failed");

            if (objectiveState == ObjectiveState.Completed)
            {
                CompleteHeroic(AchievementsManager.AchievementType.Quartermaster_m01);
            }
        }

        #endregion

        public override int GetSkirmishMusicTier(Faction audioSourceFaction)
        {
            // The tier rises every 90 seconds after the first 90 and is clamped to 1–3. At 100 s
            // it is (int)(10/90) + 1 = 1, at 180 s it is 2, and from 270 s on it is 3. Earlier
            // negative quotients truncate toward zero and clamp to 1.
            return ArmadaMathHelper.Clamp((int)((_session.MatchTime - 90) / 90) + 1, 1, 3);
        }
    }
}
