// Stand-in for NuclearWinter's ListView: a scrolling table of rows and columns with hover, focus, selection and validation.
using System;
using System.Collections.Generic;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace NuclearWinter.UI
{
    /// <summary>
    /// Keeps columns and rows in lists, lays out the header labels and a scrollbar over the row
    /// area, and draws the rows that fall inside that area clipped to it, with a frame and any
    /// hover or focus overlay per cell, or one frame across the row when columns are merged. A
    /// point maps to a row by adding the scroll offset and dividing by row height plus spacing; the
    /// gap between rows gives null. A click selects and focuses a row, and arrow keys or pad up and
    /// down move the selection through SelectIndex, which scrolls to the row and calls
    /// SelectHandler. A double click on the selected row, or activation while a row is selected,
    /// calls ValidateHandler. Update clears a selected, focused or hovered row that has left Rows,
    /// and DrawRow sets each cell's width, height, alignment and colour just before the cell draws
    /// itself.
    /// </summary>
    public class ListView : Widget
    {
        /// <summary>Sizes, frames, overlays and colours of a list view (also used by drop-down lists).</summary>
        public class ListViewStyle
        {
            public Texture2D ListViewFrame;
            public int ListViewFrameCornerSize;

            public Texture2D ColumnHeaderFrame;

            public UIFont RowFont;
            public int RowHeight = 40;
            public int RowSpacing;

            public Texture2D CellFrame;
            public Texture2D SelectedCellFrame;
            public int CellCornerSize;
            public int CellHorizontalPadding = 10;

            public Texture2D CellHoverOverlay;
            public Texture2D SelectedCellHoverOverlay;
            public Color CellHoverOverlayColor = Color.White;

            public Texture2D CellFocusOverlay;
            public Texture2D SelectedCellFocusOverlay;
            public Color CellFocusOverlayColor = Color.White;

            public Color HoveredTextColor = Color.White;
            public Color FocusedTextColor = Color.White;

            public int NewRowFrameCornerSize;
            public int IndicatorHorizontalSpacing;
            public int IndicatorVerticalPadding;

            internal ListViewStyle Clone()
            {
                return (ListViewStyle)MemberwiseClone();
            }
        }

        //----------------------------------------------------------------------
        public List<ListViewColumn> Columns { get; private set; }
        public List<ListViewRow> Rows { get; private set; }

        /// <summary>A copy of the screen's list style unless set, so changing its fields touches this list only.</summary>
        public ListViewStyle Style;

        public Color TextColor;

        public bool DisplayColumnHeaders = true;

        /// <summary>Draws one frame across a whole row instead of one frame per cell.</summary>
        public bool MergeColumns;

        /// <summary>Draws the focus overlay on the focused row while the list has the focus.</summary>
        public bool ShowFocusedHighlight = true;

        public ListViewRow SelectedRow;
        public ListViewRow FocusedRow;
        ListViewRow mHoveredRow;

        /// <summary>Called when input selects a row.</summary>
        public Action<ListView> SelectHandler;

        /// <summary>Called when a row is confirmed: double click, Enter or the A button.</summary>
        public Action<ListView> ValidateHandler;

        public Scrollbar Scrollbar { get; private set; }

        //----------------------------------------------------------------------
        public ListView( Screen _screen )
            : base( _screen )
        {
            Columns = new List<ListViewColumn>();
            Rows = new List<ListViewRow>();
            Style = _screen.Style.ListViewStyle.Clone();
            TextColor = _screen.Style.DefaultTextColor;
            Scrollbar = new Scrollbar( _screen );
            Scrollbar.Parent = this;
            CanFocus = true;
        }

        public void AddColumn( string _strText, Color _color, int _iWidth, Anchor _anchor = Anchor.Start )
        {
            Columns.Add( new ListViewColumn( this, _strText, _color, _iWidth, _anchor ) );
            UpdateContentSize();
        }

        /// <summary>Adds a row of text cells, one per string; the list of strings can be reused afterwards.</summary>
        public void AddRow( List<string> _lCellTexts )
        {
            ListViewCell[] cells = new ListViewCell[_lCellTexts.Count];
            for( int i = 0; i < cells.Length; i++ )
            {
                cells[i] = new ListViewTextCell( this, _lCellTexts[i] );
            }
            Rows.Add( new ListViewRow( cells, null ) );
        }

        //----------------------------------------------------------------------
        int RowStride
        {
            get { return Style.RowHeight + Style.RowSpacing; }
        }

        int HeaderHeight
        {
            get { return DisplayColumnHeaders ? Style.RowHeight : 0; }
        }

        Rectangle RowsRect
        {
            get
            {
                return new Rectangle( LayoutRect.X + Padding.Left, LayoutRect.Y + Padding.Top + HeaderHeight,
                    LayoutRect.Width - Padding.Horizontal, LayoutRect.Height - Padding.Vertical - HeaderHeight );
            }
        }

        Rectangle GetRowRect( int _iRow )
        {
            Rectangle rows = RowsRect;
            return new Rectangle( rows.X, rows.Y + _iRow * RowStride - (int)Scrollbar.LerpOffset, rows.Width, Style.RowHeight );
        }

        ListViewRow RowAt( Point _point )
        {
            Rectangle rows = RowsRect;
            if( !rows.Contains( _point ) ) return null;

            int iOffset = _point.Y - rows.Y + (int)Scrollbar.LerpOffset;
            int iIndex = iOffset / RowStride;
            if( iIndex < 0 || iIndex >= Rows.Count || iOffset % RowStride >= Style.RowHeight ) return null;
            return Rows[iIndex];
        }

        protected internal override void UpdateContentSize()
        {
            if( Columns == null ) return;

            int iWidth = 0;
            foreach( ListViewColumn column in Columns )
            {
                iWidth += column.Width;
            }
            ContentWidth = iWidth + Padding.Horizontal;
            ContentHeight = HeaderHeight + Rows.Count * RowStride + Padding.Vertical;
            base.UpdateContentSize();
        }

        public override void DoLayout( Rectangle _containerRect )
        {
            base.DoLayout( _containerRect );

            int iX = LayoutRect.X + Padding.Left;
            foreach( ListViewColumn column in Columns )
            {
                column.Label.DoLayout( new Rectangle( iX + Style.CellHorizontalPadding, LayoutRect.Y + Padding.Top, column.Width - Style.CellHorizontalPadding * 2, HeaderHeight ) );
                iX += column.Width;
            }

            Scrollbar.DoLayout( RowsRect, Rows.Count * RowStride - Style.RowSpacing );
        }

        //----------------------------------------------------------------------
        public override void Update( float _fElapsedTime )
        {
            if( SelectedRow != null && !Rows.Contains( SelectedRow ) ) SelectedRow = null;
            if( FocusedRow != null && !Rows.Contains( FocusedRow ) ) FocusedRow = null;
            if( mHoveredRow != null && !Rows.Contains( mHoveredRow ) ) mHoveredRow = null;

            Scrollbar.Update( _fElapsedTime );
        }

        public override void Draw()
        {
            if( !Visible ) return;

            float fOpacity = GetDrawOpacity();
            Screen.DrawBox( Style.ListViewFrame, LayoutRect, Style.ListViewFrameCornerSize, Color.White * fOpacity );

            if( DisplayColumnHeaders )
            {
                int iX = LayoutRect.X + Padding.Left;
                foreach( ListViewColumn column in Columns )
                {
                    Screen.DrawBox( Style.ColumnHeaderFrame, new Rectangle( iX, LayoutRect.Y + Padding.Top, column.Width, HeaderHeight ), Style.CellCornerSize, Color.White * fOpacity );
                    column.Label.Draw();
                    iX += column.Width;
                }
            }

            Rectangle rows = RowsRect;
            Screen.PushScissorRectangle( rows );

            for( int i = 0; i < Rows.Count; i++ )
            {
                Rectangle rowRect = GetRowRect( i );
                if( rowRect.Bottom < rows.Top ) continue;
                if( rowRect.Top > rows.Bottom ) break;

                DrawRow( Rows[i], rowRect, fOpacity );
            }

            Screen.PopScissorRectangle();

            Scrollbar.Draw();
        }

        void DrawRow( ListViewRow _row, Rectangle _rowRect, float _fOpacity )
        {
            bool bSelected = _row == SelectedRow;
            bool bHovered = _row == mHoveredRow && CanHover;
            bool bFocused = _row == FocusedRow && HasFocus && ShowFocusedHighlight;

            Texture2D frame = bSelected && Style.SelectedCellFrame != null ? Style.SelectedCellFrame : Style.CellFrame;
            Texture2D hover = bSelected ? Style.SelectedCellHoverOverlay : Style.CellHoverOverlay;
            Texture2D focus = bSelected ? Style.SelectedCellFocusOverlay : Style.CellFocusOverlay;

            Color textColor = TextColor;
            if( bHovered ) textColor = Style.HoveredTextColor;
            if( bFocused ) textColor = Style.FocusedTextColor;

            int iX = _rowRect.X;
            for( int iColumn = 0; iColumn < Columns.Count; iColumn++ )
            {
                ListViewColumn column = Columns[iColumn];
                int iWidth = MergeColumns ? _rowRect.Width : column.Width;
                if( MergeColumns && iColumn > 0 ) break;

                Rectangle cellRect = new Rectangle( iX, _rowRect.Y, iWidth, _rowRect.Height );
                Screen.DrawBox( frame, cellRect, Style.CellCornerSize, Color.White * _fOpacity );
                if( bHovered ) Screen.DrawBox( hover, cellRect, Style.CellCornerSize, Style.CellHoverOverlayColor * _fOpacity );
                if( bFocused ) Screen.DrawBox( focus, cellRect, Style.CellCornerSize, Style.CellFocusOverlayColor * _fOpacity );
                iX += iWidth;
            }

            iX = _rowRect.X;
            for( int iColumn = 0; iColumn < _row.Cells.Length && iColumn < Columns.Count; iColumn++ )
            {
                ListViewColumn column = Columns[iColumn];
                ListViewCell cell = _row.Cells[iColumn];
                if( cell != null )
                {
                    cell.miWidth = column.Width;
                    cell.miHeight = Style.RowHeight;
                    cell.mAnchor = column.Anchor;
                    cell.mColor = textColor * _fOpacity;
                    cell.Draw( new Point( iX, _rowRect.Y ) );
                }
                iX += column.Width;
            }
        }

        /// <summary>Draws the selected-row frame over a row, for screens that draw it between their own layers.</summary>
        public void DrawRowHighlight( ListViewRow _row, Texture2D _frame = null )
        {
            int iIndex = Rows.IndexOf( _row );
            if( iIndex < 0 ) return;

            Rectangle rowRect = GetRowRect( iIndex );
            Screen.PushScissorRectangle( RowsRect );
            Screen.DrawBox( _frame ?? Style.SelectedCellFrame ?? Style.SelectedCellFocusOverlay, rowRect, Style.CellCornerSize, Color.White * GetDrawOpacity() );
            Screen.PopScissorRectangle();
        }

        //----------------------------------------------------------------------
        void SelectIndex( int _iIndex )
        {
            if( _iIndex < 0 || _iIndex >= Rows.Count ) return;

            SelectedRow = FocusedRow = Rows[_iIndex];
            Scrollbar.AutoScrollToSelectedRow( _iIndex, Rows.Count );
            if( SelectHandler != null ) SelectHandler( this );
        }

        /// <summary>Moves the selection one row up or down; false at either end.</summary>
        bool MoveSelection( int _iDelta )
        {
            int iIndex = Rows.IndexOf( FocusedRow ?? SelectedRow );
            int iNext = iIndex < 0 ? 0 : iIndex + _iDelta;
            if( iNext < 0 || iNext >= Rows.Count ) return false;

            SelectIndex( iNext );
            return true;
        }

        protected internal override void OnFocus( int _iGamepadIndex )
        {
            if( FocusedRow == null ) FocusedRow = SelectedRow ?? ( Rows.Count > 0 ? Rows[0] : null );
        }

        public override void OnMouseMove( Point _hitPoint )
        {
            mHoveredRow = RowAt( _hitPoint );
        }

        public override void OnMouseEnter( Point _hitPoint )
        {
            mHoveredRow = RowAt( _hitPoint );
        }

        public override void OnMouseOut( Point _hitPoint )
        {
            mHoveredRow = null;
        }

        protected internal override bool OnMouseDown( Point _hitPoint, int _iButton )
        {
            if( _iButton != Screen.Game.InputMgr.PrimaryMouseButton ) return false;

            ListViewRow row = RowAt( _hitPoint );
            if( row == null ) return false;

            if( CanFocus && !HasFocus ) Screen.Focus( this );
            SelectIndex( Rows.IndexOf( row ) );
            return true;
        }

        protected internal override bool OnMouseDoubleClick( Point _hitPoint )
        {
            ListViewRow row = RowAt( _hitPoint );
            if( row == null || row != SelectedRow ) return false;

            if( ValidateHandler != null ) ValidateHandler( this );
            return true;
        }

        protected internal override void OnMouseWheel( Point _hitPoint, int _iDelta )
        {
            if( !Scrollbar.Scroll( _iDelta, RowStride ) )
            {
                base.OnMouseWheel( _hitPoint, _iDelta );
            }
        }

        protected internal override void OnPadMove( Direction _direction, int _iGamepadIndex )
        {
            if( _direction == Direction.Up && MoveSelection( -1 ) ) return;
            if( _direction == Direction.Down && MoveSelection( 1 ) ) return;
            base.OnPadMove( _direction, _iGamepadIndex );
        }

        protected internal override bool OnKeyPress( Keys _key )
        {
            if( _key == Keys.Up ) return MoveSelection( -1 );
            if( _key == Keys.Down ) return MoveSelection( 1 );
            return base.OnKeyPress( _key );
        }

        protected internal override bool OnActivateDown()
        {
            return SelectedRow != null;
        }

        protected internal override void OnActivateUp()
        {
            if( SelectedRow != null && ValidateHandler != null ) ValidateHandler( this );
        }
    }

    //--------------------------------------------------------------------------
    /// <summary>A column of a list view: its header label, width and text alignment.</summary>
    public class ListViewColumn
    {
        public Label Label { get; private set; }
        public int Width;
        public Anchor Anchor;

        internal ListViewColumn( ListView _view, string _strText, Color _color, int _iWidth, Anchor _anchor )
        {
            Label = new Label( _view.Screen, _strText, _anchor, _color );
            Label.Parent = _view;
            Width = _iWidth;
            Anchor = _anchor;
        }
    }

    /// <summary>A row of a list view: one cell per column and the value it stands for.</summary>
    public class ListViewRow
    {
        public ListViewCell[] Cells;
        public object Tag;

        public ListViewRow( ListViewCell[] _cells, object _tag )
        {
            Cells = _cells;
            Tag = _tag;
        }
    }

    /// <summary>A cell of a list view row; the list sets its size, alignment and colour before drawing it.</summary>
    public abstract class ListViewCell
    {
        protected ListView mView;
        public string Text;

        internal int miWidth;
        internal int miHeight;
        internal Anchor mAnchor;
        internal Color mColor = Color.White;

        protected ListViewCell( ListView _view, string _strText )
        {
            mView = _view;
            Text = _strText;
        }

        /// <summary>Draws the cell with its top-left corner at a point.</summary>
        protected internal abstract void Draw( Point _location );

        /// <summary>X of content that wide, placed in the cell by the column's alignment.</summary>
        internal int AlignX( Point _location, int _iContentWidth )
        {
            int iPadding = mView.Style.CellHorizontalPadding;
            switch( mAnchor )
            {
                case Anchor.Center: return _location.X + ( miWidth - _iContentWidth ) / 2;
                case Anchor.End:    return _location.X + miWidth - iPadding - _iContentWidth;
                default:            return _location.X + iPadding;
            }
        }
    }

    public class ListViewTextCell : ListViewCell
    {
        public ListViewTextCell( ListView _view, string _strText )
            : base( _view, _strText )
        {
        }

        string mstrShown;
        Tuple<string, int, UIFont> mShownFor;

        /// <summary>Text too wide for its column is cut and ends with "...", as a label's is.</summary>
        protected internal override void Draw( Point _location )
        {
            UIFont font = mView.Style.RowFont ?? mView.Screen.Style.ParagraphFont;
            if( font == null || font.SpriteFont == null || string.IsNullOrEmpty( Text ) ) return;

            var key = Tuple.Create( Text, miWidth, font );
            if( !key.Equals( mShownFor ) )
            {
                mShownFor = key;
                mstrShown = Text;
                int iRoom = miWidth - 2 * mView.Style.CellHorizontalPadding;
                for( int iLength = Text.Length; iLength > 0 && font.MeasureString( mstrShown ).X > iRoom; iLength-- )
                {
                    mstrShown = Text.Substring( 0, iLength - 1 ).TrimEnd() + "...";
                }
            }

            int iX = AlignX( _location, (int)font.MeasureString( mstrShown ).X );
            int iY = _location.Y + ( miHeight - font.LineSpacing ) / 2 + font.YOffset;
            mView.Screen.Game.DrawString( font, mstrShown, new Vector2( iX, iY ), mColor );
        }
    }

    public class ListViewImageCell : ListViewCell
    {
        protected Texture2D mTexture;

        /// <summary>Height the image is scaled to; 0 keeps its own size.</summary>
        readonly int miForcedHeight;

        public virtual Texture2D Image
        {
            get { return mTexture; }
            set { mTexture = value; }
        }

        public ListViewImageCell( ListView _view, Texture2D _image, int _iForcedHeight = 0 )
            : base( _view, null )
        {
            mTexture = _image;
            miForcedHeight = _iForcedHeight;
        }

        protected internal override void Draw( Point _location )
        {
            Texture2D image = Image;
            if( image == null ) return;

            int iHeight = miForcedHeight > 0 ? miForcedHeight : image.Height;
            int iWidth = image.Width * iHeight / Math.Max( 1, image.Height );
            int iX = AlignX( _location, iWidth );
            int iY = _location.Y + ( miHeight - iHeight ) / 2;
            mView.Screen.Game.Draw( image, new Rectangle( iX, iY, iWidth, iHeight ), Color.White * ( mColor.A / 255f ) );
        }
    }
}
