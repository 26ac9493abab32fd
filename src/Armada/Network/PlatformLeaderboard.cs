/*
 * Wraps the Galaxy stats and friends APIs in a static interface that finds leaderboards, downloads
 * and uploads scores, and reports results through the DownloadScoresHandler and
 * UploadScoresHandler events. A board is addressed by a LeaderboardId whose Handle is the index of
 * its name in a fixed list built by Init, so Init must run before any lookup. Each request goes to
 * Galaxy and returns later through one of four listener objects, whose callbacks route to the
 * private On* handlers. Friend-only downloads run a small state machine that fetches the friend
 * list first and then asks for entries for those users.
 */
using ArmadaDebug;
using Galaxy.Api;
using System;
using System.Collections.Generic;

namespace Armada.Network
{
    public static class PlatformLeaderboard
    {
        /// <summary>
        /// These names are copied into the lookup list when _Init runs, so changing them afterwards
        /// does not change which name a handle maps to.
        /// </summary>
        public static string LBName = "season_alpha_0001";
        public static string LBStandings = "tnt_hourly_1v1";
        public static string LBWeekly = "tnt_season_1v1";
        public static string LBAllTime = "tnt_alltime_1v1";
        /// <summary>
        /// Each listener subclass only forwards the Galaxy result to a single delegate. On success
        /// the failure reason is filled with FAILURE_REASON_UNDEFINED, and on failure any counts or
        /// ranks are passed as 0.
        /// </summary>
        private class LeaderboardRetrieveListener : GlobalLeaderboardRetrieveListener
        {
            public Action<string, bool, ILeaderboardRetrieveListener.FailureReason> callback;
            public override void OnLeaderboardRetrieveFailure(string name, ILeaderboardRetrieveListener.FailureReason failureReason)
            {
                callback?.Invoke(name, false, failureReason);
            }

            public override void OnLeaderboardRetrieveSuccess(string name)
            {
                callback?.Invoke(name, true, ILeaderboardRetrieveListener.FailureReason.FAILURE_REASON_UNDEFINED);
            }
        }

        private class LeaderboardEntriesRetrieveListener : GlobalLeaderboardEntriesRetrieveListener
        {
            public Action<string, bool, uint, ILeaderboardEntriesRetrieveListener.FailureReason> callback;
            public override void OnLeaderboardEntriesRetrieveFailure(string name, ILeaderboardEntriesRetrieveListener.FailureReason failureReason)
            {
                callback?.Invoke(name, false, 0, failureReason);
            }

            public override void OnLeaderboardEntriesRetrieveSuccess(string name, uint entryCount)
            {
                callback?.Invoke(name, true, entryCount, ILeaderboardEntriesRetrieveListener.FailureReason.FAILURE_REASON_UNDEFINED);
            }
        }

        private class LeaderboardScoreUpdateListener : GlobalLeaderboardScoreUpdateListener
        {
            public Action<string, int, bool, uint, uint, ILeaderboardScoreUpdateListener.FailureReason> callback;
            public override void OnLeaderboardScoreUpdateFailure(string name, int score, ILeaderboardScoreUpdateListener.FailureReason failureReason)
            {
                callback?.Invoke(name, score, false, 0, 0, failureReason);
            }

            public override void OnLeaderboardScoreUpdateSuccess(string name, int score, uint oldRank, uint newRank)
            {
                callback?.Invoke(name, score, true, oldRank, newRank, ILeaderboardScoreUpdateListener.FailureReason.FAILURE_REASON_UNDEFINED);
            }
        }

        private class FriendListListener : GlobalFriendListListener
        {
            public Action<bool, IFriendListListener.FailureReason> callback;
            public override void OnFriendListRetrieveFailure(IFriendListListener.FailureReason failureReason)
            {
                callback?.Invoke(false, failureReason);
            }

            public override void OnFriendListRetrieveSuccess()
            {
                callback?.Invoke(true, IFriendListListener.FailureReason.FAILURE_REASON_UNDEFINED);
            }
        }
        /// <summary>
        /// Index 0 holds null, so every real board name gets a handle of 1 or more.
        /// </summary>
        private static List<string> leaderboards;
        /// <summary>
        /// Keyed by board name, so a second FindLeaderboard for the same name before the first
        /// result arrives replaces the earlier callback, and the earlier callback is never invoked.
        /// </summary>
        private static Dictionary<string, Action<LeaderboardId, bool>> m_findCallbacks = new Dictionary<string, Action<LeaderboardId, bool>>();
        /// <summary>
        /// Held in static fields so each listener stays referenced after _Init returns.
        /// </summary>
        private static LeaderboardRetrieveListener leaderboardRetrieveListener;
        private static LeaderboardEntriesRetrieveListener leaderboardEntriesRetrieveListener;
        private static LeaderboardScoreUpdateListener leaderboardScoreUpdateListener;
        private static FriendListListener m_friendListListener;
        /// <summary>
        /// Shared between _RequestLeaderboardEntriesForFriends and OnFriendListReceived, because
        /// the friend list arrives in a separate callback that carries no board name.
        /// </summary>
        private static string m_leaderboardToRequest;

        /// <summary>
        /// Linear search of the name list. For example, LBStandings sits at index 2 and gives
        /// handle 2. An unknown name gives ulong.MaxValue, and a null name matches slot 0.
        /// </summary>
        static ulong GetLeaderboardIdByName(string name)
        {
            for (int i = 0; i < leaderboards.Count; ++i)
            {
                if (leaderboards[i] == name)
                {
                    return (ulong)i;
                }
            }
            return ulong.MaxValue;
        }
        /// <summary>
        /// The inverse of GetLeaderboardIdByName. Any handle past the end, including
        /// ulong.MaxValue, returns null.
        /// </summary>
        static string GetLeaderboardNameById(ulong id)
        {
            if (id < (ulong)leaderboards.Count)
            {
                return leaderboards[(int)id];
            }
            return null;
        }

        /// <summary>
        /// Null until _FindRankedLeaderboards gets its lookup results, and reset to null each time
        /// that method starts.
        /// </summary>
        public static LeaderboardId? HourlyStandingsLBId;
        public static LeaderboardId? AllTimeLBId;
        public static LeaderboardId?[] StoryModeLBId;

        /// <summary>
        /// Both events are raised with a null sender.
        /// </summary>
        public static event EventHandler<DownloadScoresEvent> DownloadScoresHandler;
        public static event EventHandler<UploadScoresEvent> UploadScoresHandler;

        /// <summary>
        /// Friend downloads move from IDLE to REQUESTING_FRIEND_LIST, then to REQUESTING_DATA, and
        /// back to IDLE in OnDownloadScores. A failed friend-list request also returns the state to
        /// IDLE.
        /// </summary>
        private enum FriendLeaderboardRequestState
        {
            IDLE,
            REQUESTING_FRIEND_LIST,
            REQUESTING_DATA,
        }

        private static FriendLeaderboardRequestState m_friendLeaderboardRequestState = FriendLeaderboardRequestState.IDLE;
        static void OnFriendListReceived(bool callSuccess, IFriendListListener.FailureReason failureReason)
        {
            // Friend-list results that arrive when no friend leaderboard request is pending are
            // ignored.
            if(m_friendLeaderboardRequestState == FriendLeaderboardRequestState.REQUESTING_FRIEND_LIST)
            {
                if (callSuccess)
                {
                    uint numFriends = GalaxyInstance.Friends().GetFriendCount();
                    // One extra slot holds the local user, so with 3 friends the array has 4 IDs
                    // and index 0 is the local user.
                    GalaxyID[] allFriends = new GalaxyID[numFriends + 1];
                    allFriends[0] = GalaxyInstance.User().GetGalaxyID(); // Add The Local User Too.
                    for (uint i = 0; i < numFriends; ++i)
                    {
                        allFriends[i+1] = GalaxyInstance.Friends().GetFriendByIndex(i);
                    }
                    // The state moves forward before the entries request is sent, so
                    // OnDownloadScores sees REQUESTING_DATA and resets it to IDLE.
                    m_friendLeaderboardRequestState = FriendLeaderboardRequestState.REQUESTING_DATA;
                    GalaxyInstance.Stats().RequestLeaderboardEntriesForUsers(m_leaderboardToRequest, ref allFriends);
                }
                else
                {
                    // On failure no entries request is sent, so a failed DownloadScoresEvent is
                    // raised here with no Entries set.
                    m_friendLeaderboardRequestState = FriendLeaderboardRequestState.IDLE;
                    LeaderboardId leaderboard;
                    leaderboard.Handle = GetLeaderboardIdByName(m_leaderboardToRequest);
                    DownloadScoresEvent e = new DownloadScoresEvent();
                    e.Success = false;
                    e.Leaderboard = leaderboard;
                    DownloadScoresHandler?.Invoke(null, e);
                }
            }
        }
        /// <summary>
        /// When the API is not available this returns without storing or invoking onComplete, so
        /// the caller never hears back.
        /// </summary>
        public static void FindLeaderboard(string name, Action<LeaderboardId, bool> onComplete)
        {
            if (!PlatformManager.Use.APIOkay)
            {
                return;
            }
            // Each completion callback is held under the board name and is removed when the
            // result for that name arrives.
            m_findCallbacks[name] = onComplete;
            GalaxyInstance.Stats().FindLeaderboard(name);
        }
        /// <summary>
        /// The LeaderboardId it passes is the local list index for the name, not a value from
        /// Galaxy. The bool is the negation of success, so a successful lookup calls back with
        /// false and a failed one with true.
        /// </summary>
        static void OnFindLeaderboard(string name, bool success, ILeaderboardRetrieveListener.FailureReason failureReason)
        {
            Action<LeaderboardId, bool> cb;
            if (m_findCallbacks.TryGetValue(name, out cb))
            {
                m_findCallbacks.Remove(name);
                cb?.Invoke(new LeaderboardId(GetLeaderboardIdByName(name)), !success);
            }
        }

        /// <summary>
        /// The range arguments are not used on this path. Entries are requested for the local user
        /// and every friend once the friend list arrives.
        /// </summary>
        static void _RequestLeaderboardEntriesForFriends(LeaderboardId lb)
        {
            m_friendLeaderboardRequestState = FriendLeaderboardRequestState.REQUESTING_FRIEND_LIST;
            m_leaderboardToRequest = GetLeaderboardNameById(lb.Handle);
            GalaxyInstance.Friends().RequestFriendList();
        }

        /// <summary>
        /// Handles the results of global, around-user and friend requests alike. On failure
        /// entryCount is 0, so the event carries an empty Entries array.
        /// </summary>
        static void OnDownloadScores(string name, bool success, uint entryCount, ILeaderboardEntriesRetrieveListener.FailureReason failureReason)
        {
            if(m_friendLeaderboardRequestState == FriendLeaderboardRequestState.REQUESTING_DATA)
            {
                m_friendLeaderboardRequestState = FriendLeaderboardRequestState.IDLE;
            }
            PlayerStats[] ps = new PlayerStats[entryCount];
            for (int i = 0; i < entryCount; ++i)
            {
                uint globalRank = 0;
                int score = 0;
                // Three ints (12 bytes) are read per entry. The copy moves only detailsSize bytes,
                // so an entry with 4 bytes of details fills details[0] and leaves the other two at
                // 0.
                int[] details = new int[3];
                byte[] rawDetails = new byte[details.Length * sizeof(int)];
                uint detailsSize = 0;
                GalaxyID userID = new GalaxyID();
                GalaxyInstance.Stats().GetRequestedLeaderboardEntryWithDetails((uint)i, ref globalRank, ref score, rawDetails, (uint)rawDetails.Length, ref detailsSize, ref userID);
                System.Buffer.BlockCopy(rawDetails, 0, details, 0, (int)detailsSize);

                ps[i] = new PlayerStats();
                ps[i].Rank = (int)globalRank;
                ps[i].Score = score;
                // For an invalid user ID, Name is left unset. If the persona lookup throws, Name
                // becomes an empty string.
                if (userID.IsValid())
                {
                    try
                    {
                        ps[i].Name = GalaxyInstance.Friends().GetFriendPersonaName(userID);
                    }
                    catch(Exception)
                    {
                        ps[i].Name = "";
                    }
                }
                ps[i].Details = details;
            }

            LeaderboardId leaderboard;
            // The event identifies the board by its local handle, found again from the name Galaxy
            // returned.
            leaderboard.Handle = GetLeaderboardIdByName(name);
            DownloadScoresEvent e = new DownloadScoresEvent();
            e.Success = success;
            e.Leaderboard = leaderboard;
            e.Entries = ps;
            e.EntryCount = ps.Length;
            DownloadScoresHandler?.Invoke(null, e);
        }

        /// <summary>
        /// The old and new ranks and the failure reason are dropped. Subscribers only learn whether
        /// the upload succeeded.
        /// </summary>
        static void OnUploadScore(string name, int score, bool success, uint oldRank, uint newRank, ILeaderboardScoreUpdateListener.FailureReason failureReason)
        {
            DebugTools.WriteLine("Score uploaded", DebugTools.Categories.None, false, DebugTools.Importance.INFO);
            UploadScoresEvent e = new UploadScoresEvent();
            e.Success = success;
            UploadScoresHandler?.Invoke(null, e);
        }
        public static void Init()
        {
            _Init();
        }

        public static void Cleanup()
        {
            _Cleanup();
        }

        /// <summary>
        /// Update and Cleanup forward to methods that currently do nothing.
        /// </summary>
        public static void Update(float elapsedTime)
        {
            _Update(elapsedTime);
        }

        public static void FindLeaderboards()
        {
            _FindRankedLeaderboards();
        }

        public static void DownloadScores(LeaderboardId lb, LBFilter filter, int rangeStartInclusive, int rangeEndExclusive)
        {
            _DownloadScores(lb, filter, rangeStartInclusive, rangeEndExclusive);
        }

        public static void UploadScore(LeaderboardId lb, int score, int[] scoreDetails, UploadMethod uMethod)
        {
            DebugTools.Write("GA_Log: PlatformLeaderbord.UploadScore(lb = {0}, score = {1}, scoreDetails = {2}, uMethod = {3}) called.", lb, score, scoreDetails, uMethod,
                DebugTools.Categories.CustomLobbyEvents, DebugTools.Importance.VERBOSE);
            _UploadScore(lb, score, scoreDetails, uMethod);
        }

        /// <summary>
        /// Looks the board up by name first and uploads from the lookup callback. Because callbacks
        /// are held per name, two calls for the same board before the lookup returns upload only
        /// the later score.
        /// </summary>
        public static void UploadScore(string lb, int score, int[] scoreDetails, UploadMethod uMethod)
        {
            DebugTools.Write("GA_Log: PlatformLeaderbord.UploadScore(lb = {0}, score = {1}, scoreDetails = {2}, uMethod = {3}) called.", lb, score, scoreDetails, uMethod,
                DebugTools.Categories.CustomLobbyEvents, DebugTools.Importance.VERBOSE);
            
            // The score is uploaded only if the lookup reports no failure. The callback is held
            // under this board's name.
            FindLeaderboard(lb, (LeaderboardId result, bool failure)=> {
                if(!failure)
                {
                    _UploadScore(result, score, scoreDetails, uMethod);
                }  
            });
        }

        static void _Init()
        {
            // The order of this list defines the handles: null at 0, the four named boards at 1 to
            // 4, and the story-mode boards from 5 onward. Reordering it changes every
            // LeaderboardId.
            leaderboards = new List<string>() {
                null,
                LBName,
                LBStandings,
                LBWeekly,
                LBAllTime,

                // story mode
                "BF_m01_Complete",
                "BF_m02_Complete",
                "BF_m03_Complete",
                "BF_m04_Complete",
                "BF_m05_Complete",
                "BF_m06_Complete",
                "HR_m01_Complete",
                "HR_m02_Complete",
                "HR_m03_Complete",
                "HR_m04_Complete",
                "HR_m05_Complete",
                "HR_m06_Complete",
                "QM_m01_Complete",
                "QM_m02_Complete",
                "QM_m03_Complete",
                "QM_m04_Complete",
                "QM_m05_Complete",
                "QM_m06_Complete",
                "AM_m01_Complete",
                "AM_m02_Complete",
                "AM_m03_Complete",
                "AM_m04_Complete",
                "AM_m05_Complete",
                "AM_m06_Complete",

            };
            // Each listener's callback is set before _FindRankedLeaderboards sends the first
            // lookup, so its result has a handler waiting.
            leaderboardRetrieveListener = new LeaderboardRetrieveListener();
            leaderboardRetrieveListener.callback = OnFindLeaderboard;
            leaderboardEntriesRetrieveListener = new LeaderboardEntriesRetrieveListener();
            leaderboardEntriesRetrieveListener.callback = OnDownloadScores;
            leaderboardScoreUpdateListener = new LeaderboardScoreUpdateListener();
            leaderboardScoreUpdateListener.callback = OnUploadScore; 
            m_friendListListener = new FriendListListener();
            m_friendListListener.callback = OnFriendListReceived;
            _FindRankedLeaderboards();
        }

        static void _Cleanup()
        {
        }

        static void _Update(float elapsedTime)
        {
        }

        static void _FindRankedLeaderboards()
        {
            DebugTools.Info("PlatformLeaderboard.FindLeaderboards() - Searching for all leaderboard IDs", DebugTools.Categories.None);
            HourlyStandingsLBId = null;
            AllTimeLBId = null;
            // The all-time lookup starts only inside the standings callback, so the two finds
            // never run at the same time.
            FindLeaderboard(LBStandings, (LeaderboardId n1, bool s1) => {
                // The HasValue guards keep only the first ID.
                if (!HourlyStandingsLBId.HasValue)
                {
                    DebugTools.Write("Found Daily leaderboards.", DebugTools.Categories.None, DebugTools.Importance.INFO);
                    HourlyStandingsLBId = n1;
                    FindLeaderboard(LBAllTime, (LeaderboardId n2, bool s2) => {
                        if (!AllTimeLBId.HasValue)
                        {
                            DebugTools.Write("Found AllTime leaderboards.", DebugTools.Categories.None, DebugTools.Importance.INFO);
                            AllTimeLBId = n2;
                        }
                    });
                }
            });
        }

        public enum LBFilter
        {
            Global,
            Friends,
            Me,
            NUM_LB_SCOPES
        }

        public enum Leaderboard
        {
            Standings,
            AllTime,
            NUM_TIME_SCALES
        }

        /// <summary>
        /// The friend path is wrapped in the same try, but its result arrives later through the
        /// listeners. An InvalidArgumentError is swallowed, and then no DownloadScoresEvent is
        /// raised for this call.
        /// </summary>
        static void _DownloadScores(LeaderboardId lb, LBFilter filter, int rangeStart, int rangeEnd)
        {
            if (!PlatformManager.Use.APIOkay)
            {
                return;
            }
            try
            {
                switch (filter)
                {
                    case LBFilter.Friends:
                        _RequestLeaderboardEntriesForFriends(lb);
                        break;
                    case LBFilter.Me:
                        // rangeStart is expected to be zero or negative: with rangeStart -5 and
                        // rangeEnd 5, Galaxy is asked for 5 entries before the user and 5 after.
                        GalaxyInstance.Stats().RequestLeaderboardEntriesAroundUser(GetLeaderboardNameById(lb.Handle), (uint)(-rangeStart), (uint)rangeEnd);
                        break;
                    case LBFilter.Global:
                        // Both bounds are shifted down by one, so a caller's range of 1 to 11
                        // becomes 0 and 10 in the Galaxy call.
                        GalaxyInstance.Stats().RequestLeaderboardEntriesGlobal(GetLeaderboardNameById(lb.Handle), (uint)(rangeStart - 1), (uint)(rangeEnd - 1));
                        break;
                }
            }
            catch (GalaxyInstance.InvalidArgumentError)
            {
            }
        }

        public enum UploadMethod
        {
            KeepBest,
            AlwaysReplace,
        }

        /// <summary>
        /// Returns without an event when the API is unavailable. scoreDetails is read before the
        /// try block, so it must not be null.
        /// </summary>
        static void _UploadScore(LeaderboardId lb, int score, int[] scoreDetails, UploadMethod uMethod)
        {
            DebugTools.WriteLine("Uploading score...", DebugTools.Categories.None, false, DebugTools.Importance.INFO);
            if (!PlatformManager.Use.APIOkay)
            {
                return;
            }

            // Each int becomes 4 raw bytes, so the details {5, 2} are sent as an 8-byte buffer. An
            // empty array uses the plain score call instead.
            byte[] rawDetails = new byte[scoreDetails.Length * sizeof(int)];
            System.Buffer.BlockCopy(scoreDetails, 0, rawDetails, 0, rawDetails.Length);
            try
            {
                if (rawDetails.Length > 0)
                {
                    // Passing true for AlwaysReplace makes Galaxy overwrite the stored score.
                    // KeepBest passes false.
                    GalaxyInstance.Stats().SetLeaderboardScoreWithDetails(GetLeaderboardNameById(lb.Handle), score, rawDetails, (uint)rawDetails.Length, uMethod == UploadMethod.AlwaysReplace);
                }
                else
                {
                    GalaxyInstance.Stats().SetLeaderboardScore(GetLeaderboardNameById(lb.Handle), score, uMethod == UploadMethod.AlwaysReplace);
                }

                // A pending Galaxy error is only logged here. The upload result itself still
                // arrives through OnUploadScore.
                IError err = GalaxyInstance.GetError();
                if (err != null)
                {
                    DebugTools.WriteLine("Error: " + err.GetMsg(), DebugTools.Categories.None, false, DebugTools.Importance.INFO);
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
