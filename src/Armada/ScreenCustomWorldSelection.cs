/*
 * Shows the custom worlds that SessionIO finds as a scrolling list inside a wooden panel, and
 * passes the chosen SessionDescription to the caller's callback. The constructor builds the panel,
 * the Back and Play hints and the list, then fills the list through RefreshList. Selection events
 * keep _currentFile in step with the highlighted row. Play, or interacting with a row, hands
 * _currentFile to the callback and closes the popup. Show drops the panel in from above the
 * screen; Hide sets CancelInputs so the list handlers ignore input while the panel slides back
 * out.
 */
using ArmadaData;
using Microsoft.Xna.Framework.Input;
using NuclearWinter.UI;
using System;
using System.IO;
using System.Collections.Generic;

namespace Armada
{
    public class ScreenCustomWorldSelection : FullscreenPopup<GUIShell>
    {
        /// <summary>
        /// Set at the end of the constructor, after RefreshList, and only read when a world is
        /// chosen.
        /// </summary>
        private Action<SessionDescription> _onComplete;

        List<SessionDescription> _worlds = new List<SessionDescription>();

        /// <summary>
        /// World that Play hands back; RefreshList and both list handlers set it.
        /// </summary>
        protected SessionDescription _currentFile;
        protected PanelList<SessionDescription> _fileList;

        protected ButtonHint _select;
        protected AnimatedGroup _group;

        DataTexture _backgroundTex;
        DataTexture _overlayTex;

        /// <summary>
        /// Fixed horizontal position, reused by Show and Hide so the panel only moves vertically.
        /// </summary>
        int _groupLeft;
        public ScreenCustomWorldSelection(GUIShell manager, Action<SessionDescription> onComplete)
            : base(manager, PaneStyle.Normal)
        {
            HideBackground = true;
            Texture = null;
            _backgroundTex = new DataTexture("ui/menus/keybinding_woodbg");
            _overlayTex = new DataTexture("ui/menus/keybinding_woodbg_overlay");

            var highlightColor = GUIManager.ScreenTitleColor;

            SetTitle(Localization.Get(LocString.MM_ReplaySelection_Title));

            var bgImage = new ArmadaImage(Screen, _backgroundTex.FilePath);
            var woodOverlay = new ArmadaImage(Screen, _overlayTex.FilePath);

            _groupLeft = 200;

            //group
            _group = new AnimatedGroup(Screen);
            // Starts 50 pixels above the top edge of the screen, fully hidden, until Show animates
            // it into view.
            _group.AnchoredRect = AnchoredRect.CreateTopLeftAnchored(_groupLeft, -bgImage.ContentHeight - 50, bgImage.ContentWidth, bgImage.ContentHeight);
            AddChild(_group);

            _group.AddChild(bgImage);

            //back button
            var back = new ButtonHint(Screen, Buttons.B, Localization.Get(LocString.MM_Back), highlightColor, AudioManager.ButtonStyle.Back, Back);
            AddButtonHint(back, Anchor.Start);

            _select = new ButtonHint(Screen, Buttons.A, Localization.Get(LocString.MM_ReplaySelection_Play), highlightColor, 
                AudioManager.ButtonStyle.Normal, SelectWorld);
            AddButtonHint(_select, Anchor.Start);

            _fileList = new PanelList<SessionDescription>(Screen, FontManager.GameFont.SnowstormBold34, true);
            _fileList.AnchoredRect = AnchoredRect.CreateFixed(41, 93, 760, 415);
            _fileList.Scrollbar.ScrollXOffset = 12;
            _group.AddChild(_fileList);

            // Added after the list so the overlay is drawn on top of it; Draw then paints the
            // list's post-overlay layer above the overlay.
            _group.AddChild(woodOverlay);

            _fileList.EventItemSelected.Listen((s, cf) =>
            {
                if (CancelInputs) return;
                _currentFile = cf.Item;
            });

            // Interacting with a row plays it directly, passing the player in charge as the
            // gamepad index.
            _fileList.EventSelectedItemInteracted.Listen((sender, world) =>
            {
                if (CancelInputs) return;
                _currentFile = world;
                SelectWorld(null, (int)PlayerInCharge);
            });

            RefreshList();

            EnableScrolling = true;

            SetTitleText(Localization.Get(ArmadaData.LocString.WorldSelection_Title));
            _onComplete = onComplete;
        }

        protected void RefreshList()
        {
            _worlds = SessionIO.GetCustomWorlds(SessionIO.WORLD_ID_CUSTOM_WORLDS);

            // With no worlds, a message replaces the list and Play is hidden; the return skips
            // ClearItems and leaves _currentFile unchanged.
            if (_worlds.Count == 0)
            {
                var nofiles = new Label(Screen, Localization.Get(ArmadaData.LocString.WorldGen_None), Anchor.Center);
                nofiles.Font = Screen.Style.Fonts[(int)FontManager.GameFont.SnowstormRegular22];
                nofiles.Color = nofiles.BaseColor = GUIManager.MenuTextColor;

                nofiles.AnchoredRect = AnchoredRect.CreateTopAnchored(20, 60, 20, 100);
                _group.AddChild(nofiles);

                _select.Visible = false;

                return;
            }

            _fileList.ClearItems();

            foreach(var world in _worlds)
            {
                // Rows show the file name without its extension, so "saves/Isle.world" is listed
                // as "Isle".
                _fileList.Add(world, Path.GetFileNameWithoutExtension(world.Filename), false);
            }
            // The list is filled while input is still cut off, so its first selection event is
            // ignored; the highlighted row is taken here so Play works without a move first.
            _currentFile = _fileList.SelectedItem.Item;
        }

        /// <summary>
        /// The callback runs before Close, so the caller gets the world while the popup is still
        /// open.
        /// </summary>
        protected void SelectWorld(Button origin, Int32 gamepead)
        {
            // Hands back the highlighted world.
            _onComplete?.Invoke(_currentFile);

            Close();
        }

        public override Glide.Tween Show()
        {
            // Centres the panel vertically: with a screen 1080 high and a texture 600 high, it
            // lands at y = 240.
            _group.AnimateTo(_groupLeft, (Screen.Height - _backgroundTex.Height) / 2, 0.25f).Ease(UIUtils.EaseBounce);
            ShowTitle(DEFAULT_TITLE_FADE_DURATION);
            Manager.ShowCommanderPortrait(null, false);
            // The highlighted row takes the focus, so the first Up or Down moves it.
            _fileList.Focus(-1);
            return base.Show();
        }

        public override Glide.Tween Hide()
        {
            CancelInputs = true;
            _group.AnimateTo(_groupLeft, -_backgroundTex.Height, 0.25f).Ease(UIUtils.EaseInHard);
            HideTitle(DEFAULT_TITLE_FADE_DURATION);
            // This tween matches the 0.25 second slide, so the popup finishes hiding when the
            // panel has left the screen.
            return _popupTweener.Tween(this, null, 0.25f);
        }

        void Back(Button origin, Int32 index)
        {
            Close();
        }

        public override void Draw()
        {
            base.Draw();
            // Drawn after base.Draw so this layer of the list sits above the wood overlay.
            _fileList.DrawPanelListPostOverlayLayer();
        }
    }
}
