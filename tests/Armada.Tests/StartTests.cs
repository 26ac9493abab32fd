/*
 * Checks the start-up path on the shared running game. The shipped multiplayer data and the menu
 * background world must hold the entries the menu looks up, console unlock commands must reach the
 * achievements, and the region chosen after the splash must be saved and shown. The UI test drives
 * screens by pressing keys and running frames, and reads private fields through reflection where
 * no public member gives the value it needs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using Armada.Scripts;
using ArmadaData;
using ArmadaData.Entities;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using NuclearWinter.GameFlow;
using NuclearWinter.UI;
using Xunit;

namespace Armada.Tests
{
    [Collection("Game")]
    public class StartTests
    {
        private readonly GameWrapper _game;

        public StartTests(GameFixture fixture)
        {
            _game = fixture.Game;
        }

        [Fact]
        public void TheShippedDataAndMenuWorldHoldWhatTheMenuLooksUp()
        {
            _game.SetActiveDataSet(GameWrapper.DataSets.Multiplayer);
            DataSet data = DataSet.Active;

            Assert.NotNull(data.BalanceData);
            // The first faction must be the very object registered as "commoners", not just an
            // equal copy.
            Assert.Same(FactionData.GetData("commoners"), data.Factions[0]);
            Assert.All(data.Factions, faction => Assert.NotNull(faction));
            Assert.NotNull(data.NeutralFaction);
            Assert.True(data.Factions[0].MenuPortrait.Height > 0);
            Assert.NotNull(data.Stim);
            Assert.NotNull(CameraData.GetData("orthographiccamera"));
            Assert.NotNull(SpriteData.GetData("spinningcircle"));
            Assert.NotNull(TerrainData.GetData("grass"));
            Assert.NotNull(TerrainLayerData.GetData("autumn_elevation0"));
            // Every environment value from WorldGen_Vyeshal up to, but not including,
            // NumEnvironments must name WorldGenData that has forests.
            for (var env = SessionDescription.WorldGenDescription.Environments.WorldGen_Vyeshal; env < SessionDescription.WorldGenDescription.Environments.NumEnvironments; env++)
            {
                Assert.NotNull(WorldGenData.GetData(env.ToString()).Forests);
            }

            // The menu background is loaded with Menu usage, and it must get the MenuBackground
            // script and daytime weather.
            Session menu = SessionIO.Load(Filesystem.GetModFile("worlds/menubackground.xml"), GameRules.Usage.Menu);
            Assert.IsType<MenuBackground>(menu.World.Script);
            Assert.Same(WeatherData.GetData("daytime"), menu.World.Weather.WeatherData.Data);
        }

        /// <summary>
        /// The console's unlock records the achievement a number names; a number that names none
        /// is refused by the range check and nothing is recorded under it.
        /// </summary>
        [Fact]
        public void ConsoleUnlockRecordsOnlyANumberThatNamesAnAchievement()
        {
            // The console's private command list is filled under a lock on that list; the Update
            // call that follows runs both commands.
            var commands = (List<string>)typeof(DevConsole).GetField("_inputCommands", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(_game.DevConsole);
            lock (commands)
            {
                commands.Add("unlock 99");
                commands.Add("unlock 3");
            }
            _game.DevConsole.Update(new GameTime());

            bool unlocked = false;
            uint unlockTime = 0;
            // The stats are asked directly whether anything is recorded under "99", so a refused
            // number shows as not unlocked.
            Galaxy.Api.GalaxyInstance.Stats().GetAchievement("99", ref unlocked, ref unlockTime);
            Assert.False(unlocked);
            Assert.True(AchievementsManager.Use.IsAchievementUnlocked(AchievementsManager.AchievementType.ArenaCheckpoint3));
        }

        /// <summary>
        /// With no region saved, Space on the splash opens the main menu with the region prompt;
        /// the region picked is written to Options.xml and shown in the main menu's corner.
        /// </summary>
        [Fact]
        public void TheRegionPickedAfterTheSplashIsSavedAndShown()
        {
            GUIShell shell = _game.Shell();
            // The popups already open are recorded, so the test finds its own main menu and
            // cleanup pops only what the test added.
            var before = new HashSet<Panel>(shell.PopupStack);
            OptionsData.NetworkOptions.Regions oldRegion = OptionsData.Active.Network.Region;
            // The Default region stands for no region chosen, which makes the main menu show the
            // region prompt.
            OptionsData.Active.Network.Region = OptionsData.NetworkOptions.Regions.Default;
            shell.Push(new ScreenSplash(shell));
            try
            {
                _game.RunFrames(30);
                _game.Press(Keys.Space);
                // The splash hides, then loads the save on a worker: a busy machine may take longer
                // than a count of fast frames.
                Stopwatch clock = Stopwatch.StartNew();
                // The loop stops when a message screen is on top, or after 30 seconds at most.
                while (clock.Elapsed < TimeSpan.FromSeconds(30) && !(shell.TopMostPopup is ScreenMessage<GUIShell>))
                {
                    _game.RunOneFrame();
                }
                // First fails if no new main menu was pushed, which means the splash did not hand
                // over.
                ScreenMainMenu menu = shell.PopupStack.OfType<ScreenMainMenu>().First(m => !before.Contains(m));
                _game.RunFrames(30);
                // Space closes the message screen, which leaves the region screen on top.
                _game.Press(Keys.Space);
                _game.RunFrames(30);
                Assert.Equal("ScreenRegion", shell.TopMostPopup.GetType().Name);
                // The second button is Europe.
                _game.Press(Keys.Down);
                _game.Press(Keys.Down);
                _game.Press(Keys.Space);
                _game.RunFrames(30);

                OptionsData saved = null;
                // saved is null on the first check, so the null-conditional comparison is true and
                // the loop polls the file each frame, for up to 300 frames.
                for (int i = 0; i < 300 && saved?.Network.Region != OptionsData.NetworkOptions.Regions.Europe; i++)
                {
                    _game.RunOneFrame();
                    saved = FilesystemManager.CurrentFileystem.LoadXMLUserData<OptionsData>("", "Options.xml");
                }
                Assert.Equal(OptionsData.NetworkOptions.Regions.Europe, saved.Network.Region);
                // The main menu's label is private, so it is read through reflection; its text
                // must start with the localized region name followed by a space.
                var label = (Label)typeof(ScreenMainMenu).GetField("_versionLabel", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(menu);
                Assert.StartsWith(Localization.Get(ArmadaData.LocString.MM_Region_Europe) + " ", label.Text);
            }
            finally
            {
                // ToList copies the screens first, so popping them does not change the sequence
                // being walked.
                foreach (Panel panel in shell.PopupStack.Where(p => !before.Contains(p)).ToList())
                {
                    shell.PopPopup(panel);
                }
                OptionsData.Active.Network.Region = oldRegion;
                // The restored region is also written back to Options.xml, so the file no longer
                // holds Europe after the test.
                SessionIO.SaveOptions();
            }
        }
    }
}
