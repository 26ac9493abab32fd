using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace ArmadaDebug
{
    /// <summary>
    /// The game's log, written to the console. A message carries a category and an importance; it
    /// is printed when its importance is within the logging level and its category is active
    /// (Categories.None always is, and errors print whatever their category). OptionsData's
    /// debugging options set the level and the categories. Safe to use before Init.
    /// </summary>
    public static class DebugTools
    {
        public enum Categories
        {
            None,
            CustomLobbyEvents,
            ArenaEvents,
            NetworkInterfaceLayer,
            SteamAPI,
            Initialization,
            NetTraffic,
            FMOD
        }

        /// <summary>
        /// In order of severity: a logging level lets through its own importance and every one
        /// above it.
        /// </summary>
        public enum Importance
        {
            ERROR,
            WARNING,
            INFO,
            VERBOSE
        }

        /// <summary>
        /// Returned by Info, Warn, Error and Verbose when the message would be printed, so that
        /// `?.Emit(...)` skips formatting a message nobody sees.
        /// </summary>
        public struct LogEmitter
        {
            private readonly Categories _category;
            private readonly Importance _importance;

            public LogEmitter(Categories category, Importance importance)
            {
                _category = category;
                _importance = importance;
            }

            public void Emit(string format, params object[] args)
            {
                Output(_category, _importance, format, args, args == null ? 0 : args.Length);
            }
        }

        public static bool[] ActiveCategories = NewActiveCategories();

        private static Importance _loggingLevel = Importance.INFO;

        private static bool[] NewActiveCategories()
        {
            bool[] active = new bool[Enum.GetValues(typeof(Categories)).Length];
            active[(int)Categories.None] = true;
            return active;
        }

        /// <summary>
        /// Back to the start-up state: level INFO, only Categories.None active.
        /// </summary>
        public static void Init()
        {
            ActiveCategories = NewActiveCategories();
            _loggingLevel = Importance.INFO;
        }

        public static void SetLoggingLevel(Importance level)
        {
            _loggingLevel = level;
        }

        public static void SetCategoryActive(Categories category, bool active)
        {
            ActiveCategories[(int)category] = active;
        }

        public static bool IsActive(Categories category, Importance importance)
        {
            return importance <= _loggingLevel && (importance == Importance.ERROR || ActiveCategories[(int)category]);
        }

        #region Write
        /// <summary>
        /// Formats args into format. A Categories and an Importance at the end of args are taken as
        /// the message's category and importance, not as format arguments.
        /// </summary>
        public static void Write(string format, params object[] args)
        {
            Categories category = Categories.None;
            Importance importance = Importance.INFO;
            bool categorySet = false, importanceSet = false;
            int count = args == null ? 0 : args.Length;
            while (count > 0)
            {
                object last = args[count - 1];
                if (last is Categories && !categorySet)
                {
                    category = (Categories)last;
                    categorySet = true;
                }
                else if (last is Importance && !importanceSet)
                {
                    importance = (Importance)last;
                    importanceSet = true;
                }
                else
                {
                    break;
                }
                count--;
            }
            Output(category, importance, format, args, count);
        }

        // The overloads below spell out every shape the callers use, with no optional
        // parameters, so that a trailing category or importance never binds to a format argument.
        public static void Write(string message, Categories category) { Output(category, Importance.INFO, message, null, 0); }
        public static void Write(string message, Categories category, Importance importance) { Output(category, importance, message, null, 0); }

        public static void Write<T1>(string format, T1 arg1) { Output(Categories.None, Importance.INFO, format, new object[] { arg1 }, 1); }
        public static void Write<T1>(string format, T1 arg1, Categories category) { Output(category, Importance.INFO, format, new object[] { arg1 }, 1); }
        public static void Write<T1>(string format, T1 arg1, Categories category, Importance importance) { Output(category, importance, format, new object[] { arg1 }, 1); }

        public static void Write<T1, T2>(string format, T1 arg1, T2 arg2) { Output(Categories.None, Importance.INFO, format, new object[] { arg1, arg2 }, 2); }
        public static void Write<T1, T2>(string format, T1 arg1, T2 arg2, Categories category) { Output(category, Importance.INFO, format, new object[] { arg1, arg2 }, 2); }
        public static void Write<T1, T2>(string format, T1 arg1, T2 arg2, Categories category, Importance importance) { Output(category, importance, format, new object[] { arg1, arg2 }, 2); }

        public static void Write<T1, T2, T3>(string format, T1 arg1, T2 arg2, T3 arg3) { Output(Categories.None, Importance.INFO, format, new object[] { arg1, arg2, arg3 }, 3); }
        public static void Write<T1, T2, T3>(string format, T1 arg1, T2 arg2, T3 arg3, Categories category) { Output(category, Importance.INFO, format, new object[] { arg1, arg2, arg3 }, 3); }
        public static void Write<T1, T2, T3>(string format, T1 arg1, T2 arg2, T3 arg3, Categories category, Importance importance) { Output(category, importance, format, new object[] { arg1, arg2, arg3 }, 3); }

        public static void Write<T1, T2, T3, T4>(string format, T1 arg1, T2 arg2, T3 arg3, T4 arg4) { Output(Categories.None, Importance.INFO, format, new object[] { arg1, arg2, arg3, arg4 }, 4); }
        public static void Write<T1, T2, T3, T4>(string format, T1 arg1, T2 arg2, T3 arg3, T4 arg4, Categories category) { Output(category, Importance.INFO, format, new object[] { arg1, arg2, arg3, arg4 }, 4); }
        public static void Write<T1, T2, T3, T4>(string format, T1 arg1, T2 arg2, T3 arg3, T4 arg4, Categories category, Importance importance) { Output(category, importance, format, new object[] { arg1, arg2, arg3, arg4 }, 4); }

        /// <summary>
        /// Prints the message as it is, with no formatting.
        /// </summary>
        public static void WriteLine(string message, Categories category = Categories.None, bool alwaysPrint = false, Importance importance = Importance.INFO)
        {
            if (alwaysPrint)
            {
                Console.WriteLine(message);
                return;
            }
            Output(category, importance, message, null, 0);
        }

        public static void WriteDictionary<TKey, TValue>(IEnumerable<KeyValuePair<TKey, TValue>> dictionary, string title, Categories category = Categories.None, Importance importance = Importance.INFO)
        {
            if (!IsActive(category, importance))
            {
                return;
            }
            StringBuilder text = new StringBuilder(title);
            if (dictionary != null)
            {
                foreach (KeyValuePair<TKey, TValue> pair in dictionary)
                {
                    text.Append("\n   ").Append(pair.Key).Append(" = ").Append(pair.Value);
                }
            }
            Console.WriteLine(text.ToString());
        }
        #endregion

        #region Levels
        public static LogEmitter? Info(Categories category = Categories.None)
        {
            return Emitter(category, Importance.INFO);
        }

        public static void Info(string message, Categories category = Categories.None)
        {
            Output(category, Importance.INFO, message, null, 0);
        }

        public static LogEmitter? Warn(Categories category = Categories.None)
        {
            return Emitter(category, Importance.WARNING);
        }

        public static void Warn(string message, Categories category = Categories.None)
        {
            Output(category, Importance.WARNING, message, null, 0);
        }

        public static LogEmitter? Error(Categories category = Categories.None)
        {
            return Emitter(category, Importance.ERROR);
        }

        public static void Error(string message, Categories category = Categories.None)
        {
            Output(category, Importance.ERROR, message, null, 0);
        }

        public static void Error(string message, Exception exception, Categories category = Categories.None)
        {
            Output(category, Importance.ERROR, message + "\n" + exception, null, 0);
        }

        public static LogEmitter? Verbose(Categories category = Categories.None)
        {
            return Emitter(category, Importance.VERBOSE);
        }

        private static LogEmitter? Emitter(Categories category, Importance importance)
        {
            if (!IsActive(category, importance))
            {
                return null;
            }
            return new LogEmitter(category, importance);
        }

        /// <summary>
        /// Logs a failed condition as an error; the program goes on.
        /// </summary>
        public static void Assert(bool condition, string message)
        {
            if (!condition)
            {
                Output(Categories.None, Importance.ERROR, "Assert failed: " + message, null, 0);
            }
        }

        /// <summary>
        /// Logs an error the program cannot mend; the caller decides how to go on.
        /// </summary>
        public static void Fatal(string message)
        {
            Output(Categories.None, Importance.ERROR, "FATAL: " + message, null, 0);
        }
        #endregion

        #region Helpers
        public static string FormatDivider(string title)
        {
            return "========== " + title + " ==========";
        }

        public static string ListToString(IList list)
        {
            if (list == null)
            {
                return "null";
            }
            StringBuilder text = new StringBuilder("[");
            for (int i = 0; i < list.Count; i++)
            {
                text.Append(i == 0 ? "" : ", ").Append(list[i]);
            }
            return text.Append("]").ToString();
        }

        /// <summary>
        /// Prints format with the first count args. A format the args do not fit is printed as it
        /// is, followed by the args.
        /// </summary>
        private static void Output(Categories category, Importance importance, string format, object[] args, int count)
        {
            if (!IsActive(category, importance))
            {
                return;
            }
            string text = format;
            if (count > 0)
            {
                object[] used = new object[count];
                Array.Copy(args, used, count);
                try
                {
                    text = string.Format(CultureInfo.InvariantCulture, format, used);
                }
                catch (FormatException)
                {
                    text = format + " " + string.Join(", ", used);
                }
            }
            Console.WriteLine(text);
        }
        #endregion
    }
}
