using System;
using System.Collections.Generic;
using System.Linq;
using ArmadaData;

namespace Armada.SessionUtil
{
    /// <summary>
    /// Plays a recorded EventHistory back through the session one timestamp per frame and checks
    /// recorded hashes to detect drift.
    /// </summary>
    public class SessionReplayManager : SessionManager
    {
        private int _replayIndex;
        private int _hashIndex;

        internal SessionReplayManager()
        {
        }

        /// <summary>
        /// Init runs before the description check, so the game wrapper is already assigned even
        /// when this throws.
        /// </summary>
        internal Session StartSession(GameWrapper game, EventHistory history, Session session, bool rankedGame)
        {
            _history = history;
            Init(game);
            _replayIndex = 0;
            _hashIndex = 0;
            WasRankedGame = rankedGame;

            if (_history.Description == null)
            {
                throw new InvalidOperationException("Replay file contains an error in its SessionDescription and cannot be started.");
            }

            Session = session;

            // Deterministic random :D
            Session.SessionSeed = _history.RandomSeed;

            // Assign tags and teams
            foreach (var player in _history.Players)
            {
                // Teams are set before PostLoad, and players are bound only after it.
                this.Session.World.Factions[player.ArmyIndex].Team = player.Team;

                // A card with null Data means the deck was not parsed, and the replay is refused
                // rather than started.
                if (player.Deck.Cards.Any(c => c.Data == null))
                {
                    throw new InvalidOperationException("Replay file contains deck items that were not adequately parsed.");
                }
            }

            Session.PostLoad(game, GameRules.Usage.Replay);

            // AFTER posting a descriptions we can assign players
            foreach (var player in _history.Players)
            {
                // SetPlayer is called only after PostLoad has set up the session from its
                // description.
                this.Session.World.Factions[player.ArmyIndex].SetPlayer(player);
            }

            game.SessionStartedEvent.FireEvent(this, this);

            Session.Start(true); // Start the server-client sync updates

            return Session;
        }

        protected override void CollectPendingInputs()
        {
            // We are a readonly type of session, no inputs are being generated.
        }

        protected override void RecordUnappliedInputs()
        {
        }

        protected override void UpdateFrame()
        {
            // scan forwards in the hash index to see if our "next" one checks out, this
            // approach works with variable time-delta, something that may happen if simulating
            // speed is ever delinked from UI
            while (_hashIndex < _history.History.Events.Count && _history.History.Events[_hashIndex].Event.TimeStamp < _timeStamp)
            {
                _hashIndex++;
            }

            // if we find some events for this time-step, then take a session-global hash and see if it
            // checks out with what the server had back then; the match sends 0 on the frames it took
            // no hash of, and on every frame of an offline match
            if (_hashIndex < _history.History.Events.Count && _history.History.Events[_hashIndex].Event.TimeStamp == _timeStamp && _history.History.Events[_hashIndex].Hash != 0)
            {
                var hash = CollectGameHash();
                if (hash != _history.History.Events[_hashIndex].Hash)
                {
                    // On mismatch the session is saved for inspection and playback carries on.
                    SessionIO.SaveSession(this.Session, "replay_desync");
                }
            }

            // playback any and all events we find that were recorded at this timestamp
            var frameEvents = new Dictionary<int, FrameEvent>();
            // Several events can share one timestamp; each is keyed by player index, so two events
            // from one player at the same timestamp make Add throw.
            while (_replayIndex < _history.History.Events.Count &&
                   _history.History.Events[_replayIndex].Event.TimeStamp == _timeStamp)
            {
                var evt = _history.History.Events[_replayIndex];
                frameEvents.Add((int)evt.PlayerIndex, evt.Event);
                _replayIndex++;
            }

            // This is always true, since _replayIndex never passes Count; the session keeps
            // stepping with empty frames after the last event.
            if (_replayIndex <= _history.History.Events.Count)
            {
                this.Session.Update(frameEvents, _timeStamp, null);
                _timeStamp++;
            }
        }

        /// <summary>
        /// A replay ends as soon as results exist.
        /// </summary>
        protected override bool EndSession(GameResult results)
        {
            return true;
        }

        public override void Dispose()
        {
            this.Session.Dispose();
            this.Session = null;
            _history = null;
        }
    }
}
