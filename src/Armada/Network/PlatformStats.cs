using System;

using Steamworks;

using Armada.Utils;

namespace Armada.Network
{
    /// <summary>
    /// This is a singleton. One platform implementation is assigned at startup and reached through
    /// Use.
    /// </summary>
    public abstract class PlatformStats
    {
        #region Singleton
        protected static PlatformStats _instance;

        /// <summary>
        /// Assign may be called only once. A second assignment throws rather than replacing the
        /// instance.
        /// </summary>
        public static void Assign(PlatformStats obj)
        {
            if (_instance != null) throw new Exception("Tried to assign PlatformStats when there already is one.");
            _instance = obj;
        }

        public static PlatformStats Use
        {
            get
            {
                // Use throws if accessed before Assign.
                if (_instance == null)
                    throw new Exception("Tried to access PlatformStats when there isn't one.");
                return _instance;
            }
        }
        #endregion

        #region EventDataClasses
        public class RefreshedArgs : EventArgs
        {
            public bool Success; // Indicates if the operation completed successfully or not, in which case the error code is set.
            public Int32 ErrorCode; // See Steamworks.EResult for possible values.

            public RefreshedArgs()
            {

            }

            public RefreshedArgs(Int32 errorCode)
            {
                // The errorCode constructor sets Success from whether the code is nonzero.
                Success = (errorCode != 0);
                ErrorCode = errorCode;
            }
        }
        #endregion

        #region Events
        public EventListener<RefreshedArgs> StatsRefreshed = new EventListener<RefreshedArgs>();
        public EventListener<RefreshedArgs> GlobalStatsRefreshed = new EventListener<RefreshedArgs>();
        #endregion

        #region Stat Tyeps

        /// <summary>
        /// Stat names are sent to Steam with ToString(). Renaming a member changes which backend
        /// stat is read or written.
        /// </summary>
        public enum StatType
        {
            arena_wins = 0,
            CurrentSeason,
            CurrentStreak,
            ranked_games_played,
            ranked_games_won,

            selected_warren_lizard,
            selected_warren_mole,
            selected_warren_pigeon,
            selected_warren_squirrel,
            selected_warren_toad,

            selected_warren_chameleon,
            selected_warren_falcon,
            selected_warren_ferret,
            selected_warren_skunk,
            selected_warren_snake,
            selected_warren_badger,
            selected_warren_boar,
            selected_warren_fox,
            selected_warren_owl,
            selected_warren_wolf,

            // Increament once on choosing a weapon to play a game
            selected_structure_artillery,
            selected_structure_balloon,
            selected_structure_barbedwire,
            selected_structure_landmine,
            selected_structure_machinegun,

            // Increament once on every Win for warren(Do not increment if it is practice mode)
            wins_warren_lizard,
            wins_warren_mole,
            wins_warren_pigeon,
            wins_warren_squirrel,
            wins_warren_toad,

            wins_warren_chameleon,
            wins_warren_falcon,
            wins_warren_ferret,
            wins_warren_skunk,
            wins_warren_snake,
            wins_warren_badger,
            wins_warren_boar,
            wins_warren_fox,
            wins_warren_owl,
            wins_warren_wolf,

            // Increment once on every Win for structure
            wins_structure_artillery,
            wins_structure_balloon,
            wins_structure_barbedwire,
            wins_structure_landmine,
            wins_structure_machinegun,

            /// <summary>
            /// Count is the number of stats and is not a stat itself.
            /// </summary>
            Count
        };

        #endregion

        #region Methods

        /// <summary>
        /// Returns true if the stats have loaded, false if they are not yet available. 
        /// </summary>
        public bool PreparedForUse { get { return _preparedForUse; } }
        protected bool _preparedForUse;

        public abstract void Init();

        public abstract void Update(float elapsedTime);

        /// <summary>
        /// Sets the value of a specific interger stat, which is identified by it's StatType identifyer
        /// </summary>
        /// <remarks>
        /// Stats do not save until store stats is called on Steam, and do not take effect until a new game is started.
        /// </remarks>
        /// <param name="type">The stats internal identifier, enty of <see cref="PlatformStats.StatType"/></param>
        /// <param name="value">The value to which the stat shold be sent to</param>
        /// <returns>True if the change has been sent to Steam, false in case of any failure encountered durigng this operation or if the stats have not been loaded.</returns>
        public abstract bool SetStat(StatType type, int value);

        /// <summary>
        /// Retrieves the int value for a specific stat, which is identified by it's StatType identifyer
        /// </summary>
        /// <param name="type">The stats internal identifier, enty of <see cref="PlatformStats.StatType"/></param>
        /// <param name="value">The reference used to return the stats current value</param>
        /// <returns>False if the owning user has no stat with the requested name or if the user has not received the stats</returns>
        public abstract bool GetStat(StatType type, out int value);

        /// <summary>
        /// Retrieves the global stats value for a specific stat, which is identified by it's identifyer
        /// </summary>
        /// <param name="type">The stats internal identifier, enty of <see cref="PlatformStats.StatType"/></param>
        /// <param name="value">The reference used to return the value of the global stat</param>
        /// <param name="history">If not set to -1, the function will return the sum of the latest*history* values returned by the history query (needed for consecutive stats)</param>
        /// <returns>False if the user has not received the global stats</returns>
        public abstract bool GetGlobalStat(StatType type, out long value, int history = -1);

        /// <summary>
        /// Request an update of the stats for the currntly logged in user.
        /// <para> Callback will be fired via the StatsRefreshed event (<see cref="PlatformStats.StatsRefreshed"/></para> 
        /// Call this method if the user's connection / user information etc. changed
        /// </summary>
        public abstract void RequestStats();

        /// <summary>
        /// Request an update of the global stats for the current game.
        /// <para> Callback will be fired via the GlobalStatsRefreshed event (<see cref="PlatformStats.GlobalStatsRefreshed"/></para> 
        /// </summary>
        /// <param name="days">The amount of days for which the stats should be returned, max 31</param>
        public abstract void RequestGlobalStats(int days);

        /// <summary>
        /// Send all stat changes to the backend server.
        /// </summary>
        public abstract void CommitChanges();
        #endregion
    }

    #region SteamPlatformStats
    /// <summary>
    /// Steam implementation of PlatformStats. Every call catches InvalidOperationException, which
    /// Steamworks.NET throws when the API is not initialized.
    /// </summary>
    public sealed class SteamStats : PlatformStats
    {
        #region Members

        /// <summary>
        /// The callbacks are held in fields so they stay registered for the lifetime of this
        /// object.
        /// </summary>
        private Callback<UserStatsReceived_t> _onUserStatsReceived;
        private Callback<UserStatsStored_t> _onUserStatsStored;
        private CallResult<GlobalStatsReceived_t> _onGlobalStatsReceived;
        #endregion

        #region Methods

        public override void Init()
        {
            _onGlobalStatsReceived = CallResult<GlobalStatsReceived_t>.Create(OnGlobalStatsReceived);
            _onUserStatsReceived = Callback<UserStatsReceived_t>.Create(OnUserStatsReceived);
            _onUserStatsStored = Callback<UserStatsStored_t>.Create(OnUserStatsStored);
        }

        public override void Update(float elapsedTime)
        {
        }

        public override bool GetStat(StatType type, out int value)
        {
            bool retVal = false;
            try
            {
                // Out of range, or before Init, the value is 0 and the method returns false.
                retVal = SteamUserStats.GetStat(type.ToString(), out value);
            }
            catch (System.InvalidOperationException)
            {
                // The out parameter must be assigned before returning from the catch.
                value = 0;
                return retVal;
            }
            return retVal;
        }

        public override bool SetStat(StatType type, int value)
        {
            bool retVal = false;
            try
            {
                // Changes stay local until CommitChanges stores them.
                retVal = SteamUserStats.SetStat(type.ToString(), value);
            }
            catch (System.InvalidOperationException)
            {
                return retVal;
            }

            return retVal;
        }

        public override void RequestStats()
        {
            bool retVal = false;
            try
            {
                retVal = SteamUserStats.RequestCurrentStats();
            }
            catch (System.InvalidOperationException)
            {
            }

            // If the request cannot be issued, listeners are still told it failed, so no one waits
            // for a callback that will never arrive.
            if (retVal == false)
            {
                PlatformStats.RefreshedArgs args = new RefreshedArgs();
                args.Success = false;
                this.StatsRefreshed.FireEvent(this, args);
            }
        }

        public override void CommitChanges()
        {
            bool retVal = false;
            try
            {
                retVal = SteamUserStats.StoreStats();
            }
            catch (System.InvalidOperationException)
            {
                return;
            }
        }

        public override void RequestGlobalStats(int days)
        {
            bool retVal = false;
            try
            {
                SteamAPICall_t call = SteamUserStats.RequestGlobalStats(days);
                // The CallResult is recreated per request, so only the latest global stats request
                // is delivered.
                _onGlobalStatsReceived = CallResult<GlobalStatsReceived_t>.Create(OnGlobalStatsReceived);
                _onGlobalStatsReceived.Set(call);
            }
            catch (System.InvalidOperationException)
            {
                return;
            }
        }

        public override bool GetGlobalStat(StatType type, out long value, int history = -1)
        {
            bool retVal = false;
            try
            {
                // A history of 0 or -1 reads the running total. A positive history sums the newest
                // daily values.
                if(history > 0)
                {
                    long[] data = new long[history];
                    // The size is given in bytes, at 8 per long. For example, a history of 7
                    // passes 56.
                    int count = (int)SteamUserStats.GetGlobalStatHistory(type.ToString(), data, (uint)history * 8); //GetGlobalStatHistory expects the data size in bytes -> size * size(long) 
                    value = 0;
                    // Only the days Steam actually returned are summed. With none, the value is 0.
                    for(int i = 0; i < count; i++)
                    {
                        value += data[i];
                    }
                    retVal = count > 0;
                }
                else
                {
                    retVal = SteamUserStats.GetGlobalStat(type.ToString(), out value);
                }
            }
            catch (System.InvalidOperationException)
            {
                value = 0;
                return retVal;
            }

            return retVal;
        }

        #endregion

        #region StatsEvents 

        private void OnUserStatsReceived(UserStatsReceived_t result)
        {
            PlatformStats.RefreshedArgs args = new RefreshedArgs();

            if (result.m_eResult == EResult.k_EResultOK)
            {
                args.Success = true;
                // The first successful receipt marks the stats ready. After that the flag never
                // goes back to false.
                if (!_preparedForUse)
                {
                    _preparedForUse = true;
                }
            }
            else
            {
                args.Success = false;
                args.ErrorCode = (int)result.m_eResult;
            }

            this.StatsRefreshed.FireEvent(this, args);
        }

        private void OnUserStatsStored(UserStatsStored_t result)
        {
            if (result.m_eResult != EResult.k_EResultOK)
            {
                // Store failures are shown to the active user, and no event is raised.
                PlatformManager.Use.ShowErrorAsync(PlatformManager.Use.GetActiveUser(), (int)result.m_eResult);
            }
        }

        private void OnGlobalStatsReceived(GlobalStatsReceived_t result, bool success)
        {
            PlatformStats.RefreshedArgs args = new RefreshedArgs();

            if (result.m_eResult == EResult.k_EResultOK)
            {
                args.Success = true;
                if (!_preparedForUse)
                {
                    // Successful global stats also set the ready flag.
                    _preparedForUse = true;
                }
            }
            else
            {
                args.Success = false;
                args.ErrorCode = (int)result.m_eResult;
            }

            this.GlobalStatsRefreshed.FireEvent(this, args);
        }
        #endregion
    }
    #endregion
}
