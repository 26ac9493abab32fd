// Stand-in for NuclearWinter's InputManager: keyboard, mouse and gamepad state per tick, with edge queries and typed text.
using System;
using System.Collections.Generic;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

using NuclearWinter.UI;

namespace NuclearWinter.Input
{
    /// <summary>
    /// Each Update copies the current keyboard, mouse and four gamepad states into the previous
    /// ones before reading new ones, so every edge query compares those two snapshots and answers
    /// for the tick last updated. Characters arrive through the window's TextInput event with
    /// control characters dropped, and are gathered under a lock; Update hands them over as a fresh
    /// EnteredText list and empties the buffer. Update then rebuilds the pressed and released key
    /// lists and times held keys, which repeat once held 0.4 seconds and then every 0.05. It also
    /// turns each pad's d-pad or left stick into a focus move, which repeats every 0.15 seconds
    /// once held 0.4. Mouse button numbers 5 and 6 stand for the wheel turning down or up during
    /// the tick, and never report a release.
    /// </summary>
    public class InputManager
    {
        //----------------------------------------------------------------------
        public const int siMaxPads = 4;

        // Mouse button numbers, in the order the game's bindings use.
        const int siLeftButton = 0;
        const int siMiddleButton = 1;
        const int siRightButton = 2;
        const int siXButton1 = 3;
        const int siXButton2 = 4;
        const int siScrollDown = 5;
        const int siScrollUp = 6;

        const float sfRepeatDelay = 0.4f;
        const float sfRepeatInterval = 0.05f;
        const float sfPadRepeatInterval = 0.15f;
        const float sfStickThreshold = 0.5f;

        //----------------------------------------------------------------------
        public KeyboardState KeyboardState { get; private set; }
        public KeyboardState PreviousKeyboardState { get; private set; }
        public MouseState MouseState { get; private set; }
        public MouseState PreviousMouseState { get; private set; }
        public GamePadState[] GamePadStates { get; private set; } = new GamePadState[siMaxPads];
        public GamePadState[] PreviousGamePadStates { get; private set; } = new GamePadState[siMaxPads];

        /// <summary>The pad index the keyboard plays as.</summary>
        public PlayerIndex? KeyboardPlayerIndex { get; set; } = PlayerIndex.One;

        public int PrimaryMouseButton { get { return siLeftButton; } }
        public int SecondaryMouseButton { get { return siRightButton; } }

        /// <summary>Characters typed since the previous update.</summary>
        public List<char> EnteredText { get; private set; } = new List<char>();

        /// <summary>Text-editing keys pressed (or repeating) since the previous update.</summary>
        public List<OSKey> OSKeysPressed { get; private set; } = new List<OSKey>();

        public List<Keys> KeysJustPressed { get; private set; } = new List<Keys>();
        public List<Keys> KeysJustReleased { get; private set; } = new List<Keys>();

        readonly List<char> mlPendingText = new List<char>();
        readonly object mTextLock = new object();

        readonly Dictionary<Keys, float> mKeyHoldTimes = new Dictionary<Keys, float>();
        readonly HashSet<Keys> mRepeatedKeys = new HashSet<Keys>();

        readonly float[] mafPadMoveHoldTimes = new float[siMaxPads];
        readonly Direction?[] maPadMoves = new Direction?[siMaxPads];
        readonly Direction?[] maPadHeldDirections = new Direction?[siMaxPads];

        int miMouseWheelDelta;

        //----------------------------------------------------------------------
        public InputManager( Game _game )
        {
            _game.Window.TextInput += OnTextInput;
        }

        void OnTextInput( object _sender, TextInputEventArgs _args )
        {
            if( char.IsControl( _args.Character ) ) return;

            lock( mTextLock )
            {
                mlPendingText.Add( _args.Character );
            }
        }

        //----------------------------------------------------------------------
        public void Update( GameTime _time )
        {
            float fElapsed = (float)_time.ElapsedGameTime.TotalSeconds;

            PreviousKeyboardState = KeyboardState;
            PreviousMouseState = MouseState;
            KeyboardState = Keyboard.GetState();
            MouseState = Mouse.GetState();

            for( int i = 0; i < siMaxPads; i++ )
            {
                PreviousGamePadStates[i] = GamePadStates[i];
                GamePadStates[i] = GamePad.GetState( (PlayerIndex)i );
            }

            miMouseWheelDelta = MouseState.ScrollWheelValue - PreviousMouseState.ScrollWheelValue;

            lock( mTextLock )
            {
                EnteredText = new List<char>( mlPendingText );
                mlPendingText.Clear();
            }

            UpdateKeys( fElapsed );
            for( int i = 0; i < siMaxPads; i++ )
            {
                UpdatePadMove( i, fElapsed );
            }
        }

        void UpdateKeys( float _fElapsed )
        {
            KeysJustPressed = new List<Keys>();
            KeysJustReleased = new List<Keys>();
            OSKeysPressed = new List<OSKey>();
            mRepeatedKeys.Clear();

            foreach( Keys key in KeyboardState.GetPressedKeys() )
            {
                float fHeld;
                if( !PreviousKeyboardState.IsKeyDown( key ) || !mKeyHoldTimes.TryGetValue( key, out fHeld ) )
                {
                    mKeyHoldTimes[key] = 0f;
                    KeysJustPressed.Add( key );
                    AddOSKey( key );
                    continue;
                }

                float fNewHeld = fHeld + _fElapsed;
                mKeyHoldTimes[key] = fNewHeld;
                int iRepeatsBefore = fHeld < sfRepeatDelay ? -1 : (int)( ( fHeld - sfRepeatDelay ) / sfRepeatInterval );
                int iRepeatsAfter = fNewHeld < sfRepeatDelay ? -1 : (int)( ( fNewHeld - sfRepeatDelay ) / sfRepeatInterval );
                if( iRepeatsAfter != iRepeatsBefore )
                {
                    mRepeatedKeys.Add( key );
                    AddOSKey( key );
                }
            }

            foreach( Keys key in PreviousKeyboardState.GetPressedKeys() )
            {
                if( KeyboardState.IsKeyUp( key ) )
                {
                    KeysJustReleased.Add( key );
                    mKeyHoldTimes.Remove( key );
                }
            }
        }

        void AddOSKey( Keys _key )
        {
            bool bControl = KeyboardState.IsKeyDown( Keys.LeftControl ) || KeyboardState.IsKeyDown( Keys.RightControl );
            switch( _key )
            {
                case Keys.Back: OSKeysPressed.Add( OSKey.Back ); break;
                case Keys.Delete: OSKeysPressed.Add( OSKey.Delete ); break;
                case Keys.Tab: OSKeysPressed.Add( OSKey.Tab ); break;
                case Keys.Enter: OSKeysPressed.Add( OSKey.Enter ); break;
                case Keys.Escape: OSKeysPressed.Add( OSKey.Escape ); break;
                case Keys.Home: OSKeysPressed.Add( OSKey.Home ); break;
                case Keys.End: OSKeysPressed.Add( OSKey.End ); break;
                case Keys.Left: OSKeysPressed.Add( OSKey.Left ); break;
                case Keys.Right: OSKeysPressed.Add( OSKey.Right ); break;
                case Keys.Up: OSKeysPressed.Add( OSKey.Up ); break;
                case Keys.Down: OSKeysPressed.Add( OSKey.Down ); break;
                case Keys.PageUp: OSKeysPressed.Add( OSKey.PageUp ); break;
                case Keys.PageDown: OSKeysPressed.Add( OSKey.PageDown ); break;
                case Keys.A: if( bControl ) OSKeysPressed.Add( OSKey.SelectAll ); break;
                case Keys.C: if( bControl ) OSKeysPressed.Add( OSKey.Copy ); break;
                case Keys.X: if( bControl ) OSKeysPressed.Add( OSKey.Cut ); break;
                case Keys.V: if( bControl ) OSKeysPressed.Add( OSKey.Paste ); break;
            }
        }

        /// <summary>D-pad or left stick pushed this tick, repeating while held.</summary>
        void UpdatePadMove( int _iPad, float _fElapsed )
        {
            maPadMoves[_iPad] = null;
            GamePadState state = GamePadStates[_iPad];
            Direction? held = null;
            if( state.IsConnected )
            {
                Vector2 stick = state.ThumbSticks.Left;
                if( state.DPad.Up == ButtonState.Pressed || stick.Y > sfStickThreshold ) held = Direction.Up;
                else if( state.DPad.Down == ButtonState.Pressed || stick.Y < -sfStickThreshold ) held = Direction.Down;
                else if( state.DPad.Left == ButtonState.Pressed || stick.X < -sfStickThreshold ) held = Direction.Left;
                else if( state.DPad.Right == ButtonState.Pressed || stick.X > sfStickThreshold ) held = Direction.Right;
            }

            if( held != maPadHeldDirections[_iPad] )
            {
                maPadHeldDirections[_iPad] = held;
                mafPadMoveHoldTimes[_iPad] = 0f;
                maPadMoves[_iPad] = held;
            }
            else if( held.HasValue )
            {
                float fHeld = mafPadMoveHoldTimes[_iPad] += _fElapsed;
                if( fHeld >= sfRepeatDelay )
                {
                    mafPadMoveHoldTimes[_iPad] = sfRepeatDelay - sfPadRepeatInterval;
                    maPadMoves[_iPad] = held;
                }
            }
        }

        /// <summary>The focus move a pad asks for this tick, if any.</summary>
        public Direction? GetPadMove( PlayerIndex _player )
        {
            return maPadMoves[(int)_player];
        }

        //----------------------------------------------------------------------
        // Keyboard
        /// <param name="_bRepeat">Also true on the key repeats of a held key.</param>
        public bool WasKeyJustPressed( Keys _key, bool _bRepeat = false )
        {
            return ( KeyboardState.IsKeyDown( _key ) && PreviousKeyboardState.IsKeyUp( _key ) )
                || ( _bRepeat && mRepeatedKeys.Contains( _key ) );
        }

        /// <param name="_bRepeat">Has no bearing on a release; kept for the callers' form.</param>
        public bool WasKeyJustReleased( Keys _key, bool _bRepeat = false )
        {
            return KeyboardState.IsKeyUp( _key ) && PreviousKeyboardState.IsKeyDown( _key );
        }

        /// <param name="_bRepeat">Also counts the key repeats of a held key.</param>
        public bool WasAnyKeyPressed( out Keys _key, bool _bRepeat = false )
        {
            foreach( Keys key in KeyboardState.GetPressedKeys() )
            {
                if( WasKeyJustPressed( key, _bRepeat ) )
                {
                    _key = key;
                    return true;
                }
            }
            _key = Keys.None;
            return false;
        }

        //----------------------------------------------------------------------
        // Mouse
        bool IsDown( MouseState _state, int _iButton )
        {
            switch( _iButton )
            {
                case siLeftButton: return _state.LeftButton == ButtonState.Pressed;
                case siMiddleButton: return _state.MiddleButton == ButtonState.Pressed;
                case siRightButton: return _state.RightButton == ButtonState.Pressed;
                case siXButton1: return _state.XButton1 == ButtonState.Pressed;
                case siXButton2: return _state.XButton2 == ButtonState.Pressed;
                default: return false;
            }
        }

        public bool IsMouseButtonDown( int _iButton )
        {
            if( _iButton == siScrollDown ) return miMouseWheelDelta < 0;
            if( _iButton == siScrollUp ) return miMouseWheelDelta > 0;
            return IsDown( MouseState, _iButton );
        }

        public bool WasMouseButtonJustPressed( int _iButton )
        {
            if( _iButton == siScrollDown ) return miMouseWheelDelta < 0;
            if( _iButton == siScrollUp ) return miMouseWheelDelta > 0;
            return IsDown( MouseState, _iButton ) && !IsDown( PreviousMouseState, _iButton );
        }

        /// <param name="_bRepeat">Has no bearing on a release; kept for the callers' form.</param>
        public bool WasMouseButtonJustReleased( int _iButton, bool _bRepeat = false )
        {
            if( _iButton == siScrollDown || _iButton == siScrollUp ) return false;
            return !IsDown( MouseState, _iButton ) && IsDown( PreviousMouseState, _iButton );
        }

        /// <summary>Wheel movement since the previous update, in wheel units (120 per notch).</summary>
        public int GetMouseWheelDelta()
        {
            return miMouseWheelDelta;
        }

        //----------------------------------------------------------------------
        // Gamepad
        public bool IsButtonDown( Buttons _button, PlayerIndex _player )
        {
            return GamePadStates[(int)_player].IsButtonDown( _button );
        }

        public bool WasButtonJustPressed( Buttons _button, PlayerIndex _player )
        {
            int i = (int)_player;
            return GamePadStates[i].IsButtonDown( _button ) && PreviousGamePadStates[i].IsButtonUp( _button );
        }

        /// <summary>With no player given, any pad counts; the pad that pressed is handed back.</summary>
        public bool WasButtonJustPressed( Buttons _button, PlayerIndex? _player, out PlayerIndex _pressingPlayer )
        {
            for( int i = 0; i < siMaxPads; i++ )
            {
                if( _player.HasValue && (int)_player.Value != i ) continue;
                if( WasButtonJustPressed( _button, (PlayerIndex)i ) )
                {
                    _pressingPlayer = (PlayerIndex)i;
                    return true;
                }
            }
            _pressingPlayer = _player ?? PlayerIndex.One;
            return false;
        }

        public bool WasButtonJustReleased( Buttons _button, PlayerIndex _player )
        {
            int i = (int)_player;
            return GamePadStates[i].IsButtonUp( _button ) && PreviousGamePadStates[i].IsButtonDown( _button );
        }

        static readonly Buttons[] saAllButtons = (Buttons[])Enum.GetValues( typeof( Buttons ) );

        public bool WasAnyButtonPressed( PlayerIndex _player, out Buttons _button )
        {
            foreach( Buttons button in saAllButtons )
            {
                if( WasButtonJustPressed( button, _player ) )
                {
                    _button = button;
                    return true;
                }
            }
            _button = 0;
            return false;
        }

        public void SetVibration( PlayerIndex _player, float _fLeftMotor, float _fRightMotor )
        {
            GamePad.SetVibration( _player, _fLeftMotor, _fRightMotor );
        }
    }

    public static class KeyboardStateExtensions
    {
        /// <param name="_bRepeat">Has no bearing on a held key; kept for the callers' form.</param>
        public static bool IsKeyDown( this KeyboardState _state, Keys _key, bool _bRepeat )
        {
            return _state.IsKeyDown( _key );
        }
    }
}
