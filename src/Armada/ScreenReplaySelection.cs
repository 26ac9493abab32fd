/*
 * Lists the saved replays in a wooden panel that slides in from above the screen, and lets the
 * player play, rename or delete the highlighted one. RefreshList rebuilds the rows from SessionIO,
 * and _currentFile is the selection that the list events and every button callback share. Playing
 * hides the screen, loads the replay (loading its mod first when it differs from the active one),
 * asks for confirmation when the version hash differs, and then fades out into the replay game
 * state. Any exception while loading pushes an error popup and fires the loading event again.
 */
using Armada.GameStates;
using ArmadaData;
using ArmadaData.Entities;
using Microsoft.Xna.Framework;
using System;
using System.Linq;
using System.IO;
using NuclearWinter.UI;
using Microsoft.Xna.Framework.Input;
using Newtonsoft.Json;
using Glide;
using Armada.Utils;

namespace Armada
{
    public class ScreenReplaySelection : FullscreenPopup<GUIShell>
    {
        protected PanelList<string> _fileList;
        protected ButtonHint _delete;
        protected ButtonHint _rename;
        protected ButtonHint _select;
        
        /// <summary>
        /// Full path of the replay that Play, Rename and Delete act on. It is set by RefreshList
        /// and by row selection, and stays empty until a replay has been listed.
        /// </summary>
        protected string _currentFile = string.Empty;

        protected AnimatedGroup _group;

        private DataTexture _backgroundTex;
        private DataTexture _overlayTex;

        /// <summary>
        /// Only the vertical position animates; Show and Hide both keep this x.
        /// </summary>
        private int _groupLeft;

        public ScreenReplaySelection(GUIShell manager)
            :base(manager, PaneStyle.Normal)
        {
            HideBackground = true;
            Texture = null;

            _backgroundTex = new DataTexture("ui/menus/keybinding_woodbg");
            _overlayTex = new DataTexture("ui/menus/keybinding_woodbg_overlay");
            Color buttonTextColor = GUIManager.ScreenTitleColor;

            SetTitle(Localization.Get(LocString.MM_ReplaySelection_Title));

            ArmadaImage background = new ArmadaImage(Screen, _backgroundTex.FilePath, false);
            ArmadaImage overlay = new ArmadaImage(Screen, _overlayTex.FilePath, false);
            
            _groupLeft = 200;
            _group = new AnimatedGroup(Screen);
            // The group starts its own height plus 50 pixels above the top edge, so it is off
            // screen until Show slides it down.
            _group.AnchoredRect = AnchoredRect.CreateTopLeftAnchored(_groupLeft, -background.ContentHeight - 50, background.ContentWidth, background.ContentHeight);
            AddChild(_group);
            _group.AddChild(background);

            ButtonHint back = new ButtonHint(Screen,
                Buttons.B,
                Localization.Get(LocString.MM_Back),
                buttonTextColor,
                AudioManager.ButtonStyle.Back,
                Back);
            AddButtonHint(back, Anchor.Start, spacing: 20);

            _delete = new ButtonHint(Screen,
                Buttons.X,
                Localization.Get(LocString.MM_ReplaySelection_DeleteReplay),
                buttonTextColor,
                AudioManager.ButtonStyle.Normal,
                DeleteFile);

            AddButtonHint(_delete, Anchor.Start, spacing: 20);

            _rename = new ButtonHint(Screen,
                Buttons.Y,
                Localization.Get(LocString.MM_ReplaySelection_RenameReplay),
                buttonTextColor,
                AudioManager.ButtonStyle.Minor,
                RenameFile);

            AddButtonHint(_rename, Anchor.Start, spacing: 20);

            _select = new ButtonHint(Screen,
                Buttons.A,
                Localization.Get(LocString.MM_ReplaySelection_Play),
                buttonTextColor,
                AudioManager.ButtonStyle.Normal,
                SelectWorld);

            AddButtonHint(_select, Anchor.Start, spacing: 20);

            _fileList = new PanelList<string>(Screen, FontManager.GameFont.SnowstormBold34, true);

            _fileList.AnchoredRect = AnchoredRect.CreateFixed(41, 93, 760, 415);
            _fileList.Scrollbar.ScrollXOffset = 12;

            _group.AddChild(_fileList);

            // The overlay is added after the list, so it follows the rows in the group's child
            // order.
            _group.AddChild(overlay);

            _fileList.EventItemSelected.Listen
            (
                (s, cf) =>
                {
                    // Hide sets CancelInputs, so selection changes during the slide-out are
                    // ignored.
                    if (CancelInputs) return;
                    _currentFile = cf.Item;
                }
            );

            _fileList.EventSelectedItemInteracted.Listen
            (
                (sender, str) =>
                {
                    if (CancelInputs) return;
                    _currentFile = str;
                    // Activating the already selected row plays it directly, with PlayerInCharge
                    // as the gamepad index.
                    SelectWorld(null, (int)PlayerInCharge);
                }
            );
            
            RefreshList();

            EnableScrolling = true;
        }

        public override Tween Show()
        {
            // Centres the panel vertically with a bounce: a 1080-pixel screen and a 600-pixel
            // texture give y = 240.
            _group.AnimateTo(_groupLeft, (Screen.Height - _backgroundTex.Height) / 2, 0.25f).Ease(UIUtils.EaseBounce);
            ShowTitle(DEFAULT_TITLE_FADE_DURATION);
            Manager.ShowCommanderPortrait();
            // The highlighted row takes the focus, so the first Up or Down moves it.
            _fileList.Focus(-1);
            return base.Show();
        }

        public override Tween Hide()
        {
            // Set before the slide starts, so list events raised while the panel leaves do
            // nothing. The returned 0.25 s tween matches the slide time.
            CancelInputs = true;
            _group.AnimateTo(_groupLeft, -_backgroundTex.Height, 0.25f).Ease(UIUtils.EaseInHard);
            HideTitle(DEFAULT_TITLE_FADE_DURATION);
            return _popupTweener.Tween(this, null, 0.25f);
        }

        /// <summary>
        /// Rebuilds the rows from disk. With no replays it adds a "no replays" label; otherwise the
        /// file named LastReplay goes first and the rest follow in SessionIO order.
        /// </summary>
        protected virtual void RefreshList()
        {
            var replays = SessionIO.GetReplays().ToList();

            _fileList.ClearItems();
            // The action buttons are shown again only when at least one row is added.
            _select.Visible = _rename.Visible = _delete.Visible = false;

            if (replays.Count == 0)
            {
                Label message = new Label(Screen, Localization.Get(LocString.MM_ReplaySelection_NoReplays), Anchor.Center);
                message.Font = Screen.Style.Fonts[(int)FontManager.GameFont.SnowstormBold33];
                message.Color = message.BaseColor = GUIManager.MenuTextColor;
                message.AnchoredRect = AnchoredRect.CreateTopCentered(150, message.ContentWidth, 100);
                _group.AddChild(message);
            }
            else
            {
                var lastFile = string.Empty;
                foreach (var replay in replays)
                {
                    // Compares the name without extension, exactly and case-sensitively. If
                    // several files match, the last one wins.
                    if (string.Equals(Path.GetFileNameWithoutExtension(replay), "LastReplay"))
                    {
                        lastFile = replay;
                    }
                }

                if (!string.IsNullOrEmpty(lastFile))
                {
                    _fileList.Add(lastFile, Path.GetFileNameWithoutExtension(lastFile), false);
                }

                foreach (var replay in replays)
                {
                    string name = Path.GetFileNameWithoutExtension(replay);
                    // Every LastReplay entry is skipped here, so the pinned row is not listed
                    // twice.
                    if(!string.Equals(name, "LastReplay"))
                        _fileList.Add(replay, Path.GetFileNameWithoutExtension(replay), false);
                }

                // The default selection is the first row shown, which is "LastReplay" when it is
                // pinned.
                _currentFile = !string.IsNullOrEmpty(lastFile) ? lastFile : replays.First();
                _select.Visible = _rename.Visible = _delete.Visible = true;
            }
        }

        private void Back(Button origin, int index)
        {
            Close();
        }

        protected virtual void DeleteFile(Button origin, int gamepad)
        {
            // Copied to a local so the confirm callback deletes the file named in the prompt, even
            // if the selection changes meanwhile.
            string file = _currentFile;
            if (!string.IsNullOrEmpty(file))
            {
                Manager.Push(new ScreenMessage<ArmadaMenuManager>(Manager, Localization.Format(ArmadaData.LocString.RP_DeletePromptParam, Path.GetFileNameWithoutExtension(file)),
                    PaneStyle.Confirm, () =>
                    {
                        SessionIO.DeleteReplay(file);
                        // Refreshing also resets the selection to the first row.
                        RefreshList();
                    }, () => { },
                    Localization.Get(LocString.YES), Localization.Get(LocString.NO), -1, ""));
            }
        }

        protected virtual void RenameFile(Button origin, int gamepad)
        {
            // Opens a name prompt filled with the current name. A valid new name loads the
            // replay's events and saves them under that name; the old file is deleted only in the
            // save's completion callback.
            var textbox = Armada.ScreenTextEntry.CreateReplayNameTextbox(
                Manager,
                confirmStr =>
                {
                    var existingFileName = _currentFile;

                    string fileNameWOExt = Path.GetFileNameWithoutExtension(existingFileName) ?? string.Empty;

                    bool isInvalid = false;
                    // A name equal to the current one, compared exactly and then ignoring case, is
                    // rejected: renaming "Match1" to "match1" shows the invalid-name error.
                    if (fileNameWOExt.Equals(confirmStr))
                    {
                        isInvalid = true;
                    }
                    if (fileNameWOExt.ToLowerInvariant().Equals(confirmStr.ToLowerInvariant()))
                    {
                        isInvalid = true;
                    }

                    if (isInvalid)
                    {
                        Manager.Push(new ScreenMessage<ArmadaMenuManager>(Manager, Localization.Format(LocString.GR_InvalidReplayName, confirmStr), PaneStyle.Error));
                        return;
                    }

                    // Exceptions from loading or from starting the save are swallowed, and the
                    // list is refreshed either way.
                    try
                    {
                        //Save the new location / name.
                        var events = SessionIO.LoadReplay(existingFileName);

                        ReplayIO.SaveAsync_Internal(confirmStr, events, Manager, () =>
                        {
                            SessionIO.DeleteReplay(existingFileName);
                            RefreshList();
                        });
                    }
                    catch
                    {
                    }
                    finally
                    {
                        // Runs straight away, before the async save reports back; the completion
                        // callback refreshes again after the old file is deleted.
                        RefreshList();
                    }
                },
                invalidStr =>
                {
                    // Called by the text entry when the typed name fails its validation.
                    Manager.Push(new ScreenMessage<ArmadaMenuManager>(Manager, Localization.Format(LocString.GR_InvalidReplayName, invalidStr), PaneStyle.Error));
                },
                Path.GetFileNameWithoutExtension(_currentFile)
            );
            Manager.Push(textbox);
        }

        /// <summary>
        /// Hides this screen and the commander portrait before loading, so the "No" answer to the
        /// version warning can bring this screen back with Show.
        /// </summary>
        protected virtual void SelectWorld(Button origin, int gamepead)
        {
            this.Hide();
            Manager.HideCommanderPortrait();
            LoadReplaySync(_currentFile);
            Singleton<AudioManager>.Use.PlayCue("event:/ui/menu_nav_click_main");
        }

        private void LoadReplaySync(string file)
        {
            ScreenMessage<GUIShell> replayWarn = null;
            EventHistory replay = null;
            try
            {
                GameWrapper.FireLoadingEvent(this, Localization.Get(LocString.LOAD_Loading), false);
                // The Multiplayer data set is made active before the replay is read.
                Manager.GameManager.SetActiveDataSet(GameWrapper.DataSets.Multiplayer);
                replay = SessionIO.LoadReplay(file);
                var mod = replay.Description.Mod;
                // When the replay's mod differs from the active one, the mod is loaded by its
                // published id if non-zero, otherwise by its path. The file is then read a second
                // time with that mod loaded.
                if (!mod.Equals(DataSet.Active.GetModInfo()))
                {
                    var modID = mod.PublishedId != 0 ? mod.PublishedId.ToString() : mod.ModPath;
                    SessionIO.LoadMod(modID, null);
                    replay = SessionIO.LoadReplay(file);
                }

                // On a version mismatch, Yes starts the replay anyway. No shows this screen again
                // and fires the loading event with true.
                if (replay.VersionHash != GameWrapper.VersionHash)
                {
                    replayWarn = new ScreenMessage<GUIShell>(
                            Manager,
                            Localization.Get(LocString.MM_ReplaySelection_OldReplayWarning),
                            PaneStyle.Confirm,
                            delegate
                            {
                                StartReplay(replay);
                            },
                            delegate
                            {
                                Show();
                                GameWrapper.FireLoadingEvent(this, Localization.Get(LocString.LOAD_Loading), true);
                            },
                            Localization.Get(LocString.YES),
                            Localization.Get(LocString.NO),
                            -1,
                            "");
                    replayWarn.HideBackground = false;
                    Manager.Push(replayWarn);
                }
                else
                {
                    StartReplay(replay);
                }
            }
            catch
            {
                // Catches failures from the data-set switch, the reads, the mod load and pushing
                // the warning.
                ShowReplayLoadError();
            }
        }

        private void ShowReplayLoadError()
        {
            var popup = new ScreenMessage<GUIShell>(
                    Manager,
                    Localization.Get(LocString.MM_ReplaySelection_ReplayLoadError),
                    PaneStyle.Error);

            // The fade is reset before the error popup is pushed.
            Manager.ResetFade();
            Manager.Push(popup);
            GameWrapper.FireLoadingEvent(this, Localization.Get(LocString.LOAD_Loading), true);
        }

        private void StartReplay(EventHistory replay)
        {
            // The state switch waits for the 0.5 s fade-out to finish. The replay state is built
            // from the loaded events.
            this.Manager.FadeOut(0.5f, delegate
            {
                GameStateReplay replayState = new GameStateReplay(this.Manager.GameManager, replay, true);
                this.Manager.GameManager.GameStateMgr.SwitchState(replayState);
            });
        }

        public override void Draw()
        {
            base.Draw();
            // Drawn after everything in the base draw, so the list's post-overlay layer appears
            // above the wood overlay.
            _fileList.DrawPanelListPostOverlayLayer();
        }
    }
}
