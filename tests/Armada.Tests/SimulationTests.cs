/*
 * Checks determinism: a world generated from a seed and stepped for a fixed number of frames must
 * give the same desync hash every time. Simulation subclasses SessionManager, sets up the session
 * in its constructor and advances it with no player inputs in UpdateFrame. GenerateAndSimulate
 * builds, runs and disposes one Simulation per run, so two runs share nothing but the seed and the
 * data set.
 */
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
                // The random seed is set before PostLoad and Start, so everything they do already
                // uses the fixed seed.
                Session.SessionSeed = randomSeed;
                Session.PostLoad(game, GameRules.Usage.Game);
                Session.Start(false);
            }

            public int Hash => CollectGameHash();

            protected override void UpdateFrame()
            {
                // Each frame passes no inputs and the next timestamp, incrementing _timeStamp so
                // no frame reuses a stamp.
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
                // Each pass is one Update call with an empty GameTime, so the result depends on
                // the count of calls and not on the wall clock.
                simulation.Update(new GameTime());
            }
            // Without this check, two empty worlds could match and pass the test with nothing
            // simulated.
            Assert.NotEmpty(simulation.Session.World.Entities);
            int hash = simulation.Hash;
            simulation.Dispose();
            return hash;
        }

        [Fact]
        public void AGeneratedWorldSimulatesToTheSameHashTwice()
        {
            // Both runs use the Multiplayer data, so only the seed feeds world generation.
            _game.SetActiveDataSet(GameWrapper.DataSets.Multiplayer);
            Assert.Equal(GenerateAndSimulate("test seed", 60), GenerateAndSimulate("test seed", 60));
        }
    }
}
