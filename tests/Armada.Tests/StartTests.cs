using System;
using System.Collections.Generic;
using System.Reflection;
using Armada.Scripts;
using ArmadaData;
using ArmadaData.Entities;
using Microsoft.Xna.Framework;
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
            Assert.Same(FactionData.GetData("commoners"), data.Factions[0]);
            Assert.All(data.Factions, faction => Assert.NotNull(faction));
            Assert.NotNull(data.NeutralFaction);
            Assert.True(data.Factions[0].MenuPortrait.Height > 0);
            Assert.NotNull(data.Stim);
            Assert.NotNull(CameraData.GetData("orthographiccamera"));
            Assert.NotNull(SpriteData.GetData("spinningcircle"));
            Assert.NotNull(TerrainData.GetData("grass"));
            Assert.NotNull(TerrainLayerData.GetData("autumn_elevation0"));
            for (var env = SessionDescription.WorldGenDescription.Environments.WorldGen_Vyeshal; env < SessionDescription.WorldGenDescription.Environments.NumEnvironments; env++)
            {
                Assert.NotNull(WorldGenData.GetData(env.ToString()).Forests);
            }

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
            var commands = (List<string>)typeof(DevConsole).GetField("_inputCommands", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(_game.DevConsole);
            lock (commands)
            {
                commands.Add("unlock 99");
                commands.Add("unlock 3");
            }
            _game.DevConsole.Update(new GameTime());

            bool unlocked = false;
            uint unlockTime = 0;
            Galaxy.Api.GalaxyInstance.Stats().GetAchievement("99", ref unlocked, ref unlockTime);
            Assert.False(unlocked);
            Assert.True(AchievementsManager.Use.IsAchievementUnlocked(AchievementsManager.AchievementType.ArenaCheckpoint3));
        }
    }
}
