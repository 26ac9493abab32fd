/*
 * Runs one match: it holds the rules, world, seeds and per-player state, and drives each
 * simulation frame. The calls come in order. Init stores the seeds and creates the factions on an
 * already assigned World. PostLoad runs once; it colours the factions, then loads them and the
 * world. Start reseeds Random, spawns the map and starts the world and script, and outside the
 * editor it hooks window focus events. Each Update then feeds external and bot inputs into the
 * factions and steps the scene and world. Bot inputs are computed on background tasks started at
 * the end of one frame and awaited at the start of the next. Stop and Dispose halt drawing and
 * updating, then tear the world down.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Serialization;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using ArmadaData;
using ArmadaData.Entities;
using ArmadaDebug;

namespace Armada
{
    public class Session : IDisposable
    {
        public const int MAX_PLAYERS = 4;
        public const int MAX_OBSERVERS = 8;
        public const uint MAX_LOBBY_MEMBERS = 8;
        public const int MAX_DECK_SIZE = 10;
        public const int DEFAULT_DECK_SIZE = 6;
        public SessionDescription Description = new SessionDescription();
        public GameRules Rules = new GameRules();
        public int DesyncCheckInterval;
        /// <summary>
        /// Sums the scene frame time on every simulated frame until a result is recorded by
        /// EndSession.
        /// </summary>
        public FInt MatchTime;
        public string WorldSeed;
        /// <summary>
        /// Start seeds Random with this outside the editor; IsStandard requires it to be 0.
        /// </summary>
        public int SessionSeed;
        /// <summary>
        /// Seeded with 0 by InitDefaults and replaced by a NetRandom(SessionSeed) in Start, so
        /// spawning always uses the session seed.
        /// </summary>
        public NetRandom Random;
        public ulong PublishedId;
        public Script Script;
        public World World;
        Task _updateTask;

        [XmlIgnore]
        public GameWrapper Game;

        [XmlIgnore]
        public GameResult Results;
        [XmlIgnore]
        public SessionStats Stats;

        /// <summary>
        /// Makes PostLoad run only once per instance.
        /// </summary>
        bool _postLoaded;

        bool _paused;
        bool _acceptInput;
        /// <summary>
        /// Starts true and is flipped by the focus handlers that Start subscribes; GetAcceptInput
        /// refuses input while it is false.
        /// </summary>
        bool _windowActive = true;

        void OnWindowDeactivated(object sender, EventArgs e)
        {
            _windowActive = false;
        }

        void OnWindowActivated(object sender, EventArgs e)
        {
            _windowActive = true;
        }

        [XmlIgnore]
        public uint InputDelay;
        [XmlIgnore]
        public bool IsStopped;

        /// <summary>
        /// True when the world seed is the description's own seed as text and no extra session seed
        /// is set, e.g. Seed 42 with WorldSeed "42" and SessionSeed 0.
        /// </summary>
        public bool IsStandard
        {
            get
            {
                return Description.Seed.ToString() == WorldSeed && SessionSeed == 0;
            }
        }

        [XmlIgnore]
        public Utils.EventListener<GameResult> SessionEndedEvent = new Utils.EventListener<GameResult>();
        [XmlIgnore]
        public Utils.EventListener<EventArgs> SessionDisposedEvent = new Utils.EventListener<EventArgs>();

        [XmlIgnore]
        public Utils.EventListener<CreditsEventArgs> CreditsEvent = new Utils.EventListener<CreditsEventArgs>();

        public class CreditsEventArgs : EventArgs
        {
            public Action OnSceneChange;
        }

        /// <summary>
        /// Bundles the same three values that Update takes as separate arguments.
        /// </summary>
        public struct UpdateInfo
        {
            public Dictionary<int, FrameEvent> inputs;
            public uint timestamp;
            public Action<uint> onFrameComplete;
        }

        /// <summary>
        /// Runs each entity type's class-level setup in a fixed order; it needs no session
        /// instance.
        /// </summary>
        public static void InitClasses()
        {
            Actor.InitClass();
            Camera.InitClass();
            TileEffect.InitClass();
            Bullet.InitClass();
            Weapon.InitClass();
            PhysicsMineral.InitClass();
            Decor.InitClass();
            Structure.InitClass();
        }

        /// <summary>
        /// Shared by the constructor and Init, so re-initialising also unpauses, re-enables input
        /// and resets Random to seed 0.
        /// </summary>
        void InitDefaults()
        {
            _paused = false;
            _acceptInput = true;
            Random = new NetRandom(0);
        }

        public Session()
        {
            InitDefaults();
        }

        bool _firstUpdate = true;
        Dictionary<int, Input> _botInputs = new Dictionary<int, Input>();
        List<Task<Tuple<int, Input>>> _botTasks = new List<Task<Tuple<int, Input>>>();

        /// <summary>
        /// Factions are created only if World is already assigned, under keys 0 up to the slot
        /// count minus one, e.g. keys 0 and 1 for a two-slot description, or MAX_PLAYERS keys when
        /// the description is null. Script must be set whenever World is, because its neutral flag
        /// is read here.
        /// </summary>
        public void Init(string worldSeed, SessionDescription description, uint inputDelay)
        {
            InitDefaults();
            InputDelay = inputDelay;

            WorldSeed = worldSeed;

            Description = description;
            if (World != null)
            {
                for (sbyte i = 0; i < (description != null ? description.NumMapSlots() : MAX_PLAYERS); ++i)
                    World.Factions.Add(i, new Faction());

                if (Script.HasNeutralFaction)
                {
                    var neutral = new Faction();
                    neutral.SetNeutral();
                    // The neutral faction sits under the fixed key -2, outside the player slot
                    // range.
                    World.Factions.Add(-2, neutral);
                }
            }
        }

        /// <summary>
        /// Order matters: rules first, then colours (read by faction loading), then each faction
        /// with its own key, and the world last so it sees fully loaded factions.
        /// </summary>
        public void PostLoad(GameWrapper game, GameRules.Usage usage)
        {
            if (_postLoaded) return;
            _postLoaded = true;

            Game = game;

            Rules.PostLoad(this, usage);

            var factionColors = DetermineArmyColors(World.Factions.Values);
            foreach (var faction in World.Factions.Values)
                faction.Color = factionColors[faction];
            //
            // load out the factions
            //
            foreach (var pair in World.Factions)
                pair.Value.PostLoad(game, this, pair.Key);

            // call into the world to do any last minute setup that needs to happen
            World.PostLoad(this);
        }

        /// <summary>
        /// In the editor the random reseed, spawning, focus hooks and script start are all skipped,
        /// but stats, faction init and world start still run.
        /// </summary>
        public void Start(bool allowPause)
        {
            DebugTools.Write("GA_Log: Session.Start() called", DebugTools.Categories.CustomLobbyEvents, DebugTools.Importance.VERBOSE);
            Rules.Start(allowPause);

            if (Rules.CurrentSessionUsage != GameRules.Usage.Editor)
            {
                Random = new NetRandom(SessionSeed);
                World.Spawn(Random);
                Game.Activated += OnWindowActivated;
                Game.Deactivated += OnWindowDeactivated;
            }

            Stats = new SessionStats(this);

            // Only active factions are initialised, each from its current food value.
            foreach (var faction in World.Factions.Values)
                if (faction.Active)
                    faction.Init(faction.Food.IntValue);

            Singleton<AudioManager>.Use.SetSession(this);
            DebugTools.Write("GA_Log: starting world", DebugTools.Categories.CustomLobbyEvents, DebugTools.Importance.VERBOSE);
            World.Start(this, Game.Content);

            if (Rules.CurrentSessionUsage != GameRules.Usage.Editor)
                World.Script.Start(Description);
        }

        /// <summary>
        /// Stop runs first, so IsStopped makes Draw and Update return early before the world is
        /// disposed. Listeners are cleared after firing, so they do not hold on to this session.
        /// </summary>
        public void Dispose()
        {
            Stop();

            Game.Activated -= OnWindowActivated;
            Game.Deactivated -= OnWindowDeactivated;

            World.Dispose();

            SessionDisposedEvent.FireEvent(this, null);

            SessionDisposedEvent.ClearListeners();
        }

        /// <summary>
        /// Tolerates a null World, so it can run before Init has set one up.
        /// </summary>
        public void Stop()
        {
            IsStopped = true;

            Singleton<AudioManager>.Use.Stop(this);

            if (World != null)
                World.Stop();
        }

        /// <summary>
        /// The first pass lets a neutral faction keep its data colour without reserving it. It
        /// gives the first faction of each FactionData that data's colour and queues duplicates and
        /// factions without data. The second pass gives each queued faction the first colour, in
        /// data-set order, that is still unused. Example: two factions sharing red data get red and
        /// then the first non-red data-set colour.
        /// </summary>
        Dictionary<Faction, Color> DetermineArmyColors(IEnumerable<Faction> factions)
        {
            Dictionary<Faction, Color> colors = new Dictionary<Faction, Color>();
            List<FactionData> claimedData = new List<FactionData>();
            List<Faction> uncolored = new List<Faction>();
            List<Color> usedColors = new List<Color>();
            foreach (var item in factions)
            {
                if (item.IsNeutral)
                {
                    colors[item] = item.Data.Color.Get();
                    continue;
                }
                if (item.Data != null && !claimedData.Contains(item.Data))
                {
                    colors[item] = item.Data.Color.Get();
                    usedColors.Add(item.Data.Color.Get());
                    claimedData.Add(item.Data);
                    continue;
                }
                uncolored.Add(item);
            }
            foreach (var uncoloredFaction in uncolored)
            {
                foreach (var faction in DataSet.Active.Factions)
                {
                    if (!usedColors.Contains(faction.Color.Get()))
                    {
                        colors[uncoloredFaction] = faction.Color.Get();
                        usedColors.Add(faction.Color.Get());
                        break;
                    }
                }
            }
            return colors;
        }

        /// <summary>
        /// True when every player in the active group is local, including when the group is empty.
        /// </summary>
        public bool IsLocalMatch
        {
            get { return PlayerGroup.Active.Players.All(x => x.Local); }
        }

        public GameRules GetRules()
        {
            return Rules;
        }

        /// <summary>
        /// Pausing freezes drawn time except in the editor, and the scene time scale multiplies the
        /// rest, e.g. dt 0.016 at scale 2 draws 0.032.
        /// </summary>
        public void Draw(float dt, bool drawUI = true)
        {
            if (IsStopped || World == null) return;

            if (GetPaused() && Rules.CurrentSessionUsage != GameRules.Usage.Editor)
                dt = 0;

            dt *= (float)World.Scene.TimeScale;

            World.Draw(dt, drawUI);
        }

        /// <summary>
        /// Unlike Draw, a pause zeroes camera time even in the editor.
        /// </summary>
        public void UpdateCameras(float dt, bool drawUI = true)
        {
            if (IsStopped || World == null) return;

            if (GetPaused())
                dt = 0;

            World.UpdateCameras(dt);            
        }

        /// <summary>
        /// Skipped entirely while the intro video plays.
        /// </summary>
        public void PrepDraw(float dt, bool drawUI = true)
        {
            if (GameWrapper.IntroVideoPlaying)
                return;

            if (IsStopped || World == null) return;

            if (GetPaused())
                dt = 0;

            World.PrepDraw(dt);
        }

        /// <summary>
        /// Runs the frame synchronously, then reports the caller's timestamp through the callback
        /// if one is given.
        /// </summary>
        public void Update(Dictionary<int, FrameEvent> inputs, uint timestamp, Action<uint> onFrameComplete)
        {
            UpdateFrame(inputs);

            if (onFrameComplete != null)
                onFrameComplete(timestamp);
        }

        /// <summary>
        /// True only while a task has been stored in _updateTask and has not finished.
        /// </summary>
        public bool IsUpdating()
        {
            if (_updateTask != null && !_updateTask.IsCompleted)
                return true;
            return false;
        }

        /// <summary>
        /// In the editor only MatchTime advances; no inputs are applied and nothing is simulated.
        /// </summary>
        void UpdateFrame(Dictionary<int, FrameEvent> inputs)
        {
            if (World == null || IsStopped) return;

            FInt dt = World.Scene.FrameTime;
            // apply the inputs to each faction
            if (Results == null)
                MatchTime += dt;

            if (Rules.CurrentSessionUsage != GameRules.Usage.Editor)
            {
                // The first frame has no bot tasks from a previous frame, so a collection with
                // zero elapsed time is queued and then waited on straight away.
                if (_firstUpdate)
                {
                    _firstUpdate = false;
                    CollectBotInputs((FInt)0); // queue up a bot input collection bfore we need it
                }

                //
                // wait for our inputs
                //                    
                for (int i = 0; i < _botTasks.Count; ++i)
                {
                    var task = _botTasks[i];
                    task.Wait();
                    var pair = task.Result; // do we want to be blocking here?? maybe might eat huge framerate drops


                    // Each task carries a distinct faction key, because the keys come from the
                    // faction dictionary.
                    _botInputs.Add(pair.Item1, pair.Item2);
                }

                //
                // update each faction with the multi-thread bot inputs
                //
                _botTasks.Clear();

                // For a faction with a bot result, that result is applied and any external input
                // under the same key is ignored.
                foreach (var item in World.Factions)
                {
                    if (_botInputs != null && _botInputs.ContainsKey(item.Key))
                    {
                        item.Value.FactionInputController.ApplyInput(_botInputs[item.Key]);
                    }
                    else if (inputs != null && inputs.ContainsKey(item.Key))
                    {
                        inputs[item.Key].Activate(item.Value);
                    }
                }
                _botInputs?.Clear();
                       
                // The scene steps before the world, and stats stop updating once a result exists.
                World.Scene.Update(dt);
                World.Update(dt);

                if (Stats != null && Results == null)
                    Stats.Update();

                // Starts next frame's bot work with this frame's dt; it runs beside the main
                // thread until the next UpdateFrame waits on it.
                CollectBotInputs(dt);
            }
        }

        /// <summary>
        /// Both collections must be empty on entry; UpdateFrame clears them before each call. Only
        /// factions that are not player controlled and have both a brain and a commander get a
        /// task.
        /// </summary>
        void CollectBotInputs(FInt dt)
        {

            DebugTools.Assert(_botInputs.Count == 0, "CollectBotInputs called when _botInputs has items");
            DebugTools.Assert(_botTasks.Count == 0, "CollectBotInputs called when _botTasks has items");

            foreach (var pair in World.Factions)
            {
                // Copied into per-iteration locals so each task captures its own faction and key.
                int index = pair.Key;
                var faction = pair.Value;
                if (!faction.PlayerControlled && faction.Brain != null && faction.Commander != null)
                    {
                    var task = new Task<Tuple<int, Input>>(
                        () =>
                        {
                            faction.Brain.Update(dt);
                            var input = faction.Brain.CollectInputs();
                            return new Tuple<int, Input>(index, input);
                        }
                    );
                    _botTasks.Add(task);
                    }
                }

            // Tasks are started only after all are created, so _botTasks is complete before any of
            // them runs.
            foreach (var task in _botTasks)
                task.Start();
        }

        /// <summary>
        /// Stores the flag and pushes it to every drawable entity, but GetPaused reports a pause
        /// only when the rules allow pausing.
        /// </summary>
        public void SetPaused(bool p)
        {
            _paused = p;
            if (World != null)
                foreach (DrawableEntity d in World.Entities.Where(e => e is DrawableEntity))
                    d.SetPaused(p);
        }

        public bool GetPaused()
        {
            return Rules.AllowPause && _paused;
        }

        public void SetAcceptInput(bool p)
        {
            _acceptInput = p;
        }

        /// <summary>
        /// Input is accepted only when enabled, the window is focused and active, a game is
        /// attached and no result has been recorded.
        /// </summary>
        public bool GetAcceptInput()
        {
            return _acceptInput && _windowActive && Game != null && Game.IsActive && Results == null;
        }

        /// <summary>
        /// Only the first result is kept; later calls return early without firing the event again.
        /// </summary>
        public void EndSession(GameResult results)
        {
            if (Results != null) return;

            Results = results;

            // Replays pause when they end so their last frame stays on screen.
            if (Rules.CurrentSessionUsage == GameRules.Usage.Replay)
                SetPaused(true);

            SessionEndedEvent.FireEvent(this, results);
        }
    }
}
