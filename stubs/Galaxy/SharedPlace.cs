// Stand-in for GOG's backend: the place where the game instances on this machine meet. The
// environment variable ARMADA_ONLINE_DIR names a folder that every instance is given; it holds one
// JSON record per user, lobby, user's stats and leaderboard, and a lock file taken around each
// read-modify-write. Without it the records live in this process only and nobody else is met.
// ARMADA_ONLINE_USER names the signed-in user; without it the machine's login name stands.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading;

namespace Galaxy.Api
{
    internal static class SharedPlace
    {
        internal static readonly string Folder = Environment.GetEnvironmentVariable("ARMADA_ONLINE_DIR");

        static readonly Dictionary<string, string> _memory = new Dictionary<string, string>();
        static readonly JsonSerializerOptions _options = new JsonSerializerOptions { IncludeFields = true };

        internal static bool Shared
        {
            get { return !string.IsNullOrEmpty(Folder); }
        }

        /// <summary>The user's name from ARMADA_ONLINE_USER, else the login name.</summary>
        internal static string UserName()
        {
            string name = Environment.GetEnvironmentVariable("ARMADA_ONLINE_USER");
            if (string.IsNullOrEmpty(name))
                name = Environment.UserName;
            return string.IsNullOrEmpty(name) ? "Player" : name;
        }

        /// <summary>The record's text, or null when there is none.</summary>
        static string ReadText(string name)
        {
            if (!Shared)
            {
                lock (_memory)
                    return _memory.TryGetValue(name, out string text) ? text : null;
            }
            try
            {
                return File.ReadAllText(Path.Combine(Folder, name));
            }
            catch (FileNotFoundException)
            {
                return null;
            }
            catch (DirectoryNotFoundException)
            {
                return null;
            }
        }

        /// <summary>Writes the record whole (a new file moved over the old, so readers need no lock); null deletes it.</summary>
        static void WriteText(string name, string text)
        {
            if (!Shared)
            {
                lock (_memory)
                {
                    if (text == null)
                        _memory.Remove(name);
                    else
                        _memory[name] = text;
                }
                return;
            }
            string path = Path.Combine(Folder, name);
            if (text == null)
            {
                File.Delete(path);
                return;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string temp = path + "." + Environment.ProcessId + ".tmp";
            File.WriteAllText(temp, text);
            File.Move(temp, path, true);
        }

        internal static T Read<T>(string name) where T : class
        {
            string text = ReadText(name);
            return text == null ? null : JsonSerializer.Deserialize<T>(text, _options);
        }

        /// <summary>
        /// Reads the record (null when there is none), lets change return its new value (null
        /// deletes it) and writes that back, all under the place's lock. Returns the new value.
        /// </summary>
        internal static T Update<T>(string name, Func<T, T> change) where T : class
        {
            if (!Shared)
            {
                lock (_memory)
                    return Apply(name, change);
            }
            Directory.CreateDirectory(Folder);
            while (true)
            {
                FileStream lockFile;
                try
                {
                    lockFile = new FileStream(Path.Combine(Folder, "lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                }
                catch (IOException)
                {
                    Thread.Sleep(1);
                    continue;
                }
                using (lockFile)
                    return Apply(name, change);
            }
        }

        static T Apply<T>(string name, Func<T, T> change) where T : class
        {
            T value = change(Read<T>(name));
            WriteText(name, value == null ? null : JsonSerializer.Serialize(value, _options));
            return value;
        }

        /// <summary>The names of the records in a folder of the place, e.g. "lobbies/72057594037927937".</summary>
        internal static List<string> List(string folder)
        {
            var names = new List<string>();
            if (!Shared)
            {
                lock (_memory)
                {
                    foreach (string name in _memory.Keys)
                    {
                        if (name.StartsWith(folder + "/"))
                            names.Add(name);
                    }
                }
                return names;
            }
            string path = Path.Combine(Folder, folder);
            if (Directory.Exists(path))
            {
                foreach (string file in Directory.GetFiles(path))
                {
                    if (!file.EndsWith(".tmp"))
                        names.Add(folder + "/" + Path.GetFileName(file));
                }
            }
            return names;
        }

        /// <summary>A deep copy, so a cached record and the one written never share lists.</summary>
        internal static T Copy<T>(T value) where T : class
        {
            return JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(value, _options), _options);
        }
    }

    /// <summary>A user's record: the name others see, the loopback port its P2P packets reach it on and its process.</summary>
    internal class UserRecord
    {
        public string Name;
        public int Port;
        public int Process;

        /// <summary>Whether the user's game is still running; a user of a game that ended without leaving is disconnected.</summary>
        internal static bool Connected(ulong user)
        {
            if (!SharedPlace.Shared)
                return true;
            UserRecord record = SharedPlace.Read<UserRecord>("users/" + user);
            try
            {
                return record != null && record.Process > 0 && !System.Diagnostics.Process.GetProcessById(record.Process).HasExited;
            }
            catch (ArgumentException)
            {
                return false;
            }
        }
    }
}
