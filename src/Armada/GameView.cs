/*
 * Renders the game world for one camera into an off-screen bloom target, then copies that target
 * onto the viewport. Each frame, PreDraw draws the team's world render target through the fog
 * shader and adds sun rays on top. For a player-controlled faction it also adds unit outlines, and
 * at medium quality or higher it passes the result through bloom. Draw then blits the finished
 * target into LayoutRect. Both render targets are sized to the layout and rebuilt on resize, on
 * lost content and on graphics device reset. A separate fade timer, advanced in Update, moves a
 * fade alpha between 0 and 1 and fires a callback when a fade ends.
 */
using Armada.Graphics;
using ArmadaData;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;
using NuclearWinter.UI;
using static NuclearWinter.UI.AnchoredRect;



namespace Armada
{
    public class GameView : CustomViewport
    {
        /// <summary>
        /// Supplies the world, rules and description; PreDraw returns before drawing anything while
        /// it is null or stopped.
        /// </summary>
        protected Session _session;

        public static Point2 WorldMargin = new Point2(0, 0);

        protected GuardedSpriteBatch _hudBatch;

        /// <summary>
        /// Last layout size, kept so PreDraw can rebuild the targets at the same size when their
        /// content is lost.
        /// </summary>
        private Point _resolution;
        /// <summary>
        /// Final image shown by Draw; at medium quality and above it receives the bloom output,
        /// below that the scene is drawn into it directly.
        /// </summary>
        private RenderTarget2D _bloomTarget;
        /// <summary>
        /// Scene target used only at medium quality and above, as the input to bloom.
        /// </summary>
        private RenderTarget2D _bloomTempTarget;


        /// <summary>
        /// Passed to the fog shader as FogColor on every PreDraw, together with _desaturation
        /// below.
        /// </summary>
        private Color _fogColor = new Color(0.65f, 0.6f, 0.5f, 1.00f);

        private float _desaturation = 0.2f;

        public Camera ActiveCamera { get; protected set; }

        /// <summary>
        /// 1 means fully faded in and 0 fully faded out; UpdateFadeTimer clamps it to 1 or 0 when a
        /// fade ends.
        /// </summary>
        protected float _fadeAlpha = 1;
        public bool IsFading => _fadeDirection != 0;
        public bool IsFadingOut => _fadeDirection < 0;
        /// <summary>
        /// True only while a fade-in is running, as given by the sign of _fadeDirection.
        /// </summary>
        public bool IsFadingIn => _fadeDirection > 0;

        // Used to control camera blurring
        private float _cameraBlur;

        public bool TerritoryVisible = true;

        public bool ObserverMode = false;

        /// <summary>
        /// Subscribes to device resets; the listener stays until Dispose is called.
        /// </summary>
        public GameView(Screen screen, Session session) : base(screen)
        {
            _session = session;

            _hudBatch = new GuardedSpriteBatch(screen.Game.GraphicsDevice);
            _hudBatch.Name = "GameView._hudBatch";

            GameWrapper.OnGraphicsDeviceResetEvent.Listen(OnGraphicsDeviceResetEvent);
        }

        /// <summary>
        /// Sets the alpha directly and cancels any running fade without calling its callback. The
        /// argument is inverted: SetFadeAlpha(0.25f) stores 0.75.
        /// </summary>
        public void SetFadeAlpha(float alpha)
        {
            _fadeAlpha = 1.0f - alpha;
            _fadeDirection = 0;
        }

        /// <summary>
        /// Builds both bloom targets at the current layout size and resets the HUD batch; this also
        /// runs after every device reset.
        /// </summary>
        public override void LoadContent()
        {
            base.LoadContent();

            CreateBloomRenderTargets(new Point(LayoutRect.Width, LayoutRect.Height));

            _hudBatch.Reset();
        }

        /// <summary>
        /// Releases both targets and the HUD batch and unsubscribes from device resets, so a reset
        /// no longer calls LoadContent for this view.
        /// </summary>
        public void Dispose()
        {
            _bloomTarget.Dispose();
            _bloomTempTarget.Dispose();
            _hudBatch.Dispose();

            GameWrapper.OnGraphicsDeviceResetEvent.StopListening(OnGraphicsDeviceResetEvent);
        }

        private void OnGraphicsDeviceResetEvent(object sender, EventArgs args)
        {
            LoadContent();
        }

        public override void DoLayout(Rectangle _rect)
        {
            // Captured before base.DoLayout replaces LayoutRect, so the old and new sizes can be
            // compared.
            var oldLayoutRect = LayoutRect;

            base.DoLayout(_rect);

            _resolution = new Point(LayoutRect.Width, LayoutRect.Height);

            // Targets are rebuilt only on a real size change or lost content; a layout pass at the
            // same size keeps them.
            if (LayoutRect.Width != oldLayoutRect.Width || LayoutRect.Height != oldLayoutRect.Height || _bloomTarget.IsContentLost)
            {
                SetResolution(_resolution);
            }
        }

        public void SetResolution(Point screenResolution)
        {
            // Dispose also frees _hudBatch and stops listening for device resets, so both are
            // recreated here afterwards.
            if (_bloomTarget != null && _bloomTarget.IsContentLost)
            {
                this.Dispose();
                _hudBatch = new GuardedSpriteBatch(Screen.Game.GraphicsDevice);
                _hudBatch.Name = "GameView._hudBatch";
                GameWrapper.OnGraphicsDeviceResetEvent.Listen(OnGraphicsDeviceResetEvent);
            }

            // Reached on every call, so the targets always match screenResolution afterwards.
            CreateBloomRenderTargets(screenResolution);

            // The tilt-shift offsets are computed from the bloom target's size, so they are
            // recomputed each time the targets are rebuilt.
            GraphicsManager.GameViewTiltShift.ComputeKernel(7, 3);
            GraphicsManager.GameViewTiltShift.ComputeOffsets(_bloomTarget.Width, _bloomTarget.Height);

            _hudBatch.Reset();
        }

        /// <summary>
        /// Replaces both targets with new ones of the given size, disposing any old ones first.
        /// Both use a colour surface with no depth buffer and PreserveContents, which keeps each
        /// target's pixels across render target switches.
        /// </summary>
        private void CreateBloomRenderTargets(Point screenResolution)
        {
            if (_bloomTempTarget != null)
                _bloomTempTarget.Dispose();
            _bloomTempTarget = new RenderTarget2D(GraphicsManager.Device, screenResolution.X, screenResolution.Y, false, SurfaceFormat.Color, DepthFormat.None, 0, RenderTargetUsage.PreserveContents);
            _bloomTempTarget.Name = "GameView._bloomTempTarget";

            if (_bloomTarget != null)
                _bloomTarget.Dispose();
            _bloomTarget = new RenderTarget2D(GraphicsManager.Device, screenResolution.X, screenResolution.Y, false, SurfaceFormat.Color, DepthFormat.None, 0, RenderTargetUsage.PreserveContents);
            _bloomTarget.Name = "GameView._bloomTarget";
        }

        /// <summary>
        /// Deactivates the previous camera, then activates the new one at the layout size. Passing
        /// null leaves no active camera, and PreDraw then draws nothing.
        /// </summary>
        public void SetCamera(Camera camera)
        {
            if (ActiveCamera != null)
                ActiveCamera.Active = false;

            ActiveCamera = camera;
            if (camera == null)
                return;

            ActiveCamera.SetViewportSize(LayoutRect.Width, LayoutRect.Height);
            ActiveCamera.Active = true;
        }

        public override void Update(float _fElapsedTime)
        {
            base.Update(_fElapsedTime);

            UpdateFadeTimer(_fElapsedTime);
        }

        /// <summary>
        /// The sign of _fadeDirection picks the branch, and its size is the rate applied per unit
        /// of elapsed time. When alpha crosses its bound it is clamped, the direction is zeroed so
        /// the branch stops, and the matching callback runs once.
        /// </summary>
        protected void UpdateFadeTimer(float _fElapsedTime)
        {
            if (_fadeDirection < 0)
            {
                _fadeAlpha += _fElapsedTime * _fadeDirection;

                if (_fadeAlpha <= 0)
                {
                    _fadeDirection = 0;
                    _fadeAlpha = 0;
                    _onFadeOut?.Invoke();
                }

            }
            else if (_fadeDirection > 0)
            {
                _fadeAlpha += _fElapsedTime * _fadeDirection;

                if (_fadeAlpha >= 1)
                {
                    _fadeDirection = 0;
                    _fadeAlpha = 1;
                    _onFadedIn?.Invoke();
                }
            }
        }

        /// <summary>
        /// The whole frame is built here: the scene goes into the temp or bloom target, fog, sun
        /// rays and outlines go on top, then bloom is applied at medium quality and above.
        /// base.PreDraw runs only after the session check passes.
        /// </summary>
        public override void PreDraw(float elapsedTime)
        {
            if (_session == null || _session.IsStopped)
                return;

            base.PreDraw(elapsedTime);
            if (ActiveCamera == null)
                return;
            if (!Visible)
                return;
            if (_session.World == null)
                return;

            // Rebuilds the targets at the last layout size before anything is drawn into them.
            if (_bloomTarget.IsContentLost)
            {
                SetResolution(_resolution);
            }

            Rectangle screenRect = ActiveCamera.ScreenWorldRectLastFrame;
            Vector3 curWorldPos = _session.World.GetWorldPixelPosition(ActiveCamera.WorldPositionLastFrame);

            // Only the fractional part of the world pixel position, scaled by zoom, is used as a
            // sub-pixel shift. For X = 100.4 at zoom 3, curCamPos.X is (int)1.2 = 1. camRect then
            // starts at -8 and is LayoutRect.Width + 3 + 14 wide, overhanging 7 pixels on each
            // side plus one zoom step.
            var cameraZoom = (float)ActiveCamera.ZoomLastFrame;

            // current camera position in pixels
            var curCamPos = new Point2((int)((curWorldPos.X - (int)curWorldPos.X) * cameraZoom), (int)((curWorldPos.Z - (int)curWorldPos.Z) * cameraZoom));

            // a rect centered on the camera position with the size of the screen
            // should probably just be a viewport, but this works and is tested already
            var camRect = new Rectangle(-curCamPos.X - 7, -curCamPos.Z - 7, LayoutRect.Width + (int)cameraZoom + 14, LayoutRect.Height + (int)cameraZoom + 14);

            // Quality depends on how many local players share the screen; medium and above routes
            // the scene through bloom.
            var quality = OptionsData.Active.GetGFXQuality(_session.World.LocalPlayerCount);

            if (quality >= OptionsData.GraphicsQualityTypes.MEDIUM)
            {
                UpdateBlur();
                Screen.Game.GraphicsDevice.SetRenderTarget(_bloomTempTarget);
            }
            else
            {   
                Screen.Game.GraphicsDevice.SetRenderTarget(_bloomTarget);
            }

            GraphicsManager.Clear(Color.Black);

            // Fog texture for the camera's team, used both by the fog shader and by the sun rays.
            Texture2D fogTexture = _session.World.Renderer.GetFog(ActiveCamera.TeamIndex);

            GraphicsManager.GameViewFogShader.SetParameter("VizTexture", fogTexture);
            GraphicsManager.GameViewFogShader.SetParameter("Desaturation", _desaturation);
            GraphicsManager.GameViewFogShader.SetParameter("OverlayIntensity", _session.World.Weather.Data.OverlayIntensity);
            GraphicsManager.GameViewFogShader.SetParameter("OverlayHueShift", _session.World.Weather.Data.OverlayHueShift);
            GraphicsManager.GameViewFogShader.SetParameter("OverlayLightness", _session.World.Weather.Data.OverlayLightness);
            GraphicsManager.GameViewFogShader.SetParameter("FogColor", _fogColor.ToVector4());

            GraphicsManager.GameViewFogShader.SetParameter("OverlayTexture", TextureManager.GetTexture("noise/overlay_orange"));
            // Ratio of layout size to the camera's screen world rect; for example, a 1920x1080
            // layout over a 960x540 rect gives (2, 2).
            GraphicsManager.GameViewFogShader.SetParameter("OverlayTexPosition", new Vector2(LayoutRect.Width, LayoutRect.Height) / new Vector2(screenRect.Width, screenRect.Height));

            GraphicsManager.Begin(0, SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.PointWrap, DepthStencilState.None, RasterizerState.CullNone, GraphicsManager.GameViewFogShader);

            // Prepares the team's world render target before it is used as the source of the draw
            // below.
            _session.World.Renderer.SetupWorldTarget(ActiveCamera.TeamIndex);

            // _cameraBlur dims the world: at 0 it is drawn at full white, at 0.5 at half.
            GraphicsManager.Draw(0, _session.World.Renderer.WorldRenderTargets[ActiveCamera.TeamIndex], camRect, ActiveCamera.ScreenWorldRectLastFrame, Color.White * (1 - _cameraBlur));


            GraphicsManager.End(0);

            if (OptionsData.Active.GetGFXQuality(_session.World.LocalPlayerCount) >= OptionsData.GraphicsQualityTypes.LOW)
            {
                Rectangle fullZoomRect = ActiveCamera.GetScreenWorldRectStandardZoomLastFrame();
                // Sun rays fade in between 75% and 100% of standard zoom. With StandardZoom 4 the
                // cutoff is 3, so zoom 3.5 gives (3.5 - 3) / (4 - 3) = 0.5; zoom 3 or less gives
                // 0, and 4 or more gives 1.
                float cutoff = (float)ActiveCamera.StandardZoom * 0.75f;
                float alpha = MathHelper.Clamp((float)(ActiveCamera.ZoomLastFrame - cutoff) / (float)(ActiveCamera.StandardZoom - cutoff), 0f, 1f);

                _session.World.Renderer.DrawSunRays(camRect, fullZoomRect, fogTexture, alpha);
            }

            // Outlines are drawn only when the HUD is shown and the camera's faction is player
            // controlled; the outline target is set up before AnyOutlines is asked.
            if (!_session.Rules.HideHud && ActiveCamera.Faction != null && ActiveCamera.Faction.PlayerControlled)
            {
                _session.World.Renderer.SetupOutlineTarget(ActiveCamera.PlayerIndex);
                if (_session.World.Renderer.AnyOutlines(ActiveCamera.PlayerIndex))
                {
                    Effect outlineShader = GraphicsManager.GameViewOutlineShader;

                    // Viewport of the currently bound target, so WorldSize matches the scene
                    // target's size.
                    Rectangle viewport = GraphicsManager.Device.Viewport.Bounds;
                    {
                        int viewWidth = viewport.Width;
                        int viewHeight = viewport.Height;
                        outlineShader.SetParameter("WorldSize", new Vector2(viewWidth, viewHeight));
                    }

                    RenderTarget2D outlineTarget = _session.World.Renderer.OutlineGlowTargets[ActiveCamera.PlayerIndex];
                    Rectangle source = ActiveCamera.ScreenWorldRectLastFrame;
                    float targetWidth = outlineTarget.Width;
                    float targetHeight = outlineTarget.Height;
                    {
                        // Size of one texel of the outline target in texture coordinates, e.g.
                        // 1/1920 for a 1920-wide target; doublePixelSize is twice that.
                        var pixelSize = new Vector2(1f / targetWidth, 1f / targetHeight);
                        var doublePixelSize = pixelSize * 2;

                        outlineShader.SetParameter("pixelSize", pixelSize);
                        outlineShader.SetParameter("doublePixelSize", doublePixelSize);
                        outlineShader.SetParameter("TexelOffset", GraphicsManager.GetTexelOffset());
                    }


                    GraphicsManager.Begin(0, SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.PointClamp, DepthStencilState.None, RasterizerState.CullNone, outlineShader);
                    // Drawn through the same camRect as the world, so the outlines line up with
                    // it.
                    GraphicsManager.Draw(0, outlineTarget, camRect, source, Color.White);
                    GraphicsManager.End(0);
                }

            }

            if (quality >= OptionsData.GraphicsQualityTypes.MEDIUM)
            {
                Screen.Game.GraphicsDevice.SetRenderTarget(_bloomTarget);
                // Bloom reads the temp target and writes across the whole bloom target.
                GraphicsManager.Bloom.Draw(
                    _bloomTempTarget,
                    new Rectangle(0,0, _bloomTarget.Width, _bloomTarget.Height), 
                    1.0f,
                    Matrix.Identity);
            }
        }

        /// <summary>
        /// Copies the finished bloom target into the layout rect; all scene work has to happen in
        /// PreDraw.
        /// </summary>
        public override void Draw()
        {
            if (!Visible)
                return;

            GraphicsManager.Draw(0, _bloomTarget, LayoutRect, Color.White);
        }

        


        /// <summary>
        /// Resets _cameraBlur to 0 unless the camera is easing, shaking, or following an Actor
        /// whose velocity length exceeds its speed; in those cases the current value is kept.
        /// </summary>
        private void UpdateBlur()
        {
            if (ActiveCamera.GetCurBehavior() == Camera.CameraBehavior.Ease)
                return;
            if (ActiveCamera.IsShaking())
                return;
            if (ActiveCamera.GetCurTarget() is Actor && (ActiveCamera.GetCurTarget() as Actor).Velocity.Length() > (ActiveCamera.GetCurTarget() as Actor).GetSpeed())
                return;

            _cameraBlur = 0f;
        }

        /// <summary>
        /// Fade rate: negative while fading out, positive while fading in, 0 when idle. FadeOut(2)
        /// gives -0.5, so alpha falls from 1 to 0 over two units of elapsed time.
        /// </summary>
        private float _fadeDirection = 0;
        private Action _onFadedIn;










        /// <summary>
        /// Ignored while already fading out or when alpha is already at or below 0. Otherwise it
        /// restarts from full alpha, replacing any fade-in in progress, and stores onComplete,
        /// which may be null.
        /// </summary>
        public void FadeOut(float time, Action onComplete = null)
        {
            if (_fadeDirection < 0 || _fadeAlpha <= 0)
                return;

            _fadeAlpha = 1;
            _fadeDirection = -1 / time;
            _onFadeOut = onComplete;
        }

        /// <summary>
        /// The callback is stored before any check. So when a fade-in is already running and this
        /// call returns early, the running fade calls the new callback. A time of 0 finishes at
        /// once and invokes the callback synchronously; otherwise alpha restarts at 0.
        /// </summary>
        public void FadeIn(float time, Action onFadedIn)
        {
            _onFadedIn = onFadedIn;
            if (time == 0)
            {
                _fadeAlpha = 1;
                _fadeDirection = 0;
                _onFadedIn();
            }
            else
            {
                if (_fadeDirection > 0)
                    return;

                _fadeAlpha = 0;
                _fadeDirection = 1 / time;
            }
        }
        Action _onFadeOut;

    }
}
