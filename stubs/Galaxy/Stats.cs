// Stand-in for the GOG Galaxy SDK's stats, achievements and leaderboards. The local user's stats
// and achievements are read from its record in the shared place (SharedPlace.cs), set here and
// written back when stored; leaderboards are records there too, ranking every user's score in
// the order the backend defines for the board (below). Results reach the listeners from
// GalaxyInstance.ProcessData.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Galaxy.Api
{
    public class IStats
    {
        class Entry
        {
            public ulong User;
            public int Score;
            public byte[] Details;
        }

        class UserStats
        {
            public Dictionary<string, int> Stats = new Dictionary<string, int>();
            public Dictionary<string, uint> AchievementUnlockTimes = new Dictionary<string, uint>();
        }

        UserStats _user;
        List<KeyValuePair<uint, Entry>> _requestedEntries = new List<KeyValuePair<uint, Entry>>();

        internal IStats()
        {
        }

        static GalaxyID Self()
        {
            return GalaxyInstance.User().GetGalaxyID();
        }

        #region Stats and achievements

        /// <summary>The local user's stats and achievements, read from the shared place on first use and on each request.</summary>
        Dictionary<string, int> _stats
        {
            get { return User().Stats; }
        }

        Dictionary<string, uint> _achievementUnlockTimes
        {
            get { return User().AchievementUnlockTimes; }
        }

        UserStats User()
        {
            if (_user == null)
                _user = SharedPlace.Read<UserStats>("stats/" + Self()) ?? new UserStats();
            return _user;
        }

        public void RequestUserStatsAndAchievements()
        {
            _user = null;
            GalaxyID self = Self();
            GalaxyInstance.Post<IUserStatsAndAchievementsRetrieveListener>(l => l.OnUserStatsAndAchievementsRetrieveSuccess(self));
        }

        public int GetStatInt(string name)
        {
            int value;
            return _stats.TryGetValue(name, out value) ? value : 0;
        }

        public void SetStatInt(string name, int value)
        {
            _stats[name] = value;
        }

        public void GetAchievement(string name, ref bool unlocked, ref uint unlockTime)
        {
            uint time;
            unlocked = _achievementUnlockTimes.TryGetValue(name, out time);
            unlockTime = unlocked ? time : 0;
        }

        public void SetAchievement(string name)
        {
            if (!_achievementUnlockTimes.ContainsKey(name))
                _achievementUnlockTimes[name] = (uint)DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        }

        public void StoreStatsAndAchievements()
        {
            UserStats user = User();
            SharedPlace.Update<UserStats>("stats/" + Self(), u => user);
            GalaxyInstance.Post<IStatsAndAchievementsStoreListener>(l => l.OnUserStatsAndAchievementsStoreSuccess());
        }

        #endregion

        #region Leaderboards

        /// <summary>
        /// The boards the backend defines as ranking the lowest score first: the story boards, one
        /// a mission, named by its save key (BF_m01_Complete to AM_m06_Complete), where the game
        /// packs a faster run into a lower score. Every other board (the Arena's) ranks the
        /// highest score first.
        /// </summary>
        static readonly HashSet<string> _lowestFirst = new HashSet<string>(
            from hero in new[] { "BF", "HR", "QM", "AM" } from mission in Enumerable.Range(1, 6) select hero + "_m0" + mission + "_Complete");

        /// <summary>Whether score ranks above other on the board.</summary>
        static bool Better(string name, int score, int other)
        {
            return _lowestFirst.Contains(name) ? score < other : score > other;
        }

        /// <summary>The board's entries in the shared place, best first; a board with no record has none.</summary>
        static List<Entry> Board(string name)
        {
            if (name == null)
                throw new GalaxyInstance.InvalidArgumentError("Leaderboard name is null");
            return SharedPlace.Read<List<Entry>>("leaderboards/" + name) ?? new List<Entry>();
        }

        public void FindLeaderboard(string name)
        {
            Board(name);
            GalaxyInstance.Post<ILeaderboardRetrieveListener>(l => l.OnLeaderboardRetrieveSuccess(name));
        }

        /// <summary>Entries from rangeStart to rangeEnd, both counted from 0 and both included.</summary>
        public void RequestLeaderboardEntriesGlobal(string name, uint rangeStart, uint rangeEnd)
        {
            List<Entry> board = Board(name);
            DeliverEntries(name, board, i => i >= rangeStart && i <= rangeEnd);
        }

        public void RequestLeaderboardEntriesAroundUser(string name, uint countBefore, uint countAfter)
        {
            List<Entry> board = Board(name);
            long index = board.FindIndex(e => e.User == Self().ToUint64());
            DeliverEntries(name, board, i => index >= 0 && i >= index - countBefore && i <= index + countAfter);
        }

        public void RequestLeaderboardEntriesForUsers(string name, ref GalaxyID[] userArray)
        {
            List<Entry> board = Board(name);
            var users = new List<GalaxyID>(userArray).ConvertAll(u => u.ToUint64());
            DeliverEntries(name, board, i => users.Contains(board[i].User));
        }

        /// <summary>Delivers the board's entries whose index passes the test, each with its rank.</summary>
        void DeliverEntries(string name, List<Entry> board, Func<int, bool> wanted)
        {
            var requested = new List<KeyValuePair<uint, Entry>>();
            for (int i = 0; i < board.Count; i++)
            {
                if (wanted(i))
                    requested.Add(new KeyValuePair<uint, Entry>((uint)i + 1, board[i]));
            }
            GalaxyInstance.Post<ILeaderboardEntriesRetrieveListener>(l => {
                _requestedEntries = requested;
                l.OnLeaderboardEntriesRetrieveSuccess(name, (uint)requested.Count);
            });
        }

        /// <summary>Reads an entry of the last delivered request; rank counts from 1.</summary>
        public void GetRequestedLeaderboardEntryWithDetails(uint index, ref uint rank, ref int score, byte[] details, uint detailsSize, ref uint outDetailsSize, ref GalaxyID userID)
        {
            if (index >= _requestedEntries.Count)
                throw new GalaxyInstance.InvalidArgumentError("Entry index out of range: " + index);
            rank = _requestedEntries[(int)index].Key;
            Entry entry = _requestedEntries[(int)index].Value;
            score = entry.Score;
            outDetailsSize = Math.Min(detailsSize, (uint)entry.Details.Length);
            Array.Copy(entry.Details, details, outDetailsSize);
            userID = new GalaxyID(entry.User);
        }

        public void SetLeaderboardScore(string name, int score, bool forceUpdate)
        {
            SetLeaderboardScoreWithDetails(name, score, new byte[0], 0, forceUpdate);
        }

        /// <summary>Without forceUpdate only a better score (by the board's order) replaces the user's entry.</summary>
        public void SetLeaderboardScoreWithDetails(string name, int score, byte[] details, uint detailsSize, bool forceUpdate)
        {
            if (name == null)
                throw new GalaxyInstance.InvalidArgumentError("Leaderboard name is null");
            ulong self = Self().ToUint64();
            int oldIndex = -1, newIndex = -1;
            SharedPlace.Update<List<Entry>>("leaderboards/" + name, board => {
                board = board ?? new List<Entry>();
                oldIndex = board.FindIndex(e => e.User == self);
                if (oldIndex >= 0 && !forceUpdate && !Better(name, score, board[oldIndex].Score))
                    return board;
                if (oldIndex >= 0)
                    board.RemoveAt(oldIndex);
                var entry = new Entry { User = self, Score = score, Details = new byte[detailsSize] };
                Array.Copy(details, entry.Details, detailsSize);
                newIndex = board.FindIndex(e => Better(name, score, e.Score));
                if (newIndex < 0)
                    newIndex = board.Count;
                board.Insert(newIndex, entry);
                return board;
            });
            if (newIndex < 0)
            {
                GalaxyInstance.Post<ILeaderboardScoreUpdateListener>(l => l.OnLeaderboardScoreUpdateFailure(name, score, ILeaderboardScoreUpdateListener.FailureReason.FAILURE_REASON_NO_IMPROVEMENT));
                return;
            }
            uint oldRank = (uint)(oldIndex + 1);
            uint newRank = (uint)(newIndex + 1);
            GalaxyInstance.Post<ILeaderboardScoreUpdateListener>(l => l.OnLeaderboardScoreUpdateSuccess(name, score, oldRank, newRank));
        }

        #endregion
    }
}
