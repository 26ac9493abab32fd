// Stand-in for NuclearWinter's Resolution: the output display mode and the fixed internal UI resolution.
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace NuclearWinter
{
    public static class Resolution
    {
        /// <summary>The resolution the UI is laid out in; drawing scales it to the output mode.</summary>
        public static ScreenMode InternalMode { get; private set; } = new ScreenMode( 1920, 1080 );

        /// <summary>The current output mode (the back buffer size).</summary>
        public static ScreenMode Mode { get; private set; }

        const int siMinWidth = 800;
        const int siMinHeight = 600;

        /// <summary>Applies a back buffer size; false when the mode cannot be used (too small, or not a
        /// mode of the display in full screen).</summary>
        public static bool Initialize( GraphicsDeviceManager _graphics, ScreenMode _mode, bool _bFullscreen )
        {
            if( _mode == null || _mode.Width < siMinWidth || _mode.Height < siMinHeight )
            {
                return false;
            }

            DisplayMode desktop = GraphicsAdapter.DefaultAdapter.CurrentDisplayMode;
            if( _bFullscreen )
            {
                bool bSupported = false;
                foreach( DisplayMode displayMode in GraphicsAdapter.DefaultAdapter.SupportedDisplayModes )
                {
                    if( displayMode.Width == _mode.Width && displayMode.Height == _mode.Height )
                    {
                        bSupported = true;
                        break;
                    }
                }
                if( !bSupported ) return false;
            }
            else if( _mode.Width > desktop.Width || _mode.Height > desktop.Height )
            {
                return false;
            }

            _graphics.PreferredBackBufferWidth = _mode.Width;
            _graphics.PreferredBackBufferHeight = _mode.Height;
            _graphics.IsFullScreen = _bFullscreen;
            if( _graphics.GraphicsDevice != null )
            {
                _graphics.ApplyChanges();
            }

            Mode = _mode;
            return true;
        }

        /// <summary>Whether a display mode can be offered as an output resolution.</summary>
        public static bool IsValidDisplayMode( DisplayMode _mode )
        {
            return _mode.Width >= siMinWidth && _mode.Height >= siMinHeight;
        }
    }
}
