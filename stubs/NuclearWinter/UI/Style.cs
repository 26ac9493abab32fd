// Stand-in for NuclearWinter's Style: the fonts, frame textures and sub-styles the widgets draw with.
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace NuclearWinter.UI
{
    public class Style
    {
        /// <summary>Named slots of <see cref="Fonts"/>, in the order the game fills them.</summary>
        public enum eFontType
        {
            e28Bold = 19
        }

        public class NotebookStyleT
        {
            public Texture2D Tab;
            public Texture2D TabFocus;
            public Texture2D ActiveTab;
            public Texture2D ActiveTabFocus;
            public Texture2D TabClose;
            public Texture2D TabCloseHover;
            public Texture2D TabCloseDown;
            public Texture2D UnreadTabMarker;
            public int TabCornerSize;
        }

        //----------------------------------------------------------------------
        // Fonts
        public UIFont[] Fonts;
        public UIFont SmallFont = new UIFont();
        public UIFont LargeFont = new UIFont();
        public UIFont ParagraphFont = new UIFont();
        public UIFont HeaderFont = new UIFont();

        //----------------------------------------------------------------------
        // General
        public Color DefaultTextColor = Color.White;
        public int DefaultButtonHeight = 60;
        public int PanelCornerSize = 10;

        public Texture2D PopupFrame;
        public int PopupFrameCornerSize;

        //----------------------------------------------------------------------
        // Sub-styles, created with the style so they can be filled in place
        public Button.ButtonStyle ButtonStyle = new Button.ButtonStyle();
        public ListView.ListViewStyle ListViewStyle = new ListView.ListViewStyle();
        public ListView.ListViewStyle DropDownStyle = new ListView.ListViewStyle();
        public NotebookStyleT NotebookStyle = new NotebookStyleT();

        //----------------------------------------------------------------------
        // Edit box / text area
        public int EditBoxCornerSize = 10;
        public Box EditBoxPadding = new Box( 10 );

        public Texture2D TextAreaFrame;
        public int TextAreaFrameCornerSize;
        public Texture2D TextAreaGutterFrame;
        public int TextAreaGutterCornerSize;
        public int TextAreaScissorOffset;

        //----------------------------------------------------------------------
        // Check box
        public Texture2D CheckBoxFrame;
        public Texture2D CheckBoxFrameHover;
        public Texture2D CheckBoxFocused;
        public Texture2D CheckBoxChecked;
        public Texture2D CheckBoxUnchecked;
        public Texture2D CheckBoxInconsistent;

        //----------------------------------------------------------------------
        // Slider
        public Texture2D SliderFrame;
        public Texture2D SliderButtonFrame;
        public Texture2D SliderButtonDownFrame;
        public Texture2D SliderButtonHoverOverlay;
        public Texture2D SliderButtonFocusOverlay;

        //----------------------------------------------------------------------
        // Scrollbar, drop-down box, splitter, progress bar
        public Texture2D VerticalScrollbar;
        public int VerticalScrollbarCornerSize;

        public Texture2D DropDownBoxEntryHoverOverlay;
        public Texture2D DropDownArrow;

        public Texture2D SplitterFrame;
        public Texture2D SplitterDragHandle;
        public Texture2D SplitterCollapseArrow;

        public Texture2D ProgressBarFrame;
        public int ProgressBarFrameCornerSize;
        public Texture2D ProgressBar;
        public int ProgressBarCornerSize;
    }
}
