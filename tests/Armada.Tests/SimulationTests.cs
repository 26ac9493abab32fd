using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ArmadaData;
using Armada.SessionUtil;
using Microsoft.Xna.Framework;
using Xunit;

namespace Armada.Tests
{
    [Collection("Game")]
    public class SimulationTests
    {
        private readonly GameWrapper _game;

        public SimulationTests(GameFixture fixture)
        {
            _game = fixture.Game;
        }

        /// <summary>
        /// Starts a session as a match does and steps it one frame at a time with no inputs, as the
        /// replay manager does; reads the game's desync hash.
        /// </summary>
        private class Simulation : SessionManager
        {
            public Simulation(GameWrapper game, Session session, int randomSeed)
            {
                Init(game);
                Session = session;
                Session.SessionSeed = randomSeed;
                Session.PostLoad(game, GameRules.Usage.Game);
                Session.Start(false);
            }

            public int Hash => CollectGameHash();

            protected override void UpdateFrame()
            {
                Session.Update(null, _timeStamp++, null);
            }

            protected override void CollectPendingInputs()
            {
            }

            protected override void RecordUnappliedInputs()
            {
            }

            protected override bool EndSession(GameResult results) => false;

            public override void Dispose() => Session.Dispose();
        }

        private int GenerateAndSimulate(string seed, int ticks)
        {
            SessionDescription description = new SessionDescription(0, seed, Session.DEFAULT_DECK_SIZE);
            Simulation simulation = new Simulation(_game, WorldGenOrganic.GenerateRandomWorld(seed, description), 7);
            for (int i = 0; i < ticks; i++)
            {
                simulation.Update(new GameTime());
            }
            Assert.NotEmpty(simulation.Session.World.Entities);
            int hash = simulation.Hash;
            simulation.Dispose();
            return hash;
        }

        [Fact]
        public void AGeneratedWorldSimulatesToTheSameHashTwice()
        {
            _game.SetActiveDataSet(GameWrapper.DataSets.Multiplayer);
            Assert.Equal(GenerateAndSimulate("test seed", 60), GenerateAndSimulate("test seed", 60));
        }

        /// <summary>
        /// A team that sees a partly harvested mineral keeps a ghost of it holding what is left.
        /// </summary>
        [Fact]
        public void AMineralsGhostHoldsWhatIsLeftOfIt()
        {
            _game.SetActiveDataSet(GameWrapper.DataSets.Multiplayer);
            SessionDescription description = new SessionDescription(0, "ghost", Session.DEFAULT_DECK_SIZE);
            Simulation simulation = new Simulation(_game, WorldGenOrganic.GenerateRandomWorld("ghost", description), 7);
            Mineral mineral = simulation.Session.World.EntityMinerals.Find(m => m.GetData().StartingMinerals > 0);
            mineral.Minerals = mineral.Minerals - 50;
            Team team = simulation.Session.World.Teams[0];
            team.CreateGhostMineral(mineral);
            Mineral ghost = (Mineral)team.GhostStructures[mineral.EntityId];
            simulation.Dispose();
            Assert.Equal(mineral.Minerals, ghost.Minerals);
        }

        /// <summary>
        /// The cells a generated forest picks its trees from lie on every side of its center.
        /// </summary>
        [Fact]
        public void CirclePointsLieAroundTheirCenter()
        {
            Point2 center = new Point2(10, 10);
            List<Point2> points = ArmadaData.Utils.GetCirclePoints(center, 2);
            Assert.Contains(new Point2(12, 10), points);
            Assert.Contains(new Point2(8, 10), points);
            Assert.Contains(new Point2(10, 12), points);
            Assert.Contains(new Point2(10, 8), points);
            Assert.All(points, p => Assert.True(ArmadaData.Utils.IsWithinGridCircle(center, p, 2)));
        }

        /// <summary>
        /// A sprite whose finite animation ends goes back to idle; the completion callback, which a
        /// refinery's butchering sequence steps on, is told the animation that ended.
        /// </summary>
        [Fact]
        public void AnEndedAnimationIsReportedAsItselfWhenIdleTakesOver()
        {
            SpriteData data = new SpriteData();
            data.Animations.Add(new SpriteData.Animation { Name = "idle", StartFrame = 0, EndFrame = 1 });
            data.Animations.Add(new SpriteData.Animation { Name = "butcher", StartFrame = 2, EndFrame = 3, Loop = 1 });
            Graphics.AnimatedSprite sprite = new Graphics.AnimatedSprite();
            sprite.Init(data);
            string ended = null;
            sprite.OnAnimationComplete += animation => ended = animation.Name;

            sprite.PlayAnimation("butcher");
            sprite.Update(FIntConst.OneF);

            Assert.Equal("butcher", ended);
            Assert.Equal("idle", sprite.Animation);
        }

        /// <summary>
        /// While the draw holds the sprite pool's list, a Clear on another thread waits for it; a
        /// Create in that wait is not handed a sprite that is still in the list.
        /// </summary>
        [Fact]
        public void CreateDuringAWaitingClearGetsNoSpriteStillInUse()
        {
            PooledResource<PooledResourceItem> pool = new PooledResource<PooledResourceItem>();
            PooledResourceItem used = pool.Create();
            ReaderWriterLockSlim drawLock = pool.TryGetUsedAndReadLock(out _);
            Task clear = Task.Run(pool.Clear);
            Assert.True(SpinWait.SpinUntil(() => drawLock.WaitingWriteCount == 1, 10000));
            Task<PooledResourceItem> create = Task.Run(pool.Create);
            Assert.True(SpinWait.SpinUntil(() => drawLock.WaitingWriteCount == 2, 10000));
            drawLock.ExitReadLock();
            Task.WaitAll(clear, create);
            Assert.NotSame(used, create.Result);
        }
    }
}
