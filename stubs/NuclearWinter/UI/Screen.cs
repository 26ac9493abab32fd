// Stand-in for NuclearWinter's Screen: the root of a widget tree, with its style, focus, hover, input dispatch and drawing.
using System;
using System.Collections.Generic;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

using NuclearWinter.Input;

namespace NuclearWinter.UI
{
    public class Screen
    {
        //----------------------------------------------------------------------
        public NuclearGame Game { get; private set; }
        public Style Style { get; private set; }

        public int Width { get; private set; }
        public int Height { get; private set; }

        public Group Root { get; private set; }

        /// <summary>Only an active screen takes mouse, keyboard and gamepad input.</summary>
        public bool IsActive { get; set; } = true;

        public UIControlMode CurrentControlMode { get; set; }

        /// <summary>Focused widget per gamepad index.</summary>
        public Widget[] FocusedWidget { get; private set; } = new Widget[4];

        public Widget HoveredWidget { get; private set; }

        /// <summary>The focused widget of the player in charge, who types: it gets typed text and editing keys.</summary>
        public Widget KeyboardFocusedWidget
        {
            get { return FocusedWidget[KeyboardIndex]; }
        }

        public Rectangle ScissorRectangle { get; private set; }

        readonly Stack<Rectangle> mScissorRects = new Stack<Rectangle>();

        Point mMousePoint;
        Widget mClickedWidget;
        Widget mDoubleClickCandidate;
        float mfTimeSinceClick = float.MaxValue;
        const float sfDoubleClickDelay = 0.4f;

        Widget[] maPadPressedWidget = new Widget[4];
        readonly Dictionary<Keys, Widget> mKeyPressedWidgets = new Dictionary<Keys, Widget>();

        //----------------------------------------------------------------------
        public Screen( NuclearGame _game, Style _style, int _iWidth, int _iHeight )
        {
            Game = _game;
            Style = _style;
            Width = _iWidth;
            Height = _iHeight;
            CurrentControlMode = _game.CurrentControlMode ?? UIControlMode.KeyboardMouse;

            Root = new Group( this );
            ScissorRectangle = new Rectangle( 0, 0, Width, Height );
        }

        int KeyboardIndex
        {
            get
            {
                InputManager input = Game.InputMgr;
                PlayerIndex? index = Game.PlayerInCharge ?? ( input != null ? input.KeyboardPlayerIndex : null );
                return (int)( index ?? PlayerIndex.One );
            }
        }

        //----------------------------------------------------------------------
        // Focus and hover
        public void Focus( Widget _widget )
        {
            Focus( _widget, (int)( Game.PlayerInCharge ?? PlayerIndex.One ) );
        }

        public void Focus( Widget _widget, int _iGamepadIndex )
        {
            // -1 stands for the player in charge, as in Focus( _widget ).
            if( _iGamepadIndex == -1 ) _iGamepadIndex = (int)( Game.PlayerInCharge ?? PlayerIndex.One );

            Widget previous = FocusedWidget[_iGamepadIndex];
            if( previous == _widget ) return;

            FocusedWidget[_iGamepadIndex] = _widget;
            if( previous != null )
            {
                previous.OnBlur( _iGamepadIndex );
            }
            if( _widget != null )
            {
                // OnFocus may hand the focus on to a descendant.
                _widget.OnFocus( _iGamepadIndex );
            }
        }

        public void ClearFocus( int _iGamepadIndex )
        {
            Focus( null, _iGamepadIndex );
        }

        public void StopHovering( Point _point )
        {
            Widget hovered = HoveredWidget;
            HoveredWidget = null;
            if( hovered != null )
            {
                hovered.OnMouseOut( _point );
            }
        }

        /// <summary>Drops focus, hover and pending clicks that point into a subtree leaving the screen.</summary>
        internal void OnWidgetRemoved( Widget _widget )
        {
            for( int i = 0; i < FocusedWidget.Length; i++ )
            {
                if( IsInSubtree( FocusedWidget[i], _widget ) ) ClearFocus( i );
                if( IsInSubtree( maPadPressedWidget[i], _widget ) ) maPadPressedWidget[i] = null;
            }
            if( IsInSubtree( HoveredWidget, _widget ) ) StopHovering( mMousePoint );
            if( IsInSubtree( mClickedWidget, _widget ) ) mClickedWidget = null;
        }

        static bool IsInSubtree( Widget _widget, Widget _subtreeRoot )
        {
            for( Widget w = _widget; w != null; w = w.Parent )
            {
                if( w == _subtreeRoot ) return true;
            }
            return false;
        }

        public void OnCovered()
        {
            Root.OnCovered();
        }

        public void OnUncovered()
        {
            Root.OnUncovered();
        }

        //----------------------------------------------------------------------
        // Frame
        public void Update( float _fElapsedTime )
        {
            mfTimeSinceClick += _fElapsedTime;
            Root.Update( _fElapsedTime );
            DoLayout();
        }

        public void DoLayout()
        {
            Root.DoLayout( new Rectangle( 0, 0, Width, Height ) );
        }

        /// <summary>Dispatches this tick's input to the widgets, then runs the widgets' own input handlers.</summary>
        public void HandleInput( float _fElapsedTime )
        {
            if( IsActive && Game.InputMgr != null )
            {
                HandleMouse();
                HandleKeyboard();
                HandleGamePads();
            }
            else if( HoveredWidget != null )
            {
                StopHovering( mMousePoint );
            }

            Root.HandleInput( _fElapsedTime );
        }

        /// <summary>The mouse position in this screen's units.</summary>
        Point GetMousePoint()
        {
            MouseState mouse = Game.InputMgr.MouseState;
            Vector2 point = Vector2.Transform( new Vector2( mouse.X, mouse.Y ), Matrix.Invert( Game.GameMatrix ) );
            return new Point( (int)point.X, (int)point.Y );
        }

        void HandleMouse()
        {
            InputManager input = Game.InputMgr;
            Point point = GetMousePoint();
            bool bMoved = point != mMousePoint;
            mMousePoint = point;

            bool bAnyPress = false;
            for( int i = 0; i < 3; i++ )
            {
                bAnyPress |= input.WasMouseButtonJustPressed( i );
            }

            // Hover follows the mouse when it moves or clicks, or when the hovered widget went away.
            if( bMoved || bAnyPress || ( HoveredWidget != null && !HoveredWidget.IsShown() ) )
            {
                Widget hit = OpenListHitTest( point ) ?? Root.HitTest( point );
                if( hit != HoveredWidget )
                {
                    StopHovering( point );
                    HoveredWidget = hit;
                    if( hit != null ) hit.OnMouseEnter( point );
                }
                else if( hit != null && bMoved )
                {
                    hit.OnMouseMove( point );
                }
            }

            for( int iButton = 0; iButton < 3; iButton++ )
            {
                if( input.WasMouseButtonJustPressed( iButton ) )
                {
                    Widget target = HoveredWidget;
                    mClickedWidget = target;
                    for( Widget w = target; w != null; w = w.Parent )
                    {
                        if( w.OnMouseDown( point, iButton ) )
                        {
                            mClickedWidget = w;
                            break;
                        }
                    }

                    if( iButton == input.PrimaryMouseButton )
                    {
                        if( target != null && target == mDoubleClickCandidate && mfTimeSinceClick < sfDoubleClickDelay )
                        {
                            for( Widget w = target; w != null && !w.OnMouseDoubleClick( point ); w = w.Parent ) { }
                            mDoubleClickCandidate = null;
                        }
                        else
                        {
                            mDoubleClickCandidate = target;
                            mfTimeSinceClick = 0f;
                        }
                    }
                }

                if( input.WasMouseButtonJustReleased( iButton ) )
                {
                    Widget target = mClickedWidget ?? HoveredWidget;
                    mClickedWidget = null;
                    if( target != null ) target.OnMouseUp( point, iButton );
                }
            }

            int iWheel = input.GetMouseWheelDelta();
            if( iWheel != 0 && HoveredWidget != null )
            {
                HoveredWidget.OnMouseWheel( point, iWheel );
            }
        }

        /// <summary>An open drop-down list is drawn over every other widget, so it takes the mouse first.</summary>
        Widget OpenListHitTest( Point _point )
        {
            foreach( Widget focused in FocusedWidget )
            {
                if( focused is DropDownBox box && box.IsOpen && box.Screen == this && box.IsShown() && box.HitTest( _point ) != null ) return box;
            }
            return null;
        }

        /// <summary>Where key and button presses start when nothing has the focus: the top child of the root.</summary>
        Widget DefaultInputTarget
        {
            get { return Root.mlChildren.Count > 0 ? Root.mlChildren[Root.mlChildren.Count - 1] : Root; }
        }

        void HandleKeyboard()
        {
            InputManager input = Game.InputMgr;
            Widget keyboardWidget = KeyboardFocusedWidget;

            foreach( char c in input.EnteredText )
            {
                if( keyboardWidget != null ) keyboardWidget.OnTextEntered( c );
            }

            foreach( OSKey key in input.OSKeysPressed )
            {
                if( keyboardWidget != null ) keyboardWidget.OnOSKeyPress( key );
                else DefaultInputTarget.OnOSKeyPress( key );
            }

            foreach( Keys key in input.KeysJustPressed )
            {
                Widget target = keyboardWidget ?? DefaultInputTarget;
                bool bHandled = false;
                for( Widget w = target; w != null && !bHandled; w = w.Parent )
                {
                    if( !w.IsShown() ) continue;
                    if( w.OnKeyPress( key ) )
                    {
                        mKeyPressedWidgets[key] = w;
                        bHandled = true;
                    }
                }

                // An arrow key no widget takes moves the focus of the keyboard's player, as a pad does.
                Direction? move = ArrowDirection( key );
                if( !bHandled && move.HasValue ) MoveFocus( move.Value, KeyboardIndex );
            }

            foreach( Keys key in input.KeysJustReleased )
            {
                Widget w;
                if( mKeyPressedWidgets.TryGetValue( key, out w ) )
                {
                    mKeyPressedWidgets.Remove( key );
                    w.OnKeyRelease( key );
                }
            }
        }

        static Direction? ArrowDirection( Keys _key )
        {
            switch( _key )
            {
                case Keys.Up: return Direction.Up;
                case Keys.Down: return Direction.Down;
                case Keys.Left: return Direction.Left;
                case Keys.Right: return Direction.Right;
                default: return null;
            }
        }

        /// <summary>Set on the popup screen, where the menus are: with nothing focused, a move focuses
        /// its first focusable widget. The screen under it (a match's HUD, the editor) is left alone,
        /// as the game binds the arrows there.</summary>
        internal bool MoveFocusesFirstWidget;

        /// <summary>The focused widget moves the focus on.</summary>
        void MoveFocus( Direction _direction, int _iGamepadIndex )
        {
            Widget focused = FocusedWidget[_iGamepadIndex];
            if( focused != null )
            {
                focused.OnPadMove( _direction, _iGamepadIndex );
                return;
            }
            Widget first = MoveFocusesFirstWidget ? Root.GetFirstFocusableDescendant( _direction, _iGamepadIndex ) : null;
            if( first != null ) Focus( first, _iGamepadIndex );
        }

        static readonly Buttons[] saPadButtons = {
            Buttons.A, Buttons.B, Buttons.X, Buttons.Y, Buttons.Start, Buttons.Back,
            Buttons.LeftShoulder, Buttons.RightShoulder, Buttons.LeftTrigger, Buttons.RightTrigger,
            Buttons.LeftStick, Buttons.RightStick
        };

        void HandleGamePads()
        {
            InputManager input = Game.InputMgr;
            for( int i = 0; i < 4; i++ )
            {
                if( !input.GamePadStates[i].IsConnected ) continue;

                Widget focused = FocusedWidget[i];
                PlayerIndex player = (PlayerIndex)i;

                Direction? move = input.GetPadMove( player );
                if( move.HasValue )
                {
                    MoveFocus( move.Value, i );
                    focused = FocusedWidget[i];
                }

                Widget target = focused ?? DefaultInputTarget;
                foreach( Buttons button in saPadButtons )
                {
                    if( input.WasButtonJustPressed( button, player ) )
                    {
                        for( Widget w = target; w != null; w = w.Parent )
                        {
                            if( w.OnPadButtonPressed( button, i ) )
                            {
                                if( button == Buttons.A ) maPadPressedWidget[i] = w;
                                break;
                            }
                        }
                    }
                    else if( input.WasButtonJustReleased( button, player ) )
                    {
                        Widget from = ( button == Buttons.A && maPadPressedWidget[i] != null ) ? maPadPressedWidget[i] : target;
                        if( button == Buttons.A ) maPadPressedWidget[i] = null;
                        for( Widget w = from; w != null && !w.OnPadButtonReleased( button, i ); w = w.Parent ) { }
                    }
                }
            }
        }

        //----------------------------------------------------------------------
        // Drawing
        void BeginBatch()
        {
            Game.Begin( SpriteSortMode.Deferred, null, null, null, Game.ScissorRasterizerState, null, Game.GameMatrix );
        }

        public void Draw()
        {
            mScissorRects.Clear();
            ScissorRectangle = new Rectangle( 0, 0, Width, Height );
            Game.ResetScissorRect();

            BeginBatch();
            Root.Draw();

            foreach( Widget focused in FocusedWidget )
            {
                if( focused != null && focused.Screen == this && focused.IsShown() )
                {
                    focused.DrawFocused();
                }
            }
            Game.End();
        }

        /// <summary>Ends the shared batch so a widget can draw with its own settings.</summary>
        public void SuspendBatch()
        {
            Game.End();
        }

        /// <summary>Re-opens the shared batch with the screen's usual settings.</summary>
        public void ResumeBatch()
        {
            BeginBatch();
        }

        public void PushScissorRectangle( Rectangle _rect )
        {
            mScissorRects.Push( ScissorRectangle );
            ApplyScissorRectangle( Rectangle.Intersect( ScissorRectangle, _rect ) );
        }

        public void PopScissorRectangle()
        {
            ApplyScissorRectangle( mScissorRects.Count > 0 ? mScissorRects.Pop() : new Rectangle( 0, 0, Width, Height ) );
        }

        void ApplyScissorRectangle( Rectangle _rect )
        {
            SuspendBatch();
            ScissorRectangle = _rect;

            Matrix matrix = Game.GameMatrix;
            Vector2 topLeft = Vector2.Transform( new Vector2( _rect.Left, _rect.Top ), matrix );
            Vector2 bottomRight = Vector2.Transform( new Vector2( _rect.Right, _rect.Bottom ), matrix );
            Rectangle deviceRect = new Rectangle( (int)topLeft.X, (int)topLeft.Y,
                (int)Math.Ceiling( bottomRight.X - topLeft.X ), (int)Math.Ceiling( bottomRight.Y - topLeft.Y ) );
            Game.GraphicsDevice.ScissorRectangle = Rectangle.Intersect( deviceRect, Game.GraphicsDevice.Viewport.Bounds );

            ResumeBatch();
        }

        /// <summary>Draws a frame texture stretched over a rectangle; with a corner size, the corners keep
        /// their size and the edges and middle stretch (nine slices).</summary>
        public void DrawBox( Texture2D _tex, Rectangle _rect, int _iCornerSize, Color _color )
        {
            if( _tex == null ) return;

            if( _iCornerSize <= 0 || _rect.Width < _iCornerSize * 2 || _rect.Height < _iCornerSize * 2 )
            {
                Game.Draw( _tex, _rect, _color );
                return;
            }

            int c = _iCornerSize;
            int[] srcX = { 0, c, _tex.Width - c, _tex.Width };
            int[] srcY = { 0, c, _tex.Height - c, _tex.Height };
            int[] dstX = { _rect.Left, _rect.Left + c, _rect.Right - c, _rect.Right };
            int[] dstY = { _rect.Top, _rect.Top + c, _rect.Bottom - c, _rect.Bottom };

            for( int y = 0; y < 3; y++ )
            {
                for( int x = 0; x < 3; x++ )
                {
                    Rectangle src = new Rectangle( srcX[x], srcY[y], srcX[x + 1] - srcX[x], srcY[y + 1] - srcY[y] );
                    Rectangle dst = new Rectangle( dstX[x], dstY[y], dstX[x + 1] - dstX[x], dstY[y + 1] - dstY[y] );
                    if( src.Width > 0 && src.Height > 0 && dst.Width > 0 && dst.Height > 0 )
                    {
                        Game.Draw( _tex, dst, src, _color );
                    }
                }
            }
        }
    }
}
