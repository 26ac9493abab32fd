/*
 * Pauses the running session and builds the pause menu. The constructor swaps in a new player in
 * charge, stops session input and pauses the session, then adds buttons that depend on the manager
 * type, online status, world source, mod-test lobby and surrender eligibility. Resume, the Pause
 * action, B and Escape all go through Dismiss, which resumes the session unless results exist;
 * Close restores the previous player in charge. `_shouldUnfadeOnHide` is shared by the handlers:
 * those that layer another screen over the menu clear it so the game fade stays, and Show and
 * Dismiss set it again. Publishing a mod runs asynchronously through Steam UGC and reports
 * completion via OnPublished.
 */
using System;
using System.Linq;

using Armada.GUI;
using Armada.Network;
using Armada.SessionUtil;
using Armada.Scripts;
using Armada.Utils;
using ArmadaData;
using ArmadaDebug;
using NuclearWinter.UI;

using Steamworks;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace Armada
{
    public class ScreenPause : ScreenButtonList<ArmadaMenuManager>
    {
        /// <summary>
        /// Its Session is paused in the constructor and resumed in Dismiss.
        /// </summary>
        SessionManager _sessionManager;

        /// <summary>
        /// The player in charge before this screen opened, or PlayerIndex.One if none was set;
        /// Close puts it back.
        /// </summary>
        PlayerIndex _oldPlayerInCharge;

        AnimatedImage _logo;
        Faction _faction;

        /// <summary>
        /// When false, Hide leaves the GUIGame fade in place because another screen is about to
        /// cover the pause menu.
        /// </summary>
        bool _shouldUnfadeOnHide;

        /// <summary>
        /// The call handles and CallResult objects are held in fields rather than locals, so the
        /// result handlers stay reachable while the asynchronous Steam calls are pending.
        /// </summary>
        SteamAPICall_t _createItemCall;
        CallResult<CreateItemResult_t> _createItemCallback;

        SteamAPICall_t _updateItemCall;
        CallResult<SubmitItemUpdateResult_t> _updateItemCallback;

        /// <summary>
        /// Fired when the submit result arrives (failed or not), when item creation fails, or when
        /// an item setter returns false. It is handed to the publishing message screen as its
        /// completion event.
        /// </summary>
        EventListener<EventArgsNetwork> OnPublished = new EventListener<EventArgsNetwork>();

        public ScreenPause(ArmadaMenuManager hud, SessionManager sessionManager, PlayerIndex playerInCharge, Faction faction = null)
            : base(hud, PaneStyle.Small, new Point2(0, 0), new Point2(350, 425))
        {
            // The old value must be read before it is overwritten, so that Close can restore it.
            _oldPlayerInCharge = Screen.Game.PlayerInCharge ?? PlayerIndex.One;
            Screen.Game.PlayerInCharge = playerInCharge;

            _faction = faction;
            _sessionManager = sessionManager;

            // Dismiss undoes both of these only while Session.Results is still null.
            _sessionManager.Session.SetAcceptInput(false);
            _sessionManager.Session.SetPaused(true);
            _shouldUnfadeOnHide = true;

            // Allow players to view other players if the game is online
            bool isOnline = false;

            // Online status is taken from an observer or game manager; for any other manager it
            // stays false. Observers also get their own Paused flag set.
            if (Manager is GUIObserver)
            {
                GUIObserver observerMgr = Manager as GUIObserver;
                observerMgr.Paused = true;
                isOnline = observerMgr.IsOnlineLobby;
            }

            if (Manager is GUIGame)
            {
                GUIGame gameMgr = Manager as GUIGame;
                isOnline = gameMgr.IsOnlineLobby;
            }

            Contents.AddButton(ArmadaData.Localization.Get(ArmadaData.LocString.PM_ResumeGame), AudioManager.ButtonStyle.Normal, ResumeGame);

            if (Manager is GUIReplay)
                Contents.AddButton(ArmadaData.Localization.Get(ArmadaData.LocString.RP_SaveReplay), AudioManager.ButtonStyle.Normal, (btn) => { _shouldUnfadeOnHide = false; SaveReplay(); });
            if (faction != null)
                Contents.AddButton(ArmadaData.Localization.Get(ArmadaData.LocString.MM_ButtonHelp), AudioManager.ButtonStyle.Normal, ShowHelpButtonList);
            // Online games offer View Players in place of the map seed label and the mod publish
            // button.
            if (isOnline)
            {
                Contents.AddButton(ArmadaData.Localization.Get(ArmadaData.LocString.PM_ViewPlayers), AudioManager.ButtonStyle.Normal, ViewPlayers);
            }
            else
            {
                // The map seed label is shown only for generated (random) worlds.
                if (_sessionManager.Session.Description.Source == SessionDescription.SessionSource.Random)
                {
                    Label mapSeed = new Label(Screen, ArmadaData.Localization.Format(ArmadaData.LocString.MM_MatchStats_MapSeed, _sessionManager.Session.WorldSeed.ToString()), GUIManager.MenuTextColor);
                    mapSeed.Font = Screen.Style.Fonts[(int)FontManager.GameFont.SnowstormRegular22];
                    // The label width is the measured text width plus 25 pixels of padding, and
                    // its height is fixed at 25.
                    int MapSeedWidth = (int)mapSeed.Font.MeasureString(mapSeed.Text).X + 25;
                    mapSeed.AnchoredRect = AnchoredRect.CreateBottomLeftAnchored(50, 50, MapSeedWidth, 25);

                    AddChild(mapSeed);
                }
                // Publishing is offered only in a mod-test lobby with a non-empty mod path. The
                // button reads Upload when PublishedId is 0 and Update otherwise.
                if (Singleton<LobbyManager>.Use.ActiveLobby != null && Singleton<LobbyManager>.Use.ActiveLobby.IsModTest && DataSet.Active.GetModPath().Length > 0)
                {
                    string publishOption = DataSet.Active.GetModInfo().PublishedId == 0 ? Localization.Get(ArmadaData.LocString.PM_Upload_Mod) : Localization.Get(ArmadaData.LocString.PM_Update_Mod);
                    Contents.AddButton(publishOption, AudioManager.ButtonStyle.Normal, (btn) =>
                    {
                        _shouldUnfadeOnHide = false;
                        PublishModToWorkshop();
                    });
                }
            }

            Contents.AddButton(ArmadaData.Localization.Get(ArmadaData.LocString.MM_ButtonOptions), AudioManager.ButtonStyle.Normal, (btn) => { _shouldUnfadeOnHide = false; Manager.Push(new ScreenOptionsSelect(hud)); });
            if (Manager is GUIReplay)
                Contents.AddButton(ArmadaData.Localization.Get(ArmadaData.LocString.MM_MoreReplays),
                    AudioManager.ButtonStyle.Main, ReturnToReplayList);

            string quitOption = ArmadaData.Localization.Get(ArmadaData.LocString.PM_Quit);

            // The quit label is chosen in order: replay sessions get Quit Replay, then Surrender
            // if CanSurrender holds, else plain Quit. QuitGame checks CanSurrender again when the
            // button is clicked.
            if (_sessionManager.Session.Rules.CurrentSessionUsage == GameRules.Usage.Replay)
            {
                quitOption = ArmadaData.Localization.Get(ArmadaData.LocString.RP_QuitReplay);
            }
            else if (CanSurrender())
            {
                quitOption = ArmadaData.Localization.Get(ArmadaData.LocString.PM_Surrender);
            }

            Contents.AddButton(quitOption, AudioManager.ButtonStyle.Main, QuitGame);
            // Return to Hub appears only in played campaign missions whose script allows it. A
            // MissionScript is first told the session ended with a GameResult of -1 and the
            // world's factions, and then ReturnToHub runs.
            if (_sessionManager.Session.Rules.CurrentSessionUsage == GameRules.Usage.Game && sessionManager.Session.Description.MissionType == SessionDescription.MissionTypes.CampaignMission && sessionManager.Session.Script.ShowReturnToWarrens)
                Contents.AddButton(ArmadaData.Localization.Get(ArmadaData.LocString.PM_ReturnToHub), AudioManager.ButtonStyle.Main, (btn) =>
                {
                    if (Manager is GUIGame)
                    {
                        Hide();

                        if (_sessionManager.Session.Script is MissionScript)
                        {
                            MissionScript missionScript = _sessionManager.Session.Script as MissionScript;
                            missionScript.OnSessionEnded(this, new GameResult(-1, _sessionManager.Session.World.Factions));
                        }
                        (Manager as GUIGame).ReturnToHub();
                    }
                });

            _logo = new AnimatedImage(Screen, TextureManager.GetLocalizedLogo(), 0.475f);
            _logo.Rotation = -0.09424778f;
            // The logo is centred horizontally and shifted 15 pixels left, and it is sized to 29%
            // of the pane width and 32.4% of the pane height.
            _logo.AnchoredRect = AnchoredRect.CreateTopLeftAnchored(Screen.Width / 2 - _logo.ContentWidth / 2 - 15, 45, (int)(Width * 0.29), (int)(Height * 0.324));
            AddChild(_logo);

            // Contents is re-added after the logo so it comes later in the child order, and its
            // size is then recomputed.
            RemoveChild(Contents);
            AddChild(Contents);
            UpdateContentSize();

            // Contents animates in from 200 pixels below the screen to 50 pixels under the logo
            // area. For example, with a Height of 425: (int)(425 × 0.324) = 137, giving y = 187.
            Contents.AnimateToPos = new Point2(325, (int)(Height * 0.324) + 50);
            Contents.ReturnToPos = new Point2(325, Screen.Height + 200);
            Contents.AnchoredRect = AnchoredRect.CreateTopCentered(Screen.Height + 200, 300, Screen.Height);
        }

        #region Button Callbacks
        /// <summary>
        /// The help screen is pushed without its own fade, and clearing the flag keeps the pause
        /// fade visible beneath it.
        /// </summary>
        void ShowHelpButtonList(Button b)
        {
            _shouldUnfadeOnHide = false;
            Manager.Push(new ScreenInGameHelp(Manager, _faction, false));
        }

        AppId_t   _appId = new AppId_t(286000);

        /// <summary>
        /// Saves the id into the mod info on disk before uploading, so the menu offers Update next
        /// time even if the upload fails. It uses header.png from the mod folder, or the content
        /// logo if that file is missing. The setter results are ANDed together: if any returns
        /// false, nothing is submitted and OnPublished fires at once; otherwise the update is
        /// submitted with an empty change note.
        /// </summary>
        void UpdateItem(PublishedFileId_t id, ModInfo modInfo)
        {
            string path = System.IO.Path.GetFullPath(modInfo.ModPath);
            modInfo.PublishedId = id.m_PublishedFileId;
            SessionIO.SaveModInfo(modInfo.ModPath, modInfo);
            string headerImage = System.IO.Path.Combine(path, "header.png");

            if (!System.IO.File.Exists(headerImage))
                headerImage = System.IO.Path.GetFullPath(System.IO.Path.Combine(ArmadaData.Filesystem.CONTENT_ROOT, "textures", "ui/leadtofire/logo.png"));
            DebugTools.Write("Uploading Mod \"" + modInfo.ModName + "\" with ID " + id.m_PublishedFileId + " from: " + path + "; header image: " + headerImage, DebugTools.Categories.SteamAPI, DebugTools.Importance.VERBOSE);
            bool success = true;

            UGCUpdateHandle_t updateHandle = SteamUGC.StartItemUpdate(_appId, id);
            // A null or empty mod name is published as "unnamed mod".
            success &= SteamUGC.SetItemTitle(updateHandle, string.IsNullOrEmpty(modInfo.ModName) ? "unnamed mod" : modInfo.ModName);
            var modTags = new System.Collections.Generic.List<string>();
            modTags.Add("mod");
            success &= SteamUGC.SetItemTags(updateHandle, modTags);
            success &= SteamUGC.SetItemDescription(updateHandle, modInfo.ModDescription);
            success &= SteamUGC.SetItemContent(updateHandle, path);
            success &= SteamUGC.SetItemPreview(updateHandle, headerImage);
            success &= SteamUGC.SetItemVisibility(updateHandle, ERemoteStoragePublishedFileVisibility.k_ERemoteStoragePublishedFileVisibilityPublic);
            if (success)
            {
                _updateItemCallback = CallResult<SubmitItemUpdateResult_t>.Create((r, failure) =>
                {
                    OnPublished.FireEvent(this, new EventArgsNetwork());
                });
                _updateItemCallback.Set(_updateItemCall = SteamUGC.SubmitItemUpdate(updateHandle, ""), null);
            }
            else
            {
                OnPublished.FireEvent(this, new EventArgsNetwork());
            }
        }

        /// <summary>
        /// Shows an error message and stops if the platform API is unavailable or the mod path is
        /// empty. A mod with a valid published id is updated directly. Otherwise an item is created
        /// first, and its result handler either fires OnPublished on failure or calls UpdateItem
        /// with the new id.
        /// </summary>
        void PublishModToWorkshop()
        {
            if (!PlatformManager.Use.APIOkay)
            {
                ScreenMessage<GUIGame> messageScreen = new ScreenMessage<GUIGame>(Manager as GUIGame,
                    ArmadaData.Localization.Get(ArmadaData.LocString.Login_to_publish), PaneStyle.Error, () => { });
                Manager.Push(messageScreen);
                return;
            }

            ModInfo mod = DataSet.Active.GetModInfo();
            if (mod.ModPath.Length < 1)
            {
                ScreenMessage<GUIGame> messageScreen = new ScreenMessage<GUIGame>(Manager as GUIGame,
                    ArmadaData.Localization.Get(ArmadaData.LocString.PM_Mod_XML_Required), PaneStyle.Error, () => { });
                Manager.Push(messageScreen);
                return;
            }

            ScreenMessageEvent<ArmadaMenuManager, EventArgsNetwork> uploadScreen = new ScreenMessageEvent<ArmadaMenuManager, EventArgsNetwork>(Manager,
                ArmadaData.Localization.Get(ArmadaData.LocString.Publishing), false, OnPublished, (sender, args) => {}, () => {});

            PublishedFileId_t publishedFileId = new PublishedFileId_t(mod.PublishedId);

            if (mod.PublishedId != PublishedFileId_t.Invalid.m_PublishedFileId) // Update an existing mod
            {
                UpdateItem(publishedFileId, mod);
            }
            else // Create a new mod entry on the server
            {
                _createItemCallback = CallResult<CreateItemResult_t>.Create((r, failure) =>
                {
                    if (failure)
                    {
                        OnPublished.FireEvent(this, new EventArgsNetwork());
                        return;
                    }
                    UpdateItem(r.m_nPublishedFileId, mod);
                });
                _createItemCallback.Set(_createItemCall = SteamUGC.CreateItem(_appId, EWorkshopFileType.k_EWorkshopFileTypeFirst), null);

                // Only the create branch dismisses the menu, right after starting the asynchronous
                // call.
                Dismiss();
            }
        }
        #endregion

        #region Animation
        /// <summary>
        /// Fades the logo in, applies the 0.75 game fade, and calls Manager.HideFast; Dismiss
        /// undoes that with ShowFast. The flag is reset because returning from a covering screen
        /// shows this menu again.
        /// </summary>
        public override Glide.Tween Show()
        {
            _logo.FadeIn(.4f, 0, null).Ease(Glide.Ease.QuadOut);
            if (Manager is GUIGame)
                (Manager as GUIGame).ShowFade(.75f);
            _shouldUnfadeOnHide = true;

            Manager.HideFast();

            return base.Show();
        }

        /// <summary>
        /// The game fade is removed only when no other screen is being layered on top.
        /// </summary>
        public override Glide.Tween Hide()
        {
            _logo.FadeOut(DEFAULT_TITLE_FADE_DURATION, 0, null).Ease(Glide.Ease.CubeOut);
            if (_shouldUnfadeOnHide)
            {
                if (Manager is GUIGame)
                    (Manager as GUIGame).HideFade();
            }
            return base.Hide();
        }
        #endregion

        private void ResumeGame(Button origin)
        {
            Dismiss();
        }

        /// <summary>
        /// Asks for a replay name starting from an empty string. Valid names go to
        /// OnSelectWorldName and invalid ones go to OnInvalidWorldName.
        /// </summary>
        private void SaveReplay()
        {
            ScreenTextEntry screenFileEntry = ScreenTextEntry.CreateReplayNameTextbox(Manager,
            new Action<string>(OnSelectWorldName), new Action<string>(OnInvalidWorldName),
                                                                    String.Empty);
            Manager.Push(screenFileEntry);
        }

        /// <summary>
        /// Compares the name with existing file names in "replays/" without their extension, using
        /// case-sensitive Equals. For example, "final" matches "replays/final.xml". With no match
        /// the replay is saved straight away; with a match the user is asked to confirm an
        /// overwrite. Any exception from saving shows an error message.
        /// </summary>
        private void OnSelectWorldName(string name)
        {
            string filename = "replays/" + name + ".xml";

            var filesystem = FilesystemManager.CurrentFileystem;
            var replayFiles = filesystem.GetFilesInDirectory("replays/");

            bool isInputMatchingWithExistingReplay = false;

            foreach (var replayFile in replayFiles)
            {
                string fileName = System.IO.Path.GetFileNameWithoutExtension(replayFile) ?? String.Empty;

                if (fileName.Equals(name))
                {
                    isInputMatchingWithExistingReplay = true;
                }
            }

            // The history is read once here, so a confirmed overwrite saves the same history as a
            // direct save.
            var history = _sessionManager.GetHistory();

            if (!isInputMatchingWithExistingReplay)
            {
                try
                {
                    SessionIO.SaveReplay(filename, history);
                }
                catch
                {
                    Manager.Push(new ScreenMessage<ArmadaMenuManager>(Manager, Localization.Get(LocString.MM_ReplaySelection_ReplaySaveError), PaneStyle.Error));
                }
            }
            else
            {
                // The current top popup is removed before the overwrite prompt is pushed.
                Manager.Pop(Manager.TopMostPopup);

                Manager.Push(new ScreenMessage<ArmadaMenuManager>(Manager, Localization.Get(LocString.MM_ReplaySelection_OverwriteReplayPrompt), PaneStyle.Confirm,
                             () =>
                             {
                                 try
                                 {
                                     SessionIO.SaveReplay(filename, history);
                                 }
                                 catch
                                 {
                                     Manager.Push(new ScreenMessage<ArmadaMenuManager>(Manager, Localization.Get(LocString.MM_ReplaySelection_ReplaySaveError), PaneStyle.Error));
                                 }
                             },
                             () =>
                             {
                             },
                             Localization.Get(LocString.YES),
                             Localization.Get(LocString.NO)));
            }
        }

        private void OnInvalidWorldName(string name)
        {
            Manager.Push(new ScreenMessage<ArmadaMenuManager>(Manager, Localization.Format(LocString.GR_InvalidReplayName, name), PaneStyle.Error));
        }

        /// <summary>
        /// Acts only when this menu is the top popup, so keys and buttons do nothing while another
        /// screen covers it. The flag is set so Hide removes the game fade.
        /// </summary>
        protected override void Dismiss()
        {
            if (Manager.TopMostPopup != this)
                return;

            _shouldUnfadeOnHide = true;

            base.Dismiss();
            // Once the session has results, it stays paused with input off.
            if (_sessionManager.Session.Results == null)
            {
                _sessionManager.Session.SetPaused(false);
                _sessionManager.Session.SetAcceptInput(true);
            }
            if (Manager is GUIObserver)
            {
                GUIObserver observerMgr = Manager as GUIObserver;
                observerMgr.Paused = false;
            }

            Singleton<AudioManager>.Use.PlayCue("event:/ui/game_unpause");
            Manager.ShowFast();
        }

        /// <summary>
        /// Waits for the hide animation, then stops the music, sets the shell to open the Replays
        /// menu, and switches to the shell state.
        /// </summary>
        private void ReturnToReplayList(Button btn)
        {
                Hide().OnComplete(() =>
                {
                    Singleton<MusicManager>.Use.Stop(true);
                    Manager.GameManager.StateShell.ReturnTo(ScreenMainMenu.Menu.Replays);
                    Manager.GameManager.GameStateMgr.SwitchState(Manager.GameManager.StateShell);
                });
        }

        /// <summary>
        /// The current state and surrender eligibility are read before hiding. After the animation,
        /// a game state looks up the local non-bot player whose gamepad index equals
        /// PlayerInCharge, dismisses the menu, and either surrenders that player's faction or stops
        /// the music and switches to the shell. Any other state goes straight to the shell.
        /// </summary>
        private void QuitGame(Button origin)
        {
            var states = Manager.GameManager.GameStateMgr.CurrentState;
            _shouldUnfadeOnHide = true;

            bool canSurrender = CanSurrender();
            Hide().OnComplete(() =>
            {
                if (states is GameStates.GameStateGame)
                {
                    Player player1 = PlayerGroup.Active.Players.First(x => x.Local && !x.IsBot && x.GetGamepadIndex() == (int)PlayerInCharge);

                    Dismiss();
                    if (!canSurrender)
                    {
                        Singleton<MusicManager>.Use.Stop(true);
                        Manager.GameManager.GameStateMgr.SwitchState(Manager.GameManager.StateShell);
                    }
                    else
                    {
                        player1.GetFaction(_sessionManager.Session).FactionInputController.Surrender();
                    }

                }
                else
                {
                    Singleton<MusicManager>.Use.Stop(true);
                    Manager.GameManager.GameStateMgr.SwitchState(Manager.GameManager.StateShell);
                }

            });
        }

        /// <summary>
        /// Lists lobby players, skipping bots and IDs in the silent list. Each button opens that
        /// player's profile on their platform, and the pause fade stays visible beneath the list.
        /// </summary>
        private void ViewPlayers(Button btn)
        {
            _shouldUnfadeOnHide = false;
            ScreenButtonList<ArmadaMenuManager> playerList = new ScreenButtonList<ArmadaMenuManager>(Manager, PaneStyle.Small, new Point2(300, -Screen.Height), new Point2(810, 400), true,
                ArmadaData.Localization.Get(ArmadaData.LocString.PM_HeadingViewPlayers));

            foreach (var player in Singleton<LobbyManager>.Use.CustomLobbyModel.LobbyInfo.Players)
            {
                if (player.NetworkType != NetworkTypes.Bot && !OptionsData.Active.Network.SilentPlayerIDs.Contains(player.Id.NetId.Handle))
                    playerList.AddButton(player.Id.Name, player.Id, AudioManager.ButtonStyle.Main, (b, id) =>
                    {
                        PlatformManager.Use.ViewProfile(player.Id, player.Platform);
                    });
            }

            playerList.CenterContentsOnScreen();

            Manager.Push(playerList);
        }

        /// <summary>
        /// Restores the player in charge that was saved in the constructor.
        /// </summary>
        public override void Close()
        {
            base.Close();
            Screen.Game.PlayerInCharge = _oldPlayerInCharge;
        }

        /// <summary>
        /// Pressing the Pause action, releasing B, or releasing Escape all close the menu, subject
        /// to the top-popup check in Dismiss.
        /// </summary>
        public override void HandleInput(float _fElapsedTime)
        {
            if (Singleton<GameInputManager>.Use.WasActionJustPressed(ArmadaData.Bindings.GameActions.Pause, (int)Screen.Game.PlayerInCharge.GetValueOrDefault())
                || Screen.Game.InputMgr.WasButtonJustReleased(Buttons.B, Screen.Game.PlayerInCharge.GetValueOrDefault())
                || Screen.Game.InputMgr.WasKeyJustReleased(Keys.Escape))
            {
                Dismiss();
            }

            base.HandleInput(_fElapsedTime);
        }

        /// <summary>
        /// Requires a faction that is alive, active and not already surrendering, in a PVP mission;
        /// a null faction means the player cannot surrender.
        /// </summary>
        private bool CanSurrender()
        {
            // We're a human
            return (_faction != null && _faction.Alive && _faction.Active && !_faction.FactionInputController.IsSurrendering() 
                // In a game that's not a campaign
                && _sessionManager.Session.Description.MissionType == SessionDescription.MissionTypes.PVP);
        }
    }
}
