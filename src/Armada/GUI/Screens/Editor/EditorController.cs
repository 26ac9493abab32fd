/*
 * Runs the map editor: it owns the paused editing session and its camera, and sends input to
 * whichever EditorTool is active. HandleInput is the per-frame entry point. It advances the
 * session's editor visuals, pans the camera, updates the tool and then rebuilds HighlightTiles
 * from scratch. Mouse events first cache positions in OnMouseMove, and the down and up handlers
 * reuse those cached positions. Data-browser clicks and category changes switch tools through
 * SetTool. PasteEntity and SmoothTerrain only build EditorActions lists, which the caller applies.
 * Most handlers call into the view, so SetView must run before input arrives.
 */
namespace Armada.GUI.Screens.Editor
{
    using ArmadaData;
    using static Armada.GUI.Screens.Editor.EditorUtils;
    using Armada;
    using Armada.Graphics;
    using Microsoft.Xna.Framework;
    using Microsoft.Xna.Framework.Input;
    using NuclearWinter.UI;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;

    public class EditorController
    {
        public Session Session { get; private set; }
        public Camera WorldCamera { get; private set; }
        public EditorTool CurrentTool { get; private set; }
        /// <summary>
        /// Rebuilt on every UpdateTileHighlights call. Each entry is a tile, a tint and a flag; the
        /// grid pass names the flag "collision", and the brush, bad-slope and elevation overlays
        /// set it to true.
        /// </summary>
        public List<Tuple<Point2, Color, bool>> HighlightTiles;
        public Point2 MouseGridPosition { get; private set; }
        public FPoint MouseWorldPosition { get; private set; }
        public Point2 MouseScreenPosition { get; private set; }
        public EditorActions Actions { get; private set; }
        /// <summary>
        /// Set from outside; only the grid overlay reads it here, to shade the tiles it would
        /// occupy once placed.
        /// </summary>
        public GameplayEntity PreviewEntity;

        /// <summary>
        /// Category tree behind the data browser, filled by SetupData and re-parsed by
        /// HandleDataRefresh.
        /// </summary>
        DataTree EditorData;
        /// <summary>
        /// Node whose children the data panel currently lists; HandleDataBackPressed walks up from
        /// it.
        /// </summary>
        DataTreeNode _currentNode;
        GameplayEntity _selectedEntity;
        GameplayEntity _highlightedEntity;
        /// <summary>
        /// Last team chosen in the army panel, starting at 0; SetTool hands it to every newly
        /// selected tool that uses a faction index.
        /// </summary>
        int _lastFactionIndex;
        EditorView _view;
        GameWrapper _game;

        public GameplayEntity HighlightedEntity
        {
            get { return _highlightedEntity; }
            set
            {
                // Only Buildable and Decor entities (or null) can be highlighted; any other value
                // is ignored and the old highlight stays.
                if (value != null && !(value is Buildable) && !(value is Decor))
                {
                    return;
                }

                // The selected entity keeps its own state, so neither the clear step nor the white
                // tint touches it.
                if (_highlightedEntity != null && _highlightedEntity.Renderer != null && _highlightedEntity != SelectedEntity)
                {
                    _highlightedEntity.HighlightColor = null;
                }

                _highlightedEntity = value;

                if (_highlightedEntity != null && _highlightedEntity.Renderer != null && _highlightedEntity != SelectedEntity)
                {
                    _highlightedEntity.HighlightColor = Color.White;
                }
            }
        }

        public bool DisplayElevationGrid { get; private set; }
        /// <summary>
        /// Always the inverse of DisplayElevationGrid, so each frame draws exactly one of the
        /// bad-slope overlay and the elevation overlay.
        /// </summary>
        public bool DisplayBadElevations { get { return !DisplayElevationGrid; } }
        public bool DisplayGrid { get; private set; }
        public bool ContinuousParticles { get; set; }
        public bool Mirror { get; set; }
        public bool SnapToGrid { get; set; }

        public GameplayEntity SelectedEntity
        {
            get { return _selectedEntity; }
            set
            {
                // The view is told only on a real change, but _view must already be set by then.
                if (value != SelectedEntity)
                {
                    _view.UpdateSelected(value);
                }

                // The previous selection's highlight tint is cleared even when the same entity is
                // assigned again.
                if (_selectedEntity != null && _selectedEntity.Renderer != null)
                {
                    _selectedEntity.HighlightColor = null;
                }

                _selectedEntity = value;
            }
        }

        public EditorController(GameWrapper game, Session session)
        {
            _game = game;
            // SetSession must come first because SetTool below hands Session.World to the tool.
            // AddCamera skips the view refresh here because _view is still null.
            SetSession(session);
            HighlightTiles = new List<Tuple<Point2, Color, bool>>();

            EditorData = new DataTree();
            Actions = new EditorActions(this);

            // Starts in select mode. Tools are shared static instances, so this tool may still
            // hold state from an earlier editor controller.
            SetTool(ToolType.EntitySelect, null);
            SetupData();
        }

        private void SetupData()
        {
            // These categories fill the tree the data panel browses; HandleDataSelected looks up
            // their top-level nodes by DataType.
            EditorData.AddDataCategory<TerrainData>("Terrain");
            EditorData.AddDataCategory<MineralData>("Mineral");
            EditorData.AddDataCategory<ActorData>("Actors");
            EditorData.AddDataCategory<StructureData>("Structures");
            EditorData.AddDataCategory<DecorData>("Decor");
            EditorData.AddDataCategory<ParticleSystemData>("Effects");
        }

        public void SetView(EditorView view)
        {
            _view = view;
        }

        /// <summary>
        /// Disposes the previous session before adopting the new one. The new session is started
        /// with pausing allowed and then paused, so the world renders without simulating.
        /// </summary>
        public void SetSession(Session session)
        {
            if (Session != null)
            {
                Session.Dispose();
            }

            this.Session = session;
            // Loaded under the Editor rules before Start; the session is then started and
            // immediately paused, so HandleInput's Session.Update calls do not run the simulation.
            this.Session.PostLoad(_game, GameRules.Usage.Editor);
            this.Session.Start(true);
            this.Session.SetPaused(true);

            Session.World.DrawUnspawned = true;

            // Runs after the session swap because AddCamera looks up and registers the camera on
            // the new Session.World.
            AddCamera(Session.World);
        }

        public void AddCamera(World world)
        {
            // Reuses an existing entity built from the "editorcamera" data, such as one saved with
            // the world, and creates a new camera only when none is found.
            WorldCamera = world.Entities.FirstOrDefault(a => a.GetData() == CameraData.GetData("editorcamera")) as Camera;
            if (WorldCamera == null)
            {
                WorldCamera = new Camera();
                WorldCamera.OnCreate(Session.World, CameraData.GetData("editorcamera"), false);
            }

            WorldCamera.Spawn();
            WorldCamera.Active = true;
            WorldCamera.SetViewOffset(new FPoint(10, 0, 10));
            // Team -1 keeps the editor camera unattached to any player.
            WorldCamera.TeamIndex = -1;
            WorldCamera.SetBehaviorScroll();

            // Registration happens on every call, including when the camera was found already in
            // the world.
            Session.World.RegisterCamera(WorldCamera);

            if (_view != null)
            {
                _view.UpdateSession();
            }
        }

        public void HandleDataRefresh()
        {
            //re-parse data
            EditorData.ReloadData();

            //any entities that are now out of sync references will be updated and recreated internally
            if (CurrentTool.GetData() != null)
            {
                // After the reload, the tool's data object is swapped for the freshly parsed node
                // that matches it, so the tool does not keep painting with stale data.
                var match = EditorData.GetNodeWithData(CurrentTool.GetData());
                CurrentTool.SetData(match.Data);
            }

            // Both spawned entities and those still waiting to spawn reload their data, so both
            // lists are walked.
            foreach (var ent in Session.World.EntitiesById)
            {
                ent.Value.ReloadData();
            }

            foreach (var ent in Session.World.UnspawnedEntityList)
            {
                ent.ReloadData();
            }
        }

        public void HandleInput(float elapsedTime)
        {
            // With the session paused, this call and the two below keep pending entity additions
            // and removals and editor visuals current without running gameplay.
            Session.Update(null, 0, null);
            Session.World.AddAndRemoveEntities();
            Session.World.UpdateEditorVisuals(FInt.Create(elapsedTime));

            var cameraPan = HandleCameraPan();
            // Pan input is applied only while the view allows world interaction; otherwise
            // ViewVelocity keeps whatever value it had.
            if (_view.ShouldAllowWorldInteraction())
            {
                WorldCamera.ViewVelocity = cameraPan;
            }

            WorldCamera.Update((FInt)elapsedTime);

            if (CurrentTool != null)
            {
                CurrentTool.Update((FInt)elapsedTime);
            }

            // Runs last so the overlays reflect this frame's tool state and mouse position.
            UpdateTileHighlights();
        }

        private FPoint HandleCameraPan()
        {
            // A missing player in charge falls back to index 0.
            int playerIndex = (int)_game.PlayerInCharge.GetValueOrDefault();
            Vector2 keyboardPan = Vector2.Zero;
            if (_game.InputMgr.GamePadStates[playerIndex].IsConnected)
            {
                keyboardPan = _game.InputMgr.GamePadStates[(int)_game.PlayerInCharge.GetValueOrDefault()].ThumbSticks.Left;
                // The stick's Y axis is flipped to match the keyboard convention used below, where
                // negative Y means forward.
                keyboardPan.Y = -keyboardPan.Y;
            }

            // Each key overrides one axis at full strength, replacing the stick value. If W and S
            // are both held, S wins because it is checked later; the same goes for D over A.
            if (_game.InputMgr.KeyboardState.IsKeyDown(Keys.W))
            {
                keyboardPan.Y = -1;
            }

            if (_game.InputMgr.KeyboardState.IsKeyDown(Keys.S))
            {
                keyboardPan.Y = 1;
            }

            if (_game.InputMgr.KeyboardState.IsKeyDown(Keys.A))
            {
                keyboardPan.X = -1;
            }

            if (_game.InputMgr.KeyboardState.IsKeyDown(Keys.D))
            {
                keyboardPan.X = 1;
            }

            // The threshold lets a small leftover velocity settle to exactly zero once input
            // stops, instead of decaying forever.
            if (keyboardPan == Vector2.Zero && WorldCamera.ViewVelocity.Length() < (FInt)0.05f)
            {
                return FPoint.Zero;
            }

            // With W held, Y is -1, so the result points along +Forward; with D held, X is 1, so
            // it points along -Right. Only the X and Z parts are used below, which keeps the pan
            // horizontal.
            Vector3 camViewPanVector = (-WorldCamera.Forward * keyboardPan.Y - WorldCamera.Right * keyboardPan.X);

            // Exponential smoothing: v' = v·s + (1−s)·ScrollSpeed/Zoom·dir. For example, s = 0.8,
            // speed 10, zoom 2, dir (1,0,0) and v = 0 give v' = 0.2·5 = 1 on the first frame, and
            // the velocity approaches 5 over the following frames. Dividing by Zoom makes the pan
            // slower when the zoom value is higher.
            return (WorldCamera.ViewVelocity * WorldCamera.GetData().Smoothing) + (((FInt)1d - WorldCamera.GetData().Smoothing) * WorldCamera.GetData().ScrollSpeed / WorldCamera.Zoom) * new FPoint((FInt)camViewPanVector.X, 0, (FInt)camViewPanVector.Z);
        }

        public void OnMouseMove(Point hitPoint, bool isDrag, int button)
        {
            // The elevation-aware projection places the cursor on raised terrain, and the grid
            // cell is derived from that world point.
            MouseWorldPosition = WorldCamera.ScreenToWorldPositionWithElevation(hitPoint);
            MouseGridPosition = Session.World.GetGridPosition(MouseWorldPosition);
            MouseScreenPosition = new Point2(hitPoint.X, hitPoint.Y);

            CurrentTool.OnMouseHover(MouseWorldPosition);
            // Drag events reach the tool only when it declares CanDrag, even if the view reports a
            // drag.
            if (CurrentTool.CanDrag)
            {
                if (isDrag)
                {
                    CurrentTool.OnMouseDrag(MouseWorldPosition, button);
                }
            }
        }

        public void OnMouseDown(Point hitPoint, int button)
        {
            // Uses the position cached by the last OnMouseMove, not hitPoint, so a move must come
            // before a click for the position to be current.
            CurrentTool.OnMouseDown(MouseWorldPosition, button);
        }

        public void OnMouseUp(Point hitPoint, int button)
        {
            CurrentTool.OnMouseUp(MouseWorldPosition, button);
        }

        public void OnMouseWheel(Point hitPoint, int delta)
        {
            // For example, a wheel delta of 120 adds 0.24 to the zoom. The result is clamped
            // between the camera data's MaxZoom and 8.
            float deltaZoom = delta / 500f;
            WorldCamera.SetZoom((FInt)MathHelper.Clamp((float)WorldCamera.Zoom + deltaZoom, (float)WorldCamera.GetData().MaxZoom, 8f));
        }

        public void OnKeyPress(Keys key)
        {
            // Key presses are dropped while the view blocks world interaction, for example when a
            // panel has focus.
            if (_view.ShouldAllowWorldInteraction())
            {
                CurrentTool.OnKeyPress(key);
            }
        }

        void UpdateTileHighlights()
        {
            // The list is cleared and refilled every frame; nothing carries over from the previous
            // frame.
            HighlightTiles.Clear();

            if (SelectedEntity != null)
            {
                HighlightTiles.Add(new Tuple<Point2, Color, bool>(SelectedEntity.GridPosition, Color.Green * 0.25f, false));
            }

            if (CurrentTool is MarqueeTool)
            {
                MarqueeTool tool = (CurrentTool as MarqueeTool);
                if (tool.SelectedTiles.Count > 0)
                {
                    foreach (var tile in tool.SelectedTiles)
                    {
                        HighlightTiles.Add(new Tuple<Point2, Color, bool>(tile, Color.Green * 0.25f, false));
                    }
                }

                if (tool.SelectionValid)
                {
                    // Dimension signs are dropped, so a dimension of (-2, 3) paints a 3 by 4 block
                    // that starts at the mouse tile and extends in the positive direction.
                    for (int x = 0; x < Math.Abs(tool.SelectedDimension.X) + 1; x++)
                    {
                        for (int z = 0; z < Math.Abs(tool.SelectedDimension.Z) + 1; z++)
                        {
                            HighlightTiles.Add(new Tuple<Point2, Color, bool>(MouseGridPosition + new Point2(x, z), Color.Orange * 0.5f, false));
                        }
                    }
                }
            }

            if (CurrentTool.Size > 0)
            {
                int radius = CurrentTool.Size;

                // Both loops run from -Size up to Size-1. With Size 2 that covers offsets -2 to 1
                // on each axis, a 4 by 4 block that extends one tile further toward negative X and
                // Z.
                for (int x = -radius; x < radius; x++)
                {
                    for (int z = -radius; z < radius; z++)
                    {
                        HighlightTiles.Add(new Tuple<Point2, Color, bool>(MouseGridPosition + new Point2(x, z), Color.Orange * 0.5f, true));
                    }
                }
            }

            // Scans the whole map every frame and tints tiles whose slope type is Invalid.
            if (DisplayBadElevations)
            {
                for (int x = 0; x < Session.World.Dimensions.X; x++)
                {
                    for (int z = 0; z < Session.World.Dimensions.Z; z++)
                    {
                        if (Session.World.GetSlopeType(x, z) == SlopeData.SlopeType.Invalid)
                        {
                            HighlightTiles.Add(new Tuple<Point2, Color, bool>(new Point2(x, z), Color.Magenta * 0.5f, true));
                        }
                    }
                }
            }

            // Each tile is tinted by its elevation through GetElevationColor, at half opacity.
            if (DisplayElevationGrid)
            {
                for (int x = 0; x < Session.World.Dimensions.X; x++)
                {
                    for (int z = 0; z < Session.World.Dimensions.Z; z++)
                    {
                        int elevation = Session.World.GetElevation(new Point2(x, z));
                        Color c = GetElevationColor(elevation);

                        HighlightTiles.Add(new Tuple<Point2, Color, bool>(new Point2(x, z), c * 0.5f, true));
                    }
                }
            }

            if (DisplayGrid)
            {
                for (int x = 0; x < Session.World.Dimensions.X; x++)
                {
                    for (int z = 0; z < Session.World.Dimensions.Z; z++)
                    {
                        Color c = Color.White * 0.05f;
                        bool collision = false;

                        TerrainData terrain = Session.World.GetTerrainData(x, z);
                        // A tile counts as blocked if it has no terrain, its terrain is a wall, or
                        // any entity on it blocks movement. Blocked tiles get a darker tint and
                        // the collision flag.
                        if (terrain == null || terrain.Wall || Session.World.GetEntitiesAtGridPosition(new Point2(x, z)).Any(s => (s as GameplayEntity).BlockMovement()))
                        {
                            c = Color.Black * 0.5f;
                            collision = true;
                        }

                        HighlightTiles.Add(new Tuple<Point2, Color, bool>(new Point2(x, z), c, collision));
                    }
                }

                // Marks every tile the pending placement would block. Structures and Decor use
                // their data's tile footprint offset by the grid position; any other entity uses
                // its own tile only.
                if (PreviewEntity != null && PreviewEntity.BlockMovement())
                {
                    IEnumerable<Point2> buildPositions = new List<Point2>();
                    if (PreviewEntity is Structure)
                        buildPositions = (PreviewEntity as Structure).GetData().Tiles.Select(a => a + PreviewEntity.GridPosition);
                    else if (PreviewEntity is Decor)
                        buildPositions = (PreviewEntity as Decor).GetData().Tiles.Select(a => a + PreviewEntity.GridPosition);
                    else if (PreviewEntity != null)
                        (buildPositions as List<Point2>).Add(PreviewEntity.GridPosition);

                    foreach (var tile in buildPositions)
                    {
                        HighlightTiles.Add(new Tuple<Point2, Color, bool>(tile, Color.Black * 0.25f, true));
                    }
                }
            }
        }

        public Color GetElevationColor(int elevation)
        {
            Color c;
            // Elevations 0 to 9 get distinct colors; 10, values above it and negative values all
            // fall through to ForestGreen.
            switch (elevation)
            {
                case 0:
                    c = Color.DodgerBlue;
                    break;

                case 1:
                    c = Color.CornflowerBlue;
                    break;

                case 2:
                    c = Color.Blue;
                    break;

                case 3:
                    c = Color.DarkViolet;
                    break;

                case 4:
                    c = Color.DeepPink;
                    break;

                case 5:
                    c = Color.HotPink;
                    break;

                case 6:
                    c = Color.Red;
                    break;

                case 7:
                    c = Color.DarkOrange;
                    break;

                case 8:
                    c = Color.YellowGreen;
                    break;

                case 9:
                    c = Color.LawnGreen;
                    break;

                case 10:
                default:
                    c = Color.ForestGreen;
                    break;
            }
            return c;
        }

        public void SetTool(ToolType type, BaseData data)
        {
            // The outgoing tool is told first, so it can drop any preview or state it built.
            if (CurrentTool != null)
            {
                CurrentTool.OnToolDeselected();
            }

            // FromType returns a shared static instance, so switching back to a tool resumes its
            // earlier state.
            CurrentTool = Tools.FromType(type);
            CurrentTool.SetController(this);
            CurrentTool.SetWorld(Session.World);
            // Controller, world and data must be set before the faction step, because
            // SetFactionIndex calls _controller.CurrentTool.OnToolSelected. For faction-aware
            // tools, OnToolSelected therefore runs twice.
            CurrentTool.SetData(data);

            if (CurrentTool.UsesFactionIndex)
            {
                CurrentTool.SetFactionIndex(_lastFactionIndex);
            }

            CurrentTool.OnToolSelected();
        }

        public void DoSave(string filename = "")
        {
            // The session is marked as editor-sourced before it is written.
            Session.Description.Source = SessionDescription.SessionSource.Editor;

            if (String.IsNullOrEmpty(filename))
            {
                // Only the bare file name is kept: a description Filename of "maps/foo.xml" yields
                // "foo", which then matches the comparison below and so keeps PublishedId.
                filename = Path.GetFileNameWithoutExtension(Session.Description.Filename);
            }

            // Clears match time and sprite animation state so the saved world does not keep
            // mid-animation frames.
            ResetAnimations();

            if (filename != Path.GetFileNameWithoutExtension(Session.Description.Filename))
            {
                // If we're saving as a completely different file, make sure
                // we're not publishing to the workshop as that world.
                Session.PublishedId = 0;
            }

            // The world cache is cleared after writing so later loads read the new file rather
            // than a cached copy.
            SessionIO.SaveSession(Session, "worlds", filename);
            SessionIO.ClearWorldCache();

            _view.DisplayMessage("World saved as " + filename + ".xml");
        }

        private void ResetAnimations()
        {
            Session.MatchTime = 0;
            // Every world entity is cast to DrawableEntity here; any entity that is not one would
            // fail on the Sprites access.
            foreach (var ent in Session.World.Entities)
            {
                foreach (var anim in (ent as DrawableEntity).Sprites)
                {
                    anim.ResetAnimation();
                }
            }
        }

        public void DoLoad(string filename = "")
        {
            if (String.IsNullOrEmpty(filename))
            {
                // Unlike DoSave, the default is the full description Filename, not a stripped
                // name.
                filename = Session.Description.Filename;
            }

            // search:true lets SessionIO look the name up, and a null result means nothing was
            // found. In that case the current session stays loaded.
            var session = SessionIO.Load(filename, GameRules.Usage.Editor, search: true);

            if (session != null)
            {
                this.Session.Dispose();
                SetSession(session);
                _view.DisplayMessage(filename + ".xml loaded from disk.");
            }
            else
            {
                _view.DisplayMessage(filename + ".xml doesn't exist.");
            }
        }

        public bool DoUndo()
        {
            // The result is whatever EditorActions reports for the undo attempt.
            return Actions.Undo();
        }

        public bool DoRedo()
        {
            return Actions.Redo();
        }

        public List<EditorActions.Action> PasteEntity(EntityPasteInfo info, FPoint worldPos)
        {
            // Builds at most one action and applies none. An entity that is not an Actor,
            // Structure or Decor yields an empty list.
            List<EditorActions.Action> actions = new List<EditorActions.Action>();

            var ent = info.Entity;

            // Actors keep the exact world position. Flip is true only when Angle is exactly 1.
            if (ent is Actor)
            {
                var actor = ent as Actor;
                actions.Add(new EditorActions.ActionPaintActor
                {
                    Data = actor.GetData(),
                    FactionIndex = ent.PlayerIndex,
                    Flip = ent.Angle == 1,
                    Position = worldPos
                });
            }
            else if (ent is Structure)
            {
                var structure = ent as Structure;
                // Structures snap to the grid cell under worldPos, and any positive Angle counts
                // as flipped.
                actions.Add(new EditorActions.ActionPaintStructure
                {
                    Data = structure.GetData(),
                    FactionIndex = structure.PlayerIndex,
                    Flip = structure.Angle > 0,
                    Position = Session.World.GetGridPosition(worldPos)
                });
            }
            else if (ent is Decor)
            {
                var decor = ent as Decor;
                actions.Add(new EditorActions.ActionPaintDecor
                {
                    Data = decor.GetData(),
                    Flip = (ent as Decor).Angle == 1,
                    FactionIndex = ent.PlayerIndex,
                    WorldPosition = worldPos
                });
            }

            return actions;
        }

        public IEnumerable<EditorActions.Action> SmoothTerrain(Dictionary<Point2, int> positionsToAdjust)
        {
            // Raises or lowers the requested tiles, then spreads the change so that no untouched
            // neighbor differs by more than 1 from the tile it was reached from. The work is done
            // on the elevation grid read below, and the method returns actions instead of changing
            // the world directly.
            List<Point2> modified = new List<Point2>();
            Queue<Point2> edgeNodes = new Queue<Point2>();
            List<EditorActions.Action> actions = new List<EditorActions.Action>();

            int[,] originalElevation = Session.World.GetCurrentWorldElevation();

            foreach (var changed in positionsToAdjust)
            {
                // Requests outside the map, or equal to the current height, are dropped before the
                // spread starts.
                if (!Session.World.IsInWorld(changed.Key))
                {
                    continue;
                }

                if (originalElevation[changed.Key.X, changed.Key.Z] == changed.Value)
                {
                    continue;
                }

                originalElevation[changed.Key.X, changed.Key.Z] = changed.Value;

                modified.Add(changed.Key);
                edgeNodes.Enqueue(changed.Key);
            }

            //soup to nuts
            while (edgeNodes.Any())
            {
                // Breadth-first spread over all eight neighbors, diagonals included. For example,
                // setting a tile to 5 beside ground at 2 pulls that neighbor up to 4; its own
                // neighbors at 2 then become 3, and the spread stops where heights already fit.
                Point2 start = edgeNodes.Dequeue();
                int startElevation = originalElevation[start.X, start.Z];
                for (int x = -1; x <= 1; x++)
                {
                    for (int z = -1; z <= 1; z++)
                    {
                        if (x == 0 && z == 0)
                        {
                            continue;
                        }

                        Point2 curr = new Point2(start.X + x, start.Z + z);

                        if (!Session.World.IsInWorld(curr))
                        {
                            continue;
                        }

                        // A tile is adjusted at most once, whether it was requested or reached by
                        // the spread, so an earlier change is never revisited.
                        if (modified.Contains(curr))
                        {
                            continue;
                        }

                        int currentElevation = originalElevation[curr.X, curr.Z];
                        int newElevation = startElevation;

                        // Neighbors already within ±1 of the start tile keep their height and are
                        // not queued, which ends the spread along that path.
                        if (currentElevation < startElevation - 1)
                        {
                            newElevation = startElevation - 1;
                        }
                        else if (currentElevation > startElevation + 1)
                        {
                            newElevation = startElevation + 1;
                        }

                        if (newElevation == startElevation)
                        {
                            continue;
                        }

                        modified.Add(curr);
                        edgeNodes.Enqueue(curr);

                        originalElevation[curr.X, curr.Z] = newElevation;
                    }
                }
            }

            //for every adjustment return a corresponding action
            foreach (var adjusted in modified)
            {
                if (!Session.World.IsInWorld(adjusted))
                {
                    continue;
                }

                // One elevation action for each tile whose height changed.
                actions.Add(new EditorActions.ActionSetElevation
                {
                    Elevation = originalElevation[adjusted.X, adjusted.Z],
                    Position = adjusted
                });

                //stuff on the floor piece might have to get moved when a floor piece is adjusted
                var entitiesAtPos = Session.World.GetEntitiesAtGridPosition(adjusted);
                // Read from the world before any action is applied, so this is still the old
                // ground height.
                int currElevation = Session.World.GetElevation(adjusted);

                for (int i = 0; i < entitiesAtPos.Count; i++)
                {
                    GameplayEntity ent = entitiesAtPos[i] as GameplayEntity;
                    if (ent is Decor)
                    {
                        // Decor keeps its height above the ground. For example, decor at Y = 3.5
                        // on ground 3 moves to 5.5 when the tile becomes 5. UndoPosition stores
                        // where it was, for undo.
                        FInt delta = ent.WorldPosition.Y - currElevation;
                        actions.Add(new EditorActions.ActionMoveEntity
                        {
                            Entity = ent,
                            Position = new FPoint(ent.WorldPosition.X, originalElevation[adjusted.X, adjusted.Z] + delta, ent.WorldPosition.Z),
                            UndoPosition = ent.WorldPosition
                        });
                    }
                }

                //and elevate the terrain with the entity
                var terrain = Session.World.GetTerrainData(adjusted.X, adjusted.Z);
                if (terrain != null)
                {
                    // Even elevations are treated as flat floor, so cliff or ramp terrain there
                    // becomes the terraform floor. Odd elevations need a cliff, so plain terrain
                    // there becomes the terraform cliff.
                    if (originalElevation[adjusted.X, adjusted.Z] % 2 == 0)
                    {
                        if (terrain.Cliff != null || terrain.Ramp != null)
                        {
                            actions.Add(new EditorActions.ActionSetTerrain
                            {
                                Position = adjusted,
                                Terrain = Session.World.TerraformFloor.Data
                            });
                        }
                    }
                    else
                    {
                        if (terrain.Cliff == null && terrain.Ramp == null)
                        {
                            actions.Add(new EditorActions.ActionSetTerrain
                            {
                                Position = adjusted,
                                Terrain = Session.World.TerraformCliff.Data
                            });
                        }
                    }
                }
            }

            return actions;
        }

        public void ToggleDisplayElevationGrid()
        {
            DisplayElevationGrid = !DisplayElevationGrid;
        }

        public void ToggleDisplayGrid()
        {
            DisplayGrid = !DisplayGrid;
        }

        public void ShowPauseMenu()
        {
            // Works as a toggle: if any popup is open, the top one is closed instead of opening
            // the pause menu.
            if (_view.PopupStack.Count > 0)
            {
                _view.PopPopup(_view.PopupStack.Peek());
                return;
            }

            var pauseMenu = new ScreenEditorPause(_view, this, this.Session);
            _view.Push(pauseMenu);
        }

        public void DoWorldResize(int x, int y)
        {
            //clone existing data before resizing
            Point2 oldDimensions = Session.World.Dimensions;

            // Elevation and terrain are copied out first, because the grid is resized before
            // anything is written back.
            int[,] originalElevations = new int[oldDimensions.X, oldDimensions.Z];
            TerrainData[,] originalTerrains = new TerrainData[oldDimensions.X, oldDimensions.Z];

            for (int i = 0; i < oldDimensions.X; i++)
            {
                for (int j = 0; j < oldDimensions.Z; j++)
                {
                    originalElevations[i, j] = Session.World.GetElevation(i, j);
                    originalTerrains[i, j] = Session.World.GetTerrainData(i, j);
                }
            }

            //resize floor before doing anything
            Session.World.SetDimensions(new Point2(x, y));

            //put terrain back, and fill in the rest with grass
            for (int i = 0; i < Session.World.Dimensions.X; i++)
            {
                for (int j = 0; j < Session.World.Dimensions.Z; j++)
                {
                    // Only the region shared by the old and new sizes is restored. Going from 10
                    // by 10 to 12 by 8, columns 10 and 11 become grass and rows 8 and 9 are lost.
                    // New tiles get no restored elevation.
                    if (i < oldDimensions.X && j < oldDimensions.Z)
                    {
                        Session.World.SetElevation(i, j, originalElevations[i, j]);
                        Session.World.SetTerrain(new Point2(i, j), originalTerrains[i, j]);
                    }
                    else
                    {
                        Session.World.SetTerrain(new Point2(i, j), DataSet.Active.GetData<TerrainData>("grass"));
                    }
                }
            }

            //update UI to reflect X,Z sizes
            if (_view != null)
            {
                _view.UpdateSession();
            }

            //delete any entities that are now out of bounds
            foreach (var ent in Session.World.Entities)
            {
                // Entities whose grid position now lies outside the map are removed.
                if (!Session.World.IsInWorld((ent as DrawableEntity).GridPosition))
                {
                    ent.Remove();
                }
            }
        }

        public void HandleCategoryChanged(DataType t)
        {
            switch (t)
            {
                // Each case shows the panels its tool needs and then selects the tool with no data
                // yet. Panels shown here are hidden only by the cases that hide them explicitly.
                case DataType.Elevation:
                    _view.SetElevationPanelVisibility(true);
                    SetTool(ToolType.Elevation, null);
                    break;

                case DataType.Terraform:
                    _view.SetElevationPanelVisibility(true);
                    SetTool(ToolType.Terraform, null);
                    break;

                // All three entity categories share the entity brush along with the team, flip and
                // snap-to-grid controls.
                case DataType.Actors:
                case DataType.Structures:
                case DataType.Decor:
                    _view.SetTeamPanelVisibility(true);
                    _view.SetUnitFlipBoxVisibility(true);
                    _view.SetSnapToGridVisibility(true);
                    SetTool(ToolType.EntityBrush, null);
                    break;

                // Minerals use the entity brush too, but with the team panel hidden.
                case DataType.Mineral:
                    _view.SetTeamPanelVisibility(false);
                    SetTool(ToolType.EntityBrush, null);
                    break;

                // The unit panel is shown only if something is already selected.
                case DataType.Select:
                    _view.SetUnitSelectPanelVisibiltiy(_selectedEntity != null);
                    SetTool(ToolType.EntitySelect, null);
                    break;

                case DataType.Marquee:
                    SetTool(ToolType.Marquee, null);
                    break;

                case DataType.Effects:
                    _view.SetParticleToolsVisibility(true);
                    SetTool(ToolType.ParticleBrush, null);
                    break;

                // Triggers are placed with the entity brush, preloaded with the "trigger" tile
                // effect data.
                case DataType.Trigger:
                    _view.SetElevationPanelVisibility(false);
                    SetTool(ToolType.EntityBrush, TileEffectData.GetData("trigger"));
                    break;

                // Unknown categories hide the elevation and team panels but leave the current tool
                // unchanged.
                default:
                    _view.SetElevationPanelVisibility(false);
                    _view.SetTeamPanelVisibility(false);
                    break;
            }
        }

        public void HandleDataSelected(Button button)
        {
            // A button's Tag is either a DataTreeNode or a DataType; any other tag leads to an
            // empty panel.
            DataTreeNode node = button.Tag as DataTreeNode;

            if (node != null)
            {
                // A leaf that carries data picks a tool and returns, so the panel keeps listing
                // the same level.
                if (node.Data != null)
                {
                    BaseData data = node.Data;
                    SetDataAndTool(data);
                    return;
                }

            }
            else
            {
                // A bare DataType tag opens the top level of that category.
                if (button.Tag is DataType)
                {
                    node = EditorData.GetTopLevelCategory((DataType)button.Tag);
                }
            }

            if (node != null)
            {
                // Remembered so that the back button can walk up from this node.
                _currentNode = node;
                _view.SetDataPanel(node.Children);
            }
            else
            {
                _view.SetDataPanel(new List<DataTreeNode>());
            }
        }

        public void HandleDataBackPressed(Button b)
        {
            if (_currentNode != null)
            {
                // At the root there is no parent, so pressing back does nothing.
                if (_currentNode.Parent != null)
                {
                    _currentNode = _currentNode.Parent;
                    _view.SetDataPanel(_currentNode.Children);
                }
            }
        }

        private void SetDataAndTool(BaseData data)
        {
            // Maps the chosen data to a tool by type; data of any other type leaves the current
            // tool unchanged.
            if (data is TerrainData)
            {
                SetTool(ToolType.Paintbrush, data);
            }

            if (data is ActorData || data is StructureData || data is DecorData || data is MineralData)
            {
                SetTool(ToolType.EntityBrush, data);
            }

            if (data is ParticleSystemData)
            {
                SetTool(ToolType.ParticleBrush, data);
            }
        }

        public void HandleElevationChanged(RadioButtonSet set, int index)
        {
            if (CurrentTool.UsesElevation)
            {
                // Button tags must be boxed ints, or the cast throws; the change is ignored for
                // tools that do not use elevation.
                CurrentTool.SetElevation((int)set.Buttons[index].Tag);
            }
        }

        public void HandleArmyChanged(RadioButtonSet set, int buttonIndex)
        {
            if (CurrentTool.UsesFactionIndex)
            {
                int tag = (int)set.Buttons[buttonIndex].Tag;
                CurrentTool.SetFactionIndex(tag);
                // Stored so that the next faction-aware tool chosen through SetTool starts on this
                // team.
                _lastFactionIndex = tag;
            }
        }

        public void HandleDecorHeightChanged(RadioButtonSet set, int buttonIndex)
        {
            int tag = (int)set.Buttons[buttonIndex].Tag;
            // Applied whatever the current tool is; SetHeight re-runs OnToolSelected on the
            // current tool.
            CurrentTool.SetHeight(tag);
        }

        public void HandleClearParticles(Button b)
        {
            Session.World.Particles.Clear();
        }

        public void OnAction()
        {
            if (CurrentTool != null)
            {
                // Only entity data drives the preview; for other data, or no data, nothing
                // happens.
                ArmadaData.EntityData e = CurrentTool.GetData() as ArmadaData.EntityData;
                if (e != null)
                {
                    _view.SetPreviewData(e);
                    // Data with more than one sprite makes the tool re-run OnToolSelected.
                    if (e.Sprites.Count > 1)
                    {
                        CurrentTool.OnToolSelected();
                    }
                }
            }
        }
    }
}
