using System;
using System.IO;
using ArmadaData;
using Xunit;

namespace Armada.Tests
{
    [Collection("Game")]
    public class ReplayTests
    {
        [Fact]
        public void ReplaySurvivesSaveAndLoad()
        {
            // The user data folder is pointed at a temporary one for the test.
            string oldConfig = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            string folder = Path.Combine(Path.GetTempPath(), "replaytest-" + Guid.NewGuid().ToString("N"));
            // GetFolderPath gives "" for a folder that does not exist yet.
            Directory.CreateDirectory(folder);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", folder);
            try
            {
                FilesystemManager.Init();
                if (DataSet.Active == null)
                {
                    DataSet.SetActive(new DataSet());
                }

                Input input = new Input();
                input.SetAction(Input.ActionType.eBuildStructure);
                input.BuildStructure = 3;
                input.DesiredThrust = new ShortVector2(new FPoint(FIntConst.OneHalf, 0, -FIntConst.OneF));

                EventHistory history = new EventHistory
                {
                    WorldSeed = "seed",
                    RandomSeed = 42,
                    Description = new SessionDescription(),
                    InputDelay = 6,
                    MatchTime = 12.5f,
                    Results = new GameResult { WinningTeam = 1 },
                };
                history.Results.FactionResults[0] = new GameResult.FactionResult { Team = 0 };
                history.Results.FactionResults[1] = new GameResult.FactionResult { Team = 1 };
                history.History.Events.Add(new GameEventWithHash(77, 1, new FrameEvent.FrameEventInput(16, input)));
                history.GameEvents.Add(new GameEvent { Event = GameEvent.EventType.Build, TimeStamp = 16, Player = 1, Data = "hq" });

                SessionIO.SaveReplay("replays/test.xml", history);
                EventHistory loaded = SessionIO.LoadReplay("replays/test.xml");

                Assert.NotNull(loaded);
                Assert.Equal("seed", loaded.WorldSeed);
                Assert.Equal(42, loaded.RandomSeed);
                Assert.Equal(6u, loaded.InputDelay);
                Assert.Equal(12.5f, loaded.MatchTime);
                Assert.NotNull(loaded.Description.Mod);

                GameEventWithHash evt = Assert.Single(loaded.History.Events);
                Assert.Equal(77, evt.Hash);
                Assert.Equal(1, evt.PlayerIndex);
                Assert.Equal(16u, evt.Event.TimeStamp);
                Input loadedInput = Assert.IsType<FrameEvent.FrameEventInput>(evt.Event).GameInput;
                Assert.True(loadedInput.GetAction(Input.ActionType.eBuildStructure));
                Assert.Equal(3, loadedInput.BuildStructure);
                Assert.Equal(new FPoint(FIntConst.OneHalf, 0, -FIntConst.OneF), loadedInput.DesiredThrust.ToVector());

                Assert.Equal("hq", Assert.Single(loaded.GameEvents).Data);
                Assert.Equal(new[] { 1 }, loaded.Results.GetWinners());
                Assert.Equal(new[] { 0 }, loaded.Results.GetLosers());
            }
            finally
            {
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", oldConfig);
                if (Directory.Exists(folder))
                {
                    Directory.Delete(folder, true);
                }
            }
        }
    }
}
