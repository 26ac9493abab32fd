/*
 * Runs a mission whose primary goal is destroying enemy gristmills and whose heroic goal counts
 * enemy units killed by other non-player units. StartOnce turns on starvation for every faction,
 * scales the spawn by difficulty, and adds recruits and defences for factions 1 to 3. OnUnitDeath
 * sorts each qualifying death by the killer's side and feeds the count shown in the secondary
 * objective title.
 */
using System;
using System.Collections.Generic;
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
	public class Quartermaster_m05 : MissionScript
	{
		/// <summary>
		/// Number of kills by non-player units needed for the heroic objective; it is also
		/// formatted into the objective title.
		/// </summary>
		private int _enemiesToKill = 60;

		/// <summary>
		/// Counts deaths of non-player, non-commander units whose killer is not player 0; the
		/// secondary title displays this value.
		/// </summary>
		private int _killsByEnemies = 0;
		private int _killsByPlayer = 0;

		public Quartermaster_m05()
: base()
		{
			//Create the objectives
			this.AddPrimaryObjective(Localization.Get(ArmadaData.LocString.Mission_Objective_DestroyEnemyGristmills), null, Eval_DestroyHQs, Exec_DestroyHQs);
			this.AddSecondaryObjective(Localization.Format(ArmadaData.LocString.Mission_Objective_QM_m05_heroic, _enemiesToKill.ToString()), (state) => _killsByEnemies.ToString(), Eval_StarveAllEnemies, Exec_StarveAllEnemies);
		}

		public override void OnSessionEnded(Object sender, GameResult result)
		{
			if(result.GetLocalWinState() == GameResult.WinState.WIN)
			{
				StoryModeWin();
			}

			base.OnSessionEnded(sender, result);
		}

		public override void StartOnce(SessionDescription description)
		{
			base.StartOnce(description);
			
			//More food than normal
			_playerArmy.Food = 60;

			foreach(var faction in World.Factions.Values)
			{
				// Every faction, including the player's, can starve.
				faction.StarvationEnabled = true;
			}

			// Entry 0 is the reciprocal of the factor used for entries 1 to 3. At difficulty 1
			// every entry is 1; at difficulty 2, entry 0 is 2/3 and the others are 1.5.
			var difficultyDict = new SortedDictionary<int, FInt>
			{
				{0, 1 / ((FInt)0.5 + difficulty / 2)},
                {1, (FInt)0.5 + difficulty / 2},
                {2, (FInt)0.5 + difficulty / 2},
                {3, (FInt)0.5 + difficulty / 2},
			};
			FullScaledSpawn(description, difficultyDict);
			
			AddCampfireRecruits(new List<Tuple<int, string>>
			{
				new Tuple<int, string>(1, "falcon"),
				new Tuple<int, string>(1, "falcon"),
				new Tuple<int, string>(1, "skunk"),
				new Tuple<int, string>(1, "skunk"),
			});

			//Spawn some towers
			SpawnDefensiveStructuresInTerritory(1, 120, new List<StructureData>(){StructureData.GetData("structure_balloon")}, false, true);
			SpawnDefensiveStructuresInTerritory(3, 120, new List<StructureData>(){StructureData.GetData("structure_machinegun")}, false, true);

			//Spawn mines
			SpawnDefensiveStructuresInTerritory(2, 120, new List<StructureData>(){StructureData.GetData("structure_landmine")}, false, true);
		}
		
		/// <summary>
		/// This never reports failure, so the heroic objective stays open until the kill count is
		/// reached.
		/// </summary>
		private ObjectiveState Eval_StarveAllEnemies(FInt dt)
		{
			if(_killsByEnemies >= _enemiesToKill)
			{
				return ObjectiveState.Completed;
			}

			return ObjectiveState.InProgress;
		}

		protected void Exec_StarveAllEnemies(ObjectiveState objectiveState)
		{
			Singleton<AudioManager>.Use.PlayCue(objectiveState == ObjectiveState.Completed ? "event:/sfx/story/general/heroic_complete" : "event:/sfx/story/general/heroic_failed");
			if(objectiveState == ObjectiveState.Completed)
			{
				CompleteHeroic(AchievementsManager.AchievementType.Quartermaster_m05);
			}
		}

		protected override void OnUnitDeath(Object sender, Buildable unit)
		{
			base.OnUnitDeath(sender, unit);

			GameplayEntity killer = sender as GameplayEntity;
			// A death is ignored if the sender is not a GameplayEntity, if the dead unit is its
			// faction's commander, or if it belongs to player 0.
			if(killer != null && unit != unit.Faction.Commander && unit.PlayerIndex != 0)
			{
				if(killer.PlayerIndex == 0)
				{
					_killsByPlayer += 1;
				}
				else
				{
					_killsByEnemies += 1;
				}

				// Refreshed after every counted kill so the title shows the current count.
				ObjectivesSecondary[0].UpdateTitle();
			}
		}
	}
}
