using System;
using System.Collections.Generic;
using System.Linq;
using ArmadaData;
using Armada.Network;
using Armada.Scripts;
using Armada.SessionUtil;
using Microsoft.Xna.Framework;
using Xunit;

namespace Armada.Tests
{
    [Collection("Game")]
    public class MissionTests
    {
        private readonly GameWrapper _game;

        public MissionTests(GameFixture fixture)
        {
            _game = fixture.Game;
        }

        private static readonly string[] Commanders = { "bellafide", "hopper", "quartermaster", "archimedes" };

        /// <summary>
        /// Steps a session one frame at a time with no inputs, as the replay manager does.
        /// </summary>
        private class Mission : SessionManager
        {
            public Mission(GameWrapper game, Session session)
            {
                Init(game);
                Session = session;
                Session.PostLoad(game, GameRules.Usage.Game);
                // The players of the description take their armies as GameStateGame and
                // SessionGameManager hand them on.
                for (int i = 0; i < session.Description.Players.Count; i++)
                {
                    SessionDescription.PlayerDescription p = session.Description.Players[i];
                    Session.World.Factions[i].SetPlayer(new Player { ArmyIndex = i, FactionId = (int)p.Faction.Data.Faction, Team = p.Team, Deck = p.Deck.Clone(), IsBot = p.Bot, Local = true, Personality = p.Personality ?? new DataReference<PersonalityData>() });
                }
                Session.Start(false);
            }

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

            /// <summary>
            /// The session's render targets are freed once their finalizers have run and the game
            /// has drawn a frame, as it does between matches; the tests run many sessions without one.
            /// </summary>
            public override void Dispose()
            {
                Session.Dispose();
                GC.Collect();
                GC.WaitForPendingFinalizers();
                _gameManager.RunOneFrame();
            }
        }

        private Mission Start(SessionDescription description, int ticks)
        {
            Mission mission = new Mission(_game, WorldGenOrganic.GenerateRandomWorld(description.Seed.ToString(), description));
            for (int i = 0; i < ticks; i++)
            {
                mission.Update(new GameTime());
            }
            return mission;
        }

        private SessionDescription Load(string world)
        {
            _game.SetActiveDataSet(GameWrapper.DataSets.SinglePlayer);
            return SessionIO.Load(Filesystem.GetModFile("worlds/missions/" + world + ".xml"), GameRules.Usage.Game, false).Description;
        }

        private GameResult.WinState Cheat(Mission mission, GameRules.CheatType cheat)
        {
            mission.Session.Rules.Cheat(cheat);
            for (int i = 0; i < 30 && mission.Session.Results == null; i++)
            {
                mission.Update(new GameTime());
            }
            GameResult.WinState state = mission.Session.Results?.GetLocalWinState() ?? GameResult.WinState.DRAW;
            mission.Dispose();
            return state;
        }

        /// <summary>
        /// Loads each shipped mission world as the briefing does, generates it from its own seed and
        /// runs its script's opening: the records the scripts spawn by name must all be there.
        /// </summary>
        [Fact]
        public void EachMissionRunsItsOpening()
        {
            _game.SetActiveDataSet(GameWrapper.DataSets.SinglePlayer);
            List<string> failures = new List<string>();
            foreach (string commander in Commanders)
            {
                for (int m = 1; m <= 6; m++)
                {
                    string file = Filesystem.GetModFile("worlds/missions/" + commander + "_m0" + m + ".xml");
                    try
                    {
                        SessionDescription description = SessionIO.Load(file, GameRules.Usage.Game, false).Description;
                        Mission mission = Start(description, 300);
                        MissionScript script = Assert.IsAssignableFrom<MissionScript>(mission.Session.Script);
                        Assert.NotEmpty(script.ObjectivesPrimary.Concat(script.ObjectivesSecondary));
                        Assert.True(mission.Session.Results == null, "the mission ended by itself at " + mission.Session.MatchTime);
                        // Archimedes m06's primary objective only shows its goal: the mission ends with its credits.
                        if (description.Script != "Archimedes_m06")
                        {
                            // F9 and F10 with cheats enabled.
                            Assert.Equal(GameResult.WinState.WIN, Cheat(mission, GameRules.CheatType.Win));
                            Assert.True(SaveData.IsUnlocked(description.SaveKey.Value));
                            Assert.Equal(GameResult.WinState.LOSE, Cheat(Start(description, 30), GameRules.CheatType.Lose));
                        }
                        else
                        {
                            mission.Dispose();
                        }
                    }
                    catch (System.Exception e)
                    {
                        failures.Add(file + ": " + e.GetType().Name + " " + e.Message + " " + e.StackTrace.Split('\n').First(l => l.Contains(" Armada.")).Trim());
                    }
                }
            }
            Assert.True(failures.Count == 0, string.Join("\n", failures));
        }

        /// <summary>
        /// In the warp zone hub the commander talks to the nearest mission giver until its line is
        /// typed out: the giver's completion event starts its mission.
        /// </summary>
        [Fact]
        public void TalkingToAMissionGiverStartsItsMission()
        {
            _game.SetActiveDataSet(GameWrapper.DataSets.SinglePlayer);
            SessionDescription hub = SessionIO.Load(Filesystem.GetModFile("worlds/campaign/campaign_testing.xml"), GameRules.Usage.Game, false).Description;
            Mission mission = new Mission(_game, SessionIO.Load(hub.Filename, GameRules.Usage.Game, false));
            SessionDescription started = null;
            mission.Session.World.Events.MissionStartEvent.Listen((sender, description) => started = description);
            Faction player = mission.Session.World.Factions[0];
            Actor giver = mission.Session.World.EntityActors.Where(a => a != player.Commander).OrderBy(a => (a.WorldPosition - player.Commander.WorldPosition).LengthXZ()).First();
            player.Commander.WorldPosition = giver.WorldPosition + new FPoint(1, 0, 0);
            for (int i = 0; i < 300 && started == null; i++)
            {
                // Space once the giver is the closest one to talk to.
                if (i == 5)
                {
                    Assert.Same(giver, player.ClosestInteractive);
                    giver.Interact(player.Commander);
                }
                mission.Update(new GameTime());
            }
            Assert.NotNull(started);
            Assert.StartsWith("content/worlds/missions/", started.Filename);
            // The giver keeps to its post.
            Point2 post = giver.GridPosition;
            for (int i = 0; i < 300; i++)
            {
                mission.Update(new GameTime());
            }
            Assert.True(Point2.TileDistance(post, giver.GridPosition) <= 1, "the giver walked to " + giver.GridPosition);
            mission.Dispose();
        }

        /// <summary>
        /// The farm tutorials of Bellafide m03 and m05 open on bare gristmills: five seconds in, the
        /// commander still asks for the first farm with the spawn line.
        /// </summary>
        [Theory]
        [InlineData("bellafide_m03", LocString.BF_VO_Mission03_Spawn)]
        [InlineData("bellafide_m05", LocString.BF_VO_Mission05_Spawn)]
        public void FarmTutorialWaitsForTheFirstFarm(string world, LocString spawnLine)
        {
            Mission mission = Start(Load(world), 0);
            LocString? lastLine = null;
            mission.Session.World.Events.CommanderDialogEvent.Listen((sender, args) => lastLine = args.Text);
            for (int i = 0; i < 150; i++)
            {
                mission.Update(new GameTime());
            }
            mission.Dispose();
            Assert.Equal(spawnLine, lastLine);
        }

        /// <summary>
        /// A script's objectives each get an id of their own: after a hidden objective completes and
        /// lets its trigger go, the objectives added next are set up apart from the others.
        /// </summary>
        [Fact]
        public void ObjectivesAddedAfterAHiddenOneCompletesGetIdsOfTheirOwn()
        {
            Script script = new StandardScript();
            Script.Objective[] objectives = Enumerable.Range(0, 3).Select(i => script.AddHiddenObjective(dt => Script.ObjectiveState.InProgress, state => { })).ToArray();
            script.CompleteObjective(objectives[1].Id, Script.ObjectiveState.Completed);
            Script.Objective fourth = script.AddHiddenObjective(dt => Script.ObjectiveState.InProgress, state => { });
            Script.Objective fifth = script.AddHiddenObjective(dt => Script.ObjectiveState.InProgress, state => { });
            Assert.Equal(5, objectives.Append(fourth).Append(fifth).Select(o => o.Id).Distinct().Count());
        }

        /// <summary>
        /// Quartermaster m02 opens with the enemy's landmines and machine guns in its territory,
        /// though the enemy cannot afford them: scripted defences pay nothing.
        /// </summary>
        [Fact]
        public void ScriptedDefencesAreSpawned()
        {
            Mission mission = Start(Load("quartermaster_m02"), 1);
            string[] defences = mission.Session.World.EntityStructures.Where(s => s.PlayerIndex == 1).Select(s => s.GetData().GetName()).ToArray();
            mission.Dispose();
            Assert.Contains("structure_landmine", defences);
            Assert.Contains("structure_machinegun", defences);
        }

        /// <summary>
        /// In Quartermaster m03 the player defends an ally on the player's own team: the mission is
        /// lost when the ally falls.
        /// </summary>
        [Fact]
        public void QuartermasterM03IsLostWhenTheAllyFalls()
        {
            Mission mission = Start(Load("quartermaster_m03"), 30);
            mission.Session.World.Factions[3].Die();
            for (int i = 0; i < 30 && mission.Session.Results == null; i++)
            {
                mission.Update(new GameTime());
            }
            GameResult.WinState? state = mission.Session.Results?.GetLocalWinState();
            mission.Dispose();
            Assert.Equal(GameResult.WinState.LOSE, state);
        }

        /// <summary>
        /// Archimedes m01's script lights five campsites itself; the heroic objective asks for every
        /// campsite, so the world must leave some unlit.
        /// </summary>
        [Fact]
        public void ArchimedesM01HeroicLeavesCampsitesToLight()
        {
            Mission mission = Start(Load("archimedes_m01"), 300);
            MissionScript script = (MissionScript)mission.Session.Script;
            Assert.Equal(Script.ObjectiveState.InProgress, script.ObjectivesSecondary[0].State);
            mission.Dispose();
        }

        /// <summary>
        /// The Starve cheat (minus with cheats enabled) starves every faction of Archimedes m06 at
        /// once: the last stage finds the player without spawn points, the credits start and the
        /// mission's key is saved.
        /// </summary>
        [Fact]
        public void ArchimedesM06EndsInTheCredits()
        {
            Mission mission = Start(Load("archimedes_m06"), 0);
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
            /// <summary>
        /// Quartermaster m04 sets its prison camps, guarded by the player's machine guns, on the
        /// bases that hold no windmill: the heroic (keep every guard) fails when a guard falls, and
        /// a win with every guard standing saves its key.
        /// </summary>
        [Fact]
        public void QuartermasterM04HeroicKeepsThePrisonCampGuards()
        {
            SaveData.StartNewCampaign();
            SessionDescription description = Load("quartermaster_m04");
            Mission mission = Start(description, 1);
            Structure guard = mission.Session.World.EntityStructures.First(s => s.PlayerIndex == 0 && s.Group != null && s.Group.StartsWith("camp_") && s.GetData().GetName() == "structure_machinegun");
            guard.Die(null, WeaponData.DamageType.MELEE);
            mission.Update(new GameTime());
            Assert.Equal(Script.ObjectiveState.Failed, ((MissionScript)mission.Session.Script).ObjectivesSecondary[0].State);
            Assert.Equal(GameResult.WinState.WIN, Cheat(mission, GameRules.CheatType.Win));
            Assert.False(SaveData.IsUnlocked(SaveData.SaveDataKey.QM_m04_Heroic));
            // The heroic is met on the frame after the win, when the results name the player's team.
            mission = Start(description, 1);
            mission.Session.Rules.Cheat(GameRules.CheatType.Win);
            for (int i = 0; i < 30; i++)
            {
                mission.Update(new GameTime());
            }
            mission.Dispose();
            Assert.True(SaveData.IsUnlocked(SaveData.SaveDataKey.QM_m04_Heroic));
        }

        /// <summary>
        /// The heroics that count the work of one kind of unit or spell: the player builds it from
        /// the mission's deck, a unit of the given player is put beside it, and the heroic's
        /// progress moves (fox kills in Hopper m03, sugar-spell kills in Quartermaster m06, heals
        /// of the ally's units in Quartermaster m03).
        /// </summary>
        [Theory]
        [InlineData("hopper_m03", "warren_fox", 1)]
        [InlineData("quartermaster_m06", "spell_sugar", 1)]
        [InlineData("quartermaster_m03", "warren_pigeon", 3)]
        public void HeroicCountsTheWorkOfADeckCard(string world, string card, int targetPlayer)
        {
            Mission mission = Start(Load(world), 1);
            World w = mission.Session.World;
            Faction player = w.Factions[0];
            StructureData data = player.Deck.Cards.Select(c => c.Data).First(d => d.GetName() == card);
            player.Food = 1000;
            Point2 spot = Enumerable.Range(0, 81).Select(i => player.Commander.GridPosition + new Point2(i % 9 - 4, i / 9 - 4))
                .First(p => player.Army.CanBuild(data, p, true) == (int)Army.BuildResponse.Valid);
            Structure built = player.Army.Build(data, spot, false);
            BehaviorDataProduction production = data.GetBehavior<BehaviorDataProduction>();
            GameplayEntity worker = built;
            for (int i = 0; i < 3000 && (!built.BuildComplete || worker == built && production != null); i++)
            {
                mission.Update(new GameTime());
                worker = (GameplayEntity)w.EntityActors.FirstOrDefault(a => a.PlayerIndex == 0 && a.GetData() == production?.GetProductionData()) ?? built;
            }
            Actor target = new Actor();
            target.OnCreate(w, ActorData.GetData("squirrel"), targetPlayer, worker.WorldPosition + new FPoint(2, 0, 0), null);
            target.Spawn();
            target.Health /= 2;
            Script.Objective heroic = ((MissionScript)mission.Session.Script).ObjectivesSecondary[0];
            string before = heroic.GetProgress(heroic.State);
            for (int i = 0; i < 600 && heroic.GetProgress(heroic.State) == before; i++)
            {
                mission.Update(new GameTime());
            }
            string after = heroic.GetProgress(heroic.State);
            mission.Dispose();
            Assert.NotEqual(before, after);
        }

        /// <summary>
        /// In Hopper m03 an enemy fox that kills one of the player's units moves not the player's
        /// heroic.
        /// </summary>
        [Fact]
        public void HopperM03HeroicCountsNoEnemyFoxsKill()
        {
            Mission mission = Start(Load("hopper_m03"), 1);
            World w = mission.Session.World;
            FPoint spot = w.Factions[0].Commander.WorldPosition + new FPoint(4, 0, 0);
            Actor fox = new Actor();
            fox.OnCreate(w, ActorData.GetData("fox"), 1, spot, null);
            fox.Spawn();
            Actor target = new Actor();
            target.OnCreate(w, ActorData.GetData("squirrel"), 0, spot + new FPoint(2, 0, 0), null);
            target.Spawn();
            target.Health = FInt.One;
            for (int i = 0; i < 600 && target.Alive; i++)
            {
                mission.Update(new GameTime());
            }
            int kills = ((Hopper_m03)mission.Session.Script).KashaKills;
            mission.Dispose();
            Assert.False(target.Alive);
            Assert.Equal(0, kills);
        }

        /// <summary>
        /// An uncheated win on the mission's own map uploads the run (through the Galaxy stand-in)
        /// to the board named by its save key; a story board keeps the faster run: a faster win
        /// replaces a slower one, a slower one leaves it.
        /// </summary>
        [Fact]
        public void StoryWinKeepsTheFastestRunOnItsBoard()
        {
            SessionDescription description = Load("bellafide_m02");
            int BoardTime(int ticks)
            {
                Mission mission = Start(description, ticks);
                mission.Session.World.Factions[1].Die();
                for (int i = 0; i < 30 && mission.Session.Results == null; i++)
                {
                    mission.Update(new GameTime());
                }
                Assert.Equal(GameResult.WinState.WIN, mission.Session.Results.GetLocalWinState());
                mission.Dispose();
                int? time = null;
                EventHandler<DownloadScoresEvent> scores = (sender, e) => time = e.Entries.First().Details[0];
                PlatformLeaderboard.DownloadScoresHandler += scores;
                Galaxy.Api.GalaxyInstance.ProcessData();
                PlatformLeaderboard.FindLeaderboard(description.SaveKey.ToString(), (board, failure) => PlatformLeaderboard.DownloadScores(board, PlatformLeaderboard.LBFilter.Global, 1, 11));
                for (int i = 0; i < 3 && time == null; i++)
                {
                    Galaxy.Api.GalaxyInstance.ProcessData();
                }
                PlatformLeaderboard.DownloadScoresHandler -= scores;
                return time.Value;
            }
            int slow = BoardTime(150);
            int fast = BoardTime(30);
            Assert.True(fast < slow, fast + " is not faster than " + slow);
            Assert.Equal(fast, BoardTime(90));
        }

        /// <summary>
        /// Quartermaster m06's enemies start with a commander and a growing food stock but no base:
        /// within two minutes they have built with it, so there are armies to kill.
        /// </summary>
        [Fact]
        public void QuartermasterM06EnemiesBuildWithTheirFood()
        {
            Mission mission = Start(Load("quartermaster_m06"), 120 * 30);
            int built = mission.Session.World.EntityStructures.Count(s => s.PlayerIndex > 0 && s.Alive);
            mission.Dispose();
            Assert.True(built > 0, "the enemies built nothing");
        }

        /// <summary>
        /// A sugar spell cast in Quartermaster m06 reaches an enemy lizard that attacks it from the
        /// lizard's own range, and kills it, so the spell's kills count toward the heroic.
        /// </summary>
        [Fact]
        public void QuartermasterM06SugarSpellKillsAnAttackerFromItsRange()
        {
            Mission mission = Start(Load("quartermaster_m06"), 1);
            World w = mission.Session.World;
            Faction player = w.Factions[0];
            StructureData sugar = StructureData.GetData("spell_sugar");
            player.Food = 1000;
            // Beside the campfire farthest from the commander and its falcons, so only the spell fights.
            Point2 fire = w.EntityStructures.Where(s => s.PlayerIndex == 0 && s.GetData() == DataSet.Active.CampfireData)
                .OrderByDescending(s => (s.GridPosition - player.Commander.GridPosition).LengthSquared()).First().GridPosition;
            Point2 spot = Enumerable.Range(0, 25).Select(i => fire + new Point2(i % 5 - 2, i / 5 - 2))
                .First(p => player.Army.CanBuild(sugar, p, true) == (int)Army.BuildResponse.Valid);
            Structure spell = player.Army.Build(sugar, spot, false);
            Actor lizard = new Actor();
            lizard.OnCreate(w, ActorData.GetData("lizard"), 1, spell.WorldPosition + new FPoint(ActorData.GetData("lizard").Weapons[0].AttackRange, 0, 0), null);
            lizard.Spawn();
            for (int i = 0; i < 30 * 30 && lizard.Alive && spell.Alive; i++)
            {
                mission.Update(new GameTime());
            }
            string kills = ((MissionScript)mission.Session.Script).ObjectivesSecondary[0].GetProgress(Script.ObjectiveState.InProgress);
            mission.Dispose();
            Assert.Equal("1", kills);
        }

        /// <summary>
        /// A bot's commander that falls comes back beside its gristmill and goes on with its
        /// plans: it walks away from the mill again instead of standing inside it.
        /// </summary>
        [Fact]
        public void AFallenBotCommanderWalksAwayFromItsGristmill()
        {
            Mission mission = Start(Load("hopper_m03"), 1);
            Faction bot = mission.Session.World.Factions[1];
            Structure mill = mission.Session.World.EntityStructures.First(s => s.PlayerIndex == 1 && s.GetData() == DataSet.Active.GristmillData);
            bot.Commander.Die(null, WeaponData.DamageType.MELEE);
            FInt farthest = 0;
            for (int i = 0; i < 2400; i++)
            {
                mission.Update(new GameTime());
                if (i > 600 && bot.Commander.Alive)
                {
                    farthest = FInt.Max(farthest, (bot.Commander.WorldPosition - mill.WorldPosition).LengthXZ());
                }
            }
            mission.Dispose();
            Assert.True(farthest > 3, "the commander stayed within " + farthest + " of its gristmill");
        }

        /// <summary>
        /// Hopper m03's healing water: its world has lakes, and a fox that burns in the hot sand on
        /// its way back to one heals once it stands in it.
        /// </summary>
        [Fact]
        public void AFoxThatBurnedInTheSandHealsInHopperM03sWater()
        {
            Mission mission = Start(Load("hopper_m03"), 1);
            World w = mission.Session.World;
            bool IsWater(Point2 p) => w.GetTerrainData(p.X, p.Z)?.Water == true;
            Point2 lake = Enumerable.Range(0, w.Dimensions.X * w.Dimensions.Z).Select(i => new Point2(i % w.Dimensions.X, i / w.Dimensions.X))
                .First(p => IsWater(p) && IsWater(p + new Point2(1, 0)) && IsWater(p + new Point2(-1, 0)) && IsWater(p + new Point2(0, 1)) && IsWater(p + new Point2(0, -1)));
            Actor fox = new Actor();
            fox.OnCreate(w, ActorData.GetData("fox"), 0, w.GetWorldPosition(lake), null);
            fox.Spawn();
            fox.MoveTo(w.GetWorldPosition(lake + new Point2(0, -6)));
            FInt lowest = fox.Health;
            for (int i = 0; i < 600; i++)
            {
                mission.Update(new GameTime());
                lowest = FInt.Min(lowest, fox.Health);
            }
            mission.Dispose();
            Assert.True(fox.Health > lowest, "the fox went from " + lowest + " to " + fox.Health);
        }

        /// <summary>
        /// Every 15 seconds Archimedes m05 summons a pig beside a random base: the herd grows from
        /// its eight to the heroic's ten, and a win then saves the heroic's key.
        /// </summary>
        [Fact]
        public void ArchimedesM05PigsMultiplyToTheHeroic()
        {
            SaveData.StartNewCampaign();
            Mission mission = Start(Load("archimedes_m05"), 0);
            for (int i = 0; i < 3000 && mission.Session.MatchTime < 32; i++)
            {
                mission.Update(new GameTime());
            }
            int pigs = mission.Session.World.EntityActors.Count(a => a.Group == "pigs-spawns" && a.Alive);
            Assert.True(pigs >= 10, pigs + " pigs at " + mission.Session.MatchTime);
            mission.Session.Rules.Cheat(GameRules.CheatType.Win);
            for (int i = 0; i < 30; i++)
            {
                mission.Update(new GameTime());
            }
            mission.Dispose();
            Assert.True(SaveData.IsUnlocked(SaveData.SaveDataKey.AM_m05_Heroic));
        }

        /// <summary>
        /// Hopper m04's market-stall faction stands with the enemy, so the mission is not won
        /// without play; taking the enemy's gristmill wins it, and the heroic is saved only while
        /// the player's commander stands.
        /// </summary>
        [Fact]
        public void HopperM04IsWonByTakingTheEnemyBase()
        {
            SaveData.StartNewCampaign();
            SessionDescription description = Load("hopper_m04");
            GameResult.WinState TakeTheBase(bool commanderFalls)
            {
                Mission mission = Start(description, 60 * 30);
                Assert.Null(mission.Session.Results);
                World w = mission.Session.World;
                if (commanderFalls)
                {
                    w.Factions[0].Commander.Die(null, WeaponData.DamageType.MELEE);
                }
                foreach (Structure mill in w.EntityStructures.Where(s => s.PlayerIndex == 1 && s.GetData() == DataSet.Active.GristmillData).ToList())
                {
                    mill.Die(w.Factions[0].Commander, WeaponData.DamageType.MELEE);
                }
                for (int i = 0; i < 30; i++)
                {
                    mission.Update(new GameTime());
                }
                GameResult.WinState? state = mission.Session.Results?.GetLocalWinState();
                mission.Dispose();
                return state ?? GameResult.WinState.DRAW;
            }
            Assert.Equal(GameResult.WinState.WIN, TakeTheBase(true));
            Assert.True(SaveData.IsUnlocked(SaveData.SaveDataKey.HR_m04_Complete));
            Assert.False(SaveData.IsUnlocked(SaveData.SaveDataKey.HR_m04_Heroic));
            Assert.Equal(GameResult.WinState.WIN, TakeTheBase(false));
            Assert.True(SaveData.IsUnlocked(SaveData.SaveDataKey.HR_m04_Heroic));
        }

        /// <summary>
        /// Hopper m01's heroic keeps the production cost of the player's and the neutral units at
        /// 1500 or more: it starts above it, fails when the prisoners are lost, and a win that
        /// frees every camp with them saves its key.
        /// </summary>
        [Fact]
        public void HopperM01HeroicKeepsTheArmysWorth()
        {
            SaveData.StartNewCampaign();
            SessionDescription description = Load("hopper_m01");
            Mission mission = Start(description, 15 * 30);
            Script.Objective heroic = ((MissionScript)mission.Session.Script).ObjectivesSecondary[0];
            Assert.Equal(Script.ObjectiveState.InProgress, heroic.State);
            Assert.True(int.Parse(heroic.GetProgress(heroic.State)) > 1500, heroic.GetProgress(heroic.State));
            foreach (Actor prisoner in mission.Session.World.EntityActors.Where(a => a.PlayerIndex == -1).ToList())
            {
                prisoner.Die(null, WeaponData.DamageType.MELEE);
            }
            for (int i = 0; i < 30; i++)
            {
                mission.Update(new GameTime());
            }
            Assert.Equal(Script.ObjectiveState.Failed, heroic.State);
            mission.Dispose();
            mission = Start(description, 1);
            World w = mission.Session.World;
            foreach (Buildable guard in w.EntityStructures.Cast<Buildable>().Concat(w.EntityActors)
                .Where(b => b.PlayerIndex == 1 && b.Group != null && b.Group.StartsWith("camp_") && b.GetData().GetName() != "structure_barbedwire").ToList())
            {
                guard.Die(w.Factions[0].Commander, WeaponData.DamageType.MELEE);
            }
            for (int i = 0; i < 30; i++)
            {
                mission.Update(new GameTime());
            }
            Assert.Equal(GameResult.WinState.WIN, mission.Session.Results?.GetLocalWinState());
            mission.Dispose();
            Assert.True(SaveData.IsUnlocked(SaveData.SaveDataKey.HR_m01_Heroic));
        }

        /// <summary>
        /// Archimedes m05's wave players produce without paying, as their world says: left
        /// undefended, the herd is hunted down and the mission is lost before its six minutes.
        /// </summary>
        [Fact]
        public void ArchimedesM05WavesKillEveryPig()
        {
            SaveData.StartNewCampaign();
            Mission mission = Start(Load("archimedes_m05"), 0);
            for (int i = 0; i < 30000 && mission.Session.Results == null; i++)
            {
                mission.Update(new GameTime());
            }
            int pigs = mission.Session.World.EntityActors.Count(a => a.Group == "pigs-spawns" && a.Alive);
            mission.Dispose();
            Assert.True(pigs == 0, pigs + " pigs at " + mission.Session.MatchTime);
            Assert.Equal(GameResult.WinState.LOSE, mission.Session.Results.GetLocalWinState());
            Assert.False(SaveData.IsUnlocked(SaveData.SaveDataKey.AM_m05_Complete));
        }
    }
}
