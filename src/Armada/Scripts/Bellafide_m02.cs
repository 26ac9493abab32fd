/*
 * Runs a scripted story mission. StartOnce sets up the map: it spawns both sides' HQs and farms,
 * places four machine guns around each enemy gristmill for player index 2, adds one falcon and
 * tunes the commander's health and the player's food. Update then drives a per-frame state machine
 * that walks the player through building a squirrel and a ferret warren, waiting for their units,
 * rallying and opening help. StartOnce must run first, because it resolves the two warren data
 * objects that Update, the objectives and the death handler use as DeckStats keys. Once the
 * tutorial reaches Done, Update passes each frame to DoRallyHints, which turns rally presses and
 * releases into commander barks with the help of GetFireType and a hold timer. The primary
 * objective ends the match when faction 1 has no finished, living gristmill or campfire, and the
 * heroic objective completes at eight warrens.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ArmadaData;
using Armada.Behaviors;
using Armada.Utils;

namespace Armada.Scripts
{
    /// <summary>
    /// Tutorial progress and bark timers live in fields, so Update and DoRallyHints can carry on
    /// each frame from where the previous frame stopped.
    /// </summary>
    public class Bellafide_m02 : MissionScript
    {
        /// <summary>
        /// Stages only move forward, in declared order, one step per satisfied condition in Update.
        /// Intro is the enum's default value, so a new mission starts there, and nothing leaves
        /// Done.
        /// </summary>
        private enum TutorialStages
        {
            Intro,
            BuildWarren,
            OtherWarren,
            Wait,
            RallyGroup,
            Help,
            Done
        }

        /// <summary>
        /// Resolved by name in StartOnce and null before that, so the DeckStats lookups in Update
        /// and OnUnitDeath depend on StartOnce having run.
        /// </summary>
        private StructureData _squirrelWarren;
        private StructureData _ferretWarren;

        private TutorialStages _tutorialStage;

        /// <summary>
        /// Counts down by dt while it is positive. Most stages wait for it to reach zero or below
        /// before they speak or check their exit condition, which spaces out voice lines, for
        /// example six seconds after the first warren is built. The Wait stage ignores it.
        /// </summary>
        private FInt _tutorialPauseTimer;

        /// <summary>
        /// Ticks down only in the Done stage and only while the army is not wiped. Each damage hint
        /// sets it to 6, so the next hint waits at least six seconds.
        /// </summary>
        private FInt _damageHintTimer;

        /// <summary>
        /// Records whether rally group 1 or 2 was held, with the commander able to give orders, on
        /// the previous DoRallyHints call. Comparing it with the current input finds the release
        /// frame.
        /// </summary>
        private bool _rallyActive1;
        private bool _rallyActive2;
        /// <summary>
        /// Adds up dt while a rally button is held. It is reset only on a frame with no rally held
        /// and with rallyable units present; once it passes HoldYourFireTime, the Hold or Attack
        /// bark is requested.
        /// </summary>
        private float _holdYourFireTimer = 0f;
        private const float HoldYourFireTime = 0.5f;

        /// <summary>
        /// One-shot flags, so each damage hint in the Done stage is spoken at most once per
        /// mission.
        /// </summary>
        private bool _doneSquirrels;
        private bool _doneFerrets;
        /// <summary>
        /// Used by the heroic objective (eight warrens of either kind) and by the structure cap in
        /// Update, which trips above twice this value.
        /// </summary>
        private const int _heroicWarrens = 8;

        /// <summary>
        /// Registers both objectives. The heroic text is formatted with the warren target, so the
        /// number shown follows _heroicWarrens.
        /// </summary>
        public Bellafide_m02()
        {
            AddPrimaryObjective(
                Localization.Get(ArmadaData.LocString.Mission_Objective_DestroyEnemyGristmills),
                null,
                new Trigger.EvaluationFunction(Eval_DestroyHQs),
                new Trigger.ExecutionFunction(Exec_DestroyHQs));

            AddSecondaryObjective(
                Localization.Format(ArmadaData.LocString.Mission_Objective_BF_m02_heroic, _heroicWarrens.ToString()),
                null,
                new Trigger.EvaluationFunction(Eval_BuildWarrens),
                new Trigger.ExecutionFunction(Exec_BuildWarrens));
        }

        public override void PostLoad(Session session, World world)
        {
            base.PostLoad(session, world);

            // OnUnitDeath filters by stage and owner itself, so this listener takes deaths
            // whatever the tutorial stage is.
            World.Events.UnitDeath.Listen(OnUnitDeath);
        }

        public override void OnSessionEnded(object sender, GameResult result)
        {
            // Story progress is recorded only for a local win; the base handling runs in every
            // case afterwards.
            if (result.GetLocalWinState() == GameResult.WinState.WIN)
            {
                StoryModeWin();
            }

            base.OnSessionEnded(sender, result);
        }

        public override void StartOnce(SessionDescription description)
        {
            base.StartOnce(description);

            ShowSellHints = false;

            // Looked up by data name. These objects are the keys into _playerArmy.DeckStats for
            // the rest of the mission.
            _squirrelWarren = StructureData.GetData("warren_squirrel");
            _ferretWarren = StructureData.GetData("warren_ferret");

            // For each spawn of each player, an HQ with its farms in the large layout is placed
            // beside the windmill mineral closest to that player's spawn position.
            for (int i = 0; i < description.Players.Count; ++i)
            {
                for (int j = 0; j < description.Players[i].Spawns.Count; ++j)
                {
                    Mineral closestMineral = FindClosestWindmill(World.SpawnPositions[i]);
                    if (closestMineral != null)
                    {
                        Structure baseStructure = SpawnHQAndFarms(i, closestMineral, description.Players[i].Spawns[j].Farms, true, BalanceData.SpawnFarmLayouts.L);
                        baseStructure.GetBehavior<Refinery>().DepleteFarm = false;
                        baseStructure.SpawnOffset = new Point2(4, 4);
                    }
                }
            }
            // Adjust commander spawnpoint
            World.SpawnPositions[0] = World.SpawnPositions[0] + new Point2(3, 3);
            // Spawn commander
            SpawnCommanderAtPosition(0, World.GetWorldPosition(World.SpawnPositions[0]), true);

            // Applies pending entity changes before territory is recomputed and before
            // EntityStructures is searched for enemy gristmills below.
            World.AddAndRemoveEntities();

            World.UpdateTerritory();

            // Each gristmill owned by player index 1 gets four machine guns at the corners of a
            // square, offset by -3 and +4 on each axis from its grid position. The guns belong to
            // player index 2.
            var ferretHQ = World.EntityStructures.Where(s => s.PlayerIndex == 1 && s.GetData() == DataSet.Active.GristmillData).ToList();
            foreach (var hq in ferretHQ)
            {
                SpawnStructure("structure_machinegun", hq.GridPosition + new Point2(-3, -3), 2, true, true); 
                SpawnStructure("structure_machinegun", hq.GridPosition + new Point2(-3, 4), 2, true, true); 
                SpawnStructure("structure_machinegun", hq.GridPosition + new Point2(4, -3), 2, true, true); 
                SpawnStructure("structure_machinegun", hq.GridPosition + new Point2(4, 4), 2, true, true); 
            }

            int sheepCount = 1;
            // Scales with difficulty but never drops below the base of 840: difficulty 0.5 gives
            // 840, and difficulty 2 gives 1680.
            FInt sheepHealth = 840 * FInt.Max(1,difficulty);
            // Spawns one falcon for player index 2 at the player's adjusted spawn position, with
            // the health computed above.
            SpawnInitialActors(sheepCount, sheepHealth.IntValue, 2, new List<ActorData> { ActorData.GetData("falcon") }, new List<Point2>() { World.SpawnPositions[0]}, 9);

            // Selling stays off until the RallyGroup stage or the structure cap in Update turns it
            // on.
            SellingAllowed = false;
            StarvationEnabled = false; 

            LevelUpAllowed = false;
            // The player cannot build gristmills. The two warrens are added to the deck later, in
            // the Intro stage.
            _playerArmy.CanBuildGristmills = false;
            
            Actor commander = _playerArmy.Commander;
            // Reuses sheepHealth after the falcon has spawned. Commander health falls as
            // difficulty rises: difficulty 0 gives 200, difficulty 1 gives 100, and difficulty 2
            // or more clamps to 1.
            commander.MaxHealth = sheepHealth = FInt.Max(1, 100 + (1 - difficulty) * 100);
            commander.Health = sheepHealth;
            _playerArmy.Commander.VoiceOver.SuppressSpeech(true, true);

            // This starting food is what the OtherWarren stage compares against the selected
            // warren's BuildCost.
            _playerArmy.Food = 60;
            // Remove starting minerals
            foreach (var m in World.EntityMinerals)
            {
                // Only minerals with a structure on their grid cell are kept; every other mineral
                // is removed.
                Structure structureUnderMineral = World.GetStructure(m.GridPosition);
                if (structureUnderMineral == null)
                {
                    m.Remove();
                }
            }
        }
        
        /// <summary>
        /// Counts the actors owned by player index 0 and subtracts one; with four such actors it
        /// returns 3.
        /// </summary>
        private int GetMercenaryCount()
        {
            return this.World.EntityActors.Count(e => e.PlayerIndex == 0) - 1;
        }

        /// <summary>
        /// Each frame, Update first applies the structure cap, then clears the button hint and
        /// ticks the tutorial timer, then runs the one branch that matches the current stage.
        /// </summary>
        public override void Update(FInt dt)
        {
            base.Update(dt);

            Input input = _playerArmy.FactionInputController.GetCurrentFrameInput_VIZ_ONLY();
            // Counts every structure owned by player index 0, of any kind.
            int enemyHeroCount = this.World.EntityStructures.Where(s => s.PlayerIndex == 0).Count();

            // Trips when the count exceeds twice _heroicWarrens. With 17 structures, 17 - 8 = 9 >
            // 8, so it trips; with 16 the result is 8 and building stays on.
            if (enemyHeroCount - _heroicWarrens > _heroicWarrens)
            {
                BuildingAllowed = false;
                SellingAllowed = true;
                // Pressing build while capped plays the max-army line.
                if (_playerArmy.FactionInputController.GetCurrentFrameInput_VIZ_ONLY().GetAction(Input.ActionType.eBuildStructure))
                {
                    _playerArmy.Commander.VoiceOver.Speak(LocString.BF_VO_Mission02_MaxArmy, DialogType.PersistentQuest, 5.0f);
                }
            }
            else
            {
                // The stages below run after this, so the OtherWarren stage can override
                // BuildingAllowed within the same frame.
                BuildingAllowed = true;
            }

            // Cleared every frame, so a hint shows only while a stage keeps setting it.
            ButtonHintText = null;

            // Stages test for <= 0, so overshooting below zero still counts as expired.
            if (_tutorialPauseTimer > 0)
            {
                _tutorialPauseTimer -= dt;
            }

            if (_tutorialStage == TutorialStages.Intro)
            {
                // The first four seconds of match time are the intro; the spawn line is requested
                // every frame between one and four seconds.
                if (_session.MatchTime > 4)
                {
                    _tutorialStage = TutorialStages.BuildWarren;
                    _tutorialPauseTimer = 1;

                    // Both warrens enter the deck together, so the player may build either one
                    // first.
                    AddToDeck("warren_squirrel", 1, -1);
                    AddToDeck("warren_ferret", 1, -1);
                }
                else if (_session.MatchTime > 1)
                {                    
                    _playerArmy.Commander.VoiceOver.Speak(LocString.BF_VO_Mission02_Spawn, DialogType.PersistentQuest, 5.0f);
                }
            }            
            else if (_tutorialStage == TutorialStages.BuildWarren)
            {
                if (_tutorialPauseTimer <= 0)
                {
                    HighlightBuildableTerritory = true;
                    _playerArmy.Commander.VoiceOver.Speak(LocString.BF_VO_Mission02_BuildSquirrels, DialogType.PersistentQuest, 1.0f);
                    ButtonHintText = Localization.Get(ArmadaData.LocString.GameView_BuildWarren);
                    ButtonHintAction = Bindings.GameActions.BuildStructure;
                    // A MaxSupply above zero on either warren's deck entry ends this stage.
                    if (_playerArmy.DeckStats[_squirrelWarren].MaxSupply > 0 || _playerArmy.DeckStats[_ferretWarren].MaxSupply > 0)
                    {
                        _playerArmy.Commander.VoiceOver.Speak(LocString.BF_VO_Mission02_OnSquirrelWarrenBuild, DialogType.PersistentQuest, 5.0f);
                        HighlightBuildableTerritory = false;
                        _tutorialPauseTimer = 6;
                        _tutorialStage = TutorialStages.OtherWarren;
                        this.MissionObjectiveSubSuccess();
                    }
                }
            }
            else if (_tutorialStage == TutorialStages.OtherWarren)
            {
                if (_tutorialPauseTimer <= 0)
                {
                    // The hint depends on the structure the player has selected. If it already has
                    // supply, building is blocked and the player is told to select the other
                    // warren. Otherwise the player is urged to build it when food covers
                    // BuildCost, or is told the cost to wait for.
                    StructureData otherWarren = _playerArmy.FactionInputController.GetSelectedStructure_VIZ_ONLY();
                    if (_playerArmy.DeckStats[otherWarren].MaxSupply > 0)
                    {
                        _playerArmy.Commander.VoiceOver.Speak(LocString.BF_VO_Mission02_BuildFerrets, DialogType.PersistentQuest, 1.0f);
                        HighlightBuildableTerritory = false;
                        BuildingAllowed = false;
                        // Names the warren that is not selected: selecting the squirrel warren
                        // names the ferret warren, and any other selection names the squirrel
                        // warren.
                        ButtonHintText = Localization.Format(ArmadaData.LocString.GameView_SelectParameterized, otherWarren == _squirrelWarren ? _ferretWarren.LongName : _squirrelWarren.LongName);
                        ButtonHintAction = Bindings.GameActions.SelectStructureRight;
                    }
                    else if (_playerArmy.Food >= otherWarren.BuildCost)
                    {
                        _playerArmy.Commander.VoiceOver.Speak(LocString.BF_VO_Mission02_BuildFerrets, DialogType.PersistentQuest, 1.0f);
                        HighlightBuildableTerritory = true;
                        BuildingAllowed = true;
                        ButtonHintText = Localization.Get(ArmadaData.LocString.GameView_BuildWarren);
                        ButtonHintAction = Bindings.GameActions.BuildStructure;
                    }
                    else
                    {
                        // The selected warren's build cost is passed as the line's parameter.
                        _playerArmy.Commander.VoiceOver.Speak(LocString.BF_VO_Mission02_WaitForFood, DialogType.PersistentQuest, 1.0f, new[] { otherWarren.BuildCost.ToString() });
                    }

                    // Move on once both warrens are present
                    if (_playerArmy.DeckStats[_squirrelWarren].MaxSupply > 0 && _playerArmy.DeckStats[_ferretWarren].MaxSupply > 0)
                    {
                        // Reached once both warrens have supply, whichever hint branch ran above.
                        // Wait does not read the six-second pause; it looks only at unit counts.
                        _tutorialPauseTimer = 6;
                        _tutorialStage = TutorialStages.Wait;
                        this.MissionObjectiveSubSuccess();
                        _playerArmy.Commander.VoiceOver.Speak(LocString.BF_VO_Mission02_BuildMoreWarrens, DialogType.PersistentQuest, 5.0f);
                    }
                }
            }
            else if (_tutorialStage == TutorialStages.Wait)
            {                
                // Wait advances as soon as each warren has produced at least one unit.
                if (_playerArmy.DeckStats[_squirrelWarren].UnitCount > 0 && _playerArmy.DeckStats[_ferretWarren].UnitCount > 0)
                {
                    // The eight-second pause holds the rally prompt back past the seven-second
                    // arrival line requested just below.
                    _tutorialPauseTimer = 8;
                    _tutorialStage = TutorialStages.RallyGroup;
                    this.MissionObjectiveSubSuccess();
                    _playerArmy.Commander.VoiceOver.Speak(LocString.BF_VO_Mission02_ArmyArrived, DialogType.PersistentQuest, 7.0f);
                }
            }           
            else if (_tutorialStage == TutorialStages.RallyGroup)
            {
                if (_tutorialPauseTimer <= 0)
                {
                    // The selected structure's LongName fills the rally hint. Selling is turned on
                    // here, and no later code turns it off.
                    StructureData gm = _playerArmy.FactionInputController.GetSelectedStructure_VIZ_ONLY();

                    SellingAllowed = true;
                    _playerArmy.Commander.VoiceOver.Speak(LocString.BF_VO_Mission03_RallyArmy, DialogType.PersistentQuest, 5.0f);
                    ButtonHintText = Localization.Format(ArmadaData.LocString.GameView_RallyParameterized, gm.LongName);
                    ButtonHintAction = Bindings.GameActions.RallyGroup1;

                    // Only the rally-group-1 action advances this stage; group 2 does not.
                    if (_playerArmy.FactionInputController.GetCurrentFrameInput_VIZ_ONLY().GetAction(Input.ActionType.eRallyGroup1))
                    {
                        _tutorialPauseTimer = 5;
                        _tutorialStage = TutorialStages.Help;
                        this.MissionObjectiveSubSuccess();
                    }
                }
            }
            else if (_tutorialStage == TutorialStages.Help)
            {
                if (_tutorialPauseTimer <= 0)
                {
                    _playerArmy.Commander.VoiceOver.Speak(LocString.BF_VO_Mission02_ControllerHelp, DialogType.PersistentQuest, 1.0f);
                    ButtonHintText = Localization.Get(LocString.MM_ButtonHelp);
                    ButtonHintAction = Bindings.GameActions.ShowHelp;

                    // Checks the help action for the player in charge, falling back to index 0
                    // when none is set.
                    if (Singleton<GameInputManager>.Use.WasActionJustPressed(Bindings.GameActions.ShowHelp, (int)_session.Game.PlayerInCharge.GetValueOrDefault()))
                    {
                        _tutorialPauseTimer = 1;
                        _tutorialStage = TutorialStages.Done;
                        this.MissionObjectiveSubSuccess();
                        _playerArmy.Commander.VoiceOver.Speak(LocString.BF_VO_Mission02_MaxArmy, DialogType.PersistentQuest, 5.0f);
                    }
                }
            }
            else if (_tutorialStage == TutorialStages.Done)
            {
                // Done never exits. From here on, each frame shows group help, gives at most one
                // army-lost or damage hint, and runs DoRallyHints.
                ShowGroupHelp = true;
                // Check for death
                if (_playerArmy.DeckStats[_squirrelWarren].UnitCount == 0 && _playerArmy.DeckStats[_ferretWarren].UnitCount == 0 && _playerArmy.DeckStats[_squirrelWarren].MaxSupply + _playerArmy.DeckStats[_ferretWarren].MaxSupply > 0)
                {
                    // Requested every frame while both warrens have no units but at least one has
                    // been built. The damage-hint timer does not tick during this time.
                    _playerArmy.Commander.VoiceOver.Speak(LocString.BF_VO_Mission02_LostArmy, DialogType.PersistentQuest, 1.0f);
                }
                else if (_damageHintTimer > 0)
                {
                    _damageHintTimer -= dt;
                }
                else
                {// Check for damage
                    // The potential target decides which group to suggest: a falcon prompts the
                    // squirrel rally line and any other target the ferret line. Each is spoken
                    // once and only when no dialog is active.
                    if (_playerArmy.PotentialTargetVizOnly != null)
                    {
                        if (_playerArmy.PotentialTargetVizOnly.GetData().GetName() == "falcon")
                        {
                            if (!_doneSquirrels && !_playerArmy.Commander.DialogComponent.IsDialogActive)
                            {
                                _playerArmy.Commander.VoiceOver.Speak(LocString.BF_VO_Mission02_RallySquirrels, DialogType.PersistentQuest, 5.0f);
                                _damageHintTimer = 6;
                                _doneSquirrels = true;
                            }
                        }
                        else
                        {
                            if (!_doneFerrets && !_playerArmy.Commander.DialogComponent.IsDialogActive)
                            {
                                _playerArmy.Commander.VoiceOver.Speak(LocString.BF_VO_Mission02_RallyFerrets, DialogType.PersistentQuest, 5.0f);
                                _damageHintTimer = 6;
                                _doneFerrets = true;
                            }
                        }
                    }
                }

                // Runs on every Done frame, whichever hint branch ran above.
                DoRallyHints(dt);
            }
        }

        /// <summary>
        /// Builds the bark parameter from this frame's rally input and picks the units the bark is
        /// about. It then either adds up hold time while a rally is held or speaks Advance on the
        /// release frame.
        /// </summary>
        private void DoRallyHints(FInt dt)
        {
            // Stays null unless a rally is held or was just released; a null value skips every
            // bark below.
            string[] fields = null;

            if (_playerArmy.FactionInputController.GetCurrentFrameInput_VIZ_ONLY().GetAction(Input.ActionType.eRallyGroup1) && _playerArmy.Commander.CanIssueOrders())
            {
                _rallyActive1 = true;

                // For group 1, a BuildStructure value of 0 names the infantry group and any other
                // value names the mortars.
                if (_playerArmy.FactionInputController.GetCurrentFrameInput_VIZ_ONLY().BuildStructure == 0)
                {
                    fields = new string[] { Localization.Get(LocString.BF_VO_Mission02_Infantry) };
                }
                else
                {
                    fields = new string[] { Localization.Get(LocString.BF_VO_Mission02_Mortars) };
                }
            }
            else
            {
                // On the first frame after group 1 is released, when group 2 was not held last
                // frame, the same label is rebuilt so the release frame still barks.
                if (_rallyActive1 && !_rallyActive2)
                {
                    if (_playerArmy.FactionInputController.GetCurrentFrameInput_VIZ_ONLY().BuildStructure == 0)
                    {
                        fields = new string[] { Localization.Get(LocString.BF_VO_Mission02_Infantry) };
                    }
                    else
                    {
                        fields = new string[] { Localization.Get(LocString.BF_VO_Mission02_Mortars) };
                    }                    
                }

                _rallyActive1 = false;
            }

            // Group 2 is checked after group 1, so when both are held its Everyone label
            // overwrites the group-1 label.
            if (_playerArmy.FactionInputController.GetCurrentFrameInput_VIZ_ONLY().GetAction(Input.ActionType.eRallyGroup2) && _playerArmy.Commander.CanIssueOrders())
            {
                _rallyActive2 = true;
                fields = new string[] { Localization.Get(LocString.BF_VO_Mission02_Everyone) };              
            }
            else
            {
                if (_rallyActive2 && !_rallyActive1)
                {
                    fields = new string[] { Localization.Get(LocString.BF_VO_Mission02_Everyone) };                  
                }

                _rallyActive2 = false;
            }

            if (fields != null)
            {
                // Defaults to every rallyable actor except pigs. This list stands whenever no
                // group-1 rally is active.
                List<Buildable> buildables = _playerArmy.RallyableUnits.Where(a => a is Actor && a.GetData() != DataSet.Active.PigData).ToList();
                List<Buildable> nonEnabledBuildables = new List<Buildable>();

                // A selected structure with a production behavior is replaced by the data it
                // produces, so units are matched against what that structure makes.
                BuildableData selectedBuildable = _playerArmy.FactionInputController.GetSelectedStructure_VIZ_ONLY();

                if (selectedBuildable is StructureData)
                {
                    BehaviorDataProduction production = selectedBuildable.GetBehavior<BehaviorDataProduction>();
                    if (production != null)
                    {
                        selectedBuildable = production.GetProductionData() as BuildableData;
                    }
                }

                // While group 1 is active, only units of the selected type count and both lists
                // hold the same units. Otherwise nonEnabledBuildables alone collects the matching
                // units for the release check.
                if (_rallyActive1)
                {
                    buildables = new List<Buildable>();
                    foreach (var b in _playerArmy.RallyableUnits)
                    {
                        if (b.GetData() == selectedBuildable && selectedBuildable != null)
                        {
                            buildables.Add(b);
                            nonEnabledBuildables.Add(b);
                        }
                    }
                }
                else
                {
                    foreach (var b in _playerArmy.RallyableUnits)
                    {
                        if (b.GetData() == selectedBuildable && selectedBuildable != null)
                        {
                            nonEnabledBuildables.Add(b);
                        }
                    }
                }

                if (buildables.Count > 0)
                {
                    // GetFireType returns AttackMove only when neither group is active, which here
                    // means a release frame.
                    ActorVOCommander.FireType fireType = GetFireType();

                    if (fireType != ActorVOCommander.FireType.AttackMove)
                    {
                        // With a dt of 0.25 the timer reads 0.25, then 0.5 (not above the limit),
                        // then 0.75. The bark is therefore first requested on the third held frame
                        // and again on each frame after that while the button stays held.
                        _holdYourFireTimer += (float)dt;
                        if (_holdYourFireTimer > HoldYourFireTime)
                        {
                            if (buildables.Count > 0)
                            {
                                switch (fireType)
                                {
                                    // Move means no focus target is set and gives the hold line;
                                    // Attack gives the attack line.
                                    case ActorVOCommander.FireType.Move:
                                        _playerArmy.Commander.VoiceOver.Speak(LocString.BF_VO_Mission02_Hold, DialogType.CommanderBarkRally, 1.5f, fields);
                                        break;
                                    default:
                                        _playerArmy.Commander.VoiceOver.Speak(LocString.BF_VO_Mission02_Attack, DialogType.CommanderBarkRally, 1.5f, fields);
                                        break;
                                }
                            }
                            else if (selectedBuildable != null) // don't bark if player has StructureData selected
                            {
                                _playerArmy.Commander.VoiceOver.Speak(LocString.VO_Rally_NoUnitsToRallyParameterized, DialogType.CommanderBarkRally, 3f);
                            }
                        }
                    }
                    else
                    {

                        if (buildables.Count > 0)
                        {
                            Input lastFrameInput = _playerArmy.FactionInputController.GetLastFrameInput_VIZ_ONLY();
                            Input currentFrameInput = _playerArmy.FactionInputController.GetCurrentFrameInput_VIZ_ONLY();
                            // True when group 1 was held last frame and group 2 is not held this
                            // frame, which is the case when group 1 alone is released.
                            bool firstRallyNewlyPressed = lastFrameInput.GetAction(Input.ActionType.eRallyGroup1) && !currentFrameInput.GetAction(Input.ActionType.eRallyGroup2);
                            // A group-1 release barks Advance only if units of the selected type
                            // exist. Any other release, such as a group-2 release, always barks
                            // Advance.
                            if (firstRallyNewlyPressed && nonEnabledBuildables.Count > 0)
                            {
                                _playerArmy.Commander.VoiceOver.Speak(LocString.BF_VO_Mission02_Advance, DialogType.CommanderBarkRally, 1.5f, fields);
                            }
                            else if (!firstRallyNewlyPressed)
                            {
                                _playerArmy.Commander.VoiceOver.Speak(LocString.BF_VO_Mission02_Advance, DialogType.CommanderBarkRally, 1.5f, fields);
                            }
                        }
                        else if (selectedBuildable != null) // don't mention "no units to rally" if player has Warren selected
                        {
                            _playerArmy.Commander.VoiceOver.Speak(LocString.VO_Rally_NoUnitsToRallyParameterized, DialogType.CommanderBarkRally, 3f, new[] { selectedBuildable.DisplayName });
                        }
                        // Resets the hold timer, so the next held rally needs a fresh half second
                        // before barking.
                        _holdYourFireTimer = 0.0f;
                    }                    
                }
            }
        }

        private ActorVOCommander.FireType GetFireType()
        {
            // Move while a rally is held with no focus target, Attack when a focus target is set,
            // and AttackMove when no rally is held.
            if (_rallyActive1 || _rallyActive2)
            {
                if (_playerArmy.FocusTarget == null)
                {
                    return ActorVOCommander.FireType.Move;
                }
                else
                {
                    return ActorVOCommander.FireType.Attack;
                }
            }
            else
            {
                return ActorVOCommander.FireType.AttackMove;
            }
        }

        #region Objectives

        /// <summary>
        /// Completes once faction 1 has no structure that is a gristmill or campfire, fully built
        /// (BuildProgress at least BuildTime) and alive; an unfinished gristmill does not count.
        /// Faction 1 is told to die before Completed is returned.
        /// </summary>
        protected override ObjectiveState Eval_DestroyHQs(FInt dt)
        {
            // Win when Gristmills are destroyed
            Faction player1 = World.Factions[1];
                        
            // Check if Gristmills are dead.  If so, player wins.
            bool hasGristmill = World.EntityStructures.Any(a => 
                                (a.GetData() == DataSet.Active.GristmillData || a.GetData() == DataSet.Active.CampfireData) && 
                                a.Faction == player1 && a.BuildProgress >= a.GetData().BuildTime && a.Alive);
            if (!hasGristmill)
            {
                player1.Die();
                return ObjectiveState.Completed;
            }

            return ObjectiveState.InProgress;
        }

        protected override void Exec_DestroyHQs(ObjectiveState objectiveState)
        {
            // Passes 0 as the first GameResult argument when the objective completed and 1
            // otherwise, along with the factions, then ends the session.
            GameResult result = new GameResult((objectiveState == ObjectiveState.Completed ? 0 : 1), World.Factions);

            // End match
            EndSession(result);
        }

        protected ObjectiveState Eval_BuildWarrens(FInt dt)
        {
            // Counts both warren types across all structures in the world without checking the
            // owner; the eighth warren completes the objective.
            int count = World.EntityStructures.Count(s => s.GetData() == _squirrelWarren || s.GetData() == _ferretWarren);
            if (count >= _heroicWarrens)
            {
                return ObjectiveState.Completed;
            }

            return ObjectiveState.InProgress;
        }

        protected void Exec_BuildWarrens(ObjectiveState objectiveState)
        {
            // Plays the heroic-complete cue on success and the failed cue for any other state.
            Singleton<AudioManager>.Use.PlayCue(objectiveState == ObjectiveState.Completed ? "event:/sfx/story/general/heroic_complete" : "event:/sfx/story/general/heroic_failed", 1.0f, 0.0f, 1.0f);

            if (objectiveState == ObjectiveState.Completed)
            {
                CompleteHeroic(AchievementsManager.AchievementType.Bellafide_m02);
            }
        }

        private void OnUnitDeath(object sender, Buildable unit)
        {
            // Speaks the lost-army line on each qualifying death: only in Done, only for a
            // non-commander unit of player 0, and only when both warrens' deck entries report zero
            // units.
            if (_tutorialStage == TutorialStages.Done && unit.PlayerIndex == 0 && unit != _playerArmy.Commander && _playerArmy.DeckStats[_ferretWarren].UnitCount == 0 && _playerArmy.DeckStats[_squirrelWarren].UnitCount == 0)
            {
                _playerArmy.Commander.VoiceOver.Speak(LocString.BF_VO_Mission02_LostArmy, DialogType.PersistentQuest, 5.0f);
            }
        }

        #endregion
    }
}
