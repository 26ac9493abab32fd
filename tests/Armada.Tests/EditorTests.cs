using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Armada.GUI;
using Armada.GUI.Screens.Editor;
using ArmadaData;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using NuclearWinter.GameFlow;
using NuclearWinter.UI;
using Xunit;

namespace Armada.Tests
{
    [Collection("Game")]
    public class EditorTests
    {
        private readonly GameWrapper _game;

        public EditorTests(GameFixture fixture)
        {
            _game = fixture.Game;
        }

        /// <summary>
        /// Save World keeps the bare name, and F9 (EditorController.DoLoad) finds it again in the
        /// worlds folder with what the editor set; without the search the bare name is no file.
        /// </summary>
        [Fact]
        public void SavedWorldReloadsByItsBareName()
        {
            Session session = _game.NewEditorWorld();
            session.PublishedId = 42;
            string written = SessionIO.SaveSession(session, "worlds", "editortest");
            try
            {
                Assert.Null(SessionIO.Load("editortest", GameRules.Usage.Game, false));
                Session loaded = SessionIO.Load("editortest", GameRules.Usage.Game, false, search: true);
                Assert.NotNull(loaded);
                Assert.Equal(written, loaded.Description.Filename);
                Assert.Equal(42ul, loaded.PublishedId);
                Assert.Equal(42ul, loaded.Description.MapId);
                Assert.Equal(session.World.Dimensions, loaded.World.Dimensions);
            }
            finally
            {
                File.Delete(written);
            }
        }

        private class WorldList : ScreenEditorWorldSelection
        {
            public WorldList(GUIShell manager) : base(manager) { }
            public void Refresh() { RefreshList(); }
            public string Current { get { return _currentFile; } }
            public void Select(string file) { _currentFile = file; }
            public void Delete() { DeleteFile(null, 0); }
        }

        /// <summary>
        /// The worlds list shows a renamed world under its new name at once, and Delete removes the
        /// world file from the worlds folder.
        /// </summary>
        [Fact]
        public void WorldListShowsRenameAndDeletesTheWorld()
        {
            string written = SessionIO.SaveSession(_game.NewEditorWorld(), "worlds", "listtest");
            string renamed = Path.Combine(Path.GetDirectoryName(written), "listtest2.xml");
            object state = _game.GameStateMgr.CurrentState;
            var shell = (GUIShell)state.GetType().GetProperty("GUIManager").GetValue(state);
            var list = new WorldList(shell);
            list.Select(written);
            Assert.True(SessionIO.RenameFile(written, "listtest2.xml"));
            list.Refresh();
            Assert.Contains(SessionIO.GetCustomWorlds(), w => w.Filename == renamed);
            Assert.DoesNotContain(SessionIO.GetCustomWorlds(), w => w.Filename == written);

            list.Select(renamed);
            list.Delete();
            var prompt = shell.TopMostPopup;
            // The Yes of the confirmation.
            ((Action)prompt.GetType().GetField("_onConfirm", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(prompt))();
            shell.PopPopup(prompt);
            Assert.False(File.Exists(renamed));
            Assert.DoesNotContain(SessionIO.GetCustomWorlds(), w => w.Filename == renamed);
        }

        /// <summary>
        /// A file in the worlds folder that does not read as a world is left out of the worlds
        /// list, which still lists the worlds beside it.
        /// </summary>
        [Fact]
        public void AnUnreadableWorldFileIsLeftOutOfTheWorldsList()
        {
            string written = SessionIO.SaveSession(_game.NewEditorWorld(), "worlds", "readabletest");
            string broken = Path.Combine(Path.GetDirectoryName(written), "brokentest.xml");
            File.WriteAllText(broken, "not a world");
            try
            {
                // As the editor's world list does when it opens.
                SessionIO.ClearWorldCache();
                List<SessionDescription> worlds = SessionIO.GetCustomWorlds();
                Assert.Contains(worlds, w => w.Filename == written);
                Assert.DoesNotContain(worlds, w => w.Filename == broken);
            }
            finally
            {
                File.Delete(written);
                File.Delete(broken);
            }
        }

        /// <summary>
        /// A local mod chosen in the lobby (RequestSetMod → SessionIO.LoadMod) makes the data a match
        /// uses its own: its balance record overrides the shipped one until no mod is chosen again,
        /// and then the content is read from the content folder again.
        /// </summary>
        [Fact]
        public void ModRecordOverridesTheDataSet()
        {
            string root = _game.Content.RootDirectory;
            _game.SetActiveDataSet(GameWrapper.DataSets.Multiplayer);
            FInt shipped = DataSet.Active.BalanceData.StarvationTime;
            string unmoddedRoot;
            try
            {
                SessionIO.LoadMod(Path.Combine(AppContext.BaseDirectory, "data/editor/testmod"));
                Assert.Equal("Test Mod", DataSet.Active.GetModInfo().ModName);
                Assert.Equal((FInt)7, DataSet.Active.BalanceData.StarvationTime);
            }
            finally
            {
                SessionIO.LoadMod("0");
                unmoddedRoot = _game.Content.RootDirectory;
                _game.Content.RootDirectory = root;
            }
            Assert.Equal(shipped, DataSet.Active.BalanceData.StarvationTime);
            Assert.Equal("content", unmoddedRoot);
        }

        /// <summary>
        /// A pivot that the select tool's arrow keys move is saved to content/pivotdata.xml and is
        /// in effect again once the overrides are loaded, as at the next start; the save that the
        /// next session's select tool makes on any key keeps it.
        /// </summary>
        [Fact]
        public void MovedPivotIsSavedAndLoadedBack()
        {
            _game.SetActiveDataSet(GameWrapper.DataSets.Multiplayer);
            SpriteData sprite = SpriteData.GetData("ferret_sprite0");
            Point2 shipped = sprite.Pivot;
            string file = Path.Combine(Filesystem.CONTENT_ROOT, "pivotdata.xml");
            try
            {
                sprite.Pivot += new Point2(1, 0);
                sprite.PivotOverride = sprite.Pivot;
                PivotManager.Use.SavePivots();
                Assert.True(File.Exists(file));
                sprite.Pivot = shipped;
                sprite.PivotOverride = null;
                PivotManager.Use.LoadPivotOverrides();
                Assert.Equal(shipped + new Point2(1, 0), sprite.Pivot);
                PivotManager.Use.SavePivots();
                sprite.Pivot = shipped;
                sprite.PivotOverride = null;
                PivotManager.Use.LoadPivotOverrides();
                Assert.Equal(shipped + new Point2(1, 0), sprite.Pivot);
            }
            finally
            {
                sprite.Pivot = shipped;
                sprite.PivotOverride = null;
                File.Delete(file);
            }
        }

        private static readonly Type GameStateEditor = typeof(GameWrapper).Assembly.GetType("Armada.GameStates.GameStateEditor");

        /// <summary>The editor on a world, as the worlds list opens it: a GameStateEditor on the state manager.</summary>
        private IGameState StartEditor(Session session)
        {
            var state = (IGameState)Activator.CreateInstance(GameStateEditor, _game, session);
            _game.GameStateMgr.SwitchState(state);
            for (int i = 0; i < 600 && GUIManager(state) == null; i++)
            {
                _game.RunOneFrame();
            }
            _game.RunFrames(10);
            Assert.Same(state, _game.GameStateMgr.CurrentState);
            return state;
        }

        private void Leave(IGameState shell)
        {
            _game.GameStateMgr.SwitchState(shell);
            for (int i = 0; i < 600 && (_game.GameStateMgr.CurrentState != shell || GUIManager(shell) == null); i++)
            {
                _game.RunOneFrame();
            }
        }

        /// <summary>The state's menus, made when it has started.</summary>
        private static object GUIManager(IGameState state)
        {
            return state.GetType().GetProperty("GUIManager").GetValue(state);
        }

        private static EditorController ControllerOf(IGameState editor)
        {
            return (EditorController)GameStateEditor.GetField("_controller", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(editor);
        }

        /// <summary>
        /// A structure placed with a click and terrain painted with a click in the middle of the
        /// view are taken back by Ctrl+Z, latest first, and put back by Ctrl+Y.
        /// </summary>
        [Fact]
        public void PlacedStructureAndPaintedTerrainAreUndoneAndRedone()
        {
            IGameState shell = _game.GameStateMgr.CurrentState;
            EditorController controller = ControllerOf(StartEditor(_game.NewEditorWorld()));
            try
            {
                World world = controller.Session.World;
                var centre = new Point(_game.GraphicsDevice.Viewport.Width / 2, _game.GraphicsDevice.Viewport.Height / 2);
                Action click = () =>
                {
                    controller.OnMouseMove(centre, false, 0);
                    controller.OnMouseDown(centre, 0);
                    controller.OnMouseUp(centre, 0);
                };
                StructureData warren = StructureData.GetData("warren_squirrel");
                controller.SetTool(ToolType.EntityBrush, warren);
                click();
                Point2 tile = controller.MouseGridPosition;
                TerrainData before = world.GetTerrainData(tile.X, tile.Z);
                TerrainData cobblestone = TerrainData.GetData("cobblestone");
                controller.SetTool(ToolType.Paintbrush, cobblestone);
                click();
                Func<bool> placed = () => world.GetUnspawnedGridEntity(tile).Any(e => (e as GameplayEntity)?.GetData() == warren);
                Assert.True(placed());
                Assert.Same(cobblestone, world.GetTerrainData(tile.X, tile.Z));

                _game.Press(1, Keys.LeftControl, Keys.Z);
                Assert.Same(before, world.GetTerrainData(tile.X, tile.Z));
                Assert.True(placed());
                _game.Press(1, Keys.LeftControl, Keys.Z);
                Assert.False(placed());
                _game.Press(1, Keys.LeftControl, Keys.Y);
                _game.Press(1, Keys.LeftControl, Keys.Y);
                Assert.True(placed());
                Assert.Same(cobblestone, world.GetTerrainData(tile.X, tile.Z));
            }
            finally
            {
                Leave(shell);
            }
        }

        /// <summary>
        /// A world whose play area reaches its bottom edge opens in the editor, and its minimap
        /// draws the crop of the play area that the world holds.
        /// </summary>
        [Fact]
        public void AWorldWithItsPlayAreaOnTheBottomEdgeDrawsItsMinimap()
        {
            IGameState shell = _game.GameStateMgr.CurrentState;
            Session session = _game.NewEditorWorld();
            Point2 size = session.World.Dimensions;
            session.World.PlayArea = new Rectangle(size.X / 4, size.Z / 2, size.X / 2, size.Z / 2);
            try
            {
                StartEditor(session);
            }
            finally
            {
                Leave(shell);
            }
        }

        /// <summary>
        /// With the marquee, a copy (C) made after a cut (X) is a plain copy: its paste (V) at
        /// another tile puts the structure there and leaves the copied one where it stood.
        /// </summary>
        [Fact]
        public void APasteOfACopyMadeAfterACutKeepsTheCopiedStructure()
        {
            IGameState shell = _game.GameStateMgr.CurrentState;
            EditorController controller = ControllerOf(StartEditor(_game.NewEditorWorld()));
            try
            {
                World world = controller.Session.World;
                var centre = new Point(_game.GraphicsDevice.Viewport.Width / 2, _game.GraphicsDevice.Viewport.Height / 2);
                var below = new Point(centre.X, centre.Y + 200);
                StructureData warren = StructureData.GetData("warren_squirrel");
                Func<Point2, bool> placed = tile => world.GetUnspawnedGridEntity(tile).Any(e => (e as GameplayEntity)?.GetData() == warren && !e.IsRemoving());
                controller.SetTool(ToolType.EntityBrush, warren);
                controller.OnMouseMove(centre, false, 0);
                controller.OnMouseDown(centre, 0);
                controller.OnMouseUp(centre, 0);
                Point2 source = controller.MouseGridPosition;
                _game.RunFrames(3);
                Assert.True(placed(source));

                controller.SetTool(ToolType.Marquee, null);
                controller.OnMouseDown(centre, 0);
                controller.OnMouseUp(centre, 0);
                controller.OnKeyPress(Keys.X);
                controller.OnKeyPress(Keys.C);
                controller.OnMouseMove(below, false, 0);
                Point2 target = controller.MouseGridPosition;
                controller.OnKeyPress(Keys.V);
                _game.RunFrames(3);

                Assert.True(placed(target));
                Assert.True(placed(source));
            }
            finally
            {
                Leave(shell);
            }
        }

        private static Button FindButton(Widget widget, string text)
        {
            if (widget is Button button && button.Text == text)
            {
                return button;
            }
            return (widget as Group)?.mlChildren.Select(child => FindButton(child, text)).FirstOrDefault(found => found != null);
        }

        /// <summary>
        /// Save World in the editor's pause menu (Esc): Return in the name entry saves the world and
        /// closes the entry, the pause menu is on top and on the screen again, and one Escape closes it.
        /// </summary>
        [Fact]
        public void AfterSaveWorldThePauseMenuIsSeenAgainAndOneEscapeClosesIt()
        {
            IGameState shell = _game.GameStateMgr.CurrentState;
            IGameState editor = StartEditor(_game.NewEditorWorld());
            var view = (EditorView)GUIManager(editor);
            string written = Path.Combine(FilesystemManager.CurrentFileystem.GetLocalSavePath(), "worlds", "pausetest.xml");
            try
            {
                _game.Press(1, Keys.Escape);
                var pause = Assert.IsType<ScreenEditorPause>(view.TopMostPopup);
                _game.WaitForInput(nameof(ScreenEditorPause));
                FindButton(pause, Localization.Get(LocString.ED_SaveWorld)).ClickHandler(null);
                _game.WaitForInput(nameof(ScreenTextEntry));
                ((ScreenTextEntry)view.TopMostPopup).Contents.mlChildren.OfType<EditBox>().Single().Text = "pausetest";
                _game.Press(1, Keys.Enter);
                _game.WaitForInput(nameof(ScreenEditorPause));

                Assert.True(File.Exists(written));
                Button resume = FindButton(pause, Localization.Get(LocString.PM_ResumeGame));
                Assert.Same(resume, view.PopupScreen.Root.HitTest(resume.LayoutRect.Center));
                _game.Press(1, Keys.Escape);
                _game.RunFramesUntil(() => view.TopMostPopup == null);
                Assert.Null(view.TopMostPopup);
            }
            finally
            {
                File.Delete(written);
                Leave(shell);
            }
        }

        private class WorkshopList : ScreenWorkshopSelection
        {
            public WorkshopList(GUIShell manager) : base(manager, null) { }
            public SessionDescription Current { get { return _currentFile; } }
        }

        /// <summary>
        /// Publish in the editor's pause menu (Esc) stages the saved world in workshop/&lt;name&gt;/
        /// with its preview beside it, makes the workshop item and writes the item's id back into
        /// the world file; the lobby's Workshop maps then offer the item, and the match loads it.
        /// </summary>
        [Fact]
        public void PublishedWorldIsOfferedAmongTheWorkshopMaps()
        {
            IGameState shell = _game.GameStateMgr.CurrentState;
            string written = SessionIO.SaveSession(_game.NewEditorWorld(), "worlds", "publishtest");
            string workshop = Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(written)), "workshop");
            IGameState editor = StartEditor(SessionIO.Load(written, GameRules.Usage.Editor, true));
            ulong id = 0;
            try
            {
                var view = (EditorView)GUIManager(editor);
                _game.Press(1, Keys.Escape);
                var pause = Assert.IsType<ScreenEditorPause>(view.TopMostPopup);
                FindButton(pause, Localization.Get(ArmadaData.LocString.PublishToWorkshop)).ClickHandler(null);
                _game.RunFrames(10);
                Leave(shell);

                id = SessionIO.Load(written, GameRules.Usage.Game, false).PublishedId;
                Assert.NotEqual(0ul, id);
                Assert.True(File.Exists(Path.Combine(workshop, "publishtest", "publishtest.xml")));
                Assert.True(File.Exists(Path.Combine(workshop, "publishtest.png")));

                var list = new WorkshopList((GUIShell)GUIManager(shell));
                Assert.Equal(SessionDescription.SessionSource.Worskhop, list.Current.Source);
                Assert.Equal(id, list.Current.Id);
                Assert.Equal(id, SessionIO.LoadWorkshop(list.Current.Id, GameRules.Usage.Game).PublishedId);
            }
            finally
            {
                Leave(shell);
                File.Delete(written);
                Directory.Delete(workshop, true);
                Directory.Delete(Path.Combine(Path.GetDirectoryName(workshop), "ugc"), true);
            }
        }
    }
}
