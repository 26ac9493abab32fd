// Stand-in for NuclearWinter's TextArea: multi-line wrapped text, read-only or edited through insert/remove filters, with a scrollbar.
using System;
using System.Collections.Generic;
using System.Text;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace NuclearWinter.UI
{
    /// <summary>The caret of a text area: where typed text goes.</summary>
    public class TextCaret
    {
        /// <summary>Whether the caret may be placed (and text selected) with the mouse.</summary>
        public bool AllowSelection = true;

        /// <summary>Character index of the caret in the text.</summary>
        public int Offset;
    }

    public class TextArea : Widget
    {
        /// <summary>Font and colours of a text area.</summary>
        public class TextAreaStyle
        {
            public UIFont Font;
            public Color StringColor = Color.White;
            public Color BackgroundTint = Color.White;
        }

        //----------------------------------------------------------------------
        string mstrText = "";
        public string Text
        {
            get { return mstrText; }
        }

        TextAreaStyle mStyle;
        public TextAreaStyle Style
        {
            get { return mStyle; }
            set
            {
                mStyle = value;
                miWrapWidth = -1;
            }
        }

        /// <summary>Frame drawn behind the text; none when null.</summary>
        public Texture2D PanelTex;

        public bool IsReadOnly;

        /// <summary>Lets the mouse wheel scroll the text and shows the scrollbar.</summary>
        public bool EnableScrolling = true;

        public TextCaret Caret { get; private set; }
        public Scrollbar Scrollbar { get; private set; }

        /// <summary>Asked before typed text goes in at a caret index; false refuses it.</summary>
        public Func<TextArea, int, string, bool> TextInsertedHandler;

        /// <summary>Asked before the text from a start index to an end index (exclusive) is removed; false refuses it.</summary>
        public Func<TextArea, int, int, bool> TextRemovedHandler;

        /// <summary>The text broken into lines by the last wrap; the flag is true for a line that a newline ends.</summary>
        public List<Tuple<string, bool>> WrappedLines { get; private set; }

        int miWrapWidth = -1;
        float mfCaretTimer;

        //----------------------------------------------------------------------
        public TextArea( Screen _screen, string _strText = "" )
            : base( _screen )
        {
            mStyle = new TextAreaStyle { Font = _screen.Style.ParagraphFont, StringColor = _screen.Style.DefaultTextColor };
            PanelTex = _screen.Style.TextAreaFrame;
            Caret = new TextCaret();
            Scrollbar = new Scrollbar( _screen );
            Scrollbar.Parent = this;
            WrappedLines = new List<Tuple<string, bool>>();
            CanFocus = true;
            Padding = new Box( 10 );
            SetText( _strText );
        }

        //----------------------------------------------------------------------
        UIFont Font
        {
            get { return mStyle.Font ?? Screen.Style.ParagraphFont; }
        }

        public int LineHeight
        {
            get { return Font.LineSpacing; }
        }

        public void SetText( string _strText )
        {
            mstrText = _strText ?? "";
            Caret.Offset = Math.Min( Caret.Offset, mstrText.Length );
            DoWrap( LayoutRect.Width );
        }

        /// <summary>Breaks the text into lines that fit a text area of that width (less the padding), at spaces where it can.</summary>
        public void DoWrap( int _iWidth )
        {
            miWrapWidth = _iWidth;
            WrappedLines.Clear();
            _iWidth -= Padding.Horizontal;

            UIFont font = Font;
            string[] paragraphs = mstrText.Split( '\n' );
            for( int p = 0; p < paragraphs.Length; p++ )
            {
                bool bHardBreak = p < paragraphs.Length - 1;
                string paragraph = paragraphs[p];
                int iStart = 0;

                while( font.SpriteFont != null && _iWidth > 0 && font.MeasureString( paragraph.Substring( iStart ) ).X > _iWidth )
                {
                    // Longest run from iStart that fits, cut after its last space when there is one.
                    int iEnd = iStart + 1;
                    while( iEnd < paragraph.Length && font.MeasureString( paragraph.Substring( iStart, iEnd + 1 - iStart ) ).X <= _iWidth )
                    {
                        iEnd++;
                    }
                    if( iEnd < paragraph.Length && paragraph[iEnd] == ' ' )
                    {
                        iEnd++;
                    }
                    else
                    {
                        int iSpace = paragraph.LastIndexOf( ' ', iEnd - 1, iEnd - iStart );
                        if( iSpace > iStart ) iEnd = iSpace + 1;
                    }

                    WrappedLines.Add( new Tuple<string, bool>( paragraph.Substring( iStart, iEnd - iStart ), false ) );
                    iStart = iEnd;
                }
                WrappedLines.Add( new Tuple<string, bool>( paragraph.Substring( iStart ), bHardBreak ) );
            }

            ContentHeight = WrappedLines.Count * LineHeight + Padding.Vertical;
        }

        //----------------------------------------------------------------------
        /// <summary>The line and column of a character index in the wrapped lines.</summary>
        Point LineOf( int _iOffset )
        {
            int iLineStart = 0;
            for( int i = 0; i < WrappedLines.Count; i++ )
            {
                int iLength = WrappedLines[i].Item1.Length;
                int iNext = iLineStart + iLength + ( WrappedLines[i].Item2 ? 1 : 0 );
                if( _iOffset < iNext || i == WrappedLines.Count - 1 || ( _iOffset == iLineStart + iLength && WrappedLines[i].Item2 ) )
                {
                    return new Point( Math.Min( _iOffset - iLineStart, iLength ), i );
                }
                iLineStart = iNext;
            }
            return Point.Zero;
        }

        int OffsetOf( int _iLine, int _iColumn )
        {
            int iOffset = 0;
            for( int i = 0; i < _iLine && i < WrappedLines.Count; i++ )
            {
                iOffset += WrappedLines[i].Item1.Length + ( WrappedLines[i].Item2 ? 1 : 0 );
            }
            if( _iLine < WrappedLines.Count ) iOffset += Math.Min( _iColumn, WrappedLines[_iLine].Item1.Length );
            return Math.Min( iOffset, mstrText.Length );
        }

        //----------------------------------------------------------------------
        void Insert( string _strText )
        {
            if( IsReadOnly ) return;
            if( TextInsertedHandler != null && !TextInsertedHandler( this, Caret.Offset, _strText ) ) return;

            int iOffset = Caret.Offset + _strText.Length;
            SetText( mstrText.Insert( Caret.Offset, _strText ) );
            Caret.Offset = iOffset;
            mfCaretTimer = 0f;
        }

        void Remove( int _iStart, int _iEnd )
        {
            if( IsReadOnly || _iStart < 0 || _iEnd > mstrText.Length || _iStart >= _iEnd ) return;
            if( TextRemovedHandler != null && !TextRemovedHandler( this, _iStart, _iEnd ) ) return;

            SetText( mstrText.Remove( _iStart, _iEnd - _iStart ) );
            Caret.Offset = _iStart;
            mfCaretTimer = 0f;
        }

        protected internal override void OnTextEntered( char _char )
        {
            if( char.IsControl( _char ) ) return;
            Insert( _char.ToString() );
        }

        protected internal override void OnOSKeyPress( OSKey _key )
        {
            if( IsReadOnly )
            {
                base.OnOSKeyPress( _key );
                return;
            }

            Point caret = LineOf( Caret.Offset );
            switch( _key )
            {
                case OSKey.Enter:  Insert( "\n" ); break;
                case OSKey.Back:   Remove( Caret.Offset - 1, Caret.Offset ); break;
                case OSKey.Delete: Remove( Caret.Offset, Caret.Offset + 1 ); break;
                case OSKey.Left:   Caret.Offset = Math.Max( 0, Caret.Offset - 1 ); break;
                case OSKey.Right:  Caret.Offset = Math.Min( mstrText.Length, Caret.Offset + 1 ); break;
                case OSKey.Home:   Caret.Offset = OffsetOf( caret.Y, 0 ); break;
                case OSKey.End:    Caret.Offset = OffsetOf( caret.Y, int.MaxValue ); break;
                case OSKey.Up:     if( caret.Y > 0 ) Caret.Offset = OffsetOf( caret.Y - 1, caret.X ); break;
                case OSKey.Down:   if( caret.Y < WrappedLines.Count - 1 ) Caret.Offset = OffsetOf( caret.Y + 1, caret.X ); break;
                default:           base.OnOSKeyPress( _key ); break;
            }
            mfCaretTimer = 0f;
        }

        /// <summary>Keys that type or edit text stay in an editable area instead of reaching the parents' shortcuts.</summary>
        protected internal override bool OnKeyPress( Keys _key )
        {
            if( !IsReadOnly && ( EditBox.IsTextKey( _key ) || _key == Keys.Up || _key == Keys.Down ) ) return true;
            return base.OnKeyPress( _key );
        }

        protected internal override bool OnMouseDown( Point _hitPoint, int _iButton )
        {
            if( !CanFocus || _iButton != Screen.Game.InputMgr.PrimaryMouseButton ) return false;

            if( !HasFocus ) Screen.Focus( this );
            if( Caret.AllowSelection && WrappedLines.Count > 0 )
            {
                int iLine = MathHelper.Clamp( (int)( ( _hitPoint.Y - LayoutRect.Y - Padding.Top + Scrollbar.LerpOffset ) / LineHeight ), 0, WrappedLines.Count - 1 );
                string line = WrappedLines[iLine].Item1;
                int iColumn = 0;
                float fX = _hitPoint.X - LayoutRect.X - Padding.Left;
                while( iColumn < line.Length && Font.MeasureString( line.Substring( 0, iColumn + 1 ) ).X < fX )
                {
                    iColumn++;
                }
                Caret.Offset = OffsetOf( iLine, iColumn );
            }
            return true;
        }

        protected internal override void OnMouseWheel( Point _hitPoint, int _iDelta )
        {
            if( !EnableScrolling || !Scrollbar.Scroll( _iDelta, LineHeight * 3 ) )
            {
                base.OnMouseWheel( _hitPoint, _iDelta );
            }
        }

        //----------------------------------------------------------------------
        public override void DoLayout( Rectangle _containerRect )
        {
            base.DoLayout( _containerRect );

            if( LayoutRect.Width != miWrapWidth ) DoWrap( LayoutRect.Width );

            Rectangle view = new Rectangle( LayoutRect.X, LayoutRect.Y + Padding.Top, LayoutRect.Width, LayoutRect.Height - Padding.Vertical );
            Scrollbar.DoLayout( view, EnableScrolling ? WrappedLines.Count * LineHeight : 0 );
        }

        public override void Update( float _fElapsedTime )
        {
            mfCaretTimer += _fElapsedTime;
            Scrollbar.Update( _fElapsedTime );
        }

        public override void Draw()
        {
            if( !Visible ) return;

            float fOpacity = GetDrawOpacity();
            Screen.DrawBox( PanelTex, LayoutRect, Screen.Style.TextAreaFrameCornerSize, mStyle.BackgroundTint * fOpacity );

            UIFont font = Font;
            if( font.SpriteFont == null ) return;

            Rectangle clip = LayoutRect;
            clip.Inflate( -Screen.Style.TextAreaScissorOffset, -Screen.Style.TextAreaScissorOffset );
            Screen.PushScissorRectangle( clip );

            int iX = LayoutRect.X + Padding.Left;
            float fY = LayoutRect.Y + Padding.Top + font.YOffset - Scrollbar.LerpOffset;
            foreach( Tuple<string, bool> line in WrappedLines )
            {
                if( fY > LayoutRect.Bottom ) break;
                if( fY + LineHeight >= LayoutRect.Top )
                {
                    Screen.Game.DrawString( font, line.Item1, new Vector2( iX, (int)fY ), mStyle.StringColor * fOpacity );
                }
                fY += LineHeight;
            }

            if( HasFocus && !IsReadOnly && ( mfCaretTimer % 1f ) < 0.5f && WrappedLines.Count > 0 )
            {
                Point caret = LineOf( Caret.Offset );
                string before = WrappedLines[caret.Y].Item1.Substring( 0, caret.X );
                int iCaretX = iX + (int)font.MeasureString( before ).X;
                int iCaretY = LayoutRect.Y + Padding.Top + caret.Y * LineHeight - (int)Scrollbar.LerpOffset;
                Screen.Game.Draw( Screen.Game.WhitePixel, new Rectangle( iCaretX, iCaretY, 2, LineHeight ), mStyle.StringColor * fOpacity );
            }

            Screen.PopScissorRectangle();

            if( EnableScrolling ) Scrollbar.Draw();
        }
    }
}
