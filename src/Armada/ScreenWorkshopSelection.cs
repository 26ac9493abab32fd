/*
 * Lists worlds from the player's installed Steam Workshop subscriptions and passes the chosen
 * SessionDescription to a callback before closing. The constructor lays out the wooden panel, list
 * and hints, then calls Refresh. Refresh scans each installed item's folder for a world file,
 * loads it, tags its description as Workshop-sourced and hands the results to OnRefreshed to fill
 * the list. List events update _currentFile, and either pressing A or activating the selected
 * entry calls SelectWorld. Hide sets CancelInputs first so late list events cannot change the
 * choice.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ArmadaData;
using Glide;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using NuclearWinter;
using Steamworks;
using NuclearWinter.UI;

namespace Armada
{

    public class ScreenWorkshopSelection : FullscreenPopup<GUIShell>
    {
        /// <summary>
        /// Called with the chosen world; skipped when null.
        /// </summary>
        private Action<SessionDescription> _onComplete;
        private List<SessionDescription> _worlds = new List<SessionDescription>();
        /// <summary>
        /// The world handed to the callback; it is null when the list came back empty.
        /// </summary>
        protected SessionDescription _currentFile;
        protected PanelList<SessionDescription> _fileList;
        protected ButtonHint _select;
        protected ButtonHint _refresh;
        protected AnimatedGroup _group;
        private DataTexture _backgroundTex;
        private DataTexture _overlayTex;
        /// <summary>
        /// Shared by Show and Hide so the panel moves only up and down.
        /// </summary>
        private int _groupLeft;
        private Label _refreshing;

        public ScreenWorkshopSelection(GUIShell manager, Action<SessionDescription> onComplete) : base(manager, PaneStyle.Normal)
        {
            this.HideBackground = true;
            this.Texture = null;
            this._backgroundTex = new DataTexture("ui/menus/keybinding_woodbg");
            this._overlayTex = new DataTexture("ui/menus/keybinding_woodbg_overlay");
            Color serifWhiteTextColor = GUIManager.ScreenTitleColor;
            ArmadaImage bg = new ArmadaImage(Screen, _backgroundTex.FilePath, false);
            ArmadaImage overlay = new ArmadaImage(Screen, _overlayTex.FilePath, false);

            this._groupLeft = 200;
            this._group = new AnimatedGroup(Screen);
            // Parked above the screen by its height plus 50 until Show brings it down.
            this._group.AnchoredRect = AnchoredRect.CreateTopLeftAnchored(_groupLeft, -bg.ContentHeight - 50, bg.ContentWidth, bg.ContentHeight);
            this.AddChild(_group);

            this._group.AddChild(bg);

            ButtonHint back = new ButtonHint(Screen, Buttons.B, Localization.Get(LocString.MM_Back), serifWhiteTextColor, AudioManager.ButtonStyle.Back, this.Back);
            this.AddButtonHint(back, Anchor.Start, null, Orientation.Horizontal, 20);

            this._select = new ButtonHint(Screen, Buttons.A, Localization.Get(LocString.MM_ReplaySelection_Play), serifWhiteTextColor, AudioManager.ButtonStyle.Normal, this.SelectWorld);
            this.AddButtonHint(_select, Anchor.Start, null, Orientation.Horizontal, 20);

            ButtonHint browse = new ButtonHint(Screen, Buttons.X, Localization.Get(ArmadaData.LocString.Browse_Workshop), serifWhiteTextColor, AudioManager.ButtonStyle.Normal, this.OnWorkshop);
            this.AddButtonHint(browse, Anchor.Start, null, Orientation.Horizontal, 20);

            this._refresh = new ButtonHint(Screen, Buttons.Y, Localization.Get(LocString.MM_FindMatch_Refresh), serifWhiteTextColor, AudioManager.ButtonStyle.Normal, delegate(Button b, int i) { Refresh(); } );
            this.AddButtonHint(_refresh, Anchor.Start, null, Orientation.Horizontal, 20);

            this._fileList = new PanelList<SessionDescription>(Screen, FontManager.GameFont.SnowstormBold34);
            this._fileList.AnchoredRect = AnchoredRect.CreateFixed(41, 93, 760, 415);
            this._fileList.Scrollbar.ScrollXOffset = 12;
            this._group.AddChild(_fileList);

            // Adding the overlay after the list draws it above the list; Draw paints the list's
            // post-overlay layer last.
            this._group.AddChild(overlay);

            this._fileList.EventItemSelected.Listen(delegate(object s, PanelListItemSelectedArgs<SessionDescription> cf)
            {
                if (CancelInputs)
                {
                    return;
                }
                this._currentFile = cf.Item;
            });

            this._fileList.EventSelectedItemInteracted.Listen(delegate(object sender, SessionDescription world)
            {
                if (CancelInputs)
                {
                    return;
                }
                this._currentFile = world;
                // Confirming the highlighted entry selects it at once, with PlayerInCharge as the
                // gamepad index.
                SelectWorld(null, (int)PlayerInCharge);
            });

            this.EnableScrolling = true;
            this.SetTitleText(Localization.Get(ArmadaData.LocString.Workshop));
            this._onComplete = onComplete;

            this._refreshing = new Label(Screen, Localization.Get(ArmadaData.LocString.FindMatch_Refreshing), Anchor.Center);
            this._refreshing.Font = Screen.Style.Fonts[(int)FontManager.GameFont.SnowstormRegular22];
            this._refreshing.Color = this._refreshing.BaseColor = GUIManager.MenuTextColor;
            this._refreshing.AnchoredRect = AnchoredRect.CreateTopAnchored(20, 60, 20, 100);
            this._group.AddChild(_refreshing);

            Refresh();
        }

        private void Refresh()
        {
            List<SessionDescription> worlds = new List<SessionDescription>();

            // Clears the list and shows the refreshing label before the synchronous scan.
            this._select.Visible = false;
            this._refreshing.Visible = true;
            this._fileList.ClearItems();

            uint count = SteamUGC.GetNumSubscribedItems();
            PublishedFileId_t[] fileids = new PublishedFileId_t[count];

            // The loop bound is the number of ids actually returned, which can be below the
            // requested count.
            uint got = SteamUGC.GetSubscribedItems(fileids, count);
            for (uint i = 0; i < got; i++)
            {
                uint s = SteamUGC.GetItemState(fileids[i]);
                // Items not marked installed have no folder to read and are skipped.
                if((s & (uint)EItemState.k_EItemStateInstalled) == 0) continue;

                char[] buffer = new char[256];
                string folder = new string(buffer);
                UInt64 sizeOnDisk;
                uint timeStamp;

                // Gives the item's install folder, up to 256 characters; a false result skips the
                // item.
                if (SteamUGC.GetItemInstallInfo(fileids[i], out sizeOnDisk, out folder, 256, out timeStamp))
                {
                    string[] filePaths = Directory.GetFiles(folder);
                    foreach (string file in filePaths)
                    {
                        // Only the first top-level .xml file other than mod.xml is considered;
                        // because the test is case-sensitive, a .XML file is skipped.
                        if (Path.GetExtension(file) == ".xml" && !Path.GetFileName(file).Equals("mod.xml"))
                        {
                            Session sess = SessionIO.Load(file, GameRules.Usage.Game, false);
                            // An item whose world does not parse is left out of the list.
                            if (sess == null)
                                break;
                            // Marks the description as Workshop-sourced and stores the published
                            // file id as its Id.
                            sess.Description.Source = SessionDescription.SessionSource.Worskhop;
                            sess.Description.Id = fileids[i].m_PublishedFileId;
                            worlds.Add(sess.Description);
                            break;
                        }
                    }
                    
                }
            }
            OnRefreshed(worlds);
        }

        protected void OnRefreshed(List<SessionDescription> worlds)
        {
            this._worlds = worlds;

            if (this._worlds.Count == 0)
            {
                // The refreshing label doubles as the empty-list message.
                this._refreshing.Text = Localization.Get(ArmadaData.LocString.WorldGen_None);
                this._refreshing.Visible = true;
                this._select.Visible = false;
                _currentFile = null;
            }
            else
            {
                this._refreshing.Visible = false;
                this._select.Visible = true;

                foreach (SessionDescription fileDesc in this._worlds)
                {
                    // Entries show the file name without its extension, so Islands.xml appears as
                    // Islands.
                    this._fileList.Add(fileDesc, Path.GetFileNameWithoutExtension(fileDesc.Filename), false);
                }
                // Takes whatever entry the list reports as selected after filling.
                this._currentFile = _fileList.SelectedItem.Item;
            }
        }

        protected void SelectWorld(Button origin, int gamepead)
        {
            if (this._onComplete != null)
            {
                this._onComplete(this._currentFile);
            }
            // Closes even when no callback was given.
            Close();
        }

        public override Tween Show()
        {
            // Vertical centre is (screen height minus texture height) / 2, so 1080 and 600 give
            // 240.
            this._group.AnimateTo(_groupLeft, (Screen.Height - _backgroundTex.Height)/2, 0.25f, 0).Ease(UIUtils.EaseBounce);
            this.ShowTitle(DEFAULT_TITLE_FADE_DURATION);
            Manager.ShowCommanderPortrait(null, false);
            return base.Show();
        }

        public override Tween Hide()
        {
            // Blocks list input before the panel slides back above the top edge over 0.25 seconds.
            this.CancelInputs = true;
            this._group.AnimateTo(_groupLeft, -_backgroundTex.Height, 0.25f, 0).Ease(UIUtils.EaseInHard);
            this.HideTitle(DEFAULT_TITLE_FADE_DURATION);
            return _popupTweener.Tween(this, null, 0.25f, 0f);
        }

        private void Back(Button origin, int index)
        {
            this.Close();
        }

        public override void Draw()
        {
            base.Draw();
            this._fileList.DrawPanelListPostOverlayLayer();
        }

        private void OnWorkshop(Button origin, int gamepad)
        {
            // Opens the Steam overlay on this app's Workshop page.
            SteamFriends.ActivateGameOverlayToWebPage("http://steamcommunity.com/app/286000/workshop/");
        }
    }
}
