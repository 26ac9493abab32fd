/*
 * Runs a destroy-the-HQs mission whose heroic objective fails once an enemy-owned pig is killed.
 * StartOnce spawns both sides through FullScaledSpawn with factors scaled by difficulty, turns on
 * starvation for faction 1, and gives it landmines and machine guns budgeted by difficulty.
 * OnUnitDeath sets the pig flag that Eval_WinNoFarmDeath reads.
 */
#region

using System.Collections.Generic;
using ArmadaData;

#endregion

namespace Armada.Scripts
{
    /// <summary>
    /// Quartermaster's second mission, Only You.
    /// </summary>
    public class Quartermaster_m02 : MissionScript
    {
        /// <summary>
        /// Set once by OnUnitDeath and never cleared, so once failed the heroic stays failed.
        /// </summary>
        private bool _killedAPig;
        public Quartermaster_m02()
        {
            AddPrimaryObjective(Localization.Get(ArmadaData.LocString.Mission_Objective_DestroyEnemyGristmills), null, Eval_DestroyHQs, Exec_DestroyHQs);
            AddSecondaryObjective(Localization.Get(ArmadaData.LocString.Mission_Objective_QM_m02_heroic), null, Eval_WinNoFarmDeath,
                Exec_WinNoFarmDeath);
            Rules.Add(new Rule(Localization.Get(ArmadaData.LocString.Mission_Rule_AllUnitsSummoned)));
        }

        public override void OnSessionEnded(object sender, GameResult result)
        {
            if (result.GetLocalWinState() == GameResult.WinState.WIN)
            {
                StoryModeWin();
            }

            base.OnSessionEnded(sender, result);
        }

        public override void StartOnce(SessionDescription description)
        {
            base.StartOnce(description);

            // Entry 0 gets 1.25 − difficulty / 4 and entry 1 gets 0.5 + difficulty / 2. Both are 1
            // at difficulty 1; at difficulty 2 they become 0.75 and 1.5.
            var scaleUnits = new SortedDictionary<int, FInt> { { 0, 1.25 - difficulty / 4}, { 1, (FInt)0.5 + difficulty / 2 }};

            FullScaledSpawn(description, scaleUnits);

            World.Factions[1].StarvationEnabled = true;

            // Both budgets scale linearly with difficulty: 240 and 360 at difficulty 1.
            SpawnDefensiveStructuresInTerritory(1, (240 * difficulty).IntValue, new List<StructureData> { StructureData.GetData("structure_landmine") });
            SpawnDefensiveStructuresInTerritory(1, (360 * difficulty).IntValue, new List<StructureData> { StructureData.GetData("structure_machinegun") });
            
            SkirmishMusicTransitions[(int)MusicManager.SkirmishMusicTransition.T1to2] = 0.35f;
            SkirmishMusicTransitions[(int)MusicManager.SkirmishMusicTransition.T2to1] = 0.17f;
            SkirmishMusicTransitions[(int)MusicManager.SkirmishMusicTransition.T2to3] = 0.5f;
            SkirmishMusicTransitions[(int)MusicManager.SkirmishMusicTransition.T3to4] = 0.35f;
            SkirmishMusicTransitions[(int)MusicManager.SkirmishMusicTransition.T4to3] = 0.50f;

        }

        public override int GetSkirmishMusicTier(Faction audioSourceFaction)
        {
            // Music follows the highest tier this faction has reached.
            return audioSourceFaction.HighestTier;
        }

        protected ObjectiveState Eval_WinNoFarmDeath(FInt dt)
        {
            if (_killedAPig)
            {
                return ObjectiveState.Failed;
            }

            // The pig check comes first, so a won match does not override an earlier failure.
            if (_session.Results != null && _session.Results.WinningTeam == 0)
            {
                return ObjectiveState.Completed;
            }
            return ObjectiveState.InProgress;
        }

        protected void Exec_WinNoFarmDeath(ObjectiveState objectiveState)
        {
            Singleton<AudioManager>.Use.PlayCue(objectiveState == ObjectiveState.Completed
                ? "event:/sfx/story/general/heroic_complete"
                : "event:/sfx/story/general/heroic_failed");

            if (objectiveState == ObjectiveState.Completed)
            {
                CompleteHeroic(AchievementsManager.AchievementType.Quartermaster_m02);
            }
        }

        protected override void OnUnitDeath(object sender, Buildable unit)
        {
            base.OnUnitDeath(sender, unit);
            // Only pigs owned by a player index above 0 count, and only when their death comes
            // with a non-null sender.
            if (unit.PlayerIndex > 0 && sender != null && unit.GetData() == DataSet.Active.PigData)
            {
                _killedAPig = true;
            }
        }

    }
}
