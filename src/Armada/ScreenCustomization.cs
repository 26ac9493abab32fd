/*
 * Shows a fullscreen popup holding a flag-customization widget for the given World. The
 * constructor places the widget off-screen on the left and adds a Back hint. Show slides the
 * widget in beside the title and gives it focus, and Hide slides it out the other way. Closing
 * saves options after the base close.
 */
using Armada.Scripts;
using ArmadaData;
using ArmadaData.Entities;
using Glide;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using NuclearWinter.UI;

namespace Armada
{
    public class ScreenCustomization : FullscreenPopup<ArmadaMenuManager>
    {
        private FlagCustomizationWidget _flagCustomization;

        private int _faction = -1;
        public ScreenCustomization(ArmadaMenuManager parent, World world, int faction = -1) : base(parent, PaneStyle.ArenaHelp)
        {
            _faction = faction;
            SetTitle(ArmadaData.Localization.Get(ArmadaData.LocString.MM_CustomizationTitle));

            _flagCustomization = new FlagCustomizationWidget(Screen, world);
            // Starts one widget-width left of the origin at y = 220, so it begins fully off-screen
            // on the left; Show moves it to x = 300.
            _flagCustomization.AnchoredRect = AnchoredRect.CreateTopLeftAnchored(-_flagCustomization.ContentWidth, 220, _flagCustomization.ContentWidth, _flagCustomization.ContentHeight);
            AddChild(_flagCustomization);

            AddButtonHint(new ButtonHint(Screen, Buttons.B, ArmadaData.Localization.Get(ArmadaData.LocString.MM_Back), GUIManager.ButtonHintTextColor,
                AudioManager.ButtonStyle.Back,
                (b, gp) => Dismiss()), Anchor.Start);

            ForceLayout();
        }

        /// <summary>
        /// Options are saved only after the base close, so any changes made in the widget are
        /// written when the popup closes.
        /// </summary>
        public override void Close()
        {
            base.Close();
            SessionIO.SaveOptions();
        }

        public override Tween Show()
        {
            ShowTitle(0.45f);
            // Slides to x = 300 at the current top, over the same 0.45 s as the title fade-in.
            _flagCustomization.AnimateTo(300, _flagCustomization.AnchoredRect.Top.Value, 0.45f).Ease(UIUtils.EaseBounce);

            _flagCustomization.Focus();
            return base.Show();
        }

        public override Tween Hide()
        {
            HideTitle(DEFAULT_TITLE_FADE_DURATION);

            // Exits to the right, e.g. a 400-wide widget ends at x = 600, over the title fade
            // duration.
            _flagCustomization.AnimateTo(_flagCustomization.ContentWidth * 3 / 2, _flagCustomization.AnchoredRect.Top.Value, DEFAULT_TITLE_FADE_DURATION).Ease(Ease.QuadIn);

            // Returns a 0.25 s tween from _popupTweener instead of calling base.Hide.
            return _popupTweener.Tween<ScreenCustomization>(this, null, 0.25f);
        }
    }
}
