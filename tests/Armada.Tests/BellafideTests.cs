using ArmadaData;
using Xunit;

namespace Armada.Tests
{
    [Collection("Game")]
    public class BellafideTests
    {
        private readonly GameWrapper _game;
        private readonly MissionTests _missions;

        public BellafideTests(GameFixture fixture)
        {
            _game = fixture.Game;
            _missions = new MissionTests(fixture);
        }

        /// <summary>
        /// The farm tutorials of m03 and m05 open on bare gristmills: five seconds in, the commander
        /// still asks for the first farm with the spawn line.
        /// </summary>
        [Theory]
        [InlineData("bellafide_m03", LocString.BF_VO_Mission03_Spawn)]
        [InlineData("bellafide_m05", LocString.BF_VO_Mission05_Spawn)]
        public void FarmTutorialWaitsForTheFirstFarm(string world, LocString spawnLine)
        {
            _game.SetActiveDataSet(GameWrapper.DataSets.SinglePlayer);
            SessionDescription description = SessionIO.Load(Filesystem.GetModFile("worlds/missions/" + world + ".xml"), GameRules.Usage.Game, false).Description;
            MissionTests.Mission mission = _missions.Start(description, 0);
            LocString? lastLine = null;
            mission.Session.World.Events.CommanderDialogEvent.Listen((sender, args) => lastLine = args.Text);
            for (int i = 0; i < 150; i++)
            {
                mission.Update(new Microsoft.Xna.Framework.GameTime());
            }
            mission.Dispose();
            Assert.Equal(spawnLine, lastLine);
        }
    }
}
