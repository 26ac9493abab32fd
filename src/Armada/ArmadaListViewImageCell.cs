/*
 * Makes a list-view image cell that remembers the texture's file name and fetches the texture from
 * ArmadaData.TextureManager. Because the name is kept, a disposed texture can be fetched again by
 * name when the Image getter or Draw runs. Setting Image directly only asserts; textures go in
 * through TextureFile or TextureRef.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

using NuclearWinter.UI;
using ArmadaData;

namespace Armada
{
    public class ArmadaListViewImageCell : ListViewImageCell
    {
        /// <summary>
        /// Only the DataTexture's FilePath is kept; the texture itself is fetched again through
        /// TextureFile.
        /// </summary>
        public DataTexture TextureRef { set { TextureFile = value.FilePath; } }

        private string _filename;
        public string TextureFile
        {
            set
            {
                // The name is stored before loading so that later refreshes can ask TextureManager
                // for the same texture.
                _filename = value;
                if (_filename != null)
                {
                    base.Image = ArmadaData.TextureManager.GetTexture(_filename);
                }
                else
                {
                    base.Image = null;
                }
            }
        }

        override public Texture2D Image
        {
            get
            {
                // Reading Image replaces the stored texture in place when it is disposed and a
                // file name is known; a null texture or a null name is returned unchanged.
                if (mTexture != null)
                {
                    if (_filename != null)
                    {
                        if (mTexture.IsDisposed)
                        {
                            //renegotiate this texture
                            mTexture = ArmadaData.TextureManager.GetTexture(_filename);
                        }
                    }
                }
                return mTexture;
            }
            set
            {
                ArmadaDebug.DebugTools.Assert(false, "Can't set ArmadaImage Texture directly");
            }
        }

        // only supports image cells
        public ArmadaListViewImageCell(ListView _view, DataTexture tex, int _iForcedHeight = 0)
            : base(_view, null, _iForcedHeight)
        {
            // TextureRef already loads base.Image through TextureFile; the block below fetches by
            // the same name once more.
            TextureRef = tex;
            if (_filename != null)
            {
                base.Image = ArmadaData.TextureManager.GetTexture(_filename);
            }
        }

        protected override internal void Draw(Point _location)
        {
            if (Image == null)
            {
                return;
            }

            if (Image.IsDisposed)
            {
                //renegotiate this texture
                base.Image = ArmadaData.TextureManager.GetTexture(_filename);
            }

            base.Draw(_location);
        }
    }
}
