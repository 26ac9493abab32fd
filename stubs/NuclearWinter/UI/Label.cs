// Stand-in for NuclearWinter's Label: a line (or wrapped block) of text with alignment, colour, ellipsis and outline.
using System;
using System.Collections.Generic;
using System.Text;

using Microsoft.Xna.Framework;

namespace NuclearWinter.UI
{
    public class Label : Widget
    {
        //----------------------------------------------------------------------
        string mstrText;
        public string Text
        {
            get { return mstrText; }
            set
            {
                mstrText = value ?? "";
                UpdateContentSize();
            }
        }

        UIFont mFont;
        public UIFont Font
        {
            get { return mFont; }
            set
            {
                mFont = value;
                UpdateContentSize();
            }
        }

        /// <summary>Horizontal alignment of the text inside the padded layout rect; see Draw for the vertical place.</summary>
        public Anchor Anchor;

        public Color Color;

        /// <summary>Colour before any fade; the game's animated groups set Color from it.</summary>
        public Color BaseColor;

        public Color OutlineColor = Color.Black;
        public int OutlineRadius;

        bool mbWrapText;
        /// <summary>Breaks the text into lines that fit the layout width.</summary>
        public bool WrapText
        {
            get { return mbWrapText; }
            set
            {
                mbWrapText = value;
                UpdateContentSize();
            }
        }

        /// <summary>Cuts text too wide for the layout rect and ends it with "...".</summary>
        public bool UseEllipsis = true;

        /// <summary>True when the last layout had to cut the text.</summary>
        public bool HasEllipsis { get; private set; }

        List<string> mlLines = new List<string>();
        object mBuiltFor;

        //----------------------------------------------------------------------
        public Label( Screen _screen, string _strText = "", Anchor _anchor = Anchor.Center )
            : this( _screen, _strText, _anchor, _screen.Style.DefaultTextColor )
        {
        }

        public Label( Screen _screen, string _strText, Color _color )
            : this( _screen, _strText, Anchor.Center, _color )
        {
        }

        public Label( Screen _screen, string _strText, Anchor _anchor, Color _color )
            : base( _screen )
        {
            // A label only shows text: the mouse goes through it to the widgets under it.
            CanHover = false;
            mstrText = _strText ?? "";
            mFont = _screen.Style.LargeFont;
            Anchor = _anchor;
            Color = _color;
            BaseColor = _color;
            UpdateContentSize();
        }

        //----------------------------------------------------------------------
        int TextWidth
        {
            get { return LayoutRect.Width - Padding.Horizontal; }
        }

        protected internal override void UpdateContentSize()
        {
            if( mFont != null )
            {
                ContentWidth = (int)mFont.MeasureString( mstrText ).X + Padding.Horizontal;
                BuildLines();
                ContentHeight = Math.Max( 1, mlLines.Count ) * mFont.LineSpacing + Padding.Vertical;
            }
            base.UpdateContentSize();
        }

        public override void DoLayout( Rectangle _containerRect )
        {
            base.DoLayout( _containerRect );
            if( mFont == null ) return;

            BuildLines();
            if( mbWrapText )
            {
                ContentHeight = Math.Max( 1, mlLines.Count ) * mFont.LineSpacing + Padding.Vertical;
            }
        }

        /// <summary>Splits the text into the lines to draw: wrapped to the layout width, or one line
        /// cut with an ellipsis, or the text as it is.</summary>
        void BuildLines()
        {
            int iWidth = TextWidth;
            if( mFont == null ) return;

            // Measuring is slow: rebuild only when something the lines depend on changed.
            var key = Tuple.Create( mstrText, iWidth, mFont.SpriteFont, mFont.LineSpacing, mbWrapText, UseEllipsis );
            if( key.Equals( mBuiltFor ) ) return;
            mBuiltFor = key;

            mlLines.Clear();
            HasEllipsis = false;

            if( mbWrapText && iWidth > 0 )
            {
                foreach( string paragraph in mstrText.Split( '\n' ) )
                {
                    WrapParagraph( paragraph, iWidth );
                }
            }
            else if( UseEllipsis && iWidth > 0 && mFont.MeasureString( mstrText ).X > iWidth )
            {
                HasEllipsis = true;
                const string strEllipsis = "...";
                int iLength = mstrText.Length;
                while( iLength > 0 && mFont.MeasureString( mstrText.Substring( 0, iLength ) + strEllipsis ).X > iWidth )
                {
                    iLength--;
                }
                mlLines.Add( mstrText.Substring( 0, iLength ).TrimEnd() + strEllipsis );
            }
            else
            {
                mlLines.AddRange( mstrText.Split( '\n' ) );
            }
        }

        void WrapParagraph( string _strParagraph, int _iWidth )
        {
            StringBuilder line = new StringBuilder();
            foreach( string word in _strParagraph.Split( ' ' ) )
            {
                string candidate = line.Length == 0 ? word : line + " " + word;
                if( line.Length > 0 && mFont.MeasureString( candidate ).X > _iWidth )
                {
                    mlLines.Add( line.ToString() );
                    line.Clear();
                    line.Append( word );
                }
                else
                {
                    line.Clear();
                    line.Append( candidate );
                }
            }
            mlLines.Add( line.ToString() );
        }

        //----------------------------------------------------------------------
        public override void Draw()
        {
            if( !Visible || mFont == null || mFont.SpriteFont == null ) return;

            int iLineHeight = mFont.LineSpacing;
            int iTotalHeight = mlLines.Count * iLineHeight;
            // A line, or a centre-anchored wrapped block, is centred in its rect; a wrapped block
            // anchored at the start or end begins at the top, as its callers stack it by ContentHeight.
            float fY = LayoutRect.Y + Padding.Top + ( mbWrapText && Anchor != Anchor.Center ? 0 : ( LayoutRect.Height - Padding.Vertical - iTotalHeight ) / 2 ) + mFont.YOffset;

            foreach( string line in mlLines )
            {
                float fLineWidth = mFont.MeasureString( line ).X;
                float fX = LayoutRect.X + Padding.Left;
                if( Anchor == Anchor.Center )
                {
                    fX += ( TextWidth - fLineWidth ) / 2f;
                }
                else if( Anchor == Anchor.End )
                {
                    fX += TextWidth - fLineWidth;
                }

                Vector2 position = new Vector2( (int)fX, (int)fY );
                if( OutlineRadius > 0 )
                {
                    Color outline = OutlineColor * ( Color.A / 255f );
                    for( int dx = -OutlineRadius; dx <= OutlineRadius; dx += OutlineRadius )
                    {
                        for( int dy = -OutlineRadius; dy <= OutlineRadius; dy += OutlineRadius )
                        {
                            if( dx != 0 || dy != 0 )
                            {
                                Screen.Game.DrawString( mFont, line, position + new Vector2( dx, dy ), outline );
                            }
                        }
                    }
                }
                Screen.Game.DrawString( mFont, line, position, Color );
                fY += iLineHeight;
            }
        }
    }
}
