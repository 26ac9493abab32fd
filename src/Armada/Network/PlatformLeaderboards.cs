using System;
using System.Linq;

using Steamworks;

using Microsoft.Xna.Framework;

using ArmadaDebug;

namespace Armada.Network
{
    /// <summary>
    /// This wraps the platform's 64-bit leaderboard handle, so callers do not depend on the Steam
    /// handle type.
    /// </summary>
    public struct LeaderboardId
    {
        public UInt64 Handle;

        public LeaderboardId(UInt64 handle)
        {
            Handle = handle;
        }

        /// <summary>
        /// UInt64.MaxValue marks a leaderboard id that has not been resolved.
        /// </summary>
        public static readonly LeaderboardId Invalid = new LeaderboardId(UInt64.MaxValue);
    }

    public class FindLeaderboardEvent : EventArgs
    {
        public bool Success;
    }

    public class UploadScoresEvent : EventArgs
    {
        public bool Success;

    }

    public class DownloadScoresEvent : EventArgs
    {
        public bool Success;
        public LeaderboardId Leaderboard;
        public PlayerStats[] Entries;
        public int EntryCount;
    }

#if false // repeats PlatformLeaderboard.cs (the Galaxy class), which is built
    /// <summary>
    /// This is a static wrapper over the Steam leaderboard calls. Results arrive asynchronously,
    /// through the CallResult handlers and the two public events.
    /// </summary>
    public static class PlatformLeaderboard
    {
        #region Properties
        public static string LBName = "season_alpha_0001";
        public static string LBStandings = "tnt_hourly_1v1";

        /// <summary>
        /// The season number is built into the name. Changing it points weekly uploads and lookups
        /// at a different leaderboard.
        /// </summary>
        public static string LBWeekly { get { return "tnt_season_1v1_s"+6; } }
        public static string LBAllTime { get { return "tnt_alltime_1v1_s" + 6; } }

        #endregion

        #region Classes

        /// <summary>
        /// This nested type shares its name with the namespace-level FindLeaderboardEvent. Inside
        /// this class, the unqualified name resolves to this one.
        /// </summary>
        public class FindLeaderboardEvent : System.EventArgs
        {
            public LeaderboardFindResult_t Entry;
            public FindLeaderboardEvent(LeaderboardFindResult_t e)
            {
                Entry = e;
            }
        }

        public enum Leaderboard
        {
            Standings,
            AllTime,
            NUM_TIME_SCALES
        };

        public enum LBFilter
        {
            Global,
            Friends,
            Me,
            NUM_LB_SCOPES
        };

        public enum UploadMethod
        {
            KeepBest,
            AlwaysReplace
        };

        #endregion

        #region Members

        /// <summary>
        /// Both ids stay null until their lookup succeeds. Callers must check HasValue before using
        /// them.
        /// </summary>
        public static LeaderboardId? HourlyStandingsLBId = null;  // contains short term standings, is reset regularly
        public static LeaderboardId? AllTimeLBId = null;  // never resets, shows all time rankings

        public static LeaderboardId?[] StoryModeLBId;

        /// <summary>
        /// Only one find request is tracked at a time. Creating a new CallResult replaces the
        /// previous one, so starting a second find before the first completes drops the first
        /// callback.
        /// </summary>
        static CallResult<LeaderboardFindResult_t> _lbFindLeaderboardCallback;
        static CallResult<LeaderboardScoresDownloaded_t> _lbDownloadScoresCallback;
        static CallResult<LeaderboardScoreUploaded_t> _lbUploadScoresCallback;

        /// <summary>
        /// This keeps the handle of the most recent find request.
        /// </summary>
        static SteamAPICall_t _findLeaderboard;

        #endregion

        #region Public Functions
        public static void Init()
        {
            _Init();
        }

        public static void Cleanup()
        {
            _Cleanup();
        }

        public static void Update(float elapsedTime)
        {
            _Update(elapsedTime);
        }

        public static void FindLeaderboards()
        {
            _FindRankedLeaderboards();
        }

        /// <summary>
        /// The range is inclusive at the start and exclusive at the end. The handler reports
        /// results through DownloadScoresHandler.
        /// </summary>
        public static void DownloadScores(LeaderboardId lb, LBFilter filter, int rangeStartInclusive, int rangeEndExclusive)
        {
            _DownloadScores(lb, filter, rangeStartInclusive, rangeEndExclusive);
        }

        public static void UploadScore(LeaderboardId lb, int score, int[] scoreDetails, UploadMethod uMethod)
        {
            DebugTools.Write("GA_Log: PlatformLeaderbord.UploadScore(lb = {0}, score = {1}, scoreDetails = {2}, uMethod = {3}) called.", lb, score, scoreDetails, uMethod, DebugTools.Categories.CustomLobbyEvents, DebugTools.Importance.VERBOSE);
            _UploadScore(lb, score, scoreDetails, uMethod);

        }

        /// <summary>
        /// This overload resolves the leaderboard by name first, then uploads. If the lookup fails,
        /// nothing is uploaded and no upload event fires.
        /// </summary>
        public static void UploadScore(string lb, int score, int[] scoreDetails, UploadMethod uMethod)
        {
            DebugTools.Write("GA_Log: PlatformLeaderbord.UploadScore(lb = {0}, score = {1}, scoreDetails = {2}, uMethod = {3}) called.", lb, score, scoreDetails, uMethod, DebugTools.Categories.CustomLobbyEvents, DebugTools.Importance.VERBOSE);
            FindLeaderboard(lb, delegate(LeaderboardId result, bool failure){
                if (!failure)
                    _UploadScore(result, score, scoreDetails, uMethod);
            });

        }

        #endregion

        #region Private Functions
        private static void _Init()
        {
            // These callbacks are created up front. Download and upload also recreate them before
            // each request.
            _lbDownloadScoresCallback = CallResult<LeaderboardScoresDownloaded_t>.Create(OnDownloadScores);
            _lbUploadScoresCallback = CallResult<LeaderboardScoreUploaded_t>.Create(OnUploadScore);

            // Init starts the chained lookup of the standings and all-time leaderboards.
            _FindRankedLeaderboards();
        }

        private static void _Cleanup()
        {
            // Only a pending find request is cancelled. Downloads and uploads already in flight
            // still complete.
            _lbFindLeaderboardCallback?.Cancel();
        }

        private static void _Update(float elapsedTime)
        {
 
        }

        private static void _FindRankedLeaderboards()
        {
            DebugTools.Info("PlatformLeaderboard.FindLeaderboards() - Searching for all leaderboard IDs", DebugTools.Categories.None);

            // Both ids are reset before searching. OnFindRankedLeaderboard decides which id to
            // fill based on which one is still null.
            HourlyStandingsLBId = AllTimeLBId = null;

            // Only the standings board is requested here. The all-time lookup is started from its
            // callback, so the two finds never overlap.
            FindLeaderboard(LBStandings, OnFindRankedLeaderboard);
        }

        /// <summary>
        /// Fetch a specific number of score entries. <see cref="OnDownloadScores"/> will be called with the results.
        /// </summary>
        /// <param name="lb">Leaderboard from which to fetch entries.</param>
        /// <param name="filter">Filter out users</param>
        /// <param name="rangeStart">Inclusive start of range.</param>
        /// <param name="rangeEnd">Exclusive end of range.</param>
        private static void _DownloadScores(LeaderboardId lb, LBFilter filter, int rangeStart, int rangeEnd)
        {
            // Allow the game to run without the steam api.
            if (!PlatformManager.Use.APIOkay)
            {
                return;
            }

            // Global is the default request type. Friends and Me override it, and any other filter
            // value falls back to global.
            ELeaderboardDataRequest request = ELeaderboardDataRequest.k_ELeaderboardDataRequestGlobal;
            if (filter == LBFilter.Friends)
                request = ELeaderboardDataRequest.k_ELeaderboardDataRequestFriends;
            if (filter == LBFilter.Me)
                request = ELeaderboardDataRequest.k_ELeaderboardDataRequestGlobalAroundUser;

            SteamAPICall_t HandleForLeaderboadScores = SteamUserStats.DownloadLeaderboardEntries(new SteamLeaderboard_t(lb.Handle), request, rangeStart, rangeEnd);
            // A new CallResult is created for each request, so the latest download is the one
            // whose result gets delivered.
            _lbDownloadScoresCallback = CallResult<LeaderboardScoresDownloaded_t>.Create(OnDownloadScores);
            _lbDownloadScoresCallback.Set(HandleForLeaderboadScores);
        }

        /// <summary>
        /// Upload a score to the specified leaderboard.
        /// As a note: score details only support up to 64 entries, and they are limited to ints
        /// </summary>
        /// <param name="lb">Leaderboard to submit the score on.</param>
        /// <param name="score">Score for the player.</param>
        private static void _UploadScore(LeaderboardId lb, int score, int[] scoreDetails, UploadMethod uMethod)
        {
            // Allow the game to run without the steam api.
            if (!PlatformManager.Use.APIOkay)
            {
                return;
            }
            
            CSteamID id = SteamUser.GetSteamID();
            // Uploads from these two accounts are skipped without raising an event.
            if (id.m_SteamID == 76561198000222206 || id.m_SteamID == 76561198407309785)
                return;
            
            // KeepBest only replaces a stored score that is lower. Because boards are created with
            // descending sort, higher scores count as better.
            ELeaderboardUploadScoreMethod method = ELeaderboardUploadScoreMethod.k_ELeaderboardUploadScoreMethodKeepBest;

            if(uMethod == UploadMethod.AlwaysReplace)
                method = ELeaderboardUploadScoreMethod.k_ELeaderboardUploadScoreMethodForceUpdate;

            // Detail count is taken from the array length. A null array throws here. Steam accepts
            // at most 64 details.
            SteamAPICall_t HandleForLeaderboadUploadScore = SteamUserStats.UploadLeaderboardScore(new SteamLeaderboard_t(lb.Handle), method, score, scoreDetails, scoreDetails.Length);
            _lbUploadScoresCallback = CallResult<LeaderboardScoreUploaded_t>.Create(OnUploadScore);
            _lbUploadScoresCallback.Set(HandleForLeaderboadUploadScore);
        }

        /// <summary>
        /// The board is created if it does not exist. The sort order and display type only take
        /// effect when the board is first created.
        /// </summary>
        public static void FindLeaderboard(string name, System.Action<LeaderboardId, bool> onComplete)
        {
            if (!PlatformManager.Use.APIOkay)
                return;

            _lbFindLeaderboardCallback = CallResult<LeaderboardFindResult_t>.Create(delegate(LeaderboardFindResult_t r, bool failure)
            {
                // The id is built even when failure is true. Callers must check the failure flag
                // before using it.
                onComplete(new LeaderboardId(r.m_hSteamLeaderboard.m_SteamLeaderboard), failure);
            });

            _lbFindLeaderboardCallback.Set(_findLeaderboard = SteamUserStats.FindOrCreateLeaderboard(name, ELeaderboardSortMethod.k_ELeaderboardSortMethodDescending, ELeaderboardDisplayType.k_ELeaderboardDisplayTypeNumeric));
        }
        #endregion

        #region Private Functions

        /// <summary>
        /// Fills the standings id first and then chains the all-time lookup. Each callback fills
        /// the first id that is still null.
        /// </summary>
        private static void OnFindRankedLeaderboard(LeaderboardId result, bool failure)
        {
            if (!failure)
            {
                if (HourlyStandingsLBId == null)
                {
                    // The log text says Daily, but this branch stores the hourly standings id.
                    DebugTools.Write("Found Daily leaderboards.", DebugTools.Categories.None, DebugTools.Importance.INFO);
                    HourlyStandingsLBId = result;

                    // The chained lookup also reports here. At that point the standings id is set,
                    // so the result goes to AllTimeLBId.
                    FindLeaderboard(LBAllTime, OnFindRankedLeaderboard);
                }
                else if (AllTimeLBId == null)
                {
                    DebugTools.Write("Found AllTime leaderboards.", DebugTools.Categories.None, DebugTools.Importance.INFO);
                    AllTimeLBId = result;
                }
            }
            else
            {
                // A failed standings lookup stops the chain, so AllTimeLBId stays null as well.
                DebugTools.Warn("SteamLeaderboard.OnFindLeaderboard failed with some IO error.", DebugTools.Categories.None);
            }
        }
        #endregion

        #region Steam Event Handlers
        /// <summary>
        /// Triggered by scores being retrieved from steam for some leaderboard.
        /// </summary>
        /// <param name="result"></param>
        /// <param name="success"></param>
        static void OnDownloadScores(LeaderboardScoresDownloaded_t result, bool success)
        {
            // One entry is built per downloaded row. With zero rows, the event fires with an empty
            // array.
            PlayerStats[] players = new PlayerStats[result.m_cEntryCount];

            for (int i = 0; i < result.m_cEntryCount; ++i)
            {
                LeaderboardEntry_t entry;
                // Three detail ints are read per entry. Any further details an entry holds are not
                // returned.
                int[] details = new int[3];
                bool getRes = SteamUserStats.GetDownloadedLeaderboardEntry(result.m_hSteamLeaderboardEntries, i, out entry, details, 3);

                players[i] = new PlayerStats();
                players[i].Rank = entry.m_nGlobalRank;
                players[i].Score = entry.m_nScore;
                // Persona names are only known for users the Steam client has cached. Other users
                // may show a placeholder name.
                players[i].Name = SteamFriends.GetFriendPersonaName(entry.m_steamIDUser);
                players[i].Details = details;
            }

            LeaderboardId handle;
            handle.Handle = result.m_hSteamLeaderboard.m_SteamLeaderboard;

            // Success is always reported as true, whatever the success argument says.
            DownloadScoresEvent e = new DownloadScoresEvent()
            {
                Success = true,
                Leaderboard = handle,
                Entries = players,
                EntryCount = players.Length
            };

            // The handler is copied to a local first, so an unsubscribe between the null check and
            // the call cannot cause a null invoke.
            EventHandler<DownloadScoresEvent> handler = DownloadScoresHandler;
            if (handler != null)
            {
                handler(null, e);
            }
        }

        /// <summary>
        /// Triggered by successful completion of the uploading score process.
        /// </summary>
        /// <param name="result"></param>
        /// <param name="success"></param>
        static void OnUploadScore(LeaderboardScoreUploaded_t result, bool success)
        {

            // m_bSuccess is a byte flag from Steam. Any nonzero value counts as success.
            UploadScoresEvent e = new UploadScoresEvent()
            {
                Success = result.m_bSuccess > 0
            };

            EventHandler<UploadScoresEvent> handler = UploadScoresHandler;
            if (handler != null)
            {
                handler(null, e);
            }
        }
        #endregion

        #region Events
        public static event EventHandler<DownloadScoresEvent> DownloadScoresHandler;
        public static event EventHandler<UploadScoresEvent> UploadScoresHandler;
        #endregion
    }
#endif
}
