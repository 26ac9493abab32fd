/*
 * Runs a survival story mission in which the player must last _survivalTime seconds while a staged
 * tutorial teaches farming, burrowing home and building a defence. The constructor registers the
 * objectives, PostLoad hooks OnBuild to structure-build events, and StartOnce spawns the map and
 * locks several player options, some of which Update unlocks later. Update moves _tutorialStage
 * forward one step at a time, using _tutorialPauseTimer as a one-second gap between steps and
 * _burrowHintTimer to hold back hints until three seconds after the commander leaves a burrow.
 * OnBuild and OnUnitDeath reset the farm reminder countdown that the final stage runs.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using ArmadaData;
using Armada.Utils;

namespace Armada.Scripts
{
	public class Bellafide_m03 : MissionScript
	{
		/// <summary>
		/// Farms the player needs for the heroic objective; it is also formatted into that
		/// objective's title.
		/// </summary>
		private const int _farmerCount = 16;
		private FInt _survivalTime = 180;
		/// <summary>
		/// Seconds left before the final stage asks for more farms. OnBuild resets it to 60 when a
		/// player farm is built, and OnUnitDeath sets it to 30 when a player unit dies.
		/// </summary>
		private FInt _farmReminder = 60;
		private bool _hasBurrowed;
		private bool _hasBuilt;
		private FInt _tutorialPauseTimer;
		/// <summary>
		/// Update uses stages 0, 1, 2 and 4 in order, then sets 5. Any value other than 0, 1, 2 or
		/// 4 runs the final branch.
		/// </summary>
		private int _tutorialStage;

		public Bellafide_m03()
		{
			AddSurvivalObjective(Localization.Get(LocString.Mission_Objective_BF_m03, ""), _survivalTime);
			// The title callback shows the live farm count, and Update refreshes the title every
			// frame.
			AddSecondaryObjective(Localization.Format(LocString.Mission_Objective_BF_m03_heroic, new string[] { _farmerCount.ToString() }), (ObjectiveState state) => { return _playerArmy.Farms.Count.ToString(); }, Eval_RecruitFarmers, Exec_RecruitFarmers, false);
			AddHiddenObjective(Eval_DestroyHQs, Exec_DestroyHQs, true);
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

			// Above difficulty 1, the player is scaled down and the enemy up. At difficulty 2,
			// faction 0 gets 0.5 and faction 1 gets 2.
			if (difficulty > 1)
			{
				SortedDictionary<int, FInt> factionIDToScale = new SortedDictionary<int, FInt>() { { 0, 1 / difficulty }, { 1, difficulty } };
				FullScaledSpawn(description, factionIDToScale);
			}
			else
			{
				StandardSpawn(description);
			}

			// place the commander beside the player's second gristmill
			var initialGristmill = World.EntityStructures.Where(s => s.GetData() == DataSet.Active.GristmillData && s.PlayerIndex == 0).ElementAt(1);
			// Only the X and Z parts of the spawn offset are applied, so the height comes from the
			// gristmill itself.
			_playerArmy.Commander.WorldPosition = initialGristmill.WorldPosition + new FPoint(initialGristmill.SpawnOffset.X, 0, initialGristmill.SpawnOffset.Z);

			var hq = World.EntityStructures.First(s => s.PlayerIndex == 0 && s.GetData() == DataSet.Active.GristmillData);

			_playerArmy.Food = 60;

			// player options
			LevelUpAllowed = false;
			SellingAllowed = false;
			StarvationEnabled = false;
			_playerArmy.CanBuildGristmills = false;
			_playerArmy.Commander.VoiceOver.SuppressSpeech(true);

			RemoveFromDeck("structure_machinegun");
		}

		public override void Update(FInt dt)
		{
			base.Update(dt);
			ObjectivesSecondary[0].UpdateTitle();
			ShowObjectiveHUDTimer(Localization.Get(LocString.Mission_Objective_Survive), _session.MatchTime, _survivalTime - 10, _survivalTime, true);

			if (_tutorialPauseTimer > 0)
			{
				_tutorialPauseTimer -= dt;
			}

			// Cleared every frame so a button hint stays only while the branch below keeps setting
			// it.
			ButtonHintText = null;
			if (_tutorialStage == 0)
			{
				// Stage 0 waits one second of match time. Each later stage waits out the
				// one-second pause set when the previous stage finished.
				if (_session.MatchTime > 1)
				{
					_tutorialStage = 1;
					_tutorialPauseTimer = 1;
				}
			}
			else if (_tutorialStage == 1)
			{
				if (_tutorialPauseTimer <= 0)
				{
					HighlightFarms = true;
					_playerArmy.Commander.VoiceOver.Speak(LocString.BF_VO_Mission03_Spawn, DialogType.PersistentQuest);
					// Advances as soon as any player farm is still under construction, which means
					// the player has just placed one.
					if (World.EntityStructures.Count(s => s.PlayerIndex == 0 && s.GetData() == DataSet.Active.FarmData && s.BuildComplete == false) > 0)
					{
						_tutorialStage = 2;
						_tutorialPauseTimer = 1;
						HighlightFarms = false;
						MissionObjectiveSubSuccess();
					}
				}
			}
			else if (_tutorialStage == 2)
			{
				if (_tutorialPauseTimer <= 0)
				{
					// Farm and gristmill building stay locked from here until the final stage
					// re-enables them.
					_playerArmy.CanBuildFarms = false;
					_playerArmy.CanBuildGristmills = false;
					// The burrow prompt only starts once the commander's HealTimer passes 1.
					if (_playerArmy.Commander.HealTimer > 1)
					{
						_playerArmy.Commander.VoiceOver.Speak(LocString.BF_VO_Mission03_Burrow, DialogType.PersistentQuest);
						if (_playerArmy.Commander.IsPostureInactive(PostureType.BURROW_HOME) && _burrowHintTimer <= 0)
						{
							ButtonHintText = Localization.Get(LocString.GameView_HoldToBurrow);
							ButtonHintAction = Bindings.GameActions.WarpHome;
						}
						// Only a burrow whose cause is BURROW counts, so other ways into the
						// burrow posture do not advance the stage.
						if (_playerArmy.Commander.IsPostureActive(PostureType.BURROW_HOME) && _playerArmy.Commander.BurrowCause == BurrowType.BURROW)
						{
							_tutorialPauseTimer = 1;
							_tutorialStage = 4;
							ButtonHintText = null;
							MissionObjectiveSubSuccess();
						}
					}
				}
			}
			else if (_tutorialStage == 4)
			{
				// _burrowHintTimer is held at 3 while burrowed, so this stage starts three seconds
				// after the commander comes back out.
				if (_tutorialPauseTimer <= 0 && _playerArmy.Commander.IsPostureInactive(PostureType.BURROW_HOME) && _burrowHintTimer <= 0)
				{
					AddToDeck("structure_machinegun", 1, -1);
					SellingAllowed = true;
					HighlightBuildableTerritory = true;
					_playerArmy.CanBuildFarms = false;
					ButtonHintText = null;
					_playerArmy.Commander.VoiceOver.Speak(LocString.BF_VO_Mission03_BuildDefense, DialogType.PersistentQuest);
					int buildResponse = _playerArmy.Army.CanBuild(_playerArmy.FactionInputController.GetSelectedStructure_VIZ_ONLY(), _playerArmy.Commander.GridPosition);
					// The build hint appears only when insufficient food is the sole flag in the
					// build response for the selected structure at the commander's cell.
					if (Bitwise.HasOnly(buildResponse, Army.BuildResponse.INSUFFICIENT_FOOD))
					{
						ButtonHintText = Localization.Get(LocString.GameView_BuildBulletHive);
						ButtonHintAction = Bindings.GameActions.BuildStructure;
					}
					Faction.DeckStat stat;
					// The stage completes once the deck stats report at least one machinegun
					// structure.
					if ((_playerArmy.DeckStats.TryGetValue(StructureData.GetData("structure_machinegun"), out stat)) && (stat.UnitCount > 0))
					{
						_tutorialPauseTimer = 1;
						_tutorialStage = 5;
						HighlightBuildableTerritory = false;
						_playerArmy.Commander.VoiceOver.Speak(LocString.BF_VO_Mission03_Both, DialogType.PersistentQuest, 10);
						MissionObjectiveSubSuccess();
					}
				}
			}
			else
			{
				if (_tutorialPauseTimer <= 0)
				{
					_playerArmy.Commander.VoiceOver.SuppressSpeech(false);
					_playerArmy.CanBuildGristmills = true;
					_playerArmy.CanBuildFarms = true;
					HighlightFarms = true;
					ButtonHintText = null;
					// The build hint is checked only when DoBurrowHint returns false and the
					// burrow delay has expired.
					if (DoBurrowHint(dt) == false)
					{
						if (_burrowHintTimer <= 0)
						{
							int buildResponse = _playerArmy.Army.CanBuild(_playerArmy.FactionInputController.GetSelectedStructure_VIZ_ONLY(), _playerArmy.Commander.GridPosition);
							if (Bitwise.HasOnly(buildResponse, Army.BuildResponse.INSUFFICIENT_FOOD))
							{
							    ButtonHintText = Localization.Get(LocString.GameView_BuildBulletHive);
							    ButtonHintAction = Bindings.GameActions.BuildStructure;
							}
						}
					}

					// Once this reaches zero, the reminder line is requested every frame until
					// OnBuild or OnUnitDeath sets it back above zero.
					_farmReminder -= dt;
					if (_farmReminder <= 0)
					{
						_playerArmy.Commander.VoiceOver.Speak(LocString.BF_VO_Mission03_MoreFarms, DialogType.PersistentQuest, 10);
					}
				}
			}

			// Pressing either rally-group action plays a line that answers rally attempts.
			if (_playerArmy.FactionInputController.GetCurrentFrameInput_VIZ_ONLY().GetAction(Input.ActionType.eRallyGroup1) || _playerArmy.FactionInputController.GetCurrentFrameInput_VIZ_ONLY().GetAction(Input.ActionType.eRallyGroup2))
			{
				_playerArmy.Commander.VoiceOver.Speak(LocString.BF_VO_Mission03_NoArmy, DialogType.CommanderBarkRally, 5);
			}

			// While the commander is burrowed the timer is pinned at 3, and it only counts down
			// after leaving. For example, it reaches zero 3 s after unburrowing.
			if (_playerArmy.Commander.IsPostureInactive(PostureType.BURROW_HOME))
			{
				if (_burrowHintTimer > 0)
				{
					_burrowHintTimer -= dt;
				}
			}
			else
			{
				_burrowHintTimer = 3;
			}
		}

		protected ObjectiveState Eval_RecruitFarmers(FInt dt)
		{
			// Completion is checked only after the session has results with the player's team as
			// winner. Before that it stays InProgress, even with 16 or more farms.
			if (_session.Results != null && _session.Results.WinningTeam == _playerArmy.Team)
			{
				if (_playerArmy.Farms.Count >= _farmerCount)
				{
					return ObjectiveState.Completed;
				}
			}

			return ObjectiveState.InProgress;
		}

		protected void Exec_RecruitFarmers(ObjectiveState objectiveState)
		{
			Singleton<AudioManager>.Use.PlayCue(objectiveState == ObjectiveState.Completed ? "event:/sfx/story/general/heroic_complete" : "event:/sfx/story/general/heroic_failed", 1, 0, 1);
			if (objectiveState == ObjectiveState.Completed)
			{
				CompleteHeroic(AchievementsManager.AchievementType.Bellafide_m03);
			}
		}

		public override int GetSkirmishMusicTier(Faction audioSourceFaction)
		{
			// The tier rises every 75 s after the first 30 s and is clamped to 1..3. At 105 s,
			// (75/75)+1 gives 2; at 180 s, (150/75)+1 gives 3.
			return ArmadaMathHelper.Clamp((int)((_session.MatchTime - 30) / 75) + 1, 1, 3);
		}

		void OnBuild(object sender, Structure structure)
		{
			if (structure.PlayerIndex == 0 && structure.GetData() == DataSet.Active.FarmData)
			{
				_farmReminder = 60;
			}
		}

		protected override void OnUnitDeath(object sender, Buildable unit)
		{
			base.OnUnitDeath(sender, unit);
			if (unit.PlayerIndex == 0)
			{
				// Any player unit death sets the reminder to 30, which can either shorten or
				// lengthen the time left.
				_farmReminder = 30;
			}
		}
	}
}
