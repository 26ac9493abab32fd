using System;
using ArmadaData;
using Xunit;

namespace Armada.Tests
{
    [Collection("Game")]
    public class StoryPartTests
    {
        private readonly GameWrapper _game;

        public StoryPartTests(GameFixture fixture)
        {
            _game = fixture.Game;
        }

        /// <summary>
        /// The pause menu shows the map seed of a generated world: a hub, placed by hand, has none,
        /// so it must not say it was generated.
        /// </summary>
        [Fact]
        public void PausingInAHubFindsASeedWhereItLooksForOne()
        {
            _game.SetActiveDataSet(GameWrapper.DataSets.SinglePlayer);
            foreach (SaveData.Hub hub in Enum.GetValues(typeof(SaveData.Hub)))
            {
                Session session = SessionIO.Load(SaveData.GetHubFile(hub), GameRules.Usage.Game, false);
                Assert.True(session.Description.Source != SessionDescription.SessionSource.Random || session.WorldSeed != null, hub + " claims a generated world without a seed");
            }
        }

        /// <summary>
        /// A commander's button timer (refund, burrow, warp home) picks its frame from the refund
        /// timer sprite's first animation.
        /// </summary>
        [Fact]
        public void TheRefundTimerSpriteHasTheAnimationItsFramesComeFrom()
        {
            _game.SetActiveDataSet(GameWrapper.DataSets.SinglePlayer);
            Assert.NotEmpty(SpriteData.GetData("refund_timer").Animations);
        }
    }
}
