/*
 * Runs a timed survival mission. Players 0 and 1 get HQs, farms and commanders, and the primary
 * objective completes after 360 seconds of match time as long as every team-0 faction keeps a
 * finished, living gristmill. Factions 2 and 3 start with 60 food and earn more at a rate that
 * grows with match time and difficulty. Every 30 seconds Update rallies their units, faction 2
 * toward faction 1's gristmills and faction 3 toward faction 0's, then SpawnWave turns their food
 * into defensive structures. The heroic objective is judged only once team 0 has won, on net worth
 * plus food against 3000.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ArmadaData;
using Armada.Behaviors;
using Armada;

namespace Armada.Scripts
{
    /// <summary>
    /// Create an economy and survive!
    /// </summary>
    public class Hopper_m02 : MissionScript
    {
        /// <summary>
        /// Starts at 0, so the first Update rallies and spawns a wave immediately; after that, 30
        /// is added back each time it runs out.
        /// </summary>
        public FInt WaveTimer;
        public bool WaveGather;
        public FInt BuildTimer;

        /// <summary>
        /// Length of the survival in match-time seconds; it drives the objective countdown, the HUD
        /// timer and Eval_Survive.
        /// </summary>
        private FInt _survivalTime = 360;
        public FInt PatrolTimer = 0; 

        /// <summary>
        /// Compared in Eval_NetWorth against the player's NetWorth plus Food, not NetWorth alone.
        /// </summary>
        private const int _netWorthRequired = 3000;
        private FInt _waveTime = 30;

        public Hopper_m02()
            : base()
        {
            // The title counts down; after 125 seconds it shows 360 - 125 = 235.
            this.AddPrimaryObjective(Localization.Get(ArmadaData.LocString.Mission_Objective_HR_m02), state => GetTimerString(this._survivalTime - _session.MatchTime), new Trigger.EvaluationFunction(this.Eval_Survive), new Trigger.ExecutionFunction(this.Exec_Survive));
            this.AddSecondaryObjective(Localization.Format(ArmadaData.LocString.Mission_Objective_HR_m01_heroic, _netWorthRequired.ToString()), state => (_playerArmy.NetWorth + _playerArmy.Food).ToString(), new Trigger.EvaluationFunction(this.Eval_NetWorth), new Trigger.ExecutionFunction(this.Exec_NetWorth));
            Rules.Add(new Rule(Localization.Get(ArmadaData.LocString.Mission_Rule_WaterHeals), null));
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

            // WATER HEALS
            this.WaterHeals = true;
            this._playerArmy.WaterHeals = true;

            for (int i = 0; i < 2; i++)
            {
                // A player with no spawns gets no HQ but still gets a commander. Factions 0 and 1
                // that are not player controlled have starvation turned off.
                if (description.Players[i].Spawns.Count > 0)
                {
                    var loc = this.World.GetMineral(this.World.SpawnPositions[i]);
                    this.SpawnHQAndFarms(i, loc, description.Players[i].Spawns[0].Farms, true);
                }
                var commander = this.SpawnCommander(i, true);
                if (!this.World.Factions[i].PlayerControlled)
                {
                    this.World.Factions[i].StarvationEnabled = false;
                }
            }

            // Spawn the additional HQs at the closest windmills
            for (int i = 0; i < 2; i++)
            {
                // Spawns after the first each get an HQ and farms at the windmill closest to that
                // player's spawn position; a spawn is skipped when no windmill is found.
                for (int j = 1; j < description.Players[i].Spawns.Count; j++)
                {
                    var mill = this.FindClosestWindmill(this.World.SpawnPositions[i]);
                    if (mill != null)
                    {
                        this.SpawnHQAndFarms(i, mill, description.Players[i].Spawns[j].Farms, true);
                    }
                }
            }
            // Territory is recomputed once, after all HQs are placed.
            this.World.UpdateTerritory();

            // Starting food for the two wave factions; Update adds to it every frame.
            this.World.Factions[2].Food = 60;
            this.World.Factions[3].Food = 60;
        }

        public override void Update(FInt dt)
        {
            base.Update(dt);

            // The HUD timer is passed the survival time minus 10 and the survival time, 350 and
            // 360, so it covers the final 10 seconds.
            ShowObjectiveHUDTimer(Localization.Get(ArmadaData.LocString.Mission_Objective_Survive), this._session.MatchTime, this._survivalTime - 10, this._survivalTime, true);
            this.ObjectivesPrimary[0].UpdateTitle();

            // The rate grows linearly with time. At difficulty 1 and 60 seconds it is 60/15 * (0.5
            // + 0.5) = 4 food per unit of dt, and 20 at 300 seconds; difficulty 2 multiplies it by
            // 1.5.
            FInt foodRate = (this._session.MatchTime / 15) * ((FInt)0.5 + (this.difficulty * (FInt)0.5));
            
            this.World.Factions[2].Food += dt * foodRate;
            this.World.Factions[3].Food += dt * foodRate;

            this.WaveTimer -= dt;
            if (this.WaveTimer <= 0)
            {
                this.WaveTimer += this._waveTime;

                // Existing units are rallied before this wave spawns, so units produced by the new
                // structures are not part of this rally.
                this.RallyTroops(2, 1);
                this.RallyTroops(3, 0);

                this.SpawnWave(2);
                this.SpawnWave(3);
            }
        }

        /// <summary>
        /// Every card in the faction's deck is an allowed structure type. The integer part of a
        /// third of its food is passed to the spawner (90 food gives 30), and each spawned
        /// structure's BuildCost is then taken from the full food.
        /// </summary>
        private void SpawnWave(int playerIndex)
        {
            var faction = this.World.Factions[playerIndex];
            var validStructures = new List<StructureData>();
            foreach (var card in faction.Deck.Cards)
            {
                validStructures.Add(card.Data);
            }

            var structures = this.SpawnDefensiveStructuresAnywhere(playerIndex, faction.Food.IntValue / 3, validStructures, true);
            if (structures.Count > 0)
            {
                // The spawn cue plays once per wave, and only if at least one structure appeared.
                Singleton<AudioManager>.Use.PlayCue("event:/sfx/story/general/enemy_spawn");
            }

            foreach (var structure in structures)
            {
                faction.Food -= structure.GetData().BuildCost;

                var productionBehavior = structure.GetBehavior<global::Armada.Behaviors.Production>();
                // skip things summoned
                if (productionBehavior == null || (productionBehavior.Data as BehaviorDataProduction).Summon)
                {
                    // Structures without production, or whose production summons, start unbuilt at
                    // BuildProgress 0.
                    structure.BuildProgress = 0;
                }
                else // Fill build progress and attempt to build a soldier so they don't need to build up a production meter
                {
                    // Other structures start 5 short of their BuildTime. When they can produce and
                    // afford it, their production meter starts 5 short of ProductionTime and
                    // ProductionCost is deducted before Produce is called.
                    structure.BuildProgress = structure.GetData().BuildTime - 5;
                    if (productionBehavior.CanProduce() && productionBehavior.CanAffordToProduce())
                    {
                        productionBehavior.ProductionProgress = structure.GetData().ProductionTime - 5;
                        faction.Food -= structure.GetData().ProductionCost;
                        productionBehavior.Produce();
                    }
                }
            }
        }

        /// <summary>
        /// Picks one target for all of the faction's rallyable units: a random own structure when
        /// enemyIndex equals playerIndex, otherwise a random gristmill of the enemy faction. With
        /// no target found, rally points are left unchanged.
        /// </summary>
        private void RallyTroops(int playerIndex, int enemyIndex)
        {
            var faction = this.World.Factions[playerIndex];

            // Rally points
            Buildable rallyTo = null;

            // Ourselves? Rally to one of our own structures
            if (enemyIndex == playerIndex)
            {
                var structures = this.World.EntityStructures.Where(s => s.PlayerIndex == enemyIndex).ToList();
                if (structures.Count > 0)
                {
                    // Find a random structure and rally to it
                    rallyTo = structures[this.World.Random.Next(structures.Count)];
                }
            }
            else
            {
                List<Structure> gristmills = this.World.Factions[enemyIndex].Gristmills;
                if (gristmills.Count > 0)
                {
                    // Find a random faction gristmill and rally to it
                    rallyTo = gristmills[this.World.Random.Next(gristmills.Count)];
                }
            }

            if(rallyTo != null)
            {
                foreach (var u in faction.RallyableUnits)
                {
                    u.RallyPosition = rallyTo.WorldPosition;
                    u.RallyPositionChanged = true;
                }
            }
        }

        protected ObjectiveState Eval_Survive(FInt dt)
        {
            foreach (var faction in this.World.Factions.Values.Where(f => f.Team == 0))
            {
                // Each team-0 faction needs at least one gristmill that is fully built and alive.
                // A half-built replacement does not count, and one faction lacking it fails the
                // mission at once, even before time runs out.
                if (!this.World.EntityStructures.Any(a => a.GetData() == DataSet.Active.GristmillData && a.Faction == faction && a.BuildProgress >= a.GetData().BuildTime && a.Alive))
                {
                    return ObjectiveState.Failed;
                }
            }

            if (this._session.MatchTime < this._survivalTime)
            {
                return ObjectiveState.InProgress;
            }
            else
            {
                return ObjectiveState.Completed;
            }
        }

        protected void Exec_Survive(ObjectiveState objectiveState)
        {
            // Team 0 wins on completion and team 1 otherwise.
            GameResult result = new GameResult(objectiveState == ObjectiveState.Completed ? 0 : 1, this.World.Factions);
            this.EndSession(result);
        }

        protected ObjectiveState Eval_NetWorth(FInt dt)
        {
            // Decided only once results exist with team 0 as winner; for example, 2800 at victory
            // fails it and 3000 completes it. Until then, or if another team wins, it stays in
            // progress and refreshes its title.
            if (this._session.Results != null && this._session.Results.WinningTeam == 0)
            {
                if (_playerArmy.NetWorth + _playerArmy.Food < _netWorthRequired)
                {
                    return ObjectiveState.Failed;
                }
                else
                {
                    return ObjectiveState.Completed;
                }
            }
            else
            {
                this.ObjectivesSecondary[0].UpdateTitle();
                return ObjectiveState.InProgress;
            }
        }

        protected void Exec_NetWorth(ObjectiveState objectiveState)
        {
            // Plays the cue for either outcome; only completion awards the heroic achievement.
            Singleton<AudioManager>.Use.PlayCue(objectiveState == ObjectiveState.Completed ? "event:/sfx/story/general/heroic_complete" : "event:/sfx/story/general/heroic_failed", 1.0f, 0, 1);

            if (objectiveState == ObjectiveState.Completed)
            {
                this.CompleteHeroic(AchievementsManager.AchievementType.Hopper_m02);
            }
        }

        public override int GetSkirmishMusicTier(Faction audioSourceFaction)
        {
            // 90s in
            return ArmadaMathHelper.Clamp(((this._session.MatchTime - 90) / 90).IntValue + 1, 1, 3);
        }
    }
}
