/*
 * Runs a gristmill-destruction mission. Factions 0 and 1 heal in water and take ground damage
 * outside their territory, food above 200 spoils every Update, and starting forces are scaled by
 * difficulty. The heroic objective counts kills whose bullet came from one of player 0's foxes and
 * completes at 40; it has no failing path of its own.
 */
using System.Collections.Generic;
using System.Linq;
using ArmadaData;
using Armada.Behaviors;
using Armada;

namespace Armada.Scripts
{
    /// <summary>
    /// Destroy the enemy gristmills; the heroic objective counts kills made by Foxes.
    /// </summary>
    public class Hopper_m03 : MissionScript
    {
        /// <summary>
        /// Target for KashaKills, shown in both the objective text and the progress title.
        /// </summary>
        private int _killsRequired = 40;
        /// <summary>
        /// Looked up in PostLoad and compared with == against the shooter's data in OnUnitDeath.
        /// </summary>
        private ActorData _foxData;
        /// <summary>
        /// Passed to SpoilFood every Update and shown in the rule text.
        /// </summary>
        private const int _spoilThreshold = 200;

        /// <summary>
        /// Counts every kill by a bullet whose shooter is one of the player's foxes.
        /// </summary>
        public int KashaKills;

        public Hopper_m03()
            : base()
        {
            this.AddPrimaryObjective(Localization.Get(ArmadaData.LocString.Mission_Objective_DestroyEnemyGristmills), null, new Trigger.EvaluationFunction(this.Eval_DestroyHQs), new Trigger.ExecutionFunction(this.Exec_DestroyHQs));
            this.AddSecondaryObjective(Localization.Format(ArmadaData.LocString.Mission_Objective_HR_m03, _killsRequired.ToString()), this.GetSecondaryObjectiveProgress, new Trigger.EvaluationFunction(this.Eval_KillWithKasha), new Trigger.ExecutionFunction(this.Exec_KillWithKasha));

            Rules.Add(new Rule(Localization.Get(ArmadaData.LocString.Mission_Rule_WaterHeals), null));
            Rules.Add(new Rule(Localization.Format(ArmadaData.LocString.Mission_Rule_FoodOverXSpoils, _spoilThreshold.ToString()), null));
            Rules.Add(new Rule(Localization.Get(ArmadaData.LocString.Mission_Rule_HotSand), null));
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
            _foxData = ActorData.GetData("fox");
        }

        private string GetSecondaryObjectiveProgress(ObjectiveState state)
        {
            if (state == ObjectiveState.InProgress)
            {
                // While in progress this shows a count such as 12/40; Failed, or any other state,
                // shows the failed text.
                return KashaKills + "/" + _killsRequired;
            }
            else if (state == ObjectiveState.Completed)
            {
                return Localization.Get(ArmadaData.LocString.Mission_Complete);
            }
            else
            {
                return Localization.Get(ArmadaData.LocString.Mission_Failed);
            }
        }

        public override void StartOnce(SessionDescription description)
        {
            base.StartOnce(description);

            // Healing water and hot sand
            this.WaterHeals = true;
            // Set at mission level and again for factions 0 and 1.
            this.OutsideTerritoryGroundDamage = true;
            this.World.Factions[0].WaterHeals = true;
            this.World.Factions[1].WaterHeals = true;
            this.World.Factions[0].OutsideTerritoryGroundDamage = true;
            this.World.Factions[1].OutsideTerritoryGroundDamage = true;

            // Spawn settings scaled by difficulty
            var forceSpawnSettings = new SortedDictionary<int, FInt>()
            {
                // Player spawns shrink as difficulty rises
                { 0, 1/this.difficulty },

                // Computer spawns scale with difficulty, capped at 1
                { 1, FInt.Min((FInt)1, difficulty) }
            };

            // At difficulty 1 both ratios are 1. At difficulty 2 the player's ratio becomes 0.5
            // while the computer's stays capped at 1; at difficulty 0.5 the player's is 2 and the
            // computer's 0.5.
            this.FullScaledSpawn(description, forceSpawnSettings);
        }

        public override void Update(FInt dt)
        {
            base.Update(dt);

            // Runs every frame with the 200 threshold.
            this.SpoilFood(dt, _spoilThreshold);

            this.ObjectivesSecondary[0].UpdateTitle();
        }

        protected ObjectiveState Eval_KillWithKasha(FInt dt)
        {
            // Never returns Failed, so the heroic objective stays in progress until 40 fox kills.
            if (this.KashaKills >= this._killsRequired)
            {
                return ObjectiveState.Completed;
            }

            return ObjectiveState.InProgress;
        }

        protected void Exec_KillWithKasha(ObjectiveState objectiveState)
        {
            // Plays the cue for either outcome; only completion awards the heroic achievement.
            Singleton<AudioManager>.Use.PlayCue(objectiveState == ObjectiveState.Completed ? "event:/sfx/story/general/heroic_complete" : "event:/sfx/story/general/heroic_failed", 1.0f, 0, 1);

            if (objectiveState == ObjectiveState.Completed)
            {
                this.CompleteHeroic(AchievementsManager.AchievementType.Hopper_m03);
            }
        }

        protected override void OnUnitDeath(object sender, Buildable unit)
        {
            base.OnUnitDeath(sender, unit);

            // The bullet's Origin is resolved against the world each time. The shooter must still
            // resolve to an entity, carry fox data and belong to player 0 for the kill to count.
            if (sender is Bullet && (sender as Bullet).Origin.Get(this.World) != null
                && (sender as Bullet).Origin.Get(this.World).GetData() == this._foxData
                && (sender as Bullet).Origin.Get(this.World).PlayerIndex == 0)
            {
                KashaKills++;
            }
        }
    }
}
