using System.Collections.Generic;

namespace Armada
{
    /// <summary>
    /// The replay record: what is needed to rebuild the session (seeds, description, players, input
    /// delay) and every input in frame order with its hash. SessionIO.SaveReplay writes it as XML
    /// and LoadReplay reads it back.
    /// </summary>
    public class EventHistory
    {
        public class EventList
        {
            public List<GameEventWithHash> Events = new List<GameEventWithHash>();
        }

        public string WorldSeed;
        public int RandomSeed;
        public SessionDescription Description;
        public string VersionHash;
        public uint InputDelay;
        public int DesyncCheckInterval;
        /// <summary>
        /// DateTime ticks of the match start.
        /// </summary>
        public long OriginalDate;
        public int WindmillCount;
        public int CampsiteCount;
        /// <summary>
        /// Seconds of match time played.
        /// </summary>
        public float MatchTime;
        public List<Player> Players = new List<Player>();
        public List<GameEvent> GameEvents = new List<GameEvent>();
        public EventList History = new EventList();
        public GameResult Results;
    }
}
