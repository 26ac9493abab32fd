// Stand-in for NuclearWinter's Scrollbar: the vertical scroll state and bar of panels, list views and text areas.
using System;

using Microsoft.Xna.Framework;

namespace NuclearWinter.UI
{
    public class Scrollbar : Widget
    {
        /// <summary>Scroll offset in pixels the view is heading to.</summary>
        public int Offset;

        /// <summary>Offset eased towards <see cref="Offset"/>; views draw their content with it.</summary>
        public float LerpOffset;

        /// <summary>Largest offset: content height less view height.</summary>
        public int Max { get; private set; }

        /// <summary>Keeps the view on its last line while the content grows.</summary>
        public bool ScrollToBottom;

        /// <summary>Horizontal shift of the drawn bar from the view's right edge.</summary>
        public int ScrollXOffset;

        int miContentHeight;

        //----------------------------------------------------------------------
        public Scrollbar( Screen _screen )
            : base( _screen )
        {
            CanHover = false;
        }

        /// <summary>Lays the bar over a view rectangle that shows part of a content of that height.</summary>
        public void DoLayout( Rectangle _viewRect, int _iContentHeight )
        {
            bool bWasAtBottom = Offset >= Max;

            LayoutRect = _viewRect;
            HitBox = Rectangle.Empty;
            miContentHeight = _iContentHeight;
            Max = Math.Max( 0, _iContentHeight - _viewRect.Height );

            if( ScrollToBottom && bWasAtBottom )
            {
                Offset = Max;
            }
            Offset = MathHelper.Clamp( Offset, 0, Max );
        }

        /// <summary>Scrolls just enough to show that row of a list of evenly tall rows.</summary>
        public void AutoScrollToSelectedRow( int _iSelectedRow, int _iRowCount )
        {
            if( _iRowCount <= 0 || _iSelectedRow < 0 ) return;

            int iRowHeight = miContentHeight / _iRowCount;
            int iRowTop = _iSelectedRow * iRowHeight;

            if( iRowTop < Offset )
            {
                Offset = iRowTop;
            }
            else if( iRowTop + iRowHeight > Offset + LayoutRect.Height )
            {
                Offset = iRowTop + iRowHeight - LayoutRect.Height;
            }
            Offset = MathHelper.Clamp( Offset, 0, Max );
        }

        /// <summary>Moves the offset by a mouse wheel delta; returns whether it moved.</summary>
        internal bool Scroll( int _iWheelDelta, int _iStep )
        {
            int iPrevious = Offset;
            Offset = MathHelper.Clamp( Offset - Math.Sign( _iWheelDelta ) * _iStep, 0, Max );
            return Offset != iPrevious;
        }

        //----------------------------------------------------------------------
        public override void Update( float _fElapsedTime )
        {
            float fAmount = Math.Min( 1f, _fElapsedTime * 15f );
            LerpOffset = MathHelper.Lerp( LerpOffset, Offset, fAmount );
            if( Math.Abs( LerpOffset - Offset ) < 0.5f )
            {
                LerpOffset = Offset;
            }
        }

        public override void Draw()
        {
            if( !Visible || Max <= 0 || Screen.Style.VerticalScrollbar == null ) return;

            int iBarWidth = Screen.Style.VerticalScrollbar.Width;
            int iBarHeight = Math.Max( iBarWidth, LayoutRect.Height * LayoutRect.Height / Math.Max( 1, miContentHeight ) );
            int iBarY = LayoutRect.Y + (int)( ( LayoutRect.Height - iBarHeight ) * ( LerpOffset / Max ) );

            Rectangle bar = new Rectangle( LayoutRect.Right - iBarWidth + ScrollXOffset, iBarY, iBarWidth, iBarHeight );
            Screen.DrawBox( Screen.Style.VerticalScrollbar, bar, Screen.Style.VerticalScrollbarCornerSize, Color.White * GetDrawOpacity() );
        }
    }
}
