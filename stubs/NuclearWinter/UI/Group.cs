// Stand-in for NuclearWinter's Group: a widget holding child widgets laid out by their own anchored rects.
using System;
using System.Collections.Generic;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace NuclearWinter.UI
{
    public class Group : Widget
    {
        public List<Widget> mlChildren = new List<Widget>();

        /// <summary>When set, the group's natural height follows its children.</summary>
        public bool HasDynamicHeight;

        /// <summary>A plain group only holds its children: the mouse goes through it to the widgets under it.
        /// Groups that take clicks of their own (panels, button hints) set CanHover.</summary>
        public Group( Screen _screen )
            : base( _screen )
        {
            CanHover = false;
        }

        //----------------------------------------------------------------------
        public virtual void AddChild( Widget _widget )
        {
            AddChild( _widget, mlChildren.Count );
        }

        public virtual void AddChild( Widget _widget, int _iIndex )
        {
            if( _widget.Parent is Group oldParent && oldParent != this )
            {
                oldParent.RemoveChild( _widget );
            }
            _widget.Parent = this;
            mlChildren.Insert( _iIndex, _widget );
            UpdateContentSize();
        }

        public virtual void RemoveChild( Widget _widget )
        {
            if( mlChildren.Remove( _widget ) )
            {
                Screen.OnWidgetRemoved( _widget );
                _widget.Parent = null;
                UpdateContentSize();
            }
        }

        public virtual void Clear()
        {
            foreach( Widget child in mlChildren )
            {
                Screen.OnWidgetRemoved( child );
                child.Parent = null;
            }
            mlChildren.Clear();
            UpdateContentSize();
        }

        public Widget GetChild( int _iIndex )
        {
            return mlChildren[_iIndex];
        }

        public virtual void Dispose()
        {
        }

        //----------------------------------------------------------------------
        protected internal override void UpdateContentSize()
        {
            if( HasDynamicHeight )
            {
                int iBottom = 0;
                foreach( Widget child in mlChildren )
                {
                    AnchoredRect rect = child.AnchoredRect;
                    int iHeight = rect.Height > 0 ? rect.Height : child.ContentHeight;
                    iBottom = System.Math.Max( iBottom, ( rect.Top ?? 0 ) + iHeight + ( rect.Bottom ?? 0 ) );
                }
                ContentHeight = iBottom + Padding.Vertical;
            }
            base.UpdateContentSize();
        }

        public override void DoLayout( Rectangle _containerRect )
        {
            base.DoLayout( _containerRect );
            UpdateButtonHintPositions();
            LayoutChildren();
        }

        /// <summary>Lays each child out inside the padded layout rect.</summary>
        protected virtual void LayoutChildren()
        {
            Rectangle inner = new Rectangle(
                LayoutRect.X + Padding.Left, LayoutRect.Y + Padding.Top,
                LayoutRect.Width - Padding.Horizontal, LayoutRect.Height - Padding.Vertical );

            foreach( Widget child in mlChildren.ToArray() )
            {
                child.DoLayout( inner );
            }
        }

        //----------------------------------------------------------------------
        // Button hints: one row of hint widgets, made on first use. Without a rect of its own the row
        // runs along the bottom of the group, _buttonHintLeftPadding in from the sides and
        // _buttonHintTopPadding plus the vertical offset up from the bottom edge. Start-anchored
        // hints follow one another from the row's start, End-anchored ones from its end; hidden
        // hints leave no gap.
        protected Group _buttonHints;
        protected int _buttonHintLeftPadding;
        protected int _buttonHintTopPadding;

        readonly Dictionary<Widget, Anchor> mdButtonHintAnchors = new Dictionary<Widget, Anchor>();
        bool mbButtonHintRectGiven;
        Orientation mButtonHintOrientation;
        int miButtonHintSpacing;
        int miButtonHintVerticalOffset;

        public Widget AddButtonHint( Widget hint, Anchor anchor = Anchor.Start, AnchoredRect rect = null, Orientation orientation = Orientation.Horizontal, int spacing = 10, int verticalOffset = 0 )
        {
            if( _buttonHints == null )
            {
                _buttonHints = new Group( Screen );
                AddChild( _buttonHints );
            }
            if( rect != null )
            {
                _buttonHints.AnchoredRect = rect;
                mbButtonHintRectGiven = true;
            }
            mButtonHintOrientation = orientation;
            miButtonHintSpacing = spacing;
            miButtonHintVerticalOffset = verticalOffset;

            mdButtonHintAnchors[hint] = anchor;
            _buttonHints.AddChild( hint );
            UpdateButtonHintPositions();
            return hint;
        }

        public void UpdateButtonHintPositions()
        {
            if( _buttonHints == null ) return;

            bool bHorizontal = mButtonHintOrientation == Orientation.Horizontal;
            int iStart = 0, iEnd = 0, iCross = 0;
            foreach( Widget hint in _buttonHints.mlChildren )
            {
                if( !hint.Visible ) continue;

                bool bEnd = mdButtonHintAnchors[hint] == Anchor.End;
                int? iFromStart = bEnd ? (int?)null : iStart;
                int? iFromEnd = bEnd ? iEnd : (int?)null;
                hint.AnchoredRect = bHorizontal
                    ? new AnchoredRect( iFromStart, 0, iFromEnd, null, hint.ContentWidth, hint.ContentHeight )
                    : new AnchoredRect( 0, iFromStart, null, iFromEnd, hint.ContentWidth, hint.ContentHeight );

                int iStep = ( bHorizontal ? hint.ContentWidth : hint.ContentHeight ) + miButtonHintSpacing;
                if( bEnd ) iEnd += iStep; else iStart += iStep;
                iCross = System.Math.Max( iCross, bHorizontal ? hint.ContentHeight : hint.ContentWidth );
            }

            if( !mbButtonHintRectGiven )
            {
                int iBottom = _buttonHintTopPadding + miButtonHintVerticalOffset;
                _buttonHints.AnchoredRect = bHorizontal
                    ? AnchoredRect.CreateBottomAnchored( _buttonHintLeftPadding, iBottom, _buttonHintLeftPadding, iCross )
                    : AnchoredRect.CreateBottomLeftAnchored( _buttonHintLeftPadding, iBottom, iCross, iStart + iEnd );
            }
        }

        public void ResetButtonHints()
        {
            if( _buttonHints == null ) return;

            _buttonHints.Clear();
            mdButtonHintAnchors.Clear();
        }

        /// <summary>A key the group's widgets leave goes to the button hints in the group, its own
        /// and those of the groups inside it, and to the groups inside it that take no focus (such
        /// as a hint a popup holds as a plain child); each hint answers only its own key.</summary>
        protected internal override bool OnKeyPress( Keys _key )
        {
            return OfferToButtonHints( hint => hint.OnKeyPress( _key ) ) || base.OnKeyPress( _key );
        }

        /// <summary>Likewise for gamepad buttons.</summary>
        protected internal override bool OnPadButtonPressed( Buttons _button, int _iGamepadIndex )
        {
            return OfferToButtonHints( hint => hint.OnPadButtonPressed( _button, _iGamepadIndex ) ) || base.OnPadButtonPressed( _button, _iGamepadIndex );
        }

        bool OfferToButtonHints( Func<Widget, bool> _offer )
        {
            if( !Visible ) return false;

            if( _buttonHints != null && _buttonHints.Visible )
            {
                foreach( Widget hint in _buttonHints.mlChildren.ToArray() )
                {
                    if( _offer( hint ) ) return true;
                }
            }

            foreach( Widget child in mlChildren.ToArray() )
            {
                if( child == _buttonHints || !( child is Group group ) || !child.Visible ) continue;
                if( group.CanFocus ? group.OfferToButtonHints( _offer ) : _offer( group ) ) return true;
            }
            return false;
        }

        //----------------------------------------------------------------------
        public override void Update( float _fElapsedTime )
        {
            foreach( Widget child in mlChildren.ToArray() )
            {
                child.Update( _fElapsedTime );
            }
        }

        public override void LoadContent()
        {
            foreach( Widget child in mlChildren.ToArray() )
            {
                child.LoadContent();
            }
        }

        public override void PreDraw( float _fElapsedTime )
        {
            foreach( Widget child in mlChildren.ToArray() )
            {
                if( child.Visible ) child.PreDraw( _fElapsedTime );
            }
        }

        public override void Draw()
        {
            foreach( Widget child in mlChildren.ToArray() )
            {
                if( child.Visible ) child.Draw();
            }
        }

        /// <summary>Per-frame input for popups and widgets that poll it; a plain group passes it to the groups inside it.</summary>
        public virtual void HandleInput( float _fElapsedTime )
        {
            foreach( Widget child in mlChildren.ToArray() )
            {
                ( child as Group )?.HandleInput( _fElapsedTime );
            }
        }

        //----------------------------------------------------------------------
        // Popup stack notifications, passed down to child groups
        public virtual void OnCovered()
        {
            foreach( Widget child in mlChildren.ToArray() )
            {
                ( child as Group )?.OnCovered();
            }
        }

        public virtual void OnUncovered()
        {
            foreach( Widget child in mlChildren.ToArray() )
            {
                ( child as Group )?.OnUncovered();
            }
        }

        //----------------------------------------------------------------------
        public override Widget HitTest( Point _point )
        {
            if( !Visible ) return null;

            for( int i = mlChildren.Count - 1; i >= 0; i-- )
            {
                Widget hit = mlChildren[i].HitTest( _point );
                if( hit != null ) return hit;
            }
            return base.HitTest( _point );
        }

        //----------------------------------------------------------------------
        // Focus navigation
        /// <summary>A group holding the focus without taking it itself hands it to its first focusable
        /// widget in that direction.</summary>
        protected internal override void OnPadMove( Direction _direction, int _iGamepadIndex )
        {
            if( !CanFocus )
            {
                Widget first = GetFirstFocusableDescendant( _direction, _iGamepadIndex );
                if( first != null )
                {
                    first.Focus( _iGamepadIndex );
                    return;
                }
            }
            base.OnPadMove( _direction, _iGamepadIndex );
        }

        public override Widget GetFirstFocusableDescendant( Direction _direction, int _iGamepadIndex )
        {
            if( !Visible ) return null;
            if( CanFocus ) return this;

            foreach( Widget child in OrderedForEntry( _direction ) )
            {
                Widget w = child.GetFirstFocusableDescendant( _direction, _iGamepadIndex );
                if( w != null ) return w;
            }
            return null;
        }

        /// <summary>Children sorted so that the first is the one met first when entering in that direction.</summary>
        List<Widget> OrderedForEntry( Direction _direction )
        {
            var children = new List<Widget>( mlChildren );
            switch( _direction )
            {
                case Direction.Down:  children.Sort( ( a, b ) => a.LayoutRect.Top.CompareTo( b.LayoutRect.Top ) ); break;
                case Direction.Up:    children.Sort( ( a, b ) => b.LayoutRect.Bottom.CompareTo( a.LayoutRect.Bottom ) ); break;
                case Direction.Right: children.Sort( ( a, b ) => a.LayoutRect.Left.CompareTo( b.LayoutRect.Left ) ); break;
                case Direction.Left:  children.Sort( ( a, b ) => b.LayoutRect.Right.CompareTo( a.LayoutRect.Right ) ); break;
            }
            return children;
        }

        /// <summary>The nearest focusable widget from the child in that direction, by layout position;
        /// when there is none here, the search goes on in the parent.</summary>
        public override Widget GetSibling( Direction _direction, Widget _child, int _iGamepadIndex )
        {
            Point from = _child.LayoutRect.Center;
            Widget best = null;
            float fBestDistance = float.MaxValue;

            foreach( Widget sibling in mlChildren )
            {
                if( sibling == _child || !sibling.Visible ) continue;

                Point to = sibling.LayoutRect.Center;
                int iMain, iCross;
                switch( _direction )
                {
                    case Direction.Up:    iMain = from.Y - to.Y; iCross = to.X - from.X; break;
                    case Direction.Down:  iMain = to.Y - from.Y; iCross = to.X - from.X; break;
                    case Direction.Left:  iMain = from.X - to.X; iCross = to.Y - from.Y; break;
                    default:              iMain = to.X - from.X; iCross = to.Y - from.Y; break;
                }
                if( iMain <= 0 ) continue;

                Widget focusable = sibling.GetFirstFocusableDescendant( _direction, _iGamepadIndex );
                if( focusable == null ) continue;

                // Straight-ahead widgets win over ones off to the side.
                float fDistance = iMain + 2f * System.Math.Abs( iCross );
                if( fDistance < fBestDistance )
                {
                    fBestDistance = fDistance;
                    best = focusable;
                }
            }

            if( best != null ) return best;
            return Parent != null ? Parent.GetSibling( _direction, this, _iGamepadIndex ) : null;
        }
    }
}
