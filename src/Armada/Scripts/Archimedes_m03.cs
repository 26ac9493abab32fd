/*
 * Runs a cold, windy mission in which factions 2 and 3 gain food over time and take turns rallying
 * units toward player 0 and spawning structures from their decks. The player can also earn a
 * heroic objective by exploring every windmill and campsite before a deadline. StartOnce prepares
 * the map once: enemy defenses, two guarded campfires for faction 1, a prison camp and the mill
 * count. Update then drives wind shifts, enemy food income and two wave timers that call
 * RallyTroops and SpawnWave. The mill counts are shared by the objective evaluator, its progress
 * text and the HUD timer.
 */
namespace Armada.Scripts
{
    using Armada.Behaviors;
    using ArmadaData;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;

    public class Archimedes_m03 : MissionScript
    {
        /// <summary>
        /// Period between wind direction changes, in the same time units as dt and MatchTime.
        /// </summary>
        private const int _windTime = 30;

        private FInt _windTimer = _windTime;
        /// <summary>
        /// Period of each wave timer: 30 * 8 = 240.
        /// </summary>
        private FInt _waveTime = 30 * 8;

        private int _numEnemyCampfires = 2;
        private int _numCampfireMGs = 2;

        /// <summary>
        /// Deadline for the heroic objective, compared against MatchTime: 30 * 3.5 = 105.
        /// </summary>
        private FInt _discoverMillTime = 30 * 3.5f;

        /// <summary>
        /// Reused for every progress string, so each call clears it before building new text.
        /// </summary>
        private StringBuilder _stringBuilder = new StringBuilder();

        public FInt Wave1Timer;
        public FInt Wave2Timer;
        public bool WaveGather;

        /// <summary>
        /// Set once in StartOnce, while _millsDiscovered is recounted by Eval_DiscoverMills until
        /// the deadline passes or every mill is found.
        /// </summary>
        private int _totalMills;
        private int _millsDiscovered;

        public Archimedes_m03()
        {
            this.AddPrimaryObjective(Localization.Get(LocString.Mission_AM_m03), null,
                this.Eval_DestroyHQs, this.Exec_DestroyHQs);

            // The progress callback supplies the count and countdown text shown with this
            // objective.
            this.AddSecondaryObjective(Localization.Format(LocString.Mission_AM_m03_heroic, MissionScript.GetTimerString(this._discoverMillTime)),
                GetMillObjectiveProgress, this.Eval_DiscoverMills, this.Exec_DiscoverMills);

            this.Rules.Add(new Script.Rule(Localization.Get(LocString.Mission_Rule_FreezeOutsideTerritory)));
            this.Rules.Add(new Script.Rule(Localization.Get(LocString.Mission_Rule_HeavyWind)));
            this.Rules.Add(new Script.Rule(Localization.Get(LocString.Mission_Rule_WindChanges)));
        }

        public override void StartOnce(SessionDescription description)
        {
            base.StartOnce(description);

            this.HeavyWind = true;
            this.Cold = true;

            this.StandardSpawn(description);

            // Starting the first timer at half the period staggers the waves: with 240, the first
            // timer fires at 120 and the second at 240, then each fires every 240, so a wave lands
            // every 120.
            this.Wave1Timer = this._waveTime / 2;
            this.Wave2Timer = this._waveTime;

            //enemy base

            this.SpawnDefensiveStructuresInTerritory(1, 40 + (200 * this.difficulty).IntValue, new System.Collections.Generic.List<StructureData>() { StructureData.GetData("structure_machinegun") }, false, true);

            // Starting food is never positive because (difficulty - 1) * 100 is capped at 0:
            // difficulty 0.5 starts at -50 and difficulty 2 starts at 0.
            this.World.Factions[2].Food = FInt.Min(0, (this.difficulty - 1) * 100);
            this.World.Factions[3].Food = FInt.Min(0, (this.difficulty - 1) * 100);

            MineralData campsiteData = MineralData.GetData("campsite");

            // Only campsites with no structure on them and not being removed are eligible. The
            // loop below indexes this list directly, so it must hold at least _numEnemyCampfires
            // entries or the indexing throws.
            List<Mineral> campsites = this._session.World.EntityMinerals.Where(m => m.GetData() == campsiteData && this.World.GetStructure(m.GridPosition) == null && !m.IsRemoving()).ToList();
            for (int i = 0; i < this._numEnemyCampfires; i++)
            {
                Structure campfire = new Structure();
                // Each campfire is created for player 1 and finished at once: the build-complete
                // event fires, the world commits the new entity, then it spawns and territory is
                // recomputed before CampfireComplete runs.
                campfire.OnCreate(this.World, DataSet.Active.CampfireData, 1, campsites[i].GridPosition, true);
                campfire.ExecuteEvent(EventType.OnBuildComplete, null);
                this.World.AddAndRemoveEntities();
                campfire.Spawn();
                this.World.UpdateTerritory();

                this.CampfireComplete(campfire, false);

                // Candidate gun offsets relative to the campfire's grid position. A fresh list is
                // built for each campfire, and SelectRandomAndRemove draws from it once for each
                // of the _numCampfireMGs guns.
                List<Point2> positions = new List<Point2>() { new Point2(-1, -1), new Point2(2, -1), new Point2(-1, 2), new Point2(2, 2) };
                for (int j = 0; j < this._numCampfireMGs; j++)
                {
                    this.SpawnStructure("structure_machinegun", campfire.GridPosition + GameUtils.SelectRandomAndRemove(this.World.Random, positions), 1, true, true);
                }
            }

            this.CreatePrisonCampAnywhere(0, 1, new List<Tuple<int, ActorData>>()
                {
                    new Tuple<int, ActorData>(1, ActorData.GetData("badger")),
                    new Tuple<int, ActorData>(1, ActorData.GetData("badger")),
                    new Tuple<int, ActorData>(1, ActorData.GetData("badger")),
                    new Tuple<int, ActorData>(1, ActorData.GetData("badger")),
                },
                new List<BuildableData>()
                {
                    StructureData.GetData("structure_artillery"),
                    StructureData.GetData("structure_artillery"),
                    StructureData.GetData("structure_artillery"),
                    StructureData.GetData("structure_artillery")
                });

            // Campsites count toward the mill total alongside windmills. Eval_DiscoverMills
            // matches the same two data types when it counts explored ones.
            foreach (Mineral m in this._session.World.EntityMinerals)
            {
                if (m.GetData() == DataSet.Active.WindmillData || m.GetData() == DataSet.Active.CampsiteData)
                {
                    this._totalMills++;
                }
            }
        }

        public override void Update(FInt dt)
        {
            base.Update(dt);

            if (this._millsDiscovered < this._totalMills)
            {
                // The heroic timer stays on the HUD while any mill is unexplored, warning from 10
                // before the deadline (95 with the default 105). Once all are found, the null
                // title and zero times clear it.
                this.ShowObjectiveHUDTimer(Localization.Get(LocString.HUD_Heroic), this._session.MatchTime, this._discoverMillTime - 10 * 1, this._discoverMillTime);
            }
            else
            {
                this.ShowObjectiveHUDTimer(null, this._session.MatchTime, 0, 0);
            }

            this._windTimer -= dt;
            if (this._windTimer <= 0)
            {
                // Adding the period instead of resetting to it keeps the overshoot, so the change
                // cadence does not drift with frame length.
                this._windTimer += _windTime;

                // The new direction is uniform over a full circle, 0 to 2π radians.
                this.World.Weather.WindAngle = (FInt)(float)(this.World.Random.NextDouble() * System.Math.PI * 2);
                Singleton<AudioManager>.Use.PlayCue("event:/sfx/story/04_archimedes/amb_windchange");
            }

            // Income per time unit grows by 1 every 90 of match time, bounded below by difficulty
            // and above by (1 + difficulty) * 3. At difficulty 1 the value is 0 at the start and
            // clamps up to 1; time 180 gives 2, and from 450 on it stays at 6.
            FInt enemyFoodRate = FInt.Clamp(this._session.MatchTime / (30 * 3) + this.difficulty - 1, this.difficulty, (1 + this.difficulty) * 3);
            this.World.Factions[2].Food += dt * enemyFoodRate;
            this.World.Factions[3].Food += dt * enemyFoodRate;

            this.Wave1Timer -= dt;
            if (this.Wave1Timer <= 0)
            {
                this.Wave1Timer += this._waveTime;
                // This timer sends faction 2's units toward a spawn point of player 0 and then
                // builds faction 3's wave. The second timer does the reverse.
                this.RallyTroops(2, 0);

                this.SpawnWave(3);
            }

            this.Wave2Timer -= dt;
            if (this.Wave2Timer <= 0)
            {
                this.Wave2Timer += this._waveTime;
                this.RallyTroops(3, 0);

                this.SpawnWave(2);
            }
        }

        private void SpawnWave(int playerIndex)
        {
            Faction playerFaction = this.World.Factions[playerIndex];

            List<StructureData> deckData = new List<StructureData>();
            foreach (var card in playerFaction.Deck.Cards)
            {
                deckData.Add(card.Data);
            }

            // The faction's current food, truncated to int, is the budget for spawning structures
            // from its deck cards. The build cost of each spawned structure is then charged.
            List<Structure> spawned = this.SpawnDefensiveStructuresInTerritory(playerIndex, (int)playerFaction.Food, deckData, false, true);
            foreach (var spawn in spawned)
            {
                playerFaction.Food -= spawn.GetData().BuildCost;
                Armada.Behaviors.Production production = spawn.GetBehavior<Armada.Behaviors.Production>();
                // Non-summon producers appear 5 short of finishing their build. If they can
                // produce and afford it, they are also 5 short of their first unit, and that cost
                // is charged too. Every other spawned structure starts from zero build progress.
                if (production != null && !(production.Data as BehaviorDataProduction).Summon)
                {
                    spawn.BuildProgress = spawn.GetData().BuildTime - 5;

                    if (production.CanProduce() && production.CanAffordToProduce())
                    {
                        production.ProductionProgress = spawn.GetData().ProductionTime - 5;
                        playerFaction.Food -= spawn.GetData().ProductionCost;
                    }
                }
                else
                {
                    spawn.BuildProgress = 0;
                }
            }

            //Make the building sound
            if (this._session.MatchTime > 5 && spawned.Count > 0)
            {
                // The cue plays only once 5 units of match time have passed and the wave placed at
                // least one structure.
                Singleton<AudioManager>.Use.PlayCue("event:/sfx/story/general/enemy_spawn");
            }
        }

        private void RallyTroops(int playerIndex, int enemyIndex)
        {
            Faction playerFaction = this.World.Factions[playerIndex];

            // When enemyIndex equals playerIndex, the target is a random structure of that player;
            // otherwise it is a random spawn point of the enemy faction. If the chosen list is
            // empty, the rally point stays null and no unit is changed.
            FPoint? rallyPoint = null;
            if (enemyIndex == playerIndex)
            {
                List<Structure> currentStructures = this.World.EntityStructures.Where(s => s.PlayerIndex == enemyIndex).ToList();
                if (currentStructures.Count > 0)
                {
                    rallyPoint = currentStructures[this.World.Random.Next(currentStructures.Count)].WorldPosition;
                }
            }
            else
            {
                List<Structure> spawnPoints = this.World.Factions[enemyIndex].SpawnPoints;
                if (spawnPoints.Count > 0)
                {
                    rallyPoint = spawnPoints[this.World.Random.Next(spawnPoints.Count)].WorldPosition;
                }
            }

            if (rallyPoint != null)
            {
                foreach (var unit in playerFaction.RallyableUnits)
                {
                    unit.RallyPosition = rallyPoint.Value;
                    unit.RallyPositionChanged = true;
                }
            }
        }

        private string GetMillObjectiveProgress(Script.ObjectiveState state)
        {
            this._stringBuilder.Clear();
            // There are three forms. The first is the failure text. The second is "found/total"
            // once all mills are found. The third is "found/total" plus the time left: for
            // example, 3 of 5 at time 45 against 105 shows "3/5" and the timer string for 60.
            if (state == Script.ObjectiveState.Failed)
            {
                this._stringBuilder.AppendFormat(Localization.Get(LocString.Mission_Failed));
            }
            else if (this._millsDiscovered == this._totalMills)
            {
                this._stringBuilder.AppendFormat("{0}/{1}", this._millsDiscovered, this._totalMills);
            }
            else
            {
                this._stringBuilder.AppendFormat("{0}/{1} {2}",
                    this._millsDiscovered, this._totalMills, MissionScript.GetTimerString(this._discoverMillTime - this._session.MatchTime));
            }

            return this._stringBuilder.ToString();
        }

        protected Script.ObjectiveState Eval_DiscoverMills(FInt dt)
        {
            // The title is refreshed on every evaluation so the progress text and countdown stay
            // current.
            this.ObjectivesSecondary[0].UpdateTitle();

            //Check win
            if (this._millsDiscovered == this._totalMills)
            {
                // Once every mill is found, the count is no longer recomputed. Completion then
                // waits for session results with team 0 winning, and the objective stays in
                // progress even past the deadline.
                if (this._session.Results != null 
                    && this._session.Results.WinningTeam == 0)
                {
                    return Script.ObjectiveState.Completed;
                }
                else
                {
                    return Script.ObjectiveState.InProgress;
                }
            }
            else if (this._session.MatchTime < this._discoverMillTime)
            {
                // Before the deadline, the count is rebuilt from zero on each call by checking
                // whether the player army's team has explored each mill's grid cell.
                this._millsDiscovered = 0;
                foreach (Mineral m in this._session.World.EntityMinerals)
                {
                    if (m.GetData() == DataSet.Active.WindmillData || m.GetData() == DataSet.Active.CampsiteData)
                    {
                        if (this._session.World.GetExplored(this._playerArmy.Team, m.GridPosition))
                        {
                            this._millsDiscovered++;
                        }
                    }
                }
                return Script.ObjectiveState.InProgress;
            }
            else
            {
                // Reached only when the deadline has passed with at least one mill unexplored.
                return Script.ObjectiveState.Failed;
            }
        }

        protected void Exec_DiscoverMills(Script.ObjectiveState objectiveState)
        {
            this.ObjectivesSecondary[0].UpdateTitle();

            // Any state other than Completed plays the failure cue.
            Singleton<AudioManager>.Use.PlayCue(objectiveState == Script.ObjectiveState.Completed ?
                "event:/sfx/story/general/heroic_complete" : "event:/sfx/story/general/heroic_failed");

            if (objectiveState == Script.ObjectiveState.Completed)
            {
                this.CompleteHeroic(AchievementsManager.AchievementType.Archimedes_m03);
            }
        }

        public override void OnSessionEnded(object sender, GameResult result)
        {
            // A team 0 win marks the story mission as won before the base handler runs.
            if (result.WinningTeam == 0)
            {
                this.StoryModeWin();
            }

            base.OnSessionEnded(sender, result);
        }
    }
}
