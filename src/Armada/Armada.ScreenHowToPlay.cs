/*
 * Builds a fixed how-to-play page: four rows, each an icon beside a wrapped text label, then a
 * large picture in the pane's bottom-right corner with a highlighted closing line to its left.
 * Layout, called from the constructor, stacks the rows with a running heightOffset and caps each
 * label's width so the text stays clear of the picture's column. Show fades the pane and title in
 * and, if asked, the manager's fade overlay. Hide reverses these and returns a 0.25-second timer.
 */
using System;
using NuclearWinter.UI;
using ArmadaData;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Graphics;

namespace Armada
{
    public class ScreenHowToPlay : FullscreenPopup<ArmadaMenuManager>
    {
        private Armada.GUI.AnimatedImage background;
        private AnimatedGroup _mainPane;
	    
        /// <summary>
        /// When true, Show and Hide also raise and lower the manager's fade overlay.
        /// </summary>
        private bool _faded;

        public ScreenHowToPlay(ArmadaMenuManager gameManager, bool addFade) :
            base(gameManager, PaneStyle.None)
        {
            _faded = addFade;
            
            SetTitleText(Localization.Get(ArmadaData.LocString.MM_HowToPlayTitle));
            
            Layout();

            AddButtonHint(new ButtonHint(Screen, Buttons.B, Localization.Get(LocString.MM_Back), GUIManager.ButtonHintTextColor,
                AudioManager.ButtonStyle.Back, (btn, gp) => { Dismiss(); }), Anchor.Start);
        }

        protected override void Layout()
        {
            // The pane is 1700x800 and centred: on a 1920x1080 screen it sits at (110, 140).
            int _mainPaneWidth  = 1700;
            int _mainPaneHeight = 800;

            _mainPane = new AnimatedGroup(Screen);
            _mainPane.AnchoredRect = AnchoredRect.CreateFixed((Screen.Width - _mainPaneWidth) / 2, (Screen.Height - _mainPaneHeight) / 2, _mainPaneWidth, _mainPaneHeight);
            
            // heightOffset is the Y of the next row. Each row advances it by its label's height
            // plus vertPadding.
            int heightOffset    = 150;
            int vertPadding     = 95;
            const int imageSize = 100;
            const int imageX    = 100;
            const int imageY    = 50;
            // Icons are drawn 15 pixels above the top of their label.
            int vertShift       = -15;
            // Labels start at x 200 (100 + 50 + 50), to the right of the 100-wide icons placed at
            // x 50.
            int labelX          = imageSize + imageY + 50;

            // Farms
            var texture = new DataTexture("ui/menus/howto_win");
            // The texture is loaded first for its size, which limits every row label's width; it
            // is used again later as the corner picture.
            var bgWidth = texture.Width;
            var bgHeight = texture.Height;

            var image = new ArmadaImage(Screen, "ui/menus/howto_farms", false);
            // Places the icon at x 50 and y heightOffset - 15 (135 for the first row), 100 by 100.
            image.AnchoredRect = AnchoredRect.CreateFixed(imageY, (heightOffset + vertShift), imageSize, imageX);

            _mainPane.AddChild(image);
            
                     string strGet = Localization.Get(ArmadaData.LocString.HTP_First);
            var     firstText = new Label(Screen, strGet, Anchor.Start) { Color = GUIManager.ScreenTitleColor, BaseColor = GUIManager.ScreenTitleColor, 
                                                                            WrapText = true, Font = Screen.Style.Fonts[(int)FontManager.GameFont.SnowstormRegular30] };
            Vector2 measure   = firstText.Font.MeasureString(strGet);
            // Width is the text's measured width plus padding, capped at 1700 - 200 - bgWidth.
            // With bgWidth 500 the cap is 1000, and longer text wraps. Height is the single-line
            // measured height plus padding.
            firstText.AnchoredRect = AnchoredRect.CreateTopLeftAnchored(labelX, heightOffset, Math.Min((int)measure.X + firstText.Padding.Horizontal, _mainPaneWidth - labelX - bgWidth), (int)measure.Y + firstText.Padding.Vertical);
            

	        
            // Example: a first label at y 150 with height 80 puts the next row at 150 + 80 + 95 =
            // 325.
            heightOffset += firstText.AnchoredRect.Height + vertPadding;

            _mainPane.AddChild(firstText);


            // Warren

            image = new ArmadaImage(Screen, "ui/menus/howto_warrens", false);
            image.AnchoredRect = AnchoredRect.CreateFixed(imageY, (heightOffset + vertShift), imageSize, imageX);
            _mainPane.AddChild(image);

                     strGet        = Localization.Get(ArmadaData.LocString.HTP_Second);
            var secondText  = new Label(Screen, strGet, Anchor.Start) { Color = GUIManager.ScreenTitleColor, BaseColor = GUIManager.ScreenTitleColor,
                                                                         WrapText = true, Font = Screen.Style.Fonts[(int)FontManager.GameFont.SnowstormRegular30] };
            measure         = secondText.Font.MeasureString(strGet);
            // Uses the same width cap as the first row, so this label also stays clear of the
            // picture's column.
            secondText.AnchoredRect = AnchoredRect.CreateTopLeftAnchored(labelX, heightOffset, Math.Min((int)measure.X + secondText.Padding.Horizontal, _mainPaneWidth - labelX - bgWidth), (int)measure.Y + secondText.Padding.Vertical);
	        
            heightOffset += secondText.AnchoredRect.Height + vertPadding;
            
            _mainPane.AddChild(secondText);


            // Army
            image = new ArmadaImage(Screen, "ui/menus/howto_army", false);
            image.AnchoredRect = AnchoredRect.CreateFixed(imageY, (heightOffset + vertShift), imageSize, imageX);
            _mainPane.AddChild(image);

                     strGet      = Localization.Get(ArmadaData.LocString.HTP_Third);
            var thirdText   = new Label(Screen, strGet, Anchor.Start) { WrapText = true, Color = GUIManager.ScreenTitleColor, BaseColor = GUIManager.ScreenTitleColor, 
                                                                        Font  = Screen.Style.Fonts[(int)FontManager.GameFont.SnowstormRegular30] };
            measure         = thirdText.Font.MeasureString(strGet);
            thirdText.AnchoredRect = AnchoredRect.CreateTopLeftAnchored(labelX, heightOffset, Math.Min((int)measure.X + thirdText.Padding.Horizontal, _mainPaneWidth-labelX - bgWidth), (int)measure.Y + thirdText.Padding.Vertical);
	        
            heightOffset += thirdText.AnchoredRect.Height + vertPadding;
            
            _mainPane.AddChild(thirdText);


            // Rallying
            image = new ArmadaImage(Screen, "ui/menus/howto_rally", false);
            image.AnchoredRect = AnchoredRect.CreateFixed(imageY, (heightOffset + vertShift), imageSize, imageX);
            _mainPane.AddChild(image);

                     strGet       = Localization.Get(ArmadaData.LocString.HTP_Fourth);
            var fourthText  = new Label(Screen, strGet, Anchor.Start) { WrapText = true, Color = GUIManager.ScreenTitleColor, BaseColor = GUIManager.ScreenTitleColor,
                                                                        Font = Screen.Style.Fonts[(int)FontManager.GameFont.SnowstormRegular30] };
            measure         = fourthText.Font.MeasureString(strGet);
            fourthText.AnchoredRect = AnchoredRect.CreateTopLeftAnchored(labelX, heightOffset, Math.Min((int)measure.X + fourthText.Padding.Horizontal, _mainPaneWidth-labelX - bgWidth), (int)measure.Y + fourthText.Padding.Vertical);
	        // After the fourth row, heightOffset marks where the closing line goes.
	        heightOffset += fourthText.AnchoredRect.Height + vertPadding;
            
            _mainPane.AddChild(fourthText);

            image = new ArmadaImage(Screen, texture, true);
            // The picture sits flush with the pane's right edge and reaches 50 pixels below its
            // bottom (y = 800 - bgHeight + 50).
            image.AnchoredRect = AnchoredRect.CreateFixed(_mainPaneWidth - bgWidth, _mainPaneHeight - bgHeight + imageY, bgWidth, bgHeight);
            _mainPane.AddChild(image);

            heightOffset -= 20;
            
                     strGet      = Localization.Get(ArmadaData.LocString.HTP_Fifth);
            var fifthText   = new Label(Screen, strGet, Anchor.Start) { WrapText = true, Color = GUIManager.CalloutTextColor, BaseColor = GUIManager.CalloutTextColor,
                                                                        Font = Screen.Style.Fonts[(int)FontManager.GameFont.SnowstormBold40]};
            measure         = fifthText.Font.MeasureString(strGet);
            // Anchored from the right, bgWidth + 30 in, so it sits just left of the picture. Its
            // width cap of 1700 - bgWidth - 60 keeps it inside the pane.
            fifthText.AnchoredRect = AnchoredRect.CreateTopRightAnchored(bgWidth + 30, heightOffset, Math.Min((int)measure.X + fifthText.Padding.Horizontal, _mainPaneWidth - bgWidth - 60), (int)measure.Y + fifthText.Padding.Vertical);
	        
	        heightOffset += fifthText.AnchoredRect.Height + vertPadding;
            
            _mainPane.AddChild(fifthText);

            // The pane is added to the popup only after it has been filled.
            AddChild(_mainPane);
        }

        public override Glide.Tween Show()
        {
            background?.FadeIn(0.4f, 0.0f).Ease(Glide.Ease.QuadOut);

            _mainPane.FadeIn(0.3f, 0.1f, 0.0f).Ease(Glide.Ease.QuadOut);
            ShowTitle(DEFAULT_TITLE_FADE_DURATION);

            if (_faded)
            {
                // GUIGame gets a fade of 0.75 and GUIShell its default fade; any other manager
                // gets none.
                if (Manager is GUIGame)
                    (Manager as GUIGame).ShowFade(0.75f);

                else if (Manager is GUIShell)
                    (Manager as GUIShell).ShowFade();
            }

            return base.Show();
        }

        public override Glide.Tween Hide()
        {
            background?.FadeOut(DEFAULT_TITLE_FADE_DURATION, 0.0f).Ease(Glide.Ease.ExpoOut);
            _mainPane.FadeOut(DEFAULT_TITLE_FADE_DURATION, 0.0f).Ease(Glide.Ease.ExpoOut);

            if (_faded)
            {
                if (Manager is GUIGame)
                    (Manager as GUIGame).HideFade();

                else if (Manager is GUIShell)
                    (Manager as GUIShell).HideFade();
            }

            HideTitle(DEFAULT_TITLE_FADE_DURATION);
            // Returns a plain 0.25-second timer instead of base.Hide's tween.
            return _popupTweener.Timer(0.25f);
        }
    }
}
