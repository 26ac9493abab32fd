/*
 * Drives an actor's voice-over. Per-tick timers decide when to raise fidget, salute and battlecry
 * events and when to play a delayed sound-off cue. A group of play methods starts audio cues
 * through the AudioManager singleton behind a shared priority gate. PostLoad must bind the Actor
 * before Update or any play method runs, because almost every path dereferences it. The per-actor
 * _vocalAudio cue decides whether a new cue may interrupt, a static instance shared by all actors
 * limits PlaySingleVocalAudio to one cue at a time, and a per-actor list caps overlapping battle
 * cues. Speak sends text to the world's commander dialog event instead of playing audio.
 */
using System;
using System.Collections.Generic;
using ArmadaData;
using static Armada.WorldEvents;
using System.Linq;

namespace Armada
{
    [System.Xml.Serialization.XmlInclude( typeof( ActorVOCommander ) )]
	public class ActorVO
    {
        
        #region Constants
        /// <summary>
        /// Fidget delay variance is multiplied by the number of live, spawned, local-faction
        /// actors, so the spread grows with army size.
        /// </summary>
        private const float FidgetCooldownVariancePerUnit = 10f;
        private const float SaluteTimerCooldownTime = 10f;
        private const float FidgetCooldownTime = 3f;
        #endregion
        #region Members
        protected bool _suppressNonQuestSpeech;
        protected bool _suppressErrorSpeech;
        protected static NetRandom _randomVizOnly = new NetRandom();
        protected Actor _entity;
        protected AudioInstance _vocalAudio;
        List<AudioInstance> _battleAudio = new List<AudioInstance>();
        /// <summary>
        /// A negative value means no sound-off is scheduled; PlaySoundOff arms it.
        /// </summary>
        FInt _soundOffTimer = -1;
        float _vocalIconTimer;
        /// <summary>
        /// Starts negative so the first UpdateFidget rolls a real delay before counting down.
        /// </summary>
        FInt _fidgetTimer = -1;
        FInt _saluteTimer = -1;
        /// <summary>
        /// Static, so a single PlaySingleVocalAudio cue is shared across every ActorVO instance.
        /// </summary>
        static AudioInstance _singleVocalInstance = null;
        FInt _battlecryTimer = 0;
        /// <summary>
        /// Pending wait before OnBattlecry fires; _battlecryTimer is the separate cooldown that
        /// blocks new battlecries.
        /// </summary>
        FInt _battlecryDelay = 0;
        bool _playedSoundOff;
        bool _fidgetTimerActive = false;
        #endregion

        #region Core

        /// <summary>
        /// Called once an EntityData has been successfully copied from its parent and its values overridden where
        ///     this EntityData specifically defines them. Should override in child classes to handle any values that are
        ///     not defined as public variables.
        /// </summary>
        public virtual void PostLoad( Actor actor )
        {
            // Rebinding to a different actor first runs Dispose so subclasses can release
            // per-actor state.
            if (_entity != null)
                Dispose();

            _entity = actor;
        }

        /// <summary>
        /// Called when the owning actor's data is being disposed (destroyed).
        /// </summary>
        public virtual void Dispose()
        {
        }

        /// <summary>
        /// Suppresses under-threshold speech orders (flavor and errors).
        /// </summary>
        public void SuppressSpeech(bool suppressFlavor, bool suppressError)
        {
            _suppressNonQuestSpeech = suppressFlavor;
            _suppressErrorSpeech = suppressError;
        }

        public void SuppressSpeech(bool suppress)
        {
            SuppressSpeech(suppress, suppress);
        }

        /// <summary>
        /// Updates vocalization timers.
        /// </summary>
        public virtual void Update(FInt dt)
        {
            UpdateBattlecry(dt);
            UpdateFidget(dt);
            UpdateSoundOff(dt);

            // Counts down the speech icon; IsVoiceActive reads it.
            if (_vocalIconTimer > 0)
                _vocalIconTimer -= ( float )dt;

            if (_vocalAudio != null)
            {
                // Dropping a finished cue lets CheckVocalPriority stop blocking new speech. Going
                // through SetVocalAudio also frees the shared single slot if this cue held it.
                if (_vocalAudio.RemoveFlag || (_vocalAudio.Emitter != null && _vocalAudio.Emitter.HasFinished()))
                {
                    SetVocalAudio(null);
                }
            }
        }

        /// <summary>
        /// Raises this entity's On Salute event if the salute cooldown has elapsed, then restarts the cooldown.
        /// </summary>
        public void Salute()
        {
            // The timer starts at -1, so the first salute fires at once. It only counts down in
            // UpdateFidget while the actor can fidget.
            if (_saluteTimer <= 0)
            {
                _entity.ExecuteEvent(EventType.OnSalute, null);
                _saluteTimer = SaluteTimerCooldownTime;
            }
        }

        private void ResetFidgetTimer()
        { 
            // Delay is 3 + r*10*N with r in [0,1). For example, 4 local units and r = 0.5 give 3 +
            // 0.5*10*4 = 23 seconds; with no such units it is exactly 3.
            _fidgetTimer = (FInt)(FidgetCooldownTime + (_entity.World.Random.NextDouble() * FidgetCooldownVariancePerUnit *
                _entity.World.EntityActors.Count(a => { return a.Faction != null && a.Faction.IsLocal && a.Alive && a.Spawned; })));                
        }

        void UpdateFidget(FInt dt)
        {
            if (_fidgetTimer < 0)
            {
                ResetFidgetTimer();
            }

            // Formation behavior counts as idle only when the actor's TurnSpeed is not negative.
            bool isActorBehaviorFormationAndIdleAtRest = (_entity.CurBehavior != null && _entity.CurBehavior.Data is BehaviorDataFormation && _entity.GetData().TurnSpeed >= 0);
            bool canFidget = _entity.CurBehavior == null ||
                     _entity.CurBehavior.Data is BehaviorDataIdle ||
                     _entity.CurBehavior.Data is BehaviorDataFarm ||
                     isActorBehaviorFormationAndIdleAtRest;

            if (canFidget)
            {
                // Salute cooldown runs only while fidgeting is allowed and is clamped at zero.
                _saluteTimer = FInt.Max(0, _saluteTimer - dt);
                _fidgetTimerActive = true;
                _fidgetTimer = FInt.Max(0, _fidgetTimer - dt);
                if (_fidgetTimer <= 0)
                {
                    _entity.ExecuteEvent(EventType.OnFidget, null);
                    ResetFidgetTimer();
                }
            }
            else if (_fidgetTimerActive == true)
            {
                // Runs once on leaving the fidget-capable state, guarded by the flag. It restores
                // the full salute cooldown and rerolls the fidget delay.
                _saluteTimer = SaluteTimerCooldownTime;
                _fidgetTimerActive = false;
                ResetFidgetTimer();
            }
        }

        void UpdateBattlecry(FInt dt)
        {
            // A pending delay takes precedence; the cooldown only ticks once no battlecry is
            // waiting.
            if (_battlecryDelay > 0)
            {
                _battlecryDelay -= ( float )dt;
                if (_battlecryDelay <= 0)
                    _entity.ExecuteEvent(EventType.OnBattlecry, null);
            }
            else if (_battlecryTimer > 0)
            {
                _battlecryTimer -= ( float )dt;
            }
        }

        void UpdateSoundOff(FInt dt)
        {
            // Fires at most once per ActorVO, since nothing here clears _playedSoundOff.
            if (!_playedSoundOff && _soundOffTimer >= 0)
            {
                _soundOffTimer -= dt;
                if (_soundOffTimer < 0)
                {
                    _playedSoundOff = true;
                    // Cue name is the entity's sound prefix followed by "sound_off", played at
                    // priority 0 and muted when not visible.
                    PlayVocalAudioWithBubble(_entity.GetData().EntitySoundPrefix + "sound_off", 0, AudioManager.VisibilityAdjustment.Mute);
                }
            }
        }

        public bool IsVoiceActive()
        {
            return _vocalIconTimer > 0;
        }

        /// <summary>
        /// Returns true when a still-playing cue should block the new one. A strictly higher
        /// priority stops the old cue and proceeds: playing 2 with new 3 stops it, while new 2 is
        /// blocked.
        /// </summary>
        bool CheckVocalPriority( int priority )
        {
            if (_vocalAudio != null && _vocalAudio.Emitter != null && !_vocalAudio.Emitter.HasFinished())
            {
                if (priority > _vocalAudio.Priority)
                    _vocalAudio.Emitter.Stop();
                else
                    return true;
            }
            return false;
        }

        public void ShowVoiceBubble(float time)
        {
            // Only extends the icon time, never shortens it.
            _vocalIconTimer = Math.Max(_vocalIconTimer, time);
        }

        public void PlayVocalAudioWithBubble(string audio, int priority, AudioManager.VisibilityAdjustment visAdjustment, bool inWorld = true)
        {
            if (!this._entity.World.IsStarted)
            {
                return;
            }

            if (CheckVocalPriority( priority ))
                return;

            // The bubble is shown even if the cue then fails to start.
            _vocalIconTimer = ActorVO.VocalIconPopupTimeSeconds;
            AudioInstance instance = null;
            if (inWorld == true)
            {
                instance = Singleton<AudioManager>.Use.PlayPersistentCue(audio, _entity, 1f, visAdjustment, priority );
            }
            else
            {
                instance = Singleton<AudioManager>.Use.PlayPersistentCue(audio, 1f, priority);
            }
            // Only live instances are tracked, so a failed cue never blocks later speech.
            if (instance != null && instance.Emitter != null && !instance.Emitter.HasFinished())
                SetVocalAudio(instance);
        }

        /// <summary>
        /// Same gating as PlayVocalAudioWithBubble but without the icon. Returns null when the
        /// world is not started or the cue is blocked.
        /// </summary>
        public AudioInstance PlayVocalAudio(string audio, int priority, AudioManager.VisibilityAdjustment visAdjustment, bool inWorld = true)
        {
            if (!this._entity.World.IsStarted)
            {
                return null;
            }

            if (CheckVocalPriority( priority ))
                return null;

            AudioInstance instance = null;
            if (inWorld == true)
            {
                instance = Singleton<AudioManager>.Use.PlayPersistentCue(audio, _entity, 1f, visAdjustment, priority );
            }
            else
            {
                instance = Singleton<AudioManager>.Use.PlayPersistentCue(audio, 1f, priority);
            }
            if (instance != null && instance.Emitter != null && !instance.Emitter.HasFinished())
                SetVocalAudio(instance);

            return instance;
        }

        public void PlaySoundOff(FInt delay)
        {
            // A delay of 0 plays on the next Update. A negative delay never plays, because
            // UpdateSoundOff requires a non-negative timer.
            _soundOffTimer = delay;
        }

        void SetVocalAudio(AudioInstance audioInstance)
        {
            // Release the shared slot if it holds this actor's current cue, so other actors can
            // use PlaySingleVocalAudio again.
            if (_singleVocalInstance == _vocalAudio)
                _singleVocalInstance = null;

            _vocalAudio = audioInstance;
        }

        public void PlaySingleVocalAudio(string audio, int priority, AudioManager.VisibilityAdjustment visAdjustment)
        {
            if (!this._entity.World.IsStarted)
            {
                return;
            }

            if (CheckVocalPriority( priority ))
                return;

            // Plays only when no shared cue exists or the existing one has finished; otherwise the
            // request is silently dropped.
            if (_singleVocalInstance == null ||
                (_singleVocalInstance.Emitter != null && _singleVocalInstance.Emitter.HasFinished()))
            {
                _vocalIconTimer = ActorVO.VocalIconPopupTimeSeconds;
                _singleVocalInstance = Singleton<AudioManager>.Use.PlayPersistentCue(audio, _entity, 1f, visAdjustment, priority );
                _vocalAudio = _singleVocalInstance;
            }
        }

        public void PlayBattleVocalAudio(string audio, int priority, AudioManager.VisibilityAdjustment visAdjustment)
        {
            if (!this._entity.World.IsStarted)
            {
                return;
            }

            if (CheckVocalPriority( priority ))
                return;

            // Prune finished battle cues, then allow at most 3 overlapping ones. They are not
            // stored in _vocalAudio, so they never block other speech.
            _battleAudio.RemoveAll(a => { return a.Emitter == null || a.Emitter.HasFinished(); });
            if (_battleAudio.Count < 3)
            {
                var instance = Singleton<AudioManager>.Use.PlayPersistentCue(audio, _entity, 1f, visAdjustment, priority );
                if (instance != null)
                    _battleAudio.Add(instance);
            }
        }

        public void Speak(LocString text, DialogType priority, float time = -1.0f, string[] strings = null)
        {
            // Dead actors never speak. While the BURROW_HOME posture is active, only
            // CommanderBarkError dialog gets through.
            if (_entity.Alive == false ||
            (_entity.IsPostureActive(PostureType.BURROW_HOME) && priority != DialogType.CommanderBarkError))
            {
                return;
            }

            // SuppressSpeech can silence error barks independently of the other checks.
            if (_suppressErrorSpeech == true && priority == DialogType.CommanderBarkError)
                return;

            // Actors that are not local and player-controlled only get the persistent quest, talk
            // and warp dialog types through.
            if ((_entity.Faction == null || _entity.Faction.IsLocal == false ||
                _entity.Faction.PlayerControlled == false) && priority != DialogType.PersistentQuest && priority != DialogType.PersistentTalk && priority != DialogType.PersistentWarp)
            {
                return;
            }

            _entity.World.Events.CommanderDialogEvent.FireEvent(_entity, new EventArgsCommanderDialog
            {
                Faction = _entity.Faction,
                Text = text,
                Type = priority,
                Time = time,
                TimePerCharacter = cCommanderDialogTimePerCharacter,
                FormatStrings = strings
            });
        }

        public void OnAggro()
        {
            // Every aggro restarts the cooldown, so repeated aggro keeps the battlecry suppressed.
            // Only an aggro after the cooldown expires schedules a new one.
            bool onCooldown = _battlecryTimer > 0;
            _battlecryTimer = _entity.GetData().BattlecryCooldown;
            if (onCooldown)
                return;

            // An already pending delay is not rescheduled. A new one is drawn uniformly from [0,
            // 0.5) seconds.
            if (_battlecryDelay <= 0)
                _battlecryDelay = GameUtils.RandomVizOnly.NextSingle() * cBattlecryDelayMaxTime;
        }

        #endregion

        #region Constants

        /// <summary>
        /// Seconds the speech icon stays visible after a bubble cue starts.
        /// </summary>
        public const float VocalIconPopupTimeSeconds        = 1.5f;
        /// <summary>
        /// Passed as TimePerCharacter in the commander dialog event.
        /// </summary>
        private const float cCommanderDialogTimePerCharacter = 0.1f;
        private const float cBattlecryDelayMaxTime = 0.5f;
        #endregion
    }
}
