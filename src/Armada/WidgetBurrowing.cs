/*
 * Builds a fixed panel with a background image and a centred, localized label in the starvation
 * retreat font. It adds an A-button hint labelled Emerge and arrow images at the left and right
 * edges.
 */
using Armada.Graphics;
using ArmadaData;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using NuclearWinter.UI;
using static NuclearWinter.UI.AnchoredRect;

namespace Armada
{
    public class WidgetBurrowing : AnimatedGroup
    {
        public WidgetBurrowing(Screen screen) : base(screen)
        {
           

            UIFont font = this.Screen.Style.Fonts[(int)FontManager.GameFont.eStarvationRetreatFont];

            Group bgGroup = new Group(Screen);
            AddChild(bgGroup);

            Image mainBg = new ArmadaImage(screen, new DataTexture("atlas", "ui", "starvation_mainbg"));
            bgGroup.AddChild(mainBg);
            // The background group takes the image's full size, and the label, hint and arrows are
            // placed inside it.
            bgGroup.AnchoredRect = CreateTopLeftAnchored(0, 0, mainBg.ContentWidth, mainBg.ContentHeight);

            Label _noSupplyLabel = new Label(Screen, Localization.Get(ArmadaData.LocString.GameView_Burrowing), Anchor.Center);
            _noSupplyLabel.Color = GUIManager.GameTextColor;
            _noSupplyLabel.BaseColor = _noSupplyLabel.Color;
            _noSupplyLabel.Font = font;
            bgGroup.AddChild(_noSupplyLabel);


            // The widget reports 20 pixels less height than its background image.
            ContentWidth = mainBg.ContentWidth;
            ContentHeight = mainBg.ContentHeight - 20;

            // The hint only shows the button and its label; its click handler is empty.
            bgGroup.AddButtonHint(new ButtonHint(Screen, Buttons.A, "Emerge", Color.White, AudioManager.ButtonStyle.None, delegate (Button b, int i) {}), Anchor.End, CreateBottomAnchored(20 + _buttonHintLeftPadding, -10, 20, 50), Orientation.Horizontal, 20);

            Image leftArrowImage = new ArmadaImage(screen, "ui/menus/button_arrow_left", false);
            leftArrowImage.AnchoredRect = AnchoredRect.CreateLeftAnchored(0, 0, 0, leftArrowImage.ContentWidth);
            bgGroup.AddChild(leftArrowImage);
            Image rightArrowImage = new ArmadaImage(screen, "ui/menus/button_arrow_right", false);
            // Both arrows take their width from the left arrow image.
            rightArrowImage.AnchoredRect = AnchoredRect.CreateRightAnchored(0, 0, 0, leftArrowImage.ContentWidth);
            bgGroup.AddChild(rightArrowImage);
        }
    }
}
