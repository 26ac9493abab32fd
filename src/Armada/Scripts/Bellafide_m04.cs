/*
 * Runs a story mission in which the player must destroy the enemy gristmills, with a heroic goal
 * of owning six gristmills. StartOnce scales the enemy spawn and food, rings each enemy mill with
 * four turrets, and scatters extra enemy defences. It also places recruitable neutral actors near
 * the player's spawn, chosen by difficulty. Each Update recounts the surviving scattered defences,
 * toggles group help and runs the farm and attack reminder countdowns. OnUnitDeath arms the attack
 * countdown, and OnBuild reads it when choosing between the build-warrens and attack voice lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Armada.Network;
using Armada.Utils;
using ArmadaData;
using BehaviorData = ArmadaData.BehaviorData;
using StructureData = ArmadaData.StructureData;

namespace Armada.Scripts {
    public class Bellafide_m04 : MissionScript {

        #region Constants and Fields ***************************************************************

        // Constants.
        private const int _netWorthRequired = 3000;

        // Timer.
        private FInt _survivalTime = 6 * 60;
        public FInt PatrolTimer = 0;

        /// <summary>
        /// Holds the structures returned by SpawnDefensiveStructuresAnywhere; Update recounts how
        /// many of them are alive.
        /// </summary>
        private List<Structure> _defense;
        private int _structuresAlive;

        public FInt WaveTimer;
        private FInt _waveTime = 30;
        public bool WaveGather;
        public FInt BuildTimer;

        private List<Mineral> _neutrals;

        private const int _millsRequired = 6;
        /// <summary>
        /// Counts down in Update while farms can be built and the player has fewer than 8. OnBuild
        /// resets it to 60 whenever a player farm is built.
        /// </summary>
        private FInt _farmReminderTimer = 60;
        /// <summary>
        /// Set to 30 when an enemy structure dies. OnBuild plays the attack line only once it has
        /// counted down to zero.
        /// </summary>
        private FInt _attackReminderTimer = 60;

        #endregion

        public Bellafide_m04() {
            AddPrimaryObjective(Localization.Get(ArmadaData.LocString.Mission_Objective_DestroyEnemyGristmills), null, Eval_DestroyHQs, Exec_DestroyHQs);

            AddSecondaryObjective(Localization.Format(ArmadaData.LocString.Mission_Objective_BF_m04_heroic, _millsRequired.ToString()), 
                s => { return s == Script.ObjectiveState.Completed ? null : _playerArmy.Gristmills.Count + "/" + _millsRequired; },
                Eval_Secondary, Exec_Secondary);
        }

        public override void OnSessionEnded(object sender, GameResult result) {
            if (result.GetLocalWinState() == GameResult.WinState.WIN) {
                StoryModeWin();
            }
            base.OnSessionEnded(sender, result);
        }

        public override void PostLoad(Session session, World world) {
            base.PostLoad(session, world);
            World.Events.BuildStructureEvents.Listen(OnBuild);
        }

        public override void StartOnce(SessionDescription description) {
            base.StartOnce(description);

            // Enemy attack
            var knownSlopePoints = new SortedDictionary<int, FInt> {
                { 0, 1 / difficulty },
                { 1, FInt.Max(0.5, difficulty) }
            };
            FullScaledSpawn(description, knownSlopePoints);

            // Enemy food is 200 per difficulty step above 1: 0 at difficulty 1 or below, 100 at
            // 1.5 and 200 at 2.
            World.Factions[1].Food = FInt.Max(0, difficulty - 1) * 200;

            // Fortify mills.
            foreach (var mill in World.EntityStructures.Where(s => s.PlayerIndex == 1 && s.GetData() == DataSet.Active.GristmillData).ToList()) {
                SpawnDefender(mill.GridPosition, new Point2(4, 4));
                SpawnDefender(mill.GridPosition, new Point2(4, -3));
                SpawnDefender(mill.GridPosition, new Point2(-3, 4));
                SpawnDefender(mill.GridPosition, new Point2(-3, -3));
            }

            // Keeps only the minerals whose grid cell has no structure on it.
            _neutrals = World.EntityMinerals.Where(m => World.GetStructure(m.GridPosition) == null).ToList();
            SpawnDefensiveStructuresInTerritory(1, 3 * 60, new List<StructureData> { StructureData.GetData("warren_owl") });
            // The amount argument scales with difficulty: 360 at difficulty 1 and 720 at 2.
            _defense = SpawnDefensiveStructuresAnywhere(1, (6 * 60 * difficulty).IntValue, new List<StructureData> { StructureData.GetData("structure_machinegun") }, true, false, null, false);
            _structuresAlive = _defense.Count;

            // At difficulty 1 or below the player gets a boar, a ferret and a squirrel. Up to 1.5
            // they get two squirrels and a ferret, and above that a squirrel and a ferret. All
            // spawn near spawn position 0 and are made recruitable.
            if (difficulty <= 1) {
                CreateAndSpawnActor("boar", -1, World.SpawnPositions[0] + new Point2(3, -3))?.MakeRecruitable();
            } else {
                CreateAndSpawnActor("squirrel", -1, World.SpawnPositions[0] + new Point2(3, -3)).MakeRecruitable();
            }

            if (difficulty <= 1.5) {
                CreateAndSpawnActor("ferret", -1, World.SpawnPositions[0] + new Point2(-4, 3)).MakeRecruitable();
                CreateAndSpawnActor("squirrel", -1, World.SpawnPositions[0] + new Point2(-3, 3)).MakeRecruitable();
            } else {
                CreateAndSpawnActor("ferret", -1, World.SpawnPositions[0] + new Point2(-4, 3)).MakeRecruitable();
            }

            _playerArmy.Commander.VoiceOver.Speak(LocString.BF_VO_Mission04_Spawn, DialogType.PersistentQuest, 9f);
        }

        private void SpawnDefender(Point2 pos, Point2 offset) {
            var position = pos + offset;
            SpawnStructure("structure_machinegun", position, 1, true, true);
        }

        public override void Update(FInt dt) {
            base.Update(dt);
            // Speech is suppressed for the first 5 seconds of match time and allowed after that.
            _playerArmy.Commander.VoiceOver.SuppressSpeech(_session.MatchTime < 5);

            // Recounted from scratch every frame; structures that are dead or being removed are
            // not counted.
            _structuresAlive = 0;
            foreach (var structure in _defense) {
                if (structure.Alive && !structure.IsRemoving()) {
                    ++_structuresAlive;
                }
            }

            ObjectivesPrimary[0].UpdateTitle();
            ObjectivesSecondary[0].UpdateTitle();

            // Group help turns on once the player owns any production structure, and turns off
            // while player 0 is starving. Otherwise it keeps its last value.
            if (!IsStarving(0)) {
                if (_playerArmy.DeckStats.Where(v => v.Key.GetBehavior<BehaviorDataProduction>() != null && v.Value.UnitCount > 0).Count() > 0) {
                    ShowGroupHelp = true;
                }
            } else {
                ShowGroupHelp = false;
            }

            if (_playerArmy.HasAvailableFarms && _playerArmy.Farms.Count < 8) {
                _farmReminderTimer -= dt;
                if (_farmReminderTimer <= 0) {
                    _playerArmy.Commander.VoiceOver.Speak(LocString.BF_VO_Mission04_FarmReminder, DialogType.PersistentQuest, 8f);
                    _farmReminderTimer = 60;
                }
            }

            if (_attackReminderTimer > 0) {
                _attackReminderTimer -= dt;
            }
        }

        #region Script.Trigger Functions ***********************************************************

        protected Script.ObjectiveState Eval_Secondary(FInt dt) {
            // Completes as soon as the player holds six gristmills, with no requirement to win
            // first.
            if (_playerArmy.Gristmills.Count >= _millsRequired) {
                return Script.ObjectiveState.Completed;
            } else {
                return Script.ObjectiveState.InProgress;
            }
        }

        protected void Exec_Secondary(Script.ObjectiveState objectiveState) {
            // play audio cue
            Singleton<AudioManager>.Use.PlayCue(objectiveState == Script.ObjectiveState.Completed ? 
                "event:/sfx/story/general/heroic_complete" : "event:/sfx/story/general/heroic_failed");

            if (objectiveState == Script.ObjectiveState.Completed) {
                CompleteHeroic(AchievementsManager.AchievementType.Bellafide_m04);
            }
        }

        #endregion

        protected override void OnUnitDeath(object sender, Buildable unit) {
            base.OnUnitDeath(sender, unit);

            // Only the death of a non-player structure restarts the attack countdown.
            if (unit.PlayerIndex != 0 && unit is Structure) {
                _attackReminderTimer = 30;
            }
        }

        private void OnBuild(object sender, Structure built) {
            if (built.PlayerIndex == 0) {
                bool reminded = false;

                // A lazy query over production deck entries; each Sum below walks it again.
                var structures = _playerArmy.DeckStats.Where(v => v.Key.GetBehavior<BehaviorDataProduction>() != null);
                // True if either supply-weighted or built-count-weighted production cost exceeds
                // 360. For example, three built producers costing 150 each give 450, so this is
                // true.
                var foodSpending = structures.Sum(v => v.Value.MaxSupply * v.Key.ProductionCost) > 360 ||
                                    structures.Sum(v => v.Value.UnitCount * v.Key.ProductionCost) > 360;

                // A voice line is considered when a farm brings the count to 8 or more, when 6 or
                // more bullet hives are built, or when a producer lifts supply-weighted cost above
                // 600.
                if (built.GetData() == DataSet.Active.FarmData) {
                    _farmReminderTimer = 60;
                    if (_playerArmy.Farms.Count >= 8) {
                        reminded = true;
                    }
                } else if (built.GetData().GetName() == "structure_machinegun") {
                    if (_playerArmy.DeckStats[built.GetData()].UnitCount >= 6) {
                        reminded = true;
                    }
                } else if (built.GetData().GetBehavior<BehaviorDataProduction>() != null) {
                    // trigger if we built 600 food worth of producer
                    if (structures.Sum(v => v.Value.MaxSupply * v.Key.ProductionCost) > 600) {
                        reminded = true;
                    }
                }

                if (reminded) {
                    // With low food spending the player is told to build warrens; otherwise the
                    // attack line plays, but only after the attack countdown has run out.
                    if (!foodSpending) {
                        _playerArmy.Commander.VoiceOver.Speak(LocString.BF_VO_Mission04_BuildWarrens, DialogType.PersistentQuest, 8f);
                    } else {
                        if (_attackReminderTimer <= 0) {
                            _playerArmy.Commander.VoiceOver.Speak(LocString.BF_VO_Mission04_Attack, DialogType.PersistentQuest, 8f);
                        }
                    }
                }
            }
        }
    }
}
