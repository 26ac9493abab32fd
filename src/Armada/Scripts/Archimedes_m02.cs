/*
 * Runs a desert mission whose primary goal is to recruit every neutral toad and snake spawned at
 * the start while the commander stays alive. The session ends as soon as that objective completes
 * or fails. A day/night cycle of two 30-second phases drives the threat. Each day starts with
 * faction 1 spending food on structures from its deck; during the day the spawners-spawns group
 * drifts to random water tiles and food over _spoilThreshold spoils. Each night lowers the target
 * visibility and sends that group at the commander on every update, and Update moves
 * VisibilityModifier toward the target one step at a time. A heroic objective needs the starting
 * boar alive at a win.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System.Collections.Generic;
using ArmadaData;
using System.Linq;
using System;

namespace Armada.Scripts
{
    public class Archimedes_m02 : MissionScript
    {
        private const int TotalNights = 4;

        /// <summary>
        /// Target VisibilityModifier for the current phase: 0 by day and -2 by night. Update walks
        /// toward it.
        /// </summary>
        private int _destVizMod = 0;
        /// <summary>
        /// Countdown between visibility steps, refilled by 0.25 s after each step.
        /// </summary>
        private FInt _vizChangeTimer = 0;
        /// <summary>
        /// Set when the boar dies and never cleared, so from then on the secondary objective is
        /// failed.
        /// </summary>
        private bool _boarDied = false;

        private const int _dayTime = 30;
        private const int _nightTime = 30;
        
        /// <summary>
        /// Starts at 0, so the first day update retargets the spawners-spawns group at once; after
        /// that it retargets every 20 s.
        /// </summary>
        private FInt _migrateTimer = 0;

        /// <summary>
        /// Every water tile of the map, collected in StartOnce and used as random day-time
        /// destinations.
        /// </summary>
        private List<Point2> _oases = new List<Point2>();
        /// <summary>
        /// Neutral toads and snakes not yet recruited by player 0. Its count is the objective
        /// title, and the primary objective completes when it empties.
        /// </summary>
        private List<Buildable> _rectruitables = new List<Buildable>();

        /// <summary>
        /// Passed to SpoilFood on every day update and also written into a rule's text, so both
        /// read the same value.
        /// </summary>
        private int _spoilThreshold = 200;

        public Archimedes_m02()
            : base()
        {
            AddPrimaryObjective(Localization.Get(ArmadaData.LocString.Mission_Objective_AM_m02),
                (state) => { return _rectruitables.Count.ToString(); },
                Eval_Recruit,
                Exec_Recruit);

            // Secondary
            AddSecondaryObjective(Localization.Get(ArmadaData.LocString.Mission_Objective_AM_m02_Heroic), null,
                Eval_Secondary,
                Exec_Secondary);

            Rules.Add(new Rule(Localization.Get(ArmadaData.LocString.Mission_Rule_WaterHeals)));
            Rules.Add(new Rule(Localization.Format(ArmadaData.LocString.Mission_Rule_FoodOverXSpoils, _spoilThreshold.ToString())));
            Rules.Add(new Rule(Localization.Get(ArmadaData.LocString.Mission_Rule_AM_m01)));
            // The rule text adds the time left in the current phase. The lambda reads DayNight
            // only when it is called, so assigning DayNight below is soon enough.
            Rule rule = new Rule(Localization.Get(ArmadaData.LocString.Mission_Rule_AM_m02), () => { return GetTimerString(DayNight.Timer); });
            Rules.Add(rule);

            DayNight = new DayNightCycle()
            {
                RuleToUpdate = rule,
                Cycles = new List<DayNightCycle.Cycle>()
                {
                    new DayNightCycle.Cycle()
                    {
                        Time = _dayTime,
                        Weather = new DataReference<WeatherData>(WeatherData.GetData("desert_daytime")),
                        OnStart = OnDay,
                        Update = UpdateDay,
                    },
                    new DayNightCycle.Cycle()
                    {
                        Time = _nightTime,
                        Weather = new DataReference<WeatherData>(WeatherData.GetData("desert_zombie")),
                        OnStart = OnNight,
                        Update = UpdateNight,
                    }
                },
            };
        }

        public override void OnSessionEnded(object sender, GameResult result)
        {
            if (result.GetLocalWinState() == GameResult.WinState.WIN)
            {
                StoryModeWin();
            }

            base.OnSessionEnded(sender, result);
        }

        public override void StartOnce(SessionDescription description)
        {
            base.StartOnce(description);

            // Water heals units and starvation is turned off for this mission; faction 1 also
            // never runs out of food.
            WaterHeals = true;
            StarvationEnabled = false;
            World.Factions[0].WaterHeals = true;
            World.Factions[1].WaterHeals = true;
            World.Factions[1].InfiniteFood = true;

            _destVizMod = 0;

            // Register water tiles for random migration
            for (var x = 0; x < World.Dimensions.X; x++)
            {
                for (var z = 0; z < World.Dimensions.Z; z++)
                {
                    var terrain = World.GetTerrainData(x, z);
                    // Tiles with no terrain data are skipped.
                    if (terrain != null && terrain.Water)
                    {
                        _oases.Add(new Point2(x, z));
                    }
                }
            }
            _migrateTimer = 0;

            // Spawn near first batsignal
            Point2 init;
            FindOpenPosition(out init, new List<int>() { 1, 2 }, 4);
            World.SpawnPositions[0] = init;
            var commander = SpawnCommanderAtPosition(0, World.GetWorldPosition(init), true);

            // Boar
            CreateAndSpawnActor("boar", 0, init, null);

            // Toads and snakes to recruit
            _rectruitables.AddRange(SpawnInitialActors(-1, 300, 1, new List<ActorData>() { ActorData.GetData("toad") }));
            // Both batches spawn for player -1 and are kept for the primary objective: 300 food of
            // toads and 900 of snakes.
            _rectruitables.AddRange(SpawnInitialActors(-1, 900, 1, new List<ActorData>() { ActorData.GetData("snake") }));

            // Lizard structures which spawn lizzies
            var team = 1;
            var structuresFood = 120;
            var structures = new List<StructureData>();
            structures.Add(StructureData.GetData("warren_lizard"));
            // Faction 1 gets 120 food worth of lizard warrens, already built and put in the
            // spawners group.
            var list = SpawnDefensiveStructuresAnywhere(team, structuresFood, structures, spawnComplete: true, group: "spawners");
            foreach (var item in list)
            {
                for (var i = 0; i < 3; i++) // 3 lizards spawned
                {
                    // Each warren is told to Produce three times right away.
                    item.GetBehavior<Behaviors.Production>().Produce();
                }
            }
            SpawnDefensiveStructuresAnywhere(1, 800, new List<StructureData>() { StructureData.GetData("structure_landmine") }, spawnComplete: true); // We're generous with landmines because they aren't placed efficiently

            (_playerArmy.Commander.VoiceOver as ActorVOCommander).SuppressTooMuchFood = true;
        }
        private void OnDay()
        {
            // Daylight sets the visibility target back to normal.
            _destVizMod = 0;

            SpawnWave(1, 60);
            // The second wave scales with match time and difficulty. At 120 s on difficulty 1 it
            // gets 120 * 2 / 2 = 120 food, on top of the fixed 60.
            SpawnWave(1, (_session.MatchTime * (1 + difficulty) / 2).IntValue);

            if (_session.MatchTime > 5)
            {
                Singleton<AudioManager>.Use.PlayCue("event:/sfx/story/general/enemy_spawn");
            }
            Singleton<MusicManager>.Use.PlayScore(MusicManager.ScoreEvents.Destroy_Enemy_HQ);
        }
        private void SpawnWave(int playerIndex, int food)
        {
            var faction = World.Factions[playerIndex];

            var cards = new List<StructureData>();
            foreach (var card in faction.Deck.Cards)
            {
                cards.Add(card.Data);
            }

            // The structures join the spawners group like the starting warrens, but are placed
            // without the spawnComplete flag.
            var list = SpawnDefensiveStructuresAnywhere(playerIndex, food, cards, group: "spawners");
        }
        private void OnNight()
        {
            // No vis during updates, because visibility sets the fog of war and zombies need to be hidden until they reveal into existence
            Singleton<AudioManager>.Use.PlayCue("event:/sfx/story/general/enemy_spawn");

            // Update steps visibility down to this value rather than setting it at once.
            _destVizMod = -2;
        }

        private void UpdateDay(FInt dt, World world)
        {
            _migrateTimer -= dt;
            if (_migrateTimer <= 0)
            {
                // Adding 20 keeps the cadence steady when dt overshoots zero.
                _migrateTimer += 20;

                var lizardSpawns = GetGroup("spawners-spawns");
                foreach (var actor in lizardSpawns)
                {
                    // Each member gets its own random water tile; members that are not Actors are
                    // left alone.
                    var point = _oases[World.Random.Next(_oases.Count)];
                    if (actor is Actor)
                    {
                        (actor as Actor).RallyPosition = World.GetWorldPosition(point);
                        (actor as Actor).RallyPositionChanged = true;
                    }
                }
            }

            SpoilFood(dt, _spoilThreshold);

            // Counts down to the end of the current day: the window closes at MatchTime +
            // DayNight.Timer, and the last ten seconds are the lead-in.
            ShowObjectiveHUDTimer(Localization.Get(ArmadaData.LocString.Mission_AM_m02_Storm), _session.MatchTime, _session.MatchTime + DayNight.Timer - 10, _session.MatchTime + DayNight.Timer, false);
        }

        private void UpdateNight(FInt dt, World world)
        {
            // At night the objective timer gets a null title and a zero window.
            ShowObjectiveHUDTimer(null, _session.MatchTime, 0, 0, false);

            // Every night update re-aims the group at the commander's current position, so the
            // group follows it as it moves.
            var lizardSpawns = GetGroup("spawners-spawns");
            foreach (var actor in lizardSpawns)
            {
                (actor as Actor).RallyPosition = _playerArmy.Commander.WorldPosition;
                (actor as Actor).RallyPositionChanged = true;
            }
        }

        public override void Update(FInt dt)
        {
            base.Update(dt);

            // Visibility transition
            if (VisibilityModifier != _destVizMod)
            {
                // Steps only happen while the current value still differs from the target.
                _vizChangeTimer -= dt;
                if (_vizChangeTimer <= 0)
                {
                    // Going from 0 to -2 takes two steps, about half a second.
                    _vizChangeTimer += (FInt)0.25;
                    VisibilityModifier += FInt.Sign(_destVizMod - VisibilityModifier); // Move one step towards the destination
                    // The commander's vision is recomputed after each step so the new modifier
                    // takes effect.
                    _playerArmy.Commander.ResetVisibility();
                }
            }
        }

        protected void Exec_SurviveNights(ObjectiveState objectiveState)
        {
            var result = new GameResult(objectiveState == ObjectiveState.Completed ? _playerArmy.Team : 1, World.Factions);
            EndSession(result);
        }

        protected ObjectiveState Eval_Recruit(FInt dt)
        {
            // The commander's death is checked first, so it fails the objective even with recruits
            // left.
            if (_playerArmy.Commander.Alive == false)
            {
                return ObjectiveState.Failed;
            }

            if (_rectruitables.Count > 0)
            {
                return ObjectiveState.InProgress;
            }

            return ObjectiveState.Completed;
        }

        protected void Exec_Recruit(ObjectiveState objectiveState)
        {
            // Completion gives the win to the player's team; failure gives it to team 1.
            var result = new GameResult(objectiveState == ObjectiveState.Completed ? _playerArmy.Team : 1, World.Factions);
            EndSession(result);
        }

        protected override void OnRecruit(object sender, Buildable recruit)
        {
            base.OnRecruit(sender, recruit);
            // Only recruits taken by player 0 shrink the list.
            if (recruit.PlayerIndex == 0)
            {
                _rectruitables.Remove(recruit);
                ObjectivesPrimary[0].UpdateTitle();
            }
        }

        protected override void OnUnitDeath(object sender, Buildable unit)
        {
            base.OnUnitDeath(sender, unit);

            if (unit.TeamIndex != _playerArmy.Team && unit is Actor)
            {
                // The refund is scaled by (2.6 - difficulty) / 1.6. Difficulty 1 gives the full
                // cost, while at difficulty 2 a 100-cost unit gives 100 * 0.6 / 1.6, about 37
                // food.
                _playerArmy.AddFood(((unit as Actor).GetData().GetProductionCost() * ((FInt)2.6 - difficulty) / (FInt)1.6).IntValue, unit);

                World.Particles.CreateSystem("unitsoldemitter", unit.WorldPosition.ToVector3(), 0, 0, null, Vector3.Zero);
            }

            // This check runs for every death, not only enemy ones, so the player's own boar is
            // caught here.
            if (unit.GetData() == ActorData.GetData("boar"))
            {
                _boarDied = true;
                Singleton<MusicManager>.Use.PlayScore(MusicManager.ScoreEvents.Destroy_Friendly_HQ);
            }
        }

        protected ObjectiveState Eval_Secondary(FInt dt)
        {
            if (_boarDied == true)
            {
                return ObjectiveState.Failed;
            }

            // No result yet means the match is still running.
            if (_session.Results == null)
            {
                return ObjectiveState.InProgress;
            }

            // Give the secondary objective if the player won
            if (_session.Results.WinningTeam == 0)
            {
                return ObjectiveState.Completed;
            }

            // Any other winning team fails the objective.
            return ObjectiveState.Failed;
        }

        protected void Exec_Secondary(ObjectiveState objectiveState)
        {
            Singleton<AudioManager>.Use.PlayCue(objectiveState == ObjectiveState.Completed ? "event:/sfx/story/general/heroic_complete" : "event:/sfx/story/general/heroic_failed");

            if (objectiveState == ObjectiveState.Completed)
            {
                CompleteHeroic(AchievementsManager.AchievementType.Archimedes_m02);
            }
        }

        public override int GetSkirmishMusicTier(Faction audioSourceFaction)
        {
            return ArmadaMathHelper.Clamp((int)(_session.MatchTime / 120) + 1, 1, 3); // From t = 0 to 120s, 120 to 240s, 240+; 3 tiers.
        }
    }
}
