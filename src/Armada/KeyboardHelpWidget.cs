/*
 * Builds a keyboard control-map help panel from a map image and a set of localized callout labels
 * placed over or beside it. The constructor adds the image first and copies its size to this
 * widget. It then adds a separate label container and fills it through LayoutLabels.
 * UpdateContentSize is overridden with an empty body, so later calls leave the size taken from the
 * image in place. The two rally labels sit at fixed positions with their bottoms aligned, and the
 * other labels are packed into right-anchored horizontal rows at negative X.
 */
using NuclearWinter.UI;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

using Armada.Graphics;

using ArmadaData;

namespace Armada
{
    public class KeyboardHelpWidget : AnimatedGroup
    {
        public KeyboardHelpWidget(Screen screen) : base(screen)
        {
            var keyboard = new ArmadaImage(Screen, "ui/menus/controlmap_keyboard", true);
            AddChild(keyboard);

            // The widget's size is the map image's native size. No label affects it, because the
            // override below never recomputes it.
            ContentHeight = keyboard.ContentHeight;
            ContentWidth = keyboard.ContentWidth;

            // The labels live in their own child group so LayoutLabels can clear and rebuild them
            // without removing the map image.
            _labelContainer = new Group(Screen);
            AddChild(_labelContainer);

            LayoutLabels();
            // This calls the empty override, so it leaves the width and height copied from the
            // image unchanged.
            UpdateContentSize();
        }

        /// <summary>
        /// The base implementation is not called, so ContentWidth and ContentHeight keep the values
        /// taken from the control-map image in the constructor.
        /// </summary>
        protected internal override void UpdateContentSize()
        {
        }

        private void LayoutLabels()
        {
            // Clearing first means a second call rebuilds the labels instead of stacking
            // duplicates on top of the old ones.
            _labelContainer.Clear();

            var color = GUIManager.CalloutTextColor;

            var rallyLabel = new Label(Screen, Localization.Get(ArmadaData.LocString.Help_RallyGroup, ""), Anchor.Start);
            // Laying the label out in a 250 by 80 box gives it a ContentHeight before it is
            // positioned. The Y offset below depends on that height.
            rallyLabel.DoLayout(new Rectangle(0, 0, 250, 80));
            rallyLabel.WrapText = true;
            rallyLabel.UseEllipsis = false;
            rallyLabel.Font = Screen.Style.Fonts[(int)FontManager.GameFont.SnowstormRegular24];
            rallyLabel.Color = rallyLabel.BaseColor = color;
            // A Y of 85 minus the label's height puts its bottom edge at Y 85 whatever its height.
            // For example, a 30-pixel-high label lands at Y 55.
            rallyLabel.AnchoredRect = AnchoredRect.CreateFixed(915, 85 - rallyLabel.ContentHeight, 250, 80);
            _labelContainer.AddChild(rallyLabel);

            var rallyArmyLabel = new Label(Screen, Localization.Get(ArmadaData.LocString.Help_RallyArmy, ""), Anchor.Start);
            rallyArmyLabel.DoLayout(new Rectangle(0, 0, 250, 80));
            rallyArmyLabel.WrapText = true;
            rallyArmyLabel.UseEllipsis = false;
            rallyArmyLabel.Font = Screen.Style.Fonts[(int)FontManager.GameFont.SnowstormRegular24];
            rallyArmyLabel.Color = rallyArmyLabel.BaseColor = color;
            // This uses the same bottom alignment at Y 85. It is placed 260 pixels right of the
            // first rally label (1175 - 915), which leaves a 10-pixel gap after that label's
            // 250-pixel width.
            rallyArmyLabel.AnchoredRect = AnchoredRect.CreateFixed(1175, 85 - rallyArmyLabel.ContentHeight, 250, 80);
            _labelContainer.AddChild(rallyArmyLabel);

            // Each row is a horizontal box with a spacing of -5, and its children are anchored to
            // the end.
            var group1 = new BoxGroup(Screen, Orientation.Horizontal, -5, Anchor.End);
            // An X of -400 with a width of 400 makes the row end at X 0, to the left of the
            // image's origin. The rows stack at Y 50, 100, 152, 208 and 262.
            group1.AnchoredRect = AnchoredRect.CreateFixed(-400, 50, 400, 80);
            _labelContainer.AddChild(group1);

            // This first row holds a single label in the 24 font, with no smaller label after it.
            var borrowLabel = new Label(Screen, Localization.Get(ArmadaData.LocString.Help_Burrow, ""), Anchor.End);            
            borrowLabel.Font = Screen.Style.Fonts[(int)FontManager.GameFont.SnowstormRegular24];
            borrowLabel.Color = borrowLabel.BaseColor = color;
            group1.AddChild(borrowLabel);

            var group2 = new BoxGroup(Screen, Orientation.Horizontal, -5, Anchor.End);
            group2.AnchoredRect = AnchoredRect.CreateFixed(-400, 100, 400, 80);
            _labelContainer.AddChild(group2);
            
            var selectLabel = new Label(Screen, Localization.Get(ArmadaData.LocString.Help_Select, ""), Anchor.End);
            selectLabel.Font = Screen.Style.Fonts[(int)FontManager.GameFont.SnowstormRegular24];
            selectLabel.Color = selectLabel.BaseColor = color;
            group2.AddChild(selectLabel);

            var structureLabel2 = new Label(Screen, Localization.Get(ArmadaData.LocString.Help_Structure, ""), Anchor.End);
            // The secondary label is bottom-anchored in its row and uses the smaller 20 font,
            // unlike the 24 font of the action label before it.
            structureLabel2.AnchoredRect = AnchoredRect.CreateBottomAnchored(0, 0, 0, 70);
            structureLabel2.Font = Screen.Style.Fonts[(int)FontManager.GameFont.SnowstormRegular20];
            structureLabel2.Color = structureLabel2.BaseColor = color;
            group2.AddChild(structureLabel2);

            var group3 = new BoxGroup(Screen, Orientation.Horizontal, -5, Anchor.End);
            group3.AnchoredRect = AnchoredRect.CreateFixed(-400, 152, 400, 80);
            _labelContainer.AddChild(group3);

            var moveLabel = new Label(Screen, Localization.Get(ArmadaData.LocString.Help_Move, ""), Anchor.End);
            moveLabel.Font = Screen.Style.Fonts[(int)FontManager.GameFont.SnowstormRegular24];
            moveLabel.Color = moveLabel.BaseColor = color;
            group3.AddChild(moveLabel);

            var playerLabel = new Label(Screen, Localization.Get(ArmadaData.LocString.Help_Player, ""), Anchor.End);
            playerLabel.AnchoredRect = AnchoredRect.CreateBottomAnchored(0, 0, 0, 70);
            playerLabel.Font = Screen.Style.Fonts[(int)FontManager.GameFont.SnowstormRegular20];
            playerLabel.Color = playerLabel.BaseColor = color;
            group3.AddChild(playerLabel);

            var group4 = new BoxGroup(Screen, Orientation.Horizontal, -5, Anchor.End);
            group4.AnchoredRect = AnchoredRect.CreateFixed(-400, 208, 400, 80);
            _labelContainer.AddChild(group4);
            
            var buildLabel = new Label(Screen, Localization.Get(ArmadaData.LocString.Help_Build, ""), Anchor.End);
            buildLabel.Font = Screen.Style.Fonts[(int)FontManager.GameFont.SnowstormRegular24];
            buildLabel.Color = buildLabel.BaseColor = color;
            group4.AddChild(buildLabel);

            // A fresh Label carries the same Help_Structure text as the one in the Select row.
            var structureLabel3 = new Label(Screen, Localization.Get(ArmadaData.LocString.Help_Structure, ""), Anchor.End);
            structureLabel3.AnchoredRect = AnchoredRect.CreateBottomAnchored(0, 0, 0, 70);
            structureLabel3.Font = Screen.Style.Fonts[(int)FontManager.GameFont.SnowstormRegular20];
            structureLabel3.Color = structureLabel3.BaseColor = color;
            group4.AddChild(structureLabel3);

            var group5 = new BoxGroup(Screen, Orientation.Horizontal, -5, Anchor.End);
            group5.AnchoredRect = AnchoredRect.CreateFixed(-400, 262, 400, 80);
            _labelContainer.AddChild(group5);

            var sellLabel = new Label(Screen, Localization.Get(ArmadaData.LocString.Help_Sell, ""), Anchor.End);
            sellLabel.Font = Screen.Style.Fonts[(int)FontManager.GameFont.SnowstormRegular24];
            sellLabel.Color = sellLabel.BaseColor = color;
            group5.AddChild(sellLabel);

            var structureLabel4 = new Label(Screen, Localization.Get(ArmadaData.LocString.Help_Structure, ""), Anchor.End);
            structureLabel4.AnchoredRect = AnchoredRect.CreateBottomAnchored(0, 0, 0, 70);
            structureLabel4.Font = Screen.Style.Fonts[(int)FontManager.GameFont.SnowstormRegular20];
            structureLabel4.Color = structureLabel4.BaseColor = color;
            group5.AddChild(structureLabel4);
        }

        /// <summary>
        /// This holds only the callout labels; the map image is a direct child of the widget.
        /// </summary>
        private Group _labelContainer;
    }
}
