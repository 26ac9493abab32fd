// Stand-in for NuclearWinter's Widget: the base of every UI element (layout, focus, hover, input hooks).
using System;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace NuclearWinter.UI
{
    public class Widget
    {
        //----------------------------------------------------------------------
        public Screen Screen { get; private set; }
        public Widget Parent { get; internal set; }

        /// <summary>Where the widget sits inside its parent's layout rectangle.</summary>
        public AnchoredRect AnchoredRect { get; set; }

        /// <summary>Absolute rectangle computed by the last DoLayout.</summary>
        public Rectangle LayoutRect;

        /// <summary>Area that takes mouse input; DoLayout resets it to LayoutRect.</summary>
        public Rectangle HitBox;

        /// <summary>Natural size, kept up to date by UpdateContentSize.</summary>
        public int ContentWidth { get; set; }
        public int ContentHeight { get; set; }

        /// <summary>Size the owner asks for; free for the game's own layout code.</summary>
        public int Width { get; set; }
        public int Height { get; set; }

        bool mbVisible = true;
        public virtual bool Visible
        {
            get { return mbVisible; }
            set { mbVisible = value; }
        }

        /// <summary>Own opacity, 0 to 1; tweened by reflection, so it stays a public settable member.</summary>
        public float Opacity { get; set; } = 1f;

        public bool CanFocus { get; set; }
        public bool CanHover { get; set; } = true;

        public object Tag { get; set; }

        Box mPadding;
        public Box Padding
        {
            get { return mPadding; }
            set { mPadding = value; UpdateContentSize(); }
        }

        public Box Margin { get; set; }

        //----------------------------------------------------------------------
        public Widget( Screen _screen )
            : this( _screen, AnchoredRect.CreateFull() )
        {
        }

        public Widget( Screen _screen, AnchoredRect _anchoredRect )
        {
            Screen = _screen;
            AnchoredRect = _anchoredRect;
        }

        //----------------------------------------------------------------------
        /// <summary>The gamepad index of the player the menus answer to.</summary>
        public int PlayerInCharge
        {
            get { return (int)( Screen.Game.PlayerInCharge ?? PlayerIndex.One ); }
        }

        public bool HasFocus
        {
            get { return Array.IndexOf( Screen.FocusedWidget, this ) >= 0; }
        }

        public bool IsHovered
        {
            get { return Screen.HoveredWidget == this; }
        }

        /// <summary>Own opacity times every ancestor's.</summary>
        public float GetDrawOpacity()
        {
            return Parent != null ? Opacity * Parent.GetDrawOpacity() : Opacity;
        }

        /// <summary>True when this widget and every ancestor are visible.</summary>
        internal bool IsShown()
        {
            for( Widget w = this; w != null; w = w.Parent )
            {
                if( !w.Visible ) return false;
            }
            return true;
        }

        public void Focus()
        {
            Screen.Focus( this );
        }

        public void Focus( int _iGamepadIndex )
        {
            Screen.Focus( this, _iGamepadIndex );
        }

        //----------------------------------------------------------------------
        // Layout
        public virtual void DoLayout( Rectangle _containerRect )
        {
            LayoutRect = AnchoredRect.Resolve( _containerRect );
            HitBox = LayoutRect;
        }

        /// <summary>Recomputes ContentWidth/ContentHeight and lets the parent follow.</summary>
        protected internal virtual void UpdateContentSize()
        {
            if( Parent != null )
            {
                Parent.UpdateContentSize();
            }
        }

        //----------------------------------------------------------------------
        // Frame
        public virtual void LoadContent()
        {
        }

        public virtual void Update( float _fElapsedTime )
        {
        }

        public virtual void PreDraw( float _fElapsedTime )
        {
        }

        public virtual void Draw()
        {
        }

        /// <summary>Drawn by the screen over everything else for each focused widget.</summary>
        protected internal virtual void DrawFocused()
        {
        }

        //----------------------------------------------------------------------
        // Focus navigation
        public virtual Widget GetFirstFocusableDescendant( Direction _direction, int _iGamepadIndex )
        {
            return ( CanFocus && Visible ) ? this : null;
        }

        public virtual Widget GetSibling( Direction _direction, Widget _child, int _iGamepadIndex )
        {
            return Parent != null ? Parent.GetSibling( _direction, this, _iGamepadIndex ) : null;
        }

        protected internal virtual void OnFocus( int _iGamepadIndex )
        {
        }

        protected internal virtual void OnBlur( int _iGamepadIndex )
        {
        }

        /// <summary>Moves the focus to the nearest focusable widget in that direction.</summary>
        protected internal virtual void OnPadMove( Direction _direction, int _iGamepadIndex )
        {
            if( Parent == null ) return;

            Widget sibling = Parent.GetSibling( _direction, this, _iGamepadIndex );
            if( sibling != null )
            {
                sibling.Focus( _iGamepadIndex );
            }
        }

        //----------------------------------------------------------------------
        // Mouse
        public virtual Widget HitTest( Point _point )
        {
            return ( Visible && CanHover && HitBox.Contains( _point ) ) ? this : null;
        }

        public virtual void OnMouseEnter( Point _hitPoint )
        {
        }

        public virtual void OnMouseOut( Point _hitPoint )
        {
        }

        public virtual void OnMouseMove( Point _hitPoint )
        {
        }

        /// <summary>Returns true when handled; otherwise the screen offers it to the parent.</summary>
        protected internal virtual bool OnMouseDown( Point _hitPoint, int _iButton )
        {
            return false;
        }

        protected internal virtual void OnMouseUp( Point _hitPoint, int _iButton )
        {
        }

        protected internal virtual bool OnMouseDoubleClick( Point _hitPoint )
        {
            return false;
        }

        /// <summary>Unhandled wheel moves go on to the parent.</summary>
        protected internal virtual void OnMouseWheel( Point _hitPoint, int _iDelta )
        {
            if( Parent != null )
            {
                Parent.OnMouseWheel( _hitPoint, _iDelta );
            }
        }

        //----------------------------------------------------------------------
        // Keyboard
        /// <summary>Returns true when handled; otherwise the screen offers it to the parent.
        /// Enter and Space activate a focusable widget.</summary>
        protected internal virtual bool OnKeyPress( Keys _key )
        {
            if( CanFocus && ( _key == Keys.Enter || _key == Keys.Space ) )
            {
                return OnActivateDown();
            }
            return false;
        }

        protected internal virtual void OnKeyRelease( Keys _key )
        {
            if( CanFocus && ( _key == Keys.Enter || _key == Keys.Space ) )
            {
                OnActivateUp();
            }
        }

        /// <summary>Text-editing keys; unhandled ones go on to the parent.</summary>
        protected internal virtual void OnOSKeyPress( OSKey _key )
        {
            if( Parent != null )
            {
                Parent.OnOSKeyPress( _key );
            }
        }

        /// <summary>A typed character, sent to the keyboard-focused widget.</summary>
        protected internal virtual void OnTextEntered( char _char )
        {
        }

        //----------------------------------------------------------------------
        // Gamepad
        /// <summary>Returns true when handled; otherwise the screen offers it to the parent.
        /// The A button activates a focusable widget.</summary>
        protected internal virtual bool OnPadButtonPressed( Buttons _button, int _iGamepadIndex )
        {
            if( CanFocus && _button == Buttons.A )
            {
                return OnActivateDown();
            }
            return false;
        }

        protected internal virtual bool OnPadButtonReleased( Buttons _button, int _iGamepadIndex )
        {
            if( CanFocus && _button == Buttons.A )
            {
                OnActivateUp();
                return true;
            }
            return false;
        }

        //----------------------------------------------------------------------
        // Activation (A button, Enter, click)
        protected internal virtual bool OnActivateDown()
        {
            return false;
        }

        protected internal virtual void OnActivateUp()
        {
        }
    }
}
