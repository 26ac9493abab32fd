using System.Collections.Generic;

namespace Armada.Utils
{
    /// <summary>
    /// Counts the events fired through EventListener, keyed by the name of the event's argument
    /// type. WorldEvents prints the counts when a world stops.
    /// </summary>
    public static class EventTracker
    {
        private static readonly Dictionary<string, int> _stats = new Dictionary<string, int>();

        /// <summary>
        /// A copy of the counts, so it can be read while events keep firing.
        /// </summary>
        public static Dictionary<string, int> Stats
        {
            get
            {
                lock (_stats)
                {
                    return new Dictionary<string, int>(_stats);
                }
            }
        }

        public static void Count(string eventName)
        {
            lock (_stats)
            {
                int count;
                _stats.TryGetValue(eventName, out count);
                _stats[eventName] = count + 1;
            }
        }
    }
}
