/*
 * Runs a falcon-wave mission in heavy wind. StartOnce removes the windmill with the highest Z and
 * its farms, puts the player's HQ at the next windmill and the enemy HQ at the lowest-Z one, then
 * seeds enemy walls and defenses and a player army scaled by difficulty. Update counts WaveTimer
 * down. Each time it runs out, a row of falcons spawns along the bottom edge of the play area, and
 * every falcon spawned so far is pointed at the Z row of a windmill chosen by WaveCount. The
 * heroic objective fails once the player's home structure dies.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;
using Armada.Utils;
using ArmadaData;

#endregion

namespace Armada.Scripts
{
    /// <summary>
    ///     Hopper's third mission, Your Mind is Gone.
    /// </summary>
    public class Hopper_m06 : MissionScript
    {
        /// <summary>
        /// Seconds between falcon waves; StartOnce also passes this value as the budget for several
        /// in-territory defensive spawns.
        /// </summary>
        private const int _waveTime = 180;
        private readonly List<Actor> _falcons = new List<Actor>();
        public int WaveCount;
        private List<Mineral> _windmills;
        private Structure _home;
        /// <summary>
        /// Starts at a full interval, so the first wave arrives 180 seconds into the match.
        /// </summary>
        public FInt WaveTimer = _waveTime;

        public Hopper_m06()
        {
            AddPrimaryObjective(Localization.Get(ArmadaData.LocString.Mission_Objective_DestroyEnemyGristmills), null,
                Eval_DestroyHQs, Exec_DestroyHQs);
            AddSecondaryObjective(Localization.Get(ArmadaData.LocString.Mission_Objective_HR_m06_heroic), null, Eval_ProtectHome,
                Exec_ProtectHome);
            Rules.Add(new Rule(Localization.Get(ArmadaData.LocString.Mission_Rule_HeavyWind)));
            // This is Rules[1], and Update refreshes it by that index, so it must stay the second
            // rule added; its title shows the time left until the next wave.
            Rules.Add(new Rule(Localization.Get(ArmadaData.LocString.Mission_Rule_FalconWaves),
                () => GetTimerString(WaveTimer)));
        }

        public override void OnSessionEnded(object sender, GameResult result)
        {
            if (result.GetLocalWinState() == GameResult.WinState.WIN)
            {
                // This check runs before StoryModeWin, and the active hub is switched to the
                // Quartermaster only while this key is not yet unlocked.
                if (!SaveData.IsUnlocked(SaveData.SaveDataKey.HR_m06_Complete))
                {
                    SaveData.SetActiveHub(SaveData.Hub.QUARTERMASTER);
                }
                StoryModeWin();
                AchievementsManager.Use.CompleteAchievement(AchievementsManager.AchievementType.Hopper_Complete);
            }

            base.OnSessionEnded(sender, result);
        }

        public override void StartOnce(SessionDescription description)
        {
            base.StartOnce(description);

            // At difficulty 1 or above this is the difficulty itself; below 1 it is remapped, e.g.
            // difficulty 0.5 gives (1.3 + 0.5) / 2.6 ≈ 0.69.
            var windDifficulty = difficulty >= 1 ? difficulty : (1.3 + difficulty )/2.6;

            HeavyWind = true;
            _session.World.Weather.WindAngle = FIntConst.PiOver2;

            _windmills = _session.World.EntityMinerals.Where(m => m.GetData() == DataSet.Active.WindmillData).ToList();
            // Sorts by GridPosition.Z descending (b minus a), so index 0 holds the highest-Z
            // windmill and Last() the lowest.
            _windmills.Sort((a, b) => b.GridPosition.Z - a.GridPosition.Z);

            // AddAndRemoveEntities applies these removals before the entry is dropped from the
            // list; at least two windmills must remain afterwards for the two HQs.
            foreach (var nfpos in World.GetNeighboringFarms(_windmills[0]))
            {
                World.GetMineral(nfpos).Remove();
            }
            _windmills[0].Remove();
            World.AddAndRemoveEntities();
            _windmills.RemoveAt(0);

            // The farm count truncates 6.4 - 2.4 × difficulty: difficulty 1 gives 4, difficulty 2
            // gives 1.
            SpawnHQAndFarms(0, _windmills[0], (int) (6.4 - 2.4*difficulty), true, BalanceData.SpawnFarmLayouts.L);
            var p1HQ = SpawnHQAndFarms(1, _windmills.Last(), 4, true, BalanceData.SpawnFarmLayouts.L);

            SpawnStructure("structure_machinegun", p1HQ.GridPosition + new Point2(-2, 4), 1);
            SpawnStructure("structure_machinegun", p1HQ.GridPosition + new Point2(3, 4), 1);

            var farmer = SpawnCommander(0, true);
            SpawnCommander(1, true); // Spawn enemy commander for range detection

            // Picks up the player's HQ just spawned on this windmill; Eval_ProtectHome watches
            // whether it stays alive.
            _home = World.GetStructure(_windmills[0].GridPosition);

            // Territory is refreshed here so the wall and structure spawns below can see both HQs'
            // territory.
            World.UpdateTerritory();

            // The budget is spent in chunks of 3 to 6 (the upper bound of Random.Next is
            // exclusive), with the last chunk clamped to what remains. Each chunk × 20 is passed
            // to the spawner. At windDifficulty 1 the budget is 60, and the loop ends because
            // every chunk is positive.
            var wallBudget = (int) (60 * windDifficulty);
            while (wallBudget > 0)
            {
                int currWallSpawn = Math.Min(wallBudget, World.Random.Next(3, 7));
                wallBudget -= currWallSpawn;
                SpawnDefensiveWallsAnywhere(1, currWallSpawn*20, StructureData.GetData("structure_barbedwire"), allowInsideEnemyTerritory: false);
            }

            for (var i = 0; i < 3; i++)
            {
                SpawnDefensiveWallsInTerritory(1, 4*20, StructureData.GetData("structure_barbedwire"));
            }

            SpawnDefensiveStructuresInTerritory(1, _waveTime, new List<StructureData> {StructureData.GetData("structure_artillery")});
            SpawnDefensiveStructuresAnywhere(1, (int) (4 * 60 * windDifficulty), new List<StructureData> {StructureData.GetData("structure_machinegun")});
            SpawnDefensiveStructuresAnywhere(1, 6 * 60, new List<StructureData> {StructureData.GetData("structure_artillery")});

            SpawnDefensiveStructuresInTerritory(1, _waveTime, new List<StructureData> {StructureData.GetData("warren_owl")});
            SpawnDefensiveStructuresInTerritory(1, _waveTime, new List<StructureData> {StructureData.GetData("warren_fox")});

            // Lower wind difficulty gives more units: at windDifficulty 1 this loop makes 20
            // lizards and the next one 6 chameleons.
            for (var i = 0; i < 10 + 10/windDifficulty; i++)
            {
                CreateAndSpawnActor("lizard", 0, farmer.GridPosition);
            }

            for (var i = 0; i < 2 + 4/windDifficulty; i++)
            {
                CreateAndSpawnActor("chameleon", 0, farmer.GridPosition);
            }

            for (var i = 0; i < 1; i++)
            {
                CreateAndSpawnActor("owl", 0, farmer.GridPosition);
            }

            for (var i = 0; i < 1; i++)
            {
                CreateAndSpawnActor("fox", 0, farmer.GridPosition);
            }
        }

        public override void Update(FInt dt)
        {
            base.Update(dt);

            WaveTimer -= dt;
            // Adding the interval instead of resetting keeps any overshoot of dt, so waves stay on
            // a fixed cadence.
            if (WaveTimer <= 0)
            {
                Singleton<AudioManager>.Use.PlayCue("event:/sfx/story/02_hopper/alarm");
                WaveTimer += _waveTime;
                // Spawns one falcon every (4 - difficulty) columns, truncated; at difficulty 1
                // that is every third column.
                for (int xpos = World.PlayArea.X; xpos < World.PlayArea.Right; xpos += (4 - difficulty).IntValue)
                {
                    var falcon = CreateAndSpawnActor("falcon", 1, new Point2(xpos, World.PlayArea.Bottom - 1));
                    falcon.IgnoreRally = true;
                    _falcons.Add(falcon);
                }
                // Retargets every falcon in _falcons, earlier waves included. Wave 0 heads for the
                // Z row of the player's home windmill and each later wave for the next lower-Z
                // windmill. The index sticks at the last windmill once WaveCount passes it. X
                // stays at each falcon's home column.
                foreach (var falcon in _falcons)
                {
                    falcon.RallyPosition = new FPoint((FInt)falcon.HomePosition.X, (FInt)0, (FInt)_windmills[Math.Min(_windmills.Count -1, WaveCount)].GridPosition.Z);
                    falcon.RallyPositionChanged = true;
                }

                WaveCount++;
            }

            Rules[1].UpdateTitle();
            // Follows the (value, warning, end) shape used for HUD timers, here with match time,
            // so the warning starts 10 seconds before the next wave.
            ShowObjectiveHUDTimer(Localization.Get(ArmadaData.LocString.Mission_Rule_FalconsIncoming), _session.MatchTime,
                _session.MatchTime + WaveTimer - 10,
                _session.MatchTime + WaveTimer);
        }

        protected ObjectiveState Eval_ProtectHome(FInt dt)
        {
            // This is checked before the win test, so losing the home structure fails the heroic
            // even in a won match.
            if (!_home.Alive)
            {
                return ObjectiveState.Failed;
            }

            // Completed only once results exist and team 0 has won.
            if (_session.Results != null && _session.Results.WinningTeam == 0)
            {
                return ObjectiveState.Completed;
            }

            return ObjectiveState.InProgress;
        }

        protected void Exec_ProtectHome(ObjectiveState objectiveState)
        {
            Singleton<AudioManager>.Use.PlayCue(objectiveState == ObjectiveState.Completed
                ? "event:/sfx/story/general/heroic_complete"
                : "event:/sfx/story/general/heroic_failed");

            // The heroic is credited only on Completed; the failure cue plays for any other state.
            if (objectiveState == ObjectiveState.Completed)
            {
                CompleteHeroic(AchievementsManager.AchievementType.Hopper_m06);
            }
        }
    }
}
