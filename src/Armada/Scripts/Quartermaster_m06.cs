/*
 * Runs a mission in which player 0 starts from four campfires against three enemy factions that
 * may build anywhere, and wins by reaching a kill total. StartOnce places the campfires on random
 * free campsites, chooses spawn points and spawns a commander for all four players. Update feeds
 * the enemies food at a rate that climbs with match time up to a cap. OnDeath, registered in
 * PostLoad, counts every non-player death toward the primary objective and counts deaths from
 * sugar-spell bullets toward the heroic one. Exec_LightFires ends the session once the kill goal
 * is met.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ArmadaData;
using Armada.Behaviors;
using Armada.Graphics;
using Microsoft.Xna.Framework;

namespace Armada.Scripts
{
	public class Quartermaster_m06 : MissionScript
	{
		/// <summary>
		/// Non-player deaths needed for victory; the HUD shows progress once the count reaches 80.
		/// </summary>
		private int _killsRequired = 100;
		private int _killCount = 0;
		/// <summary>
		/// Floor of the enemy food rate. StartOnce replaces _foodRateIncreasePerSecond with a value
		/// based on difficulty.
		/// </summary>
		private FInt _foodRateMin = 2.0;
		private FInt _foodRateIncreasePerSecond = FIntConst.OneF / 90;
		private FInt _maxFoodRate = 8.0f;

		/// <summary>
		/// Kills needed from bullets whose origin is the sugar spell, counted for the heroic
		/// objective whichever player's unit died.
		/// </summary>
		private int _sugarKillsRequired = 40;
		private int _sugarKillCount = 0;
		private StructureData _sugarData;

		private List<Mineral> _campfires = new List<Mineral>();

		public Quartermaster_m06()
: base()
		{
			_sugarData = StructureData.GetData("spell_sugar");

			//Create the objectives
			this.AddHiddenObjective(Eval_DestroyPlayerHQs, Exec_DestroyHQs, true);
			this.AddPrimaryObjective(Localization.Format(ArmadaData.LocString.Mission_Objective_QM_m06, _killsRequired.ToString())
				, (state) => _killCount.ToString(), Eval_LightFires, Exec_LightFires, false);
			this.AddSecondaryObjective(Localization.Format(ArmadaData.LocString.Mission_Objective_QM_m06_heroic, _sugarKillsRequired.ToString()),
				(state) => _sugarKillCount.ToString(), Eval_KillCount, Exec_KillCount, false);
		}

		public override void OnSessionEnded(Object sender, GameResult result)
		{
			if(result.GetLocalWinState() == GameResult.WinState.WIN)
			{
				// The unlock key is read before StoryModeWin, so the hub switch happens only while
				// QM_m06_Complete is still locked.
				if(!SaveData.IsUnlocked(SaveData.SaveDataKey.QM_m06_Complete))
				{
					SaveData.SetActiveHub(SaveData.Hub.ARCHIMEDES);
				}
				StoryModeWin();
				AchievementsManager.Use.CompleteAchievement(AchievementsManager.AchievementType.Quartermaster_Complete);
			}

			base.OnSessionEnded(sender, result);
		}

		public override void PostLoad(Session session, World world)
		{
			base.PostLoad(session, world);

			//Get campfires
			_campfires = World.EntityMinerals.Where(m => m.GetData() == DataSet.Active.CampsiteData).ToList();

			World.Events.UnitDeath.Listen(OnDeath);
		}

		public override void StartOnce(SessionDescription description)
		{
			base.StartOnce(description);
			
			// The rate gains one food per second every 120 − 30 × difficulty seconds: every 90
			// seconds at difficulty 1 and every 60 at difficulty 2.
			_foodRateIncreasePerSecond = FIntConst.OneF / (120 - difficulty * 30);
			
			SkirmishMusicTransitions[(int)MusicManager.SkirmishMusicTransition.T0to1] = 0.1f;
			SkirmishMusicTransitions[(int)MusicManager.SkirmishMusicTransition.T1to0] = 0.0f;
			SkirmishMusicTransitions[(int)MusicManager.SkirmishMusicTransition.T1to2] = 0.3f;
			SkirmishMusicTransitions[(int)MusicManager.SkirmishMusicTransition.T2to1] = 0.2f;
			SkirmishMusicTransitions[(int)MusicManager.SkirmishMusicTransition.T2to3] = 0.5f;
			SkirmishMusicTransitions[(int)MusicManager.SkirmishMusicTransition.T3to4] = 0.3f;
			SkirmishMusicTransitions[(int)MusicManager.SkirmishMusicTransition.T4to3] = 0.5f;
			SkirmishMusicTransitions[(int)MusicManager.SkirmishMusicTransition.T4to0] = 0.1f;
			
			for(int i = 1; i < 4; ++i)
			{
				World.Factions[i].Food = 20;
				// The enemies have no base, so they may build anywhere and spend their food on armies.
				World.Teams[World.Factions[i].Team].AllTerritory = true;
			}

			AddCampfireRecruits(new List<Tuple<int, string>>
			{
				new Tuple<int, string>(3, "falcon"),
				new Tuple<int, string>(3, "falcon"),
				new Tuple<int, string>(1, "falcon"),
				new Tuple<int, string>(1, "falcon"),
				new Tuple<int, string>(1, "wolf"),
				new Tuple<int, string>(1, "wolf"),
				new Tuple<int, string>(1, "boar"),
				new Tuple<int, string>(1, "boar"),
			});

			List<Mineral> campsites = World.EntityMinerals.Where(m => m.GetData() == DataSet.Active.CampsiteData).ToList();
			// Campsites already holding recruits are excluded, so at least four others must remain
			// for the loop below.
			campsites.RemoveAll(m => _recruits.ContainsKey(m));
			for(int i = 0; i < 4; ++i)
			{
				//Find a camps site
				Mineral campsite = GameUtils.SelectRandomAndRemove<Mineral>(World.Random, campsites);

				//Make it our campfire
				if(i == 0)
				{
					// Player 0 spawns two cells diagonally off the first campfire's grid position.
					World.SpawnPositions[0] = campsite.GridPosition + new Point2(2, 2);
				}
				Structure campfire = new Structure();
				campfire.OnCreate(World, DataSet.Active.CampfireData, 0, campsite.GridPosition, true);
				// The campfire is created already built, then added to the world, spawned and
				// counted in territory before CampfireComplete runs for it.
				campfire.ExecuteEvent(EventType.OnBuildComplete, null);
				World.AddAndRemoveEntities();
				campfire.Spawn();
				World.UpdateTerritory();
				CampfireComplete(campfire, false);
			}

			//Find enemy spawn positions
			for(int i = 1; i < 4; ++i)
			{
				Point2 spawnPoint;
                // Enemy spawn points are chosen only after all campfires exist and territory is
                // updated, with player 0 passed in the list.
                FindOpenPosition(out spawnPoint, new List<int>() { 0, }, 0);
				World.SpawnPositions[i] = spawnPoint;
			}
			for(int i = 0; i < 4; ++i)
			{
				//Spawn Dragon
				Actor dragon = SpawnCommanderAtPosition(i, World.GetWorldPosition(World.SpawnPositions[i]), true);
			}

			CreateAndSpawnActor("falcon", 0, World.SpawnPositions[0], null);
			CreateAndSpawnActor("falcon", 0, World.SpawnPositions[0], null);
			World.UpdateTerritory();
		}

		public override void Update(FInt dt)
		{
			base.Update(dt);

			ShowObjectiveHUDTimer(Localization.Get(ArmadaData.LocString.Mission_Objective_Kill),
				_killCount, _killsRequired - 20, _killsRequired, true);

			// The rate climbs from _foodRateMin by _foodRateIncreasePerSecond per match second and
			// stops at _maxFoodRate. At difficulty 1, 180 seconds gives 2 + 180/90 = 4, and the
			// cap of 8 is reached at 540 seconds.
			FInt growthRate = FInt.Min(_maxFoodRate, _foodRateMin + _session.MatchTime * _foodRateIncreasePerSecond);
			World.Factions[1].Food += dt * growthRate;
			World.Factions[2].Food += dt * growthRate;
			World.Factions[3].Food += dt * growthRate;
			
			// Refreshed every tick so the primary title shows the current kill count.
			ObjectivesPrimary[0].UpdateTitle();

			//Play cue
			Faction.DeckItem sugarItem;
			// This holds only while the sugar item's cooldown is above the spell's full cooldown
			// minus one.
			if(_playerArmy.DeckItems.TryGetValue(_sugarData.GetName(), out sugarItem) && sugarItem.Cooldown > _sugarData.Cooldown - 1)
				Singleton<MusicManager>.Use.PlayScore(MusicManager.ScoreEvents.Destroy_Enemy_HQ);
		}

		protected ObjectiveState Eval_LightFires(FInt dt)
		{
			if(_killCount >= _killsRequired)
			{
				return ObjectiveState.Completed;
			}

			return ObjectiveState.InProgress;
		}

		protected void Exec_LightFires(ObjectiveState objectiveState)
		{
			// A completed objective gives the result to index 0; any other state passed in gives
			// it to index 1.
			GameResult result = new GameResult(objectiveState == ObjectiveState.Completed ? 0 : 1, World.Factions);
			EndSession(result);
		}

		protected ObjectiveState Eval_KillCount(FInt dt)
		{
			if(_sugarKillCount >= _sugarKillsRequired)
			{
				return ObjectiveState.Completed;
			}

			return ObjectiveState.InProgress;
		}

		protected void Exec_KillCount(ObjectiveState objectiveState)
		{
			Singleton<AudioManager>.Use.PlayCue(objectiveState == ObjectiveState.Completed ? "event:/sfx/story/general/heroic_complete" : "event:/sfx/story/general/heroic_failed");
			if(objectiveState == ObjectiveState.Completed)
			{
				CompleteHeroic(AchievementsManager.AchievementType.Quartermaster_m06);
			}
		}

		private void OnDeath(Object sender, Buildable dead)
		{
			Bullet killer = sender as Bullet;
			// Every death of a unit not owned by player 0 counts, whatever caused it.
			if(dead.PlayerIndex != 0)
			{
				_killCount++;
			}

			if(killer != null)
			{
				// Sugar kills are credited through the bullet's origin entity, whoever owned the
				// unit that died.
				GameplayEntity origin = killer.Origin.Get(World);
				if(origin != null && origin.GetData() == StructureData.GetData("spell_sugar"))
				{
					_sugarKillCount++;
					ObjectivesSecondary[0].UpdateTitle();
				}
			}
		}

		public override int GetSkirmishMusicTier(Faction audioSourceFaction)
		{
			// The tier rises by one every 90 seconds after the first 90 and is clamped to 1–3; at
			// 200 seconds, (200 − 90)/90 gives 1, plus 1 is tier 2.
			return ArmadaMathHelper.Clamp((int)((_session.MatchTime - 90) / 90) + 1, 1, 3);
		}
	}
}
