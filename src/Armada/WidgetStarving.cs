/*
 * Shows a starvation warning in two stacked parts. The upper group holds a pog timer and a title
 * on a small background; the lower group holds a tooltip on a larger background.
 * UpdateStarvationTimer sets both texts and the timer, hides the tooltip part when there is no
 * tip, and widens the upper part to fit the title.
 */
using System;
using NuclearWinter.UI;
using ArmadaData;
using Microsoft.Xna.Framework;

namespace Armada
{
    public class WidgetStarving : AnimatedGroup
    {
        private CharacterIcon _starvationPog;
        private Label _tooltipLabel;
        private Label _starvingLabel;
        private Group _tooltipContainer;
        private Group _mainContainer;
        private ArmadaImage _mainBackground;

        public WidgetStarving(Screen screen)
            : base(screen)
        {
            var font = Screen.Style.Fonts[(int)FontManager.GameFont.SnowstormBold38];
            var tooltipFont = Screen.Style.Fonts[(int)FontManager.GameFont.SnowstormRegular24];
            _tooltipContainer = new Group(Screen);
            AddChild(_tooltipContainer);

            _mainContainer = new Group(Screen);
            AddChild(_mainContainer);

            //Add small background
            _mainBackground = new ArmadaImage(screen, new DataTexture("atlas", "ui", "starvation_tooltipbg"), true);
            // The background is inset 50 px from the left, leaving room for the pog that overlaps
            // that edge.
            _mainBackground.AnchoredRect = AnchoredRect.CreateFull(50, 0, 0, 0);
            _mainContainer.AddChild(_mainBackground);

            //Add larger background
            var bigBg = new ArmadaImage(Screen, new DataTexture("atlas", "ui", "starvation_tooltipbg"), true);
            _tooltipContainer.AddChild(bigBg);

            _mainContainer.AnchoredRect = AnchoredRect.CreateTopLeftAnchored(0, 0, _mainBackground.ContentWidth + 50, _mainBackground.ContentHeight);
            // Both backgrounds use the same texture, so the width difference is zero and the
            // tooltip sits at x 50. It is raised 20 px so it overlaps the bottom of the main
            // background.
            _tooltipContainer.AnchoredRect = AnchoredRect.CreateTopLeftAnchored(50 + (_mainBackground.ContentWidth - bigBg.ContentWidth) / 2, _mainBackground.ContentHeight - 20, bigBg.ContentWidth, bigBg.ContentHeight);

            //Starvation Pog
            _starvationPog = new CharacterIcon(Screen, "blank_pog", null, null, new Point());
            // Places the pog 50 px left of the container so it overhangs the background.
            _starvationPog.AnchoredRect = AnchoredRect.CreateLeftAnchored(-50, 0, 0, 200);
            _starvationPog.Scale = 0.75f;
            _mainContainer.AddChild(_starvationPog);

            //Starvation Timer Label
            _starvingLabel = new Label(Screen, Localization.Get(ArmadaData.LocString.GameView_Starving), Anchor.Center);
            _starvingLabel.Color = GUIManager.GameTextColor;
            _starvingLabel.BaseColor = _starvingLabel.Color;
            _starvingLabel.Font = font;
            _starvingLabel.AnchoredRect = AnchoredRect.CreateFull(50, 0, 0, 5);
            _starvingLabel.UseEllipsis = false;
            _mainContainer.AddChild(_starvingLabel);

            //Tool Tip Text
            _tooltipLabel = new Label(Screen, Localization.Get(ArmadaData.LocString.GameView_BuildAFarm), Anchor.Center);
            _tooltipLabel.Color = GUIManager.ScreenTitleColor;
            _tooltipLabel.BaseColor = _tooltipLabel.Color;
            _tooltipLabel.Font = tooltipFont;
            _tooltipContainer.AddChild(_tooltipLabel);
            _tooltipLabel.UseEllipsis = false;

            ContentWidth = _mainBackground.ContentWidth + 50;
            // The height subtracts the 20 px overlap between the two parts.
            ContentHeight = _mainBackground.ContentHeight - 20 + bigBg.ContentHeight;
        }

        public bool UpdateStarvationTimer(int timeLeft, string title, string tip)
        {
            _starvingLabel.Text = title;
            // Negative times are clamped to 0 before reaching the pog, and SetTimer's result is
            // passed back to the caller.
            var timerComplete = _starvationPog.SetTimer(Math.Max(timeLeft, 0));
            _tooltipLabel.Text = tip;
            // A null tip hides the whole tooltip part, background included.
            _tooltipContainer.Visible = tip != null;
            // The width is the larger of the background plus 50 and the title plus 105; the
            // current height is kept. For example, a 300 px background and a 280 px title give
            // max(350, 385) = 385.
            _mainContainer.AnchoredRect = AnchoredRect.CreateTopLeftAnchored(0, 0, Math.Max(_mainBackground.ContentWidth + 50, _starvingLabel.ContentWidth + 105), _mainContainer.AnchoredRect.Height);

            return timerComplete;
        }
    }
}
