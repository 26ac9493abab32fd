/*
 * Renders a square minimap widget for a game session that can be rotated. SetSession subscribes to
 * the world's exploration, terrain and alert events. It fits a square window of tiles around the
 * world's play area and, through LoadContent, sizes the render targets at five pixels per tile.
 * The exploration and terrain handlers only raise dirty flags. Each PreDraw holds the session
 * lock, repaints the terrain and the visibility mask only when flagged, and composes terrain,
 * entities and alerts into _renderTarget. It then draws the border and that image, rotated by the
 * camera yaw, into _rotatedTarget, which Draw scales into the layout rectangle. Update ages the
 * alerts that OnAlertRaised creates and pulses the alert border.
 */
using Armada.Graphics;
using Armada.GUI.Screens;
using Armada.Utils;
using ArmadaData;
using ArmadaDebug;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using NuclearWinter.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Armada.GUI.Core
{
    /// <summary>
    /// Shows one session at a time. _minimapSessionLock keeps the swap of session and render
    /// targets from overlapping the drawing in PreDraw.
    /// </summary>
    public class Minimap : NuclearWinter.UI.Widget
    {
        /// <summary>
        /// When set, PreDraw stops after the rotated border, so the map image and the alert border
        /// are left out of _rotatedTarget.
        /// </summary>
        public bool OnlyDrawBorder = false;
        /// <summary>
        /// Seed of the current session's world, used to name saved minimap images.
        /// </summary>
        public string WorldSeed
        {
            get
            {
                if (_session == null)
                {
                    return "";
                }

                return _session.WorldSeed;
            }
        }

        /// <summary>
        /// A damage marker at a world position. OnAlertRaised creates or restarts one per damaged
        /// entity id. Update drops it once Lifetime passes MAX_LIFETIME seconds, and DrawAlert
        /// sizes it from Lifetime.
        /// </summary>
        private class Alert
        {
            public static float MAX_LIFETIME = 0.5f;
            public FPoint WorldPosition;
            public bool Visible;
            public float Lifetime;
        }

        /// <summary>
        /// Kernel radius for the terrain blur in DrawTerrain; the mask blur in DrawMask uses radius
        /// 1 with BLUR_AMOUNT instead.
        /// </summary>
        private const int BLUR_RADIUS = 3;
        private const float BLUR_AMOUNT = 1.0f;

        /// <summary>
        /// Held by SetSession, Dispose and PreDraw, so a session and its targets are not swapped or
        /// freed while a frame is composed. Monitor is reentrant, which lets SetSession call
        /// Dispose while it already holds this lock.
        /// </summary>
        private object _minimapSessionLock = new object();
        private DataTexture _flagTexture;
        private DataTexture _commanderTexture;
        private DataTexture _alertTexture;

        private DataTexture _borderTex;
        private DataTexture _alertBorderTexture;
        /// <summary>
        /// _terrainTarget and _renderTarget are ContentWidth by ContentHeight, and _terrainMask and
        /// _maskBlur have one pixel per tile of _playArea. _rotatedTarget is about 1.414 times the
        /// content size, so the map still fits when rotated.
        /// </summary>
        private RenderTarget2D _terrainTarget;
        private RenderTarget2D _terrainMask;
        private RenderTarget2D _maskBlur;
        private RenderTarget2D _renderTarget;
        private RenderTarget2D _rotatedTarget;

        /// <summary>
        /// Alert border state: Update moves the opacity between 0 and 1 at one unit per second,
        /// with _opacityIncrement holding the current direction. _alertBorderTimer counts down from
        /// the 2 seconds that each alert sets.
        /// </summary>
        private float _alertBorderOpacity;
        private float _alertBorderTimer;
        private float _opacityIncrement;

        /// <summary>
        /// Map rotation in radians, taken from the first camera's yaw during PreDraw.
        /// </summary>
        private float _angle = 0;
        /// <summary>
        /// Pixels per world tile on the minimap; the content size is the _playArea size times this
        /// value.
        /// </summary>
        private int _pointSize = 5;
        /// <summary>
        /// Team whose view is drawn. A value of -1 draws every entity without visibility filtering
        /// and clears the mask to white.
        /// </summary>
        private int _visibleTeam = -1;

        /// <summary>
        /// PreDraw checks both flags. The terrain flag runs DrawTerrain and the mask flag runs
        /// DrawMask; both are also raised when a render target reports lost content.
        /// </summary>
        private bool _terrainDirty = true;
        private bool _maskDirty = true;
  
        private Session _session;
		/// <summary>
		/// Square window of world tiles shown on the map, in world X and Z. Before any session it
		/// is 80 by 80 tiles.
		/// </summary>
		private Rectangle _playArea;

        /// <summary>
        /// Passes a pixel when its depth is at least the stored value; used with sprite layer
        /// depths while composing _renderTarget.
        /// </summary>
        private DepthStencilState _depthState = new DepthStencilState
        {
            DepthBufferFunction = CompareFunction.GreaterEqual
        };

        /// <summary>
        /// Active alerts keyed by the damaged entity's id, so repeated hits on one entity restart a
        /// single marker.
        /// </summary>
        Dictionary<int, Alert> _alerts;

        Color FogOfWarColor;
        /// <summary>
        /// The brightness tint for each elevation layer in DrawTerrain is z / ElevationColorSteps +
        /// ElevationColorStepMinimum. For example, elevation 0 gives 0.5 and elevation 8 gives
        /// 0.82.
        /// </summary>
        float ElevationColorSteps = 25;
        float ElevationColorStepMinimum = 0.5f;

        /// <summary>
        /// Starts with the default 80 by 80 tile window, which is 400 by 400 pixels, and creates
        /// the render targets at once so the widget can draw before any session. The device reset
        /// listener rebuilds the targets when the graphics device resets.
        /// </summary>
        public Minimap(NuclearWinter.UI.Screen screen, int scale, NuclearWinter.UI.AnchoredRect rect, float angle = 0) : base(screen, rect)
        {
            _angle = angle;
            _alerts = new Dictionary<int, Alert>();
            GameWrapper.OnGraphicsDeviceResetEvent.Listen(OnGraphicsDeviceResetEvent);
            _playArea = new Rectangle(0, 0, 80, 80);
            ContentWidth = _playArea.Width * _pointSize;
            ContentHeight = _playArea.Height * _pointSize;

            LoadContent();
        }

        private void OnGraphicsDeviceResetEvent(object sender, EventArgs e)
        {
            LoadContent();
        }

        /// <summary>
        /// Loads the icon textures and recreates every render target at the current _playArea and
        /// _pointSize, disposing each old one first. The constructor, the device reset handler and
        /// SetSession all call it. It raises both dirty flags because the new targets start empty.
        /// </summary>
        public override void LoadContent()
        {
            _flagTexture = new DataTexture("ui/minimap/flag");
            _commanderTexture = new DataTexture("ui/minimap/minimap_commander");
            _alertTexture = new DataTexture("ui/minimap/alert_icon");
            _alertBorderTexture = new DataTexture("atlas", "ui", "foodmap_mapalert");

            _borderTex = new DataTexture("atlas", "ui", "foodmap_mapbg");

            ContentWidth = _playArea.Width * _pointSize;
            ContentHeight = _playArea.Height * _pointSize;

            _terrainTarget?.Dispose();
            _terrainTarget = new RenderTarget2D(Screen.Game.GraphicsDevice, ContentWidth, ContentHeight, false, SurfaceFormat.Color, DepthFormat.None, 0, RenderTargetUsage.PreserveContents)
            { Name = "Minimap_terrainTarget" };

            _renderTarget?.Dispose();
            // Only this target has a depth buffer, which the depth test in PreDraw needs when
            // entities are stacked over terrain.
            _renderTarget = new RenderTarget2D(Screen.Game.GraphicsDevice, ContentWidth, ContentHeight, false, SurfaceFormat.Color, DepthFormat.Depth16, 0, RenderTargetUsage.PreserveContents)
            { Name = "Minimap_renderTarget" };

            _rotatedTarget?.Dispose();
            // 1.414 is about the square root of two, the ratio of a square's diagonal to its side.
            // For example, a 400 pixel map gives a 565 pixel target.
            _rotatedTarget = new RenderTarget2D(Screen.Game.GraphicsDevice, (int)(ContentWidth * 1.414f), (int)(ContentHeight * 1.414f), false, SurfaceFormat.Color, DepthFormat.None, 0, RenderTargetUsage.PreserveContents)
            { Name = "Minimap_rotatedTarget" };

            _terrainMask?.Dispose();
            _terrainMask = new RenderTarget2D(Screen.Game.GraphicsDevice, _playArea.Width, _playArea.Height, false, SurfaceFormat.Color, DepthFormat.None, 0, RenderTargetUsage.PreserveContents)
            { Name = "Minimap_terrainMask" };

            _maskBlur?.Dispose();
            _maskBlur = new RenderTarget2D(Screen.Game.GraphicsDevice, _playArea.Width, _playArea.Height, false, SurfaceFormat.Color, DepthFormat.None, 0, RenderTargetUsage.PreserveContents)
            { Name = "Minimap_maskBlur" };

            _maskDirty = true;
            _terrainDirty = true;
        }

        /// <summary>
        /// Stops listening to the device reset, session and world events, then frees the render
        /// targets and nulls them so PreDraw and Draw return early until LoadContent runs again. It
        /// runs on session disposal and from SetSession before a switch. If the lock cannot be
        /// taken within GameWrapper.LockTimeout, DebugTools.Fatal reports it.
        /// </summary>
        public void Dispose()
        {

            if (Monitor.TryEnter(_minimapSessionLock, GameWrapper.LockTimeout))
            {
                try
                {
                    GameWrapper.OnGraphicsDeviceResetEvent.StopListening(OnGraphicsDeviceResetEvent);

                    if (_session != null)
                    {
                        _session.SessionDisposedEvent.StopListening(OnSessionDisposed);
                        if (_session.World != null)
                        {
                            _session.World.Events.ExplorationEvents.StopListening(SetDirty);
                            _session.World.Events.TerrainChangedEvents.StopListening(SetTerrainDirty);
                            _session.World.Events.AlertEvent.StopListening(OnAlertRaised);
                        }
                    }

                    // Each target is nulled after disposal, so a second call skips it.
                    if (_terrainTarget != null)
                    {
                        _terrainTarget.Dispose();
                        _terrainTarget = null;
                    }
                    if (_terrainMask != null)
                    {
                        _terrainMask.Dispose();
                        _terrainMask = null;
                    }
                    if (_maskBlur != null)
                    {
                        _maskBlur.Dispose();
                        _maskBlur = null;
                    }
                    if (_renderTarget != null)
                    {
                        _renderTarget.Dispose();
                        _renderTarget = null;
                    }
                    if (_rotatedTarget != null)
                    {
                        _rotatedTarget.Dispose();
                        _rotatedTarget = null;
                    }
                    (Screen.Game as GameWrapper).FocusRegainedEvent.StopListening(OnFocusRegained);
                }
                finally
                {
                    Monitor.Exit(_minimapSessionLock);
                }
            }
            else
            {
                DebugTools.Fatal("Could not acquire lock on _minimapSessionLock. Minimap.Dispose");
            }
        }

        /// <summary>
        /// Re-applies the current session, which rebuilds its subscriptions and targets, then
        /// forces both the terrain and the mask to repaint.
        /// </summary>
        private void OnFocusRegained(object sender, EventArgs e)
        {
            SetSession(_session);
            SetDirty();
            SetTerrainDirty(this, null);
        }

        /// <summary>
        /// Replaces the shown session. An existing session is first released through Dispose, and a
        /// null session stops there. Otherwise it subscribes to the world's events and fits a
        /// square tile window around the centre of the world's play area, two tiles wider than the
        /// play area's larger side. It clips that window to the world and rebuilds the targets at
        /// the new size.
        /// </summary>
        public void SetSession(Session session)
        {
            if (Monitor.TryEnter(_minimapSessionLock, GameWrapper.LockTimeout))
            {
                try
                {
                    if (_session != null)
                    {
                        Dispose();
                    }
                    _session = session;
                    if (_session == null)
                    {
                        return;
                    }
                    _session.SessionDisposedEvent.Listen(OnSessionDisposed);

                    if (_session.World != null)
                    {
                        _session.World.Events.ExplorationEvents.Listen(SetDirty);
                        _session.World.Events.TerrainChangedEvents.Listen(SetTerrainDirty);
                        _session.World.Events.AlertEvent.Listen(OnAlertRaised);

                        _maskDirty = true;
                        _terrainDirty = true;
                        UpdateContentSize();


                        // Worked example: a 60 by 40 play area centred at (50, 50) gives
                        // greatestSize 60 and a window at (19, 19) of 62 by 62 tiles, which is 310
                        // by 310 pixels.
                        int greatestSize = Math.Max(_session.World.PlayArea.Width, _session.World.PlayArea.Height);

                        _playArea = new Rectangle(session.World.PlayArea.Center.X - greatestSize / 2 - 1, session.World.PlayArea.Center.Y - greatestSize / 2 - 1, greatestSize + 2, greatestSize + 2);

                        // Clipping at the low edges shrinks the size by the overhang. For example,
                        // a window starting at X -11 with width 62 becomes X 0 with width 51.
                        if (_playArea.X < 0)
                        {
                            _playArea.Width += _playArea.X;
                            _playArea.X = 0;
                        }

                        if (_playArea.Y < 0)
                        {
                            _playArea.Height += _playArea.Y;
                            _playArea.Y = 0;
                        }

                        // The world's X and Z dimensions bound the window's right and bottom
                        // edges; Z is the minimap's vertical axis.
                        if (_playArea.Right > session.World.Dimensions.X)
                        {
                            _playArea.Width = session.World.Dimensions.X - _playArea.X;
                        }
                        if (_playArea.Bottom > session.World.Dimensions.Z)
                        {
                            _playArea.Height = session.World.Dimensions.Z - _playArea.Y;
                        }

                        ContentWidth = _playArea.Width * _pointSize;
                        ContentHeight = _playArea.Height * _pointSize;

                        LoadContent();

                    }
                }
                finally
                {
                    Monitor.Exit(_minimapSessionLock);
                }
            }
            else
            {
                DebugTools.Fatal("Could not acquire lock on _minimapSessionLock. Minimap.SetSession");
            }
        }

        /// <summary>
        /// Changes whose visibility is drawn; the mask repaints on the next PreDraw.
        /// </summary>
        public void SetTeam(int team)
        {
            _visibleTeam = team;
            _maskDirty = true;
        }

        /// <summary>
        /// Handlers for the world's terrain and exploration events. They only set flags, and the
        /// repaint happens in a later PreDraw.
        /// </summary>
        public void SetTerrainDirty(object sender, EventArgs args)
        {
            _terrainDirty = true;
        }

        public void SetDirty(object sender = null, EventArgs args = null)
        {
            _maskDirty = true;
        }

        public override void DoLayout(Rectangle _rect)
        {
            base.DoLayout(_rect);
        }

        /// <summary>
        /// Releases the subscriptions and targets when the session ends; the _session field keeps
        /// its value.
        /// </summary>
        private void OnSessionDisposed(object sender, EventArgs e)
        {
            Dispose();
        }

        /// <summary>
        /// Runs only while the widget is visible and has a session. It forces a mask repaint every
        /// frame while map fog of war is on, ages the alerts and moves the alert border opacity.
        /// </summary>
        public override void Update(float _fElapsedTime)
        {
            base.Update(_fElapsedTime);
            if (!Visible)
            {
                return;
            }
            if (_session == null)
            {
                return;
            }

            if (OptionsData.Active.Graphics.MapFogOfWarActive)
            {
                _maskDirty = true;
            }

            // Iterates over a copied key list, so expired alerts can be removed from the
            // dictionary inside the loop.
            foreach (int key in _alerts.Keys.ToList())
            {
                Alert val = _alerts[key];

                val.Lifetime += _fElapsedTime;
                if (val.Lifetime > Alert.MAX_LIFETIME)
                {
                    _alerts.Remove(key);
                }
                else
                {
                    _alerts[key] = val;
                }
            }

            // The timer can go below zero; DrawAlertBorder only checks whether it is above zero.
            // The opacity reverses at each end, so it sweeps from 0 to 1 and back over two
            // seconds.
            _alertBorderTimer -= _fElapsedTime;
            _alertBorderOpacity += _fElapsedTime * _opacityIncrement;

            if (_alertBorderOpacity <= 0)
            {
                _alertBorderOpacity = 0;
                _opacityIncrement = 1;
            }
            else if (_alertBorderOpacity >= 1)
            {
                _alertBorderOpacity = 1;
                _opacityIncrement = -1;
            }
        }

        /// <summary>
        /// Renders the minimap into offscreen targets before the UI draws. Lost target content
        /// raises the dirty flags even while the widget is hidden, so the map repaints once it is
        /// shown.
        /// </summary>
        public override void PreDraw(float elapsedTime)
        {
            base.PreDraw(elapsedTime);

            if (_terrainTarget == null || _renderTarget == null || _rotatedTarget == null || _terrainTarget == null || _maskBlur == null)
            {
                return;
            }
            _terrainDirty = _terrainDirty || _terrainTarget.IsContentLost || _renderTarget.IsContentLost || _rotatedTarget.IsContentLost;
            _maskDirty = _maskDirty || _terrainMask.IsContentLost || _maskBlur.IsContentLost;

            if (!Visible)
            {
                return;
            }

            // A session being set on another thread holds the lock while its render targets are
            // made on this thread, so this frame is skipped rather than waited for.
            if (!Monitor.TryEnter(_minimapSessionLock))
            {
                return;
            }
            try
            {
                // Stash the original target(s), so we can get back to them later
                RenderTargetBinding[] original = Screen.Game.GraphicsDevice.GetRenderTargets();

                // Composes _renderTarget in tile space: terrain first, then entities and alerts
                // over it. Each item is placed at (world position minus the _playArea origin)
                // times _pointSize.
                if (_session != null)
                {
                    if (_terrainDirty)
                    {
                        DrawTerrain();
                    }
                    if (_maskDirty)
                    {
                        DrawMask(_visibleTeam);
                    }


                    Rectangle rect;

                    Screen.Game.GraphicsDevice.SetRenderTarget(_renderTarget);
                    // Depth is cleared to 0 and _depthState draws where depth is not below it, so
                    // sprite layer depth decides what ends up on top of what.
                    Screen.Game.GraphicsDevice.Clear(ClearOptions.Target | ClearOptions.DepthBuffer, Color.Transparent, 0, 0);
                    GraphicsManager.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.PointClamp, _depthState, RasterizerState.CullNone, null);

                    GraphicsManager.Draw(_terrainTarget, new Rectangle(0, 0, ContentWidth, ContentHeight), (Color.White));

                    // With no matching team every entity is drawn. Otherwise only what that team
                    // knows is drawn: its ghost structures and the actors it can see.
                    Team visibleTeam = _session.World.Teams.GetValueOrDefault(_visibleTeam);

                    if (visibleTeam == null)
                    {
                        // Draw existing things
                        foreach (Mineral m in _session.World.EntityMinerals)
                        {
                            DrawMineral(m);
                        }

                        foreach (Structure s in _session.World.EntityStructures)
                        {
                            DrawStructure(s);
                        }

                        foreach (Actor s in _session.World.EntityActors)
                        {
                            if (s.ShouldDraw())
                            {
                                DrawActor(s);
                            }
                        }

                        // Before the match clock starts, each faction spawn is shown as a two by
                        // two tile square in its faction colour, starting one tile up and left of
                        // the spawn tile.
                        if (_session.MatchTime == 0)
                        {
                            // Draw spawn positions
                            foreach (KeyValuePair<int, Point2> spawnPos in _session.World.SpawnPositions)
                            {
                                rect = new Rectangle((spawnPos.Value.X - _playArea.X - 1) * _pointSize, (spawnPos.Value.Z - _playArea.Y - 1) * _pointSize, _pointSize * 2, _pointSize * 2);
                                GraphicsManager.Draw(TextureManager.SimpleTexture, rect, new Rectangle(0, 0, 1, 1), DataSet.Active.Factions[spawnPos.Key].Color.Get(), 0, Vector2.Zero, SpriteEffects.None, .5f);
                            }
                        }

                    }
                    else
                    {
                        // Draw ghosts
                        foreach (GameplayEntity s in visibleTeam.GhostStructures.Values)
                        {
                            // Ghost entries that are not structures are drawn as minerals.
                            if (s is Structure)
                            {
                                DrawStructure(s as Structure);
                            }
                            else
                            {
                                DrawMineral(s as Mineral);
                            }

                        }

                        // Draw existing things
                        foreach (Actor s in _session.World.EntityActors)
                        {
                            if (s.ShouldDraw())
                            {
                                // Actors must be visible to the team. Neutral actors, with
                                // PlayerIndex -1, also show on any tile the team has explored.
                                if (s.IsVisible(visibleTeam, true) || (s.PlayerIndex == -1 && visibleTeam.Visibility.GetExplored(s.GridPosition)))
                                {
                                    DrawActor(s);
                                }
                            }
                        }
                    }

                    foreach (KeyValuePair<int, Alert> alert in _alerts.ToList())
                    {
                        DrawAlert(alert.Value);
                    }

                    GraphicsManager.End();
                }

                // Second stage: builds the final rotated image in _rotatedTarget. This stage also
                // runs without a session, so the border still shows.
                Screen.Game.GraphicsDevice.SetRenderTarget(_rotatedTarget);
                // When a debug key is configured, pressing it saves the unrotated composed map
                // from _renderTarget as a PNG named after the world seed.
                if (OptionsData.Active.Debugging.SaveMinimapKey.HasValue && Screen.Game.InputMgr.WasKeyJustPressed(OptionsData.Active.Debugging.SaveMinimapKey.Value, false))
                {
                    SaveMinimap("minimaps", "minimap_" + _session.WorldSeed + ".png");
                }
                // Draw the border rotated, so draw it first.
                Screen.Game.GraphicsDevice.Clear(Color.Transparent);

                GraphicsManager.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend);
                // The map image is drawn 20 pixels inside the border on each side.
                int borderMargin = 20;


                // The border fills the content size, centred in _rotatedTarget and rotated by
                // _angle about its texture centre.
                var texRect = _borderTex.Get(true);
                GraphicsManager.Draw(texRect.Texture, new Rectangle(_rotatedTarget.Width / 2, _rotatedTarget.Height / 2, _renderTarget.Width, _renderTarget.Height), texRect.SrcRect, Color.White, _angle,
    new Vector2(texRect.SrcRect.Width / 2, texRect.SrcRect.Height / 2),
    SpriteEffects.None,
    0f);
                GraphicsManager.End();

                if (OnlyDrawBorder)
                {
                    Screen.Game.GraphicsDevice.SetRenderTargets(original);
                    return;
                }
                if (_session != null && _session.World != null)
                {
                    Camera camera = _session.World.Cameras.FirstOrDefault();
                    if (camera != null)
                    {
                        // Yaw is in degrees and is converted to radians; for example, 90 gives
                        // about 1.571. The map and the alert border then use this angle.
                        _angle = (float)((FInt)Math.PI * camera.GetData().Yaw / (FInt)180d);
                    }
                    // The mask effect gets the visibility mask and an overlay texture while it
                    // draws _renderTarget. The map is shrunk by twice the margin and rotated
                    // around its centre, so a 400 pixel map lands as 360 pixels.
                    GraphicsManager.MapMaskEffect.SetParameter("MaskTexture", _terrainMask);
                    GraphicsManager.MapMaskEffect.SetParameter("MultiplyTexTexture", TextureManager.GetTexture("ui/fullscreen/foodmap_mapoverlay", true));

                    GraphicsManager.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.PointClamp, DepthStencilState.None, RasterizerState.CullNone, GraphicsManager.MapMaskEffect);
                    GraphicsManager.Draw(_renderTarget, new Rectangle(_rotatedTarget.Width / 2, _rotatedTarget.Height / 2, _renderTarget.Width - borderMargin * 2, _renderTarget.Height - borderMargin * 2), new Rectangle(0, 0, _renderTarget.Width, _renderTarget.Height), Color.White, _angle,
    new Vector2(_renderTarget.Width / 2, _renderTarget.Height / 2),
    SpriteEffects.None,
    0f);
                    GraphicsManager.End();
                }

                // The alert border is drawn last, on top of the map.
                GraphicsManager.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.PointClamp, DepthStencilState.None, RasterizerState.CullNone, null);
                DrawAlertBorder();

                GraphicsManager.End();

            }
            finally
            {
                Monitor.Exit(_minimapSessionLock);
            }
        }

        /// <summary>
        /// Writes _renderTarget as a PNG to the user data folder, under the given path and file
        /// name.
        /// </summary>
        public void SaveMinimap(string path, string filename)
        {
            FilesystemManager.CurrentFileystem.SavePNGUserData(path, filename, _renderTarget);
        }

        /// <summary>
        /// Scales the whole rotated target, border included, into the widget's layout rectangle.
        /// Nothing is drawn until LoadContent has created the target.
        /// </summary>
        public override void Draw()
        {
            if (_rotatedTarget == null)
            {
                return;
            }
            if (!Visible)
            {
                return;
            }


            Screen.Game.Draw(_rotatedTarget, new Rectangle(LayoutRect.X, LayoutRect.Y, LayoutRect.Width, LayoutRect.Height), new Rectangle(0, 0, _rotatedTarget.Width, _rotatedTarget.Height), Color.White);
        }

        /// <summary>
        /// Draws an alert icon centred on the alert's world position, mapped to pixels by
        /// ContentWidth / _playArea.Width. Its size follows Lifetime: 25 px at 0 s, a peak of 50 px
        /// at 0.125 s, then shrinking to 0 at 0.375 s.
        /// </summary>
        private void DrawAlert(Alert alert)
        {
            float size = -Math.Abs(alert.Lifetime / Alert.MAX_LIFETIME - Alert.MAX_LIFETIME / 2) + Alert.MAX_LIFETIME;
            size *= 100;

            GraphicsManager.Draw(_alertTexture.Get(true).Texture, new Rectangle((int)((alert.WorldPosition.X - _playArea.X) * ContentWidth / _playArea.Width) - (int)(size / 2), (int)((alert.WorldPosition.Z - _playArea.Y) * ContentHeight / _playArea.Height) - (int)(size / 2), (int)size, (int)size), GUIManager.CalloutTextColor);
        }

        /// <summary>
        /// Commanders get their icon at native size, centred on GUIPosition at the top layer depth
        /// of 1. Other actors are a 3 px square, or tier + 2 px when they have a production
        /// facility, so tier 2 gives 4 px. The 0.5 origin on the 1 px source centres the square,
        /// and its colour is the team colour lightened 30% toward white.
        /// </summary>
        private void DrawActor(Actor s)
        {
            if (s.GetData().IsCommander)
            {
                GraphicsManager.Draw(_commanderTexture.Get(true).Texture, new Rectangle((int)((s.GUIPosition.X - _playArea.X) * _pointSize), (int)((s.GUIPosition.Z - _playArea.Y) * _pointSize), _commanderTexture.Width, _commanderTexture.Height), null, s.GetColor(), 0, new Vector2(0.5f * _commanderTexture.Width, 0.5f * _commanderTexture.Height), SpriteEffects.None, 1f);
                return;
            }

            int size = 3;

            if (s.GetData().ProductionFacility != null)
            {
                size = s.GetData().ProductionFacility.Tier + 2;
            }

            GraphicsManager.Draw(TextureManager.SimpleTexture, new Rectangle((int)((s.GUIPosition.X - _playArea.X) * _pointSize), (int)((s.GUIPosition.Z - _playArea.Y) * _pointSize), size, size), new Rectangle(0, 0, 1, 1), Microsoft.Xna.Framework.Color.Lerp(s.GetColor(), Color.White, 0.3f), 0, new Vector2(0.5f, 0.5f), SpriteEffects.None, 1f);
        }

        /// <summary>
        /// Paints the team's visibility mask into _terrainMask, one pixel per tile of _playArea,
        /// then blurs it. The dirty flag is cleared only when a world script exists with
        /// exploration enabled; otherwise the mask repaints every frame.
        /// </summary>
        private void DrawMask(int teamIndex)
        {
            bool explorationDisabled = false;
            if (_session.World.Script != null)
            {
                explorationDisabled = _session.World.Script.ExplorationDisabled;
                if (!_session.World.Script.ExplorationDisabled)
                {
                    _maskDirty = false;
                }
            }

            // Stash the original target(s), so we can get back to them later
            RenderTargetBinding[] original = Screen.Game.GraphicsDevice.GetRenderTargets();
            Screen.Game.GraphicsDevice.SetRenderTarget(_terrainMask);

            // With no team, the mask is cleared to opaque white, so nothing is hidden.
            if (teamIndex == -1)
            {
                Screen.Game.GraphicsDevice.Clear(Color.White);
                return;
            }

            GraphicsManager.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.PointClamp, null, null);
            Screen.Game.GraphicsDevice.Clear(Color.Transparent);

            Team hackedTeam = _session.World.Teams[teamIndex];

            // With exploration disabled, only tiles the team currently sees are marked white, and
            // every other tile stays transparent.
            if (explorationDisabled)
            {
                for (int i = 0; i < _playArea.Width; i++)
                {
                    for (int j = 0; j < _playArea.Height; j++)
                    {
                        // Calculate what the diffuse color and opacity for this pixel should be
                        if (_session.World.GetVisible(teamIndex, i + _playArea.X, j + _playArea.Y))
                        {
                            GraphicsManager.Draw(TextureManager.SimpleTexture, new Rectangle(i, j, 1, 1), Color.White);
                        }
                    }
                }
            }
            else
            {
                // Explored tiles that are not currently visible get black at the fog transparency
                // set in the options. Visible tiles are white, and so is every explored tile while
                // fog of war is off. Unexplored tiles stay transparent.
                Color explored = new Color(0, 0, 0, OptionsData.Active.Graphics.MapFogOfWarTransparency);
                // Draw fog of war on the minimap, one pixel per world coordinate.
                for (int i = 0; i < _playArea.Width; i++)
                {
                    for (int j = 0; j < _playArea.Height; j++)
                    {
                        if (_session.World.GetExplored(hackedTeam, i + _playArea.X, j + _playArea.Y))
                        {
                            Color color;

                            if (!OptionsData.Active.Graphics.MapFogOfWarActive)
                            {
                                color = Color.White;
                            }
                            else if (_session.World.GetVisible(teamIndex, i + _playArea.X, j + _playArea.Y))
                            {
                                color = Color.White;
                            }
                            else
                            {
                                color = explored;
                            }

                            GraphicsManager.Draw(TextureManager.SimpleTexture, new Rectangle(i, j, 1, 1), color);
                        }
                    }
                }
            }
            GraphicsManager.End();
            // Blur it the first time using horizontal blur
            GraphicsManager.MinimapBlur.ComputeKernel(1, BLUR_AMOUNT);
            // Offsets are computed for the mask's own pixel size. _terrainMask is passed first and
            // last, with _maskBlur between them; the mask effect later reads _terrainMask.
            GraphicsManager.MinimapBlur.ComputeOffsets(_playArea.Width, _playArea.Height);
            GraphicsManager.MinimapBlur.PerformGaussianBlur(_terrainMask, null, _maskBlur, _terrainMask, true);

            Screen.Game.GraphicsDevice.SetRenderTargets(original);

        }

        /// <summary>
        /// Builds the static terrain image in _terrainTarget. Each elevation layer, from 8 down to
        /// 0, is drawn at one pixel per tile, scaled up to content size, blurred and blended in
        /// with a brightness for its height. Walls, water, editor warnings and blocking decor are
        /// then drawn sharp on top.
        /// </summary>
        private void DrawTerrain()
        {
            _terrainDirty = false;
            // Stash the original target(s), so we can get back to them later
            RenderTargetBinding[] original = GraphicsManager.GetRenderTargets();

            int pixelSize = _pointSize;

            // Scratch targets: one at tile resolution and three at content size for the scale and
            // blur passes.
            RenderTarget2D pixelTerrain = new RenderTarget2D(Screen.Game.GraphicsDevice, _playArea.Width, _playArea.Height, false, SurfaceFormat.Color, DepthFormat.None, 0, RenderTargetUsage.PreserveContents)
            { Name = "Minimap.DrawTerrain_pixelTerrain1" };

            RenderTarget2D terrainHolder2 = new RenderTarget2D(Screen.Game.GraphicsDevice, _playArea.Width * pixelSize, _playArea.Height * pixelSize, false, SurfaceFormat.Color, DepthFormat.None, 0, RenderTargetUsage.PreserveContents)
            { Name = "Minimap.DrawTerrain_pixelTerrain2" };

            RenderTarget2D terrainHolder3 = new RenderTarget2D(Screen.Game.GraphicsDevice, _playArea.Width * pixelSize, _playArea.Height * pixelSize, false, SurfaceFormat.Color, DepthFormat.None, 0, RenderTargetUsage.PreserveContents)
            { Name = "Minimap.DrawTerrain_pixelTerrain3" };

            RenderTarget2D terrainHolder4 = new RenderTarget2D(Screen.Game.GraphicsDevice, _playArea.Width * pixelSize, _playArea.Height * pixelSize, false, SurfaceFormat.Color, DepthFormat.None, 0, RenderTargetUsage.PreserveContents)
            { Name = "Minimap.DrawTerrain_pixelTerrain4" };

            // Only elevations 0 to 8 are drawn; tiles at any other height are left out of both
            // passes.
            for (int z = 8; z >= 0; z--)
            {
                // Compile list of pixels to render
                GraphicsManager.SetRenderTarget(pixelTerrain);
                GraphicsManager.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.PointClamp, null, null);
                GraphicsManager.Clear(Color.Transparent);

                for (int i = 0; i < _playArea.Width; i++)
                {
                    for (int j = 0; j < _playArea.Height; j++)
                    {
                        // Calculate what the diffuse color and opacity for this pixel should be
                        Point2 gridPos = new Point2(i + _playArea.X, j + _playArea.Y);

                        // Calculate what color we should draw for this square
                        Color color = Color.Transparent;
                        // Only tiles at this layer's height get a colour. A tile at this height
                        // without terrain data becomes opaque black, because its alpha is forced
                        // to 255.
                        if (_session.World.GetElevation(gridPos) == z)
                        {
                            TerrainData terrainData = _session.World.GetTerrainData(gridPos.X, gridPos.Z);
                            if (terrainData != null)
                            {
                                color = terrainData.MapColor.Get();
                            }

                            color.A = 255;
                        }

                        if (color.A > 0)
                        {
                            GraphicsManager.Draw(TextureManager.SimpleTexture, new Rectangle(i, j, 1, 1), color);
                        }
                    }
                }


                // Resize (using blur, to create a (poor-man's) bicubic filter
                GraphicsManager.End();

                GraphicsManager.SetRenderTarget(terrainHolder2);
                GraphicsManager.Clear(Color.Transparent);

                GraphicsManager.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.PointClamp, null, null);
                // Point sampling scales each tile to a solid _pointSize block; for example, 80
                // tiles wide becomes 400 pixels.
                GraphicsManager.Draw(pixelTerrain, new Rectangle(0, 0, terrainHolder2.Width, terrainHolder2.Height), Color.White);
                GraphicsManager.End();
                // Blur it the first time using horizontal blur
                GraphicsManager.MinimapBlur.ComputeKernel(BLUR_RADIUS, 1);
                // Offsets use the content size, which matches terrainHolder2 at _playArea times
                // _pointSize.
                GraphicsManager.MinimapBlur.ComputeOffsets(ContentWidth, ContentHeight);
                GraphicsManager.MinimapBlur.PerformGaussianBlur(terrainHolder2, null, terrainHolder3, terrainHolder4, true);


                // Push it into the main buffer
                GraphicsManager.SetRenderTarget(_terrainTarget);

                // Blends the layer into _terrainTarget: the blurred copy twice at half strength,
                // then the sharp copy tinted by elevation. For example, z 4 gives 4/25 + 0.5 =
                // 0.66 brightness.
                GraphicsManager.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.LinearClamp, null, null);
                GraphicsManager.Draw(terrainHolder4, new Rectangle(0, 0, _terrainTarget.Width, _terrainTarget.Height), Color.White * 0.5f);
                GraphicsManager.Draw(terrainHolder4, new Rectangle(0, 0, _terrainTarget.Width, _terrainTarget.Height), Color.White * 0.5f);

                Color textColor = Color.White * ((float)z / ElevationColorSteps + ElevationColorStepMinimum);
                textColor.A = 255;
                GraphicsManager.Draw(terrainHolder2, new Rectangle(0, 0, _terrainTarget.Width, _terrainTarget.Height), textColor);
                GraphicsManager.End();

                GraphicsManager.SetRenderTargets(original);
            }

            // Compile list of pixels to render
            Screen.Game.GraphicsDevice.SetRenderTarget(_terrainTarget);

            // Draw the terrain pixels
            GraphicsManager.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.PointClamp, null, null);

            // Second pass: walls and water are redrawn as solid blocks in their map colour, lowest
            // elevation first, so they stay crisp over the blurred layers.
            for (int z = 0; z <= 8; z++)
            {
                for (int i = 0; i < _playArea.Width; i++)
                {
                    for (int j = 0; j < _playArea.Height; j++)
                    {
                        // Calculate what the diffuse color and opacity for this pixel should be
                        Point2 gridPos = new Point2(i + _playArea.X, j + _playArea.Y);

                        // Calculate what color we should draw for this square
                        Color color = Color.Transparent;
                        if (_session.World.GetElevation(gridPos) == z)
                        {
                            TerrainData terrainData = _session.World.GetTerrainData(gridPos.X, gridPos.Z);
                            if (terrainData != null)
                            {
                                if (terrainData.Wall || terrainData.Water)
                                {
                                    color = terrainData.MapColor.Get();
                                    // Draw a pixelSize block for this world coordinate
                                    GraphicsManager.Draw(TextureManager.SimpleTexture, new Rectangle(i * pixelSize, j * pixelSize, pixelSize, pixelSize), color);
                                }
                            }
                        }
                    }
                }
            }

            // In the editor, tiles with an invalid slope are painted magenta over the terrain.
            if (_session.GetRules().CurrentSessionUsage == GameRules.Usage.Editor)
            {
                // Show illegal tiles
                for (int i = 0; i < _playArea.Width; i++)
                {
                    for (int j = 0; j < _playArea.Height; j++)
                    {
                        Point2 gridPos = new Point2(i + _playArea.X, j + _playArea.Y);

                        if (_session.World.GetSlopeType(gridPos.X, gridPos.Z) == SlopeData.SlopeType.Invalid)
                        {
                            GraphicsManager.Draw(TextureManager.SimpleTexture, new Rectangle(i * pixelSize, j * pixelSize, pixelSize, pixelSize), Color.Magenta);
                        }
                    }
                }
            }

            // Draw decor
            foreach (Decor decor in _session.World.EntityDecor)
            {
                DrawDecor(decor);
            }

            GraphicsManager.End();

            GraphicsManager.SetRenderTargets(original);
        }

        /// <summary>
        /// Only decor that blocks movement appears. It fills its bounds, which span Width + 1 by
        /// Height + 1 tiles from the grid position plus the bounds offset. FromNonPremultiplied
        /// turns the map colour into the premultiplied form that alpha blending works with.
        /// </summary>
        private void DrawDecor(Decor s)
        {
            if (s == null || _session == null)
            {
                return;
            }

            if (!s.GetData().BlockMovement)
            {
                return;
            }

            Rectangle bounds = s.GetData().GetBounds();

            int thickness = 0;

            Color bgColor = s.GetData().MapColor.Get();
            Rectangle size = new Rectangle((s.GridPosition.X - _playArea.X + bounds.X) * _pointSize + thickness, (s.GridPosition.Z - _playArea.Y + bounds.Y) * _pointSize + thickness, _pointSize * (bounds.Width + 1) - thickness * 2, _pointSize * (bounds.Height + 1) - thickness * 2);
            GraphicsManager.Draw(TextureManager.SimpleTexture, size, new Rectangle(0, 0, 1, 1), Color.FromNonPremultiplied(bgColor.ToVector4()), 0, Vector2.Zero, SpriteEffects.None, 0f);
        }

        /// <summary>
        /// Draws a structure as up to four border strips in bgColor and an inner fill in vertColor,
        /// at layer depth 0.5. Either part is skipped while its colour stays transparent. thickness
        /// insets both parts from the tile edges, and offset is the border width, which also insets
        /// the fill.
        /// </summary>
        private void DrawStructure(Structure s)
        {
            if (s == null || _session == null || s.Faction == null)
            {
                return;
            }

            Rectangle bounds = s.GetData().GetCollisionBounds();

            Color bgColor = Color.Transparent, vertColor = Color.Transparent;
            int thickness = 1, offset = 1;

            // Refineries get a 2 px dark border (team colour 90% toward black) around a fill close
            // to the team colour.
            if (s.GetData().Refinery)
            {
                thickness = 0;
                offset = 2;
                bgColor = Microsoft.Xna.Framework.Color.Lerp(s.GetColor(), Color.Black, 0.9f);
                vertColor = Microsoft.Xna.Framework.Color.Lerp(s.GetColor(), Microsoft.Xna.Framework.Color.DarkGray, 0.1f);
            }
            else if (s.GetData().BuildOnMineral)
            {
                // Built on a mineral: a full-size fill with no border. A missing or depleted
                // mineral dims the colour to 75% grey.
                offset = 0;
                Mineral m = s.World.GetMineral(s.GridPosition);
                if (m != null && m.Minerals > 0)
                {
                    vertColor = Microsoft.Xna.Framework.Color.Lerp(s.GetColor(), Microsoft.Xna.Framework.Color.DarkGray, 0.1f);
                }
                else
                {
                    vertColor = Microsoft.Xna.Framework.Color.Lerp(s.GetColor(), Microsoft.Xna.Framework.Color.DarkGray, 0.75f);
                }
            }
            else if (s.IsObjective)
            {
                // Objectives: a border colour is set, but offset 0 makes zero-width strips, so
                // only the fill shows, pulsing through GameUtils.RenderPulse(4).
                thickness = 0;
                bgColor = Microsoft.Xna.Framework.Color.Lerp(s.GetColor(), Color.Black, 0.9f) * GameUtils.RenderPulse(4);
                vertColor = Microsoft.Xna.Framework.Color.Lerp(s.GetColor(), Microsoft.Xna.Framework.Color.DarkGray, 0.1f) * GameUtils.RenderPulse(4);
                offset = 0;
            }
            else if (s.GetData().BlockMovement || (s.IsOperational() && s.GetData().BlockMovementWhileOperational))
            {
                // Blocking structures get a dark border: 2 px for multi-tile footprints and 1 px
                // for single tiles.
                thickness = 0;
                bgColor = Microsoft.Xna.Framework.Color.Lerp(s.GetColor(), Color.Black, 0.9f);
                vertColor = Microsoft.Xna.Framework.Color.Lerp(s.GetColor(), Microsoft.Xna.Framework.Color.DarkGray, 0.1f);

                if (s.GetData().Tiles.Count > 1)
                {
                    offset = 2;
                }
                else
                {
                    offset = 1;
                }
            }
            else
            {
                // Other structures have no border colour, so only a fill lightened halfway to
                // white is drawn, inset 1 px on every side by thickness.
                if (s.GetData().Tiles.Count > 1)
                {
                    thickness = 1;
                }
                else
                {
                    offset = 0;
                }
                offset = 0;

                vertColor = Microsoft.Xna.Framework.Color.Lerp(s.GetColor(), Color.White, 0.5f);
            }
            // Border color

            // Draw border
            if (bgColor != Color.Transparent)
            {
                // Strips are drawn in the order top, left, bottom, right, and each spans the full
                // footprint of (bounds.Width + 1) * _pointSize minus both insets. For example, a
                // refinery two tiles wide is 10 px wide, and its top strip is 10 by 2 px.
                Rectangle src = new Rectangle((s.GridPosition.X - _playArea.X + bounds.X) * _pointSize + thickness, (s.GridPosition.Z - _playArea.Y - bounds.Y) * _pointSize + thickness, _pointSize * (bounds.Width + 1) - (2 * thickness), offset);
                GraphicsManager.Draw(TextureManager.SimpleTexture, src, new Rectangle(0, 0, 1, 1), bgColor, 0, Vector2.Zero, SpriteEffects.None, 0.5f);

                src = new Rectangle((s.GridPosition.X - _playArea.X + bounds.X) * _pointSize + thickness, (s.GridPosition.Z - _playArea.Y - bounds.Y) * _pointSize + thickness, offset, _pointSize * (bounds.Height + 1) - (2 * thickness));
                GraphicsManager.Draw(TextureManager.SimpleTexture, src, new Rectangle(0, 0, 1, 1), bgColor, 0, Vector2.Zero, SpriteEffects.None, 0.5f);

                src = new Rectangle((s.GridPosition.X - _playArea.X + bounds.X) * _pointSize + thickness, (s.GridPosition.Z - _playArea.Y + bounds.Bottom + 1) * _pointSize - (thickness + offset), _pointSize * (bounds.Width + 1) - (2 * thickness), offset);
                GraphicsManager.Draw(TextureManager.SimpleTexture, src, new Rectangle(0, 0, 1, 1), bgColor, 0, Vector2.Zero, SpriteEffects.None, 0.5f);

                src = new Rectangle((s.GridPosition.X - _playArea.X + bounds.Right + 1) * _pointSize - (thickness + offset), (s.GridPosition.Z - _playArea.Y - bounds.Y) * _pointSize + thickness, offset, _pointSize * (bounds.Height + 1) - (2 * thickness));
                GraphicsManager.Draw(TextureManager.SimpleTexture, src, new Rectangle(0, 0, 1, 1), bgColor, 0, Vector2.Zero, SpriteEffects.None, 0.5f);
            }


            // Draw inside
            if (vertColor != Color.Transparent)
            {
                // The fill shrinks by thickness + offset on each side; for that refinery it is 10
                // - 4 = 6 px wide.
                Rectangle dest = new Rectangle((s.GridPosition.X - _playArea.X + bounds.X) * _pointSize + thickness + offset, (s.GridPosition.Z - _playArea.Y - bounds.Y) * _pointSize + thickness + offset, _pointSize * (bounds.Width + 1) - (thickness + offset) * 2, _pointSize * (bounds.Height + 1) - (thickness + offset) * 2);
                GraphicsManager.Draw(TextureManager.SimpleTexture, dest, new Rectangle(0, 0, 1, 1), vertColor, 0, Vector2.Zero, SpriteEffects.None, 0.5f);
            }

        }

        /// <summary>
        /// Only minerals whose structure data is a refinery are shown, as a translucent light grey
        /// block over their bounds at layer depth 0. The campsite data is inset 2 px on each side.
        /// </summary>
        private void DrawMineral(Mineral s)
        {
            if (s == null || _session == null)
            {
                return;
            }

            if (!s.GetData().Structure.Data.Refinery)
            {
                return;
            }

            Rectangle bounds = s.GetData().GetCollisionBounds();

            Color vertColor = Color.LightGray * 0.5f;
            int thickness = 0;

            if (s.GetData() == DataSet.Active.CampsiteData)
            {
                thickness = 2;
                vertColor = Color.LightGray * 0.5f;
            }

            Rectangle dest = new Rectangle((s.GridPosition.X - _playArea.X + bounds.X) * _pointSize + thickness, (s.GridPosition.Z - _playArea.Y + bounds.Y) * _pointSize + thickness, _pointSize * (bounds.Width + 1) - thickness * 2, _pointSize * (bounds.Height + 1) - thickness * 2);
            GraphicsManager.Draw(TextureManager.SimpleTexture, dest, new Rectangle(0, 0, 1, 1), vertColor, 0, Vector2.Zero, SpriteEffects.None, 0f);

        }

        /// <summary>
        /// Draws only while _alertBorderTimer is above zero. The margin goes from 50 px at opacity
        /// 0 to 30 px at opacity 1, so the border grows as it fades in. It rotates with the map by
        /// _angle.
        /// </summary>
        private void DrawAlertBorder()
        {
            if (_alertBorderTimer <= 0)
            {
                return;
            }

            int borderMargin = 50 - (int)(_alertBorderOpacity * 20);
            var texRect = _alertBorderTexture.Get(true);
            GraphicsManager.Draw(texRect.Texture, new Rectangle(_rotatedTarget.Width / 2, _rotatedTarget.Height / 2, _renderTarget.Width - borderMargin, _renderTarget.Height - borderMargin), texRect.SrcRect, (Color.White * _alertBorderOpacity), _angle,
new Vector2(_alertBorderTexture.Width / 2, _alertBorderTexture.Height / 2),
SpriteEffects.None,
0f);
        }

        /// <summary>
        /// Adds or restarts the alert for the damaged entity and shows the border for 2 seconds.
        /// While a player group is active, damage to any team other than _visibleTeam is ignored.
        /// </summary>
        public void OnAlertRaised(object sender, WorldEvents.EventArgsDamage e)
        {
            if (PlayerGroup.Active != null && e.DamageTo.TeamIndex != _visibleTeam)
            {
                return;
            }

            if (!_alerts.ContainsKey(e.DamageTo.EntityId))
            {
                _alerts.Add(e.DamageTo.EntityId, new Alert());
            }

            Alert alert = _alerts[e.DamageTo.EntityId];
            alert.WorldPosition = e.DamageTo.WorldPosition;
            alert.Lifetime = 0;
            alert.Visible = true;

            _alerts[e.DamageTo.EntityId] = alert;

            _alertBorderTimer = 2;
        }
    }
}
