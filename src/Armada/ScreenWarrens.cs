/*
 * A full-screen popup that shows warren structures in a deck display, with unit stats, a
 * hue-shifted portrait and a title for the hovered entry. The constructor places the widgets away
 * from their resting spots, Show slides them into view with bounce easing, and Hide slides them
 * back out. Hovering an entry in _deckSelection calls Hover, which updates the stats, portrait and
 * title together; the constructor hovers the squirrel warren so all three are filled before the
 * screen is shown.
 */
using Armada.GUI;
using ArmadaData;
using ArmadaData.Entities;
using Glide;
using Microsoft.Xna.Framework.Input;
using NuclearWinter.UI;
using System;
using System.Linq;

namespace Armada
{
    public class ScreenWarrens : FullscreenPopup<ArmadaMenuManager>
    {
        private UnitStatsWidget _unitStats;
        private LobbyDeckDisplayWidget _deckSelection;
        AnimatedGroup _group;
        UnitPortraitWidget _portrait;
        AnimatedGroup _titleGroup;
        Label _title;

        /// <summary>
        /// Faction index for the portrait hue shift; -1 means the player's active faction.
        /// </summary>
        int _faction = -1;

        public ScreenWarrens(ArmadaMenuManager parent, int faction = -1) : base(parent, PaneStyle.ArenaHelp)
        {
            _faction = faction;

            SetTitle(Localization.Get(LocString.MM_Warrens_Title));

            _portrait = new UnitPortraitWidget(Screen, null, 1f);
            // The portrait is an 800-high box whose centre sits 50 pixels above the screen's
            // middle; Show moves its right offset from -500 to 380.
            _portrait.AnchoredRect = AnchoredRect.CreateTopRightAnchored(
                -500,
                Screen.Height / 2 - 450,
                600,
                800
            );
            AddChild(_portrait);

            _deckSelection = new LobbyDeckDisplayWidget(Screen, null, true, 0.6f, Hover, Select, 1);
            _group = new AnimatedGroup(Screen);
            _group.AnchoredRect = AnchoredRect.CreateTopLeftAnchored(-_group.ContentWidth, 220, _deckSelection.ContentWidth, _deckSelection.ContentHeight);
            AddChild(_group);
            _group.AddChild(_deckSelection);

            UIFont _uiFont = Screen.Style.Fonts[0x1c];
            AddButtonHint(new ButtonHint(Screen, Buttons.B, Localization.Get(LocString.MM_Back), GUIManager.ButtonHintTextColor, AudioManager.ButtonStyle.Back, delegate (Button b, int i)
            {
                base.Dismiss();
            }), Anchor.Start, null, Orientation.Horizontal, 20);

            _unitStats = new UnitStatsWidget(Screen);
            // The stats start 170 pixels below the screen height and the title group at the screen
            // height, and Show raises both.
            _unitStats.AnchoredRect = AnchoredRect.CreateTopLeftAnchored(300, Screen.Height + 170, _unitStats.ContentWidth, 400);
            AddChild(_unitStats);

            ArmadaImage bg = new ArmadaImage(Screen, "ui/menus/buttonbg1_big", false);
            bg.AnchoredRect = AnchoredRect.CreateFull(0);

            _titleGroup = new AnimatedGroup(Screen);
            _titleGroup.AnchoredRect = AnchoredRect.CreateTopLeftAnchored(300, Screen.Height, bg.ContentWidth, bg.ContentHeight);
            _titleGroup.AddButtonHint(bg, Anchor.Start, null, Orientation.Horizontal, 20);

            _title = new Label(Screen, "", Anchor.Center);
            _title.Font = Screen.Style.Fonts[(int)FontManager.GameFont.SnowstormRegular32];
            _title.AnchoredRect = AnchoredRect.CreateFull(20, 40, -20, 0);
            _titleGroup.AddChild(_title);
            AddChild(_titleGroup);

            ForceLayout();

            // Fills the stats, portrait and title with the squirrel warren, without sound, so the
            // screen is not blank when shown.
            Hover(StructureData.GetData("warren_squirrel"), false);
        }

        public override Widget GetFirstFocusableDescendant(Direction _direction, int gamepadIndex)
        {
            // Focus always enters the deck display, whatever the direction.
            return _deckSelection;
        }

        private void Hover(StructureData data, bool playAudio)
        {
            // Returns while _unitStats is unset, because _deckSelection is built earlier with this
            // method as its hover callback.
            if (_unitStats == null)
                return;

            // A negative _faction uses the player's active faction, clamped to 0, so index -1
            // never reaches Factions.
            FactionData fd = DataSet.Active.Factions[_faction >= 0 ? _faction : System.Math.Max(OptionsData.Active.Player.ActiveFaction, 0)];
            _unitStats.SetUnit(data);
            _portrait.SetUnit(data);
            _portrait.SetMaskAndHue(data.PortraitHueMask, fd.HueShift);
            _title.Text = data.LongName;

            if (playAudio)
                Singleton<AudioManager>.Use.PlayCue("event:/ui/menu_army_roll_mouse");
        }

        private void Select(StructureData data)
        {

        }

        public override Tween Show()
        {
            ShowTitle(0.45f);
            _group.AnimateTo(300, _group.AnchoredRect.Top.Value, 0.45f).Ease(UIUtils.EaseBounce);
            // With a 1080 screen and 400-high stats, the stats end with their top at 550 and the
            // title group's bottom at 530, leaving a 20-pixel gap above the stats.
            _titleGroup.AnimateTo(_unitStats.AnchoredRect.Left.Value, Screen.Height - _unitStats.ContentHeight - _titleGroup.AnchoredRect.Height - 150, 0.45f).Ease(UIUtils.EaseBounce);
            _unitStats.AnimateTo(_unitStats.AnchoredRect.Left.Value, Screen.Height - _unitStats.ContentHeight - 130, 0.45f).Ease(UIUtils.EaseBounce);
            _portrait.AnimateTo(380, _portrait.AnchoredRect.Top.Value, 0.45f).Ease(UIUtils.EaseBounce);
            _deckSelection.Focus(-1);
            // Highlights the same squirrel entry that the constructor hovered.
            _deckSelection.Highlight(StructureData.GetData("warren_squirrel"), false);
            return base.Show();
        }

        public override Tween Hide()
        {
            HideTitle(DEFAULT_TITLE_FADE_DURATION);
            _group.AnimateTo(_group.ContentWidth * 3 / 2, _group.AnchoredRect.Top.Value, DEFAULT_TITLE_FADE_DURATION).Ease(Ease.QuadIn);
            _titleGroup.AnimateTo(_unitStats.AnchoredRect.Left.Value, Screen.Height, 0.45f).Ease(UIUtils.EaseBounce);
            _unitStats.AnimateTo(_unitStats.AnchoredRect.Left.Value, Screen.Height + _titleGroup.ContentHeight + 20, DEFAULT_TITLE_FADE_DURATION).Ease(Ease.QuadIn);
            _portrait.AnimateTo(-600, _portrait.AnchoredRect.Top.Value, 0.45f).Ease(Ease.QuadIn);
            // A tween with no properties on this popup acts as a 0.25 s timer for the caller.
            return _popupTweener.Tween(this, null, 0.25f);
        }
    }
}
