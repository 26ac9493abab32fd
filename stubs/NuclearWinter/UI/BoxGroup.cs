// Stand-in for NuclearWinter's BoxGroup: a group stacking its children in a row or a column.
using System;

using Microsoft.Xna.Framework;

namespace NuclearWinter.UI
{
    public class BoxGroup : Group
    {
        protected Orientation mOrientation;
        protected int miSpacing;
        protected Anchor mContentAnchor;

        public BoxGroup( Screen _screen, Orientation _orientation, int _iSpacing = 0, Anchor _contentAnchor = Anchor.Start )
            : base( _screen )
        {
            mOrientation = _orientation;
            miSpacing = _iSpacing;
            mContentAnchor = _contentAnchor;
        }

        /// <summary>Natural size: the children's sizes plus spacing along the stack, the largest across it.</summary>
        protected internal override void UpdateContentSize()
        {
            int iMain = 0;
            int iCross = 0;
            int iCount = 0;
            foreach( Widget child in mlChildren )
            {
                iMain += Extent( child );
                iCross = Math.Max( iCross, mOrientation == Orientation.Horizontal ? child.ContentHeight : child.ContentWidth );
                iCount++;
            }
            if( iCount > 1 ) iMain += miSpacing * ( iCount - 1 );

            if( mOrientation == Orientation.Horizontal )
            {
                ContentWidth = iMain + Padding.Horizontal;
                ContentHeight = iCross + Padding.Vertical;
            }
            else
            {
                ContentWidth = iCross + Padding.Horizontal;
                ContentHeight = iMain + Padding.Vertical;
            }

            if( Parent != null ) Parent.UpdateContentSize();
        }

        /// <summary>A child's extent along the stack: the size its rect fixes, else its natural size.</summary>
        int Extent( Widget _child )
        {
            AnchoredRect rect = _child.AnchoredRect;
            if( mOrientation == Orientation.Horizontal )
            {
                return ( rect != null && !( rect.Left.HasValue && rect.Right.HasValue ) && rect.Width > 0 ) ? rect.Width : _child.ContentWidth;
            }
            return ( rect != null && !( rect.Top.HasValue && rect.Bottom.HasValue ) && rect.Height > 0 ) ? rect.Height : _child.ContentHeight;
        }

        /// <summary>Children follow one another along the stack and fill the padded rect across it;
        /// the content anchor places the whole run.</summary>
        protected override void LayoutChildren()
        {
            Rectangle inner = new Rectangle(
                LayoutRect.X + Padding.Left, LayoutRect.Y + Padding.Top,
                LayoutRect.Width - Padding.Horizontal, LayoutRect.Height - Padding.Vertical );

            bool bHorizontal = mOrientation == Orientation.Horizontal;
            int iTotal = 0;
            int iCount = 0;
            foreach( Widget child in mlChildren )
            {
                iTotal += Extent( child );
                iCount++;
            }
            if( iCount > 1 ) iTotal += miSpacing * ( iCount - 1 );

            int iAvailable = bHorizontal ? inner.Width : inner.Height;
            int iStart = bHorizontal ? inner.X : inner.Y;
            switch( mContentAnchor )
            {
                case Anchor.Center: iStart += ( iAvailable - iTotal ) / 2; break;
                case Anchor.End: iStart += iAvailable - iTotal; break;
            }

            int iPos = iStart;
            foreach( Widget child in mlChildren.ToArray() )
            {
                if( bHorizontal )
                {
                    child.DoLayout( new Rectangle( iPos, inner.Y, Extent( child ), inner.Height ) );
                    iPos += Extent( child ) + miSpacing;
                }
                else
                {
                    child.DoLayout( new Rectangle( inner.X, iPos, inner.Width, Extent( child ) ) );
                    iPos += Extent( child ) + miSpacing;
                }
            }
        }

        /// <summary>Along the stack, the next child that can take the focus; across it, the parent decides.</summary>
        public override Widget GetSibling( Direction _direction, Widget _child, int _iGamepadIndex )
        {
            bool bAlong = ( mOrientation == Orientation.Horizontal )
                ? ( _direction == Direction.Left || _direction == Direction.Right )
                : ( _direction == Direction.Up || _direction == Direction.Down );

            if( bAlong )
            {
                int iStep = ( _direction == Direction.Left || _direction == Direction.Up ) ? -1 : 1;
                for( int i = mlChildren.IndexOf( _child ) + iStep; i >= 0 && i < mlChildren.Count; i += iStep )
                {
                    Widget w = mlChildren[i].GetFirstFocusableDescendant( _direction, _iGamepadIndex );
                    if( w != null ) return w;
                }
            }

            return Parent != null ? Parent.GetSibling( _direction, this, _iGamepadIndex ) : null;
        }

        public override Widget GetFirstFocusableDescendant( Direction _direction, int _iGamepadIndex )
        {
            if( !Visible ) return null;
            if( CanFocus ) return this;

            // Entering from below or the right starts at the last child of the stack.
            bool bReverse = ( mOrientation == Orientation.Vertical && _direction == Direction.Up )
                         || ( mOrientation == Orientation.Horizontal && _direction == Direction.Left );
            for( int k = 0; k < mlChildren.Count; k++ )
            {
                Widget child = mlChildren[bReverse ? mlChildren.Count - 1 - k : k];
                Widget w = child.GetFirstFocusableDescendant( _direction, _iGamepadIndex );
                if( w != null ) return w;
            }
            return null;
        }
    }
}
