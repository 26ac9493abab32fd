// Stand-in for NuclearWinter's NuclearGame: the Game base class owning graphics, input, game states and the UI sprite batch.
using System;
using System.Collections.Generic;
using System.Text;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

using NuclearWinter.GameFlow;
using NuclearWinter.Input;
using NuclearWinter.UI;

namespace NuclearWinter
{
    public class NuclearGame : Game
    {
        //----------------------------------------------------------------------
        public GraphicsDeviceManager Graphics { get; private set; }
        public InputManager InputMgr { get; private set; }
        public GameStateMgr<NuclearGame> GameStateMgr { get; private set; }

        /// <summary>The player whose pad drives the menus; null when nobody has taken charge.</summary>
        public PlayerIndex? PlayerInCharge { get; set; }

        /// <summary>The control mode the menus last used, handed on to new menu managers.</summary>
        public UIControlMode? CurrentControlMode { get; internal set; }

        /// <summary>World time multiplier; 0 pauses the simulation.</summary>
        public int TimeScale { get; set; } = 1;

        SpriteBatch SpriteBatch;
        public RasterizerState ScissorRasterizerState { get; private set; }

        /// <summary>A 1x1 white texture for plain fills.</summary>
        internal Texture2D WhitePixel { get; private set; }

        readonly bool mbUseFixedInternalMode;

        //----------------------------------------------------------------------
        /// <param name="_bUseFixedInternalMode">The UI is drawn from the internal resolution scaled into
        /// the title-safe area; otherwise it is drawn 1:1 in back-buffer pixels.</param>
        public NuclearGame( bool _bUseFixedInternalMode )
        {
            mbUseFixedInternalMode = _bUseFixedInternalMode;
            Graphics = new GraphicsDeviceManager( this );
            // XNA's half-pixel convention, which the game's effects were written against; it also
            // hands shaders the viewport size (posFixup), which the placeholder effects draw by.
            Graphics.PreferHalfPixelOffset = true;
            Content.RootDirectory = "Content";
        }

        protected override void Initialize()
        {
            InputMgr = new InputManager( this );
            GameStateMgr = new GameStateMgr<NuclearGame>( this );

            SpriteBatch = new SpriteBatch( GraphicsDevice );
            ScissorRasterizerState = new RasterizerState { CullMode = CullMode.None, ScissorTestEnable = true };
            WhitePixel = new Texture2D( GraphicsDevice, 1, 1 );
            WhitePixel.SetData( new[] { Color.White } );

            base.Initialize();
        }

        //----------------------------------------------------------------------
        // Screen geometry
        /// <summary>The largest back-buffer rectangle with the internal resolution's aspect, centred.</summary>
        public Rectangle TitleSafeArea
        {
            get
            {
                Rectangle viewport = GraphicsDevice.Viewport.Bounds;
                if( !mbUseFixedInternalMode ) return viewport;

                ScreenMode internalMode = Resolution.InternalMode;
                float fScale = Math.Min( (float)viewport.Width / internalMode.Width, (float)viewport.Height / internalMode.Height );
                int iWidth = (int)( internalMode.Width * fScale );
                int iHeight = (int)( internalMode.Height * fScale );
                return new Rectangle( viewport.X + ( viewport.Width - iWidth ) / 2, viewport.Y + ( viewport.Height - iHeight ) / 2, iWidth, iHeight );
            }
        }

        /// <summary>Maps internal-resolution UI coordinates into the title-safe area of the back buffer.</summary>
        public Matrix GameMatrix
        {
            get
            {
                if( !mbUseFixedInternalMode ) return Matrix.Identity;

                Rectangle safeArea = TitleSafeArea;
                float fScale = (float)safeArea.Width / Resolution.InternalMode.Width;
                return Matrix.CreateScale( fScale, fScale, 1f ) * Matrix.CreateTranslation( safeArea.X, safeArea.Y, 0f );
            }
        }

        /// <summary>Maps internal-resolution coordinates over the whole back buffer.</summary>
        public Matrix SpriteMatrix
        {
            get
            {
                if( !mbUseFixedInternalMode ) return Matrix.Identity;

                Rectangle viewport = GraphicsDevice.Viewport.Bounds;
                return Matrix.CreateScale( (float)viewport.Width / Resolution.InternalMode.Width, (float)viewport.Height / Resolution.InternalMode.Height, 1f );
            }
        }

        /// <summary>Restores the scissor rectangle to the whole back buffer.</summary>
        public void ResetScissorRect( bool _bApplyToDevice = false )
        {
            if( GraphicsDevice == null ) return;
            GraphicsDevice.ScissorRectangle = GraphicsDevice.Viewport.Bounds;
        }

        /// <summary>Wraps text into lines no wider than the given width. Each line comes with
        /// true when it ends a paragraph (an explicit line break or the end of the text).</summary>
        public static List<Tuple<string, bool>> WrapText( SpriteFont _font, string _strText, int _iMaxWidth, out float _fWidestLine )
        {
            var lines = new List<Tuple<string, bool>>();
            _fWidestLine = 0f;
            if( _strText == null ) return lines;

            string[] paragraphs = _strText.Replace( "\r", "" ).Split( '\n' );
            foreach( string paragraph in paragraphs )
            {
                string[] words = paragraph.Split( ' ' );
                var line = new StringBuilder();

                foreach( string word in words )
                {
                    string candidate = line.Length == 0 ? word : line + " " + word;
                    if( line.Length > 0 && _font.MeasureString( candidate ).X > _iMaxWidth )
                    {
                        string strLine = line.ToString();
                        _fWidestLine = Math.Max( _fWidestLine, _font.MeasureString( strLine ).X );
                        lines.Add( Tuple.Create( strLine, false ) );
                        line.Clear();
                        line.Append( word );
                    }
                    else
                    {
                        line.Clear();
                        line.Append( candidate );
                    }
                }

                string strLast = line.ToString();
                _fWidestLine = Math.Max( _fWidestLine, _font.MeasureString( strLast ).X );
                lines.Add( Tuple.Create( strLast, true ) );
            }
            return lines;
        }

        //----------------------------------------------------------------------
        // UI sprite batch: widgets draw through these; a game may route them elsewhere.
        public virtual void Begin()
        {
            SpriteBatch.Begin();
        }

        public virtual void Begin( SpriteSortMode _sortMode, BlendState _blendState )
        {
            SpriteBatch.Begin( _sortMode, _blendState );
        }

        public virtual void Begin( SpriteSortMode _sortMode, BlendState _blendState, SamplerState _samplerState, DepthStencilState _depthStencilState, RasterizerState _rasterizerState )
        {
            SpriteBatch.Begin( _sortMode, _blendState, _samplerState, _depthStencilState, _rasterizerState );
        }

        public virtual void Begin( SpriteSortMode _sortMode, BlendState _blendState, SamplerState _samplerState, DepthStencilState _depthStencilState, RasterizerState _rasterizerState, Effect _effect )
        {
            SpriteBatch.Begin( _sortMode, _blendState, _samplerState, _depthStencilState, _rasterizerState, _effect );
        }

        public virtual void Begin( SpriteSortMode _sortMode, BlendState _blendState, SamplerState _samplerState, DepthStencilState _depthStencilState, RasterizerState _rasterizerState, Effect _effect, Matrix _transformMatrix )
        {
            SpriteBatch.Begin( _sortMode, _blendState, _samplerState, _depthStencilState, _rasterizerState, _effect, _transformMatrix );
        }

        public virtual void End()
        {
            SpriteBatch.End();
        }

        public virtual void Draw( Texture2D _texture, Vector2 _position, Color _color )
        {
            SpriteBatch.Draw( _texture, _position, _color );
        }

        public virtual void Draw( Texture2D _texture, Rectangle _destinationRectangle, Color _color )
        {
            SpriteBatch.Draw( _texture, _destinationRectangle, _color );
        }

        public virtual void Draw( Texture2D _texture, Rectangle _destinationRectangle, Rectangle? _sourceRectangle, Color _color )
        {
            SpriteBatch.Draw( _texture, _destinationRectangle, _sourceRectangle, _color );
        }

        public virtual void Draw( Texture2D _texture, Vector2 _position, Rectangle? _sourceRectangle, Color _color )
        {
            SpriteBatch.Draw( _texture, _position, _sourceRectangle, _color );
        }

        public virtual void Draw( Texture2D _texture, Rectangle _destinationRectangle, Rectangle? _sourceRectangle, Color _color, float _fRotation, Vector2 _origin, SpriteEffects _effects, float _fLayerDepth )
        {
            SpriteBatch.Draw( _texture, _destinationRectangle, _sourceRectangle, _color, _fRotation, _origin, _effects, _fLayerDepth );
        }

        public virtual void Draw( Texture2D _texture, Vector2 _position, Rectangle? _sourceRectangle, Color _color, float _fRotation, Vector2 _origin, float _fScale, SpriteEffects _effects, float _fLayerDepth )
        {
            SpriteBatch.Draw( _texture, _position, _sourceRectangle, _color, _fRotation, _origin, _fScale, _effects, _fLayerDepth );
        }

        public virtual void Draw( Texture2D _texture, Vector2 _position, Rectangle? _sourceRectangle, Color _color, float _fRotation, Vector2 _origin, Vector2 _scale, SpriteEffects _effects, float _fLayerDepth )
        {
            SpriteBatch.Draw( _texture, _position, _sourceRectangle, _color, _fRotation, _origin, _scale, _effects, _fLayerDepth );
        }

        public virtual void DrawString( SpriteFont _font, string _strText, Vector2 _position, Color _color )
        {
            SpriteBatch.DrawString( _font, _strText, _position, _color );
        }

        public virtual void DrawString( SpriteFont _font, StringBuilder _text, Vector2 _position, Color _color )
        {
            SpriteBatch.DrawString( _font, _text, _position, _color );
        }

        public virtual void DrawString( SpriteFont _font, string _strText, Vector2 _position, Color _color, float _fRotation, Vector2 _origin, Vector2 _scale, SpriteEffects _effects, float _fLayerDepth )
        {
            SpriteBatch.DrawString( _font, _strText, _position, _color, _fRotation, _origin, _scale, _effects, _fLayerDepth );
        }

        public virtual void DrawString( SpriteFont _font, string _strText, Vector2 _position, Color _color, float _fRotation, Vector2 _origin, float _fScale, SpriteEffects _effects, float _fLayerDepth )
        {
            SpriteBatch.DrawString( _font, _strText, _position, _color, _fRotation, _origin, _fScale, _effects, _fLayerDepth );
        }

        public virtual void DrawString( SpriteFont _font, StringBuilder _text, Vector2 _position, Color _color, float _fRotation, Vector2 _origin, float _fScale, SpriteEffects _effects, float _fLayerDepth )
        {
            SpriteBatch.DrawString( _font, _text, _position, _color, _fRotation, _origin, _fScale, _effects, _fLayerDepth );
        }

        public virtual void DrawString( SpriteFont _font, StringBuilder _text, Vector2 _position, Color _color, float _fRotation, Vector2 _origin, Vector2 _scale, SpriteEffects _effects, float _fLayerDepth )
        {
            SpriteBatch.DrawString( _font, _text, _position, _color, _fRotation, _origin, _scale, _effects, _fLayerDepth );
        }
    }
}
