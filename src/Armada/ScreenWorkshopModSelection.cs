/*
 * Lets the player pick a mod from either the local content/mods folder or their installed Steam
 * Workshop subscriptions, then hands the choice to a callback and closes. The constructor builds
 * the wooden panel, list and button hints, then runs Refresh at once. Refresh gathers ModInfo
 * entries and passes them to OnRefreshed, which fills the list and takes its selected item. List
 * selection events keep _currentFile current, and either pressing A or activating the selected
 * item calls SelectMod. Hide sets CancelInputs so list events during the exit slide are ignored.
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
using ArmadaDebug;

namespace Armada
{
    public class ScreenWorkshopModSelection : FullscreenPopup<GUIShell>
    {
        /// <summary>
        /// Receives the chosen mod; if it is null, SelectMod just closes the screen.
        /// </summary>
        private Action<ModInfo> _onComplete;
        private List<ModInfo> _mods = new List<ModInfo>();
        /// <summary>
        /// The mod passed to the callback; it is null after a refresh that finds nothing.
        /// </summary>
        protected ModInfo _currentFile;
        protected PanelList<ModInfo> _fileList;
        protected ButtonHint _select;
        protected ButtonHint _refresh;
        protected AnimatedGroup _group;
        private DataTexture _backgroundTex;
        private DataTexture _overlayTex;
        /// <summary>
        /// The same x is used on show and hide, so the panel only moves vertically.
        /// </summary>
        private int _groupLeft;
        private Label _refreshing;

        /// <summary>
        /// True reads the local mods folder and false queries the Workshop; it is set once in the
        /// constructor.
        /// </summary>
        private bool _showOfflineMods = true;

        public ScreenWorkshopModSelection(GUIShell manager, Action<ModInfo> onComplete, bool showOfflineMods) : base(manager, PaneStyle.Normal)
        {
            this.HideBackground = true;
            this.Texture = null;
            this._showOfflineMods = showOfflineMods;
            this._backgroundTex = new DataTexture("ui/menus/keybinding_woodbg");
            this._overlayTex = new DataTexture("ui/menus/keybinding_woodbg_overlay");
            Color serifWhiteTextColor = GUIManager.ScreenTitleColor;
            ArmadaImage bg = new ArmadaImage(Screen, _backgroundTex.FilePath, false);
            ArmadaImage overlay = new ArmadaImage(Screen, _overlayTex.FilePath, false);

            this._groupLeft = 200;
            this._group = new AnimatedGroup(Screen);
            // Starts above the screen by its own height plus 50; Show drops it to the vertical
            // centre.
            this._group.AnchoredRect = AnchoredRect.CreateTopLeftAnchored(_groupLeft, -bg.ContentHeight - 50, bg.ContentWidth, bg.ContentHeight);
            this.AddChild(_group);

            this._group.AddChild(bg);

            ButtonHint back = new ButtonHint(Screen, Buttons.B, Localization.Get(LocString.MM_Back), serifWhiteTextColor, AudioManager.ButtonStyle.Back, this.Back);
            this.AddButtonHint(back, Anchor.Start, null, Orientation.Horizontal, 20);

            this._select = new ButtonHint(Screen, Buttons.A, Localization.Get(LocString.MM_ReplaySelection_Play), serifWhiteTextColor, AudioManager.ButtonStyle.Normal, this.SelectMod);
            this.AddButtonHint(_select, Anchor.Start, null, Orientation.Horizontal, 20);

            ButtonHint browse = new ButtonHint(Screen, Buttons.X, Localization.Get(ArmadaData.LocString.Browse_Workshop), serifWhiteTextColor, AudioManager.ButtonStyle.Normal, this.OnWorkshop);
            this.AddButtonHint(browse, Anchor.Start, null, Orientation.Horizontal, 20);

            this._refresh = new ButtonHint(Screen, Buttons.Y, Localization.Get(LocString.MM_FindMatch_Refresh), serifWhiteTextColor, AudioManager.ButtonStyle.Normal, delegate(Button b, int i) { Refresh(); } );
            this.AddButtonHint(_refresh, Anchor.Start, null, Orientation.Horizontal, 20);

            this._fileList = new PanelList<ModInfo>(Screen, FontManager.GameFont.SnowstormBold34);
            this._fileList.AnchoredRect = AnchoredRect.CreateFixed(41, 93, 760, 415);
            this._fileList.Scrollbar.ScrollXOffset = 12;
            this._group.AddChild(_fileList);

            // The overlay is added after the list so it draws on top; Draw then calls
            // DrawPanelListPostOverlayLayer to paint the list's last layer over the overlay.
            this._group.AddChild(overlay);

            this._fileList.EventItemSelected.Listen(delegate(object s, PanelListItemSelectedArgs<ModInfo> cf)
            {
                // Ignored once Hide has set CancelInputs.
                if (CancelInputs)
                {
                    return;
                }
                this._currentFile = cf.Item;
            });

            this._fileList.EventSelectedItemInteracted.Listen(delegate(object sender, ModInfo mod)
            {
                if (CancelInputs)
                {
                    return;
                }
                this._currentFile = mod;
                // Activating the selected entry confirms it right away, using PlayerInCharge as
                // the gamepad index.
                SelectMod(null, (int)PlayerInCharge);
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
            List<ModInfo> mods = new List<ModInfo>();

            // The A hint stays hidden and the refreshing label stays shown until OnRefreshed sees
            // the result; the whole lookup runs synchronously within this call.
            this._select.Visible = false;
            this._refreshing.Visible = true;
            this._fileList.ClearItems();
            
            if (_showOfflineMods)
            {
                mods.AddRange(SessionIO.GetOfflineMods("content/mods", 1ul));
            }
            else
            {
                mods.AddRange(GetWorkshopMods());
            }

            // With no mods, a centred "none" label is added to the group at the refreshing label's
            // position, and A stays hidden.
            if(mods.Count == 0)
            {
                Label none = new Label(Screen, Localization.Get(ArmadaData.LocString.WorldGen_None), Anchor.Center);
                none.Font = Screen.Style.Fonts[(int)FontManager.GameFont.SnowstormRegular22];
                none.Color = none.BaseColor = GUIManager.MenuTextColor;
                none.AnchoredRect = AnchoredRect.CreateTopAnchored(20, 60, 20, 100);
                this._group.AddChild(none);
                this._select.Visible = false;
            }
            else
            {
                this._fileList.ClearItems();
            }
            OnRefreshed(mods);
        }
        
        /// <summary>
        /// Returns a list that starts with the base-game entry; if the platform API is not
        /// available, that entry is the only one.
        /// </summary>
        public List<ModInfo> GetWorkshopMods()
        {
            List<ModInfo> mods = new List<ModInfo>();
            ModInfo baseGame = new ModInfo(true);
            if(!mods.Contains(baseGame))
            {
                mods.Add(baseGame);
            }
            if (!PlatformManager.Use.APIOkay)
            {
                return mods;
            }
            uint count = SteamUGC.GetNumSubscribedItems();
            // The array is sized from the reported count, and the loop uses how many ids
            // GetSubscribedItems actually wrote.
            PublishedFileId_t[] fileids = new PublishedFileId_t[count];

            uint got = SteamUGC.GetSubscribedItems(fileids, count);
            for (uint i = 0; i < got; i++)
            {
                uint s = SteamUGC.GetItemState(fileids[i]);
                // Subscribed items not yet installed on disk are skipped.
                if ((s & (uint)EItemState.k_EItemStateInstalled) == 0) continue;

                char[] buffer = new char[256];
                string folder = new string(buffer);
                UInt64 sizeOnDisk;
                uint timeStamp;

                // On success, folder is overwritten with the install path, capped at 256
                // characters; items without install info are skipped.
                if (SteamUGC.GetItemInstallInfo(fileids[i], out sizeOnDisk, out folder, 256, out timeStamp))
                {
                    // Only files directly in the folder are checked. The first file named exactly
                    // mod.xml loads the folder's mod info; items without one add nothing.
                    string[] filePaths = Directory.GetFiles(folder);
                    foreach (string file in filePaths)
                    {
                        if (Path.GetFileName(file).Equals("mod.xml"))
                        {
                            ModInfo mod = SessionIO.LoadModInfo(folder);
                            mods.Add(mod);
                            DebugTools.WriteLine("- Workshop Mod \"" + mod.ModName + "\" at: " + folder);
                            break;
                        }
                    }

                }
            }
            return mods;
        }

        /// <summary>
        /// Stores the list and clears the refreshing text. When the list is empty, the label stays
        /// visible, A stays hidden and there is no current file. Otherwise each mod is listed by
        /// name and logged, and _currentFile takes whatever entry the list reports as selected
        /// after filling.
        /// </summary>
        protected void OnRefreshed(List<ModInfo> mods)
        {
            this._mods = mods;
            this._refreshing.Text = "";

            // With the Workshop source and no API, the list holds only the base-game entry, so
            // this branch is skipped and A is shown.
            if (this._mods.Count == 0)
            {
                this._refreshing.Visible = true;
                this._select.Visible = false;
                _currentFile = null;
            }
            else
            {
                this._refreshing.Visible = false;
                this._select.Visible = true;

                DebugTools.WriteLine("Found " + this._mods.Count + " mods:");
                foreach (ModInfo mod in this._mods)
                {
                    DebugTools.WriteLine("- " + mod.ModName + " (PID: " + mod.PublishedId + ") @ " + mod.ModPath);
                    this._fileList.Add(mod, mod.ModName, false);
                }
                this._currentFile = _fileList.SelectedItem.Item;
            }
        }

        protected void SelectMod(Button origin, int gamepead)
        {
            // A null callback is skipped; the screen closes either way.
            if (this._onComplete != null)
            {
                this._onComplete(this._currentFile);
            }
            Close();
        }

        public override Tween Show()
        {
            // Centres the panel vertically; for example, a 1080-high screen and a 600-high texture
            // give y 240.
            this._group.AnimateTo(_groupLeft, (Screen.Height - _backgroundTex.Height)/2, 0.25f, 0).Ease(UIUtils.EaseBounce);
            this.ShowTitle(DEFAULT_TITLE_FADE_DURATION);
            Manager.ShowCommanderPortrait(null, false);
            return base.Show();
        }

        public override Tween Hide()
        {
            // Set before the slide so list events during the exit are ignored; the panel then
            // returns above the top edge over 0.25 seconds.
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
            // Opens the Steam overlay on the app's Workshop page.
            SteamFriends.ActivateGameOverlayToWebPage("http://steamcommunity.com/app/286000/workshop/");
        }
    }
}
