using Microsoft.Xna.Framework;
using System.Linq;
using ArmadaData;
using ArmadaDebug;

namespace Armada.SessionUtil
{
    /// <summary>
    /// Base for live and replayed sessions; subclasses supply per-frame stepping, input collection
    /// and end handling, while this class owns the timestamp and the end-of-session event.
    /// </summary>
    public abstract class SessionManager
    {
        protected GameWrapper _gameManager;
        protected EventHistory _history;
        protected uint _timeStamp;

        protected bool Complete { get; private set; }
        public Session Session { get; protected set; }

        public bool WasRankedGame { get; protected set; }
        public bool SuppressRumble { get; set; }

        /// <summary>
        /// Must run before the first Update; it resets the timestamp to 0 and clears Complete so
        /// the end event can fire again for the new session.
        /// </summary>
        protected void Init(GameWrapper game)
        {
            DebugTools.Write("GA_Log: SessionManager.Init(game={0}) called", game, DebugTools.Categories.CustomLobbyEvents, DebugTools.Importance.VERBOSE);
            _gameManager = game;
            Complete = false;
            game.TimeScale = 1;
            _timeStamp = 0;
        }

        public void Update(GameTime elapsedTime)
        {
            // Collect inputs for the current game session timestamp
            // Even if the game is paused, this update is the one that tracks chat & system messages
            CollectPendingInputs();

            // Inputs are still collected while paused, but the simulation and end check only run
            // when unpaused.
            if (!this.Session.GetPaused())
            {
                UpdateFrame();

                // Complete guards the end event so it fires once, even though Results stays
                // non-null on later frames.
                if (this.Session.Results != null && !Complete && EndSession(this.Session.Results))
                {
                    Complete = true;
                    _gameManager.SessionEndedEvent.FireEvent(this, this);
                }
            }
            else
            {
                // Pausing zeroes vibration on all four pads so no rumble keeps running while the
                // simulation is stopped.
                _gameManager.InputMgr.SetVibration(PlayerIndex.One, 0, 0);
				_gameManager.InputMgr.SetVibration(PlayerIndex.Two, 0, 0);
				_gameManager.InputMgr.SetVibration(PlayerIndex.Three, 0, 0);
				_gameManager.InputMgr.SetVibration(PlayerIndex.Four, 0, 0);
            }
        }

        // Get the timestamp
        public uint GetTimeStamp()
        {
            return _timeStamp;
        }

        // Get the total number of ticks
        public uint GetTotalTicks()
        {
            // Throws if the history has no events, since Last() needs at least one.
            return _history.History.Events.Last().Event.TimeStamp;
        }

        // Get the local match time
        public System.DateTime GetGameTime()
        {
            // DateTime ticks are 100 ns, so seconds times 10,000,000 gives ticks; 90.5 s becomes
            // 905,000,000 ticks.
            return new System.DateTime((long)(10000000.0 * (float)Session.MatchTime));
        }

        // Get the total game time based on the replay
        public virtual System.DateTime GetTotalGameTime()
        {
            return new System.DateTime((long)(10000000.0 * _history.MatchTime));
        }

        // Get the session history container
        public EventHistory GetHistory()
        {
            return _history;
        }

        /// <summary>
        ///     Calculate a session-global hash value for the purpose of identifying who has lost
        ///     sync with the game. The hash covers the positions of buildable entities, the last entity id
        ///     and the session seed.
        /// </summary>
        protected int CollectGameHash()
        {
            // XOR is order-independent, so the hash stays the same whatever order the entity list
            // is enumerated in.
            var hash = 0;
            foreach (var e in Session.World.Entities)
            {
                // Only Buildable positions enter the hash; other entities do not affect it.
                if (e is Buildable)
                {
                    hash = hash ^ (e as Buildable).WorldPosition.GetHashCode();
                }
            }
            hash = hash ^ Session.World.LastEntityId;
            hash = hash ^ Session.SessionSeed;
            return hash;
        }

        protected abstract void UpdateFrame();
        protected abstract void CollectPendingInputs();
        protected abstract void RecordUnappliedInputs();
        protected abstract bool EndSession(GameResult results);
        public abstract void Dispose();
    }
}
