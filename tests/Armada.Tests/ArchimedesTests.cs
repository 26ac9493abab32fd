using System.Linq;
using ArmadaData;
using Armada.Scripts;
using Microsoft.Xna.Framework;
using Xunit;

namespace Armada.Tests
{
    /// <summary>
    /// Archimedes' missions as the hub's briefing starts them, stepped as MissionTests steps them.
    /// </summary>
    [Collection("Game")]
    public class ArchimedesTests
    {
        private readonly GameWrapper _game;

        public ArchimedesTests(GameFixture fixture)
        {
            _game = fixture.Game;
        }

        private MissionTests.Mission Start(string name)
        {
            _game.SetActiveDataSet(GameWrapper.DataSets.SinglePlayer);
            SessionDescription description = SessionIO.Load(Filesystem.GetModFile("worlds/missions/" + name + ".xml"), GameRules.Usage.Game, false).Description;
            return new MissionTests.Mission(_game, WorldGenOrganic.GenerateRandomWorld(description.Seed.ToString(), description));
        }

        /// <summary>
        /// The script lights five campsites itself; the heroic objective asks for every campsite, so
        /// the world must leave some unlit.
        /// </summary>
        [Fact]
        public void M01HeroicLeavesCampsitesToLight()
        {
            MissionTests.Mission mission = Start("archimedes_m01");
            for (int i = 0; i < 300; i++)
            {
                mission.Update(new GameTime());
            }
            MissionScript script = (MissionScript)mission.Session.Script;
            Assert.Equal(Script.ObjectiveState.InProgress, script.ObjectivesSecondary[0].State);
            mission.Dispose();
        }

        /// <summary>
        /// The Starve cheat (minus with cheats enabled) starves every faction at once: the last stage
        /// finds the player without spawn points, the credits start and the mission's key is saved.
        /// </summary>
        [Fact]
        public void M06EndsInTheCredits()
        {
            MissionTests.Mission mission = Start("archimedes_m06");
            bool credits = false;
            mission.Session.CreditsEvent.Listen((sender, e) => credits = true);
            for (int i = 0; i < 30; i++)
            {
                mission.Update(new GameTime());
            }
            mission.Session.Rules.Cheat(GameRules.CheatType.Starve);
            for (int i = 0; i < 3000 && !credits; i++)
            {
                mission.Update(new GameTime());
            }
            Assert.True(credits, "no credits by " + mission.Session.MatchTime);
            Assert.True(SaveData.IsUnlocked(SaveData.SaveDataKey.AM_m06_Complete));
            mission.Dispose();
        }
    }
}
