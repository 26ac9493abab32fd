/*
 * Adapts the Galaxy SDK's per-user stats to the PlatformStats interface. Init builds listeners
 * that route SDK retrieve and store results into OnUserStatsReceived and OnUserStatsStored.
 * RequestStats starts a fetch, and GetStat refuses reads until a retrieve callback has arrived.
 * Results reach callers through the StatsRefreshed event, which RequestStats also fires at once
 * when the request cannot be issued. SetStat changes values and CommitChanges asks the SDK to
 * store them; store failures are shown through PlatformManager. Global stats are not supported
 * here.
 */
using Galaxy.Api;

namespace Armada.Network
{
    public sealed class GalaxyStats : PlatformStats
    {
        /// <summary>
        /// Starts true so reads before the first retrieve result report false with value 0;
        /// OnUserStatsReceived clears it on success and on failure alike.
        /// </summary>
        private bool _pendingRequestUserStats = true;

        private IUserStatsAndAchievementsRetrieveListener m_statsRetrieveListener;

        private IStatsAndAchievementsStoreListener m_statsStoreListener;

        public override void Init()
        {
            // Each listener pairs a success and a failure handler; the private handlers below only
            // add the bFailed flag before forwarding to the public handlers.
            m_statsRetrieveListener = GalaxyUtils.CreateUserStatsAndAchievementsRetrieveListener(OnStatsRetrieved, OnStatsRetrieveFailed);
            m_statsStoreListener = GalaxyUtils.CreateStatsAndAchievementsListener(OnStatsStored, OnStatsStoreFailed);
        }

        private void OnStatsStoreFailed(IStatsAndAchievementsStoreListener.FailureReason failureReason)
        {
            OnUserStatsStored(bFailed: true, failureReason);
        }

        private void OnStatsStored()
        {
            // On success the reason is a placeholder; OnUserStatsStored ignores it when bFailed is
            // false.
            OnUserStatsStored(bFailed: false, IStatsAndAchievementsStoreListener.FailureReason.FAILURE_REASON_UNDEFINED);
        }

        private void OnStatsRetrieveFailed(GalaxyID userID, IUserStatsAndAchievementsRetrieveListener.FailureReason failureReason)
        {
            OnUserStatsReceived(userID, bFailed: true, failureReason);
        }

        private void OnStatsRetrieved(GalaxyID userID)
        {
            OnUserStatsReceived(userID, bFailed: false, IUserStatsAndAchievementsRetrieveListener.FailureReason.FAILURE_REASON_UNDEFINED);
        }

        public override void Update(float elapsedTime)
        {
        }

        /// <summary>
        /// Returns a single stat value
        /// </summary>
        public override bool GetStat(StatType type, out int value)
        {
            bool returnValue = false;
            // Example: GetStat called right after Init, before any retrieve result, yields false
            // with value 0 without touching the SDK.
            if (_pendingRequestUserStats)
            {
                value = 0;
                return false;
            }
            if (PlatformManager.Use.APIOkay)
            {		// Get user stat
                value = GalaxyInstance.Stats().GetStatInt(type.ToString(""));
                // Success is judged by GetError returning null after the call, not by the value
                // read.
                returnValue = (GalaxyInstance.GetError() == null);
            }
            else
            {
                value = (0);
            }
            return returnValue;
        }

        /// <summary>
        /// Set a single stat value
        /// </summary>
        /// <param name="type">StatType</param>
        /// <param name="value">value to set</param>
        public override bool SetStat(StatType type, int value)
        {
            bool returnValue = false;
            if (PlatformManager.Use.APIOkay)
            {		// Set user stat
                // A Galaxy error thrown by SetStatInt is swallowed, so the method just returns
                // false.
                try
                {
                    GalaxyInstance.Stats().SetStatInt(type.ToString(), value);
                    returnValue = (GalaxyInstance.GetError() == null);
                }
                catch (GalaxyInstance.Error)
                {
                    ;
                }
            }
            return returnValue;
        }

        public override void RequestStats()
        {
            bool bSuccess = false;
            if (PlatformManager.Use.APIOkay)
            {
                GalaxyInstance.Stats().RequestUserStatsAndAchievements();
                bSuccess = (GalaxyInstance.GetError() == null);
            }
            // Only failure is reported here, synchronously; on success StatsRefreshed fires later
            // from OnUserStatsReceived.
            if (!bSuccess)
            {
                RefreshedArgs args = new RefreshedArgs();
                args.Success = (false);
                StatsRefreshed.FireEvent(this, args);
            }
        }

        public override void CommitChanges()
        {
            bool bSuccess = false;
            if (PlatformManager.Use.APIOkay)
            {
                // The outcome arrives later through the store listener, and only a failure
                // produces visible feedback.
                GalaxyInstance.Stats().StoreStatsAndAchievements();
                bSuccess = (GalaxyInstance.GetError() == null);
            }
        }

        public override void RequestGlobalStats(int days)
        {
        }

        public override bool GetGlobalStat(StatType type, out long value, int history = -1)
        {
            // Always reports false with value 0, whatever type or history is passed.
            bool returnValue = false;
            value = 0;
            return returnValue;
        }

        /// <summary>
        /// OnUserStatsReceived - Result of request for user's stats
        /// </summary>
        /// <param name="user">Requested user</param>
        /// <param name="bFailed">bool for failure</param>
        public void OnUserStatsReceived(GalaxyID user, bool bFailed, IUserStatsAndAchievementsRetrieveListener.FailureReason failureReason)
        {
            RefreshedArgs args = new RefreshedArgs();
            // Cleared even on failure, so later GetStat calls query the SDK instead of returning
            // the default.
            _pendingRequestUserStats = false;
            if (!bFailed)
            {
                args.Success = (true);
                // Marks the inherited ready flag only on the first successful retrieve; it is
                // never reset here.
                if (!_preparedForUse)
                {
                    _preparedForUse = true;
                }
            }
            else
            {
                args.Success = (false);
                // ErrorCode carries the SDK failure reason as its numeric enum value.
                args.ErrorCode = (int)failureReason;
            }
            StatsRefreshed.FireEvent(this, args);
        }

        public void OnUserStatsStored(bool bFailed, IStatsAndAchievementsStoreListener.FailureReason failureReason)
        {
            if (bFailed)
            {
                // The store failure reason is passed as an integer code to the active user's error
                // display.
                PlatformManager.Use.ShowErrorAsync(PlatformManager.Use.GetActiveUser(), (int)failureReason);
            }
        }
    }
}
