// Stand-in for NuclearWinter's EditBox: a single-line text field with a caret, selection, length limit and Enter handler.
using System;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace NuclearWinter.UI
{
    public class EditBox : Widget
    {
        //----------------------------------------------------------------------
        string mstrText = "";
        /// <summary>Setting the text puts the caret at its end and drops the selection.</summary>
        public string Text
        {
            get { return mstrText; }
            set
            {
                mstrText = value ?? "";
                if( MaxLength > 0 && mstrText.Length > MaxLength ) mstrText = mstrText.Substring( 0, MaxLength );
                miCaret = mstrText.Length;
                miSelectionStart = miCaret;
            }
        }

        /// <summary>Longest text typing may reach; 0 for no limit.</summary>
        public int MaxLength;

        public UIFont Font;
        public Color TextColor;

        /// <summary>Frame drawn behind the text; none when null.</summary>
        public Texture2D Frame;

        /// <summary>Scrolls the text sideways to keep the caret in view; otherwise the text starts at the left edge.</summary>
        public bool EnableScrolling = true;

        /// <summary>Escape empties the box before the key goes on to the parent.</summary>
        public bool CanBeEscapeCleared;

        /// <summary>Called when Enter is pressed in the box.</summary>
        public Action<EditBox> ValidateHandler;

        /// <summary>Typed characters for which this returns false are refused.</summary>
        readonly Func<char, bool> mTextEntryFilter;

        int miCaret;
        int miSelectionStart;
        float mfScrollOffset;
        float mfCaretTimer;

        //----------------------------------------------------------------------
        public EditBox( Screen _screen, string _strText = "", Func<char, bool> _textEntryFilter = null )
            : base( _screen )
        {
            mTextEntryFilter = _textEntryFilter;
            Text = _strText;
            Font = _screen.Style.LargeFont;
            TextColor = _screen.Style.DefaultTextColor;
            Frame = _screen.Style.TextAreaFrame;
            CanFocus = true;
            ContentWidth = 300;
            ContentHeight = Font.LineSpacing + _screen.Style.EditBoxPadding.Vertical;
        }

        //----------------------------------------------------------------------
        int SelectionMin { get { return Math.Min( miCaret, miSelectionStart ); } }
        int SelectionMax { get { return Math.Max( miCaret, miSelectionStart ); } }
        bool HasSelection { get { return miCaret != miSelectionStart; } }

        public void ClearSelection()
        {
            miSelectionStart = miCaret;
        }

        void DeleteSelection()
        {
            int iMin = SelectionMin;
            mstrText = mstrText.Remove( iMin, SelectionMax - iMin );
            miCaret = miSelectionStart = iMin;
        }

        void Insert( string _strText )
        {
            if( HasSelection ) DeleteSelection();
            if( MaxLength > 0 ) _strText = _strText.Substring( 0, Math.Max( 0, Math.Min( _strText.Length, MaxLength - mstrText.Length ) ) );
            if( _strText.Length == 0 ) return;

            mstrText = mstrText.Insert( miCaret, _strText );
            miCaret += _strText.Length;
            miSelectionStart = miCaret;
        }

        void MoveCaret( int _iPosition, bool _bSelect )
        {
            miCaret = MathHelper.Clamp( _iPosition, 0, mstrText.Length );
            if( !_bSelect ) miSelectionStart = miCaret;
            mfCaretTimer = 0f;
        }

        //----------------------------------------------------------------------
        protected internal override void OnTextEntered( char _char )
        {
            if( char.IsControl( _char ) ) return;
            if( mTextEntryFilter != null && !mTextEntryFilter( _char ) ) return;

            Insert( _char.ToString() );
            mfCaretTimer = 0f;
        }

        protected internal override void OnOSKeyPress( OSKey _key )
        {
            bool bShift = Keyboard.GetState().IsKeyDown( Keys.LeftShift ) || Keyboard.GetState().IsKeyDown( Keys.RightShift );

            switch( _key )
            {
                case OSKey.Back:
                    if( !HasSelection && miCaret > 0 ) miSelectionStart = miCaret - 1;
                    DeleteSelection();
                    break;
                case OSKey.Delete:
                    if( !HasSelection && miCaret < mstrText.Length ) miSelectionStart = miCaret + 1;
                    DeleteSelection();
                    break;
                case OSKey.Left:
                    MoveCaret( miCaret - 1, bShift );
                    break;
                case OSKey.Right:
                    MoveCaret( miCaret + 1, bShift );
                    break;
                case OSKey.Home:
                    MoveCaret( 0, bShift );
                    break;
                case OSKey.End:
                    MoveCaret( mstrText.Length, bShift );
                    break;
                case OSKey.SelectAll:
                    miSelectionStart = 0;
                    miCaret = mstrText.Length;
                    break;
                case OSKey.Enter:
                    if( ValidateHandler != null ) ValidateHandler( this );
                    break;
                case OSKey.Escape:
                    if( CanBeEscapeCleared ) Text = "";
                    base.OnOSKeyPress( _key );
                    break;
                default:
                    base.OnOSKeyPress( _key );
                    break;
            }
        }

        /// <summary>Keys that type or edit text stay in the box instead of reaching the parents' shortcuts.</summary>
        protected internal override bool OnKeyPress( Keys _key )
        {
            return IsTextKey( _key ) || base.OnKeyPress( _key );
        }

        internal static bool IsTextKey( Keys _key )
        {
            return ( _key >= Keys.A && _key <= Keys.Z ) || ( _key >= Keys.D0 && _key <= Keys.D9 )
                || ( _key >= Keys.NumPad0 && _key <= Keys.Divide ) || ( _key >= Keys.OemSemicolon && _key <= Keys.OemBackslash )
                || _key == Keys.Space || _key == Keys.Back || _key == Keys.Delete
                || _key == Keys.Left || _key == Keys.Right || _key == Keys.Home || _key == Keys.End;
        }

        protected internal override bool OnMouseDown( Point _hitPoint, int _iButton )
        {
            if( _iButton != Screen.Game.InputMgr.PrimaryMouseButton ) return false;

            if( !HasFocus ) Screen.Focus( this );
            MoveCaret( CaretIndexAt( _hitPoint.X ), false );
            return true;
        }

        int CaretIndexAt( int _iX )
        {
            if( Font == null ) return mstrText.Length;

            float fX = _iX - ( LayoutRect.X + Screen.Style.EditBoxPadding.Left - mfScrollOffset );
            for( int i = 0; i < mstrText.Length; i++ )
            {
                float fMid = ( Font.MeasureString( mstrText.Substring( 0, i ) ).X + Font.MeasureString( mstrText.Substring( 0, i + 1 ) ).X ) / 2f;
                if( fX < fMid ) return i;
            }
            return mstrText.Length;
        }

        //----------------------------------------------------------------------
        public override void Update( float _fElapsedTime )
        {
            mfCaretTimer += _fElapsedTime;
        }

        public override void Draw()
        {
            if( !Visible ) return;

            float fOpacity = GetDrawOpacity();
            Screen.DrawBox( Frame, LayoutRect, Screen.Style.EditBoxCornerSize, Color.White * fOpacity );
            if( Font == null || Font.SpriteFont == null ) return;

            Box padding = Screen.Style.EditBoxPadding;
            Rectangle textRect = new Rectangle( LayoutRect.X + padding.Left, LayoutRect.Y + padding.Top, LayoutRect.Width - padding.Horizontal, LayoutRect.Height - padding.Vertical );

            float fCaretX = Font.MeasureString( mstrText.Substring( 0, miCaret ) ).X;
            if( EnableScrolling )
            {
                if( fCaretX - mfScrollOffset > textRect.Width ) mfScrollOffset = fCaretX - textRect.Width;
                if( fCaretX < mfScrollOffset ) mfScrollOffset = fCaretX;
            }
            else
            {
                mfScrollOffset = 0f;
            }

            Screen.PushScissorRectangle( textRect );

            float fTextY = textRect.Center.Y - Font.LineSpacing / 2 + Font.YOffset;
            if( HasSelection && HasFocus )
            {
                float fStart = Font.MeasureString( mstrText.Substring( 0, SelectionMin ) ).X;
                float fEnd = Font.MeasureString( mstrText.Substring( 0, SelectionMax ) ).X;
                Rectangle selection = new Rectangle( textRect.X + (int)( fStart - mfScrollOffset ), (int)fTextY, (int)( fEnd - fStart ), Font.LineSpacing );
                Screen.Game.Draw( Screen.Game.WhitePixel, selection, TextColor * 0.3f * fOpacity );
            }

            Screen.Game.DrawString( Font, mstrText, new Vector2( textRect.X - (int)mfScrollOffset, (int)fTextY ), TextColor * fOpacity );

            if( HasFocus && ( mfCaretTimer % 1f ) < 0.5f )
            {
                Rectangle caret = new Rectangle( textRect.X + (int)( fCaretX - mfScrollOffset ), (int)fTextY, 2, Font.LineSpacing );
                Screen.Game.Draw( Screen.Game.WhitePixel, caret, TextColor * fOpacity );
            }

            Screen.PopScissorRectangle();
        }
    }
}
