/*
 * Runs the QUARTERMASTER hub and adds an ambient call-and-response loop between a wolf actor and
 * an army group. PostLoad, StartOnce and Start follow the pattern of the other hubs: load worlds
 * if missing, spawn and place the commander, apply save-key groups, freeze non-commanders, mark
 * the hub active and play music. StartOnce also caches the wolf leader and the army actors. Update
 * then alternates a randomly chosen call with a fixed response, holding the loop while the wolf's
 * dialog is open, before refreshing the button hint.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ArmadaData;

namespace Armada.Scripts
{
    public class CampaignMilitary : HubScript
    {
        /// <summary>
        /// Seconds until the one-time arrival line. It counts down only while positive, so the line
        /// plays once.
        /// </summary>
        private FInt _spawnDialogTimer = (FInt)1;

        private Actor _wolf;
        /// <summary>
        /// Time left in the current phase of the wolf loop. Update adds to it rather than
        /// overwriting it, so any overshoot past zero carries into the next phase.
        /// </summary>
        private FInt _wolfTimer;
        /// <summary>
        /// False while waiting to play the next call; true while waiting to play the response to
        /// the call just made. It is flipped each time the timer expires.
        /// </summary>
        private bool _callResponse;

        /// <summary>
        /// Each entry holds the seconds to wait before the response, the call cue played on the
        /// wolf, and a paired cue played at a fixed point.
        /// </summary>
        private List<Tuple<float, string, string>> _wolfTiming = new List<Tuple<float, string, string>>()
        {
            new Tuple<float, string, string>(1.3f, "event:/sfx/story/03_quartermaster/hub/obj_volkov_call_01", "event:/sfx/story/03_quartermaster/hub/obj_volkov_call_room_01"),
            new Tuple<float, string, string>(1.45f, "event:/sfx/story/03_quartermaster/hub/obj_volkov_call_02", "event:/sfx/story/03_quartermaster/hub/obj_volkov_call_room_02"),
            new Tuple<float, string, string>(2.0f, "event:/sfx/story/03_quartermaster/hub/obj_volkov_call_03", "event:/sfx/story/03_quartermaster/hub/obj_volkov_call_room_03"),
            new Tuple<float, string, string>(2.8f, "event:/sfx/story/03_quartermaster/hub/obj_volkov_call_04", "event:/sfx/story/03_quartermaster/hub/obj_volkov_call_room_04"),
            new Tuple<float, string, string>(2.15f, "event:/sfx/story/03_quartermaster/hub/obj_volkov_call_05", "event:/sfx/story/03_quartermaster/hub/obj_volkov_call_room_05"),
            new Tuple<float, string, string>(3.75f, "event:/sfx/story/03_quartermaster/hub/obj_volkov_call_06", "event:/sfx/story/03_quartermaster/hub/obj_volkov_call_room_06")
        };
        /// <summary>
        /// Pending indices into _wolfTiming, consumed from the end. When empty, it is refilled with
        /// a new random order of all entries.
        /// </summary>
        private List<int> _wolfShuffle = new List<int>();
        /// <summary>
        /// Army actors that show a voice bubble whenever the response plays.
        /// </summary>
        private List<Actor> _wolfArmy;

        public override bool UseCommanderVO
        {
            get
            {
                return false;
            }
        }
        public override bool ShowHud
        {
            get
            {
                return false;
            }
        }

        public override void PostLoad(Session session, World world)
        {
            base.PostLoad(session, world);

            // A missing first quartermaster mission triggers loading all six missions, the four
            // campaign hubs and the testing world.
            if (SessionIO.GetWorldByFilename("worlds/missions/quartermaster_m01.xml") == null)
            {
                SessionIO.Load(Filesystem.GetModFile("worlds/missions/quartermaster_m01.xml"), GameRules.Usage.Game, false);
                SessionIO.Load(Filesystem.GetModFile("worlds/missions/quartermaster_m02.xml"), GameRules.Usage.Game, false);
                SessionIO.Load(Filesystem.GetModFile("worlds/missions/quartermaster_m03.xml"), GameRules.Usage.Game, false);
                SessionIO.Load(Filesystem.GetModFile("worlds/missions/quartermaster_m04.xml"), GameRules.Usage.Game, false);
                SessionIO.Load(Filesystem.GetModFile("worlds/missions/quartermaster_m05.xml"), GameRules.Usage.Game, false);
                SessionIO.Load(Filesystem.GetModFile("worlds/missions/quartermaster_m06.xml"), GameRules.Usage.Game, false);

                SessionIO.Load(Filesystem.GetModFile("worlds/campaign/campaign_capitalists.xml"), GameRules.Usage.Game, false);
                SessionIO.Load(Filesystem.GetModFile("worlds/campaign/campaign_commoners.xml"), GameRules.Usage.Game, false);
                SessionIO.Load(Filesystem.GetModFile("worlds/campaign/campaign_military.xml"), GameRules.Usage.Game, false);
                SessionIO.Load(Filesystem.GetModFile("worlds/campaign/campaign_clergy.xml"), GameRules.Usage.Game, false);

                SessionIO.Load(Filesystem.GetModFile("worlds/campaign/campaign_testing.xml"), GameRules.Usage.Game, false);
            }
        }

        public override void StartOnce(SessionDescription description) {
            base.StartOnce(description);

            FPoint worldPosition = SaveData.GetCommanderWorldPosition();
            Actor commander = SpawnCommander(0, true);
            // The saved point is applied only when it is non-zero, was stored while QUARTERMASTER
            // was active, and lies in the play area.
            if (worldPosition != FPoint.Zero && SaveData.GetActiveHub() == SaveData.Hub.QUARTERMASTER && World.IsInPlayArea(World.GetGridPosition(worldPosition)))
            {
                commander.WorldPosition = worldPosition;
            }

            // open doors for unlocked missions
            SetDoorGroupOpenIfUnlocked(SaveData.IsUnlocked(SaveData.SaveDataKey.QM_m01_Complete), "hangar");
            SetDoorGroupOpenIfUnlocked(SaveData.IsUnlocked(SaveData.SaveDataKey.QM_m02_Complete), "hospital");
            SetDoorGroupOpenIfUnlocked(SaveData.IsUnlocked(SaveData.SaveDataKey.QM_m03_Complete), "prison");
            SetDoorGroupOpenIfUnlocked(SaveData.IsUnlocked(SaveData.SaveDataKey.QM_m04_Complete), "communications");
            SetDoorGroupOpenIfUnlocked(SaveData.IsUnlocked(SaveData.SaveDataKey.QM_m05_Complete), "mine");

            // QM_m06 gates warp_clergy and foodstorage here, and the same key decides whether
            // warp_clergy_open is kept.
            SetDoorGroupOpenIfUnlocked(SaveData.IsUnlocked(SaveData.SaveDataKey.QM_m06_Complete), "warp_clergy");
            SetDoorGroupOpenIfUnlocked(SaveData.IsUnlocked(SaveData.SaveDataKey.QM_m06_Complete), "foodstorage");

            RemoveEntityGroupUnlessKeyIsUnlocked(SaveData.SaveDataKey.QM_m06_Complete, "warp_clergy_open");

            // freeze movement for certain entities
            foreach (Actor actor in World.EntityActors)
            {
                if (!actor.GetData().IsCommander)
                    actor.FreezeMovement = true;
            }

            // The as cast gives null when the leader is not an Actor, and Update then skips the
            // whole wolf loop. Only Actor members of the army group are kept.
            _wolf = GetGroupLeader("wolf") as Actor;
            _wolfArmy = GetGroup("army").Where(g => g is Actor).Cast<Actor>().ToList();
        }

        public override void Start(SessionDescription description) {
            base.Start(description);

            SaveData.SetActiveHub(SaveData.Hub.QUARTERMASTER);

            Singleton<MusicManager>.Use.PlayHub(description.Players[0].Faction.Data.Faction);
        }

        public override void Update(FInt dt) {
            base.Update(dt);

            if (_session.Rules.CurrentSessionUsage == GameRules.Usage.Game && _spawnDialogTimer > 0)
            {
                _spawnDialogTimer = _spawnDialogTimer - dt;
                if (_spawnDialogTimer <= 0)
                {
                    _playerArmy.Commander.VoiceOver.Speak(LocString.QM_VO_SpawnHub, DialogType.CommanderBarkFlavor, 3, null);
                    _playerArmy.Commander.VoiceOver.SuppressSpeech(true, true);
                }
            }
            if (_wolf != null)
            {
                // While the wolf is in dialog the timer is pinned at 2. The loop therefore resumes
                // two seconds after the dialog closes, in whichever phase it was in.
                if (_wolf.DialogComponent.IsDialogActive)
                {
                    _wolfTimer = (FInt)2.0f;
                }
                else
                {
                    _wolfTimer -= dt;
                    if (_callResponse)
                    {
                        // Response phase: the wolf returns to idle, the response cue plays at the
                        // fixed point, and every army actor shows a one-second bubble. Adding 2
                        // then sets the gap before the next call; a timer of -0.05 becomes 1.95.
                        if (_wolfTimer <= 0)
                        {
                            _callResponse = !_callResponse;
                            _wolfTimer += (FInt)2.0f;
                            _wolf.PlayAnimation("idle");

                            Singleton<AudioManager>.Use.PlayPersistentCue("event:/sfx/story/03_quartermaster/hub/obj_volkov_response", new FPoint((FInt)23, (FInt)0, (FInt)99), 1f, AudioManager.VisibilityAdjustment.None, 0f);
                            foreach (Actor actor in _wolfArmy)
                            {
                                actor.VoiceOver.ShowVoiceBubble(1f);
                            }
                        }
                    }
                    else
                    {
                        if (_wolfTimer <= 0)
                        {
                            _callResponse = !_callResponse;

                            // Each index is inserted at a random position from 0 to the current
                            // count. For example, inserting 0, 1 and 2 at positions 0, 0 and 2
                            // gives [1, 0, 2]. Taking from the end plays each entry once per round
                            // of six, though one can repeat across a reshuffle.
                            if (_wolfShuffle.Count == 0)
                            {
                                for (int i = 0; i < _wolfTiming.Count; i++)
                                {
                                    _wolfShuffle.Insert(World.Random.Next(_wolfShuffle.Count + 1), i);
                                }
                            }
                            int index = _wolfShuffle.Last();
                            _wolfShuffle.RemoveAt(_wolfShuffle.Count - 1);

                            _wolf.PlayAnimation("attackidle");
                            // Adding the entry's delay sets the wait until the response. With the
                            // timer at -0.1 and entry 0 chosen, the response comes 1.2 seconds
                            // later.
                            _wolfTimer += (FInt)_wolfTiming[index].Item1;
                            // The call cue follows the wolf, while its room cue plays at the same
                            // fixed point the response uses.
                            Singleton<AudioManager>.Use.PlayPersistentCue(_wolfTiming[index].Item2, _wolf, 1f, AudioManager.VisibilityAdjustment.None, 0, 0f, -1f);
                            Singleton<AudioManager>.Use.PlayPersistentCue(_wolfTiming[index].Item3, new FPoint((FInt)23, (FInt)0, (FInt)99), 1f, AudioManager.VisibilityAdjustment.None, 0f);
                        }
                    }

                }
            }
            // Reset every frame, so the hint shows only while a retry or warp dialog is the
            // closest one and is not already running.
            ButtonHintText = null;
            if (_playerArmy?.ClosestInteractive?.DialogComponent?.GetCurrentDialog()?.DialogType == DialogType.PersistentRetry && !_playerArmy.ClosestInteractive.DialogComponent.IsDialogActive)
            {
                ButtonHintAction = ArmadaData.Bindings.GameActions.BuildStructure;
                ButtonHintText = Localization.Get(ArmadaData.LocString.GameView_ReplayMissionHint, "");
            }
            else if (_playerArmy?.ClosestInteractive?.DialogComponent?.GetCurrentDialog()?.DialogType == DialogType.PersistentWarp && !_playerArmy.ClosestInteractive.DialogComponent.IsDialogActive)
            {
                ButtonHintAction = ArmadaData.Bindings.GameActions.BuildStructure;
                ButtonHintText = Localization.Get(ArmadaData.LocString.GameView_WarpHint, "");
            }
        }
    }
}
