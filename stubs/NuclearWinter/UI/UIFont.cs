// Stand-in for NuclearWinter's UIFont: a shared, re-assignable SpriteFont with an optional line height.
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace NuclearWinter.UI
{
    public class UIFont
    {
        public SpriteFont SpriteFont { get; private set; }

        int? miLineSpacing;

        public UIFont()
        {
        }

        public UIFont( SpriteFont _font )
        {
            SetFont( _font );
        }

        /// <summary>Swaps the font in place, so every holder of this UIFont sees the new one.</summary>
        public void SetFont( SpriteFont _font )
        {
            SpriteFont = _font;
            miLineSpacing = null;
        }

        /// <summary>Swaps the font in place and overrides its line height.</summary>
        public void SetFont( SpriteFont _font, int _iLineSpacing )
        {
            SpriteFont = _font;
            miLineSpacing = _iLineSpacing;
        }

        public int LineSpacing
        {
            get { return miLineSpacing ?? ( SpriteFont != null ? SpriteFont.LineSpacing : 0 ); }
        }

        /// <summary>Vertical offset that centres the font's glyphs in the overridden line height.</summary>
        public int YOffset
        {
            get { return SpriteFont != null ? ( LineSpacing - SpriteFont.LineSpacing ) / 2 : 0; }
        }

        public Vector2 MeasureString( string _strText )
        {
            if( SpriteFont == null || string.IsNullOrEmpty( _strText ) )
            {
                return new Vector2( 0, LineSpacing );
            }

            Vector2 size = SpriteFont.MeasureString( _strText );
            if( miLineSpacing.HasValue )
            {
                int iLines = 1;
                foreach( char c in _strText )
                {
                    if( c == '\n' ) iLines++;
                }
                size.Y = iLines * LineSpacing;
            }
            return size;
        }

        public static implicit operator SpriteFont( UIFont _font )
        {
            return _font?.SpriteFont;
        }
    }
}
