/*
 * Runs a story mission whose primary objective is destroying the enemy gristmills, with a heroic
 * objective for owning _millsRequired gristmills. StartOnce scales both factions by difficulty,
 * puts four machinegun structures around each enemy gristmill, spawns further defences and places
 * recruitable animals near the player's spawn. Update recounts the living spawned defences,
 * toggles group help and times the farm reminder. OnBuild checks build milestones and picks a
 * voice line. That choice is gated by _attackReminderTimer, which Update counts down and
 * OnUnitDeath resets when an enemy structure falls.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using ArmadaData;

namespace Armada.Scripts
{
	public class Bellafide_m04 : MissionScript
	{
		private const int _netWorthRequired = 3000;
		/// <summary>
		/// The defences returned by SpawnDefensiveStructuresAnywhere; Update recounts how many are
		/// alive and not being removed.
		/// </summary>
		private List<Structure> _defense;
		private int _structuresAlive;
		public FInt WaveTimer;
		public bool WaveGather;
		public FInt BuildTimer;
		private List<Mineral> _neutrals;
		private const int _millsRequired = 6;
		private FInt _survivalTime = 360;
		public FInt PatrolTimer = 0;
		private FInt _waveTime = 30;
		private FInt _farmReminderTimer = 60;
		private FInt _attackReminderTimer = 60;

		public Bellafide_m04()
		{
			AddPrimaryObjective(Localization.Get(LocString.Mission_Objective_DestroyEnemyGristmills), null, Eval_DestroyHQs, Exec_DestroyHQs, false);
			// The title shows gristmills as a count over 6, for example "4/6", and returns null
			// once completed.
			AddSecondaryObjective(Localization.Format(LocString.Mission_Objective_BF_m04_heroic, new string[] { _millsRequired.ToString() }), (s) => { return s == Script.ObjectiveState.Completed ? (string)null : _playerArmy.Gristmills.Count + "/" + _millsRequired; }, Eval_Secondary, Exec_Secondary, false);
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
			World.Events.BuildStructureEvents.Listen(OnBuild);
		}

		public override void StartOnce(SessionDescription description)
		{
			base.StartOnce(description);

			// The enemy scale never drops below 0.5. Enemy food is (difficulty − 1) × 200 and
			// never negative: 0 at difficulty 1, 200 at difficulty 2.
			SortedDictionary<int, FInt> factionIDToScale = new SortedDictionary<int, FInt>() { { 0, 1 / difficulty }, { 1, FInt.Max(0.5, difficulty) } };
			FullScaledSpawn(description, factionIDToScale);
			World.Factions[1].Food = FInt.Max(0, difficulty - 1) * 200;
			List<Structure> mills = World.EntityStructures.Where(s => s.PlayerIndex == 1 && s.GetData() == DataSet.Active.GristmillData).ToList();
			foreach (Structure mill in mills)
			{
				// Each enemy gristmill gets four machineguns at fixed offsets. A mill at (10,10)
				// gets them at (14,14), (14,7), (7,14) and (7,7).
				SpawnDefender(mill.GridPosition, new Point2(4, 4));
				SpawnDefender(mill.GridPosition, new Point2(4, -3));
				SpawnDefender(mill.GridPosition, new Point2(-3, 4));
				SpawnDefender(mill.GridPosition, new Point2(-3, -3));
			}

			// Keeps only minerals with no structure on their cell.
			_neutrals = World.EntityMinerals.Where(m => World.GetStructure(m.GridPosition) == null).ToList();

			SpawnDefensiveStructuresInTerritory(1, 180, new List<StructureData>() { StructureData.GetData("warren_owl") }, false);
			// The count argument grows with difficulty: 360 at difficulty 1 and 720 at difficulty
			// 2.
			_defense = SpawnDefensiveStructuresAnywhere(1, (360 * difficulty).IntValue, new List<StructureData>() { StructureData.GetData("structure_machinegun") }, true);
			_structuresAlive = _defense.Count;

			// tutorial
			if (difficulty <= 1)
			{
				// Up to difficulty 1 a boar is placed three cells from the player's spawn; above
				// that, a squirrel is placed there instead.
				Actor boar = CreateAndSpawnActor("boar", -1, World.SpawnPositions[0] + new Point2(3, -3));
				boar?.MakeRecruitable();
			}
			else
			{
				Actor squirrel = CreateAndSpawnActor("squirrel", -1, World.SpawnPositions[0] + new Point2(3, -3));
				squirrel.MakeRecruitable();
			}

			// Up to difficulty 1.5 a ferret and a squirrel are added on the other side of the
			// spawn; above that, only a ferret.
			if (difficulty <= 1.5)
			{
				Actor boar = CreateAndSpawnActor("ferret", -1, World.SpawnPositions[0] + new Point2(-4, 3));
				boar.MakeRecruitable();
				Actor squirrel = CreateAndSpawnActor("squirrel", -1, World.SpawnPositions[0] + new Point2(-3, 3));
				squirrel.MakeRecruitable();
			}
			else
			{
				Actor ferret = CreateAndSpawnActor("ferret", -1, World.SpawnPositions[0] + new Point2(-4, 3));
				ferret.MakeRecruitable();
			}
		_playerArmy.Commander.VoiceOver.Speak(LocString.BF_VO_Mission04_Spawn, DialogType.PersistentQuest, showTime: 9);
	}

		private void SpawnDefender(Point2 pos, Point2 offset)
		{
			Point2 p = pos + offset;
			SpawnStructure("structure_machinegun", p, 1, true, true);
		}

		public override void Update(FInt dt)
		{
			base.Update(dt);

			// Keeps the commander silent for the first five seconds of match time.
			_playerArmy.Commander.VoiceOver.SuppressSpeech(_session.MatchTime < 5);
			_structuresAlive = 0;
			foreach (Structure husk in _defense)
			{
				if (husk.Alive && !husk.IsRemoving())
				{
					_structuresAlive++;
				}
			}

			ObjectivesPrimary[0].UpdateTitle();
			ObjectivesSecondary[0].UpdateTitle();

			if (!IsStarving(0))
			{
				// Group help turns on once the player has any production structure with units.
				// This branch only sets it true; it goes false only while the player is starving.
				var productionStructures = _playerArmy.DeckStats.Where(v => v.Key.GetBehavior<BehaviorDataProduction>() != null && v.Value.UnitCount > 0);
				if (productionStructures.Count() > 0)
				{
					ShowGroupHelp = true;
				}
			}
			else
			{
				ShowGroupHelp = false;
			}

			// The farm reminder only runs while farms are available and the player has fewer than
			// 8. It repeats every 60 s, and OnBuild restarts the count when a farm is built.
			if (_playerArmy.HasAvailableFarms && _playerArmy.Farms.Count < 8)
			{
				_farmReminderTimer -= dt;
				if (_farmReminderTimer <= 0)
				{
					_playerArmy.Commander.VoiceOver.Speak(LocString.BF_VO_Mission04_FarmReminder, DialogType.PersistentQuest, 8);
					_farmReminderTimer = 60;
				}
			}

			if (_attackReminderTimer > 0)
			{
				_attackReminderTimer -= dt;
			}
		}

		protected ObjectiveState Eval_Secondary(FInt dt)
		{
			if (_playerArmy.Gristmills.Count >= _millsRequired)
			{
				return ObjectiveState.Completed;
			}

			return ObjectiveState.InProgress;
		}

		protected void Exec_Secondary(ObjectiveState objectiveState)
		{
			Singleton<AudioManager>.Use.PlayCue(objectiveState == ObjectiveState.Completed ? "event:/sfx/story/general/heroic_complete" : "event:/sfx/story/general/heroic_failed", 1, 0, 1);
			if (objectiveState == ObjectiveState.Completed)
			{
				CompleteHeroic(AchievementsManager.AchievementType.Bellafide_m04);
			}
		}

		protected override void OnUnitDeath(object sender, Buildable unit)
		{
			base.OnUnitDeath(sender, unit);
			if (unit.PlayerIndex != 0 && unit is Structure)
			{
				// Any enemy structure loss holds back the attack voice line in OnBuild for 30 s.
				_attackReminderTimer = 30;
			}
		}

		private void OnBuild(object sender, Structure built)
		{
			if (built.PlayerIndex == 0)
			{
				bool completed = false;
				var producers = _playerArmy.DeckStats.Where(v => v.Key.GetBehavior<BehaviorDataProduction>() != null);
				// True when the production structures' summed MaxSupply × ProductionCost or
				// UnitCount × ProductionCost exceeds 360. For example, two producers with
				// MaxSupply 3 and cost 70 give 420.
				bool warrenOwlPresent = (producers.Sum(v => v.Value.MaxSupply * v.Key.ProductionCost) > 360 || producers.Sum(v => v.Value.UnitCount * v.Key.ProductionCost) > 360);
				// A milestone is reached at 8 farms, at 6 machineguns, or when production
				// MaxSupply × cost passes 600. Any other build never triggers a line.
				if (built.GetData() == DataSet.Active.FarmData)
				{
					_farmReminderTimer = 60;
					if (_playerArmy.Farms.Count >= 8)
					{
						completed = true;
					}
				}
				else if (built.GetData().GetName() == "structure_machinegun")
				{
					if (_playerArmy.DeckStats[built.GetData()].UnitCount >= 6)
					{
						completed = true;
					}
				}
				else if (built.GetData().GetBehavior<BehaviorDataProduction>() != null)
				{
					if (producers.Sum(v => v.Value.MaxSupply * v.Key.ProductionCost) > 600)
					{
						completed = true;
					}
				}

				if (completed)
				{
					// Players who have reached a milestone without enough production are told to
					// build warrens first. Otherwise they are told to attack, but only once no
					// enemy structure has died in the last 30 s.
					if (warrenOwlPresent == false)
					{
						_playerArmy.Commander.VoiceOver.Speak(LocString.BF_VO_Mission04_BuildWarrens, DialogType.PersistentQuest, 8);
					}
					else if (_attackReminderTimer <= 0)
					{
						_playerArmy.Commander.VoiceOver.Speak(LocString.BF_VO_Mission04_Attack, DialogType.PersistentQuest, 8);
					}
				}
			}
		}
	}
}
