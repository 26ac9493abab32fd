/*
 * Runs the first story mission as a staged tutorial on a map whose base sites are sorted from left
 * to right. StartOnce places walls, the player's squirrels, scripted enemy groups and turrets, the
 * enemy mill and warren, and difficulty-scaled random defenders. Update then drives UpdateTutorial
 * each frame, a state machine over TutorialStage. Each stage waits on _tutorialPauseTimer, reacts
 * to player input or to deaths, and calls AdvanceTutorial, which moves to the next stage and
 * restarts that timer. DestroyWall opens the next wall as stages finish, and the objectives end
 * the session or award the heroic goal.
 */
using Armada.Behaviors;
using ArmadaData;
using static ArmadaData.Bindings;
using Microsoft.Xna.Framework;
using NuclearWinter.UI;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Armada.Scripts
{
    public class Bellafide_m01 : MissionScript
    {
        ArmadaData.FInt _migrateTimer = MigrateTime;
        /// <summary>
        /// Seconds left before the current tutorial stage may act; AdvanceTutorial sets it, and
        /// UpdateTutorial counts it down every frame.
        /// </summary>
        ArmadaData.FInt _tutorialPauseTimer;
        /// <summary>
        /// Starts at Spawn1, the enum default, and only moves through AdvanceTutorial.
        /// </summary>
        TutorialStage _tutorialStage;
        ArmadaData.FInt _heroicTime = 120;
        ArmadaData.FInt _musicStartTimer = 30;
        private const float MigrateTime = 15;
        /// <summary>
        /// Secondary countdown that some stages use for voice-line length or for switching prompts;
        /// set to 5 or 10 when a stage advances.
        /// </summary>
        ArmadaData.FInt _tutorialMinTimer;
        /// <summary>
        /// Tracks the enemy gristmill and every defensive structure spawned in StartOnce; the
        /// heroic objective counts these entries.
        /// </summary>
        List<Structure> _allWarrens = new List<Structure>();
        StructureData _turretData;
        /// <summary>
        /// True only at difficulty 1 or below; it decides whether scripted player units and
        /// structures are protected and whether health bars show.
        /// </summary>
        bool invincibility = true;
        const int _numToads = 7;
        const int _numOwls = 1;
        /// <summary>
        /// Seconds the rally action has been held while a focus target exists; DoRallyHints resets
        /// it on release.
        /// </summary>
        ArmadaData.FInt _rallyHoldTimer;
        /// <summary>
        /// Seconds the rally action has been held with no focus target; reset together with
        /// _rallyHoldTimer.
        /// </summary>
        ArmadaData.FInt _retreatTimer;
        /// <summary>
        /// Latches true the first time the commander leaves its spawn cell and never goes back to
        /// false.
        /// </summary>
        bool _wasdPressed;
        ArmadaData.FInt _waveTimer;
        ArmadaData.FInt _objectiveReminder;
        /// <summary>
        /// Player deaths counted while a long rally or retreat hold is active; reset each time the
        /// rally action is released.
        /// </summary>
        int _unitsDiedWhileRallying;
        /// <summary>
        /// World base positions sorted by X, so index 0 is the leftmost site and higher indices lie
        /// further right.
        /// </summary>
        List<ArmadaData.Point2> _sites;

        public override bool ShowHud
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Return to Warrens button shows only after reaching the Warrens in the story
        /// </summary>
        public override bool ShowReturnToWarrens
        {
            get
            {
                return SaveData.IsUnlocked(SaveData.SaveDataKey.BF_m01_Complete);
            }
        }

        /// <summary>
        /// Registers the primary goal of destroying enemy headquarters and the heroic goal of
        /// destroying every tracked warren.
        /// </summary>
        public Bellafide_m01()
        {
            //Tutorial
            AddPrimaryObjective(Localization.Get(ArmadaData.LocString.Mission_Objective_BF_m01), null, Eval_DestroyHQs, Exec_DestroyHQs);
            AddSecondaryObjective(Localization.Get(ArmadaData.LocString.Mission_Objective_BF_m01_heroic),
                (s) =>
                {
                    // Progress title as destroyed over total; with 3 tracked entries and 1 still
                    // alive it reads "2/3".
                    return (_allWarrens.Count - _allWarrens.Where(w => w.Alive).Count()) + "/" + _allWarrens.Count;
                },
                Eval_DestroyAllWarrens,
                Exec_DestroyAllWarrens);

            _turretData = StructureData.GetData("structure_machinegun");
        }

        public override void OnSessionEnded(object sender, GameResult result)
        {
            // Story progress is recorded only on a local win, and before the base handler runs.
            if (result.GetLocalWinState() == GameResult.WinState.WIN)
            {
                StoryModeWin();
            }
            base.OnSessionEnded(sender, result);
        }

        public override void PostLoad(Session session, World world)
        {
            base.PostLoad(session, world);
            // Listens for windmill discovery so the final stage can play its extra line.
            World.Events.WindmillDiscovered.Listen(OnMillDiscovered);
            this.RespawnTime = 3;
        }

        public override void StartOnce(SessionDescription description)
        {
            base.StartOnce(description);

            // Any difficulty above 1 turns protection off for the whole mission.
            if (difficulty > 1)
            {
                invincibility = false;
            }
            this.ShowActorHealth = !invincibility;

            _sites = World.BasePositions.ToList<Point2>();
            // The comparer returns a negative value when a lies left of b, which gives an
            // ascending X order; the code then indexes up to _sites[7], so the map needs at least
            // eight base positions.
            _sites.Sort((a, b) =>
            {
                return a.X - b.X;
            });

            // Player 0 spawns at the leftmost site and player 1 at the rightmost.
            World.SpawnPositions[0] = _sites[0];
            World.SpawnPositions[1] = _sites.LastOrDefault();

            // Two seconds pass before the first tutorial stage runs.
            _tutorialPauseTimer = 2;

            // The tutorial controls the economy: no building, no starvation, no level-ups and
            // unlimited food for both factions.
            BuildingAllowed = false;
            StarvationEnabled = false;
            LevelUpAllowed = false;
            ShowObjectives = false;

            World.Factions[0].InfiniteFood = true;
            World.Factions[1].InfiniteFood = true;

            //Walls
            CreateWall(9, "wall1");
            // Wall columns are offsets from PlayArea.X, so the four walls split the map into five
            // lanes that open one by one.
            CreateWall(18, "wall2");
            CreateWall(27, "wall3");
            CreateWall(36, "wall4");

            //P1

            var player = SpawnCommanderAtPosition(0, World.GetWorldPosition(World.SpawnPositions[0]), true);
            // Commander health is 100 + (1 - difficulty) * 100 with a floor of 1; difficulty 0.5
            // gives 150, difficulty 1 gives 100, and difficulty 2 gives 0, which is clamped to 1.
            player.MaxHealth = player.Health = FInt.Max(1, 100 + (1 - difficulty) * 100);

            //Squirrels
            CreateAndSpawnActor("squirrel", 0, _sites[0] + new Point2(2, -3), "spawnSquirrel");
            CreateAndSpawnActor("squirrel", 0, _sites[0] + new Point2(3, -2), "spawnSquirrel");
            CreateAndSpawnActor("squirrel", 0, _sites[0] + new Point2(3, -1), "spawnSquirrel");
            CreateAndSpawnActor("squirrel", 0, _sites[0] + new Point2(1, -1), "spawnSquirrel");
            CreateAndSpawnActor("squirrel", 0, _sites[0] + new Point2(3, 0), "spawnSquirrel");
            CreateAndSpawnActor("squirrel", 0, _sites[0] + new Point2(3, 1), "spawnSquirrel");

            // Difficulty below 1.6 adds four more squirrels, and two of them stay invincible until
            // Stage1C whenever invincibility is on.
            if (difficulty < 1.6)
            {
                CreateAndSpawnActor("squirrel", 0, _sites[0] + new Point2(3, 2), "spawnSquirrel");
                CreateAndSpawnActor("squirrel", 0, _sites[0] + new Point2(2, 3), "spawnSquirrel");
                CreateAndSpawnActor("squirrel", 0, _sites[0] + new Point2(0, 2), "spawnSquirrelInvincible").Invincible = invincibility;
                CreateAndSpawnActor("squirrel", 0, _sites[0] + new Point2(1, 2), "spawnSquirrelInvincible").Invincible = invincibility;
            }

            //P2

            //Toads 1
            CreateAndSpawnActor("toad", 1, _sites[1] + new Point2(2, -3), "group1");
            CreateAndSpawnActor("toad", 1, _sites[1] + new Point2(3, -2), "group1");
            CreateAndSpawnActor("toad", 1, _sites[1] + new Point2(1, -1), "group1");
            CreateAndSpawnActor("toad", 1, _sites[1] + new Point2(3, 0), "group1");
            CreateAndSpawnActor("toad", 1, _sites[1] + new Point2(2, 1), "group1");
            CreateAndSpawnActor("toad", 1, _sites[1] + new Point2(1, 2), "group1");

            //Toads 2
            CreateAndSpawnActor("toad", 1, _sites[1] + new Point2(3, -3), "group1");
            CreateAndSpawnActor("toad", 1, _sites[1] + new Point2(3, -2), "group1");
            CreateAndSpawnActor("toad", 1, _sites[1] + new Point2(3, -1), "group1");
            CreateAndSpawnActor("toad", 1, _sites[1] + new Point2(3, 0), "group1");
            CreateAndSpawnActor("toad", 1, _sites[1] + new Point2(3, 1), "group1");
            CreateAndSpawnActor("toad", 1, _sites[1] + new Point2(3, 2), "group1");
            CreateAndSpawnActor("toad", 1, _sites[1] + new Point2(3, 3), "group1");

            //Turrets
            SpawnStructure("structure_machinegun", _sites[2] + new Point2(2, -3), 1, true, true, "enemyturrets", false);
            SpawnStructure("structure_machinegun", _sites[2] + new Point2(3, -1), 1, true, true, "enemyturrets", false);
            SpawnStructure("structure_machinegun", _sites[2] + new Point2(3, 1), 1, true, true, "enemyturrets", false);
            SpawnStructure("structure_machinegun", _sites[2] + new Point2(2, 3), 1, true, true, "enemyturrets", false);

            //P3

            //Focus Turret
            SpawnStructure("structure_machinegun", _sites[3], 1, true, true, "focusturret", false).Invincible = true;

            //Enemy Mills and Warrens
            var sp = _sites[7] + new Point2(-1, -1);

            // The windmill is created and registered with the world before the warren is created
            // on the same cell sp; territory is recomputed only after both have spawned.
            var windmill = new Mineral();
            windmill.OnCreate(World, DataSet.Active.WindmillData, sp);
            World.AddAndRemoveEntities();
            windmill.Spawn();

            var warren = new Structure();
            warren.OnCreate(World, DataSet.Active.GristmillData, 1, sp, true);
            // The build-complete event runs before the warren is registered and spawned.
            warren.ExecuteEvent(EventType.OnBuildComplete);
            World.AddAndRemoveEntities();
            warren.Spawn();

            World.UpdateTerritory();

            _allWarrens.Add(warren);

            // Collects the scripted sites and passes them, with 10 and true, to every random
            // spawner below.
            List<Point2> areBase = new List<Point2>
            {
                _sites[0],
                _sites[1],
                _sites[2],
                _sites[3],
                _sites[7]
            };

            //Spawn agents
            FInt scale = FIntConst.OneF;

            // The scale factor stays 1 at difficulty 1 or below and equals the difficulty above
            // that. At difficulty 2 the skunk call gets (30*8*2)=480 and scale*scale=4.
            if (difficulty > 1)
            {
                scale = difficulty;
            }
            else
            {
                _allWarrens.AddRange(SpawnDefensiveStructuresAvoid(1, 30 * 8, new List<StructureData> { StructureData.GetData("structure_machinegun") }, areBase, 10, true));
            }
            // Counts scale with difficulty; at difficulty 1.5 the skunk call gets (30*8*1.5)=360
            // and (1.5*1.5).IntValue, which truncates 2.25 to 2.
            SpawnInitialActors(1, (30 * 8 * scale).IntValue, (scale * scale).IntValue, new List<ActorData> { ActorData.GetData("skunk") }, areBase, 10, true);
            SpawnInitialActors(1, (15 * 8 * scale).IntValue, (scale * scale).IntValue, new List<ActorData> { ActorData.GetData("pigeon") }, areBase, 10, true);
            SpawnInitialActors(1, (15 * 8 * scale).IntValue, (scale * scale).IntValue, new List<ActorData> { ActorData.GetData("toad") }, areBase, 10, true);

            if (difficulty > 1)
            {
                _allWarrens.AddRange(SpawnDefensiveStructuresAvoid(1, 30 * 8, new List<StructureData> { StructureData.GetData("structure_machinegun") }, areBase, 10, true));
            }

            //Owls
            CreateAndSpawnActor("falcon", 1, _sites[4] + new Point2(0, -2), "owl");
            CreateAndSpawnActor("falcon", 1, _sites[4] + new Point2(-1, -1), "owl");
            CreateAndSpawnActor("falcon", 1, _sites[4] + new Point2(-1, 2), "owl");
            CreateAndSpawnActor("falcon", 1, _sites[4] + new Point2(0, 3), "owl");
            CreateAndSpawnActor("falcon", 1, _sites[4] + new Point2(2, 1), "owl");

            var blockedGrids = _allWarrens.Select(w => w.GridPosition).ToList();
            blockedGrids.Add(_sites[7]);

            // Keeps the commander's voice from speaking on its own, so only the tutorial's lines
            // play.
            _playerArmy.Commander.VoiceOver.SuppressSpeech(true, true);
        }

        /// <summary>
        /// Fills one grid column, PlayArea.X + wallPos, with a decor piece on every row from
        /// PlayArea.Y up to but not including PlayArea.Bottom, all tagged with groupName.
        /// </summary>
        void CreateWall(int wallPos, String groupName)
        {
            // The barrier appears five times out of seven entries, so each row picks it with odds
            // 5/7 and each bone pile with 1/7.
            List<string> options = new List<string>
                    {
                        "autumn_barrier_a",
                        "autumn_barrier_a",
                        "autumn_barrier_a",
                        "autumn_barrier_a",
                        "autumn_barrier_a",
                        "autumn_bonepile1x1_1",
                        "autumn_bonepile1x1_2"
                    };

            for (int i = World.PlayArea.Y; i < World.PlayArea.Bottom; i++)
            {
                var gridPos = new Point2(World.PlayArea.X + wallPos, i);
                SpawnDecor(options[World.Random.Next(options.Count)], gridPos, -1, true, groupName);
            }
        }

        /// <summary>
        /// Removes up to count random pieces of the named group, each with debris particles and a
        /// destroy sound, and stops early when the group runs out.
        /// </summary>
        private void DestroyWall(String groupName, int count)
        {
            // A copied list lets picked pieces be dropped so that none is chosen twice.
            var wallPieces = GetGroup(groupName).ToList();

            for (int i = 0; i < count; i++)
            {
                if (wallPieces.Count == 0)
                {
                    return;
                }

                int ind = World.Random.Next(wallPieces.Count);
                var t = wallPieces[ind];
                wallPieces.RemoveAt(ind);

                t.Remove();
                World.Particles.CreateSystem("StructureDeathEmitter", Vector3.Zero, 0, 0, Color.White, Vector3.Zero, t);
                World.Particles.CreateSystem("HQdebrisTrailPSystem", Vector3.Zero, 0, 0, Color.White, Vector3.Zero, t);

                Singleton<AudioManager>.Use.PlayCue("event:/sfx/unit/structures/shared/destroy_main", t.WorldPosition, 1f, AudioManager.VisibilityAdjustment.None);
            }
        }

        /// <summary>
        /// Runs the base update, the delayed music start, the heroic title refresh and then the
        /// tutorial step, in that order.
        /// </summary>
        public override void Update(ArmadaData.FInt dt)
        {
            base.Update(dt);

            // When music does not start with the mission, the score starts once after 30 seconds;
            // the > 0 guard stops it from firing again after the timer goes below zero.
            if (!this.PlayMusicOnStart && _musicStartTimer > 0)
            {
                _musicStartTimer -= dt;
                if (_musicStartTimer <= 0)
                {
                    Singleton<MusicManager>.Use.SetSession(_session);
                    Singleton<MusicManager>.Use.PlayScore(MusicManager.ScoreEvents.SkipIntro);
                }
            }

            ObjectivesSecondary[0].UpdateTitle();

            UpdateTutorial(dt);
        }

        /// <summary>
        /// Spawns a player-0 machine gun that is not marked complete and sets its BuildProgress to
        /// 0.7.
        /// </summary>
        Structure SpawnFriendlyTurret(ArmadaData.Point2 pos)
        {
            var structure = SpawnStructure("structure_machinegun", pos, 0, true, false);
            structure.BuildProgress = 0.7f;
            return structure;
        }

        /// <summary>
        /// UpdateTutorial handles the stages in this order, and AdvanceTutorial moves by adding 1
        /// to the value, so reordering members changes the flow.
        /// </summary>
        private enum TutorialStage
        {
            Spawn1,
            Spawn2,
            Spawn3,
            Stage1A,
            Stage1B,
            Stage1C,
            Stage2A,
            Stage2B,
            Stage2C,
            Stage2D,
            Stage3A,
            Stage3B,
            Stage4A,
            Stage4B
        }

        /// <summary>
        /// Called every frame from Update; each branch handles one stage, and most do nothing until
        /// _tutorialPauseTimer reaches zero.
        /// </summary>
        void UpdateTutorial(ArmadaData.FInt dt)
        {
            if (_tutorialPauseTimer > 0)
                _tutorialPauseTimer -= dt;

            // Hints reset every frame, so a hint shows only while its stage keeps setting it.
            ButtonHintText = null;
            ButtonHintAction = GameActions.RallyGroup2;
            // The column three cells right of the second site, where the first friendly turret
            // line is built and where Stage2C checks unit positions.
            var firstTurretLine = _sites[1].X + 3;

            // Movement is detected from any change of the commander's cell, and it counts as a
            // sub-goal only if it happens during Spawn2.
            if (!_wasdPressed && _playerArmy.Commander.GridPosition != World.SpawnPositions[0])
            {
                _wasdPressed = true;
                if (_tutorialStage == TutorialStage.Spawn2)
                {
                    MissionObjectiveSubSuccess();
                }
            }

            if (_tutorialStage == TutorialStage.Spawn1 && _tutorialPauseTimer <= 0)
            {
                // Moves to Spawn2, speaks the line for 3 seconds (pause minus one) and waits 4
                // seconds.
                AdvanceTutorial(4, LocString.BF_VO_Mission01_Spawn1);
            }

            if (_tutorialStage == TutorialStage.Spawn2)
            {
                Speak(LocString.BF_VO_Mission01_Spawn1, 1);

                ButtonHintText = Localization.Get(ArmadaData.LocString.GameView_Move);
                ButtonHintAction = GameActions.MoveUp;

                // Both the pause and a first move are needed; moving early still counts because
                // _wasdPressed latches.
                if (_tutorialPauseTimer <= 0 && _wasdPressed)
                {
                    AdvanceTutorial(2);
                    _tutorialMinTimer = 5;
                }
            }
            else if (_tutorialStage == TutorialStage.Spawn3)
            {
                // The voice duration is the remaining minimum time, truncated and at least 1; 3.7
                // seconds left gives a 3-second line.
                if (_tutorialPauseTimer <= 0)
                {
                    if (_tutorialMinTimer > 0)
                    {
                        _tutorialMinTimer -= dt;
                    }
                    // The line differs for keyboard and mouse, which aims with a cursor.
                    if (_session.Game.CurrentControlMode == UIControlMode.KeyboardMouse)
                    {
                        Speak(LocString.BF_VO_Mission01_Spawn2_Cursor, (int)Math.Max((float)_tutorialMinTimer, 1));
                    }
                    else
                    {
                        Speak(LocString.BF_VO_Mission01_Spawn2, (int)Math.Max((float)_tutorialMinTimer, 1));
                    }

                    ButtonHintText = Localization.Get(ArmadaData.LocString.GameView_RallyArmy);
                    ButtonHintAction = GameActions.RallyGroup2;

                    // The input is read from this frame's input for display, so a single frame
                    // holding the rally action is enough.
                    if (_playerArmy.FactionInputController.GetCurrentFrameInput_VIZ_ONLY().GetAction(Input.ActionType.eRallyGroup2))
                    {
                        // Waits for the remaining minimum time plus one second; pressing with 2
                        // seconds left gives a 3-second pause.
                        AdvanceTutorial(_tutorialMinTimer + 1);
                        MissionObjectiveSubSuccess();
                    }
                }
            }
            else if (_tutorialStage == TutorialStage.Stage1A)
            {
                ButtonHintText = Localization.Get(ArmadaData.LocString.GameView_RallyArmy);
                ButtonHintAction = GameActions.RallyGroup2;

                if (_tutorialPauseTimer <= 0)
                {
                    Speak(LocString.BF_VO_Mission01_Spawn3, 5);
                    // Opens five random gaps in the first wall, not the whole column.
                    DestroyWall("wall1", 5);
                    AdvanceTutorial(6);
                }
            }
            else if (_tutorialStage == TutorialStage.Stage1B)
            {
                // The rally help panel is turned on in this stage, and nothing in this method
                // turns it off.
                ShowRallyHelp = true;

                if (_tutorialPauseTimer <= 0)
                {
                    _tutorialMinTimer -= dt;
                    _playerArmy.Commander.VoiceOver.Speak(LocString.BF_VO_Mission01_Spawn3, DialogType.PersistentQuest, 5);
                    // Rally barks wait until the tutorial voice line has finished.
                    if (!_playerArmy.Commander.VoiceOver.IsVoiceActive())
                    {
                        DoRallyHints(dt, false);
                    }

                    // All is true for a group with no members as well as for one whose members are
                    // all dead.
                    if (GetGroup("group1").All(t => !t.Alive))
                    {
                        AdvanceTutorial(2);
                        MissionObjectiveSubSuccess();
                    }
                }
            }
            else if (_tutorialStage == TutorialStage.Stage1C)
            {
                if (_tutorialPauseTimer <= 0)
                {
                    //Release invincible spawnSquirrel
                    foreach (var t in GetGroup("spawnSquirrelInvincible"))
                    {
                        t.Invincible = false;
                    }

                    //Dig warrens
                    _playerArmy.Commander.VoiceOver.Speak(LocString.BF_VO_Mission01_DigWarrens, DialogType.PersistentQuest, 8);

                    // Turrets stand on firstTurretLine at rows 2, 5 and, below difficulty 1.5, 8
                    // from the top of the play area.
                    SpawnFriendlyTurret(new Point2(firstTurretLine, World.PlayArea.Y + 2)).Invincible = invincibility;
                    SpawnFriendlyTurret(new Point2(firstTurretLine, World.PlayArea.Y + 5)).Invincible = invincibility;

                    if (difficulty < 1.5)
                    {
                        SpawnFriendlyTurret(new Point2(firstTurretLine, World.PlayArea.Y + 8)).Invincible = invincibility;

                        SpawnStructure("warren_squirrel", new Point2(_sites[1].X - 3, World.PlayArea.Y + 1), 0, true, false, "warrens").Targetable = !invincibility;
                        SpawnStructure("warren_ferret", new Point2(_sites[1].X, World.PlayArea.Y + 3), 0, true, false, "warrens").Targetable = !invincibility;
                    }

                    SpawnStructure("warren_squirrel", new Point2(_sites[1].X - 2, World.PlayArea.Y + 4), 0, true, false, "warrens").Targetable = !invincibility;
                    SpawnStructure("warren_ferret", new Point2(_sites[1].X - 1, World.PlayArea.Y + 6), 0, true, false, "warrens").Targetable = !invincibility;
                    SpawnStructure("warren_squirrel", new Point2(_sites[1].X - 3, World.PlayArea.Y + 7), 0, true, false, "warrens").Targetable = !invincibility;

                    // Loops over every warren in the group, including ones spawned in earlier
                    // frames; each starts 3 build units short of BuildTime and 2 short on
                    // production, so a BuildTime of 10 gives 7 and 8.
                    foreach (var t in GetGroup("warrens"))
                    {
                        t.Targetable = !invincibility;
                        t.Invincible = invincibility;
                        var st = t as Structure;
                        var v = st.GetData().BuildTime;
                        st.BuildProgress = v - 3;
                        st.GetBehavior<Production>().ProductionProgress = v - 2;
                    }

                    AdvanceTutorial(9);
                }
            }
            else if (_tutorialStage == TutorialStage.Stage2A)
            {
                if (_tutorialPauseTimer <= 0)
                {
                    //Freight...
                    _playerArmy.Commander.VoiceOver.Speak(LocString.BF_VO_Mission01_FreightUnion, DialogType.PersistentQuest, 6);
                    AdvanceTutorial(7);
                    // Passing the play-area height removes one piece per row, which clears the
                    // whole second wall.
                    DestroyWall("wall2", this.World.PlayArea.Height);
                }
            }
            else if (_tutorialStage == TutorialStage.Stage2B)
            {
                if (!_playerArmy.Commander.VoiceOver.IsVoiceActive())
                {
                    DoRallyHints(dt, false);
                }

                // Advances once no member of the named group is alive, with a 5-second minimum
                // timer for the air-unit stage.
                if (GetGroup("enemyTurrets").All(t => !t.Alive))
                {
                    AdvanceTutorial(2);
                    MissionObjectiveSubSuccess();
                    _tutorialMinTimer = 5;
                }
            }
            else if (_tutorialStage == TutorialStage.Stage2C)
            {
                if (_tutorialPauseTimer <= 0)
                {
                    // True only when every player-0 actor stands at or left of firstTurretLine.
                    bool passedFirstTurret = World.EntityActors.Where(a => a.PlayerIndex == 0).All(a => a.GridPosition.X <= firstTurretLine);

                    // Each owl rallies to the second site's column on its own row, and it is
                    // protected until all player units are back behind the line.
                    foreach (var g in GetGroup("owl"))
                    {
                        var owl = g as Actor;
                        owl.RallyPosition = this.World.GetWorldPosition(new Point2(_sites[1].X, g.GridPosition.Z));
                        owl.RallyPositionChanged = true;
                        owl.Invincible = !passedFirstTurret && invincibility;
                    }

                    // Player actors share the same protection rule and are told their rally
                    // changed so they move again.
                    foreach (var a in World.EntityActors.Where(a => a.PlayerIndex == 0))
                    {
                        a.Invincible = !passedFirstTurret && invincibility;
                        a.RallyPositionChanged = true;
                    }

                    if (_tutorialMinTimer > 0)
                    {
                        _tutorialMinTimer -= dt;
                        _playerArmy.Commander.VoiceOver.Speak(LocString.BF_VO_Mission01_AirUnits, DialogType.PersistentQuest);
                    }

                    // A commander more than two columns left of the turret line gets the retreat
                    // hint, and after the minimum time the retreat-here line.
                    if (_playerArmy.Commander.GridPosition.X < (firstTurretLine - 2))
                    {
                        ButtonHintText = Localization.Get(ArmadaData.LocString.GameView_HoldToRetreat);
                        ButtonHintAction = GameActions.RallyGroup2;

                        if (_tutorialMinTimer <= 0)
                        {
                            _playerArmy.Commander.VoiceOver.Speak(LocString.BF_VO_Mission01_RetreatHere, DialogType.PersistentQuest);
                        }
                    }
                    else
                    {
                        _playerArmy.Commander.VoiceOver.Speak(LocString.BF_VO_Mission01_AirUnits, DialogType.PersistentQuest);
                    }

                    if (passedFirstTurret)
                    {
                        // A zero pause lets Stage2D check on the next frame.
                        AdvanceTutorial(0);
                        MissionObjectiveSubSuccess();
                    }
                }
            }
            else if (_tutorialStage == TutorialStage.Stage2D)
            {
                if (_tutorialPauseTimer <= 0)
                {
                    //Air Units die
                    var g = GetGroup("owl");
                    if (g.All(a => !a.Alive))
                    {
                        AdvanceTutorial(3);
                        // Opens five gaps in the third wall and sets 10 seconds of first-prompt
                        // time for Stage3A.
                        DestroyWall("wall3", 5);
                        MissionObjectiveSubSuccess();
                        _tutorialMinTimer = 10;
                    }
                }
            }
            else if (_tutorialStage == TutorialStage.Stage3A)
            {
                if (_tutorialPauseTimer <= 0)
                {
                    // The commander cannot be targeted while it learns to focus, and becomes
                    // targetable again only when the turret dies.
                    _playerArmy.Commander.Targetable = false;
                    var t = GetGroupLeader("focusturret");

                    //Focus Turret dies
                    if (t == null || !t.Alive)
                    {
                        AdvanceTutorial(2);
                        MissionObjectiveSubSuccess();
                        _playerArmy.Commander.Targetable = true;
                    }
                    //Player has target
                    else if (_playerArmy.FocusTarget == t)
                    {
                        ButtonHintText = Localization.Get(ArmadaData.LocString.GameView_HoldToFocus);
                        ButtonHintAction = GameActions.RallyGroup2;

                        //Hold rally point around turret
                        _playerArmy.Commander.VoiceOver.Speak(LocString.BF_VO_Mission01_HoldRallyHere, DialogType.PersistentQuest);
                        // The turret takes damage only while the rally is active on it and is
                        // protected again as soon as the rally is released.
                        t.Invincible = !_playerArmy.Army.RallyActive;
                    }
                    //Player does not have target
                    else
                    {
                        // For the first 10 seconds without a target the first focus prompt plays,
                        // and after that the second one.
                        _tutorialMinTimer -= dt;
                        if (_tutorialMinTimer > 0)
                        {
                            _playerArmy.Commander.VoiceOver.Speak(LocString.BF_VO_Mission01_FocusFire, DialogType.PersistentQuest);
                        }
                        else
                        {
                            _playerArmy.Commander.VoiceOver.Speak(LocString.BF_VO_Mission01_FocusFire2, DialogType.PersistentQuest);
                        }

                        t.Invincible = true;
                    }
                }
            }
            else if (_tutorialStage == TutorialStage.Stage3B)
            {
                if (_tutorialPauseTimer <= 0)
                {
                    //Poke the hornet's nest
                    SpawnFriendlyTurret(new Point2(_sites[3].X + 2, World.PlayArea.Y + 2)).Invincible = invincibility;
                    SpawnFriendlyTurret(new Point2(_sites[3].X + 2, World.PlayArea.Y + 5)).Invincible = invincibility;

                    if (difficulty < 1.5)
                    {
                        SpawnFriendlyTurret(new Point2(_sites[3].X + 2, World.PlayArea.Y + 8)).Invincible = invincibility;

                        SpawnStructure("warren_squirrel", new Point2(_sites[3].X, World.PlayArea.Y + 3), 0, true, false, "warrens2").Targetable = !invincibility;
                    }
                    SpawnStructure("warren_boar", new Point2(_sites[3].X - 2, World.PlayArea.Y + 4), 0, true, false, "warrens2").Targetable = !invincibility;
                    SpawnStructure("warren_squirrel", new Point2(_sites[3].X - 1, World.PlayArea.Y + 6), 0, true, false, "warrens2").Targetable = !invincibility;

                    // Same near-complete setup as Stage1C, applied to the second warren group.
                    foreach (var t in GetGroup("warrens2"))
                    {
                        t.Targetable = !invincibility;
                        t.Invincible = invincibility;
                        var st = t as Structure;
                        var v = st.GetData().BuildTime;
                        st.BuildProgress = v - 3;
                        st.GetBehavior<Production>().ProductionProgress = v - 2;
                    }

                    _playerArmy.Commander.VoiceOver.Speak(LocString.BF_VO_Mission01_BigGuns, DialogType.PersistentQuest, 5);
                    AdvanceTutorial(6);
                }
            }
            else if (_tutorialStage == TutorialStage.Stage4A)
            {
                if (_tutorialPauseTimer <= 0)
                {
                    //Tear down the wall
                    DestroyWall("wall4", 5);

                    _playerArmy.Commander.VoiceOver.Speak(LocString.BF_VO_Mission01_FinishThis, DialogType.PersistentQuest, 5);
                    AdvanceTutorial(6);
                    // The objective panel appears only from the final stage on.
                    ShowObjectives = true;
                }
            }
            else if (_tutorialStage == TutorialStage.Stage4B)
            {
                // Final stage: it never advances, and the primary objective ends the session.
                if (_tutorialPauseTimer <= 0)
                {
                    DoRallyHints(dt, true);
                }
                // More than six player deaths within one held rally plays the warning; the count
                // resets when the rally is released.
                if (_unitsDiedWhileRallying > 6)
                {
                    _playerArmy.Commander.VoiceOver.Speak(LocString.BF_VO_Mission01_FocusTooFar, DialogType.PersistentQuest, 3);
                }
            }
        }

        private void Speak(LocString s, Single time)
        {
            _playerArmy.Commander.VoiceOver.Speak(s, DialogType.PersistentQuest, time);
        }

        /// <summary>
        /// With index 0 or more it jumps straight to that stage, and otherwise it moves to the next
        /// enum value; the optional line is spoken for pause minus one second, and then the pause
        /// timer restarts.
        /// </summary>
        private void AdvanceTutorial(FInt pause, LocString? success = null, int index = -1)
        {
            if (index >= 0)
            {
                _tutorialStage = (TutorialStage)index;
            }
            else
            {
                _tutorialStage = _tutorialStage + 1;
            }

            if (success != null)
            {
                _playerArmy.Commander.VoiceOver.Speak((LocString)success, DialogType.PersistentQuest, (float)pause - 1);
            }
            _tutorialPauseTimer = pause;
        }

        /// <summary>
        /// Rally held with a focus target counts as focus; held with no target it counts as
        /// retreat, and each gets a bark once held long enough.
        /// </summary>
        protected void DoRallyHints(FInt dt, bool showButtonHint)
        {
            if (_playerArmy.FactionInputController.GetCurrentFrameInput_VIZ_ONLY().GetAction(Input.ActionType.eRallyGroup2))
            {
                if (_playerArmy.FocusTarget == null)
                {
                    _rallyHoldTimer = 0;
                    _retreatTimer += dt;

                    // Retreat needs more than 1 second of holding, while focus needs more than 0.5
                    // seconds.
                    if (_retreatTimer > 1)
                    {
                        _playerArmy.Commander.VoiceOver.Speak(LocString.BF_VO_Mission01_Retreat, DialogType.CommanderBarkRally);
                    }
                }
                else
                {
                    _retreatTimer = 0;
                    _rallyHoldTimer += dt;

                    if (_rallyHoldTimer > 0.5)
                    {
                        _playerArmy.Commander.VoiceOver.Speak(LocString.BF_VO_Mission01_FocusTarget, DialogType.CommanderBarkRally);
                    }
                }
            }
            else
            {
                // On release a long hold plays the fire-at-will line, and a shorter hold plays
                // attack-move; with a focus target, releasing at 0.3 seconds plays attack-move.
                if (_rallyHoldTimer > 0.5 || _retreatTimer > 1)
                {
                    _playerArmy.Commander.VoiceOver.Speak(LocString.BF_VO_Mission01_FireAtWill, DialogType.CommanderBarkRally, 3);
                }
                else if (_rallyHoldTimer > 0 && _rallyHoldTimer < 0.5 || _retreatTimer > 0 && _retreatTimer < 1)
                {
                    _playerArmy.Commander.VoiceOver.Speak(LocString.BF_VO_Mission01_AttackMove, DialogType.CommanderBarkRally, 3);
                }
                // Every release clears both timers and the death counter, so each hold is judged
                // on its own.
                _unitsDiedWhileRallying = 0;
                _rallyHoldTimer = 0;
                _retreatTimer = 0;
            }
        }

        /// <summary>
        /// Any structure death, on either side, marks a sub-goal, resets the reminder timer and
        /// refreshes the heroic title.
        /// </summary>
        protected override void OnUnitDeath(object sender, Buildable unit)
        {
            base.OnUnitDeath(sender, unit);

            if (unit is Structure)
            {

                _objectiveReminder = 30;

                MissionObjectiveSubSuccess();

                ObjectivesSecondary[0].UpdateTitle();
            }

            // Counts player-0 deaths only while a hold is past its bark threshold.
            if (unit.PlayerIndex == 0)
            {
                if (_rallyHoldTimer > 0.5 || _retreatTimer > 1)
                {
                    _unitsDiedWhileRallying++;
                }
            }
        }

        protected override ObjectiveState Eval_DestroyHQs(ArmadaData.FInt dt)
        {
            var f = World.Factions[1];
            // Completed when faction 1 has no living, fully built gristmill or campfire, with
            // build progress at or above BuildTime.
            if (!World.EntityStructures.Any(a => (a.GetData() == DataSet.Active.GristmillData ||
                a.GetData() == DataSet.Active.CampfireData) &&
                a.Faction == f && a.BuildProgress >= a.GetData().BuildTime && a.Alive))
            {
                return ObjectiveState.Completed;
            }
            return ObjectiveState.InProgress;
        }

        protected override void Exec_DestroyHQs(ObjectiveState objectiveState)
        {
            // Passes 0 to GameResult when the objective completed and 1 otherwise, and ends the
            // session.
            var result = new GameResult(objectiveState == ObjectiveState.Completed ? 0 : 1, World.Factions);
            EndSession(result);
        }

        protected ObjectiveState Eval_DestroyAllWarrens(ArmadaData.FInt dt)
        {
            // Completed once no tracked entry is alive; an empty list also counts as completed.
            if (_allWarrens.Any(w => w.Alive))
            {
                return ObjectiveState.InProgress;
            }
            else
            {
                return ObjectiveState.Completed;
            }
        }

        protected void Exec_DestroyAllWarrens(ObjectiveState objectiveState)
        {
            // Plays the success or failure cue for either result, but only success unlocks the
            // heroic achievement.
            Singleton<AudioManager>.Use.PlayCue(objectiveState == ObjectiveState.Completed ? "event:/sfx/story/general/heroic_complete" : "event:/sfx/story/general/heroic_failed", 1);

            if (objectiveState == ObjectiveState.Completed)
            {
                CompleteHeroic(Armada.AchievementsManager.AchievementType.Bellafide_m01);
            }
        }

        public override int GetSkirmishMusicTier(Faction audioSourceFaction)
        {
            // Tier rises by one for every 40 units of match time and stays between 1 and 3; 0 to
            // 39 gives 1, 40 to 79 gives 2, and 95 gives 3.
            return ArmadaMathHelper.Clamp((int)(_session.MatchTime / 40) + 1, 1, 3);
        }

        private void OnMillDiscovered(object sender, Mineral mineral)
        {
            // The discovery line plays only in the final stage.
            if (_tutorialStage == TutorialStage.Stage4B)
            {
                _playerArmy.Commander.VoiceOver.Speak(LocString.BF_VO_Mission01_FoundMill, DialogType.PersistentQuest, 6);
            }
        }
    }
}
