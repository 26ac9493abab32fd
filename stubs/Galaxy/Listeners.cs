// Stand-in for the GOG Galaxy SDK's listener classes. Each I*Listener is an abstract class the
// game overrides; each Global*Listener registers itself when it is built, and GalaxyInstance
// calls it back from ProcessData for as long as the game keeps it referenced.
namespace Galaxy.Api
{
    public abstract class IAuthListener
    {
        /// <summary>
        /// This stub names only FAILURE_REASON_UNDEFINED, while the Galaxy SDK's auth listener also
        /// reports other reasons, such as a connection failure.
        /// </summary>
        public enum FailureReason
        {
            FAILURE_REASON_UNDEFINED
        }

        public abstract void OnAuthSuccess();
        public abstract void OnAuthFailure(FailureReason failureReason);
        public abstract void OnAuthLost();
    }

    public abstract class GlobalAuthListener : IAuthListener
    {
        protected GlobalAuthListener()
        {
            GalaxyInstance.Register(this);
        }
    }

    public abstract class IOperationalStateChangeListener
    {
        public abstract void OnOperationalStateChanged(uint operationalState);
    }

    public abstract class GlobalOperationalStateChangeListener : IOperationalStateChangeListener
    {
        protected GlobalOperationalStateChangeListener()
        {
            GalaxyInstance.Register(this);
        }
    }

    public abstract class IUserStatsAndAchievementsRetrieveListener
    {
        public enum FailureReason
        {
            FAILURE_REASON_UNDEFINED
        }

        public abstract void OnUserStatsAndAchievementsRetrieveSuccess(GalaxyID userID);
        public abstract void OnUserStatsAndAchievementsRetrieveFailure(GalaxyID userID, FailureReason failureReason);
    }

    public abstract class GlobalUserStatsAndAchievementsRetrieveListener : IUserStatsAndAchievementsRetrieveListener
    {
        protected GlobalUserStatsAndAchievementsRetrieveListener()
        {
            GalaxyInstance.Register(this);
        }
    }

    public abstract class IStatsAndAchievementsStoreListener
    {
        public enum FailureReason
        {
            FAILURE_REASON_UNDEFINED
        }

        public abstract void OnUserStatsAndAchievementsStoreSuccess();
        public abstract void OnUserStatsAndAchievementsStoreFailure(FailureReason failureReason);
    }

    public abstract class GlobalStatsAndAchievementsStoreListener : IStatsAndAchievementsStoreListener
    {
        protected GlobalStatsAndAchievementsStoreListener()
        {
            GalaxyInstance.Register(this);
        }
    }

    public abstract class IPersonaDataChangedListener
    {
        public abstract void OnPersonaDataChanged(GalaxyID userID, uint personaStateChange);
    }

    public abstract class GlobalPersonaDataChangedListener : IPersonaDataChangedListener
    {
        protected GlobalPersonaDataChangedListener()
        {
            GalaxyInstance.Register(this);
        }
    }

    public abstract class ILobbyListListener
    {
        public abstract void OnLobbyList(uint lobbyCount, bool ioFailure);
    }

    public abstract class GlobalLobbyListListener : ILobbyListListener
    {
        protected GlobalLobbyListListener()
        {
            GalaxyInstance.Register(this);
        }
    }

    public abstract class ILobbyCreatedListener
    {
        public abstract void OnLobbyCreated(GalaxyID lobbyID, LobbyCreateResult result);
    }

    public abstract class GlobalLobbyCreatedListener : ILobbyCreatedListener
    {
        protected GlobalLobbyCreatedListener()
        {
            GalaxyInstance.Register(this);
        }
    }

    public abstract class ILobbyEnteredListener
    {
        public abstract void OnLobbyEntered(GalaxyID lobbyID, LobbyEnterResult result);
    }

    public abstract class GlobalLobbyEnteredListener : ILobbyEnteredListener
    {
        protected GlobalLobbyEnteredListener()
        {
            GalaxyInstance.Register(this);
        }
    }

    public abstract class ILobbyLeftListener
    {
        public abstract void OnLobbyLeft(GalaxyID lobbyID, bool ioFailure);
    }

    public abstract class GlobalLobbyLeftListener : ILobbyLeftListener
    {
        protected GlobalLobbyLeftListener()
        {
            GalaxyInstance.Register(this);
        }
    }

    public abstract class ILobbyDataListener
    {
        public abstract void OnLobbyDataUpdated(GalaxyID lobbyID, GalaxyID memberID);
    }

    public abstract class GlobalLobbyDataListener : ILobbyDataListener
    {
        protected GlobalLobbyDataListener()
        {
            GalaxyInstance.Register(this);
        }
    }

    public abstract class ILobbyDataRetrieveListener
    {
        public enum FailureReason
        {
            FAILURE_REASON_UNDEFINED
        }

        public abstract void OnLobbyDataRetrieveSuccess(GalaxyID lobbyID);
        public abstract void OnLobbyDataRetrieveFailure(GalaxyID lobbyID, FailureReason failureReason);
    }

    public abstract class GlobalLobbyDataRetrieveListener : ILobbyDataRetrieveListener
    {
        protected GlobalLobbyDataRetrieveListener()
        {
            GalaxyInstance.Register(this);
        }
    }

    public abstract class ILobbyMessageListener
    {
        public abstract void OnLobbyMessageReceived(GalaxyID lobbyID, GalaxyID senderID, uint messageID, uint messageLength);
    }

    public abstract class GlobalLobbyMessageListener : ILobbyMessageListener
    {
        protected GlobalLobbyMessageListener()
        {
            GalaxyInstance.Register(this);
        }
    }

    public abstract class ILobbyMemberStateListener
    {
        public abstract void OnLobbyMemberStateChanged(GalaxyID lobbyID, GalaxyID memberID, LobbyMemberStateChange memberStateChange);
    }

    public abstract class GlobalLobbyMemberStateListener : ILobbyMemberStateListener
    {
        protected GlobalLobbyMemberStateListener()
        {
            GalaxyInstance.Register(this);
        }
    }

    public abstract class ILobbyOwnerChangeListener
    {
        public abstract void OnLobbyOwnerChanged(GalaxyID lobbyID, GalaxyID newOwnerID);
    }

    public abstract class GlobalLobbyOwnerChangeListener : ILobbyOwnerChangeListener
    {
        protected GlobalLobbyOwnerChangeListener()
        {
            GalaxyInstance.Register(this);
        }
    }

    public abstract class IGameJoinRequestedListener
    {
        public abstract void OnGameJoinRequested(GalaxyID userID, string connectionString);
    }

    public abstract class GlobalGameJoinRequestedListener : IGameJoinRequestedListener
    {
        protected GlobalGameJoinRequestedListener()
        {
            GalaxyInstance.Register(this);
        }
    }

    public abstract class IGameInvitationReceivedListener
    {
        public abstract void OnGameInvitationReceived(GalaxyID userID, string connectionString);
    }

    public abstract class GlobalGameInvitationReceivedListener : IGameInvitationReceivedListener
    {
        protected GlobalGameInvitationReceivedListener()
        {
            GalaxyInstance.Register(this);
        }
    }

    public abstract class IRichPresenceListener
    {
        public abstract void OnRichPresenceUpdated(GalaxyID userID);
    }

    public abstract class GlobalRichPresenceListener : IRichPresenceListener
    {
        protected GlobalRichPresenceListener()
        {
            GalaxyInstance.Register(this);
        }
    }

    public abstract class ILeaderboardRetrieveListener
    {
        public enum FailureReason
        {
            FAILURE_REASON_UNDEFINED
        }

        public abstract void OnLeaderboardRetrieveSuccess(string name);
        public abstract void OnLeaderboardRetrieveFailure(string name, FailureReason failureReason);
    }

    public abstract class GlobalLeaderboardRetrieveListener : ILeaderboardRetrieveListener
    {
        protected GlobalLeaderboardRetrieveListener()
        {
            GalaxyInstance.Register(this);
        }
    }

    public abstract class ILeaderboardEntriesRetrieveListener
    {
        public enum FailureReason
        {
            FAILURE_REASON_UNDEFINED
        }

        public abstract void OnLeaderboardEntriesRetrieveSuccess(string name, uint entryCount);
        public abstract void OnLeaderboardEntriesRetrieveFailure(string name, FailureReason failureReason);
    }

    public abstract class GlobalLeaderboardEntriesRetrieveListener : ILeaderboardEntriesRetrieveListener
    {
        protected GlobalLeaderboardEntriesRetrieveListener()
        {
            GalaxyInstance.Register(this);
        }
    }

    public abstract class ILeaderboardScoreUpdateListener
    {
        public enum FailureReason
        {
            FAILURE_REASON_UNDEFINED,
            FAILURE_REASON_NO_IMPROVEMENT
        }

        public abstract void OnLeaderboardScoreUpdateSuccess(string name, int score, uint oldRank, uint newRank);
        public abstract void OnLeaderboardScoreUpdateFailure(string name, int score, FailureReason failureReason);
    }

    public abstract class GlobalLeaderboardScoreUpdateListener : ILeaderboardScoreUpdateListener
    {
        protected GlobalLeaderboardScoreUpdateListener()
        {
            GalaxyInstance.Register(this);
        }
    }

    public abstract class IFriendListListener
    {
        public enum FailureReason
        {
            FAILURE_REASON_UNDEFINED
        }

        public abstract void OnFriendListRetrieveSuccess();
        public abstract void OnFriendListRetrieveFailure(FailureReason failureReason);
    }

    public abstract class GlobalFriendListListener : IFriendListListener
    {
        protected GlobalFriendListListener()
        {
            GalaxyInstance.Register(this);
        }
    }
}
