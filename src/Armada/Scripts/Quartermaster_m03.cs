/*
 * Runs a four-faction destroy-the-HQs mission in which the primary objective also fails if any
 * team-0 faction is dead. StartOnce spawns factions 0 to 3 through FullScaledSpawn, scaling 1 and
 * 2 by difficulty and turning on their starvation. It also gives faction 3 balloons, sets pigeon
 * recruits and lights six random campfires for the player. The heroic counts healing received by
 * faction 3's non-commander actors, fed by the HealEvents listener added in PostLoad, and
 * completes at 100.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;
using ArmadaData;

#endregion

namespace Armada.Scripts
{
    /// <summary>
    /// Quartermaster: M03. Last Dance.
    /// </summary>
    public class Quartermaster_m03 : MissionScript
    {
        private FInt _totalHealed = 0;
        private FInt _damagePercent = 0.2f;
        private FInt[] _damagePerStructure = new FInt[4];

        /// <summary>
        /// Healing target for the heroic; it is also formatted into the objective's title.
        /// </summary>
        private int _totalToHeal = 100;
        public Quartermaster_m03()
        {
            AddPrimaryObjective(Localization.Get(ArmadaData.LocString.Mission_Objective_QM_m03), null, Eval_DestroyHQs, Exec_DestroyHQs);
            // Progress shows the healed total truncated to an integer.
            AddSecondaryObjective(Localization.Format(ArmadaData.LocString.Mission_Objective_QM_m03_heroic, _totalToHeal.ToString()), s=> ((int)_totalHealed).ToString(), Eval_Heal, Exec_Heal);
            Rules.Add(new Rule(Localization.Get(ArmadaData.LocString.Mission_Rule_AllUnitsSummoned)));
        }

        public override void OnSessionEnded(object sender, GameResult result)
        {
            base.OnSessionEnded(sender, result);
            if (result.GetLocalWinState() == GameResult.WinState.WIN)
            {
                StoryModeWin();
            }
        }

        public override void PostLoad(Session session, World world)
        {
            base.PostLoad(session, world);

            World.Events.HealEvents.Listen(OnHeal);
        }

        public override void StartOnce(SessionDescription description)
        {
            base.StartOnce(description);

            SkirmishMusicTransitions[(int)MusicManager.SkirmishMusicTransition.T1to2] = 0.35f;
            SkirmishMusicTransitions[(int)MusicManager.SkirmishMusicTransition.T2to1] = 0.17f;
            SkirmishMusicTransitions[(int)MusicManager.SkirmishMusicTransition.T2to3] = 0.5f;
            SkirmishMusicTransitions[(int)MusicManager.SkirmishMusicTransition.T3to4] = 0.35f;
            SkirmishMusicTransitions[(int)MusicManager.SkirmishMusicTransition.T4to3] = 0.50f;

            // Factions 0 and 3 spawn at full scale, while 1 and 2 scale with difficulty.
            var scaleUnits = new SortedDictionary<int, FInt> { { 0, 1 }, { 1, difficulty }, { 2, difficulty }, { 3, 1 } };
            FullScaledSpawn(description, scaleUnits);

            World.Factions[1].StarvationEnabled = true;
            World.Factions[2].StarvationEnabled = true;

            // The budget is 240 / difficulty, truncated: 240 at difficulty 1, 120 at 2, 480 at
            // 0.5.
            SpawnDefensiveStructuresInTerritory(3, (240 / difficulty).IntValue, new List<StructureData> { StructureData.GetData("structure_balloon") });

            AddCampfireRecruits(new List<Tuple<int, string>>
            {
                new Tuple<int, string>(2, "pigeon"),
                new Tuple<int, string>(2, "pigeon"),
                new Tuple<int, string>(2, "pigeon"),
                new Tuple<int, string>(2, "pigeon")
                });

            var availableCampfires = World.EntityMinerals.Where(m => m.GetData() == DataSet.Active.CampsiteData).ToList();

            // Drops campsites that already hold recruits, so the six campfires below go on other
            // sites; at least six must remain.
            availableCampfires.RemoveAll(r => _recruits.Keys.Contains(r));

            // Each campfire is created for player 0 and completed, then added to the world before
            // Spawn and passed to CampfireComplete. Territory is refreshed once, after all six.
            for (int i = 0; i < 6; ++i)
            {
                var campsite = GameUtils.SelectRandomAndRemove(World.Random, availableCampfires);
                var campfire = new Structure();
                campfire.OnCreate(World, DataSet.Active.CampfireData, 0, campsite.GridPosition, true);
                campfire.ExecuteEvent(EventType.OnBuildComplete, null);
                World.AddAndRemoveEntities();
                campfire.Spawn();
                CampfireComplete(campfire, false);
            }

            World.UpdateTerritory();
            var commander = SpawnCommander(0, true);
        }

        #region events

        private void OnHeal(object sender, WorldEvents.EventArgsDamage d)
        {
            // Counts only heals on non-commander actors owned by player index 3, and skips the
            // ENVIRONMENT damage type; d.Damage is the amount added.
            if (d.DamageTo is Actor && !(d.DamageTo as Actor).GetData().IsCommander && d.DamageType != WeaponData.DamageType.ENVIRONMENT && d.DamageTo.PlayerIndex == 3)
            {
                _totalHealed += d.Damage;
                ObjectivesSecondary[0].UpdateTitle();
            }
        }

        #endregion

        #region Evaluations

        protected ObjectiveState Eval_Heal(FInt dt)
        {
            // There is no failure path, so the heroic stays InProgress until 100 has been healed.
            if (_totalHealed >= _totalToHeal)
            {
                return ObjectiveState.Completed;
            }
            return ObjectiveState.InProgress;
        }

        #endregion

        #region Executions

        protected void Exec_Heal(ObjectiveState objectiveState)
        {
            Singleton<AudioManager>.Use.PlayCue(objectiveState == ObjectiveState.Completed
                ? "event:/sfx/story/general/heroic_complete"
                : "event:/sfx/story/general/heroic_failed");

            if (objectiveState == ObjectiveState.Completed)
            {
                CompleteHeroic(AchievementsManager.AchievementType.Quartermaster_m03);
            }
        }
        #endregion

        protected override ObjectiveState Eval_DestroyHQs(FInt dt)
        {
            foreach (var f in World.Factions.Values)
            {
                // A dead faction on team 0, not only the player's own, fails the primary before
                // the base check runs.
                if(f.Team == 0 && !f.Alive)
                {
                    return ObjectiveState.Failed;
                }
            }

            return base.Eval_DestroyHQs(dt);
        }

        public override int GetSkirmishMusicTier(Faction audioSourceFaction)
        {
            return audioSourceFaction.HighestTier;
        }

    }
}
