/*
 * Reads the LobbyHashKeys values and the decimal text of each value once, in the static
 * constructor, and keeps them in shared caches. Both extension methods ignore their receiver and
 * return data from these caches, so callers avoid reflection and number formatting.
 */
using System;
using System.Collections.Generic;

namespace Armada.Network
{
    public static class LobbyHashKeysExtensions
    {
        private static LobbyHashKeys[] _enumValueCache = null;
        private static Dictionary<LobbyHashKeys, String> _intStringCache = null;

        static LobbyHashKeysExtensions()
        {
            _enumValueCache = (LobbyHashKeys[])Enum.GetValues(typeof(LobbyHashKeys));

            Dictionary<LobbyHashKeys, String> d = new Dictionary<LobbyHashKeys, string>();

            foreach(LobbyHashKeys x in _enumValueCache)
            {
                // The text is the value cast to byte and written in decimal, so a member with
                // value 5 maps to "5".
                byte key = (byte)x;
                String val = key.ToString();

                // Enum.GetValues lists a value again for each name that shares it, so this guard
                // keeps one entry per value.
                if(!d.ContainsKey(x))
                {
                    d.Add(x, val);
                }
            }

            _intStringCache = d;
        }

        /// <summary>
        /// Every call returns the same array, so any write into it is seen by all callers.
        /// </summary>
        public static LobbyHashKeys[] GetEnumValuesCached(this LobbyHashKeys obj)
        {
            return _enumValueCache;
        }

        /// <summary>
        /// A value cast from an integer that no member defines is missing from the cache, and the
        /// lookup throws KeyNotFoundException.
        /// </summary>
        public static String ToIntStringCached(this LobbyHashKeys obj)
        {
            String val = _intStringCache[obj];
            return val;
        }
    }
}
