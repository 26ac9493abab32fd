/*
 * Plays world ambience: one persistent weather cue taken from the current weather data, and
 * positional scatter sounds registered from a coarse sample of the terrain. Start subscribes to
 * windmill discovery, registers the terrain sources once and starts the weather cue. Update then
 * keeps only the sources nearest the audio listener playing, starting and stopping cues as that
 * nearest set changes. Stop unsubscribes and silences the wind and every playing scatter cue but
 * keeps the registered sources, so a later Start reuses them. A windmill discovery on screen plays
 * a one-shot reveal cue when it is a gristmill with no locally owned structure on its cell.
 */
using System;
using System.Collections.Generic;
using ArmadaData;

namespace Armada.Audio
{
    public class AmbienceManager
    {
        private World _world;
        private AudioInstance _sfxWind;
        /// <summary>
        /// Upper bound on scatter cues playing at once; UpdateScatterSounds keeps at most this many
        /// of the nearest sources.
        /// </summary>
        private const int MaxScatterSounds = 15;
        /// <summary>
        /// Every registered source, playing or not; SetupScatterSounds and PlayScatterSound add to
        /// it.
        /// </summary>
        private List<ScatterSound> _scatterSounds = new List<ScatterSound>();
        /// <summary>
        /// Sources whose cues are playing now; after each UpdateScatterSounds pass it matches that
        /// pass's nearest set.
        /// </summary>
        private List<ScatterSound> _activeScatterSounds = new List<ScatterSound>(MaxScatterSounds);
        private bool _scatterSoundsSetUp;

        public AmbienceManager(World world)
        {
            _world = world;
        }

        public void Start()
        {
            ArmadaDebug.DebugTools.Write("GA_Log: AmbienceManager.Start() called", ArmadaDebug.DebugTools.Categories.CustomLobbyEvents, ArmadaDebug.DebugTools.Importance.VERBOSE);
            ArmadaDebug.DebugTools.Write("GA_Log: _world.Events.WindmillDiscovered.Listen(OnWindmillDiscovered);", ArmadaDebug.DebugTools.Categories.CustomLobbyEvents, ArmadaDebug.DebugTools.Importance.VERBOSE);
            // The playing set is cleared before sources are registered; SetupScatterSounds appends
            // to _scatterSounds, which this method does not clear, so terrain sources are registered once.
            _world.Events.WindmillDiscovered.Listen(OnWindmillDiscovered);
            Console.WriteLine("_activeScatterSounds.Clear();");
            _activeScatterSounds.Clear();
            Console.WriteLine("SetupScatterSounds();");
            if (!_scatterSoundsSetUp)
            {
                SetupScatterSounds();
                _scatterSoundsSetUp = true;
            }
            Console.WriteLine("pdateWeather();");
            UpdateWeather();
        }

        public void Stop()
        {
            // The registered list is left intact; only the playing cues are stopped and the active
            // set emptied, ready for a later Start.
            _world.Events.WindmillDiscovered.StopListening(OnWindmillDiscovered);
            Stop(_sfxWind);
            foreach (ScatterSound sound in _activeScatterSounds)
            {
                Stop(sound.SFX);
            }
            _activeScatterSounds.Clear();
        }

        /// <summary>
        /// Accepts a null instance or one without an emitter, which covers a wind cue that was
        /// never started.
        /// </summary>
        private void Stop(AudioInstance sfx)
        {
            if (sfx != null && sfx.Emitter != null)
            {
                sfx.Emitter.Stop();
            }
        }

        public void UpdateWeather()
        {
            // Only one wind cue plays at a time: the previous emitter is stopped before any
            // replacement starts.
            if (_sfxWind != null)
            {
                _sfxWind.Emitter.Stop();
            }
            // With no weather, or no ambient audio in its data, the old cue stays stopped and no
            // new one starts.
            if (_world.Weather != null && _world.Weather.Data.AmbientAudio != null)
            {
                _sfxWind = Singleton<AudioManager>.Use.PlayPersistentCue(_world.Weather.Data.AmbientAudio, 1f, 0, 0f, -1f);
            }
        }

        /// <summary>
        /// Registers a source without playing it; its cue starts only once UpdateScatterSounds
        /// ranks it among the nearest MaxScatterSounds sources. The returned object is the handle
        /// StopScatterSound expects.
        /// </summary>
        public ScatterSound PlayScatterSound(string sfxName, FPoint position)
        {
            ScatterSound sound = new ScatterSound { Position = position, SFXName = sfxName };
            _scatterSounds.Add(sound);
            return sound;
        }

        /// <summary>
        /// Unregisters the source; a source that was playing is stopped on the next
        /// UpdateScatterSounds pass that gets past its early return, since it can no longer enter
        /// the nearest set.
        /// </summary>
        public void StopScatterSound(ScatterSound s)
        {
            _scatterSounds.Remove(s);
        }

        public void Update()
        {
            UpdateScatterSounds();
        }

        private void UpdateScatterSounds()
        {
            // With no camera or in a menu session nothing changes, so cues already playing keep
            // playing.
            if (_world.Cameras.Count <= 0 || _world.GetRules().CurrentSessionUsage == GameRules.Usage.Menu)
            {
                return;
            }
            // Rebuilt every pass as a list sorted by ascending squared distance, holding at most
            // MaxScatterSounds entries.
            List<ScatterSound> newActive = new List<ScatterSound>(MaxScatterSounds);
            FPoint listenerPos = Singleton<AudioManager>.Use.GetListenerPosition();
            foreach (ScatterSound sound in _scatterSounds)
            {
                sound.DistSqToListener = (sound.Position - listenerPos).LengthSquared();
                if (newActive.Count == 0)
                {
                    newActive.Add(sound);
                }
                else
                {
                    // Insertion from the back: the loop walks down until the sound is farther than
                    // the entry before the slot, or reaches the front. With distances [4, 9], a
                    // sound at 6 fails at slot 2 (6 > 9 is false), passes at slot 1 (6 > 4) and
                    // gives [4, 6, 9]. A sound at the same distance as an entry goes ahead of it.
                    for (int index = newActive.Count; index >= 0; index--)
                    {
                        if (index == 0 || newActive.Count > 0 && sound.DistSqToListener > newActive[index - 1].DistSqToListener)
                        {
                            // A slot at index MaxScatterSounds or beyond means the sound is
                            // farther than all fifteen kept entries, so it is dropped.
                            if (index >= MaxScatterSounds)
                            {
                                break;
                            }
                            // When the list is full, the farthest entry is evicted first so the
                            // count stays at the limit.
                            if (newActive.Count == MaxScatterSounds)
                            {
                                newActive.RemoveAt(MaxScatterSounds - 1);
                            }
                            newActive.Insert(index, sound);
                            break;
                        }
                    }
                }
            }
            // Sources that leave the nearest set are stopped and dropped; sources that stay keep
            // their running cue instance.
            foreach (ScatterSound sound in _activeScatterSounds)
            {
                if (!newActive.Contains(sound))
                {
                    Stop(sound.SFX);
                }
            }
            _activeScatterSounds.RemoveAll(s => !newActive.Contains(s));
            // Only newcomers get a fresh persistent cue at their position; SFX is overwritten each
            // time a source comes back into the set.
            foreach (ScatterSound sound in newActive)
            {
                if (!_activeScatterSounds.Contains(sound))
                {
                    sound.SFX = Singleton<AudioManager>.Use.PlayPersistentCue(sound.SFXName, sound.Position, 1f, AudioManager.VisibilityAdjustment.None, 0f);
                    _activeScatterSounds.Add(sound);
                }
            }
        }

        public void OnWindmillDiscovered(object sender, Mineral e)
        {
            // The reveal cue needs the mineral on screen, no locally owned structure on its grid
            // cell, and structure data equal to the gristmill data.
            if (_world.IsOnScreen(e.Renderer.Bounds))
            {
                Structure structure = _world.GetStructure(e.GridPosition);
                if (structure != null && _world.IsTeamLocal(structure.TeamIndex))
                {
                    return;
                }
                if (e.GetData().Structure.Data == DataSet.Active.GristmillData)
                {
                    Singleton<AudioManager>.Use.PlayCue("event:/sfx/general/map_landmark_reveal", 1f, 0f, 1f);
                }
            }
        }

        public void SetupScatterSounds()
        {
            // Samples every fifth cell along each axis of the play area, so a 100 by 100 area
            // gives 20 by 20 sample points, each registering at most one source.
            for (int x = _world.PlayArea.X; x < _world.PlayArea.Right; x += 5)
            {
                for (int z = _world.PlayArea.Y; z < _world.PlayArea.Bottom; z += 5)
                {
                    TerrainData terrain = _world.GetTerrainData(x, z);
                    if (terrain != null)
                    {
                        if (terrain.Water)
                        {
                            // Counts water cells in the 3x3 block centred on the sample, the
                            // sample included, so the count runs from 1 to 9; cells outside the
                            // world are not counted.
                            int waterCount = 0;
                            for (int dx = -1; dx <= 1; dx++)
                            {
                                for (int dz = -1; dz <= 1; dz++)
                                {
                                    Point2 neighbour = new Point2(x + dx, z + dz);
                                    if (_world.IsInWorld(neighbour))
                                    {
                                        TerrainData neighbourTerrain = _world.GetTerrainData(neighbour.X, neighbour.Z);
                                        if (neighbourTerrain != null && neighbourTerrain.Water)
                                        {
                                            waterCount++;
                                        }
                                    }
                                }
                            }
                            // All nine cells water gives the waves cue, five to eight gives the
                            // stream cue and one to four gives the shore cue; for example, six
                            // water cells picks the stream cue.
                            if (waterCount == 9)
                            {
                                PlayScatterSound("event:/sfx/ambience/local/water_waves", _world.GetWorldPosition(new Point2(x, z)));
                            }
                            else if (waterCount > 4)
                            {
                                PlayScatterSound("event:/sfx/ambience/local/water_stream", _world.GetWorldPosition(new Point2(x, z)));
                            }
                            else
                            {
                                PlayScatterSound("event:/sfx/ambience/local/water_shore", _world.GetWorldPosition(new Point2(x, z)));
                            }
                        }
                        else if (terrain.AmbientSFX != null)
                        {
                            // A land cell registers its terrain's own ambient cue when it has one;
                            // otherwise it registers nothing.
                            PlayScatterSound(terrain.AmbientSFX, _world.GetWorldPosition(new Point2(x, z)));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// One positional ambient source. SFX is null until the source is first chosen and then
        /// holds the last cue started for it; DistSqToListener is rewritten on every
        /// UpdateScatterSounds pass and is used only for ranking.
        /// </summary>
        public class ScatterSound
        {
            public FPoint Position;
            public string SFXName;
            public AudioInstance SFX;
            public FInt DistSqToListener;
        }
    }
}
