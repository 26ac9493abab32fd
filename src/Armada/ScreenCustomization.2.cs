/*
 * Shows a fullscreen popup holding a flag customization widget for the given world, and saves the
 * options when the popup closes. The widget starts off the left edge and bounces in to x 300 when
 * shown. When hidden, it slides off to the right while the title fades. The B hint dismisses the
 * popup.
 */
using ArmadaData;
using ArmadaData.Entities;
using ArmadaGUI;
using ArmadaGUI.Help;
using ArmadaGUI.Tutorial;
using Glide;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using NuclearWinter;
using NuclearWinter.COMInterfaces;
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
            SetTitle(Localization.Get(LocString.MM_CustomizationTitle));

            _flagCustomization = new FlagCustomizationWidget(Screen, world);
            
            // A left edge of minus the widget's own width puts it just off-screen, at height 220,
            // until Show moves it in.
            _flagCustomization.AnchoredRect = AnchoredRect.CreateTopLeftAnchored(-_flagCustomization.ContentWidth, 220, _flagCustomization.ContentWidth, _flagCustomization.ContentHeight);
            AddChild(_flagCustomization);

            AddButtonHint(new ButtonHint(Screen, Buttons.B, Localization.Get(LocString.MM_Back), GUIManager.ButtonHintTextColor, AudioManager.ButtonStyle.Back,
                delegate(Button b, int i)
                {
                    Dismiss();
                }));

            ForceLayout();
        }

        public override void Close()
        {
            base.Close();
            SessionIO.SaveOptions();
        }

        public override Tween Show()
        {
            ShowTitle(0.45f);
            // Reusing the current Top keeps the motion purely horizontal.
            _flagCustomization.AnimateTo(300, _flagCustomization.AnchoredRect.Top.Value, 0.45f).Ease(UIUtils.EaseBounce);
            _flagCustomization.Focus(-1);

            return base.Show();
        }


        public override Tween Hide()
        {
            HideTitle(DEFAULT_TITLE_FADE_DURATION);
            // The target x is one and a half widths, so a 400-wide widget ends at 600, past the
            // right side of the popup.
            _flagCustomization.AnimateTo(_flagCustomization.ContentWidth * 3 / 2, _flagCustomization.AnchoredRect.Top.Value, DEFAULT_TITLE_FADE_DURATION).Ease(Glide.Ease.QuadIn);

            // Hide returns the popup's own 0.25-second tween; the widget slide and title fade run
            // alongside it with their own duration.
            return _popupTweener.Tween(this, null, 0.25f, 0f);
        }
    }
}
