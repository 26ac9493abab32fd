/*
 * Runs a survival mission in which the player holds out for a fixed time while faction 1 keeps
 * gaining food and turning it into structures. StartOnce builds the map once: player towers,
 * prison camps, two batches of enemy warrens, difficulty-scaled mines and artillery, then an
 * initial rally. Update then drives each tick. It grows faction 1's food, spawns a wave every
 * minute from that food through SpawnWave, and keeps each enemy actor pointed at a target
 * remembered in _targets. OnHarvest, registered in PostLoad, tallies harvested food, and
 * Eval_Secondary fails the heroic objective as soon as any guard dies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ArmadaData;
using Armada.Behaviors;
using Armada.Graphics;
using Armada.Utils;
using Armada;
using GalaxyCSharp;
using Glide;
using Steamworks;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;

namespace Armada.Scripts
{
	public class Quartermaster_m04 : MissionScript
	{
		/// <summary>
		/// Seconds left until the next wave. It starts at zero, so the first Update spawns a wave
		/// at once and then adds _waveTime.
		/// </summary>
		public FInt WaveTimer;
		public bool WaveGather;
		/// <summary>
		/// Running total of food reported by harvest events; OnHarvest adds to it and refreshes the
		/// secondary objective title.
		/// </summary>
		public FInt FoodGathered = FInt.Zero;

		/// <summary>
		/// Length of the survival objective in match seconds; Update starts showing the HUD timer
		/// ten seconds before this.
		/// </summary>
		private FInt _survivalTime = 360;
		public FInt PatrolTimer = FInt.Zero;
		private FInt _waveTime = 60;
		/// <summary>
		/// Remembers the target each enemy actor is heading for, so Update only picks a new random
		/// target when the old one is missing, dead or being removed.
		/// </summary>
		private Dictionary<GameplayEntity, Buildable> _targets = new Dictionary<GameplayEntity, Buildable>();
		/// <summary>
		/// For the first this many match seconds, Update and GetSkirmishMusicTier both force the
		/// music to tier 3.
		/// </summary>
		private int _intenseMusicTime = 20;

		public Quartermaster_m04()
: base()
		{
			//Create the objectives
			this.AddSurvivalObjective(Localization.Get(ArmadaData.LocString.Mission_Objective_Survive), _survivalTime);
			this.AddHiddenObjective(Eval_DestroyPlayerHQs, Exec_DestroyHQs, true);
			this.AddSecondaryObjective(Localization.Get(ArmadaData.LocString.Mission_Objective_QM_m04_heroic), null, Eval_Secondary, Exec_Secondary, false);

			Rules.Add(new Rule(Localization.Get(ArmadaData.LocString.Mission_Rule_AllUnitsSummoned), null));

			_prisonerFaction = 1;
		}

		public override void OnSessionEnded(Object sender, GameResult result)
		{
			if(result.GetLocalWinState() == GameResult.WinState.WIN)
			{
				StoryModeWin();
			}

			base.OnSessionEnded(sender, result);
		}

		public override void PostLoad(Session session, World world)
		{
			base.PostLoad(session, world);
			World.Events.HarvestEvent.Listen(OnHarvest);
		}

		/// <summary>
		/// The later spawns scale with difficulty. The mine amount is 640 × max(0, 2 − difficulty):
		/// 1280 at 0, 640 at 1 and none from 2 up. The artillery amount is 360 / (0.25 + 0.75 ×
		/// difficulty): 1440 at 0, 360 at 1 and about 205 at 2.
		/// </summary>
		public override void StartOnce(SessionDescription description)
		{
			base.StartOnce(description);

			SkirmishMusicTransitions[(int)MusicManager.SkirmishMusicTransition.T0to1] = 0.1f;
			SkirmishMusicTransitions[(int)MusicManager.SkirmishMusicTransition.T1to0] = 0.0f;
			SkirmishMusicTransitions[(int)MusicManager.SkirmishMusicTransition.T1to2] = 0.3f;
			SkirmishMusicTransitions[(int)MusicManager.SkirmishMusicTransition.T2to1] = 0.2f;
			SkirmishMusicTransitions[(int)MusicManager.SkirmishMusicTransition.T2to3] = 0.5f;
			SkirmishMusicTransitions[(int)MusicManager.SkirmishMusicTransition.T3to4] = 0.3f;
			SkirmishMusicTransitions[(int)MusicManager.SkirmishMusicTransition.T4to3] = 0.5f;
			SkirmishMusicTransitions[(int)MusicManager.SkirmishMusicTransition.T4to0] = 0.2f;

			StandardSpawn(description);

			World.Factions[1].InfiniteFood = true;

			//Spawn towers
			SpawnDefensiveStructuresInTerritory(0, 480, new List<StructureData>(){StructureData.GetData("structure_machinegun")}, true, true);

			//Spawn some prisons
			var prisonCamps = World.BasePositions.Where(p => World.GetMineral(p) == null);
			// Every base position with no mineral on it gets a prison camp.
			foreach(var camp in prisonCamps)
			{
				CreatePrisonCamp(camp, ActorData.GetData("badger"), 1, StructureData.GetData("structure_machinegun"), 0);
			}

			World.Factions[1].Food = 60;

			//Spawn some initial turrets
			var warptowers = SpawnDefensiveStructuresAnywhere(1, 180, new List<StructureData>(){StructureData.GetData("warren_toad")}, true, false, null, false);
			// Called twice, so faction 1's warrens are placed in two separate batches of 180.
			warptowers.AddRange(SpawnDefensiveStructuresAnywhere(1, 180, new List<StructureData>(){StructureData.GetData("warren_toad")}, true, false, null, false));
			foreach(var warptower in warptowers)
			{
				var production = warptower.GetBehavior<Production>();
				// Warrens with no production, or a summon kind of production, are reset to zero
				// build progress. The rest produce until CanProduce refuses, so they start
				// stocked.
				if(production == null || (production.Data as BehaviorDataProduction).Summon == true)
				{
					warptower.BuildProgress = 0;
				}
				else
				{
					while(production.CanProduce())
						production.Produce();
				}
			}

			//Spawn mines
			SpawnDefensiveStructuresAnywhere(0, (640 * FInt.Max(0, 2 - difficulty)).IntValue, new List<StructureData>(){StructureData.GetData("structure_landmine")}, true, false, null, true);

			//Spawn longarms
			SpawnDefensiveStructuresInTerritory(0, (360 / ((FInt)0.25 + difficulty * (FInt)0.75)).IntValue, new List<StructureData>(){StructureData.GetData("structure_artillery")}, true, true);

			//Rally all towers
			RallyTroops(1, 0);
			
			Singleton<MusicManager>.Use.PlayScore(MusicManager.ScoreEvents.Skirmish);
		}

		public override void Update(FInt dt)
		{
			base.Update(dt);

			// -1 clears the override once the opening _intenseMusicTime seconds have passed.
			MusicIntensityOverride = _session.MatchTime < _intenseMusicTime ? 3 : -1;
			ShowObjectiveHUDTimer(Localization.Get(ArmadaData.LocString.Mission_Objective_Survive),
				_session.MatchTime, _survivalTime - 10, _survivalTime, true);

			//The rate towers gather food
			FInt growthRate = (_session.MatchTime / 12 + 2);
			// The food rate grows with match time, multiplied by difficulty: at 120 seconds it is
			// 120/12 + 2 = 12, so difficulty 1 adds 12 food per second, and a difficulty of 0
			// would add none.
			World.Factions[1].Food += dt * growthRate * difficulty;
			
			WaveTimer -= dt;
			// Adding _waveTime rather than assigning it keeps any overshoot, so waves stay on a
			// fixed 60-second grid even when dt overruns.
			if(WaveTimer <= 0)
			{
				WaveTimer += _waveTime;
				SpawnWave(1);
			}

			//Send troops to gristmills or giants
			List<Buildable> possibleTargets;
			// Above difficulty 1, enemies go for player gristmills, player structures with build
			// cost exactly 180 and neutral actors with production cost 180. Otherwise they go for
			// any player structure costing at least 60.
			if(difficulty > 1)
			{
				possibleTargets = World.EntityStructures.Where(s => s.PlayerIndex == 0 && s.GetData() == DataSet.Active.GristmillData).ToList<Buildable>();
				possibleTargets.AddRange(World.EntityStructures.Where(s => s.PlayerIndex == 0 && s.GetData().BuildCost == 180).ToList<Buildable>());
				possibleTargets.AddRange(World.EntityActors.Where(a => a.PlayerIndex == -1 && a.GetData().ProductionCost == 180).ToList<Buildable>());
			}
			else
				possibleTargets = World.EntityStructures.Where(s => s.PlayerIndex == 0 && s.GetData().BuildCost >= 60).ToList<Buildable>();
			// With no candidate, rally positions and remembered targets stay as they were.
			if(possibleTargets.Count > 0)
			{
				foreach(var unit in World.Factions[1].RallyableUnits)
				{
					Actor actor = unit as Actor;
					if(actor != null)
					{
						Buildable target;
						// Only actors are retargeted here; other rallyable units keep whatever
						// rally point they already have.
						if(!_targets.TryGetValue(actor, out target) || !target.Alive || target.IsRemoving())
						{
							target = possibleTargets[World.Random.Next(possibleTargets.Count)];
							_targets[actor] = target;
						}
						// The rally position is rewritten every tick, even when the target has not
						// changed.
						actor.RallyPosition = target.WorldPosition;
						actor.RallyPositionChanged = true;
					}
				}
			}
		}

		private void SpawnWave(int playerIndex)
		{
			// The spawn sound is skipped for a wave fired in the first five seconds, which
			// includes the one from the very first Update.
			if(_session.MatchTime > 5)
				Singleton<AudioManager>.Use.PlayCue("event:/sfx/story/general/enemy_spawn");
			Faction faction = World.Factions[playerIndex];

			List<StructureData> structures = new List<StructureData>();
			foreach(var card in faction.Deck.Cards)
			{
				structures.Add(card.Data);
			}

			// A third of the stored food, cast to int, is passed as the amount, so 300 food passes
			// 100. Each structure actually placed then has its build cost taken from the food.
			var newStructures = SpawnDefensiveStructuresAnywhere(playerIndex, (int)faction.Food / 3, structures, true, false);
			foreach(var structure in newStructures)
			{
				faction.Food -= structure.GetData().BuildCost;
			}
		}

		/// <summary>
		/// Points every rallyable unit of playerIndex at one random structure of enemyIndex costing
		/// at least 60. If there is none, it does nothing.
		/// </summary>
		private void RallyTroops(int playerIndex, int enemyIndex)
		{
			Faction faction = World.Factions[playerIndex];

			Buildable rallyPoint = null;
			var possibleTargets = World.EntityStructures.Where(s => s.PlayerIndex == enemyIndex && s.GetData().BuildCost >= 60).ToList<Buildable>();
			if(possibleTargets.Count > 0)
			{
				rallyPoint = possibleTargets[World.Random.Next(possibleTargets.Count)];
			}

			if(rallyPoint != null)
			{
				foreach(var tower in faction.RallyableUnits)
				{
					tower.RallyPosition = rallyPoint.WorldPosition;
					tower.RallyPositionChanged = true;
				}
			}
		}

		private void OnHarvest(Object sender, FInt food)
		{
			FoodGathered += food;
			ObjectivesSecondary[0].UpdateTitle();
		}
		
		protected ObjectiveState Eval_Secondary(FInt dt)
		{
			// A single dead guard fails the heroic objective at once, even if the mission is won
			// later.
			if(_guards.Any(g => g.Alive == false))
			{
				return ObjectiveState.Failed;
			}

			// Completion waits until session results exist and name team 0 as the winner.
			if(_session.Results != null && _session.Results.WinningTeam == 0)
			{
				return ObjectiveState.Completed;
			}

			return ObjectiveState.InProgress;
		}

		protected void Exec_Secondary(ObjectiveState objectiveState)
		{
			Singleton<AudioManager>.Use.PlayCue(objectiveState == ObjectiveState.Completed ? "event:/sfx/story/general/heroic_complete" : "event:/sfx/story/general/heroic_failed");
			if(objectiveState == ObjectiveState.Completed)
			{
				CompleteHeroic(AchievementsManager.AchievementType.Quartermaster_m04);
			}
		}

		public override int GetSkirmishMusicTier(Faction audioSourceFaction)
		{
			if(_session.MatchTime < _intenseMusicTime)
				return 3;
			// After the opening seconds, the tier rises from 1 every 90 seconds past the first 90
			// and is clamped to 1–3. At 200 seconds, (200 − 90)/90 gives 1, plus 1 is tier 2; from
			// 270 seconds it stays at 3.
			return ArmadaMathHelper.Clamp((int)((_session.MatchTime - 90) / 90) + 1, 1, 3);
		}
	}
}
