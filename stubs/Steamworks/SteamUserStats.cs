// Stand-in for the Steamworks API's user stats, achievements and leaderboards. Values the local
// user sets are kept in this process and read back; as the only user, its stats are also the
// global totals, and leaderboards rank the scores uploaded here, highest first. Results arrive
// through SteamAPI.RunCallbacks.
using System;
using System.Collections.Generic;

namespace Steamworks
{
    public static class SteamUserStats
    {
        class Entry
        {
            public CSteamID User;
            public int Score;
            public int[] Details;
        }

        static readonly Dictionary<string, int> _stats = new Dictionary<string, int>();
        static readonly HashSet<string> _achievements = new HashSet<string>();
        static readonly List<string> _boardNames = new List<string>();
        static readonly List<List<Entry>> _boards = new List<List<Entry>>();
        static readonly List<List<KeyValuePair<int, Entry>>> _downloads = new List<List<KeyValuePair<int, Entry>>>();

        public static bool RequestCurrentStats()
        {
            SteamAPI.Post(new UserStatsReceived_t { m_eResult = EResult.k_EResultOK });
            return true;
        }

        public static bool StoreStats()
        {
            SteamAPI.Post(new UserStatsStored_t { m_eResult = EResult.k_EResultOK });
            return true;
        }

        public static bool GetStat(string pchName, out int pData)
        {
            lock (_stats)
                _stats.TryGetValue(pchName, out pData);
            // This always returns true, and an unknown name gives 0. Steam returns false for a
            // stat the app does not define or before the user's stats have arrived.
            return true;
        }

        public static bool SetStat(string pchName, int nData)
        {
            lock (_stats)
                _stats[pchName] = nData;
            return true;
        }

        public static bool GetAchievement(string pchName, out bool pbAchieved)
        {
            lock (_achievements)
                pbAchieved = _achievements.Contains(pchName);
            return true;
        }

        public static bool SetAchievement(string pchName)
        {
            // Any name is added here and true returned, whereas Steam returns false for an
            // achievement name the app does not define.
            lock (_achievements)
                _achievements.Add(pchName);
            return true;
        }

        public static SteamAPICall_t RequestGlobalStats(int nHistoryDays)
        {
            return SteamAPI.Complete(new GlobalStatsReceived_t { m_eResult = EResult.k_EResultOK });
        }

        public static bool GetGlobalStat(string pchStatName, out long pData)
        {
            int value;
            GetStat(pchStatName, out value);
            pData = value;
            return true;
        }

        /// <summary>One day of history, today's, holding the total; returns the number of days written.</summary>
        public static int GetGlobalStatHistory(string pchStatName, long[] pData, uint cubData)
        {
            if (cubData < sizeof(long) || pData.Length == 0)
                return 0;
            GetGlobalStat(pchStatName, out pData[0]);
            return 1;
        }

        /// <summary>The handle of a board is its place in the list of names, counted from 1.</summary>
        public static SteamAPICall_t FindOrCreateLeaderboard(string pchLeaderboardName, ELeaderboardSortMethod eLeaderboardSortMethod, ELeaderboardDisplayType eLeaderboardDisplayType)
        {
            // The sort method and display type are ignored, and every board here ranks highest
            // first. Steam creates a missing board with the given sort method, where ascending
            // ranks the lowest score first.
            int index;
            lock (_boards)
            {
                index = _boardNames.IndexOf(pchLeaderboardName);
                if (index < 0)
                {
                    _boardNames.Add(pchLeaderboardName);
                    _boards.Add(new List<Entry>());
                    index = _boards.Count - 1;
                }
            }
            return SteamAPI.Complete(new LeaderboardFindResult_t { m_hSteamLeaderboard = new SteamLeaderboard_t((ulong)index + 1) });
        }

        static List<Entry> Board(SteamLeaderboard_t board)
        {
            ulong handle = board.m_SteamLeaderboard;
            return handle >= 1 && handle <= (ulong)_boards.Count ? _boards[(int)handle - 1] : null;
        }

        /// <summary>
        /// Ranks nRangeStart to nRangeEnd, both included and counted from 1; around the user they
        /// are offsets from its rank; friends are only the local user here.
        /// </summary>
        public static SteamAPICall_t DownloadLeaderboardEntries(SteamLeaderboard_t hSteamLeaderboard, ELeaderboardDataRequest eLeaderboardDataRequest, int nRangeStart, int nRangeEnd)
        {
            var result = new LeaderboardScoresDownloaded_t { m_hSteamLeaderboard = hSteamLeaderboard };
            lock (_boards)
            {
                List<Entry> board = Board(hSteamLeaderboard);
                if (board == null)
                    return SteamAPI.Complete(result, true);
                ulong self = SteamUser.GetSteamID().m_SteamID;
                int userRank = board.FindIndex(e => e.User.m_SteamID == self) + 1;
                var rows = new List<KeyValuePair<int, Entry>>();
                for (int rank = 1; rank <= board.Count; rank++)
                {
                    bool wanted;
                    switch (eLeaderboardDataRequest)
                    {
                        case ELeaderboardDataRequest.k_ELeaderboardDataRequestGlobalAroundUser:
                            wanted = userRank > 0 && rank >= userRank + nRangeStart && rank <= userRank + nRangeEnd;
                            break;
                        case ELeaderboardDataRequest.k_ELeaderboardDataRequestFriends:
                            wanted = rank == userRank;
                            break;
                        default:
                            wanted = rank >= nRangeStart && rank <= nRangeEnd;
                            break;
                    }
                    if (wanted)
                        rows.Add(new KeyValuePair<int, Entry>(rank, board[rank - 1]));
                }
                _downloads.Add(rows);
                result.m_hSteamLeaderboardEntries = new SteamLeaderboardEntries_t((ulong)_downloads.Count);
                result.m_cEntryCount = rows.Count;
            }
            return SteamAPI.Complete(result);
        }

        public static bool GetDownloadedLeaderboardEntry(SteamLeaderboardEntries_t hSteamLeaderboardEntries, int index, out LeaderboardEntry_t pLeaderboardEntry, int[] pDetails, int cDetailsMax)
        {
            pLeaderboardEntry = default(LeaderboardEntry_t);
            KeyValuePair<int, Entry> row;
            lock (_boards)
            {
                ulong handle = hSteamLeaderboardEntries.m_SteamLeaderboardEntries;
                if (handle < 1 || handle > (ulong)_downloads.Count || index < 0 || index >= _downloads[(int)handle - 1].Count)
                    return false;
                row = _downloads[(int)handle - 1][index];
            }
            pLeaderboardEntry.m_steamIDUser = row.Value.User;
            pLeaderboardEntry.m_nGlobalRank = row.Key;
            pLeaderboardEntry.m_nScore = row.Value.Score;
            if (pDetails != null)
                Array.Copy(row.Value.Details, pDetails, Math.Min(Math.Min(cDetailsMax, pDetails.Length), row.Value.Details.Length));
            return true;
        }

        /// <summary>With KeepBest a lower score than the user's entry leaves the entry as it is.</summary>
        public static SteamAPICall_t UploadLeaderboardScore(SteamLeaderboard_t hSteamLeaderboard, ELeaderboardUploadScoreMethod eLeaderboardUploadScoreMethod, int nScore, int[] pScoreDetails, int cScoreDetailsCount)
        {
            lock (_boards)
            {
                List<Entry> board = Board(hSteamLeaderboard);
                if (board == null)
                    return SteamAPI.Complete(new LeaderboardScoreUploaded_t(), true);
                CSteamID self = SteamUser.GetSteamID();
                int old = board.FindIndex(e => e.User.m_SteamID == self.m_SteamID);
                bool keep = old >= 0 && eLeaderboardUploadScoreMethod == ELeaderboardUploadScoreMethod.k_ELeaderboardUploadScoreMethodKeepBest && board[old].Score >= nScore;
                if (!keep)
                {
                    if (old >= 0)
                        board.RemoveAt(old);
                    var entry = new Entry { User = self, Score = nScore, Details = new int[cScoreDetailsCount] };
                    Array.Copy(pScoreDetails, entry.Details, cScoreDetailsCount);
                    int place = board.FindIndex(e => e.Score < nScore);
                    board.Insert(place < 0 ? board.Count : place, entry);
                }
            }
            // Only m_bSuccess is filled. Steam's callback also reports whether the score changed
            // and the user's new and previous global rank.
            return SteamAPI.Complete(new LeaderboardScoreUploaded_t { m_bSuccess = 1 });
        }
    }
}
