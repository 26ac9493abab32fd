/*
 * Drives the game's music through AudioManager cues whose event paths are built from a faction
 * name. SetSession subscribes to the session's damage, build, death and end events and starts a
 * new game; those handlers, together with Update, turn game state into PlayScore calls. PlayScore
 * either changes the integer "progress" parameter on one persistent faction cue or swaps in a
 * launch, win, lose or postgame cue. Damage handlers add weighted samples to a locked list, and
 * UpdateBattleIntensity turns recent samples into an intensity level from 0 to 4. While the intro
 * stinger plays, PlayScore does nothing. Update must run every frame, since it also pumps the FMOD
 * runtime.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using FMODUnity;

using ArmadaData;
using ArmadaDebug;
using ArmadaData.Entities;
using Armada.Utils;

namespace Armada
{
	public class MusicManager : Singleton<MusicManager>
	{
		#region Enumerations
		public enum Tier
		{
			Tier1 = 1,
			Tier2 = 2,
			Tier3 = 3,
		}
		/// <summary>
		/// PlayScore gives Launch, Win and Lose their own cues and returns before touching
		/// "progress". PostMatch starts a postgame cue and also leaves "progress" alone. Every
		/// other value reaches the emitter as the integer "progress" parameter.
		/// </summary>
		public enum ScoreEvents
		{
			Launch = -3,
			
			Win = -2,				// Faction-based win
			Lose = -1,
			Idle = 0,               // Default score condition
			Build_HQ = 1,
			Destroy_Enemy_HQ = 2,
			Destroy_Friendly_HQ = 3,
			Skirmish = 4,			// Battle intensity mix state
			Starvation = 5,			// 'Starve' Idle state
			Build_HQ_Interrupt = 6,
			SkipIntro = 7,
			Success = 9,
			PostMatch = 10,
		}
		/// <summary>
		/// Each member indexes the world script's SkirmishMusicTransitions thresholds, and its name
		/// gives the levels it moves between. TransitionCount equals the number of transitions
		/// listed before it.
		/// </summary>
		public enum SkirmishMusicTransition
		{
			T0to1,
			T1to0,
			T1to2,
			T2to1,
			T2to3,
			T3to4,
			T4to3,
			T4to0,
			TransitionCount,
		}
		public enum TensionLevel
		{
			TensionA,
			TensionB,
			Skirmish_AB,
			Skirmish_A,
		}
		#endregion

		#region Utility Classes
		/// <summary>
		/// One weighted damage sample. Age grows by the elapsed time on each intensity update, and
		/// the entry is removed once it passes the 10 second window.
		/// </summary>
		private class DamageEvent
		{
			public FInt DamageValue;
			public float Age;
		}
		#endregion

		#region Members
		private Session _session;

		private AudioInstance _musicCue;
		private AudioInstance _startStinger;
		/// <summary>
		/// Sum of the live damage samples divided by the local faction's total friendly value.
		/// </summary>
		private FInt _battleIntensity = (FInt)0;
		/// <summary>
		/// Written by damage handlers and read by the intensity update, always under a lock on this
		/// list object.
		/// </summary>
		private List<DamageEvent> _damageEvents = new List<DamageEvent>();
		/// <summary>
		/// Current intensity level, 0 to 4. Zero means Idle; higher levels play Skirmish with
		/// tension_level set to level minus one.
		/// </summary>
		private int _battleIntensityLevel;

		/// <summary>
		/// Remembers that Starvation was played, so that Idle is played once when starvation ends.
		/// </summary>
		private bool _starving;
		/// <summary>
		/// Seconds left before Update resets "progress" to 0. PlayScore sets it to 5; a skirmish
		/// change sets it to 1000 to hold the parameter.
		/// </summary>
		private float _resetProgressParamTimer;

		/// <summary>
		/// Player index whose faction chooses the cue path when PlayScore gets no faction. It is
		/// captured in NewGame.
		/// </summary>
		private int _musicalTheme;
		#endregion

		public void Init()
		{
		}

		/// <summary>
		/// Stops the current cue and fires a one-shot "_launch" cue through PlayCue. The returned
		/// instance is not stored, so it is never held in _musicCue.
		/// </summary>
		public void PlayLaunchStinger(FactionData faction)
		{
			if (faction == null)
			{
				return;
			}

			if (_musicCue != null) 
			{
				if (_musicCue.Emitter != null) 
				{
					_musicCue.Emitter.Stop ();
					_musicCue = null;
				}
			}

			string path = "event:/music/mus_";
			switch(faction.Faction) 
			{
				case FactionData.FactionType.Capitalists:
					path += "capitalists";
					break;
				case FactionData.FactionType.Clergy:
					path += "clergy";
					break;
				case FactionData.FactionType.Commoners:
					path += "commoners";
					break;
				case FactionData.FactionType.Military:
					path += "military";
					break;
			}

			AudioManager.Use.PlayCue (path + "_launch", 1.0f, 0.0f);
		}

		/// <summary>
		/// Stop(false) first removes the listeners of any previous session but keeps a running
		/// intro stinger. A null session leaves the manager stopped.
		/// </summary>
		public void SetSession(Session s)
		{
			Stop(false);
			_session = s;

			if(_session != null)
			{
				_session.World.Events.DamageEvents.Listen(new EventListener<WorldEvents.EventArgsDamage>.EventDel(OnDamageEvent));
				_session.World.Events.BuildStructureEvents.Listen(new EventListener<Structure>.EventDel(OnBuildStructureEvent));
				_session.World.Events.UnitDeath.Listen(new EventListener<Buildable>.EventDel(OnDeathEvent));
				_session.SessionEndedEvent.Listen(new EventListener<GameResult>.EventDel(OnSessionEnded));

				// Don't start a new song if we're playing a stinger.
				if (_startStinger == null || _startStinger.Emitter == null || _startStinger.Emitter.HasFinished ()) 
				{
					MusicManager.Use.NewGame();
				}
			}
		}
		/// <summary>
		/// Unsubscribe runs before _session is cleared, because it reaches the events through the
		/// session.
		/// </summary>
		public void Stop(bool stopStinger = true)
		{
			if (_musicCue != null) 
			{
				if (_musicCue.Emitter != null) 
				{
					_musicCue.Emitter.Stop ();
					_musicCue = null;
				}
			}

			if (stopStinger && _startStinger != null) 
			{
				if (_startStinger.Emitter != null) 
				{
					_startStinger.Emitter.Stop ();
					_startStinger = null;
				}
			}

			Unsubscribe();
			_session = null;
		}
		/// <summary>
		/// Removes the four handlers added in SetSession, using delegates built from the same
		/// methods.
		/// </summary>
		void Unsubscribe()
		{
			if(_session == null)
			{
				return;
			}

			_session.SessionEndedEvent.StopListening(new EventListener<GameResult>.EventDel(OnSessionEnded));
			_session.World.Events.DamageEvents.StopListening(new EventListener<WorldEvents.EventArgsDamage>.EventDel(OnDamageEvent));
			_session.World.Events.BuildStructureEvents.StopListening(new EventListener<Structure>.EventDel(OnBuildStructureEvent));
			_session.World.Events.UnitDeath.StopListening(new EventListener<Buildable>.EventDel(OnDeathEvent));
		}

		/// <summary>
		/// On a local win, the first winner index whose faction is local chooses the win cue.
		/// Otherwise the lose cue follows the _musicalTheme faction.
		/// </summary>
		void OnSessionEnded(object sender, GameResult results)
		{
			if(results.GetLocalWinState() == GameResult.WinState.WIN)
			{
				int win = results.GetWinners().Find(delegate(int f)
					{
						return results.FactionResults[f].Faction.IsLocal;
					});

				MusicManager.Use.OnWin(results.FactionResults[win].Faction.Data);
			}
			else
			{
				MusicManager.Use.OnLose();
			}
		}
		/// <summary>
		/// Stored in _startStinger, so PlayScore stays silent and SetSession skips NewGame until
		/// this cue finishes.
		/// </summary>
		internal void PlayMission1Stinger()
		{
			_startStinger = AudioManager.Use.PlayPersistentCue ("event:/music/story/intro_sequence", 1, 1.0f);
		}
		/// <summary>
		/// Sets the stinger's FMOD "start" parameter to 1.
		/// </summary>
		public void AdvanceMission1Stinger()
		{
			if (_startStinger != null) 
			{
				_startStinger.Emitter.SetParameter ("start", 1.0f);
			}
		}

		/// <summary>
		/// The previous menu or game cue is stopped before _musicCue is replaced.
		/// </summary>
		public void PlayMainMenu()
		{
			if (_musicCue != null && _musicCue.Emitter != null) 
			{
				_musicCue.Emitter.Stop ();
			}
			_musicCue = AudioManager.Use.GetPersistentCue (null, "event:/music/main_menu/mus_mainmenu");
			AudioManager.Use.PlayEmitter (_musicCue);
		}
		public void PlayCredits()
		{
			if (_musicCue != null && _musicCue.Emitter != null) 
			{
				_musicCue.Emitter.Stop ();
			}
			_musicCue = AudioManager.Use.GetPersistentCue (null, "event:/music/main_menu/credits");
			AudioManager.Use.PlayEmitter (_musicCue);
		}
		public void PlayCreditsDouble()
		{
			if (_musicCue != null && _musicCue.Emitter != null) 
			{
				_musicCue.Emitter.Stop ();
			}
			_musicCue = AudioManager.Use.GetPersistentCue (null, "event:/music/story/credits");
			AudioManager.Use.PlayEmitter (_musicCue);
		}
		/// <summary>
		/// Chooses the hub cue by faction type and plays it as the current music cue.
		/// </summary>
		public void PlayHub(FactionData.FactionType faction)
		{
			if (_musicCue != null && _musicCue.Emitter != null) 
			{
				_musicCue.Emitter.Stop ();
			}

			switch (faction) 
			{
				case FactionData.FactionType.Capitalists:
					_musicCue = AudioManager.Use.GetPersistentCue (null, "event:/music/story/hub_capitalists");
					break;
				case FactionData.FactionType.Commoners:
					_musicCue = AudioManager.Use.GetPersistentCue (null, "event:/music/story/hub_commoners");
					break;
				case FactionData.FactionType.Military:
					_musicCue = AudioManager.Use.GetPersistentCue (null, "event:/music/story/hub_military");
					break;
				case FactionData.FactionType.Clergy:
					_musicCue = AudioManager.Use.GetPersistentCue (null, "event:/music/story/hub_clergy");
					break;
			}

			AudioManager.Use.PlayEmitter (_musicCue);
		}

		/// <summary>
		/// menu_progress is skipped only when lobby ambient sounds are muted and music volume is
		/// zero or below. A commander value of 0 leaves that parameter unchanged.
		/// </summary>
		public void SetMenuProgress(int prog, int commander = 0)
		{
			if (_musicCue != null) 
			{
				if (OptionsData.Active.Sound.MuteLobbyAmbientSounds == false || OptionsData.Active.Sound.VolumeMusic > 0.0f) 
				{
					_musicCue.Emitter.SetParameter ("menu_progress", prog);
				}

				if (commander > 0) 
				{
					_musicCue.Emitter.SetParameter ("commander", commander);
				}
			}
		}
		/// <summary>
		/// Resets intensity state and drops the current cue. Because _musicCue is null,
		/// PlayScore(Idle) then always starts a fresh faction cue.
		/// </summary>
		public void NewGame()
		{
			_musicalTheme = AudioManager.Use.GetLocalAudioSource ();

			_battleIntensity = (FInt)0;
			_battleIntensityLevel = 0;
			// The list is cleared under the lock rather than replaced, so every thread locks the
			// same object.
			lock (_damageEvents) {
				_damageEvents.Clear ();
			}

			if (_musicCue != null) 
			{
				if (_musicCue.Emitter != null && !_musicCue.Emitter.HasFinished ()) 
				{
					System.Console.WriteLine ("Music: Stop");
					_musicCue.Emitter.Stop ();
				}
			}
			_musicCue = null;
			PlayScore (ScoreEvents.Idle);
		}
		/// <summary>
		/// "progress" is set on the current cue even when PlayScore returns early, for example
		/// while the stinger plays.
		/// </summary>
		public void SetMusicProgressAndPlay(ScoreEvents ev)
		{
			if (_musicCue != null) 
			{
				_musicCue.Emitter.SetParameter ("progress", (int)ev);
			}

			PlayScore (ev);
		}
		/// <summary>
		/// Only the FMOD pump runs outside a live, unfinished, non-hub session used for Game or
		/// Replay.
		/// </summary>
		public void Update(float elapsedTime)
		{
			FMODUnity.RuntimeManager.Update ();

			if(_session != null && _session.World != null && _session.Results == null && _session.Description.MissionType != SessionDescription.MissionTypes.CampaignHub)
			{
				if (_session.Rules.CurrentSessionUsage == GameRules.Usage.Game ||
				    _session.Rules.CurrentSessionUsage == GameRules.Usage.Replay) 
				{
					int index = AudioManager.Use.GetLocalAudioSource ();
					Faction faction;
					// Without a faction for the local audio source, the rest of the frame is
					// skipped, including the stinger check.
					if (_session.World.Factions.TryGetValue (index, out faction) == false) 
					{
						return;
					}
				
					if (faction != null) 
					{
						UpdateBattleIntensity(elapsedTime);
					}

					// While starving, Starvation plays every frame. On a running cue each call
					// sets progress to 5 and resets the timer to 5, so the reset never fires.
					if (_session.World.Script.IsStarving(index)) 
					{
						_starving = true;
						PlayScore (ScoreEvents.Starvation);
					} 
					else if (_starving == true) 
					{
						_starving = false;
						PlayScore (ScoreEvents.Idle);
					}

					// Example: after PlayScore sets 5.0, with 0.016 seconds per frame, progress is
					// reset to 0 on the 313th frame.
					if (_resetProgressParamTimer > 0.0f) 
					{
						_resetProgressParamTimer -= elapsedTime;
						if (_resetProgressParamTimer <= 0.0f) 
						{
							if (_musicCue != null) 
							{
								_musicCue.Emitter.SetParameter ("progress", 0);
							}
						}
					}

					// When the stinger ends, SkipIntro starts the faction cue. Clearing
					// _startStinger makes this happen once.
					if (_startStinger != null) 
					{
						if (_startStinger.Emitter != null) 
						{
							if (_startStinger.Emitter.HasFinished ()) 
							{
								PlayScore (ScoreEvents.SkipIntro);
								_startStinger = null;
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Returns with no session, world, rules or factions, in the Editor, or while the stinger
		/// plays. With no faction given, the _musicalTheme faction is used, and nothing plays if it
		/// is missing or has no data.
		/// </summary>
		public void PlayScore(ScoreEvents eventType, FactionData faction = null)
		{
			if (_session == null || _session.World == null || _session.Rules == null || _session.World.Factions == null || _session.Rules.CurrentSessionUsage == GameRules.Usage.Editor) 
			{
				return;
			}

			if (_startStinger != null) 
			{
				if (_startStinger.Emitter != null) 
				{
					if (_startStinger.Emitter.HasFinished () == false) 
					{
						return;
					}
				}
			}
		
			string path;
			if (faction == null) 
			{
				Faction local;

				if (!_session.World.Factions.TryGetValue (_musicalTheme, out local) || local.Data == null) 
				{
					return;
				}
				
				faction = local.Data;
			}

			path = "event:/music/mus_";
			switch (faction.Faction) 
			{
				case FactionData.FactionType.Capitalists:
					path += "capitalists";
					break;
				case FactionData.FactionType.Clergy:
					path += "clergy";
					break;
				case FactionData.FactionType.Commoners:
					path += "commoners";
					break;
				case FactionData.FactionType.Military:
					path += "military";
					break;
			}

			// The launch cue becomes the music cue, and "progress" is not set.
			if (eventType == ScoreEvents.Launch) 
			{
				_musicCue = AudioManager.Use.GetPersistentCue (null, path + "_launch");
				AudioManager.Use.PlayEmitter (_musicCue);
				return;
			}

			// Any running cue is stopped. The win or lose cue is held only in a local, not in
			// _musicCue.
			if (eventType == ScoreEvents.Win || eventType == ScoreEvents.Lose) 
			{
				if (_musicCue != null) 
				{
					if (_musicCue.Emitter != null) 
					{
						if (_musicCue.Emitter.HasFinished () == false) 
						{
							_musicCue.Emitter.Stop ();
							_musicCue = null;
						}
					}
				}

				if (eventType == ScoreEvents.Win) 
				{
					AudioInstance instance = AudioManager.Use.GetPersistentCue (null, path + "_win");
					AudioManager.Use.PlayEmitter (instance);
				} 
				else 
				{
					AudioInstance instance = AudioManager.Use.GetPersistentCue (null, path + "_lose");
					AudioManager.Use.PlayEmitter (instance);
				}

				return;
			}

			// The postgame cue becomes the music cue. Flow continues, but the check below finds it
			// running, and the last block excludes PostMatch.
			if (eventType == ScoreEvents.PostMatch) 
			{
				if (_musicCue != null) 
				{
					if (_musicCue.Emitter != null) 
					{
						if (_musicCue.Emitter.HasFinished () == false) 
						{
							_musicCue.Emitter.Stop ();
						}

						_musicCue = null;
					}
				}

				_musicCue = AudioManager.Use.GetPersistentCue (null, path + "_postgame");
				AudioManager.Use.PlayEmitter (_musicCue);
			}

			// The base faction cue starts only when none is playing; otherwise the running cue
			// continues and only its parameter changes.
			if (_musicCue == null || _musicCue.Emitter == null || _musicCue.Emitter.HasFinished ()) 
			{
				_musicCue = AudioManager.Use.GetPersistentCue (null, path);
				AudioManager.Use.PlayEmitter (_musicCue);
			}

			// Example: Build_HQ sets progress to 1 and starts a 5 second countdown back to 0.
			if (_musicCue != null && _musicCue.Emitter != null && eventType != ScoreEvents.PostMatch) 
			{
				_musicCue.Emitter.SetParameter ("progress", (int)eventType);
				_resetProgressParamTimer = 5.0f;
			}

			return;
		}

		/// <summary>
		/// Ages the damage samples, derives intensity and moves at most one level per call using
		/// the script's thresholds.
		/// </summary>
		void UpdateBattleIntensity(float elapsedTime)
		{
			if(_session.Results != null)
			{
				return;
			}

			int index = AudioManager.Use.GetLocalAudioSource ();
			Faction faction;
			if (_session.World.Factions.TryGetValue (index, out faction) == false) 
			{
				return;
			}

			FInt targetBPM = (FInt)0;
			int deathWindow = 10; //seconds
			// Failing to get the lock within the timeout is reported as fatal. Intensity is still
			// computed, from a sum of zero.
			if(Monitor.TryEnter(_damageEvents, GameWrapper.LockTimeout))
			{
				try 
				{
					// i-- compensates for RemoveAt shifting the next element into slot i, so no
					// sample is skipped.
					for (int i = 0; i < _damageEvents.Count; i++) 
					{
						_damageEvents [i].Age += elapsedTime;
						if (_damageEvents [i].Age > deathWindow) 
						{
							_damageEvents.RemoveAt (i);
							i--;
						} 
						else 
						{
							targetBPM += _damageEvents [i].DamageValue;
						}
					}
				}
				finally
				{
					Monitor.Exit(_damageEvents);
				}
			}
			else
			{
				DebugTools.Fatal("Couldn't acquire the lock on _damageEvents. MusicManager.UpdateBattleIntensity.");
			}
			// A zero total would divide by zero, so intensity and level are left unchanged.
			if (faction.TotalFriendlyFactionValue == 0) 
			{
				return;
			}

			// Example: live samples of 30 and 20 with a total friendly value of 200 give an
			// intensity of 0.25.
			_battleIntensity = targetBPM / faction.TotalFriendlyFactionValue;

			// A non-negative script override replaces the thresholds. Level 3 moves to 4 when
			// intensity drops below T3to4. Level 4 returns to 0 at or below T4to0, or to 3 above
			// T4to3. Level 3 never drops straight to 0.
			int nextState = _battleIntensityLevel;
			if (_session.World.Script.MusicIntensityOverride >= 0) 
			{
				nextState = _session.World.Script.MusicIntensityOverride;
			} 
			else if (_battleIntensityLevel == 0 && _battleIntensity > _session.World.Script.SkirmishMusicTransitions [(int)(SkirmishMusicTransition.T0to1)]) 
			{
				nextState = 1;
			} 
			else if (_battleIntensityLevel == 1 && _battleIntensity > _session.World.Script.SkirmishMusicTransitions [(int)(SkirmishMusicTransition.T1to2)]) 
			{
				nextState = 2;
			} 
			else if (_battleIntensityLevel == 1 && _battleIntensity <= _session.World.Script.SkirmishMusicTransitions [(int)(SkirmishMusicTransition.T1to0)]) 
			{
				nextState = 0;
			} 
			else if (_battleIntensityLevel == 2 && _battleIntensity > _session.World.Script.SkirmishMusicTransitions [(int)(SkirmishMusicTransition.T2to3)]) 
			{
				nextState = 3;
			} 
			else if (_battleIntensityLevel == 2 && _battleIntensity <= _session.World.Script.SkirmishMusicTransitions [(int)(SkirmishMusicTransition.T2to1)]) 
			{
				nextState = 1;
			} 
			else if (_battleIntensityLevel == 3 && _battleIntensity < _session.World.Script.SkirmishMusicTransitions [(int)(SkirmishMusicTransition.T3to4)]) 
			{
				nextState = 4;
			} 
			else if (_battleIntensityLevel == 4 && _battleIntensity <= _session.World.Script.SkirmishMusicTransitions [(int)(SkirmishMusicTransition.T4to0)]) 
			{
				nextState = 0;
			} 
			else if(_battleIntensityLevel == 4 && _battleIntensity > _session.World.Script.SkirmishMusicTransitions [(int)(SkirmishMusicTransition.T4to3)]) 
			{
				nextState = 3;
			}

			// The level is updated even when no cue exists, but then nothing is played.
			if (nextState != _battleIntensityLevel) 
			{
				_battleIntensityLevel = nextState;
				if (_musicCue != null) 
				{
					if (_battleIntensityLevel > 0) 
					{
						// PlayScore sets the timer to 5; overwriting it with 1000 afterwards holds
						// progress at Skirmish. The tier and tension parameters go to whatever cue
						// PlayScore left in _musicCue.
						PlayScore (ScoreEvents.Skirmish);
						_musicCue.Emitter.SetParameter ("tier", _session.World.Script.GetSkirmishMusicTier (faction));
						_musicCue.Emitter.SetParameter ("tension_level", _battleIntensityLevel - 1);
						_resetProgressParamTimer = 1000.0f;
					} 
					else 
					{
						PlayScore (ScoreEvents.Idle);
					}
				}
			}
		}
		/// <summary>
		/// Counts only damage where the local faction is target or source. It ignores commander
		/// targets, null targets and targets with zero or less health.
		/// </summary>
		void OnDamageEvent(object sender, WorldEvents.EventArgsDamage args)
		{
			// Like Update, this handler ignores damage when the local audio source has no faction.
			Faction local;
			if (_session.World.Factions.TryGetValue (AudioManager.Use.GetLocalAudioSource (), out local) == false)
			{
				return;
			}
			if((args.DamageTo != null && args.DamageTo.Faction == local) ||
				(args.DamageFrom != null && args.DamageFrom.Faction == local))
			{
				bool commander = args.DamageTo is Actor && (args.DamageTo as Actor).GetData().IsCommander;
				if (commander == false && args.DamageTo != null) 
				{
					FInt targetBPM = (FInt)0;
					if (args.DamageTo.GetData ().GetHealth () > 0) 
					{
						if (args.DamageTo is Structure) 
						{
							// Weight is damage over health times cost. Example: 50 damage to a
							// structure with health 200 and build cost 400 gives 0.25 × 400 = 100.
							FInt damageFactor = args.Damage / args.DamageTo.GetData ().GetHealth ();
							targetBPM = damageFactor * (args.DamageTo as Structure).GetData ().BuildCost;
						} 
						else if (args.DamageTo is Actor && (args.DamageTo as Actor).GetData ().ProductionFacility != null) 
						{
							FInt damageFactor = args.Damage / args.DamageTo.GetData ().GetHealth ();
							targetBPM = damageFactor * (args.DamageTo as Actor).GetData ().GetProductionCost ();
						}
					}

					// Only structures and actors with a production facility produce a positive
					// weight.
					if (targetBPM > 0) 
					{
						// If the lock is not acquired in time, this sample is dropped without a
						// report.
						if (System.Threading.Monitor.TryEnter (_damageEvents, GameWrapper.LockTimeout)) 
						{
							try 
							{
								DamageEvent evt = new DamageEvent ();
								evt.DamageValue = targetBPM;
								_damageEvents.Add (evt);
							} 
							finally 
							{
								System.Threading.Monitor.Exit (_damageEvents);
							}
						}
					}
				}
			}
		}
		/// <summary>
		/// Reacts only to the local player's structures built on minerals.
		/// </summary>
		void OnBuildStructureEvent(object sender, Structure s)
		{
			if (s.PlayerIndex == AudioManager.Use.GetLocalAudioSource ()) 
			{
				if (s.GetData ().BuildOnMineral == true) 
				{
					if (s.GetData () == DataSet.Active.GristmillData) 
					{
						PlayScore (ScoreEvents.Build_HQ);
					} 
					else if (s.GetData () == DataSet.Active.CampfireData && s.Faction.Gristmills.Count (g => g.GetData () == DataSet.Active.CampfireData) % 3 == 0) 
					{
						PlayScore (ScoreEvents.Build_HQ);
					}
				}
			}
		}
		/// <summary>
		/// A gristmill death plays friendly or enemy HQ loss depending on the team. A campfire loss
		/// counts only for the local team, and only when the campfire count modulo 3 equals 2.
		/// </summary>
		public void OnDeathEvent(object sender, Buildable e)
		{
			// Like Update, this handler ignores deaths when the local audio source has no faction.
			Faction local;
			if (_session.World.Factions.TryGetValue (AudioManager.Use.GetLocalAudioSource (), out local) == false)
			{
				return;
			}
			if (e is Structure) 
			{
				Structure s = e as Structure;
				if (s.GetData () == DataSet.Active.GristmillData) 
				{
					if (local.Team == s.TeamIndex) 
					{
						PlayScore (ScoreEvents.Destroy_Friendly_HQ);
					} 
					else 
					{
						PlayScore (ScoreEvents.Destroy_Enemy_HQ);
					}
				} 
				else if (s.GetData () == DataSet.Active.CampfireData && local.Team == s.TeamIndex && s.Faction.Gristmills.Count (g => g.GetData () == DataSet.Active.CampfireData) % 3 == 2) 
				{
					PlayScore (ScoreEvents.Destroy_Friendly_HQ);
				}
			}
		}
		public void OnWin(FactionData winner)
		{
			// Passing the winner makes the win cue follow that faction rather than _musicalTheme.
			PlayScore (ScoreEvents.Win, winner);
		}
		public void OnLose()
		{
			// With no faction given, the lose cue follows the _musicalTheme faction.
			PlayScore (ScoreEvents.Lose);
		}
	}
}
