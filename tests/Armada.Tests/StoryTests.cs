using System;
using System.IO;
using ArmadaData;
using ArmadaData.Entities;
using Xunit;

namespace Armada.Tests
{
    [Collection("Game")]
    public class StoryTests
    {
        private readonly GameWrapper _game;

        public StoryTests(GameFixture fixture)
        {
            _game = fixture.Game;
        }

        /// <summary>
        /// Every hub the save can name loads as the hub scripts and Continue load it: a campaign
        /// hub whose script is built and whose first faction is its one player's.
        /// </summary>
        [Fact]
        public void EveryHubLoadsWithItsScriptAndPlayer()
        {
            _game.SetActiveDataSet(GameWrapper.DataSets.SinglePlayer);
            foreach (SaveData.Hub hub in Enum.GetValues(typeof(SaveData.Hub)))
            {
                Session session = SessionIO.Load(SaveData.GetHubFile(hub), GameRules.Usage.Game, false);
                Assert.NotNull(session);
                Assert.Equal(SessionDescription.MissionTypes.CampaignHub, session.Description.MissionType);
                Assert.Equal(session.Description.Script, session.Script.GetType().Name);
                Assert.Single(session.Description.Players);
                Assert.Equal(session.Description.Players[0].Faction.Data, session.World.Factions[0].Data);
                // The pause menu shows the seed of a generated world; a hand-placed hub has none.
                Assert.NotEqual(SessionDescription.SessionSource.Random, session.Description.Source);
            }
        }

        /// <summary>
        /// Each of the 24 mission worlds names its own script and save keys, and has a player for
        /// every faction its team configuration makes.
        /// </summary>
        [Fact]
        public void EveryMissionAgreesWithItsScriptSaveKeyAndPlayers()
        {
            _game.SetActiveDataSet(GameWrapper.DataSets.SinglePlayer);
            var missions = SessionIO.GetCampaignMissionWorlds();
            Assert.Equal(24, missions.Count);
            foreach (SessionDescription description in missions)
            {
                string name = Path.GetFileNameWithoutExtension(description.Filename);
                string prefix = new[] { "BF", "HR", "QM", "AM" }[Array.IndexOf(new[] { "bellafide", "hopper", "quartermaster", "archimedes" }, name.Split('_')[0])];
                Assert.Equal(SessionDescription.MissionTypes.CampaignMission, description.MissionType);
                Assert.Equal(name, description.Script.ToLowerInvariant());
                Assert.NotNull(typeof(Session).Assembly.GetType("Armada.Scripts." + description.Script));
                Assert.Equal(prefix + name.Substring(name.Length - 4) + "_Complete", description.SaveKey.ToString());
                Assert.Equal(prefix + name.Substring(name.Length - 4) + "_Heroic", description.HeroicKey.ToString());
                Assert.Equal(WorldGenData.TeamConfigNumSlots[description.TeamConfig], description.Players.Count);
                Assert.NotNull(description.WorldGen);
            }
        }
    }
}
