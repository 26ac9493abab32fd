/*
 * Runs a scripted story mission in which the player must survive for three minutes, with a heroic
 * goal of owning 16 farms by the time the match is won. The constructor registers the objectives,
 * StartOnce places the commander and locks features, and Update steps a tutorial through stage
 * values 0, 1, 2, 4 and then a final stage, unlocking building, burrowing and defences in turn.
 * Voice lines and button hints are chosen there each frame. OnBuild and OnUnitDeath only reset the
 * farm reminder countdown that the final stage reads.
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
    public class Bellafide_m03 : MissionScript {

        #region Constants and Fields ***************************************************************

        // Constants.
        private const int _farmerCount = 16;

        // Timer.
        private FInt _survivalTime = 3 * 60;

        // Fields.
        private bool _hasBurrowed;
        private bool _hasBuilt;
        /// <summary>
        /// Counts down by dt in every Update while positive; each stage change sets it to 1 so the
        /// next stage waits about a second.
        /// </summary>
        private FInt _tutorialPauseTimer;
        private int _tutorialStage;
        /// <summary>
        /// Counts down only in the final tutorial stage. OnBuild sets it to 60 when a player farm
        /// is built and OnUnitDeath sets it to 30 when a player unit dies.
        /// </summary>
        private FInt _farmReminder = 1 * 60;

        #endregion

        public Bellafide_m03() {
            AddSurvivalObjective(Localization.Get(ArmadaData.LocString.Mission_Objective_BF_m03, ""), _survivalTime);

            // The progress lambda shows the live farm count, and Update refreshes the title every
            // frame so the number follows the player's farms.
            AddSecondaryObjective(Localization.Format(ArmadaData.LocString.Mission_Objective_BF_m03_heroic, _farmerCount.ToString()), state => _playerArmy.Farms.Count.ToString(),
                Eval_RecruitFarmers, Exec_RecruitFarmers);
            AddHiddenObjective(Eval_DestroyHQs, Exec_DestroyHQs, true);
        }

        public override void OnSessionEnded(object sender, GameResult result) {
            if (result.GetLocalWinState() == GameResult.WinState.WIN) {
                // StoryModeWin is called only for a local win, and before the base handler runs.
                StoryModeWin();
            }
            base.OnSessionEnded(sender, result);
        }

        public override void PostLoad(Session session, World world) {
            base.PostLoad(session, world);
            // Subscribed after base.PostLoad has run, so that World is available to attach OnBuild
            // to.
            World.Events.BuildStructureEvents.Listen(OnBuild);
        }

        public override void StartOnce(SessionDescription description) {
            base.StartOnce(description);

            // Enemy attack
            if (difficulty > 1) {
                var knownSlopePoints = new SortedDictionary<int, FInt> {
                    { 0, 1 / difficulty },
                    { 1, difficulty }
                };
                FullScaledSpawn(description, knownSlopePoints);
            } else {
                StandardSpawn(description);
            }

            // Player Commander Position
            var gris = World.EntityStructures.Where(s => s.GetData() == DataSet.Active.GristmillData && s.PlayerIndex == 0).ElementAt(1);
            _playerArmy.Commander.WorldPosition = gris.WorldPosition + new FPoint(gris.SpawnOffset.X, 0, gris.SpawnOffset.Z);

            World.EntityStructures.First(s => s.PlayerIndex == 0 && s.GetData() == DataSet.Active.GristmillData);
            _playerArmy.Food = 60;

            // Levelling, selling, starvation and gristmill building start disabled; the tutorial
            // stages unlock them, and the bullet hive is re-added in stage 4.
            LevelUpAllowed = false;
            SellingAllowed = false;
            StarvationEnabled = false;

            _playerArmy.CanBuildGristmills = false;
            _playerArmy.Commander.VoiceOver.SuppressSpeech(true);

            RemoveFromDeck("structure_machinegun");
        }

        public override void Update(FInt dt) {
            base.Update(dt);

            ObjectivesSecondary[0].UpdateTitle();

            ShowObjectiveHUDTimer(Localization.Get(ArmadaData.LocString.Mission_Objective_Survive), _session.MatchTime, _survivalTime - 10, _survivalTime, true);

            if (_tutorialPauseTimer > 0) {
                _tutorialPauseTimer -= dt;
            }

            // Cleared every frame, so a hint shows only while the stage that sets it still meets
            // its condition in this frame.
            ButtonHintText = null;

            if (_tutorialStage == 0) {
                // MatchTime only grows, so stage 0 ends one second into the match and is not
                // entered again.
                if (_session.MatchTime > 1) {  // this should only trigger at the start of the match
                    _tutorialStage = 1;
                    _tutorialPauseTimer = 1;  // a brief pause after match begins
                }
            } else if (_tutorialStage == 1) {
                if (_tutorialPauseTimer <= 0) {
                    HighlightFarms = true;
                    _playerArmy.Commander.VoiceOver.Speak(LocString.BF_VO_Mission03_Spawn, DialogType.PersistentQuest);
                    // Advances as soon as a player farm exists that is not yet complete, that is,
                    // when one has been placed rather than finished.
                    if (World.EntityStructures.Count(s => s.PlayerIndex == 0 && s.GetData() == DataSet.Active.FarmData && !s.BuildComplete) > 0) {
                        _tutorialStage = 2;
                        _tutorialPauseTimer = 1;  // a brief pause after building is done
                        HighlightFarms = false;
                        MissionObjectiveSubSuccess();
                    }
                }
            } else if (_tutorialStage == 2) {
                if (_tutorialPauseTimer <= 0) {
                    _playerArmy.CanBuildFarms = false;
                    _playerArmy.CanBuildGristmills = false;

                    // The burrow prompt starts only while the commander's HealTimer is above 1.
                    if (_playerArmy.Commander.HealTimer > 1) { 
                        _playerArmy.Commander.VoiceOver.Speak(LocString.BF_VO_Mission03_Burrow, DialogType.PersistentQuest);

                        if (_playerArmy.Commander.IsPostureInactive(PostureType.BURROW_HOME) && _burrowHintTimer <= 0) {
                            ButtonHintText = Localization.Get(ArmadaData.LocString.GameView_HoldToBurrow);
                            ButtonHintAction = Bindings.GameActions.WarpHome;
                        }

                        // Completes only for a home burrow whose cause is BURROW; stage 3 is never
                        // set, so the script moves straight from 2 to 4.
                        if (_playerArmy.Commander.IsPostureActive(PostureType.BURROW_HOME) && _playerArmy.Commander.BurrowCause == BurrowType.BURROW) {
                            _tutorialPauseTimer = 1;  // a brief pause after burrowing
                            _tutorialStage = 4;
                            ButtonHintText = null;
                            MissionObjectiveSubSuccess();
                        }
                    }
                }
            } else if (_tutorialStage == 4) {
                // Waits for the pause, for the commander to have left the home burrow, and for
                // _burrowHintTimer to run out, which takes 3 seconds after surfacing.
                if (_tutorialPauseTimer <= 0 && _playerArmy.Commander.IsPostureInactive(PostureType.BURROW_HOME) && _burrowHintTimer <= 0) {
                    AddToDeck("structure_machinegun", 1, -1);
                    SellingAllowed = true;
                    HighlightBuildableTerritory = true;
                    _playerArmy.CanBuildFarms = false;
                    ButtonHintText = null;
                    _playerArmy.Commander.VoiceOver.Speak(LocString.BF_VO_Mission03_BuildDefense, DialogType.PersistentQuest);
                    var state = _playerArmy.Army.CanBuild(_playerArmy.FactionInputController.GetSelectedStructure_VIZ_ONLY(), 
                                                          _playerArmy.Commander.GridPosition);
                    // HasOnly means the hint appears only when the build response carries no flag
                    // other than Valid or Queue.
                    if (state.HasOnly(Army.BuildResponse.Valid | Army.BuildResponse.Queue)) {
                        ButtonHintText = Localization.Get(ArmadaData.LocString.GameView_BuildBulletHive);
                        ButtonHintAction = Bindings.GameActions.BuildStructure;
                    }
                    Faction.DeckStat deckstat;
                    // The stage ends once the deck stats show at least one built bullet hive.
                    if (_playerArmy.DeckStats.TryGetValue(StructureData.GetData("structure_machinegun"), out deckstat) && deckstat.UnitCount > 0) {
                        _tutorialPauseTimer = 1;  // a brief pause after building
                        _tutorialStage = 5;
                        HighlightBuildableTerritory = false;
                        _playerArmy.Commander.VoiceOver.Speak(LocString.BF_VO_Mission03_Both, DialogType.PersistentQuest, 10f);
                        MissionObjectiveSubSuccess();
                    }
                }
            } else {
                if (_tutorialPauseTimer <= 0) {
                    _playerArmy.Commander.VoiceOver.SuppressSpeech(false);
                    _playerArmy.CanBuildGristmills = true;
                    _playerArmy.CanBuildFarms = true;

                    HighlightFarms = true;
                    ButtonHintText = null;

                    // The build hint is considered only when DoBurrowHint returns false and the
                    // post-burrow delay has elapsed.
                    if (!DoBurrowHint(dt)) {
                        if (_burrowHintTimer <= 0) {
                            var state = _playerArmy.Army.CanBuild(_playerArmy.FactionInputController.GetSelectedStructure_VIZ_ONLY(), _playerArmy.Commander.GridPosition);
                            if (state.HasOnly(Army.BuildResponse.Valid | Army.BuildResponse.Queue)) {
                                ButtonHintText = Localization.Get(ArmadaData.LocString.GameView_BuildBulletHive);
                                ButtonHintAction = Bindings.GameActions.BuildStructure;
                            }
                        }
                    }
                    
                    _farmReminder -= dt;
                    // After reaching zero the countdown stays at or below zero until OnBuild or
                    // OnUnitDeath resets it.
                    if (_farmReminder <= 0) {
                        _playerArmy.Commander.VoiceOver.Speak(LocString.BF_VO_Mission03_MoreFarms, DialogType.PersistentQuest, 10f);
                    }
                }
            }


            // Pressing either rally-group action in this frame triggers the rally bark.
            if (_playerArmy.FactionInputController.GetCurrentFrameInput_VIZ_ONLY().GetAction(Input.ActionType.eRallyGroup1) ||
                _playerArmy.FactionInputController.GetCurrentFrameInput_VIZ_ONLY().GetAction(Input.ActionType.eRallyGroup2)) {
                _playerArmy.Commander.VoiceOver.Speak(LocString.BF_VO_Mission03_NoArmy, DialogType.CommanderBarkRally, 5);
            }

            // While burrowed home the hint timer is held at 3, and it counts down once the
            // commander is out. The stages check that it has reached zero before showing hints.
            if (_playerArmy.Commander.IsPostureInactive(PostureType.BURROW_HOME)) {
                if (_burrowHintTimer > 0) {
                    _burrowHintTimer -= dt;
                }
            } else {
                _burrowHintTimer = 3;
            }
        }

        #region Script.Trigger Functions ***********************************************************

        protected Script.ObjectiveState Eval_RecruitFarmers(FInt dt) {
            // Completion needs recorded results naming the player's team as winner and at least 16
            // farms, so this can only complete at the end of a won match.
            if (_session.Results != null && _session.Results.WinningTeam == _playerArmy.Team && _playerArmy.Farms.Count >= _farmerCount) {
                return Script.ObjectiveState.Completed;
            } else {
                return Script.ObjectiveState.InProgress;
            }
        }

        protected void Exec_RecruitFarmers(Script.ObjectiveState objectiveState) {
            // play audio cue
            Singleton<AudioManager>.Use.PlayCue(objectiveState == Script.ObjectiveState.Completed ?
                "event:/sfx/story/general/heroic_complete" : "event:/sfx/story/general/heroic_failed");

            if (objectiveState == Script.ObjectiveState.Completed) {
                CompleteHeroic(AchievementsManager.AchievementType.Bellafide_m03);
            }
        }

        #endregion

        public override int GetSkirmishMusicTier(Faction audioSourceFaction) {
            // 30 second grace period, then transition to the next tier every 75 seconds.
            return ArmadaMathHelper.Clamp((int)((_session.MatchTime - 30) / 75) + 1, 1, 3);
        }

        private void OnBuild(object sender, Structure structure) {
            // Only player 0 farms reset the reminder, and they set it back to the full 60 seconds.
            if (structure.PlayerIndex == 0 && structure.GetData() == DataSet.Active.FarmData) {
                _farmReminder = 60;
            }
        }

        protected override void OnUnitDeath(object sender, Buildable unit) {
            base.OnUnitDeath(sender, unit);

            // Any player 0 unit death brings the reminder forward to 30 seconds.
            if (unit.PlayerIndex == 0) {
                _farmReminder = 30;
            }
        }
    }
}
