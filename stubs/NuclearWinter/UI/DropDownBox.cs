// Stand-in for NuclearWinter's DropDownBox: shows the selected item and opens a list to pick another one.
using System;
using System.Collections.Generic;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace NuclearWinter.UI
{
    public class DropDownBox : Widget
    {
        //----------------------------------------------------------------------
        /// <summary>The caller's list itself: items it adds later show up too.</summary>
        public List<DropDownItem> Items { get; private set; }

        /// <summary>Set by the game without calling ChangeHandler.</summary>
        public int SelectedItemIndex;

        public DropDownItem SelectedItem
        {
            get { return ( SelectedItemIndex >= 0 && SelectedItemIndex < Items.Count ) ? Items[SelectedItemIndex] : null; }
        }

        /// <summary>Called whenever input picks an item, even the one already selected.</summary>
        public Action<DropDownBox> ChangeHandler;

        public bool IsOpen { get; private set; }

        int miHoveredIndex = -1;

        //----------------------------------------------------------------------
        public DropDownBox( Screen _screen, List<DropDownItem> _lItems, int _iSelectedIndex )
            : base( _screen )
        {
            Items = _lItems;
            SelectedItemIndex = _iSelectedIndex;
            CanFocus = true;
            ContentWidth = 300;
            ContentHeight = RowHeight;
        }

        //----------------------------------------------------------------------
        ListView.ListViewStyle ListStyle
        {
            get { return Screen.Style.DropDownStyle; }
        }

        int RowHeight
        {
            get { return ListStyle.RowHeight > 0 ? ListStyle.RowHeight : 40; }
        }

        UIFont Font
        {
            get { return ListStyle.RowFont ?? Screen.Style.LargeFont; }
        }

        Rectangle ListRect
        {
            get
            {
                int iHeight = Items.Count * RowHeight;
                int iY = LayoutRect.Bottom;
                if( iY + iHeight > Screen.Height && LayoutRect.Top - iHeight >= 0 )
                {
                    iY = LayoutRect.Top - iHeight;
                }
                return new Rectangle( LayoutRect.X, iY, LayoutRect.Width, iHeight );
            }
        }

        int ItemIndexAt( Point _point )
        {
            Rectangle list = ListRect;
            if( !list.Contains( _point ) ) return -1;
            return Math.Min( Items.Count - 1, ( _point.Y - list.Y ) / RowHeight );
        }

        void Open()
        {
            IsOpen = true;
            miHoveredIndex = SelectedItemIndex;
            if( !HasFocus ) Screen.Focus( this );
        }

        void Pick( int _iIndex )
        {
            IsOpen = false;
            if( _iIndex < 0 || _iIndex >= Items.Count ) return;

            SelectedItemIndex = _iIndex;
            if( ChangeHandler != null ) ChangeHandler( this );
        }

        //----------------------------------------------------------------------
        public override void Draw()
        {
            if( !Visible ) return;

            float fOpacity = GetDrawOpacity();
            Screen.DrawBox( ListStyle.ListViewFrame, LayoutRect, ListStyle.ListViewFrameCornerSize, Color.White * fOpacity );
            if( IsHovered && !IsOpen )
            {
                Screen.DrawBox( Screen.Style.DropDownBoxEntryHoverOverlay, LayoutRect, ListStyle.ListViewFrameCornerSize, Color.White * fOpacity );
            }

            int iArrowWidth = 0;
            Texture2D arrow = Screen.Style.DropDownArrow;
            if( arrow != null )
            {
                iArrowWidth = arrow.Width + ListStyle.CellHorizontalPadding;
                Screen.Game.Draw( arrow, new Vector2( LayoutRect.Right - ListStyle.CellHorizontalPadding - arrow.Width, LayoutRect.Center.Y - arrow.Height / 2 ), Color.White * fOpacity );
            }

            if( SelectedItem != null )
            {
                Rectangle textRect = new Rectangle( LayoutRect.X, LayoutRect.Y, LayoutRect.Width - iArrowWidth, LayoutRect.Height );
                DrawItemText( SelectedItem.Text, textRect, Screen.Style.DefaultTextColor * fOpacity );
            }

            if( IsOpen && !HasFocus ) DrawList();
        }

        /// <summary>The open list is drawn here, over every other widget of the screen.</summary>
        protected internal override void DrawFocused()
        {
            if( IsOpen )
            {
                DrawList();
            }
            else
            {
                Screen.DrawBox( Screen.Style.ButtonStyle.FocusOverlay, LayoutRect, ListStyle.ListViewFrameCornerSize, Color.White * GetDrawOpacity() );
            }
        }

        void DrawList()
        {
            float fOpacity = GetDrawOpacity();
            Rectangle list = ListRect;
            Screen.DrawBox( ListStyle.ListViewFrame, list, ListStyle.ListViewFrameCornerSize, Color.White * fOpacity );

            for( int i = 0; i < Items.Count; i++ )
            {
                Rectangle row = new Rectangle( list.X, list.Y + i * RowHeight, list.Width, RowHeight );
                bool bSelected = i == SelectedItemIndex;
                Texture2D frame = bSelected && ListStyle.SelectedCellFrame != null ? ListStyle.SelectedCellFrame : ListStyle.CellFrame;
                Screen.DrawBox( frame, row, ListStyle.CellCornerSize, Color.White * fOpacity );

                Color textColor = Screen.Style.DefaultTextColor;
                if( i == miHoveredIndex )
                {
                    Screen.DrawBox( HasFocus ? ListStyle.CellFocusOverlay ?? ListStyle.CellHoverOverlay : ListStyle.CellHoverOverlay, row, ListStyle.CellCornerSize, Color.White * fOpacity );
                    textColor = ListStyle.HoveredTextColor;
                }
                DrawItemText( Items[i].Text, row, textColor * fOpacity );
            }
        }

        void DrawItemText( string _strText, Rectangle _rect, Color _color )
        {
            UIFont font = Font;
            if( font == null || font.SpriteFont == null || string.IsNullOrEmpty( _strText ) ) return;

            Vector2 position = new Vector2( _rect.X + ListStyle.CellHorizontalPadding, _rect.Center.Y - font.LineSpacing / 2 + font.YOffset );
            Screen.Game.DrawString( font, _strText, position, _color );
        }

        //----------------------------------------------------------------------
        public override Widget HitTest( Point _point )
        {
            if( Visible && IsOpen && ListRect.Contains( _point ) ) return this;
            return base.HitTest( _point );
        }

        public override void OnMouseMove( Point _hitPoint )
        {
            if( IsOpen )
            {
                int iIndex = ItemIndexAt( _hitPoint );
                if( iIndex >= 0 ) miHoveredIndex = iIndex;
            }
        }

        protected internal override bool OnMouseDown( Point _hitPoint, int _iButton )
        {
            if( _iButton != Screen.Game.InputMgr.PrimaryMouseButton ) return false;

            if( !IsOpen )
            {
                Open();
            }
            else if( ListRect.Contains( _hitPoint ) )
            {
                Pick( ItemIndexAt( _hitPoint ) );
            }
            else
            {
                IsOpen = false;
            }
            return true;
        }

        protected internal override void OnBlur( int _iGamepadIndex )
        {
            IsOpen = false;
        }

        /// <summary>While open, up and down move through the items; otherwise they move the focus on.</summary>
        protected internal override void OnPadMove( Direction _direction, int _iGamepadIndex )
        {
            if( IsOpen && ( _direction == Direction.Up || _direction == Direction.Down ) )
            {
                int iDelta = _direction == Direction.Up ? -1 : 1;
                miHoveredIndex = MathHelper.Clamp( miHoveredIndex + iDelta, 0, Items.Count - 1 );
                return;
            }
            if( !IsOpen )
            {
                base.OnPadMove( _direction, _iGamepadIndex );
            }
        }

        protected internal override bool OnActivateDown()
        {
            return true;
        }

        /// <summary>Opens the list, or picks the highlighted item when it is open.</summary>
        protected internal override void OnActivateUp()
        {
            if( IsOpen )
            {
                Pick( miHoveredIndex );
            }
            else
            {
                Open();
            }
        }
    }
}
