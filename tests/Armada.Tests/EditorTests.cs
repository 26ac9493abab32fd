using System;
using System.IO;
using System.Reflection;
using Armada.GUI;
using ArmadaData;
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

        private Session NewWorld()
        {
            _game.SetActiveDataSet(GameWrapper.DataSets.Multiplayer);
            var description = new SessionDescription(new SessionDescription.WorldGenDescription().GetCode(), "42", 6);
            description.Script = "CustomMatch";
            return WorldGenOrganic.GenerateBlankEditorGame(description);
        }

        /// <summary>
        /// Save World keeps the bare name, and F9 (EditorController.DoLoad) finds it again in the
        /// worlds folder with what the editor set; without the search the bare name is no file.
        /// </summary>
        [Fact]
        public void SavedWorldReloadsByItsBareName()
        {
            Session session = NewWorld();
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
            string written = SessionIO.SaveSession(NewWorld(), "worlds", "listtest");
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
        /// A local mod chosen in the lobby (RequestSetMod → SessionIO.LoadMod) makes the data a match
        /// uses its own: its balance record overrides the shipped one until no mod is chosen again.
        /// </summary>
        [Fact]
        public void ModRecordOverridesTheDataSet()
        {
            string root = _game.Content.RootDirectory;
            _game.SetActiveDataSet(GameWrapper.DataSets.Multiplayer);
            FInt shipped = DataSet.Active.BalanceData.StarvationTime;
            try
            {
                SessionIO.LoadMod(Path.Combine(AppContext.BaseDirectory, "data/editor/testmod"));
                Assert.Equal("Test Mod", DataSet.Active.GetModInfo().ModName);
                Assert.Equal((FInt)7, DataSet.Active.BalanceData.StarvationTime);
            }
            finally
            {
                SessionIO.LoadMod("0");
                _game.Content.RootDirectory = root;
            }
            Assert.Equal(shipped, DataSet.Active.BalanceData.StarvationTime);
        }

        /// <summary>
        /// A pivot that the select tool's arrow keys move is saved to content/pivotdata.xml and is
        /// in effect again once the overrides are loaded, as at the next start.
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
            }
            finally
            {
                sprite.Pivot = shipped;
                sprite.PivotOverride = null;
                File.Delete(file);
            }
        }
    }
}
