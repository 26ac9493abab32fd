using System;
using System.Collections.Generic;

namespace ArmadaData
{
    /// <summary>
    /// Looks up the text for a key in a language's string table. The project ships no string
    /// tables, so InitLanguage starts an empty table for a language and every key then reads as
    /// its own name. A LocString key (either LocString enum) is its member name; any other enum
    /// value is "EnumType_Value", the way the LocString members for keys, mouse buttons and the
    /// like are named. Safe to call before InitLanguage.
    /// </summary>
    public static class Localization
    {
        /// <summary>
        /// What a lookup in an explicitly named language gives when that table lacks the key.
        /// </summary>
        public const string MISSING_STRING = "MISSING_STRING";

        public static string DefaultLanguage = "english";

        private static string _primaryLanguage = DefaultLanguage;
        private static readonly Dictionary<string, Dictionary<string, string>> _tables = new Dictionary<string, Dictionary<string, string>>();

        /// <summary>
        /// Makes the language's table ready. An existing table is started afresh only when
        /// forceInitialize is set.
        /// </summary>
        public static void InitLanguage(string language, bool forceInitialize)
        {
            lock (_tables)
            {
                if (forceInitialize || !_tables.ContainsKey(language))
                {
                    _tables[language] = new Dictionary<string, string>();
                }
            }
        }

        public static void SetPrimaryLanguage(string language)
        {
            _primaryLanguage = language;
        }

        public static string GetPrimaryLanguage()
        {
            return _primaryLanguage;
        }

        /// <summary>
        /// The platform's language name in the form the tables use: lower case, trimmed; an
        /// empty name gives the default language.
        /// </summary>
        public static string SanitizeLanguageStringFromPlatform(string language)
        {
            if (string.IsNullOrWhiteSpace(language))
            {
                return DefaultLanguage;
            }
            return language.Trim().ToLowerInvariant();
        }

        /// <summary>
        /// With no language (or ""), reads the primary language, then the default language, then
        /// gives the key itself. With a named language, reads that table only and gives
        /// MISSING_STRING when it lacks the key.
        /// </summary>
        public static string Get(string key, string language = "")
        {
            if (key == null)
            {
                return MISSING_STRING;
            }
            string text;
            if (!string.IsNullOrEmpty(language))
            {
                return TryGet(language, key, out text) ? text : MISSING_STRING;
            }
            if (TryGet(_primaryLanguage, key, out text) || TryGet(DefaultLanguage, key, out text))
            {
                return text;
            }
            return key;
        }

        public static string Get<T>(T key, string language = "") where T : struct, Enum
        {
            return Get(KeyName(key), language);
        }

        public static string Format(string key, params object[] args)
        {
            return string.Format(Get(key), args);
        }

        public static string Format<T>(T key, params object[] args) where T : struct, Enum
        {
            return string.Format(Get(key), args);
        }

        private static string KeyName(Enum key)
        {
            Type type = key.GetType();
            return type.Name == "LocString" ? key.ToString() : type.Name + "_" + key;
        }

        private static bool TryGet(string language, string key, out string text)
        {
            lock (_tables)
            {
                Dictionary<string, string> table;
                text = null;
                return _tables.TryGetValue(language, out table) && table.TryGetValue(key, out text);
            }
        }
    }
}
