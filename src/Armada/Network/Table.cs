/*
 * A string property bag keyed by LobbyHashKeys, with a Dirty flag that is set only when the stored
 * content really changes. The indexer treats null or empty text as removal and returns an empty
 * string for a missing key. The typed getters parse the stored string and fall back to the type's
 * default when the key is missing or the text does not parse. The TryGetData methods also report
 * which of those happened. Nothing in the class clears Dirty, so the caller resets it after acting
 * on the changes.
 */
using System;
using System.Collections.Generic;
using System.Text;

using ArmadaDebug;

namespace Armada.Network
{
    public class Table
    {
        /// <summary>
        /// Set by the indexer setter when an entry is added, changed or removed.
        /// </summary>
        public bool Dirty;

        /// <summary>
        /// Public, so writes made directly to it bypass the indexer and leave Dirty untouched.
        /// </summary>
        public Dictionary<LobbyHashKeys, String> _dict = new Dictionary<LobbyHashKeys, string>();

        /// <summary>
        /// A missing key reads as String.Empty. Empty values are never stored, so use Contains to
        /// test whether a key is present.
        /// </summary>
        public string this[LobbyHashKeys key]
        {
            get
            {
                String value;

                if (!_dict.TryGetValue(key, out value))
                {
                    return String.Empty;
                }

                return value;
            }

            set
            {
                // Assigning null or empty removes the key. Dirty is set only if an entry was
                // actually removed.
                if (String.IsNullOrEmpty(value))
                {
                    if (_dict.Remove(key))
                    {
                        this.Dirty = true;
                    }
                }
                else
                {
                    string v;
                    // Writing the value that is already stored changes nothing: writing "3" and
                    // then "3" again sets Dirty once.
                    if (!_dict.TryGetValue(key, out v) || v != value)
                    {
                        _dict[key] = value;
                        this.Dirty = true;
                    }
                }
            }
        }

        public bool Contains(LobbyHashKeys key)
        {
            return _dict.ContainsKey(key);
        }

        /// <summary>
        /// bool.TryParse accepts "True" or "false" in any case. A missing key, or text such as "1",
        /// gives false.
        /// </summary>
        public bool GetBool(LobbyHashKeys key)
        {
            bool res;
            TryGetDataBool(key, default(bool), out res);
            return res;
        }

        /// <summary>
        /// Text outside 0 to 255, such as "300", fails to parse and gives 0.
        /// </summary>
        public byte GetByte(LobbyHashKeys key)
        {
            byte res;
            TryGetDataByte(key, default(byte), out res);
            return res;
        }

        public UInt16 GetUShort(LobbyHashKeys key)
        {
            UInt16 res;
            TryGetDataUShort(key, default(UInt16), out res);
            return res;
        }

        public int GetInt(LobbyHashKeys key)
        {
            int res;
            TryGetDataInt(key, default(int), out res);
            return res;
        }

        public UInt64 GetUInt64(LobbyHashKeys key)
        {
            UInt64 res;
            TryGetDataUInt64(key, default(UInt64), out res);
            return res;
        }

        /// <summary>
        /// Same result as the indexer: String.Empty when the key is missing.
        /// </summary>
        public String GetString(LobbyHashKeys key)
        {
            String res;
            TryGetDataString(key, String.Empty, out res);
            return res;
        }

        /// <summary>
        /// value is set to defaultVal first, so the out parameter is assigned on every return path.
        /// It becomes the parsed value only when true is returned.
        /// </summary>
        internal bool TryGetDataBool(LobbyHashKeys key, bool defaultVal, out bool value)
        {
            value = defaultVal;

            string str;

            if (!_dict.TryGetValue(key, out str))
            {
                return false;
            }

            bool temp;

            if (!bool.TryParse(str, out temp))
            {
                return false;
            }

            value = temp;

            return true;
        }

        private bool TryGetDataByte(LobbyHashKeys key, byte defaultVal, out byte value)
        {
            value = defaultVal;

            string str;

            if (!_dict.TryGetValue(key, out str))
            {
                return false;
            }

            byte temp;

            if (!byte.TryParse(str, out temp))
            {
                return false;
            }

            value = temp;

            return true;
        }

        private bool TryGetDataUShort(LobbyHashKeys key, UInt16 defaultVal, out UInt16 value)
        {
            value = defaultVal;

            string str;

            if (!_dict.TryGetValue(key, out str))
            {
                return false;
            }

            UInt16 temp;

            if (!UInt16.TryParse(str, out temp))
            {
                return false;
            }

            value = temp;

            return true;
        }

        private bool TryGetDataInt(LobbyHashKeys key, int defaultVal, out int value)
        {
            value = defaultVal;

            string str;

            if (!_dict.TryGetValue(key, out str))
            {
                return false;
            }

            int temp;

            if (!int.TryParse(str, out temp))
            {
                return false;
            }

            value = temp;

            return true;
        }

        private bool TryGetDataUInt64(LobbyHashKeys key, UInt64 defaultVal, out UInt64 value)
        {
            value = defaultVal;

            string str;

            if (!_dict.TryGetValue(key, out str))
            {
                return false;
            }

            UInt64 temp;

            if (!UInt64.TryParse(str, out temp))
            {
                return false;
            }

            value = temp;

            return true;
        }

        private bool TryGetDataString(LobbyHashKeys key, String defaultVal, out String value)
        {
            value = defaultVal;

            string str;

            if (!_dict.TryGetValue(key, out str))
            {
                return false;
            }

            value = str;

            return true;
        }

        /// <summary>
        /// Writes one line per entry, in the dictionary's enumeration order, which is not sorted by
        /// key.
        /// </summary>
        public override string ToString()
        {
            System.Text.StringBuilder buf = new System.Text.StringBuilder();

            buf.AppendLine("Table=");

            foreach(KeyValuePair<LobbyHashKeys, String> kvp in this._dict)
            {
                buf.AppendFormat("\t\"{0}\" : \"{1}\"\n", kvp.Key, kvp.Value);
            }

            return buf.ToString();
        }
    }
}
