/*
 * Runs a story mission in which the player, as faction 0, must wipe out faction 1 while meat
 * pickups respawn at market stalls, with a heroic goal of winning within six minutes. StartOnce
 * builds the map: a warren base, a prison camp, and up to 25 stalls, each stored as a Merchant.
 * Update then counts down each Merchant's timer and recreates its food_pickup structure when the
 * pickup is gone. Eval_DestroyHQs decides defeat or victory. EvalDontDie reads _session.Results,
 * so the heroic goal can only complete once the session has a winner.
 */
using ArmadaData;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Armada.Scripts
{
	public class Hopper_m04 : MissionScript
	{
		private int _defendingTeam;
		private List<ArmadaData.Point2> _patrolPoints = new List<ArmadaData.Point2>();

		private List<Structure> _meat = new List<Structure>();
		private int _meatStolen = 0;
		/// <summary>
		/// Delay before a taken pickup returns, in the same units as dt. It is also the exclusive
		/// upper bound of the random first delay for squirrel and mole stalls.
		/// </summary>
		private int _meatRefreshTime = 180;
		private List<Merchant> _merchants = new List<Merchant>();
		private StructureData _meatData;

		private const int _finishInMinutes = 6;
		/// <summary>
		/// Heroic deadline in match seconds: 6 * 60 = 360.
		/// </summary>
		private const int _finishInSeconds = _finishInMinutes * 60;

		public Hopper_m04()
		{
			_meatData = StructureData.GetData("food_pickup");

			AddPrimaryObjective(
				Localization.Get(ArmadaData.LocString.Mission_Objective_HR_m04),
				null,
				Eval_DestroyHQs, Exec_DestroyHQs);

			// The title shows the remaining time until the objective fails, then a fixed failure
			// text. UpdateTitle in Update and OnHarvest keeps the countdown current.
			AddSecondaryObjective(
				Localization.Format(ArmadaData.LocString.Mission_Objective_HR_m04_heroic, _finishInMinutes.ToString()),
				state => (state == Script.ObjectiveState.Failed ? Localization.Get(ArmadaData.LocString.Mission_Failed) : (string.Empty + GetTimerString(_finishInSeconds - _session.MatchTime))),
				EvalDontDie, ExecDontDie);

			Rules.Add(new Rule(Localization.Get(ArmadaData.LocString.Mission_Rule_WaterHeals)));
			Rules.Add(new Rule(Localization.Get(ArmadaData.LocString.Mission_Rule_CantCaptureGristmills)));
			Rules.Add(new Rule(Localization.Get(ArmadaData.LocString.Mission_Rule_MeatPickups)));
		}

		public override void OnSessionEnded(object sender, GameResult result)
		{
			// The story win is recorded before the base handler runs.
			if(result.GetLocalWinState() == GameResult.WinState.WIN){
				StoryModeWin();
			}
			base.OnSessionEnded(sender, result);
		}

		public override void PostLoad(Session session, World world)
		{
			base.PostLoad(session, world);
			// Harvest events from every source reach OnHarvest, which filters them by structure
			// data.
			world.Events.HarvestEvent.Listen(OnHarvest);
		}

		public override void StartOnce(SessionDescription description)
		{
			base.StartOnce(description);

			// The player cannot build gristmills or starve here, so food comes only from meat
			// pickups.
			_playerArmy.CanBuildGristmills = false;
			_playerArmy.StarvationEnabled = false;
			WaterHeals = true;

			foreach (Faction faction in World.Factions.Values)
			{
				faction.WaterHeals = true;
			}
			// Tier 1's multiplier is difficulty squared, floored at 0.5: difficulty 0.5 gives
			// 0.25, raised to 0.5; difficulty 1.2 gives 1.44.
			var upgradeTiers = new SortedDictionary<int, FInt>()
					{
						{ 0, 1 }, // player and commander
						{ 1, FInt.Max(0.5f, difficulty * difficulty) }, // lizard
						{ 2, 1 }, // chicken
					};
			FullScaledSpawn(description, upgradeTiers);


			Point2 structureSpawnPosition;
			// The four warrens sit on a 2x2 grid at offsets 1 and 3 inside the area this call
			// reports open.
			if (FindOpenPosition(out structureSpawnPosition, new List<int> { 1 }, 6))
			{
				SpawnStructure("warren_lizard", structureSpawnPosition + new Point2(1, 1), 0, true, true, null , true);
				SpawnStructure("warren_lizard", structureSpawnPosition + new Point2(3, 1), 0, true, true, null, true);
				// Below difficulty 1.4 one lizard warren becomes a chameleon warren.
				if (difficulty < 1.4f)
				{
					SpawnStructure("warren_chameleon", structureSpawnPosition + new Point2(1, 3), 0, true, true, null, true);
				}
				else
				{
					SpawnStructure("warren_lizard", structureSpawnPosition + new Point2(1, 3), 0, true, true, null, true);
				}
				SpawnStructure("warren_fox", structureSpawnPosition + new Point2(3, 3), 0, true, true, null, true);
			}
			// This runs even when no open position was found, so the spawn point and commander
			// then use whatever value the out parameter holds.
			World.SpawnPositions[0] = structureSpawnPosition + new Point2(3, 3);
			SpawnCommanderAtPosition(0, World.GetWorldPosition(structureSpawnPosition), true);

			// The returned points start the patrol list, and every stall centre placed below is
			// appended to it.
			_patrolPoints = CreatePrisonCampAnywhere(0, 2, World.SpawnPositions[0] + new Point2(3, 3), 10,
				new List<Tuple<int, ActorData>> {
					new Tuple<int, ActorData>(3, ActorData.GetData("chameleon")),
					new Tuple<int, ActorData>(3, ActorData.GetData("chameleon")),
					new Tuple<int, ActorData>(3, ActorData.GetData("chameleon")),

				},
				new List<BuildableData> {
					ActorData.GetData("skunk"),
					ActorData.GetData("skunk"),
					ActorData.GetData("skunk"),
				}
				);


			Point2 outMeat;
			Actor outActor;
			Point2 center = Point2.Zero;
			// Each attempt may fail to find room, so up to 10 squirrel stalls appear, not exactly
			// 10.
			for (int i = 0; i < 10; i++)
			{
				if (FindOpenPosition(out center, World.SpawnPositions[0], 8, 5))
				{ //grid square locations
					CreateMarketStall(2, "squirrel", null, center, out outMeat, out outActor);
					_patrolPoints.Add(center);
					_merchants.Add(new Merchant
					{
						Me = outActor,
						MeatPos = outMeat,
						Timer = World.Random.Next(_meatRefreshTime)
					});
				}
			}
			for (int j = 0; j < 10; j++)
			{
				if (FindOpenPosition(out center, World.SpawnPositions[0], 8, 5))
				{ //grid square locations
					CreateMarketStall(2, "mole", null, center, out outMeat, out outActor);
					_patrolPoints.Add(center);
					_merchants.Add(new Merchant
					{
						Me = outActor,
						MeatPos = outMeat,
						Timer = World.Random.Next(_meatRefreshTime),
					});
				}
			}
			// Ferret stalls search a wider radius and start with timer 0, so their meat appears on
			// the first Update.
			for (int k = 0; k < 5; k++)
			{
				if (FindOpenPosition(out center, World.SpawnPositions[0], 12, 5))
				{ //grid square locations
					CreateMarketStall(2, "ferret", null, center, out outMeat, out outActor);
					_patrolPoints.Add(center);
					_merchants.Add(new Merchant
					{
						Me = outActor,
						MeatPos = outMeat,
						Timer = 0,
					});
				}
			}

			// Team 1 is given sight of the player's spawn point.
			World.Teams[1].Visibility.SetVisible(World.SpawnPositions[0]);

			(_playerArmy.Commander.VoiceOver as ActorVOCommander).SuppressProductionBlocked = true;

		}

		public override void Update(FInt dt)
		{
			base.Update(dt);

			this.ObjectivesSecondary[0].UpdateTitle();
			// The timer shows only while the heroic goal is in progress. Every other state passes
			// zeros to clear it.
			if (ObjectivesSecondary[0].State == Script.ObjectiveState.InProgress)
			{
				ShowObjectiveHUDTimer(Localization.Get(ArmadaData.LocString.Mission_Objective_Heroic), _session.MatchTime, 350, _finishInSeconds);
			}
			else if (ObjectivesSecondary[0].State == Script.ObjectiveState.Completed || ObjectivesSecondary[0].State == Script.ObjectiveState.Failed)
			{
				// once objective is completed, remove counter
				ShowObjectiveHUDTimer(Localization.Get(ArmadaData.LocString.Mission_Objective_Heroic), 0, 0,0);
			}
			else
			{
				ShowObjectiveHUDTimer(Localization.Get(ArmadaData.LocString.Mission_Objective_Heroic), 0, 0,0);
			}

			// Dead merchants stop producing pickups. A timer counts down only while its pickup is
			// missing or dead.
			foreach (Merchant merchant in _merchants)
			{
				if (merchant.Me.Alive)
				{
					if (merchant.Meat == null || !merchant.Meat.Alive)
					{
						merchant.Timer -= dt;
						// Requiring an empty tile keeps a new pickup from stacking on another
						// structure. When the tile is blocked, the timer stays at or below zero
						// and retries on each update.
						if (merchant.Timer <= 0 && World.GetStructure(merchant.MeatPos) == null)
						{
							merchant.Timer = _meatRefreshTime;
							merchant.Meat = new Structure();
							merchant.Meat.OnCreate(World, _meatData, 0, merchant.MeatPos, true);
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
			var meat = sender as Structure;
			// Only harvests from food_pickup structures are counted. Other harvest senders are
			// ignored.
			if (meat != null && meat.GetData() == _meatData)
			{
				_meatStolen++;
				ObjectivesSecondary[0].UpdateTitle();
			}
		}

		protected override void OnUnitDeath(object sender, Buildable unit)
		{
			base.OnUnitDeath(sender, unit);

			// The setback cue plays only for merchants' own actors, not for their pickups.
			if (_merchants.Exists(m => m.Me == unit))
			{
				Singleton<AudioManager>.Use.PlayCue("event:/sfx/story/general/objective_setback");
			}
		}

		#region Eval and Exec

		/// <summary>
		/// The player survives while holding any non-refinery structure with a Production
		/// behaviour, or any actor that is not a commander; a lone commander counts as defeat.
		/// Faction index 1 dies once it has no finished, living gristmill or campfire. The loop at
		/// the end takes the team of the first living faction among indices 0 and 1 and stays in
		/// progress only if the other differs. Example: faction 0 alive and faction 1 dead gives
		/// Completed.
		/// </summary>
		protected override Script.ObjectiveState Eval_DestroyHQs(FInt dt)
		{
			bool playerLives = false;
			foreach (Structure structure in World.EntityStructures)
			{
				if (structure.PlayerIndex == 0 && !structure.GetData().Refinery && structure.GetBehavior<Armada.Behaviors.Production>() != null)
				{
					playerLives = true;
					break;
				}
			}
			if (!playerLives)
			{
				foreach (Actor actor in World.EntityActors)
				{
					if (actor.PlayerIndex == 0 && !actor.GetData().IsCommander)
					{
						playerLives = true;
						break;
					}
				}
			}

			if (!playerLives)
			{
				_playerArmy.Die();
				return Script.ObjectiveState.Failed;
			}

			// Make sure there's a grist mill/camp ground around for at least one living player
			for (int i = 1; i < 2; ++i)
			{
				//the enemies can always necro their way out if something is still alive in the faction
				Faction currPlayer = World.Factions.Values.ElementAt(i);
				if (!World.EntityStructures.Any(a =>
				{
					if (a.GetData() == DataSet.Active.GristmillData || a.GetData() == DataSet.Active.CampfireData)
					{
						return a.Faction == currPlayer && a.BuildProgress >= a.GetData().BuildTime && a.Alive;
					}
					return false;
				}))
				{
					currPlayer.Die();
				}
			}

			// When all opponents are defeated, the player is declared the winner
			int livingTeams = 0;
			int validTeam = 0;
			for (int i = 0; i < 2; ++i)
			{
				Faction currPlayer = World.Factions.Values.ElementAt(i);
				if (currPlayer.Alive)
				{
					if (livingTeams == 0)
					{
						validTeam = currPlayer.Team;
					}
					++livingTeams;
					if (currPlayer.Team != validTeam)
					{
						return Script.ObjectiveState.InProgress;
					}
				}
			}

			return Script.ObjectiveState.Completed;
		}

		/// <summary>
		/// The failure checks run first, so a win after 360 seconds, or one with the commander
		/// dead, still counts as Failed.
		/// </summary>
		protected Script.ObjectiveState EvalDontDie(FInt dt)
		{
			if (!_playerArmy.Commander.Alive)
			{
				return Script.ObjectiveState.Failed;
			}

			if (_session.MatchTime > _finishInSeconds)
			{
				return Script.ObjectiveState.Failed;
			}

			// Completion waits for the session result to name team 0 as the winner.
			if (_session.Results != null && _session.Results.WinningTeam == 0)
			{
				return Script.ObjectiveState.Completed;
			}

			return Script.ObjectiveState.InProgress;
		}

		/// <summary>
		/// The heroic cue plays on both outcomes. Only completion grants the achievement.
		/// </summary>
		protected void ExecDontDie(Script.ObjectiveState objectiveState)
		{
			Singleton<AudioManager>.Use.PlayCue(objectiveState == Script.ObjectiveState.Completed ? "event:/sfx/story/general/heroic_complete" : "event:/sfx/story/general/heroic_failed");
			if (objectiveState == Script.ObjectiveState.Completed)
			{
				CompleteHeroic(AchievementsManager.AchievementType.Hopper_m04);
			}
		}
		#endregion
	}
}
