using System.Linq;
using ArmadaData;
using Microsoft.Xna.Framework;
using Xunit;

namespace Armada.Tests
{
    [Collection("Game")]
    public class QuartermasterTests
    {
        private readonly GameWrapper _game;
        private readonly MissionTests _missions;

        public QuartermasterTests(GameFixture fixture)
        {
            _game = fixture.Game;
            _missions = new MissionTests(fixture);
        }

        /// <summary>
        /// Only You opens with the enemy's landmines and machine guns in its territory, though the
        /// enemy cannot afford them: scripted defences pay nothing.
        /// </summary>
        [Fact]
        public void OnlyYouSpawnsTheEnemyDefences()
        {
            _game.SetActiveDataSet(GameWrapper.DataSets.SinglePlayer);
            SessionDescription description = SessionIO.Load(Filesystem.GetModFile("worlds/missions/quartermaster_m02.xml"), GameRules.Usage.Game, false).Description;
            MissionTests.Mission mission = _missions.Start(description, 1);
            string[] defences = mission.Session.World.EntityStructures.Where(s => s.PlayerIndex == 1).Select(s => s.GetData().GetName()).ToArray();
            mission.Dispose();
            Assert.Contains("structure_landmine", defences);
            Assert.Contains("structure_machinegun", defences);
        }

        /// <summary>
        /// In Last Dance the player defends an ally on the player's own team: the mission is lost
        /// when the ally falls.
        /// </summary>
        [Fact]
        public void LastDanceIsLostWhenTheAllyFalls()
        {
            _game.SetActiveDataSet(GameWrapper.DataSets.SinglePlayer);
            SessionDescription description = SessionIO.Load(Filesystem.GetModFile("worlds/missions/quartermaster_m03.xml"), GameRules.Usage.Game, false).Description;
            MissionTests.Mission mission = _missions.Start(description, 30);
            mission.Session.World.Factions[3].Die();
            for (int i = 0; i < 30 && mission.Session.Results == null; i++)
            {
                mission.Update(new GameTime());
            }
            GameResult.WinState? state = mission.Session.Results?.GetLocalWinState();
            mission.Dispose();
            Assert.Equal(GameResult.WinState.LOSE, state);
        }
    }
}
