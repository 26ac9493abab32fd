/*
 * Runs a survival mission: keep at least one merchant alive for six minutes while faction 1 raises
 * waves of defensive warrens, with a heroic goal of harvesting 2500 food. StartOnce places up to
 * ten market stalls as Merchant entries, some of them only below certain difficulties. It puts the
 * player's commander and four chameleons at the first stall's meat position. Every 20 seconds
 * Update aims all faction 1 actors at a random player 2 actor and spawns a wave scaled by time and
 * difficulty. Update also respawns meat pickups, while OnHarvest totals food for the secondary
 * objective.
 */
using ArmadaData;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Armada.Scripts
{
	public class Hopper_m05 : MissionScript
	{
		/// <summary>
		/// Starts at 0, so the first wave spawns on the first Update.
		/// </summary>
		public FInt WaveTimer = 0;
		public List<Actor> _invaders = new List<Actor>();
		private const int _startingChameleons = 4;

		private const int _waveTime = 20;
		/// <summary>
		/// Waves grow one step every 40 seconds of match time.
		/// </summary>
		private const int _waveIncreaseTime = _waveTime * 2;
		/// <summary>
		/// The survival goal lasts 6 * 60 = 360 seconds.
		/// </summary>
		private const int _survivalTime = 6 * 60;
		private const int _meatTimer = 30;
		private const int _foodCollection = 2500;
		private FInt _foodCollected = 0;
		private List<Merchant> _merchants = new List<Merchant>();
		/// <summary>
		/// The composition for each wave step, indexed by waveIndex and clamped to the last entry,
		/// which is reached from 200 seconds on.
		/// </summary>
		private List<List<string>> Waves = new List<List<string>>() {
			new List<string>() { "warren_squirrel" }, //1
			new List<string>() { "warren_squirrel", "warren_toad" }, //2
			new List<string>() { "warren_squirrel", "warren_toad", "warren_pigeon" }, //3
			new List<string>() { "warren_squirrel", "warren_toad", "warren_pigeon" }, //4
			new List<string>() { "warren_squirrel", "warren_toad", "warren_pigeon", "warren_falcon" }, //5
			new List<string>() { "warren_squirrel", "warren_toad", "warren_pigeon", "warren_falcon", "warren_badger"} //6
		};

		public Hopper_m05()
		{

			AddPrimaryObjective(
				Localization.Get(ArmadaData.LocString.Mission_Objective_HR_m05),
				state => GetTimerString(_survivalTime - _session.MatchTime),
				Eval_ProtectMerchants, Exec_ProtectMerchants);

			// The title shows harvested food truncated to a whole number.
			AddSecondaryObjective(
				Localization.Format(ArmadaData.LocString.Mission_Objective_HR_m05_heroic, _foodCollection.ToString()),
				state => ((int)_foodCollected).ToString(),
				Eval_Secondary, Exec_Secondary);

			Rules.Add(new Rule(Localization.Get(ArmadaData.LocString.Mission_Rule_WaterHeals)));
			Rules.Add(new Rule(Localization.Get(ArmadaData.LocString.Mission_Rule_BuildAnywhere)));
			Rules.Add(new Rule(Localization.Get(ArmadaData.LocString.Mission_Rule_MeatPickups)));
		}

		public override void OnSessionEnded(object sender, GameResult result)
		{
			if (result.GetLocalWinState() == GameResult.WinState.WIN)
			{
				StoryModeWin();
			}
			base.OnSessionEnded(sender, result);
		}

		public override void PostLoad(Session session, World world)
		{
			base.PostLoad(session, world);
			// Every harvest event, from any sender, adds to the food total.
			world.Events.HarvestEvent.Listen(OnHarvest);
		}

		public override void StartOnce(SessionDescription description)
		{
			base.StartOnce(description);

			// get rid of the food drains so gristmills don't starve
			StarvationEnabled = false;

			WaterHeals = true;
			foreach (Faction faction in World.Factions.Values)
			{
				faction.WaterHeals = true;
			}

			// Faction 1 never runs out of food, and team 0 may build anywhere.
			World.Factions[1].InfiniteFood = true;
			World.Teams[0].AllTerritory = true;
			World.UpdateTerritory();

			Point2 outStall;
			Point2 outMeat;
			Actor outActor;
			// FindOpenPosition runs before the difficulty test. The search still happens when the
			// gate is false, but the spot is left unused.
			if (FindOpenPosition(out outStall, null, 5) && difficulty < 1.8f)
			{
				CreateMarketStall(2, "boar", null, outStall, out outMeat, out outActor);
				_merchants.Add(new Merchant
				{
					Me = outActor,
					MeatPos = outMeat,
					Timer = World.Random.Next(_meatTimer)
				});
			}
			if (FindOpenPosition(out outStall, null, 5))
			{
				CreateMarketStall(2, "boar", null, outStall, out outMeat, out outActor);
				_merchants.Add(new Merchant
				{
					Me = outActor,
					MeatPos = outMeat,
					Timer = World.Random.Next(_meatTimer)
				});
			}
			if (FindOpenPosition(out outStall, null, 5))
			{
				CreateMarketStall(2, "ferret", null, outStall, out outMeat, out outActor);
				_merchants.Add(new Merchant
				{
					Me = outActor,
					MeatPos = outMeat,
					Timer = World.Random.Next(_meatTimer)
				});
			}
			// The gates keep both boars below difficulty 1.2 and drop to one boar from 1.8. Below
			// 1.2 all ten stalls are attempted.
			if (FindOpenPosition(out outStall, null, 5) && difficulty < 1.2f)
			{
				CreateMarketStall(2, "ferret", null, outStall, out outMeat, out outActor);
				_merchants.Add(new Merchant
				{
					Me = outActor,
					MeatPos = outMeat,
					Timer = World.Random.Next(_meatTimer)
				});
			}
			if (FindOpenPosition(out outStall, null, 5) && difficulty < 1.4f)
			{
				CreateMarketStall(2, "mole", null, outStall, out outMeat, out outActor);
				_merchants.Add(new Merchant
				{
					Me = outActor,
					MeatPos = outMeat,
					Timer = World.Random.Next(_meatTimer)
				});
			}
			if (FindOpenPosition(out outStall, null, 5))
			{
				CreateMarketStall(2, "mole", null, outStall, out outMeat, out outActor);
				_merchants.Add(new Merchant
				{
					Me = outActor,
					MeatPos = outMeat,
					Timer = World.Random.Next(_meatTimer)
				});
			}
			if (FindOpenPosition(out outStall, null, 5) && difficulty < 1.6f)
			{
				CreateMarketStall(2, "squirrel", null, outStall, out outMeat, out outActor);
				_merchants.Add(new Merchant
				{
					Me = outActor,
					MeatPos = outMeat,
					Timer = World.Random.Next(_meatTimer)
				});
			}
			if (FindOpenPosition(out outStall, null, 5))
			{
				CreateMarketStall(2, "squirrel", null, outStall, out outMeat, out outActor);
				_merchants.Add(new Merchant
				{
					Me = outActor,
					MeatPos = outMeat,
					Timer = World.Random.Next(_meatTimer)
				});
			}
			if (FindOpenPosition(out outStall, null, 5))
			{
				CreateMarketStall(2, "squirrel", null, outStall, out outMeat, out outActor);
				_merchants.Add(new Merchant
				{
					Me = outActor,
					MeatPos = outMeat,
					Timer = World.Random.Next(_meatTimer)
				});
			}
			if (FindOpenPosition(out outStall, null, 5))
			{
				CreateMarketStall(2, "squirrel", null, outStall, out outMeat, out outActor);
				_merchants.Add(new Merchant
				{
					Me = outActor,
					MeatPos = outMeat,
					Timer = World.Random.Next(_meatTimer)
				});
			}

			// This needs at least one stall to have been placed, because _merchants[0] is read
			// directly.
			World.SpawnPositions[0] = _merchants[0].MeatPos;

			//find player spawn
			Point2 center = World.SpawnPositions[0];

			Actor commander = SpawnCommanderAtPosition(0, World.GetWorldPosition(center), true);


			// spawn chameleons near player
			for (int i = 0; i < _startingChameleons; i++)
			{
				// Just use player commander game position
				CreateAndSpawnActor("chameleon", 0, _playerArmy.Commander.GridPosition, null);
			}
		}

		public override void Update(FInt dt)
		{

			base.Update(dt);
			ObjectivesPrimary[0].UpdateTitle();
			ShowObjectiveHUDTimer(Localization.Get(ArmadaData.LocString.Mission_Objective_Survive), _session.MatchTime, 350, _survivalTime, true);

			// Spawn waves
			WaveTimer -= dt;
			// Adding the period instead of assigning it carries any overshoot from a long frame
			// into the next wave.
			if (WaveTimer <= 0)
			{
				WaveTimer += _waveTime;

				// Make sure at least one player-ish Actor is left
				List<Actor> rebelsLeft = World.EntityActors.Where(s => s.PlayerIndex == 2).ToList();
				// Waves spawn and the rally is set only while player 2 still has actors; the timer
				// resets either way.
				if (rebelsLeft.Count > 0)
				{
					Actor rallyTarget = rebelsLeft.ElementAt(World.Random.Next(rebelsLeft.Count()));
					foreach (Actor lizard in World.EntityActors.Where(a => a.PlayerIndex == 1))
					{
						lizard.RallyPosition = rallyTarget.WorldPosition;
						lizard.RallyPositionChanged = true;
					}

					// Wave logic
					int waveIndex = (int)(_session.MatchTime / _waveIncreaseTime);
					// Difficulty below 1 is pulled halfway towards 1: 0.5 becomes 0.75.
					FInt adjustedDifficulty = difficulty >= 1f ? difficulty : (1 + difficulty) / 2;
					// 3 important factors:
					//    wave count
					//    time
					//    difficulty
					int count = FInt.Min((0.5f + adjustedDifficulty / 2) * waveIndex * 60 + 60, 180 + FInt.Max(-60, (difficulty * difficulty - 1) * 140)).IntValue;
					List<Structure> wave = SpawnDefensiveStructuresAnywhere(1, count,
						Waves[Math.Min(waveIndex, Waves.Count - 1)]
							.Select(w => StructureData.GetData(w))
							.ToList(),
						false,
						true
					);

					foreach (Structure structure in wave)
					{
						// Each new structure starts 5 short of its build time, so it finishes
						// shortly after spawning instead of appearing complete.
						structure.BuildProgress = structure.GetData().BuildTime - 5;
					}
				}

				// The cue is skipped for the wave spawned at match start.
				if (_session.MatchTime > 5)
				{
					Singleton<AudioManager>.Use.PlayCue("event:/sfx/story/general/enemy_spawn");
				}
			}

			// Refresh food pickups
			foreach (Merchant merchant in _merchants)
			{
				if (merchant.Me.Alive)
				{
					if (merchant.Meat == null || !merchant.Meat.Alive)
					{
						merchant.Timer -= dt;
						if (merchant.Timer <= 0 && World.GetStructure(merchant.MeatPos) == null)
						{
							// The respawn delay shrinks with difficulty above 1 and never exceeds
							// 30. At difficulty 2 it is 30 / 2 = 15; at 0.5 it is 60, capped to
							// 30.
							merchant.Timer = FInt.Min(_meatTimer, _meatTimer / difficulty);
							merchant.Meat = new Structure();
							merchant.Meat.OnCreate(World, StructureData.GetData("food_pickup"), 0, merchant.MeatPos, true);
							merchant.Meat.Spawn();
							merchant.Meat.IsObjective = true;
							World.Particles.CreateSystem("unitspawnemitter", Microsoft.Xna.Framework.Vector3.Zero, 0f, 0f, null, Microsoft.Xna.Framework.Vector3.Zero, merchant.Meat, true, false);
							World.Particles.CreateSystem("meatcollectionemitter", Microsoft.Xna.Framework.Vector3.Zero, 0f, 0f, null, Microsoft.Xna.Framework.Vector3.Zero, merchant.Meat, true, false);
						}
					}
				}
			}
		}

		private void OnHarvest(object sender, FInt amt)
		{
			_foodCollected += amt;
			ObjectivesSecondary[0].UpdateTitle();
		}

		protected override void OnUnitDeath(object sender, Buildable unit)
		{
			base.OnUnitDeath(sender, unit);

			if (_merchants.Exists(m => m.Me == unit))
			{
				Singleton<AudioManager>.Use.PlayCue("event:/sfx/story/general/objective_setback");
			}
		}
		#region Eval and Exec

		protected Script.ObjectiveState Eval_ProtectMerchants(FInt dt)
		{
			// Failure comes first, so losing every merchant fails even after 360 seconds. An empty
			// merchant list also fails, because Any returns false.
			if (!_merchants.Any(m => m.Me.Alive))
			{
				return Script.ObjectiveState.Failed;
			}
			if (_session.MatchTime < _survivalTime)
			{
				return Script.ObjectiveState.InProgress;
			}
			return Script.ObjectiveState.Completed;
		}

		protected void Exec_ProtectMerchants(Script.ObjectiveState objectiveState)
		{
			// The session ends on either outcome. Completion passes 0 to GameResult, and any other
			// state passes 1.
			var result = new GameResult(objectiveState == Script.ObjectiveState.Completed ? 0 : 1, World.Factions);
			EndSession(result);
		}

		protected Script.ObjectiveState Eval_Secondary(FInt dt)
		{
			// This objective never fails on its own. It stays in progress until 2500 food is
			// reached.
			if (_foodCollected >= _foodCollection)
			{
				return Script.ObjectiveState.Completed;
			}
			return Script.ObjectiveState.InProgress;
		}

		protected void Exec_Secondary(Script.ObjectiveState objectiveState)
		{
			Singleton<AudioManager>.Use.PlayCue(objectiveState == Script.ObjectiveState.Completed ? "event:/sfx/story/general/heroic_complete" : "event:/sfx/story/general/heroic_failed");
			if (objectiveState == Script.ObjectiveState.Completed)
			{
				CompleteHeroic(AchievementsManager.AchievementType.Hopper_m05);
			}
		}
		#endregion

		public override int GetSkirmishMusicTier(Faction audioSourceFaction)
		{
			// The tier rises every 90 seconds after the first 90 and is clamped to 1 to 3. At 0 s
			// the cast truncates -1 to -1, giving 0, clamped to 1. At 200 s (int)1.22 + 1 gives 2.
			// At 270 s it gives 3.
			return ArmadaMathHelper.Clamp((int)((_session.MatchTime - 90) / 90) + 1, 1, 3);
		}
	}

}
