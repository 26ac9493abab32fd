/*
 * Wraps an Image widget so that its texture comes from a DataTexture. Assigning DataTex or
 * TextureFile copies the texture and source rectangle into the base widget, and the public Texture
 * setter is blocked. Both Draw overloads re-fetch the texture from the DataTexture when the cached
 * one has been disposed. Content size is taken from the DataTexture's own width and height.
 */
using System;
using Microsoft.Xna.Framework.Graphics;

using NuclearWinter.UI;
using ArmadaData;

namespace Armada
{
    public class ArmadaImage : Image
    {
        #region Properties

        /// <summary>
        /// Backing store for DataTex; null means the image has no texture source.
        /// </summary>
        private DataTexture _dataTex;
        public DataTexture DataTex
        {
            get { return _dataTex; }
            // Writes through base.Texture because this class's own Texture setter only asserts.
            // Clearing to null drops the texture but leaves SrcRect as it was.
            set
            {
                _dataTex = value;
                if ( value != null )
                {
                    SrcRect = _dataTex.Get().SrcRect;
                    base.Texture = _dataTex.Get().Texture;
                }
                else
                {
                    base.Texture = null;
                }
            }
        }

        public String TextureFile
        {
            set
            {
                // A null file clears the image; any other value builds a new DataTexture from the
                // path.
                if (value == null)
                {
                    DataTex = null;
                    return;
                }
                DataTex = new DataTexture( value );
            }
        }

        override public Texture2D Texture
        {
            get
            {
                RectTexture dt = DataTex.Get();
                if (dt == null)
                {
                    return null;
                }
                return dt.Texture;
            }
            set
            {
                ArmadaDebug.DebugTools.Assert( false, "Can't set ArmadaImage Texture directly" );
            }
        }

        protected override internal void UpdateContentSize()
        {
            // With no DataTex, the content size keeps whatever values it already had.
            if ( DataTex != null )
            {
                ContentWidth = DataTex.Width;
                ContentHeight = DataTex.Height;
            }
        }

        #endregion

        #region Life Cycle

        public ArmadaImage(Screen screen) : base(screen, null)
        {
            // Only this constructor turns hovering off; the other two keep the base default.
            CanHover = false;
        }

        public ArmadaImage( Screen screen, String file, bool stretch = false ) : base( screen, null, stretch )
        {
            if ( file != null )
            {
                DataTex = new DataTexture( file );
            }
        }

        public ArmadaImage( Screen screen, DataTexture dataTex, bool stretch = false ) : base( screen, null, stretch )
        {
            DataTex = dataTex;
        }

        #endregion

        public override void Draw()
        {
            if (mTexture == null)
            {
                return;
            }

            // A disposed texture is replaced with the current one from DataTex before the base
            // draw uses it.
            if (mTexture.IsDisposed)
            {
                //renegotiate this texture
                base.Texture = DataTex.Get().Texture;
            }

            base.Draw();
        }

        public override void Draw( Microsoft.Xna.Framework.Vector2 pos, float opacity )
        {
            // Invisible or fully transparent images return before the texture refresh, so a
            // disposed texture stays in place until the image is actually drawn.
            if ( !Visible || GetDrawOpacity() == 0.0f )
            {
                return;
            }

            if ( mTexture == null )
            {
                return;
            }

            if (mTexture.IsDisposed)
            {
                //renegotiate this texture
                base.Texture = DataTex.Get().Texture;
            }

            base.Draw( pos, opacity );
        }
    }
}
