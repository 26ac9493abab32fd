/*
 * Runs a survival mission with a scripted start and a staged voice tutorial. StartOnce sets
 * starting food from difficulty, removes squirrel and mole entries from the deck, scales the
 * spawn, then rings every gristmill of factions 0 and 1 with four machine guns and spreads more
 * defenses, keeping the player's turrets in a list. Update moves an integer tutorial stage forward
 * at most once per frame, with a pause timer spacing the steps: build a farm, sell turrets, unlock
 * moles, then explain moles. The constructor registers a hidden HQ objective, a survival objective
 * and a heroic objective for eliminating faction 1.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;

using ArmadaData;
using Armada.Graphics;

namespace Armada.Scripts
{
    public class Bellafide_m05 : MissionScript
    {
        /// <summary>
        /// Set by OnBuild when faction 0 builds a farm.
        /// </summary>
        private bool _builtFarm = false;
        /// <summary>
        /// Tutorial stage from 0 to 5, changed only by Update; each stage waits for
        /// _tutorialPauseTimer to run out before it acts.
        /// </summary>
        private int _moleTutorial = 0;
        private FInt _tutorialTimer = 0;
        /// <summary>
        /// Decremented by dt in Update while positive; stages set it to 2 or 6 seconds to space
        /// voice lines.
        /// </summary>
        private FInt _tutorialPauseTimer = 0;
        /// <summary>
        /// Seconds the player must survive; Update also uses it for the HUD countdown window, which
        /// starts ten seconds before it.
        /// </summary>
        private FInt _survivalTime = 240;

        /// <summary>
        /// Looked up once so tutorial stage 3 can find the mole's deck stats by this key.
        /// </summary>
        private StructureData _moleData = ArmadaData.StructureData.GetData("warren_mole");
        /// <summary>
        /// Machine guns spawned for faction 0 in StartOnce; the sell-turret stage counts how many
        /// of these are being removed.
        /// </summary>
        private List<Structure> _friendlyTurrets = new List<Structure>();

        public Bellafide_m05()
        {
            AddHiddenObjective(new Trigger.EvaluationFunction(Eval_DestroyHQs), new Trigger.ExecutionFunction(Exec_DestroyHQs), true);
            // The survival length comes from _survivalTime, so changing that field moves both the
            // objective and the HUD countdown in Update.
            AddSurvivalObjective(ArmadaData.Localization.Get(ArmadaData.LocString.Mission_Objective_Survive), _survivalTime);
            // Eval_DestroyEnemyGristmills decides this heroic objective, and
            // Exec_DestroyEnemyGristmills plays the result cue and grants the heroic.
            AddSecondaryObjective(ArmadaData.Localization.Get(ArmadaData.LocString.Mission_Objective_DestroyEnemyGristmills),
                null, new Trigger.EvaluationFunction(Eval_DestroyEnemyGristmills), Exec_DestroyEnemyGristmills);
        }

        public override void OnSessionEnded(object sender, GameResult result)
        {
            // Only a local win records story progress; the base handler runs in every case.
            if (result.GetLocalWinState() == GameResult.WinState.WIN)
            {
                StoryModeWin();
            }
            base.OnSessionEnded(sender, result);
        }

        public override void PostLoad(Session session, World world)
        {
            base.PostLoad(session, world);

            // OnBuild is registered here, after the base setup, and receives every structure built
            // during play.
            World.Events.BuildStructureEvents.Listen(OnBuild);
        }

        public override void StartOnce(SessionDescription description)
        {
            base.StartOnce(description);

            // At difficulty 1 the player starts with 60 food and at 0.5 with 120; each 0.5 above 1
            // removes 60, so 1.5 and higher start at 0, and the Max keeps the value from going
            // negative.
            _playerArmy.Food = FInt.Max(0, 60 - ((difficulty- 1) * 120));

            // adjust the deck so the player cant start with moles or squirrels until the midgame
            RemoveFromDeck("warren_squirrel", 0);
            // Both entries come back in tutorial stage 2 through AddToDeck.
            RemoveFromDeck("warren_mole");

            // Keys 0 and 1 get 1/difficulty and at least 0.7: at difficulty 2 these are 0.5 and 2,
            // and at difficulty 0.5 they are 2 and 0.7.
            SortedDictionary<int, FInt> playerScale = new SortedDictionary<int, FInt>()
            {
                { 0, 1  / difficulty},
                { 1, FInt.Max(0.7, difficulty)}
            };
            FullScaledSpawn(description, playerScale);
            
            // give the player a head start with some defenses
            List<Structure> structs = World.EntityStructures.Where(s => s.PlayerIndex == 0 && s.GetData() == ArmadaData.DataSet.Active.GristmillData).ToList();
            // Each faction 0 gristmill gets four machine guns, one per corner offset.
            foreach (Structure s in structs)
            {
                // The list is rebuilt for every gristmill because SelectRandomAndRemove takes an
                // element out and four draws empty it; the order is random, but each offset is
                // used once.
                List<Point2> offsets = new List<Point2> { new Point2(4, 4), new Point2(4, -3), new Point2(-3, 4), new Point2(-3, -3) };

                for (int i = 0; i < 4; ++i)
                {
                    // Only the player's turrets are tracked, for the sell-turret stage.
                    _friendlyTurrets.Add(SpawnDefender(0, s.GridPosition, GameUtils.SelectRandomAndRemove(World.Random, offsets)));
                }
            }

            // 240/difficulty is truncated to an int: 240 at difficulty 1, 160 at 1.5, 120 at 2.
            _friendlyTurrets.AddRange(SpawnDefensiveStructuresInTerritory(0, (240 / difficulty).IntValue,
                new List<StructureData>() { ArmadaData.StructureData.GetData("structure_machinegun") }, true, true));

            // enemy
            structs = World.EntityStructures.Where(s => s.PlayerIndex == 1 && s.GetData() == ArmadaData.DataSet.Active.GristmillData).ToList();
            // Enemy gristmills get the same four-corner ring, but these turrets are not kept in
            // _friendlyTurrets.
            foreach (Structure s in structs)
            {
                List<Point2> offsets = new List<Point2> { new Point2(4, 4), new Point2(4, -3), new Point2(-3, 4), new Point2(-3, -3) };

                for (int i = 0; i < 4; ++i)
                {
                    SpawnDefender(1, s.GridPosition, GameUtils.SelectRandomAndRemove(World.Random, offsets));
                }
            }

            // 180 at difficulty 1 and 280 at difficulty 2.
            SpawnDefensiveStructuresAnywhere(1, 180 + ((difficulty*100 -100).IntValue),
                new List<StructureData>() { ArmadaData.StructureData.GetData("warren_squirrel") }, true, false, null, false);
            SpawnDefensiveStructuresAnywhere(1, 120,
                new List<StructureData>() { ArmadaData.StructureData.GetData("warren_ferret") }, true, false, null, false);
            
            // The square is truncated before the multiply: difficulty 1.5 gives 2.25, then 2, then
            // 240.
            SpawnDefensiveStructuresInTerritory(1, 120 * ((difficulty * difficulty).IntValue),
                new List<StructureData>() { ArmadaData.StructureData.GetData("structure_machinegun") }, false, true);

            // dialog
            _playerArmy.Commander.VoiceOver.SuppressSpeech(true, true);
        }

        /// <summary>
        /// Places a machine gun for the given faction at the gristmill position plus the offset,
        /// and returns it so callers can track it.
        /// </summary>
        private Structure SpawnDefender(int faction, Point2 pos, Point2 offset)
        {
            Point2 gpos = pos + offset;
            return SpawnStructure("structure_machinegun", gpos, faction, true, true);
        }

        public override void Update(FInt dt)
        {
            base.Update(dt);

            ObjectivesPrimary[0].UpdateTitle();
            // This is the negation of ShowObjectiveHUDTimer's result for the window from ten
            // seconds before _survivalTime up to _survivalTime; starvation overrides it below.
            bool showTimer = !ShowObjectiveHUDTimer(ArmadaData.Localization.Get(ArmadaData.LocString.Mission_Objective_Survive), _session.MatchTime, _survivalTime - 10, _survivalTime);

            if (IsStarving(0))
            {
                showTimer = false;
            }

            if (showTimer)
            {
                // During the countdown, Display Rally icon and note
                if (_playerArmy.DeckStats.Values.Any(v => v.UnitCount > 0))
                {
                    // Rally help needs at least one deck entry with a unit count above zero;
                    // otherwise the flag keeps its previous value.
                    ShowRallyHelp = true;
                }
            }
            else
            {
                ShowRallyHelp = false;
            }

            // The pause counts down before the stages check it, so a pause set in this frame
            // starts shrinking in the next frame.
            if ( _tutorialPauseTimer > 0)
            {
                _tutorialPauseTimer -= dt;
            }

            // Stage 0 repeats the spawn line and the farm highlight every frame until faction 0
            // owns a farm.
            if (_moleTutorial == 0 )
            {
                if (_tutorialPauseTimer <= 0)
                {
                    _playerArmy.Commander.VoiceOver.Speak(LocString.BF_VO_Mission05_Spawn, DialogType.PersistentQuest, 1f, null);
                    HighlightFarms = true;

                    if ( _playerArmy.Farms.Count > 0)
                    {
                        HighlightFarms = false;
                        // A two-second gap comes before the sell-turret prompt.
                        _tutorialPauseTimer = 2;
                        _moleTutorial = 1;
                    }
                }
            }
            // dialog - recommend selling turrets
            else if (_moleTutorial == 1)
            {
                if (_tutorialPauseTimer <= 0)
                {
                    // Counts tracked turrets that report IsRemoving: none gives 3; two give 1 and
                    // the singular name; three or more give 0 or less and end the stage.
                    int turretCount = 3 - _friendlyTurrets.Count(t => t.IsRemoving());
                    // The line differs depending on whether selling has begun; both lines get the
                    // count and a singular or plural name.
                    if (turretCount == 3)
                    {
                        _playerArmy.Commander.VoiceOver.Speak(LocString.BF_VO_Mission05_SellTurret1, DialogType.PersistentQuest, 1f,
                            new string[] { turretCount.ToString(), turretCount == 1 ? ArmadaData.Localization.Get(ArmadaData.LocString.Unit_MachineGun_LongName) : ArmadaData.Localization.Get(ArmadaData.LocString.Unit_MachineGun_LongName_Plural) });
                    }
                    else if (turretCount > 0)
                    {
                        _playerArmy.Commander.VoiceOver.Speak(LocString.BF_VO_Mission05_SellTurret2, DialogType.PersistentQuest, 1f,
                            new string[] { turretCount.ToString(), turretCount == 1 ? ArmadaData.Localization.Get(ArmadaData.LocString.Unit_MachineGun_LongName) : ArmadaData.Localization.Get(ArmadaData.LocString.Unit_MachineGun_LongName_Plural) });
                    }

                    if ( turretCount <= 0)
                    {
                        _moleTutorial = 2;
                        _tutorialPauseTimer = 2;
                    }
                }
            }
            // dialog - more gristmill recommendation
            else if (_moleTutorial == 2)
            {
                if (_tutorialPauseTimer <= 0)
                {
                    // Stage 2 runs once: it speaks, unlocks the units and moves on in the same
                    // frame.
                    _playerArmy.Commander.VoiceOver.Speak(LocString.BF_VO_Mission05_MoreFarms, DialogType.PersistentQuest, 8f, null);
                    _moleTutorial = 3;

                    // Unlock the mole ability
                    AddToDeck("warren_squirrel", 1, -1);
                    AddToDeck("warren_mole", 1, -1);
                    // Speech stays suppressed until stage 5 lifts it.
                    _playerArmy.Commander.VoiceOver.SuppressSpeech(true);

                    HighlightFarms = true;
                }
            }
            // dialog - offer mole solution
            else if (_moleTutorial == 3)
            {
                if (_tutorialPauseTimer <= 0)
                {
                    HighlightFarms = false;
                    Faction.DeckStat stat;
                    // Waits until the mole's deck entry exists with supply above zero; until then
                    // the stage repeats with farms unhighlighted.
                    if (_playerArmy.DeckStats.TryGetValue(_moleData, out stat) && stat.MaxSupply > 0)
                    {
                        _moleTutorial = 4;
                        // Six seconds pass before the second mole line.
                        _tutorialPauseTimer = 6;

                        _playerArmy.Commander.VoiceOver.Speak(LocString.BF_VO_Mission05_Mole1, DialogType.PersistentQuest, 5f, null);
                    }
                }
            }
            // dialog - mole tutorial
            else if (_moleTutorial == 4)
            {
                if (_tutorialPauseTimer <= 0)
                {
                    _moleTutorial = 5;
                    _tutorialTimer = 9;

                    _playerArmy.Commander.VoiceOver.Speak(LocString.BF_VO_Mission05_Mole2, DialogType.PersistentQuest, 8f, null);
                }
            }
            // dialog - exit tutorial mode speak mode
            else if (_moleTutorial == 5)
            {
                if (_tutorialPauseTimer <= 0)
                {
                    // Stage 5 has no exit; it keeps lifting the suppression every frame.
                    _playerArmy.Commander.VoiceOver.SuppressSpeech(false);
                }
            }
           
        }

        // objectives 
        protected ObjectiveState Eval_DestroyEnemyGristmills(FInt dt)
        {
            // Completes as soon as faction 1 is gone.
            if ( !_session.World.Factions[1].Alive)
            {
                return ObjectiveState.Completed;
            }

            return ObjectiveState.InProgress;
        }
        protected void Exec_DestroyEnemyGristmills(ObjectiveState objectiveState)
        {
            // Any state other than Completed plays the failure cue.
            AudioManager.Use.PlayCue(objectiveState == ObjectiveState.Completed ? "event:/sfx/story/general/heroic_complete" : "event:/sfx/story/general/heroic_failed");
            if (objectiveState == ObjectiveState.Completed)
            {
                CompleteHeroic(AchievementsManager.AchievementType.Bellafide_m05);
            }
         }

        public override int GetSkirmishMusicTier(Faction audioSourceFaction)
        {
            // The tier is (MatchTime - 30) / 90 truncated, plus 1, clamped to 1..3: 100 s gives 1,
            // 120 s gives 2, and 210 s or later gives 3.
            return ArmadaMathHelper.Clamp((int)((_session.MatchTime - 30) / 90) + 1, 1, 3);
        }

        private void OnBuild(object sender, Structure s)
        {
            // Only farms built by faction 0 set the flag.
            if (s.PlayerIndex == 0 && s.GetData() == ArmadaData.DataSet.Active.FarmData)
            {
                _builtFarm = true;
            }
        }
    }
}
