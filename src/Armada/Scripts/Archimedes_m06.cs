/*
 * Runs a four-faction mission in stages. In stage 0 the player is moved between factions while
 * factions die once they lack a finished gristmill or campfire. When at most one faction remains,
 * stage 1 revives them all, joins the rest against the survivor and sends waves of pigs at the
 * player's spawn points. StartCredits then begins stage 2, where pigs wander the map under the
 * credits. SwitchPlayer only records a request in _switchToFaction. Update carries it out with a
 * fade and a slow-motion tween, then updates _playerIndex and _playerArmy, which the other methods
 * read.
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
	public class Archimedes_m06 : MissionScript
	{
		/// <summary>
		/// Caps both the pigs spawned and the stage 1 kills that count as a win.
		/// </summary>
		private int _pigLimit = 500;
		
		private int _pigsSpawned;
		
		private FInt _pigTimer = 0;

		private int _playerIndex;
		
		/// <summary>
		/// Shrinks by 10/60 per second of stage 1 spawning, from 5 down to _minPigInterval after 27
		/// seconds.
		/// </summary>
		FInt _pigInterval = 5;
		
		/// <summary>
		/// The tweened value, copied into the scene time scale on every tween update.
		/// </summary>
		private float _timeScale = 1f;

		/// <summary>
		/// Set to 8 by a switch request. When it expires the music restarts for the session.
		/// </summary>
		private FInt _switchMusicTimer;

		/// <summary>
		/// Set when the player's own mill or campfire dies, which fails the heroic objective.
		/// </summary>
		private bool _lostAMill;

		/// <summary>
		/// Holds 0 for elimination, 1 for the pig waves and 2 for the credits.
		/// </summary>
		private int _stage;

		Dictionary<GameplayEntity, Buildable> _pigTargets = new Dictionary<GameplayEntity, Buildable>();

		private bool _switchingFactions;
		
		/// <summary>
		/// A value of -1 means no switch is pending.
		/// </summary>
		private int _switchToFaction = -1;

		/// <summary>
		/// Counts every non-player unit death during stage 1, not only pigs.
		/// </summary>
		private int _pigsKilled;
		
		private Tweener _creditsTweener = new Tweener();
		
		/// <summary>
		/// Rotates the pig owner through the factions other than the player's.
		/// </summary>
		private int _pigFaction;
		
		private FInt _minPigInterval = 0.5;
		
		/// <summary>
		/// Maps each pig to its target tile and the seconds left to stay there in stage 2.
		/// </summary>
		Dictionary<GameplayEntity, Tuple<Point2, FInt>> _pigFarmers = new Dictionary<GameplayEntity, Tuple<Point2, FInt>>();
		private Tweener _switchCharacterTweener = new Tweener();

		public Archimedes_m06()
		{
			// The player moves to another faction instead of losing when their faction dies.
			EndGameWhenPlayerDies = false;
			// Has no evaluator, so the mission ends through StartCredits.
			AddPrimaryObjective(Localization.Get(ArmadaData.LocString.Mission_Objective_AM_m06), null, null, null);
			AddSecondaryObjective(Localization.Get(ArmadaData.LocString.Mission_Objective_AM_m06_heroic), null, EvalSecondary, ExecSecondary);
		}

		public override void PostLoad(Session session, World world)
		{
			base.PostLoad(session, world);

			this.World.Events.FactionLostEvent.Listen(OnFactionLost);
		}
		
		public override void StartOnce(SessionDescription description)
		{
			base.StartOnce(description);

			StandardSpawn(description);
			StarvationEnabled = true;
			foreach (Faction faction in this.World.Factions.Values)
			{
				faction.StarvationEnabled = true;
			}

			AddCampfireRecruits(new List<Tuple<int, string>>
			{
				new Tuple<int, string>(1, "badger"),
				new Tuple<int, string>(1, "owl"),
				new Tuple<int, string>(1, "fox"),
				new Tuple<int, string>(1, "wolf"),
				new Tuple<int, string>(1, "boar")
			});
			SpawnDefensiveStructuresInTerritory(2, 200, new List<StructureData>() { StructureData.GetData("structure_landmine") });
			SpawnDefensiveStructuresInTerritory(3, 180, new List<StructureData>() { StructureData.GetData("structure_machinegun") });
			SpawnDefensiveWallsInTerritory(1, 100, StructureData.GetData("structure_barbedwire"));
			SpawnDefensiveWallsInTerritory(1, 100, StructureData.GetData("structure_barbedwire"));
		}

		private void SwitchPlayer(int newPlayerIndex)
		{
			// Repeating the same request does not restart the music timer.
			if (newPlayerIndex != _switchToFaction)
			{
				_switchToFaction = newPlayerIndex;
				_switchMusicTimer = 8;
			}
		}

		public override void Update(FInt dt)
		{
			base.Update(dt);
			// Both tweeners advance by the fixed frame time rather than by dt.
			_switchCharacterTweener.Update((float)SceneManager.StandardFrameTime);
			_creditsTweener.Update((float)SceneManager.StandardFrameTime);

			if (_switchingFactions)
			{
				Singleton<MusicManager>.Use.PlayScore(MusicManager.ScoreEvents.Success);
			}
			if (_switchMusicTimer > 0)
			{
				_switchMusicTimer -= dt;
				if (_switchMusicTimer <= 0)
				{
					Singleton<MusicManager>.Use.Stop();
					Singleton<MusicManager>.Use.SetSession(_session);
					Singleton<MusicManager>.Use.PlayScore(MusicManager.ScoreEvents.SkipIntro);
				}
			}
			// A switch starts only before stage 2, for a pending faction other than the current
			// one, and only when no switch is already running. It fades out over 3 seconds while
			// time slows to 0.2. It then swaps the player, restores time over 1 second, fades in,
			// gives the new commander 3 seconds of invincibility, and clears the request.
			if (_stage < 2 && _switchToFaction >= 0 && _switchToFaction != _playerIndex && !_switchingFactions)
			{
				float fadeOutTime = 3f;
				float fadeInTime = 1f;
				_switchingFactions = true;
				_session.World.Events.FadeEvent.FireEvent(this, new WorldEvents.EventArgsFade
				{
					Direction = -1,
					Time = fadeOutTime
				});
				this._switchCharacterTweener.Tween<Archimedes_m06>(this, new { _timeScale = 0.2f }, fadeOutTime).OnUpdate(delegate(float f)
				{
					this.World.Scene.TimeScale = this._timeScale;
				}).OnComplete(delegate
				{
					if (_switchToFaction >= 0)
					{
						this._session.Rules.SwitchPlayerFaction(PlayerGroup.Active.Players[_playerIndex], PlayerGroup.Active.Players[_switchToFaction]);
						this._playerIndex = _switchToFaction;
						this._playerArmy = this.World.Factions[this._playerIndex];
						this._switchCharacterTweener.Tween<Archimedes_m06>(this, new {_timeScale = 1f }, fadeInTime).OnUpdate(delegate(float f) {
							this.World.Scene.TimeScale = this._timeScale;
						});
						this._session.World.Events.FadeEvent.FireEvent(this, new WorldEvents.EventArgsFade
						{
							Direction = 1,
							Time = fadeInTime
						});
						this.World.Factions[_switchToFaction].Commander.SetInvincibleTimer(3d);
						this._switchingFactions = false;
						_switchToFaction = -1;
						Singleton<AudioManager>.Use.PlayCue("event:/sfx/story/04_archimedes/character_change", 1f, 0f, 1f);
					}
				});
			}
			if (_stage == 0 || _stage == 1)
			{
				// When the player's army is dead, the player moves to the living faction with the
				// lowest net worth.
				if (!_playerArmy.Alive)
				{
					var factionsLeft = World.Factions.Where(f => f.Value.Alive).ToList();
					KeyValuePair<int, Faction> newPlayer = GameUtils.GetMin(factionsLeft, v => v.Value.NetWorth);
					SwitchPlayer(newPlayer.Key);
				}
			}
			if (_stage == 0)
			{
				foreach (Faction faction in this.World.Factions.Values)
				{
					if (faction.Commander != null)
					{
						// A faction with a commander dies once it owns no alive, fully built
						// gristmill or campfire.
						if (!this.World.EntityStructures.Any(a => (a.GetData() == DataSet.Active.GristmillData || a.GetData() == DataSet.Active.CampfireData) && a.Faction == faction && a.BuildProgress >= a.GetData().BuildTime && a.Alive))
						{
							faction.Die();
						}
					}
				}
				List<KeyValuePair<int, Faction>> factionsToKill = this.World.Factions.Where(f => f.Value.Alive).ToList();
				// All factions are revived when stage 1 begins. With one survivor, the player
				// takes it and the others join team (survivor team + 1) % 4; for example, a
				// survivor on team 2 sends the others to team 3. The others also have starvation
				// turned off.
				if (factionsToKill.Count <= 1)
				{
					_stage = 1;
					foreach (Faction faction in this.World.Factions.Values)
					{
						faction.Alive = true;
					}
					if (factionsToKill.Count == 1)
					{
						SwitchPlayer(factionsToKill[0].Key);
						int newTeam = (factionsToKill[0].Value.Team + 1) % 4;
						foreach (Faction faction in this.World.Factions.Values)
						{
							if (faction != factionsToKill[0].Value)
							{
								faction.StarvationEnabled = false;
								faction.Team = newTeam;
								faction.Army.SetTeam(newTeam);
							}
						}
					}
				}
			}
			else if (_stage == 1)
			{
				if (!_switchingFactions)
				{
					// Spawning continues while fewer than 500 pigs have spawned and the faction
					// after the player's (player 1 checks faction 2) has fewer than 50 rallyable
					// units.
					if (_pigsSpawned < _pigLimit && World.Factions[(_playerIndex + 1) % 4].RallyableUnits.Count < 50)
					{
						_pigTimer -= dt;
						_pigInterval = FInt.Max(_minPigInterval, _pigInterval - dt * 10 / 60);
						if (_pigTimer <= 0)
						{
							_pigTimer += _pigInterval;
							// Skips the player's faction. For example, with player 2 and
							// _pigFaction 1, the next owner is 3.
							do
							{
								_pigFaction++;
								_pigFaction %= 4;
							} while (_pigFaction == _playerIndex);
							Point2 position;
							FindOpenPosition(out position, new List<int> { 0, 1, 2, 3 }, 1);
							SpawnStructure("proxy_pig", position, _pigFaction, true, false, "pigs");
							_pigsSpawned++;
						}
					}
					// Each pig rallies to a random player spawn point, and a new point is chosen
					// once its target dies or is being removed.
					if (_playerArmy.SpawnPoints.Count > 0 && _pigsKilled < _pigLimit)
					{
						foreach (GameplayEntity obj in this.GetGroup("pigs-spawns"))
						{
							Buildable buildable;
							if (!_pigTargets.TryGetValue(obj, out buildable) || !buildable.Alive || buildable.IsRemoving())
							{
								buildable = _playerArmy.SpawnPoints[World.Random.Next(_playerArmy.SpawnPoints.Count)];
								_pigTargets[obj] = buildable;
							}
							(obj as Actor).RallyPosition = buildable.WorldPosition;
							(obj as Actor).RallyPositionChanged = true;
						}
					}
					else
					{
						// The player army dies unless _pigLimit kills were reached. Either way the
						// credits start and the method returns.
						if (_pigsKilled < _pigLimit)
						{
							_playerArmy.Die();
						}
						this.StartCredits();
						OnSessionEnded(null, new GameResult());
						return;
					}
				}
			}
			else if (_stage == 2)
			{
				foreach (GameplayEntity pig in this.GetGroup("pigs-spawns"))
				{
					Tuple<Point2, FInt> position;
					if (!_pigFarmers.TryGetValue(pig, out position) || position.Item2 <= 0)
					{
						// Each pig picks a random buildable tile and a dwell time drawn from
						// World.Random.Next(10, 20).
						position = new Tuple<Point2, FInt>(World.BuildableAreaList[World.Random.Next(World.BuildableAreaList.Count)], World.Random.Next(10, 20));
						_pigFarmers[pig] = position;
						(pig as Actor).RallyPosition = World.GetWorldPosition(position.Item1);
						(pig as Actor).RallyPositionChanged = true;
					}
					// The dwell time only counts down while the pig is within squared distance 3
					// of its tile, which means on it or on a neighbouring or diagonal tile.
					if (((pig as Actor).GridPosition - position.Item1).LengthSquared() < 3)
					{
						position = new Tuple<Point2, FInt>(position.Item1, position.Item2 - dt);
						_pigFarmers[pig] = position;
					}
				}
			}
		}

		private void StartCredits()
		{
			this.StoryModeWin();
			AchievementsManager.Use.CompleteAchievement(AchievementsManager.AchievementType.Archimedes_Complete);
			StarvationEnabled = false;
			_stage = 2;
			_playerArmy.Camera.TeamIndex = -1;
			// A zero-length tween with a 3-second delay makes the camera ease and the credits
			// event wait 3 seconds. Each scene change then focuses a random non-farm structure.
			this._creditsTweener.Tween<Archimedes_m06>(this, null, 0f, 3f).OnComplete(delegate
			{
				_playerArmy.Camera.SetBehaviorEase(_playerArmy.Camera.WorldPosition, 1, 0.5, false);
				_session.CreditsEvent.FireEvent(this, new Session.CreditsEventArgs
				{
					OnSceneChange = delegate
					{
						List<Entity> possibles = _session.World.EntityNonDecor.FindAll(x => x.GetData() is StructureData && (StructureData)x.GetData() != DataSet.Active.FarmData);
						int count = possibles.Count;
						if (count > 0)
						{
							DrawableEntity entity = possibles.ElementAt(World.Random.Next(count)) as DrawableEntity;
							if (entity != null)
							{
								_playerArmy.Camera.SetBehaviorEase(entity, _playerArmy.Camera.Zoom, 1.25, true);
							}
						}
					}
				});
			});
		}
		
		protected override void OnUnitDeath(object sender, Buildable unit)
		{
			base.OnUnitDeath(sender, unit);
			// Losing the player's own mill or campfire fails the heroic objective. Losing a
			// finished enemy one requests a switch into that faction if it is alive and still has
			// more than one spawn point.
			if (unit.GetData() == DataSet.Active.CampfireData || unit.GetData() == DataSet.Active.GristmillData)
			{
				if (unit.PlayerIndex == _playerIndex)
				{
					_lostAMill = true;
				}
				else if (((Structure)unit).BuildComplete)
				{
					if (unit.Faction.SpawnPoints.Count > 1 && unit.Faction.Alive)
					{
						SwitchPlayer(unit.PlayerIndex);
					}
				}
			}
			if (_stage == 1 && unit.PlayerIndex != _playerIndex)
			{
				++_pigsKilled;
			}
		}

		private Script.ObjectiveState EvalSecondary(FInt dt)
		{
			// A lost mill is checked first, so it outweighs reaching stage 1.
			if (_lostAMill)
			{
				return ObjectiveState.Failed;
			}
			if (_stage > 0)
			{
				return ObjectiveState.Completed;
			}
			
			return ObjectiveState.InProgress;
		}

		private void ExecSecondary(ObjectiveState state)
		{
			Singleton<AudioManager>.Use.PlayCue(state == ObjectiveState.Completed ? "event:/sfx/story/general/heroic_complete" : "event:/sfx/story/general/heroic_failed", 1f, 0f, 1f);
			if (state == ObjectiveState.Completed)
			{
				this.CompleteHeroic(AchievementsManager.AchievementType.Archimedes_m06);
			}
		}

		private void OnFactionLost(object sender, WorldEvents.EventArgsFactionLost e)
		{
			// Weather grows harsher as fewer factions remain: 3 gives snow_night, 2 gives snowy,
			// and 1 gives hail. Any other count gives sunrise.
			var count = this.World.Factions.Count(f => f.Value.Alive);
			if (count == 3)
			{
				this.World.Weather.InterpolateTo(WeatherData.GetData("snow_night"), 0.5);
			}
			else if (count == 2)
			{
				this.World.Weather.InterpolateTo(WeatherData.GetData("snow_night_snowy"), 0.5);
			}
			else if (count == 1)
			{
				this.World.Weather.InterpolateTo(WeatherData.GetData("hail"), 0.5);
			}
			else
			{
				this.World.Weather.InterpolateTo(WeatherData.GetData("sunrise"), 0.5);
			}
		}
	}
}
