using System.Collections.Generic;

namespace Armada.Utils
{
    /// <summary>
    /// A typed event channel. Handlers run in the order they were added, each time FireEvent is
    /// called; a handler added with ListenOnce runs for the next firing only.
    /// </summary>
    public class EventListener<T> : IEventListener
    {
        public delegate void EventDel(object sender, T e);

        private struct Entry
        {
            public EventDel Handler;
            public bool Once;
        }

        private readonly List<Entry> _entries = new List<Entry>();

        /// <summary>
        /// A handler already listening is not added again, so subscribing twice fires it once.
        /// </summary>
        public void Listen(EventDel handler)
        {
            lock (_entries)
            {
                if (!_entries.Exists(e => e.Handler == handler))
                    _entries.Add(new Entry { Handler = handler, Once = false });
            }
        }

        public void ListenOnce(EventDel handler)
        {
            lock (_entries)
            {
                _entries.Add(new Entry { Handler = handler, Once = true });
            }
        }

        /// <summary>
        /// Removes the first registration of the handler.
        /// </summary>
        public void StopListening(EventDel handler)
        {
            lock (_entries)
            {
                int index = _entries.FindIndex(e => e.Handler == handler);
                if (index >= 0)
                {
                    _entries.RemoveAt(index);
                }
            }
        }

        public void ClearListeners()
        {
            lock (_entries)
            {
                _entries.Clear();
            }
        }

        /// <summary>
        /// Handlers run on the calling thread, outside the lock, so a handler may listen or stop
        /// listening; such changes take effect from the next firing.
        /// </summary>
        public void FireEvent(object sender, T args)
        {
            Entry[] entries;
            lock (_entries)
            {
                entries = _entries.ToArray();
                _entries.RemoveAll(e => e.Once);
            }
            EventTracker.Count(typeof(T).Name);
            foreach (Entry entry in entries)
            {
                entry.Handler(sender, args);
            }
        }
    }
}
