// Stand-in for NuclearWinter's Image: a texture drawn at its natural size or stretched, with colour, flip and rotation.
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace NuclearWinter.UI
{
    public class Image : Widget
    {
        //----------------------------------------------------------------------
        protected Texture2D mTexture;
        public virtual Texture2D Texture
        {
            get { return mTexture; }
            set
            {
                mTexture = value;
                UpdateContentSize();
            }
        }

        protected bool mbStretch;
        /// <summary>Fills the padded layout rect instead of drawing at the natural size.</summary>
        public bool Stretch
        {
            get { return mbStretch; }
            set { mbStretch = value; }
        }

        /// <summary>Part of the texture to draw; the whole texture when null.</summary>
        public Rectangle? SrcRect;

        public Color Color = Color.White;

        /// <summary>Colour before any fade; the game's animated groups set Color from it.</summary>
        public Color BaseColor = Color.White;

        /// <summary>Mirrors the image horizontally.</summary>
        public bool Flip;

        /// <summary>Rotation in radians around the image centre.</summary>
        public float Rotation;

        //----------------------------------------------------------------------
        public Image( Screen _screen, Texture2D _texture = null, bool _bStretch = false )
            : base( _screen )
        {
            mTexture = _texture;
            mbStretch = _bStretch;
            // Not the virtual UpdateContentSize: subclasses are not set up yet.
            if( _texture != null )
            {
                ContentWidth = _texture.Width;
                ContentHeight = _texture.Height;
            }
        }

        //----------------------------------------------------------------------
        Point NaturalSize
        {
            get
            {
                if( SrcRect.HasValue ) return new Point( SrcRect.Value.Width, SrcRect.Value.Height );
                return mTexture != null ? new Point( mTexture.Width, mTexture.Height ) : Point.Zero;
            }
        }

        protected internal override void UpdateContentSize()
        {
            Point size = NaturalSize;
            ContentWidth = size.X + Padding.Horizontal;
            ContentHeight = size.Y + Padding.Vertical;
            base.UpdateContentSize();
        }

        //----------------------------------------------------------------------
        /// <summary>An image only shows; the mouse reaches the widgets under it, such as a
        /// transparent fade laid over a screen's buttons.</summary>
        public override Widget HitTest( Point _point )
        {
            return null;
        }

        //----------------------------------------------------------------------
        public override void Draw()
        {
            if( !Visible || mTexture == null ) return;

            SpriteEffects effects = Flip ? SpriteEffects.FlipHorizontally : SpriteEffects.None;

            if( mbStretch )
            {
                Rectangle dest = new Rectangle( LayoutRect.X + Padding.Left, LayoutRect.Y + Padding.Top,
                    LayoutRect.Width - Padding.Horizontal, LayoutRect.Height - Padding.Vertical );
                Point size = NaturalSize;
                Vector2 origin = new Vector2( size.X, size.Y ) / 2f;
                dest.Offset( dest.Width / 2, dest.Height / 2 );
                Screen.Game.Draw( mTexture, dest, SrcRect, Color, Rotation, origin, effects, 0f );
            }
            else
            {
                Point size = NaturalSize;
                Vector2 center = new Vector2( LayoutRect.Center.X + ( Padding.Left - Padding.Right ) / 2, LayoutRect.Center.Y + ( Padding.Top - Padding.Bottom ) / 2 );
                Screen.Game.Draw( mTexture, center, SrcRect, Color, Rotation, new Vector2( size.X, size.Y ) / 2f, 1f, effects, 0f );
            }
        }

        /// <summary>Draws the image at its natural size with its top-left corner at a point.</summary>
        public virtual void Draw( Vector2 _position, float _fOpacity )
        {
            if( !Visible || mTexture == null ) return;

            SpriteEffects effects = Flip ? SpriteEffects.FlipHorizontally : SpriteEffects.None;
            Screen.Game.Draw( mTexture, _position, SrcRect, Color * _fOpacity, Rotation, Vector2.Zero, 1f, effects, 0f );
        }
    }
}
