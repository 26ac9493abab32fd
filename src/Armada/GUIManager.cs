/*
 * Builds and holds the shared look of the menus: opaque text colors, one default style with its
 * fonts and textures, a flat button style, a radio button style, a text block style and loose menu
 * button textures. The constructor only allocates the style objects and one empty font per game
 * font slot. LoadContent must run afterwards: it calls SetFont on those slot objects and attaches
 * every texture. Other screens reach the instance as Singleton<GUIManager>.Use and read what it
 * exposes. Besides the looks, it keeps two spacing values and a quit flag set by Quit and read by
 * isQuitting.
 */
using System.IO;
using System.Xml.Serialization;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using ArmadaData;
using NuclearWinter.UI;
using Steamworks;

namespace Armada
{
    internal class GUIManager : Singleton<GUIManager>
    {
        #region Color constants

        /// <summary>
        /// FromNonPremultiplied takes red, green, blue and alpha from 0 to 255. With alpha 255
        /// every color here is fully opaque, so premultiplying leaves the channels as given. These
        /// fields are public and not readonly, and Color is a struct, so LoadContent stores copies
        /// of MenuTextColor, GameTextColor and ButtonHoverColor in the styles; a reassignment made
        /// after LoadContent does not reach those copies.
        /// </summary>
        public static Color MenuTextColor = Color.FromNonPremultiplied(189, 169, 130, 255);
        public static Color ButtonHoverColor = Color.FromNonPremultiplied(226, 176, 79, 255);
        /// <summary>
        /// Holds the same channel values as ButtonHoverColor, but it is a separate field, so
        /// changing one leaves the other as it was.
        /// </summary>
        public static Color ButtonHoverLightColor = Color.FromNonPremultiplied(226, 176, 79, 255);
        public static Color ButtonHintTextColor = Color.Gray;
        public static Color ButtonHintKeyboardLabelColor = Color.FromNonPremultiplied(26, 31, 30, 255);
        public static Color GameTextColor = Color.FromNonPremultiplied(249, 226, 183, 255);
        public static Color ScreenTitleColor = Color.FromNonPremultiplied(232, 201, 143, 255);
        public static Color MapSeedLabelColor = Color.FromNonPremultiplied(120, 99, 86, 255);
        public static Color MapSeedTextColor = Color.FromNonPremultiplied(100, 125, 121, 255);
        public static Color GrayLabelColor = Color.FromNonPremultiplied(145, 123, 110, 255);
        public static Color DialogTextColor = Color.FromNonPremultiplied(51, 51, 51, 255);
        public static Color CalloutTextColor = Color.FromNonPremultiplied(223, 52, 0, 255);
        public static Color StructureSellColor = Color.Green;

        #endregion

        #region UI Elements

        /// <summary>
        /// Created in the constructor and changed in place by LoadContent, so a screen that took
        /// this reference before loading still sees the loaded fonts and textures.
        /// </summary>
        internal Style DefaultUIStyle { get; private set; }
        internal NuclearWinter.UI.Button.ButtonStyle SimpleButtonStyle { get; private set; }
        internal NuclearWinter.UI.RadioButtonSet.RadioButtonSetStyle SimpleRadioButtonStyle { get; private set; }
        internal NuclearWinter.UI.TextArea.TextAreaStyle TextBlockStyle { get; private set; }
        /// <summary>
        /// These auto-properties stay null until LoadContent assigns them, so any screen that reads
        /// them before loading gets null.
        /// </summary>
        public DataTexture GuiLockIcon { get; private set; }
        public DataTexture HudAttackIcon { get; private set; }
        public DataTexture HudDefenseIcon { get; private set; }
        public DataTexture HudUnitCostIcon { get; private set; }
        public DataTexture HudStructureCostIcon { get; private set; }
        public DataTexture MainMenuButtonBackground { get; private set; }
        public DataTexture LargeButtonPog { get; private set; }
        public DataTexture MediumButtonPog { get; private set; }
        public DataTexture SmallButtonPog { get; private set; }
        public DataTexture LargeButtonLockPog { get; private set; }
        public DataTexture SmallButtonLockPog { get; private set; }
        public DataTexture OptionSelectorPog { get; private set; }
        public DataTexture OptionSelectorPogHighlight { get; private set; }
        public DataTexture LargeButtonPogHighlight { get; private set; }
        public DataTexture MediumButtonPogHighlight { get; private set; }
        public DataTexture SmallButtonPogHighlight { get; private set; }
        /// <summary>
        /// Both read 0 until LoadContent sets them to 10.
        /// </summary>
        public int ColumnSpacing { get; private set; }
        public int RowSpacing { get; private set; }
        /// <summary>
        /// Set by Quit and read by isQuitting; no member here clears it once it is true.
        /// </summary>
        private bool _quitting;
        #endregion

        #region Setup

        /// <summary>
        /// Allocates only; no font or texture is loaded here, so the styles stay incomplete until
        /// LoadContent runs.
        /// </summary>
        public GUIManager()
        {
            _quitting = false;

            DefaultUIStyle = new Style();
            SimpleButtonStyle = new NuclearWinter.UI.Button.ButtonStyle();
            SimpleRadioButtonStyle = new NuclearWinter.UI.RadioButtonSet.RadioButtonSetStyle();
            TextBlockStyle = new NuclearWinter.UI.TextArea.TextAreaStyle();

            // One slot per FontManager.GameFont value below NUM_FONTS. LoadContent casts each
            // index to that enum.
            DefaultUIStyle.Fonts = new UIFont[(int)FontManager.GameFont.NUM_FONTS];
            for (int i = 0; i < (int)FontManager.GameFont.NUM_FONTS; i++)
            {
                // Each slot gets its own UIFont so the SetFont calls in LoadContent have an object
                // to fill; a slot left null would throw a NullReferenceException there.
                DefaultUIStyle.Fonts[i] = new UIFont();
            }
        }

        /// <summary>
        /// Fills the objects made by the constructor, so it must run after it and before any screen
        /// draws with these styles. A second call sets the same values again and replaces each
        /// DataTexture property with a new object.
        /// </summary>
        public void LoadContent (ContentManager Content, string language)
        {
            // Only the exact strings chinese and korean pick their own folder; any other value,
            // including null or a different letter case, falls back to english.
            string langFolder = "english";
            if (language == "chinese") langFolder = "chinese";
            else if (language == "korean") langFolder = "korean";
            string path = System.IO.Path.Combine("fonts", langFolder);

            // SmallFont, LargeFont and ParagraphFont each receive a font from FontManager together
            // with a number for SetFont, while HeaderFont gets only the font.
            DefaultUIStyle.SmallFont.SetFont(FontManager.GetFont(FontManager.GameFont.eTraitFont), 26);
            DefaultUIStyle.LargeFont.SetFont(FontManager.GetFont(FontManager.GameFont.eLargeFont), 22);
            DefaultUIStyle.ParagraphFont.SetFont(FontManager.GetFont(FontManager.GameFont.eTinyFont), 15);

            DefaultUIStyle.HeaderFont.SetFont(FontManager.GetFont(FontManager.GameFont.eNumberFoodFont));
            
            // Loads every font into its numbered slot. The SnowstormRegular24 slot is reused below
            // as the row font for list views and for TextBlockStyle.
            for (int i = 0; i < (int)FontManager.GameFont.NUM_FONTS; i++)
            {
                // Each index from 0 to NUM_FONTS - 1 is cast to GameFont, so slot i holds the font
                // of the enum member whose value is i; with NUM_FONTS at 4, for example, slots 0
                // to 3 are filled.
                DefaultUIStyle.Fonts[i].SetFont(FontManager.GetFont((FontManager.GameFont)i));
            }

            DefaultUIStyle.DefaultTextColor = MenuTextColor;
            DefaultUIStyle.DefaultButtonHeight = 60;
            DefaultUIStyle.EditBoxCornerSize = 15;
            DefaultUIStyle.PanelCornerSize = 15;

            // Notebook
            DefaultUIStyle.NotebookStyle.TabCornerSize = 15;
            DefaultUIStyle.NotebookStyle.Tab = TextureManager.GetTexture("ui/default/tab", true);
            DefaultUIStyle.NotebookStyle.TabFocus = TextureManager.GetTexture("ui/default/buttonfocus", true);
            DefaultUIStyle.NotebookStyle.ActiveTab = TextureManager.GetTexture("ui/default/activetab", true);
            DefaultUIStyle.NotebookStyle.ActiveTabFocus = TextureManager.GetTexture("ui/default/activetabfocused", true);
            DefaultUIStyle.NotebookStyle.TabClose = TextureManager.GetTexture("ui/default/tabclose", true);
            DefaultUIStyle.NotebookStyle.TabCloseHover = TextureManager.GetTexture("ui/default/tabclosehover", true);
            DefaultUIStyle.NotebookStyle.TabCloseDown = TextureManager.GetTexture("ui/default/tabclosedown", true);
            DefaultUIStyle.NotebookStyle.UnreadTabMarker = TextureManager.GetTexture("ui/default/unreadtabmarker", true);

            // Listview
            DefaultUIStyle.ListViewStyle.CellHoverOverlay = null;
            DefaultUIStyle.ListViewStyle.SelectedCellHoverOverlay = null;
            DefaultUIStyle.ListViewStyle.SelectedCellFocusOverlay = TextureManager.GetTexture("ui/menus/custommatch_lobbyhighlight", true);
            DefaultUIStyle.ListViewStyle.SelectedCellFrame = TextureManager.GetTexture("ui/menus/custommatch_lobbyhighlight", true);

            // Shares the UIFont object in the SnowstormRegular24 slot instead of copying it, so a
            // later SetFont on that slot also changes list rows.
            DefaultUIStyle.ListViewStyle.RowFont = DefaultUIStyle.Fonts[(int)FontManager.GameFont.SnowstormRegular24];
            // The text colors and the overlay colors reuse the same two values: GameTextColor
            // marks focus and ButtonHoverColor marks hover.
            DefaultUIStyle.ListViewStyle.FocusedTextColor = GameTextColor;
            DefaultUIStyle.ListViewStyle.HoveredTextColor = ButtonHoverColor;
            DefaultUIStyle.ListViewStyle.CellFocusOverlayColor = GameTextColor;
            DefaultUIStyle.ListViewStyle.CellHoverOverlayColor = ButtonHoverColor;

            // Drop-down
            DefaultUIStyle.DropDownStyle.ListViewFrameCornerSize = 10;
            // Drop-down rows are 40 tall with a row spacing of 0.
            DefaultUIStyle.DropDownStyle.RowHeight = 40;
            DefaultUIStyle.DropDownStyle.RowSpacing = 0;
            DefaultUIStyle.DropDownStyle.CellHorizontalPadding = 10;
            DefaultUIStyle.DropDownStyle.IndicatorHorizontalSpacing = 10;
            DefaultUIStyle.DropDownStyle.IndicatorVerticalPadding = 10;
            DefaultUIStyle.DropDownStyle.ListViewFrameCornerSize = 10;
            DefaultUIStyle.DropDownStyle.CellCornerSize = 10;
            DefaultUIStyle.DropDownStyle.NewRowFrameCornerSize = 10;
            DefaultUIStyle.DropDownStyle.ListViewFrame = TextureManager.GetTexture("ui/default/buttonframe", true);
            DefaultUIStyle.DropDownStyle.CellFrame = TextureManager.GetTexture("ui/leadtofire/listrowframe", true);
            DefaultUIStyle.DropDownStyle.SelectedCellFrame = TextureManager.GetTexture("ui/leadtofire/listrowframeselected", true);
            DefaultUIStyle.DropDownStyle.CellFocusOverlay = TextureManager.GetTexture("ui/leadtofire/listrowframefocused", true);
            DefaultUIStyle.DropDownStyle.CellHoverOverlay = TextureManager.GetTexture("ui/leadtofire/listrowframehover", true);
            DefaultUIStyle.DropDownStyle.ColumnHeaderFrame = null;
            DefaultUIStyle.PopupFrame = TextureManager.GetTexture("ui/leadtofire/popupbackground", true);
            DefaultUIStyle.PopupFrameCornerSize = 0;

            // Check box
            DefaultUIStyle.CheckBoxFrameHover = TextureManager.GetTexture("ui/default/checkboxframe", true);
            // The hover frame uses the same texture as the plain frame; only the focused state has
            // a texture of its own.
            DefaultUIStyle.CheckBoxChecked = TextureManager.GetTexture("ui/default/checked", true);
            DefaultUIStyle.CheckBoxUnchecked = TextureManager.GetTexture("ui/default/unchecked", true);
            DefaultUIStyle.CheckBoxFrame = TextureManager.GetTexture("ui/default/checkboxframe", true);
            DefaultUIStyle.CheckBoxFocused = TextureManager.GetTexture("ui/default/checkboxframefocus", true);

            // Sliders
            DefaultUIStyle.SliderFrame = TextureManager.GetTexture("ui/menus/button_woodbg1", true);
            // The slider marker uses one texture for its normal, pressed and hover states; only
            // the focus overlay differs.
            DefaultUIStyle.SliderButtonFrame = TextureManager.GetTexture("ui/menus/scrollbarsmall_marker", true);
            DefaultUIStyle.SliderButtonDownFrame = TextureManager.GetTexture("ui/menus/scrollbarsmall_marker", true);
            DefaultUIStyle.SliderButtonHoverOverlay = TextureManager.GetTexture("ui/menus/scrollbarsmall_marker", true);
            DefaultUIStyle.SliderButtonFocusOverlay = TextureManager.GetTexture("ui/menus/scrollbarsmall_marker_focus", true);
            DefaultUIStyle.VerticalScrollbar = TextureManager.GetTexture("ui/menus/verticalscrollbar", true);
            DefaultUIStyle.VerticalScrollbarCornerSize = 5;

            DefaultUIStyle.DropDownBoxEntryHoverOverlay = TextureManager.GetTexture("ui/default/buttonfocus", true);
            DefaultUIStyle.DropDownArrow = TextureManager.GetTexture("ui/default/dropdownarrow", true);
            DefaultUIStyle.SplitterFrame = TextureManager.GetTexture("ui/default/splitterframe", true);
            DefaultUIStyle.SplitterDragHandle = TextureManager.GetTexture("ui/default/splitterdraghandle", true);
            DefaultUIStyle.SplitterCollapseArrow = TextureManager.GetTexture("ui/default/splittercollapsearrow", true);
            DefaultUIStyle.ProgressBarFrame = TextureManager.GetTexture("ui/default/editboxframe", true);
            DefaultUIStyle.ProgressBarFrameCornerSize = 15;
            DefaultUIStyle.ProgressBar = TextureManager.GetTexture("ui/default/progressbar", true);
            DefaultUIStyle.ProgressBarCornerSize = 15;
            DefaultUIStyle.TextAreaFrame = TextureManager.GetTexture("ui/default/buttonframe", true);
            DefaultUIStyle.TextAreaFrameCornerSize = 15;
            DefaultUIStyle.TextAreaGutterFrame = TextureManager.GetTexture("ui/default/textareagutterframe", true);
            DefaultUIStyle.TextAreaGutterCornerSize = 15;

            #region Button styles
            DefaultUIStyle.ButtonStyle.Frame = TextureManager.GetTexture("ui/default/buttonframe", true);
            DefaultUIStyle.ButtonStyle.DownFrame = TextureManager.GetTexture("ui/default/buttonframedown", true);
            DefaultUIStyle.ButtonStyle.HoverOverlay = TextureManager.GetTexture("ui/default/buttonhover", true);
            DefaultUIStyle.ButtonStyle.FocusOverlay = TextureManager.GetTexture("ui/default/buttonfocus", true);
            DefaultUIStyle.ButtonStyle.DownOverlay = TextureManager.GetTexture("ui/default/buttonpress", true);
            DefaultUIStyle.ButtonStyle.CornerSize = 10;
            DefaultUIStyle.ButtonStyle.VerticalPadding = 20;
            DefaultUIStyle.ButtonStyle.HorizontalPadding = 20;
            #endregion

            DefaultUIStyle.ListViewStyle.CellHoverOverlay = null;
            DefaultUIStyle.ListViewStyle.SelectedCellHoverOverlay = null;
            DefaultUIStyle.ListViewStyle.SelectedCellFocusOverlay = TextureManager.GetTexture("ui/menus/custommatch_lobbyhighlight", true);
            DefaultUIStyle.ListViewStyle.SelectedCellFrame = TextureManager.GetTexture("ui/menus/custommatch_lobbyhighlight", true);

            DefaultUIStyle.ListViewStyle.RowFont = DefaultUIStyle.Fonts[(int)FontManager.GameFont.SnowstormRegular24];
            DefaultUIStyle.ListViewStyle.FocusedTextColor = GameTextColor;
            DefaultUIStyle.ListViewStyle.HoveredTextColor = ButtonHoverColor;

            // These loose textures are built as DataTexture objects from a path, while the style
            // textures above come from TextureManager.GetTexture.
            GuiLockIcon = new ArmadaData.DataTexture("ui/leadtofire/lock");
            MainMenuButtonBackground = new ArmadaData.DataTexture("ui/menus/main_buttonbg");
            LargeButtonPog = new ArmadaData.DataTexture("ui/menus/buttontab1_off");
            MediumButtonPog = new ArmadaData.DataTexture("ui/menus/buttontab2_off");
            SmallButtonPog = new ArmadaData.DataTexture("ui/menus/buttontab3_off");

            // Both lock pogs come from the same path, but they are two separate objects.
            LargeButtonLockPog = new ArmadaData.DataTexture("ui/menus/buttonlock");
            SmallButtonLockPog = new ArmadaData.DataTexture("ui/menus/buttonlock");
            LargeButtonPogHighlight = new ArmadaData.DataTexture("ui/menus/buttontab1_on");
            MediumButtonPogHighlight = new ArmadaData.DataTexture("ui/menus/buttontab2_on");
            SmallButtonPogHighlight = new ArmadaData.DataTexture("ui/menus/buttontab3_on");

            OptionSelectorPog = new ArmadaData.DataTexture("ui/menus/buttoncycler2_off");
            OptionSelectorPogHighlight = new ArmadaData.DataTexture("ui/menus/buttoncycler2_on");

            // Until this point both spacings read 0.
            ColumnSpacing = 10;
            RowSpacing = 10;

            // Hover and focus share the light gray box, so a hovered button and a focused button
            // look the same.
            SimpleButtonStyle.Frame = TextureManager.GetTexture("ui/basic/box_gray", true);
            SimpleButtonStyle.DownFrame = TextureManager.GetTexture("ui/basic/box_dark_gray", true);
            SimpleButtonStyle.HoverOverlay = TextureManager.GetTexture("ui/basic/box_light_gray", true);
            SimpleButtonStyle.FocusOverlay = TextureManager.GetTexture("ui/basic/box_light_gray", true);
            SimpleButtonStyle.CornerSize = 0;
            SimpleButtonStyle.HorizontalPadding = 5;
            SimpleButtonStyle.VerticalPadding = 5;

            // Copies the corner size of the default button style, which is 10 by this point. This
            // works only because the ButtonStyle.CornerSize assignment comes earlier in this
            // method; setting that value to 12 there gives the radio buttons 12, but changing it
            // after LoadContent does not reach this copy.
            SimpleRadioButtonStyle.CornerSize = DefaultUIStyle.ButtonStyle.CornerSize;
            SimpleRadioButtonStyle.FrameOffset = 0;
            // Multiplying a Color scales all four channels, alpha included: 255 × 0.6 = 153, so
            // the result is (153, 153, 153, 153), a translucent white in premultiplied form, while
            // pressed text stays fully opaque white.
            SimpleRadioButtonStyle.TextColor = Color.White * 0.6f;
            SimpleRadioButtonStyle.TextDownColor = Color.White;
            SimpleRadioButtonStyle.ButtonFrameLeft = TextureManager.GetTexture("ui/default/buttonframeleft", true);
            SimpleRadioButtonStyle.ButtonFrameMiddle = TextureManager.GetTexture("ui/default/buttonframemiddle", true);
            SimpleRadioButtonStyle.ButtonFrameRight = TextureManager.GetTexture("ui/default/buttonframeright", true);
            SimpleRadioButtonStyle.ButtonDownFrameLeft = TextureManager.GetTexture("ui/default/buttonframeleftdown", true);
            SimpleRadioButtonStyle.ButtonDownFrameMiddle = TextureManager.GetTexture("ui/default/buttonframemiddledown", true);
            SimpleRadioButtonStyle.ButtonDownFrameRight = TextureManager.GetTexture("ui/default/buttonframerightdown", true);

            TextBlockStyle.Font = DefaultUIStyle.Fonts[(int)FontManager.GameFont.SnowstormRegular24];
        }
        #endregion

        /// <summary>
        /// Stays true once Quit has been called, because no member here clears the flag.
        /// </summary>
        public bool isQuitting()
        {
            return _quitting;
        }

        /// <summary>
        /// Only sets the flag that isQuitting reports; it does no other work.
        /// </summary>
        public void Quit()
        {
            _quitting = true;
        }
    }
}
