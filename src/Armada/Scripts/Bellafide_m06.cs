/*
 * Runs a low-visibility mission in which faction 1 must lose its HQs and a neutral faction 2 can
 * be recruited to the player's side. StartOnce scales the spawn, mines faction 1 territory, adds
 * neutral actors and makes faction 2's buildings invincible and untargetable; when faction 2's
 * commander is recruited, OnRecruit hands all of them to team 0. Scouting that commander, or
 * discovering a windmill with a faction 2 structure on it, sets a flag that Update consumes to
 * reveal faction 2's gristmill. The overridden HQ evaluator kills any faction that has a commander
 * but no finished HQ, and the heroic objective fails once the player owns anything but gristmills
 * and farms.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;

using ArmadaData;
using Armada.Graphics;

namespace Armada.Scripts
{
    public class Bellafide_m06 : MissionScript
    {
        private FInt _tutorialPauseTimer = 0;
        private int _tutorialStage = 0;
        private bool _foundHopper = false;

        public Bellafide_m06()
        {
            // Lowers visibility, in line with the poor-visibility rule added below.
            VisibilityModifier = -3;
            AddPrimaryObjective(ArmadaData.Localization.Get(ArmadaData.LocString.Mission_Objective_DestroyEnemyGristmills),
                null, new Trigger.EvaluationFunction(Eval_DestroyHQs), Exec_DestroyHQs);
            AddSecondaryObjective(ArmadaData.Localization.Get(ArmadaData.LocString.Mission_Objective_BF_m06_heroic), null,
                new Trigger.EvaluationFunction(Eval_RecruitAllMercs), Exec_RecruitAllMercs);
            Rules.Add(new Rule(ArmadaData.Localization.Get(ArmadaData.LocString.Mission_Rule_VisibilityPoor)));
        }

        public override void OnSessionEnded(object sender, GameResult result)
        {
            if (result.GetLocalWinState() == GameResult.WinState.WIN)
            {
                // This check runs before StoryModeWin; the hub moves to HOPPER only while the
                // BF_m06_Complete key is still locked.
                if (!SaveData.IsUnlocked(SaveData.SaveDataKey.BF_m06_Complete))
                {
                    SaveData.SetActiveHub(SaveData.Hub.HOPPER);
                }

                StoryModeWin();

                // Granted on every local win, after the story progress is recorded.
                AchievementsManager.Use.CompleteAchievement(AchievementsManager.AchievementType.Bellafide_Complete);
            }
            base.OnSessionEnded(sender, result);
        }

        public override void PostLoad(Session session, World world)
        {
            base.PostLoad(session, world);

            // Both handlers set _foundHopper, which Update consumes.
            world.Events.EnemyUnitScouted.Listen(OnScouted);
            world.Events.WindmillDiscovered.Listen(OnExplored);
        }

        public override void StartOnce(SessionDescription description)
        {
            base.StartOnce(description);

            // The player scale never drops below 1 and the enemy scale never below 0.6: difficulty
            // 0.5 gives 1.5 and 0.6, and difficulty 2 gives 1 and 2; key 2 stays at 1.
            SortedDictionary<int, FInt> playerScale = new SortedDictionary<int, FInt>()
            {
                { 0, FInt.Max(1, 2  - difficulty)},
                { 1, FInt.Max(0.6, difficulty)},
                { 2, 1}
            };
            FullScaledSpawn(description, playerScale);

            // 240 at difficulty 1 and 480 at difficulty 2, truncated to an int.
            SpawnDefensiveStructuresInTerritory(1, (240 * difficulty).IntValue,
                new List<StructureData>() { ArmadaData.StructureData.GetData("structure_landmine") }, false, true);

            // dialog
            _playerArmy.Commander.VoiceOver.SuppressSpeech(true, false);

            // Four calls with owner -1 and the same other arguments, one for each actor type.
            SpawnInitialActors(-1, 180, 1, new List<ActorData>() { ArmadaData.ActorData.GetData("squirrel") }, null, 0, true);
            SpawnInitialActors(-1, 180, 1, new List<ActorData>() { ArmadaData.ActorData.GetData("mole") }, null, 0, true);
            SpawnInitialActors(-1, 180, 1, new List<ActorData>() { ArmadaData.ActorData.GetData("ferret") }, null, 0, true);
            SpawnInitialActors(-1, 180, 1, new List<ActorData>() { ArmadaData.ActorData.GetData("boar") }, null, 0, true);
            
            // Allows the commander to be recruited; OnRecruit handles what follows.
            World.Factions[2].Commander.MakeRecruitable();

            // set up the Hopper Estate
            foreach (Buildable b in _session.World.EntityBuildable[2])
            {
                // Faction 2's buildings can't be harmed or targeted until OnRecruit reverses both
                // flags.
                b.Invincible = true;
                b.Targetable = false;
            }
        }

        protected override void OnRecruit(object sender, Buildable recruit)
        {
            // Only faction 2's commander gets this handling; every other recruit goes to the base
            // handler.
            if (recruit == World.Factions[2].Commander)
            {
                // this guy is special, he wont calculate aggression rally points or anything
                World.Factions[2].Brain.SetPersonality(ArmadaData.PersonalityData.GetData("noexplore"));
                // add faction to player team
                World.Factions[2].Team = 0;
                // The faction's team and its army's team are both set to 0.
                World.Factions[2].Army.SetTeam(0);

                // give him a reasonable amount of food and time so he can rebuild
                World.Factions[2].Food = (FInt)Math.Min((int)_session.MatchTime * 2 + 240, 480);
                
                // hacky - reset cooldown on commander
                World.Factions[2].Commander.CanRecruit = false;

                // add all his units to player team
                foreach (Buildable b in _session.World.EntityBuildable[2])
                {
                    // Each faction 2 buildable joins team 0, becomes visible to team 0 and loses
                    // the protection set in StartOnce.
                    b.TeamIndex = 0;
                    b.VisibilityTeam = 0;
                    b.Invincible = false;
                    b.Targetable = true;
                }
                // Territory is recomputed after the team change so team 0's territory includes the
                // handed-over buildings.
                World.Teams[0].Territory.UpdateTerritory();

                // The voice line plays only when the sender is an Actor.
                Actor actor = sender as Actor;
                if (actor != null)
                {
                    actor.VoiceOver.Speak(LocString.BF_VO_Mission06_RecruitHopper, DialogType.PersistentQuest, -1f, null);
                }

                // Particle effect
                _session.World.Particles.CreateSystem("questcompleteemittermajor", Microsoft.Xna.Framework.Vector3.Zero, 0, 0, null,
                    Microsoft.Xna.Framework.Vector3.Zero,recruit, true);
                AudioManager.Use.PlayCue("event:/sfx/story/general/recruit_group");
            }
            else
            {
                base.OnRecruit(sender, recruit);
            }
        }

        // objectives
        protected ObjectiveState Eval_RecruitAllMercs(FInt dt)
        {
            // failed
            if (_session.World.EntityStructures.Any(s => s.PlayerIndex == 0 && s.GetData() != ArmadaData.DataSet.Active.GristmillData &&
                s.GetData() != ArmadaData.DataSet.Active.FarmData))
            {
                // The failure check comes before the success check, so in the same evaluation it
                // outranks a win.
                return ObjectiveState.Failed;
            }

            // completed
            if (_session.Results != null && _session.Results.WinningTeam == 0)
            {
                // Completes only when the session has results and team 0 is the winning team.
                return ObjectiveState.Completed;
            }

            // in progress
            return ObjectiveState.InProgress;
        }

        protected void Exec_RecruitAllMercs(ObjectiveState objectiveState)
        {
            AudioManager.Use.PlayCue(objectiveState == ObjectiveState.Completed ? "event:/sfx/story/general/heroic_complete" : "event:/sfx/story/general/heroic_failed");

            // The title is refreshed here as well as every frame in Update.
            ObjectivesSecondary[0].UpdateTitle();

            if (objectiveState == ObjectiveState.Completed)
            {
                CompleteHeroic(AchievementsManager.AchievementType.Bellafide_m06);
            };
        }

        public override void Update(FInt dt)
        {
            base.Update(dt);

            ObjectivesSecondary[0].UpdateTitle();
                
            if (_tutorialPauseTimer > 0)
            {
                _tutorialPauseTimer -= dt;
            }

            // Intro speech
            if ( _tutorialStage == 0 && _session.MatchTime > 3)
            {
                // Runs once, after three seconds; stage 1 is not read again, so it only blocks
                // repeats.
                _tutorialStage = 1;
                _tutorialPauseTimer = 1;

                _playerArmy.Commander.VoiceOver.Speak(LocString.BF_VO_Mission06_Spawn, DialogType.PersistentQuest, 8, null);
                // Lifts the suppression set in StartOnce.
                _playerArmy.Commander.VoiceOver.SuppressSpeech(false, false);
            }

            if (_foundHopper)
            {
                // The flag is cleared at once so each signal triggers one reveal.
                _foundHopper = false;
                Structure gristmill = _session.World.Factions[2].Gristmills.FirstOrDefault();
                if ( gristmill != null)
                {
                    // Only the first faction 2 gristmill is shown to team 0; if there is none,
                    // nothing happens.
                    gristmill.VisibilityTeam = 0;
                }
            }
        }

        // Fix for destroy HQ objective failing if opponent has no HQ left 
        //  - check if opponent has any HQ structures or recruitable leaders at all, and just kill them if they dont 
        protected override ObjectiveState Eval_DestroyHQs(FInt dt)
        {
            // kill players with no HQs so it STFU
            foreach (Faction f in World.Factions.Values)
            {
                // Only factions with a commander are checked; an HQ counts only if it is that
                // faction's gristmill or campfire, alive and built to at least its BuildTime.
                if (f.Commander != null)
                {
                    if (!_session.World.EntityStructures.Any(a =>
                        (a.GetData() == ArmadaData.DataSet.Active.GristmillData || a.GetData() == ArmadaData.DataSet.Active.CampfireData) &&
                        a.Faction == f && a.BuildProgress >= a.GetData().BuildTime && a.Alive))
                    {
                        // This applies to faction 2 as well as to factions 0 and 1.
                        f.Die();
                    }
                }
            }

            // PlayerIndex.Two is XNA's second index, value 1, so this checks faction 1; it comes
            // before the player's check, so Completed wins if both factions fall in the same
            // evaluation.
            if (!World.Factions[(int)PlayerIndex.Two].Alive)
            {
                return ObjectiveState.Completed;
            }
            if (!World.Factions[0].Alive)
            {
                return ObjectiveState.Failed;
            }
            return ObjectiveState.InProgress;
        }

        private void OnScouted(object sender, WorldEvents.EventArgsEnemyScouted unit)
        {
            Actor commander = _session.World.Factions[2].Commander;
            // The scouted unit is compared by reference with faction 2's commander.
            if (unit.Scouted == commander)
            {
                _foundHopper = true;

                commander.VoiceOver.Speak(LocString.BF_VO_Mission06_HopperGreet, DialogType.PersistentQuest, 8);
            }
        }

        private void OnExplored(object sender, Mineral m)
        {
            // The discovered windmill's grid position is used to find the structure there; only a
            // structure owned by faction 2 sets the flag.
            Structure s = _session.World.GetStructure(m.GridPosition);
            if ( s != null)
            {
                if (s.PlayerIndex == 2)
                {
                    _foundHopper = true;
                }
            }
        }
    }
}
