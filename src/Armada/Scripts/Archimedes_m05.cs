/*
 * Runs a survival mission in which the player must keep pig farmers alive until match time reaches
 * _survivalTime while enemy waves attack. StartOnce places the commander near the map centre,
 * scatters eight starting pigs and sends out a pigeon and a falcon group. Each Update counts down
 * the wave and pig timers and spawns content when they expire. It then rebuilds _pigs from the
 * "pigs-spawns" group, sends every wave squad after a living pig, moves pigs about one tile at a
 * time, and pays food for each pig every _farmTime seconds. The rebuilt _pigs list drives the
 * objective text and both objective checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ArmadaData;
using Armada.Utils;
using Armada.Scripts;
using Glide;

namespace Armada.Scripts
{
	public class Archimedes_m05 : MissionScript
	{
		/// <summary>
		/// Filled in StartOnce from the map edge. SpawnWave indexes it in a circle.
		/// </summary>
		private List<Point2> _spawnPositions;
		
		private int _wave;
		
		/// <summary>
		/// The first wave arrives 5 seconds in, and later waves follow every _waveInterval seconds.
		/// </summary>
		private FInt _waveTimer = 5;
		
		private FInt _waveInterval = 15;
		
		/// <summary>
		/// Starts at zero, so the first pig-spawner attempt happens on the first Update.
		/// </summary>
		private FInt _pigTimer;
		
		private FInt _pigInterval = 15;

		private int GetFoodToSpend()
		{
			// The budget grows with match time. With difficulty 0 at MatchTime 100 it is 100 *
			// 0.25 + 60 = 85.
			return (_session.MatchTime * ((FInt)0.25 + difficulty / 2) + 60).IntValue;
		}
		
		/// <summary>
		/// The heroic objective needs at least this many pigs alive when team 0 wins.
		/// </summary>
		private int _pigSurvival = 10;
		
		private int _survivalTime = 360;

		/// <summary>
		/// Holds one group name per wave, each with "-spawns" appended. Names are added and never
		/// removed.
		/// </summary>
		private List<string> _squads = new List<string>();
		
		/// <summary>
		/// Maps each squad to the pig it is chasing. A new pig is chosen once the current target
		/// dies or is being removed.
		/// </summary>
		private Dictionary<string, Buildable> _targets = new Dictionary<string, Buildable>();

		private FInt _farmTimer = 0;
		
		private FInt _farmTime = 2;
		
		/// <summary>
		/// Holds each pig's countdown to its next wander step.
		/// </summary>
		private Dictionary<Actor, FInt> _pigTimers = new Dictionary<Actor, FInt>();
		
		private List<Actor> _pigs = new List<Actor>();
		
		public Archimedes_m05()
		{
			// The progress text shows the live pig count and the time left to survive.
			AddPrimaryObjective(Localization.Get(ArmadaData.LocString.Mission_Objective_AM_m05), state => _pigs.Count + "/" + GetTimerString(_survivalTime - _session.MatchTime), EvalPrimary, ExecPrimary);
			AddSecondaryObjective(Localization.Format(ArmadaData.LocString.Mission_Objective_AM_m05_heroic, _pigSurvival.ToString()), state => _pigs.Count.ToString(), Eval_Secondary, Exec_Secondary);
			Rules.Add(new Script.Rule(Localization.Get(ArmadaData.LocString.Mission_Rule_BuildAnywhere), null));
			Rules.Add(new Script.Rule(Localization.Get(ArmadaData.LocString.Mission_Rule_AllUnitsSummoned), null));
			// Alternates 90 seconds of rain with 90 seconds of night.
			DayNight = new MissionScript.DayNightCycle()
			{
				Cycles = new List<MissionScript.DayNightCycle.Cycle>()
				{
					new MissionScript.DayNightCycle.Cycle()
					{
						Time = 90,
						Weather = new DataReference<WeatherData>(WeatherData.GetData("springrain"))
					},
					new MissionScript.DayNightCycle.Cycle()
					{
						Time = 90,
						Weather = new DataReference<WeatherData>(WeatherData.GetData("gardennight"))
					}
				}
			};
		}

		public override void OnSessionEnded(object sender, GameResult result)
		{
			if (result.GetLocalWinState() == GameResult.WinState.WIN)
			{
				this.StoryModeWin();
			}
			base.OnSessionEnded(sender, result);
		}
		
		public override void PostLoad(Session session, World world)
		{
			base.PostLoad(session, world);
		}

		public override void StartOnce(SessionDescription description)
		{
			base.StartOnce(description);

			SkirmishMusicTransitions[(int)MusicManager.SkirmishMusicTransition.T0to1] = 0.1f;
			SkirmishMusicTransitions[(int)MusicManager.SkirmishMusicTransition.T1to0] = 0f;
			SkirmishMusicTransitions[(int)MusicManager.SkirmishMusicTransition.T1to2] = 0.3f;
			SkirmishMusicTransitions[(int)MusicManager.SkirmishMusicTransition.T2to1] = 0.2f;
			SkirmishMusicTransitions[(int)MusicManager.SkirmishMusicTransition.T2to3] = 0.5f;
			SkirmishMusicTransitions[(int)MusicManager.SkirmishMusicTransition.T3to4] = 0.3f;
			SkirmishMusicTransitions[(int)MusicManager.SkirmishMusicTransition.T4to3] = 0.5f;
			SkirmishMusicTransitions[(int)MusicManager.SkirmishMusicTransition.T4to0] = 0.1f;
			
			// Starvation is off, the army starts with 60 food, and team 0 owns all territory, so
			// the player can build anywhere.
			StarvationEnabled = false;
			_playerArmy.Food = 60;
			World.Teams[0].AllTerritory = true;
			World.UpdateTerritory();
			List<string> decorations = new List<string>() { "autumn_treemaple_01", "autumn_treemaple_02", "autumn_treemaple_03" };
			foreach (Point2 point in World.BasePositions)
			{
				SpawnDecor(decorations[World.Random.Next(decorations.Count)], point, -1, true, null);
			}
			// The start is the base position with the smallest larger-axis offset from the
			// play-area centre, which makes it the most central base.
			Point2 start = GameUtils.GetMin(World.BasePositions, p => Math.Max(Math.Abs(p.X - World.PlayArea.Center.X), Math.Abs(p.Z - World.PlayArea.Center.Y)));
			SpawnCommanderAtPosition(0, World.GetWorldPosition(start));
			for (int i = 0; i < 8; i++)
			{
				// Pigs go into "pigs-spawns", the group Update reads back each tick. A random 0–2
				// second timer staggers when they start to wander.
				Actor pig = CreateAndSpawnActor("pig_farmer", 0, World.BasePositions[World.Random.Next(World.BasePositions.Count)], "pigs-spawns");
				_pigTimers.Add(pig, World.Random.Next(3));
				_pigs.Add(pig);
				pig.IgnoreRally = true;
			}
			_spawnPositions = GetEdgeOfMapSpawnPositions(200);
			
			SpawnActorGroup(0, 60, start, new List<ActorData>() { ActorData.GetData("pigeon") });
			SpawnActorGroup(0, 120, start, new List<ActorData>() { ActorData.GetData("falcon") });
		}

		public override void Update(FInt dt)
		{
			base.Update(dt);
			
			this.ShowObjectiveHUDTimer(Localization.Get(ArmadaData.LocString.Mission_Objective_Survive), _session.MatchTime, _survivalTime - 10, _survivalTime, true);

			_waveTimer -= dt;
			if (_waveTimer <= 0)
			{
				// The interval is added rather than the timer being reset, so the cadence holds
				// when dt overshoots zero.
				_waveTimer += _waveInterval;
				// Picks an enemy faction from 1 to 3 and buys that faction's deck cards.
				int faction = World.Random.Next(3) + 1;
				_wave++;
				SpawnWave("wave_" + _wave, faction, GetFoodToSpend(), World.Factions[faction].Deck.Cards.Select(c => c.Data).ToList());
			}
			_pigTimer -= dt;
			if (_pigTimer <= 0)
			{
				_pigTimer += _pigInterval;
				StructureData summonPig = StructureData.GetData("proxy_pig_farmer");
				Point2 pigSpawn = World.BasePositions[World.Random.Next(World.BasePositions.Count)];
				Point2 pigResult;
				// Searches outward from a random base position, with 10 as the search limit, for a
				// tile where the build response has no flags outside the listed set. Food,
				// territory and queue limits are therefore ignored, while other blockers still
				// reject the tile.
				if (World.DepthFirstSearch(pigSpawn, p => World.Factions[0].Army.CanBuild(summonPig, p).HasOnly(Army.BuildResponse.NeedFood | Army.BuildResponse.NotAllowed | Army.BuildResponse.Queue | Army.BuildResponse.HQIncomplete | Army.BuildResponse.OutsideTerritory | Army.BuildResponse.MustBuildNextToHQ | Army.BuildResponse.BlockedByUnit), out pigResult, 10))
				{
					Structure pigSpawnPoint = this.SpawnStructure(summonPig.GetName(), pigResult, 0, true, false, "pigs");
				}
			}
			// Units that have died or are being removed drop out here. When the list is empty, all
			// steering and income is skipped and EvalPrimary fails.
			_pigs = GetGroup("pigs-spawns").Cast<Actor>().Where(a => a.Alive && !a.IsRemoving()).ToList();
			if (_pigs.Count > 0)
			{
				foreach(string squadName in _squads)
				{
					List<GameplayEntity> squad = GetGroup(squadName).ToList();
					// The first living member leads toward its pig, and every other member rallies
					// to the leader's current position.
					GameplayEntity leader = squad.FirstOrDefault(e => e.Alive);
					if (leader != null)
					{
						Buildable target;
						if (!_targets.TryGetValue(squadName, out target) || target.IsRemoving() || !target.Alive)
						{
							target = _pigs[World.Random.Next(_pigs.Count)];
							_targets[squadName] = target;
						}
						(leader as Actor).RallyPosition = target.WorldPosition;
						(leader as Actor).RallyPositionChanged = true;
						foreach (GameplayEntity unit in squad)
						{
							if (unit != leader)
							{
								(unit as Actor).RallyPosition = leader.WorldPosition;
								(unit as Actor).RallyPositionChanged = true;
							}
						}
					}
				}
				foreach (Actor pig in _pigs)
				{
					pig.IgnoreRally = true;
					FInt pigTimer;
					// Pigs not yet tracked, such as those from pig spawners, hold their current
					// spot and get a random 0–2 second timer.
					if (!_pigTimers.TryGetValue(pig, out pigTimer))
					{
						pig.RallyPosition = pig.WorldPosition;
						pigTimer = World.Random.Next(3);
						_pigTimers.Add(pig, pigTimer);
					}
					pigTimer = _pigTimers[pig] - dt;
					if (pigTimer <= 0)
					{
						// Adds 0–2 seconds. If 0 is drawn, the timer stays at or below zero and
						// the pig steps again next tick.
						pigTimer += World.Random.Next(3);
						Point2 rally = new Point2(pig.RallyPosition);
						// A new step is chosen only when the pig has reached its rally tile, the
						// tile is unreachable, or movement speed there is 0.8 or less.
						if (pig.GridPosition == rally || !World.CanTravel(rally, pig) || World.GetMovementSpeed(rally, pig) <= 0.8)
						{
							// Tries one random neighbouring tile. It is used only if it lies in
							// the play area and its speed exceeds 0.8. Otherwise the rally stays
							// put and the pig retries on its next timer.
							int direction = World.Random.Next(4);
							Point2 newRally = pig.GridPosition;
							if (direction == 0) { newRally.X++; }
							else if (direction == 1) { newRally.X--; }
							else if (direction == 2) { newRally.Z++; }
							else { newRally.Z--; }
							if (World.IsInPlayArea(newRally))
							{
								FInt speed = World.GetMovementSpeed(newRally, pig);
								if (speed > 0.8)
								{
									pig.RallyPosition = World.GetWorldPosition(newRally);
								}
							}
						}
						pig.RallyPositionChanged = true;
					}
					_pigTimers[pig] = pigTimer;
				}
				// Every 2 seconds each pig adds SimSpeed food to its faction. At SimSpeed 1, eight
				// pigs give 8 food every 2 seconds.
				_farmTimer -= dt;
				if (_farmTimer <= 0)
				{
					_farmTimer += _farmTime;
					foreach (Actor pig in _pigs)
					{
						FInt amount = 1 * pig.SimSpeed;
						pig.Faction.Food += amount;
						if (amount > 0)
						{
							pig.World.Events.HUDTextEvents.FireEvent(this, new WorldEvents.EventArgsHUDText
							{
								PlayerIndex = pig.PlayerIndex,
								Entity = pig,
								Text = "+" + amount,
								Color = GUIManager.GameTextColor,
								Size = 0,
								AllowRedundant = true,
								UponRedundantRefreshTimer = false,
								Time = 1f,
								FollowEntity = false,
							});
						}
						pig.World.Events.HarvestEvent.FireEvent(pig, amount);
					}
				}
			}
			
			ObjectivesSecondary[0].UpdateTitle();
			ObjectivesPrimary[0].UpdateTitle();
		}
		
		private void SpawnWave(string name, int playerIndex, int food, List<StructureData> units)
		{
			// The squad name is built from _wave, not from the name parameter.
			_squads.Add("wave_" + _wave + "-spawns");
			// The loop stops once the remaining food falls below the first card's production cost.
			int costOfMostExpensive = units[0].GetProductionCost();
			ShareList<StructureData> structures = new ShareList<StructureData>();
			foreach (StructureData structure in units)
			{
				if (structure.BuildCost <= food)
				{
					// Each affordable card is added with share 1 / BuildCost, so a card costing 10
					// gets four times the share of one costing 40.
					structures.Add(FIntConst.OneF / structure.BuildCost, structure);
				}
			}
			// Walks the spawn positions circularly from a random start for at most one full pass.
			// Each position gets at most one unit, and food is spent only when the build check
			// passes.
			int index = this.World.Random.Next(_spawnPositions.Count);
			int next = index;
			do
			{
				StructureData structure = structures.Choose(this.World.Random);
				Point2 position = _spawnPositions[next];
				if (this.World.Factions[playerIndex].Army.CanBuild(structure, position).HasOnly(Army.BuildResponse.NeedFood | Army.BuildResponse.NotAllowed | Army.BuildResponse.Queue | Army.BuildResponse.HQIncomplete | Army.BuildResponse.OutsideTerritory | Army.BuildResponse.MustBuildNextToHQ | Army.BuildResponse.BlockedByUnit))
				{
					Structure spawned = this.SpawnStructure(structure.GetName(), position, playerIndex, true, false, name);
					// Build progress starts at BuildTime - 10, floored at 0, so each unit is at
					// most 10 time units from completion.
					spawned.BuildProgress = FInt.Max(0, structure.BuildTime - 10);
					food -= structure.GetProductionCost();
				}
				next = (next + 1) % _spawnPositions.Count;
			}
			while (food >= costOfMostExpensive && next != index);
		}

		private Script.ObjectiveState EvalPrimary(FInt dt)
		{
			// Losing every pig fails the mission even after the survival time has passed.
			if (_pigs.Count == 0)
			{
				return Script.ObjectiveState.Failed;
			}
			else if (_session.MatchTime < _survivalTime)
			{
				return Script.ObjectiveState.InProgress;
			}
			return Script.ObjectiveState.Completed;
		}

		private void ExecPrimary(Script.ObjectiveState state)
		{
			// Completion makes team 0 the winner. Any other state makes team 1 the winner.
			GameResult result = new GameResult(state == Script.ObjectiveState.Completed ? 0 : 1, this.World.Factions);
			EndSession(result);
		}

		private Script.ObjectiveState Eval_Secondary(FInt dt)
		{
			// Completes only after the session has results with team 0 winning and at least
			// _pigSurvival pigs alive.
			if (_session.Results != null && _session.Results.WinningTeam == 0 && _pigs.Count >= _pigSurvival)
			{
				return Script.ObjectiveState.Completed;
			}
			return Script.ObjectiveState.InProgress;
		}

		private void Exec_Secondary(Script.ObjectiveState state)
		{
			Singleton<AudioManager>.Use.PlayCue(state == Script.ObjectiveState.Completed ? "event:/sfx/story/general/heroic_complete" : "event:/sfx/story/general/heroic_failed", 1f, 0f, 1f);
			if (state == Script.ObjectiveState.Completed)
			{
				this.CompleteHeroic(AchievementsManager.AchievementType.Archimedes_m05);
			}
		}
		
		public override int GetSkirmishMusicTier(Faction audioSourceFaction)
		{
			// Gives tier 1 until match time 180, then tier 2 (for example at 200, (200 - 90) / 90
			// truncates to 1, plus 1), and tier 3 from 270 onward.
			return ArmadaMathHelper.Clamp((int)((_session.MatchTime - 90) / 90) + 1, 1, 3);
		}
	}
}
