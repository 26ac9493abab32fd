/*
 * Drives game audio through FMOD Studio. LoadContent loads the sound banks, reads the mixer VCAs
 * and applies saved volumes. SetSession and Stop bind the manager to one game session and its
 * world. Each frame Update sets one listener per active camera, fires delayed cues whose timers
 * ran out, ticks FMOD, and advances the persistent emitter pool and the music manager. One-shot
 * cues go straight to FMOD; persistent cues are prepared in a pooled AudioInstance, can be gated
 * by team vision and listener distance, then started by PlayEmitter.
 */
using Armada.Graphics;
using ArmadaData;
using ArmadaDebug;
using FMOD.Studio;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Newtonsoft.Json;
using Steamworks;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Armada
{
    /// <summary>
    /// Reached as a singleton. LoadContent must run before Update or any persistent cue, because
    /// _emitters is created there.
    /// </summary>
    public class AudioManager : Singleton<AudioManager>
    {
        /// <summary>
        /// Values are cast to int to index _audioVCAs, so the order MUSIC=0, SFX=1, VO=2 must match
        /// the order in which the master bank lists its VCAs.
        /// </summary>
        public enum AudioCategory
        {
            MUSIC,
            SFX,
            VO
        };

        /// <summary>
        /// How playback reacts to whether a local team can see the sound's cell. Mute skips the cue
        /// when it is not visible, Volume sets the event's "visible" parameter to 1 or 0, and None
        /// ignores vision.
        /// </summary>
        public enum VisibilityAdjustment
        {
            None,
            Volume,
            Mute
        };

        /// <summary>
        /// Null until the master bank loads; this null state doubles as the Initialized flag.
        /// </summary>
        private VCA[] _audioVCAs;


        /// <summary>
        /// Holds persistent cues. New ones are added as pending and are merged by
        /// CopyPendingToUsedAndClear in Update or Stop before the pool's own Update.
        /// </summary>
        private PooledResource<AudioInstance> _emitters;

        private Session _session;

        private World _world;

        /// <summary>
        /// The position given to the most recent UpdateListenerPosition call, with Y holding the
        /// camera distance; with several cameras it is the last active one. Distance culling in
        /// PlayCue and PlayPersistentCue measures against it.
        /// </summary>
        private FPoint _listenerPosition;

        /// <summary>
        /// The listener count last sent to FMOD, so SetNumListeners is only called when the number
        /// of active cameras changes.
        /// </summary>
        private int _numListeners;

        /// <summary>
        /// Incremented for each delayed cue so every entry gets its own key in _timedCues.
        /// </summary>
        private int _lastId;

        /// <summary>
        /// Delayed cues keyed by id, each holding the cue name and the remaining delay in the same
        /// units as Update's elapsedTime.
        /// </summary>
        public Dictionary<int, Tuple<string, float>> _timedCues = new Dictionary<int, Tuple<string, float>>();

        private bool Initialized { get { return (_audioVCAs != null); } }

        public void LoadContent(ContentManager Content)
        {
            try
            {
                // Banks are resolved relative to the content root's audio folder; the strings bank
                // lets cues be played by their "event:/..." paths.
                FMODUnity.RuntimeManager.SetBankPath(Filesystem.CONTENT_ROOT + "/audio");
                FMODUnity.RuntimeManager.LoadBank("Master Bank.bank");
                FMODUnity.RuntimeManager.LoadBank("Master Bank.strings.bank");
                FMODUnity.RuntimeManager.LoadBank("music.bank");
                FMODUnity.RuntimeManager.LoadBank("sfx_ambience.bank");
                FMODUnity.RuntimeManager.LoadBank("sfx_general.bank");
                FMODUnity.RuntimeManager.LoadBank("sfx_story.bank");
                FMODUnity.RuntimeManager.LoadBank("ui.bank");
                FMODUnity.RuntimeManager.LoadBank("unit_other_mouse.bank");
                FMODUnity.RuntimeManager.LoadBank("unit_other_pig.bank");
                FMODUnity.RuntimeManager.LoadBank("unit_shared.bank");
                FMODUnity.RuntimeManager.LoadBank("unit_structures.bank");
                FMODUnity.RuntimeManager.LoadBank("unit_t1_lizard.bank");
                FMODUnity.RuntimeManager.LoadBank("unit_t1_mole.bank");
                FMODUnity.RuntimeManager.LoadBank("unit_t1_pigeon.bank");
                FMODUnity.RuntimeManager.LoadBank("unit_t1_squirrel.bank");
                FMODUnity.RuntimeManager.LoadBank("unit_t1_toad.bank");
                FMODUnity.RuntimeManager.LoadBank("unit_t2_chameleon.bank");
                FMODUnity.RuntimeManager.LoadBank("unit_t2_falcon.bank");
                FMODUnity.RuntimeManager.LoadBank("unit_t2_ferret.bank");
                FMODUnity.RuntimeManager.LoadBank("unit_t2_skunk.bank");
                FMODUnity.RuntimeManager.LoadBank("unit_t2_snake.bank");
                FMODUnity.RuntimeManager.LoadBank("unit_t3_badger.bank");
                FMODUnity.RuntimeManager.LoadBank("unit_t3_boar.bank");
                FMODUnity.RuntimeManager.LoadBank("unit_t3_fox.bank");
                FMODUnity.RuntimeManager.LoadBank("unit_t3_owl.bank");
                FMODUnity.RuntimeManager.LoadBank("unit_t3_wolf.bank");
                FMODUnity.RuntimeManager.LoadBank("vo_capitalists.bank");
                FMODUnity.RuntimeManager.LoadBank("vo_clergy.bank");
                FMODUnity.RuntimeManager.LoadBank("vo_commoners.bank");
                FMODUnity.RuntimeManager.LoadBank("vo_military.bank");

                FMOD.Studio.Bank bank;
                // The VCAs are read from the master bank. If it is invalid, for example with no
                // sound device, _audioVCAs stays null and the manager runs with Initialized false.
                FMODUnity.RuntimeManager.StudioSystem.getBank("Master Bank.bank", out bank);
                DebugTools.Assert(bank.isValid(), "FMOD - unable to getBank(). Are we running in NOSOUND mode?");
                if (bank.isValid())
                {
                    bank.getVCAList(out _audioVCAs);
                }
            }
            catch (Exception ex)
            {
                // Failures are logged rather than rethrown so the game carries on silently, and
                // the code after the catch still runs.
                DebugTools.Warn("FMOD could not be initialized. Please update your audio drivers.", DebugTools.Categories.FMOD);
                DebugTools.Error(ex.ToString(), DebugTools.Categories.Initialization);
            }

            // Voice shares the sound-effects volume option. Without VCAs these calls do nothing.
            SetCategoryVolume(AudioCategory.MUSIC, OptionsData.Active.Sound.VolumeMusic);
            SetCategoryVolume(AudioCategory.SFX, OptionsData.Active.Sound.VolumeSound);
            SetCategoryVolume(AudioCategory.VO, OptionsData.Active.Sound.VolumeSound);

            // Created even when FMOD failed, so later pool calls always have an object to work on.
            _emitters = new PooledResource<AudioInstance>();

            MusicManager.Use.Init();
        }

        public void Dispose()
        {
            // Releases the FMOD Studio system that every other method here plays through.
            FMODUnity.RuntimeManager.StudioSystem.release();
        }

        /// <summary>
        /// Sets the FMOD VCA gain for one category; ignored until the banks have loaded.
        /// </summary>
        public void SetCategoryVolume(AudioCategory cat, float volume)
        {
            if(_audioVCAs != null)
            {
                _audioVCAs[(int)cat].setVolume(volume);
            }
        }

        /// <summary>
        /// Tears down only the currently bound session; any other session passed in is ignored.
        /// </summary>
        public void Stop(Session session)
        {
            if(session == _session)
            {
                // Emitters attached to an entity in this session's world are destroyed, and every
                // instance is flagged for removal whatever it is attached to.
                _emitters.ForEach_Modify(i =>
                {
                    if(i.Entity != null && i.Entity.World == session.World)
                    {
                        i.Emitter.Destroy();
                    }
                    i.Remove();
                });

                // Pending instances are merged first so cues created this frame are cleared too,
                // then the pool is emptied.
                _emitters?.CopyPendingToUsedAndClear();
                _emitters?.Clear();
                _emitters?.Cleanup();
                MusicManager.Use.SetSession(null);
                // With _world null afterwards, positional PlayCue calls return early until
                // SetSession is called again.
                _session = null;
                _world = null;
            }
        }

        /// <summary>
        /// Binds a new session, stopping the previous one first if it differs. Rebinding the same
        /// session keeps its emitters.
        /// </summary>
        public void SetSession(Session session)
        {
            if(session != _session && _session != null)
            {
                Stop(_session);
            }

            _session = session;
            // Reads World directly, so session must not be null.
            _world = _session.World;

            _emitters?.Cleanup();
            MusicManager.Use.SetSession(session);
        }

        /// <summary>
        /// Converts the logical position to FMOD space with GetPixelWorldPosition, then puts back
        /// the original Y, so the listener height is whatever the caller stored there (the camera
        /// distance when called from Update).
        /// </summary>
        public void UpdateListenerPosition(int listener, FPoint pos)
        {
            if (!Initialized)
                return;
            _listenerPosition = pos;
            var posVector = _world.GetPixelWorldPosition(pos.ToVector3());
            posVector.Y = pos.Y;
            FMODUnity.RuntimeManager.SetListenerLocation(listener, posVector);
        }

        public FPoint GetListenerPosition()
        {
            return _listenerPosition;
        }

        public void Update(float elapsedTime)
        {
            // Starts at 1 so FMOD always keeps at least one listener. For example, 3 active
            // cameras give 3 listeners indexed 0 to 2, while 0 active cameras keep 1 listener
            // whose position is not updated.
            var numActiveCameras = 1;

            if (_world != null)
            {
                var cameraCount = 0;
                for (var i = 0; i < _world.Cameras.Count; i++)
                {
                    var camera = _world.Cameras[i];
                    if (camera.Active)
                    {
                        cameraCount++;
                    }
                }
                if(cameraCount > numActiveCameras)
                {
                    numActiveCameras = cameraCount;
                }
            }

            if (_numListeners != numActiveCameras && Initialized)
            {
                FMODUnity.RuntimeManager.SetNumListeners(numActiveCameras);
                _numListeners = numActiveCameras;
            }

            // Listener indexes follow the order of active cameras in _world.Cameras and skip
            // inactive ones.
            var listenerIndex = 0;
            if(_world != null)
            {
                for (var i = 0; i < _world.Cameras.Count; i++)
                {
                    var camera = _world.Cameras[i];
                    if (camera.Active)
                    {
                        var pos = camera.WorldPosition;
                        pos.Y = camera.GetData().Distance;

                        UpdateListenerPosition(listenerIndex, pos);

                        listenerIndex++;
                    }
                }
            }
            

            ////Timed Cues
            List<int> toUpdate = _timedCues.Keys.ToList();
            // Keys are copied to a list first because entries are removed or replaced inside the
            // loop, which would break enumeration of the dictionary itself. For example, a 0.5
            // delay with 0.2 per frame goes 0.3, then 0.1, then -0.1, and plays on the third
            // Update.
            foreach (var key in toUpdate)
            {
                var value = _timedCues[key];

                var newValue = value.Item2 - elapsedTime;
                if (newValue <= 0)
                {
                    // Only the name is stored, so a delayed cue plays unpositioned, at default
                    // volume and pitch.
                    PlayCue(value.Item1);

                    _timedCues.Remove(key);
                }
                else
                    _timedCues[key] = new Tuple<string, float>(value.Item1, newValue);
            }

            // FMOD is ticked and pending emitters are merged before the pool's Update runs. All of
            // this is skipped when the banks failed to load.
            if (Initialized)
            {
                FMODUnity.RuntimeManager.Update();

                _emitters.CopyPendingToUsedAndClear();
                _emitters.Update(elapsedTime);

                MusicManager.Use.Update(elapsedTime);
            }
        }

        /// <summary>
        /// Returns the army index of the first local, non-observer, non-bot player whose faction is
        /// alive. Failing that, it returns the key of the first living faction, or 0 when none is
        /// alive.
        /// </summary>
        public int GetLocalAudioSource()
        {
            foreach (var p in PlayerGroup.Active.Players)
            {
                Faction faction;
                if (p.Local && !p.Observer && !p.IsBot && _session.World.Factions.TryGetValue(p.ArmyIndex, out faction) && faction.Alive)
                    return p.ArmyIndex;
            }

            return _session.World.Factions.FirstOrDefault(f => f.Value.Alive).Key;
        }

        /// <summary>
        /// Fires a one-shot cue at a map position after the optional vision and distance checks;
        /// does nothing while no world is bound.
        /// </summary>
        public void PlayCue(string cueName, FPoint pos, float pitch, VisibilityAdjustment visAdjustment, float maxDistance = 0.0f)
        {
            if (_world == null)
                return;

            if (visAdjustment == VisibilityAdjustment.Mute)
            {
                // Any negative local team id counts as seeing everything; otherwise at least one
                // local team must see the cell.
                var hasVision = _world.LocalTeams.Any(t => t < 0) || _world.LocalTeams.Any(t => _world.Teams[t].Visibility.GetVisible(new Point2(pos)));
                if (!hasVision)
                    return;
            }

            if (maxDistance != 0.0f)
            {
                // X and Z are differences, but Y is the listener's own Y, so the camera distance
                // always adds to the squared length. For example, listener (10, 5, 10) and a cue
                // at X 13, Z 14 give 9 + 25 + 16 = 50, so maxDistance 7 (49) culls it. A value of
                // zero turns the check off.
                var dist = new FPoint(_listenerPosition.X - pos.X, _listenerPosition.Y, _listenerPosition.Z - pos.Z);
                if (dist.LengthSquared() > maxDistance * maxDistance)
                    return;
            }

            var finalPos = _world.GetPixelWorldPosition(pos.ToVector3());
            FMODUnity.RuntimeManager.PlayOneShot(cueName, finalPos, 1f, pitch);
        }

        /// <summary>
        /// Works like the position overload, but uses the entity's grid cell for vision and its
        /// draw position for distance and placement.
        /// </summary>
        public void PlayCue(string cueName, DrawableEntity entity, VisibilityAdjustment visAdjustment, float maxDistance = 0.0f, float pitch = 1.0f)
        {
            if (_world == null)
                return;

            if (visAdjustment == VisibilityAdjustment.Mute)
            {
                var hasVision = _world.LocalTeams.Any(t => t < 0) || _world.LocalTeams.Any(t => _world.Teams[t].Visibility.GetVisible(entity.GridPosition));
                if (!hasVision)
                    return;
            }

            if (maxDistance != 0.0f)
            {
                var dist = new FPoint(_listenerPosition.X - entity.DrawPosition.X, _listenerPosition.Y, _listenerPosition.Z - entity.DrawPosition.Z);
                if (dist.LengthSquared() > maxDistance * maxDistance)
                    return;
            }

            var finalPos = _world.GetPixelWorldPosition(entity.DrawPosition.ToVector3());
            FMODUnity.RuntimeManager.PlayOneShot(cueName, finalPos, 1f, pitch);
        }

        /// <summary>
        /// Plays an unpositioned one-shot at the origin and needs no session. A positive delay
        /// queues it in _timedCues instead of playing it now.
        /// </summary>
        public void PlayCue(string cueName, float volume = 1.0f, float delay = 0.0f, float pitch = 1.0f)
        {
            if (string.IsNullOrEmpty(cueName))
                return;

            if (delay > 0)
            {
                _timedCues.Add(_lastId++, new Tuple<string, float>(cueName, delay));
                return;
            }

            FMODUnity.RuntimeManager.PlayOneShot(cueName, Vector3.Zero, volume, pitch);
        }

        /// <summary>
        /// DO NOT STORE OR KEEP REFERENCE TO THIS INSTANCE BEYOND ONE FRAME
        /// </summary>
        public AudioInstance PlayPersistentCue(string cueName, float pitch, int priority = 0, float maxDistance = 0f, float lookahead = -1.0f)
        {
            // The instance joins the pool as pending. On an invalid event it is flagged for
            // removal and null is returned, so callers must check for null.
            var instance = _emitters.CreatePending();
            instance.Entity = null;
            instance.Emitter = new FMODUnity.StudioEventEmitter();
            instance.Emitter.Event = cueName;
            instance.Emitter.PrepareEvent();
            if (!instance.Emitter.EventInstance.isValid())
            {
                instance.RemoveFlag = true;
                return null;
            }
            // Only a non-negative lookahead is written to the event's schedule lookahead property;
            // the default of -1 leaves FMOD's own value.
            if (lookahead >= 0)
            {
                instance.Emitter.EventInstance.setProperty(FMOD.Studio.EVENT_PROPERTY.SCHEDULE_LOOKAHEAD, lookahead);
            }
            PlayEmitter(instance, 1f, pitch);
            return instance;
        }

        /// <summary>
        /// DO NOT STORE OR KEEP REFERENCE TO THIS INSTANCE BEYOND ONE FRAME
        /// </summary>
        public AudioInstance PlayPersistentCue(string cueName, DrawableEntity entity, float pitch, VisibilityAdjustment visAdjustment, int priority = 0, float maxDistance = 0f, float lookahead = -1.0f)
        {
            if(visAdjustment == VisibilityAdjustment.Mute)
            {
                var hasVision = _world.LocalTeams.Any(t => t < 0) || _world.LocalTeams.Any(t => _world.Teams[t].Visibility.GetVisible(entity.GridPosition));
                if (!hasVision)
                    return null;
            }

            // Distance culling is skipped when no entity is given.
            if (maxDistance != 0f && entity != null)
            {
                var dist = new FPoint(_listenerPosition.X - entity.DrawPosition.X, _listenerPosition.Y, _listenerPosition.Z - entity.DrawPosition.Z);
                if (dist.LengthSquared() > maxDistance * maxDistance)
                    return null;
            }

            var instance = _emitters.CreatePending();
            instance.Entity = entity;
            instance.Emitter = new FMODUnity.StudioEventEmitter();
            instance.Emitter.Event = cueName;
            instance.Emitter.PrepareEvent();
            instance.Priority = priority;
            instance.VisibilityBehavior = visAdjustment;
            if (!instance.Emitter.EventInstance.isValid())
            {
                instance.RemoveFlag = true;
                return null;
            }

            // Volume mode sets the "visible" parameter once, at start; how loud the event then
            // plays depends on how the event handles that parameter.
            if (entity != null && visAdjustment == VisibilityAdjustment.Volume)
            {
                AdjustVolumeForVisibility(instance.Emitter, entity.GridPosition);
            }
            if (lookahead >= 0.0f)
            {
                instance.Emitter.EventInstance.setProperty(FMOD.Studio.EVENT_PROPERTY.SCHEDULE_LOOKAHEAD, lookahead);
            }
            PlayEmitter(instance, 1f, pitch);
            return instance;
        }

        /// <summary>
        /// DO NOT STORE OR KEEP REFERENCE TO THIS INSTANCE BEYOND ONE FRAME
        /// </summary>
        public AudioInstance PlayPersistentCue(string cueName, FPoint pos, float pitch, VisibilityAdjustment visAdjustment, float maxDistance = 0f)
        {
            if (visAdjustment == VisibilityAdjustment.Mute)
            {
                var hasVision = _world.LocalTeams.Any(t => t < 0) || _world.LocalTeams.Any(t => _world.Teams[t].Visibility.GetVisible(new Point2(pos)));
                if (!hasVision)
                    return null;
            }

            if (maxDistance != 0f)
            {
                var dist = new FPoint(_listenerPosition.X - pos.X, _listenerPosition.Y, _listenerPosition.Z - pos.Z);
                if (dist.LengthSquared() > maxDistance * maxDistance)
                    return null;
            }

            // Stores the converted position with UsePosition set. PlayEmitter below converts the
            // raw pos again for the start location.
            var finalPos = _world.GetPixelWorldPosition(pos.ToVector3());

            var instance = _emitters.CreatePending();
            instance.Position = finalPos;
            instance.Entity = null;
            instance.UsePosition = true;
            instance.Emitter = new FMODUnity.StudioEventEmitter();
            instance.Emitter.Event = cueName;
            instance.Emitter.PrepareEvent();
            if (!instance.Emitter.EventInstance.isValid())
            {
                instance.RemoveFlag = true;
                return null;
            }
            
            if(visAdjustment == VisibilityAdjustment.Volume)
            {
                AdjustVolumeForVisibility(instance.Emitter, new Point2(pos));
            }
            PlayEmitter(instance, 1f, pos, pitch);
            return instance;
        }

        /// <summary>
        /// Unlike the Mute checks, only a team id of exactly -1 counts as full vision, and team ids
        /// missing from Teams count as not seeing. Nothing is set while no session is bound.
        /// </summary>
        public void AdjustVolumeForVisibility(FMODUnity.StudioEventEmitter emitter, Point2 pos)
        {
            if(_session != null)
            {
                bool hasVision = _session.World.LocalTeams.Any(t => t == -1 || (_session.World.Teams.ContainsKey(t) && _session.World.Teams[t].Visibility.GetVisible(pos)));
                emitter.SetParameter("visible", hasVision ? 1 : 0);
            }
        }

        /// <summary>
        /// DO NOT STORE OR KEEP REFERENCE TO THIS INSTANCE BEYOND ONE FRAME
        /// </summary>
        public AudioInstance PlayPersistentCue(string cueName, int priority, float pitch)
        {
            // Variant with a priority and no position: UsePosition is false and the event starts
            // at the origin.
            var instance = _emitters.CreatePending();
            instance.Position = Vector3.Zero;
            instance.Entity = null;
            instance.Priority = priority;
            instance.UsePosition = false;
            instance.Emitter = new FMODUnity.StudioEventEmitter();
            instance.Emitter.Event = cueName;
            instance.Emitter.PrepareEvent();
            if (!instance.Emitter.EventInstance.isValid())
            {
                instance.RemoveFlag = true;
                return null;
            }
            PlayEmitter(instance, 1f, pitch);
            return instance;
        }

        /// <summary>
        /// DO NOT STORE OR KEEP REFERENCE TO THIS INSTANCE BEYOND ONE FRAME
        /// </summary>  
        public AudioInstance GetPersistentCue(DrawableEntity entity, string cueName)
        {
            // Prepares an emitter without starting it or checking that the event is valid; the
            // caller starts it later with PlayEmitter. UsePosition follows whether an entity is
            // attached.
            var instance = _emitters.CreatePending();
            instance.Entity = entity;
            instance.UsePosition = entity != null;
            instance.Emitter = new FMODUnity.StudioEventEmitter();
            instance.Emitter.Event = cueName;
            instance.Emitter.PrepareEvent();
            return instance;
        }

        public void PlayEmitter(AudioInstance emitter, float volume = 1f, float pitch = 1f)
        {
            // Invalid events are skipped silently. The start position comes from the attached
            // entity's world position, or the origin when there is none.
            if (!emitter.Emitter.EventInstance.isValid())
                return;

            var pos = Vector3.Zero;
            if (emitter.Entity != null)
            {
                pos = _world.GetPixelWorldPosition(emitter.Entity.WorldPosition.ToVector3());
            }
            // Volume and pitch are only set when they differ from 1, so the event's own defaults
            // apply otherwise.
            if(volume != 1f)
            {
                emitter.Emitter.EventInstance.setVolume(volume);
            }
            if(pitch != 1f)
            {
                emitter.Emitter.EventInstance.setPitch(pitch);
            }
            emitter.Emitter.StartPreparedEvent(pos);
        }

        public void PlayEmitter(AudioInstance emitter, float volume, FPoint pos, float pitch)
        {
            if (!emitter.Emitter.EventInstance.isValid())
                return;

            // Starts at an explicit map position, converted to FMOD space like the other
            // positional calls.
            var finalPos = _world.GetPixelWorldPosition(pos.ToVector3());
            if (volume != 1f)
            {
                emitter.Emitter.EventInstance.setVolume(volume);
            }
            if (pitch != 1f)
            {
                emitter.Emitter.EventInstance.setPitch(pitch);
            }
            emitter.Emitter.StartPreparedEvent(finalPos);
        }

        /// <summary>
        /// Preset FMOD event paths for menu buttons. Fields left unset are null, and
        /// PlayCue(string, ...) returns early on null or empty names, so passing one of them plays
        /// nothing.
        /// </summary>
        public class ButtonStyle
        {
            public string Hover;
            public string Activate;
            public string Deactivate;

            public static ButtonStyle Main = new ButtonStyle
            {
                Hover = "event:/ui/menu_nav_roll_mouse",
                Activate = "event:/ui/menu_nav_click_main"
            };
            public static ButtonStyle Start = new ButtonStyle
            {
                Hover = "event:/ui/menu_nav_roll_mouse",
                Activate = "event:/ui/menu_nav_startgame"
            };
            public static ButtonStyle Resume = new ButtonStyle
            {
                Hover = "event:/ui/menu_nav_roll_mouse",
                Activate = "event:/ui/game_unpause"
            };
            public static ButtonStyle Normal = new ButtonStyle
            {
                Hover = "event:/ui/menu_nav_roll_mouse",
                Activate = "event:/ui/menu_nav_click_forward"
            };
            public static ButtonStyle Minor = new ButtonStyle
            {
                Hover = "event:/ui/menu_nav_roll_mouse",
                Activate = "event:/ui/menu_nav_subclick_on",
                Deactivate = "event:/ui/menu_nav_subclick_off"
            };
            public static ButtonStyle Back = new ButtonStyle
            {
                Hover = "event:/ui/menu_nav_roll_mouse",
                Activate = "event:/ui/menu_nav_click_back"
            };
            public static ButtonStyle Clear = new ButtonStyle
            {
                Hover = "event:/ui/menu_nav_roll_mouse",
                Activate = "event:/ui/menu_army_units_clear"
            };
            public static ButtonStyle OptionSelector = new ButtonStyle
            {
                Hover = "event:/ui/menu_nav_roll_mouse"
            };
            public static ButtonStyle ScrollLeft = new ButtonStyle
            {
                Hover = "event:/ui/menu_nav_roll_mouse",
                Activate = "event:/ui/menu_nav_scroll_left",
            };
            public static ButtonStyle ScrollRight = new ButtonStyle
            {
                Hover = "event:/ui/menu_nav_roll_mouse",
                Activate = "event:/ui/menu_nav_scroll_right",
            };
            /// <summary>
            /// Has no event for hover, activate or deactivate.
            /// </summary>
            public static ButtonStyle None = new ButtonStyle() { };
        }
    }
}
