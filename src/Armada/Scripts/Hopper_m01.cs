/*
 * Sets up a prison-camp mission. The player starts with a commander and four chameleons, and every
 * other base position becomes a camp built from one guard entry and one jailed-creature entry,
 * each drawn at random. A wolf and falcons of faction 1 are sent toward random buildable areas
 * every 30 seconds. The primary objective completes once no entry of _guards is alive and fails
 * when player 0 is down to one actor. The heroic objective tracks _netWorth, which is rebuilt
 * every Update and fails the moment it drops below 1500, while guard deaths drive short music
 * overrides.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ArmadaData;
using Armada.Behaviors;
using Armada;

namespace Armada.Scripts
{
    /// <summary>
    /// Free the prisoners held in guarded camps.
    /// </summary>
    public class Hopper_m01 : MissionScript
    {
        /// <summary>
        /// Counts down by dt in Update. Starting at 0 means the first Update already sends the
        /// patrols out, and because the period is added back rather than reset, leftover time
        /// carries over.
        /// </summary>
        public FInt PatrolTimer = 0; 

        private const int _startingChameleons = 4;
        private const int _skunkCount = 0;
        private const int _falconCount = 3;
        private const int _wolfCount = 1;
        private const int _patrolTime = 30;

        /// <summary>
        /// A fresh sum each time, not a running total: UpdateNetWorth zeroes it and re-adds every
        /// qualifying actor, so losses lower it immediately.
        /// </summary>
        private FInt _netWorth;
        /// <summary>
        /// Threshold for the heroic objective. Eval_NetWorth fails as soon as _netWorth is below
        /// it, and the objective text shows the same number.
        /// </summary>
        private int _requiredNetWorth = 1500;

        /// <summary>
        /// Seconds left on the skirmish music override set in OnUnitDeath; Update clears the
        /// override when this crosses zero.
        /// </summary>
        private FInt _skirmishMusicTimer;

        /// <summary>
        /// Enemy actors that get a new rally point each patrol period; SpawnStuff fills it from
        /// both of its SpawnActors calls.
        /// </summary>
        private List<Actor> _patrols;

        public Hopper_m01()
            : base()
        {
            // Progress text counts dead guards against all guards, for example 4/12 when four of
            // twelve are no longer alive; OnUnitDeath refreshes the title whenever a guard dies.
            this.AddPrimaryObjective(Localization.Get(ArmadaData.LocString.Mission_Objective_HR_m01), ((state) => _guards.Count(g => !g.Alive) + "/" + _guards.Count), new Trigger.EvaluationFunction(this.Eval_FreePrisoners), new Trigger.ExecutionFunction(this.Exec_FreePrisoners));
            // Progress text comes from GetSecondaryProgressText, which Update refreshes every
            // frame because net worth changes continuously.
            this.AddSecondaryObjective(Localization.Format(ArmadaData.LocString.Mission_Objective_HR_m01_heroic, _requiredNetWorth.ToString()), this.GetSecondaryProgressText, new Trigger.EvaluationFunction(this.Eval_NetWorth), new Trigger.ExecutionFunction(this.Exec_NetWorth));
            Rules.Add(new Rule(Localization.Get(ArmadaData.LocString.Mission_Rule_WaterHeals), null));
        }

        public override void OnSessionEnded(object sender, GameResult result)
        {
            // Story progress is recorded only for a local win; the base handler runs for either
            // outcome.
            if (result.GetLocalWinState() == GameResult.WinState.WIN)
            {
                StoryModeWin();
            }

            base.OnSessionEnded(sender, result);
        }

        private string GetSecondaryProgressText(ObjectiveState state)
        {
            if (state == ObjectiveState.Failed)
            {
                return Localization.Get(ArmadaData.LocString.Mission_Failed);
            }
            else if (state == ObjectiveState.Completed)
            {
                return Localization.Get(ArmadaData.LocString.Mission_Complete);
            }
            else
            {
                // While in progress the title shows only the raw current net worth, for example
                // 1720, without the 1500 target.
                return this._netWorth.ToString();
            }
        }

        public override void StartOnce(SessionDescription description)
        {
            base.StartOnce(description);

            // Units, camps and patrols are spawned before the healing, building and starvation
            // flags are set.
            this.SpawnStuff();

            this.WaterHeals = true;
            this._playerArmy.WaterHeals = true;

            this.BuildingAllowed = false;
            this.StarvationEnabled = false;

            this.RemoveFromDeck("warren_lizard", 0);
            this.RemoveFromDeck("warren_owl", 0);
        }

        private void SpawnStuff()
        {
            // Spawn the player troops
            var playerLocation = this.World.SpawnPositions[0];

            // Spawn the player commander
            var playerCommander = this.SpawnCommanderAtPosition(0, this.World.GetWorldPosition(playerLocation), true);
            for (int i = 0; i < _startingChameleons; i++)
            {
                this.CreateAndSpawnActor("chameleon", 0, playerLocation, null);
            }
            this.AddToDeck("warren_chameleon", 1, -1);

            // Guards for the camps
            List<BuildableData> basicData = new List<BuildableData>()
            {
                // Starting defenses
                StructureData.GetData("structure_machinegun"),
                StructureData.GetData("structure_machinegun"),
                StructureData.GetData("structure_machinegun"),
                // Consistent minions
                ActorData.GetData("skunk"),
                ActorData.GetData("skunk"),
                ActorData.GetData("skunk"),
                ActorData.GetData("ferret"),
                ActorData.GetData("ferret"),
                ActorData.GetData("ferret"),
                ActorData.GetData("ferret"),
                ActorData.GetData("squirrel"),
                ActorData.GetData("squirrel"),
                ActorData.GetData("squirrel"),
                ActorData.GetData("squirrel"),
                ActorData.GetData("squirrel")
            };

            // Jailed creatures, different each time!
            List<Tuple<int, ActorData>> jailedCreatures = new List<Tuple<int, ActorData>>()
            {
                Tuple.Create(4, ActorData.GetData("lizard")),
                Tuple.Create(4, ActorData.GetData("lizard")),
                Tuple.Create(4, ActorData.GetData("lizard")),
                Tuple.Create(4, ActorData.GetData("lizard")),
                Tuple.Create(4, ActorData.GetData("lizard")),
                Tuple.Create((6 - difficulty).IntValue, ActorData.GetData("lizard")),
                Tuple.Create((6 - difficulty).IntValue, ActorData.GetData("lizard")),
                Tuple.Create((8 - (difficulty * 2)).IntValue, ActorData.GetData("lizard")),
                Tuple.Create(2, ActorData.GetData("chameleon")),
                Tuple.Create((3 - difficulty).IntValue, ActorData.GetData("chameleon")),
                Tuple.Create((3 - difficulty).IntValue, ActorData.GetData("chameleon")),
                Tuple.Create((4 - difficulty).IntValue, ActorData.GetData("chameleon")),
                Tuple.Create((4 - difficulty).IntValue, ActorData.GetData("chameleon")),
                Tuple.Create((4 - difficulty).IntValue, ActorData.GetData("chameleon")),
                Tuple.Create(1, ActorData.GetData("owl"))
            };
                
            // Spawn non-player locations
            for (int i = 0; i < this.World.BasePositions.Count; i++)
            {
                // The player's own spawn gets no camp; every other base position gets one.
                if (this.World.BasePositions[i] != this.World.SpawnPositions[0])
                {
                    // Each camp draws one guard entry and one jailed entry at random and then
                    // removes them. The pools shrink by one per camp and a drawn entry is not
                    // reused, and Remove takes out only one matching element even where the data
                    // repeats.
                    var data = basicData[_session.Random.Next(basicData.Count)];
                    // The integer in Item1 goes to CreatePrisonCamp alongside the creature data in
                    // Item2. The scaled entries shrink with difficulty: at difficulty 1 they give
                    // 5, 5 and 6 for lizards and 2, 2, 3, 3, 3 for chameleons; at difficulty 2
                    // they give 4, 4, 4 and 1, 1, 2, 2, 2.
                    var creature = jailedCreatures[_session.Random.Next(jailedCreatures.Count)];
                    this.CreatePrisonCamp(this.World.BasePositions[i], creature.Item2, creature.Item1, data, 1);
                    basicData.Remove(data);
                    jailedCreatures.Remove(creature);
                }
            }

            // Enemy faction has infinite food
            this.World.Factions[1].InfiniteFood = true;

            // Wolf and falcons patrol
            _patrols = this.SpawnActors(1,
                new List<ActorData>()
                {
                    ActorData.GetData("wolf"),
                    ActorData.GetData("falcon"),
                    ActorData.GetData("falcon"),
                    ActorData.GetData("falcon")
                }, new List<Point2>(){ this.World.SpawnPositions[0] }, 10);
            // The patrols start at the player's spawn position. This list adds difficulty*5 - 5
            // further falcons, so difficulty 1 adds none and difficulty 2 adds five (i runs from 5
            // to 9).
            List<ActorData> extraWolvesData = new List<ActorData>();
            for (int i = 5; i < difficulty * 5; i++)
            {
                extraWolvesData.Add(ActorData.GetData("falcon"));
            }
            // Both batches end up in _patrols, so they share one patrol timer.
            _patrols.AddRange(this.SpawnActors(1, extraWolvesData, new List<Point2>() { this.World.SpawnPositions[0] }, 10));

            // Computes _netWorth right after spawning so it reflects the starting units rather
            // than zero, which would read as below the threshold.
            this.UpdateNetWorth();
        }

        public override void Update(FInt dt)
        {
            base.Update(dt);

            this.ObjectivesSecondary[0].UpdateTitle();

            this.PatrolTimer -= dt;
            if (this.PatrolTimer <= 0)
            {
                this.PatrolTimer += _patrolTime;

                // Patrols go to a random base every so often
                foreach (var p in this._patrols)
                {
                    // Each patrol picks its own random buildable area, so patrols can head to
                    // different places.
                    var randomBase = this.World.BuildableAreaList[_session.Random.Next(this.World.BuildableAreaList.Count)];
                    p.RallyPosition = this.World.GetWorldPosition(randomBase);
                    p.RallyPositionChanged = true;
                }
            }

            // Rebuilt every frame so the heroic check and its title follow the current actors.
            this.UpdateNetWorth();

            // Handle overriding music intensity
            if (this._skirmishMusicTimer > 0)
            {
                // The override lasts 5 units of dt; OnUnitDeath sets it back to 5 on each third
                // guard death.
                this._skirmishMusicTimer -= dt;

                // Turn off override intensity when we reach zero
                if (this._skirmishMusicTimer <= 0)
                {
                    this.MusicIntensityOverride = -1;
                }
            }
        }

        /// <summary>
        /// Only EntityActors are summed, those with PlayerIndex 0 or -1. For example, four
        /// chameleons and a commander contribute their five production costs.
        /// </summary>
        private void UpdateNetWorth()
        {
            this._netWorth = 0;
            foreach (var a in this.World.EntityActors)
            {
                if (a.PlayerIndex == -1 || a.PlayerIndex == 0)
                {
                    this._netWorth += a.GetData().GetProductionCost();
                }
            }
        }

        protected ObjectiveState Eval_FreePrisoners(FInt dt)
        {
            // Fails once player 0 has at most one actor left. This check runs before the guard
            // check, so losing the army fails the mission even if the last guard died in the same
            // evaluation.
            if (_session.World.EntityActors.Count(a => a.PlayerIndex == 0) <= 1)
            {
                return ObjectiveState.Failed;
            }
            // Completes only when no guard is alive; an empty _guards list completes at once.
            if (this._guards.Any(g => g.Alive))
            {
                return ObjectiveState.InProgress;
            }
            return ObjectiveState.Completed;
        }

        protected void Exec_FreePrisoners(ObjectiveState objectiveState)
        {
            // Team 0 is named winner on completion and team 1 otherwise; the same handler ends the
            // session for both outcomes.
            GameResult result = new GameResult(objectiveState == ObjectiveState.Completed ? 0 : 1, this.World.Factions);
            this.EndSession(result);
        }

        protected ObjectiveState Eval_NetWorth(FInt dt)
        {
            // The threshold check comes first, so dipping below 1500 at any evaluation fails the
            // heroic objective while the mission is still running. Otherwise it follows the
            // primary objective, and a failed primary fails it too.
            if (this._netWorth < this._requiredNetWorth)
            {
                return ObjectiveState.Failed;
            }
            if (this.ObjectivesPrimary[0].State == ObjectiveState.InProgress)
            {
                return ObjectiveState.InProgress;
            }
            else if (this.ObjectivesPrimary[0].State == ObjectiveState.Completed)
            {
                return ObjectiveState.Completed;
            }

            return ObjectiveState.Failed;
        }

        protected void Exec_NetWorth(ObjectiveState objectiveState)
        {
            // Plays the complete or failed cue; only completion records the heroic achievement.
            Singleton<AudioManager>.Use.PlayCue(objectiveState == ObjectiveState.Completed ? "event:/sfx/story/general/heroic_complete" : "event:/sfx/story/general/heroic_failed", 1.0f, 0, 1);

            if (objectiveState == ObjectiveState.Completed)
            {
                this.CompleteHeroic(AchievementsManager.AchievementType.Hopper_m01);
            }
        }

        protected override void OnUnitDeath(object sender, Buildable unit)
        {
            base.OnUnitDeath(sender, unit);

            // Update objective and start skirmish music as every third guard goes
            if (this._guards != null && this._guards.Contains(unit))
            {
                this.ObjectivesPrimary[0].UpdateTitle();

                // Fires on the 3rd, 6th, 9th and later dead guards: skirmish music is forced for 5
                // seconds and the enemy-HQ score plays.
                if (_guards.Count(g => !g.Alive) % 3 == 0)
                {
                    MusicIntensityOverride = (int)MusicManager.ScoreEvents.Skirmish;
                    _skirmishMusicTimer = 5;
                    Singleton<MusicManager>.Use.PlayScore(MusicManager.ScoreEvents.Destroy_Enemy_HQ);
                }
            }

            // Start low alert score if we lose any owls!
            if (unit is Actor && unit.PlayerIndex == 0 && (unit as Actor).GetData() == ActorData.GetData("owl"))
            {
                Singleton<MusicManager>.Use.PlayScore(MusicManager.ScoreEvents.Destroy_Friendly_HQ);
            }
        }

        public override int GetSkirmishMusicTier(Faction audioSourceFaction)
        {
            // Every two minutes
            return ArmadaMathHelper.Clamp((_session.MatchTime / 120).IntValue + 1, 1, 3);
        }
    }
}
