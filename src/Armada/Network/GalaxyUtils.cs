/*
 * Wraps the Galaxy SDK's global callback listeners in small subclasses that forward each event to
 * a caller-supplied delegate; the static Create* factories are the only way callers obtain them.
 * LobbyUserTracker builds on these listeners and a Steamworks persona callback to follow one lobby
 * at a time. Each other member stays pending until their persona data, lobby member data and, for
 * members whose client type is "steam", Steam user information are all available; then the member
 * moves to an active list. Lobby messages from pending members are queued on their MemberInfo and
 * replayed once they become active. A joiner hears of lobby entry only after every member present
 * at join time is active. JoinLobby or CreateLobby must come first so the tracker knows which
 * lobby ID's events to accept.
 */
using System;
using System.Collections.Generic;
using Galaxy.Api;
using Steamworks;

namespace Armada.Network
{
    // Galaxy API is asynchronous, so special listener objects handle all this asynchrone behavior. Notably you've got code that:
    // a) maintains coupling between Steam user IDs and Galaxy user IDs which makes it possible to use some Steamworks features
    // in combination with Galaxy when Steamworks is the platform used by the user;
    // b) Galaxy lobby-related utils that help handle lobby-related events.
    public partial class GalaxyUtils
    {
        /// <summary>
        /// Signatures of the handlers the listeners forward to. Each mirrors the SDK callback it
        /// comes from, except OnOperationalStateChangedDelegate, which receives two bools split out
        /// of the SDK's uint state.
        /// </summary>
        public delegate void OnAuthFailureDelegate(IAuthListener.FailureReason failureReason);
        public delegate void OnAuthLostDelegate();
        public delegate void OnAuthSuccessDelegate();
        public delegate void OnGameInvitationReceivedDelegate(GalaxyID userID, string connectionString);
        public delegate void OnGameJoinRequestedDelegate(GalaxyID userID, string connectionString);
        public delegate void OnLobbyCreatedDelegate(GalaxyID lobbyID, LobbyCreateResult _result);
        public delegate void OnLobbyDataRetrieveFailureDelegate(GalaxyID lobbyID, ILobbyDataRetrieveListener.FailureReason failureReason);
        public delegate void OnLobbyDataRetrieveSuccessDelegate(GalaxyID lobbyID);
        public delegate void OnLobbyDataUpdatedDelegate(GalaxyID lobbyID, GalaxyID memberID);
        public delegate void OnLobbyEnteredDelegate(GalaxyID lobbyID, LobbyEnterResult _result);
        public delegate void OnLobbyLeftDelegate(GalaxyID lobbyID, bool ioFailure);
        public delegate void OnLobbyListDelegate(uint lobbyCount, bool ioFailure);
        public delegate void OnLobbyMemberStateChangedDelegate(GalaxyID lobbyID, GalaxyID memberID, LobbyMemberStateChange memberStateChange);
        public delegate void OnLobbyMessageReceivedDelegate(GalaxyID lobbyID, GalaxyID senderID, uint messageID, uint messageLength);
        public delegate void OnLobbyOwnerChangeDelegate(GalaxyID lobbyID, GalaxyID newOwnerID);
        public delegate void OnOperationalStateChangedDelegate(bool signedIn, bool loggedOn);
        public delegate void OnPersonaDataChangedDelegate(GalaxyID userID, uint personaStateChange);
        public delegate void OnRichPresenceUpdatedDelegate(GalaxyID userID);
        public delegate void OnUserStatsAndAchievementsRetrieveFailureDelegate(GalaxyID userID, IUserStatsAndAchievementsRetrieveListener.FailureReason failureReason);
        public delegate void OnUserStatsAndAchievementsRetrieveSuccessDelegate(GalaxyID userID);
        public delegate void OnUserStatsAndAchievementsStoreFailureDelegate(IStatsAndAchievementsStoreListener.FailureReason failureReason);
        public delegate void OnUserStatsAndAchievementsStoreSuccessDelegate();

        /// <summary>
        /// Forwards the three authentication outcomes unchanged. Any delegate left null makes that
        /// event a no-op through the null-conditional Invoke.
        /// </summary>
        private class AuthListener : GlobalAuthListener
        {
            public AuthListener(OnAuthSuccessDelegate onAuthSuccess, OnAuthLostDelegate onAuthLost, OnAuthFailureDelegate onAuthFailure)
            {
                m_onAuthSuccess = onAuthSuccess;
                m_onAuthLost = onAuthLost;
                m_onAuthFailure = onAuthFailure;
            }

            public override void OnAuthFailure(IAuthListener.FailureReason failureReason)
            {
                m_onAuthFailure?.Invoke(failureReason);
            }

            public override void OnAuthLost()
            {
                m_onAuthLost?.Invoke();
            }

            public override void OnAuthSuccess()
            {
                m_onAuthSuccess?.Invoke();
            }

            private OnAuthFailureDelegate m_onAuthFailure;
            private OnAuthLostDelegate m_onAuthLost;
            private OnAuthSuccessDelegate m_onAuthSuccess;
        }

        /// <summary>
        /// Turns the raw operational state bitmask into two flags before calling the handler.
        /// </summary>
        private class OperationalStateChangeListener : GlobalOperationalStateChangeListener
        {
            public OperationalStateChangeListener(OnOperationalStateChangedDelegate callback)
            {
                m_callback = callback;
            }

            public override void OnOperationalStateChanged(uint operationalState)
            {
                // Bit 0 gives signedIn and bit 1 gives loggedOn, so a state of 3 reports (true,
                // true), 2 reports (false, true) and 0 reports (false, false); other bits are
                // ignored.
                var signedIn = (operationalState & 1u) != 0;
                var loggedOn = (operationalState & 2u) != 0;
                m_callback?.Invoke(signedIn, loggedOn);
            }

            private OnOperationalStateChangedDelegate m_callback;
        }

        /// <summary>
        /// Forwards stats and achievements retrieval results, rebuilding the user ID before handing
        /// it on.
        /// </summary>
        private class UserStatsAndAchievementsRetrieveListener : GlobalUserStatsAndAchievementsRetrieveListener
        {
            public UserStatsAndAchievementsRetrieveListener(OnUserStatsAndAchievementsRetrieveSuccessDelegate onSucess, OnUserStatsAndAchievementsRetrieveFailureDelegate onFailure)
            {
                m_failure = onFailure;
                m_success = onSucess;
            }

            public override void OnUserStatsAndAchievementsRetrieveFailure(GalaxyID userID, IUserStatsAndAchievementsRetrieveListener.FailureReason failureReason)
            {
                // The handler gets a new GalaxyID built from the 64-bit value, not the instance
                // the SDK passed to this override.
                m_failure?.Invoke(new GalaxyID(userID.ToUint64()), failureReason);
            }

            public override void OnUserStatsAndAchievementsRetrieveSuccess(GalaxyID userID)
            {
                m_success?.Invoke(new GalaxyID(userID.ToUint64()));
            }

            private OnUserStatsAndAchievementsRetrieveFailureDelegate m_failure;
            private OnUserStatsAndAchievementsRetrieveSuccessDelegate m_success;
        };

        /// <summary>
        /// Forwards the outcome of storing stats and achievements; neither callback carries a user
        /// ID.
        /// </summary>
        private class StatsAndChievementsStoreListener : GlobalStatsAndAchievementsStoreListener
        {
            public StatsAndChievementsStoreListener(OnUserStatsAndAchievementsStoreSuccessDelegate onSuccess, OnUserStatsAndAchievementsStoreFailureDelegate onFailure)
            {
                m_success = onSuccess;
                m_failure = onFailure;
            }

            public override void OnUserStatsAndAchievementsStoreFailure(IStatsAndAchievementsStoreListener.FailureReason failureReason)
            {
                m_failure?.Invoke(failureReason);
            }

            public override void OnUserStatsAndAchievementsStoreSuccess()
            {
                m_success?.Invoke();
            }

            private OnUserStatsAndAchievementsStoreFailureDelegate m_failure;
            private OnUserStatsAndAchievementsStoreSuccessDelegate m_success;
        };

        /// <summary>
        /// Passes personaStateChange through as the raw uint without interpreting its bits.
        /// </summary>
        private class PersonaDataChangedListener : GlobalPersonaDataChangedListener
        {
            public PersonaDataChangedListener(OnPersonaDataChangedDelegate onPersonaDataChanged)
            {
                m_onPersonaDataChanged = onPersonaDataChanged;
            }

            public override void OnPersonaDataChanged(GalaxyID userID, uint personaStateChange)
            {
                // Like the other ID-carrying listeners, builds a fresh GalaxyID from the numeric
                // value for the handler.
                m_onPersonaDataChanged?.Invoke(new GalaxyID(userID.ToUint64()), personaStateChange);
            }

            private OnPersonaDataChangedDelegate m_onPersonaDataChanged;
        }

        /// <summary>
        /// The lobby listeners below expose their delegate as a public field, so it can be
        /// reassigned after construction. Count and ioFailure pass through as they are.
        /// </summary>
        private class LobbyListListener : GlobalLobbyListListener
        {
            public OnLobbyListDelegate m_onLobbyList;

            public LobbyListListener(OnLobbyListDelegate onLobbyList)
            {
                m_onLobbyList = onLobbyList;
            }

            public override void OnLobbyList(uint lobbyCount, bool ioFailure)
            {
                m_onLobbyList?.Invoke(lobbyCount, ioFailure);
            }
        }

        private class LobbyCreatedListener : GlobalLobbyCreatedListener
        {
            /// <summary>
            /// Invoked with a rebuilt lobby ID and the SDK's creation result.
            /// </summary>
            public OnLobbyCreatedDelegate m_onLobbyCreated;

            public LobbyCreatedListener(OnLobbyCreatedDelegate onLobbyCreated)
            {
                m_onLobbyCreated = onLobbyCreated;
            }

            public override void OnLobbyCreated(GalaxyID lobbyID, LobbyCreateResult _result)
            {
                m_onLobbyCreated?.Invoke(new GalaxyID(lobbyID.ToUint64()), _result);
            }
        }

        private class LobbyEnteredListener : GlobalLobbyEnteredListener
        {
            /// <summary>
            /// LobbyUserTracker points this at its own OnLobbyEntered rather than at a caller's
            /// handler.
            /// </summary>
            public OnLobbyEnteredDelegate m_onLobbyEntered;

            public LobbyEnteredListener(OnLobbyEnteredDelegate onLobbyEntered)
            {
                m_onLobbyEntered = onLobbyEntered;
            }

            public override void OnLobbyEntered(GalaxyID lobbyID, LobbyEnterResult _result)
            {
                m_onLobbyEntered?.Invoke(new GalaxyID(lobbyID.ToUint64()), _result);
            }
        }

        private class LobbyLeftListener : GlobalLobbyLeftListener
        {
            /// <summary>
            /// ioFailure is passed through unchanged; LobbyUserTracker forwards it to its own
            /// caller.
            /// </summary>
            public OnLobbyLeftDelegate m_onLobbyLeft;

            public LobbyLeftListener(OnLobbyLeftDelegate onLobbyLeft)
            {
                m_onLobbyLeft = onLobbyLeft;
            }

            public override void OnLobbyLeft(GalaxyID lobbyID, bool ioFailure)
            {
                m_onLobbyLeft?.Invoke(new GalaxyID(lobbyID.ToUint64()), ioFailure);
            }
        }

        private class LobbyDataListener : GlobalLobbyDataListener
        {
            /// <summary>
            /// memberID can be an invalid ID when lobby-wide data changed; LobbyUserTracker tells
            /// the two cases apart.
            /// </summary>
            public OnLobbyDataUpdatedDelegate m_onLobbyDataUpdated;

            public LobbyDataListener(OnLobbyDataUpdatedDelegate onLobbyDataUpdated)
            {
                m_onLobbyDataUpdated = onLobbyDataUpdated;
            }

            public override void OnLobbyDataUpdated(GalaxyID lobbyID, GalaxyID memberID)
            {
                // Both the lobby and member IDs are rebuilt from their numeric values.
                m_onLobbyDataUpdated?.Invoke(new GalaxyID(lobbyID.ToUint64()), new GalaxyID(memberID.ToUint64()));
            }
        }

        private partial class LobbyDataRetrieveListener : GlobalLobbyDataRetrieveListener
        {
            /// <summary>
            /// Success and failure handlers are independent; either may be null.
            /// </summary>
            public OnLobbyDataRetrieveSuccessDelegate m_onLobbyDataRetrieveSuccess;
            public OnLobbyDataRetrieveFailureDelegate m_onLobbyDataRetrieveFailure;

            public LobbyDataRetrieveListener(OnLobbyDataRetrieveSuccessDelegate onLobbyDataRetrieveSuccess, OnLobbyDataRetrieveFailureDelegate onLobbyDataRetrieveFailure)
            {
                m_onLobbyDataRetrieveSuccess = onLobbyDataRetrieveSuccess;
                m_onLobbyDataRetrieveFailure = onLobbyDataRetrieveFailure;
            }

            public override void OnLobbyDataRetrieveFailure(GalaxyID lobbyID, ILobbyDataRetrieveListener.FailureReason failureReason)
            {
                m_onLobbyDataRetrieveFailure?.Invoke(new GalaxyID(lobbyID.ToUint64()), failureReason);
            }

            public override void OnLobbyDataRetrieveSuccess(GalaxyID lobbyID)
            {
                m_onLobbyDataRetrieveSuccess?.Invoke(new GalaxyID(lobbyID.ToUint64()));
            }
        }


        private class LobbyMessageListener : GlobalLobbyMessageListener
        {
            /// <summary>
            /// Only the message ID and length are forwarded; the handler must fetch the message
            /// body itself.
            /// </summary>
            public OnLobbyMessageReceivedDelegate m_onLobbyMessageReceived;

            public LobbyMessageListener(OnLobbyMessageReceivedDelegate onLobbyMessageReceived)
            {
                m_onLobbyMessageReceived = onLobbyMessageReceived;
            }

            public override void OnLobbyMessageReceived(GalaxyID lobbyID, GalaxyID senderID, uint messageID, uint messageLength)
            {
                m_onLobbyMessageReceived?.Invoke(new GalaxyID(lobbyID.ToUint64()), new GalaxyID(senderID.ToUint64()), messageID, messageLength);
            }
        }

        /// <summary>
        /// Receives every member state change, including entries, which LobbyUserTracker holds back
        /// until the member is ready.
        /// </summary>
        private class LobbyMemberStateListener : GlobalLobbyMemberStateListener
        {
            public OnLobbyMemberStateChangedDelegate m_onLobbyMemberStateChanged;

            public LobbyMemberStateListener(OnLobbyMemberStateChangedDelegate onLobbyMemberStateChanged)
            {
                m_onLobbyMemberStateChanged = onLobbyMemberStateChanged;
            }

            public override void OnLobbyMemberStateChanged(GalaxyID lobbyID, GalaxyID memberID, LobbyMemberStateChange memberStateChange)
            {
                m_onLobbyMemberStateChanged?.Invoke(new GalaxyID(lobbyID.ToUint64()), new GalaxyID(memberID.ToUint64()), memberStateChange);
            }
        }

        private class GameJoinRequestedListener : GlobalGameJoinRequestedListener
        {
            /// <summary>
            /// connectionString is passed on as received.
            /// </summary>
            public OnGameJoinRequestedDelegate m_onGameJoinRequested;

            public GameJoinRequestedListener(OnGameJoinRequestedDelegate onGameJoinRequested)
            {
                m_onGameJoinRequested = onGameJoinRequested;
            }

            public override void OnGameJoinRequested(GalaxyID userID, string connectionString)
            {
                m_onGameJoinRequested?.Invoke(new GalaxyID(userID.ToUint64()), connectionString);
            }
        }

        private class GameInvitationReceivedListener : GlobalGameInvitationReceivedListener
        {
            /// <summary>
            /// Same shape as the join-request listener: the user ID is rebuilt and the connection
            /// string is passed unchanged.
            /// </summary>
            public OnGameInvitationReceivedDelegate m_onInvitationReceived;

            public GameInvitationReceivedListener(OnGameInvitationReceivedDelegate onInvitationReceived)
            {
                m_onInvitationReceived = onInvitationReceived;
            }

            public override void OnGameInvitationReceived(GalaxyID userID, string connectionString)
            {
                m_onInvitationReceived?.Invoke(new GalaxyID(userID.ToUint64()), connectionString);
            }
        }

        private class RichPresenceListener : GlobalRichPresenceListener
        {
            /// <summary>
            /// Only the user ID is forwarded; the handler must query the presence values itself.
            /// </summary>
            public OnRichPresenceUpdatedDelegate m_onRichPresenceUpdate;

            public RichPresenceListener(OnRichPresenceUpdatedDelegate onRichPresenceUpdate)
            {
                m_onRichPresenceUpdate = onRichPresenceUpdate;
            }

            public override void OnRichPresenceUpdated(GalaxyID userID)
            {
                m_onRichPresenceUpdate?.Invoke(new GalaxyID(userID.ToUint64()));
            }
        }

        private class LobbyOwnerChangeListener : GlobalLobbyOwnerChangeListener
        {

            /// <summary>
            /// Both the lobby ID and the new owner ID are rebuilt before the handler runs.
            /// </summary>
            public OnLobbyOwnerChangeDelegate m_onLobbyOwnerChange;
            public LobbyOwnerChangeListener(OnLobbyOwnerChangeDelegate onLobbyOwnerChange)
            {
                m_onLobbyOwnerChange = onLobbyOwnerChange;
            }

            public override void OnLobbyOwnerChanged(GalaxyID lobbyID, GalaxyID newOwnerID)
            {
                m_onLobbyOwnerChange?.Invoke(new GalaxyID(lobbyID.ToUint64()), new GalaxyID(newOwnerID.ToUint64()));
            }
        }

        /// <summary>
        /// Header of one lobby message, saved so it can be replayed to the message handler once its
        /// sender becomes active.
        /// </summary>
        private class LobbyMessage
        {
            public GalaxyID m_lobbyID;
            public GalaxyID m_senderID;
            public uint m_messageID;
            public uint m_messageLength;
        }

        /// <summary>
        /// Readiness state of one lobby member. The three fetched flags and the client type
        /// together decide when the member can become active.
        /// </summary>
        private class MemberInfo
        {
            public GalaxyID m_memberID;
            public bool m_personaDataFetched;
            public bool m_lobbyMemberDataFetched;
            public List<LobbyMessage> m_postponedMessages;
            
            /// <summary>
            /// Value of the member's "client_type" lobby member data; null when reading it threw.
            /// </summary>
            public string m_clientType;
            /// <summary>
            /// Parsed from the member's "steam_id" lobby member data; stays 0 when that is missing
            /// or unparseable.
            /// </summary>
            public UInt64 m_steamId;
            public bool m_steamDataFetched;

            /// <summary>
            /// A member is ready when persona data and lobby member data are both fetched. A
            /// "steam" client also needs m_steamDataFetched. Example: persona and member data
            /// fetched, client "steam" and Steam data pending gives false; the same member with any
            /// other client type gives true.
            /// </summary>
            public bool IsReady()
            {
                bool lobbyMemberClientDataFetched = false;

                if (m_personaDataFetched &&
                    m_lobbyMemberDataFetched)
                {
                    // Any client type other than "steam" needs no Steam data.
                    if (m_clientType == "steam")
                    {
                        lobbyMemberClientDataFetched = m_steamDataFetched;
                    }
                    else
                    {
                        lobbyMemberClientDataFetched = true;
                    }
                    
                    if (lobbyMemberClientDataFetched)
                    {
                        return true;
                    }
                }
                return false;
            }

            /// <summary>
            /// The list is created on first use, so a null list means nothing is queued;
            /// SendPostponedMessages relies on that.
            /// </summary>
            public void PostponeLobbyMessage(LobbyMessage message)
            {
                if (m_postponedMessages == null)
                {
                    m_postponedMessages = new List<LobbyMessage>();
                }
                m_postponedMessages.Add(message);
            }
        }

        /// <summary>
        /// Tracks who is in the current lobby. Members present at join time wait in
        /// m_initialPendingMembers and later arrivals wait in m_enteredPendingMembers. Ready
        /// members, including the local user, are kept in m_activeMembers. Only active members are
        /// visible through GetNumLobbyMembers, GetLobbyMemberByIndex and the forwarded events.
        /// </summary>
        public class LobbyUserTracker
        {
            public LobbyUserTracker(OnLobbyEnteredDelegate onLobbyEntered, OnLobbyLeftDelegate onLobbyLeft, OnLobbyDataUpdatedDelegate onLobbyDataUpdated, OnLobbyMessageReceivedDelegate onLobbyMessageReceived, OnLobbyMemberStateChangedDelegate onLobbyMemberStateChanged)
            {
                m_onLobbyEntered = onLobbyEntered;
                m_onLobbyLeft = onLobbyLeft;
                m_onLobbyDataUpdated = onLobbyDataUpdated;
                m_onLobbyMessageReceived = onLobbyMessageReceived;
                m_onLobbyMemberStateChanged = onLobbyMemberStateChanged;
                // Each SDK listener routes into a private handler on this tracker, which filters
                // and then calls the caller's delegates. Keeping them in fields ties their
                // lifetime to the tracker.
                m_lobbyEnteredListener = GalaxyUtils.CreateLobbyEnteredListener(this.OnLobbyEntered);
                m_lobbyLeftListener = GalaxyUtils.CreateLobbyLeftListener(this.OnLobbyLeft);
                m_lobbyDataListener = GalaxyUtils.CreateLobbyDataListener(this.OnLobbyDataUpdated);
                m_personaDataChangedListener = CreatePersonaDataChangeListener(this.OnPersonaDataChanged);
                m_lobbyMessageListener = GalaxyUtils.CreateLobbyMessageListener(this.OnLobbyMessageReceived);
                m_lobbyMemberStateListener = GalaxyUtils.CreateLobbyMemberStateListener(this.OnLobbyMemberStateChanged);

                // Steam persona callback, used to learn when a RequestUserInformation call made in
                // LoadLobbyMemberData has completed.
                m_steamPersonaStateChanged = Callback<PersonaStateChange_t>.Create(this.OnSteamPersonaStateChanged);

                m_initialPendingMembers = new List<MemberInfo>();
                m_enteredPendingMembers = new List<MemberInfo>();
                m_activeMembers = new List<MemberInfo>();
                // Holds a default GalaxyID until JoinLobby, or OnLobbyEntered for a created lobby,
                // stores the real one.
                m_lobbyID = new GalaxyID();
            }

            /// <summary>
            /// The three Find helpers do a linear search by Galaxy ID in one list and return null
            /// when no member matches.
            /// </summary>
            private MemberInfo FindInitialPendingMember(GalaxyID userID)
            {
                MemberInfo result = m_initialPendingMembers.Find(
                    delegate(MemberInfo m) {
                        return m.m_memberID == userID;
                    }); 

                return result;
            }
            
            private MemberInfo FindEnteredPendingMember(GalaxyID userID)
            {
                MemberInfo result = m_enteredPendingMembers.Find(
                    delegate (MemberInfo m)
                    {
                        return m.m_memberID == userID;
                    });

                return result;
            }

            private MemberInfo FindActiveMember(GalaxyID userID)
            {
                MemberInfo result = m_activeMembers.Find(
                    delegate (MemberInfo m)
                    {
                        return m.m_memberID == userID;
                    });

                return result;
            }

            public GalaxyID GetLobbyID()
            {
                return m_lobbyID;
            }

            /// <summary>
            /// Matches by Steam ID because the Steam callback carries no Galaxy ID; List.Find
            /// updates only the first match.
            /// </summary>
            private void UpdateEnteredMemberSteamPersonaState(UInt64 steamId)
            {
                MemberInfo memberInfo = m_enteredPendingMembers.Find(
                        delegate (MemberInfo m)
                        {
                            return m.m_steamId == steamId;
                        });

                if (memberInfo != null)
                {
                    memberInfo.m_steamDataFetched = true;
                    TryToActivateEnteredMember(memberInfo);
                }

            }

            /// <summary>
            /// Same as the entered-member variant, but a completed member here may also complete
            /// the initial set and trigger the lobby-entered notification.
            /// </summary>
            private void UpdateInitialMemberSteamPersonaState(UInt64 steamId)
            {
                MemberInfo memberInfo = m_initialPendingMembers.Find(
                        delegate (MemberInfo m)
                        {
                            return m.m_steamId == steamId;
                        });

                if (memberInfo != null)
                {
                    memberInfo.m_steamDataFetched = true;
                    TryToActivateInitialMember(memberInfo);
                }

            }

            /// <summary>
            /// Both lists are checked because a Steam-client member may be pending in either one,
            /// depending on whether it was present when this client joined.
            /// </summary>
            private void OnSteamPersonaStateChanged(PersonaStateChange_t param)
            {
                UpdateEnteredMemberSteamPersonaState(param.m_ulSteamID);
                UpdateInitialMemberSteamPersonaState(param.m_ulSteamID);
            }

            /// <summary>
            /// Events for other lobbies are ignored. An ENTERED change is not forwarded here;
            /// TryToActivateEnteredMember reports it once the member is ready. Every other change
            /// is forwarded first and the member is removed afterwards.
            /// </summary>
            private void OnLobbyMemberStateChanged(GalaxyID lobbyID, GalaxyID memberID, LobbyMemberStateChange memberStateChange)
            {
                if (m_lobbyID == lobbyID)
                {
                    // user enters lobby
                    if (memberStateChange == LobbyMemberStateChange.LOBBY_MEMBER_STATE_CHANGE_ENTERED)
                    {
                        AddEnteredPendingMember(memberID);
                    }
                    else // user changed his state - left, was kicked, banned, or disconnected
                    {                        
                        m_onLobbyMemberStateChanged?.Invoke(lobbyID, memberID, memberStateChange);
                        RemoveMember(memberID);
                    }
                }
            }

            /// <summary>
            /// Removes the member from all three lists, whichever one it is in.
            /// </summary>
            private void RemoveMember(GalaxyID memberID)
            {
                int removedInitial = m_initialPendingMembers.RemoveAll(
                    delegate (MemberInfo m)
                    {
                        return m.m_memberID == memberID;
                    });

                m_enteredPendingMembers.RemoveAll(
                    delegate (MemberInfo m)
                    {
                        return m.m_memberID == memberID;
                    });

                m_activeMembers.RemoveAll(
                    delegate (MemberInfo m)
                    {
                        return m.m_memberID == memberID;
                    });

                // If the member was the last initial pending one, lobby entry completes here,
                // because no activation will report it. Example: joined with A and B pending; A
                // activates; B leaves before ready; the count drops to 0 and success is reported
                // once.
                if (removedInitial > 0 && !m_initialPendingMembersInfoCollected && m_initialPendingMembers.Count == 0)
                {
                    m_initialPendingMembersInfoCollected = true;
                    m_onLobbyEntered?.Invoke(m_lobbyID, LobbyEnterResult.LOBBY_ENTER_SUCCESS);
                }
            }

            private bool IsActiveUser(GalaxyID userID)
            {
                return FindActiveMember(userID) != null;
            }

            /// <summary>
            /// Messages from active members go straight to the handler, and messages from pending
            /// members are queued on their MemberInfo. A sender found in neither list has the
            /// message dropped.
            /// </summary>
            private void OnLobbyMessageReceived(GalaxyID lobbyID, GalaxyID senderID, uint messageID, uint messageLength)
            {
                if (m_lobbyID == lobbyID)
                {
                    if (IsActiveUser(senderID))
                    {
                        m_onLobbyMessageReceived?.Invoke(lobbyID, senderID, messageID, messageLength);
                    }
                    else
                    {
                        var lobbyMessage = new LobbyMessage()
                        {
                            m_lobbyID = lobbyID,
                            m_senderID = senderID,
                            m_messageID = messageID,
                            m_messageLength = messageLength
                        };
                        FindEnteredPendingMember(senderID)?.PostponeLobbyMessage(lobbyMessage);
                        FindInitialPendingMember(senderID)?.PostponeLobbyMessage(lobbyMessage);
                    }
                }
            }

            /// <summary>
            /// Persona events are ignored until lobby entry has succeeded. Any change for a pending
            /// member counts as persona data fetched, whatever personaStateChange holds.
            /// </summary>
            private void OnPersonaDataChanged(GalaxyID userID, uint personaStateChange)
            {
                if (m_enteredToLobby)
                {
                    UpdateInitialMemberPersonaData(userID);
                    UpdateEnteredMemberPersonaData(userID);
                }
            }
            
            /// <summary>
            /// Returns null when the SDK throws GalaxyInstance.Error; LoadLobbyMemberData treats
            /// that as data not yet available.
            /// </summary>
            private string GetLobbyMemberData(GalaxyID memberID, string key)
            {
                string result = null;

                try
                {
                    result = GalaxyInstance.Matchmaking().GetLobbyMemberData(m_lobbyID, memberID, key);                
                }
                catch(GalaxyInstance.Error e)
                {
                }

                return result;
            }

            /// <summary>
            /// The persona name is discarded; the call only probes whether persona data is
            /// available. If it throws, the flag stays false and a later persona change event sets
            /// it.
            /// </summary>
            private void LoadPersonaData(MemberInfo memberInfo)
            {
                try
                {
                    GalaxyInstance.Friends().GetFriendPersonaName(memberInfo.m_memberID);
                }
                catch (GalaxyInstance.Error e)
                {
                    memberInfo.m_personaDataFetched = false;

                    return;
                }

                memberInfo.m_personaDataFetched = true;
            }

            /// <summary>
            /// Reads the member's published client type and, for "steam" clients, the Steam ID and
            /// name. It decides whether Steam data is already available or has to be waited for.
            /// </summary>
            private void LoadLobbyMemberData(MemberInfo memberInfo)
            {
                memberInfo.m_clientType = GetLobbyMemberData(memberInfo.m_memberID, "client_type");
                // Null or empty client type means member data is not fetched yet; a later
                // OnLobbyDataUpdated for this member reloads it.
                memberInfo.m_lobbyMemberDataFetched = memberInfo.m_clientType != null && memberInfo.m_clientType != "";

                // Only "steam" clients go further; other types leave m_steamDataFetched false,
                // which IsReady does not check for them.
                if (memberInfo.m_clientType == "steam")
                {
                    string steamIdString = GetLobbyMemberData(memberInfo.m_memberID, "steam_id");
                    UInt64 steamId = 0;

                    // When steam_id is missing or not a number, Steam data is marked fetched so
                    // the member is not blocked forever.
                    if (UInt64.TryParse(steamIdString, out steamId))
                    {
                        memberInfo.m_steamId = steamId;
                        if (memberInfo.m_steamId != 0)
                        {
                            // Records the Galaxy-to-Steam ID pairing in SteamIDTracker, keyed by
                            // the Galaxy ID's 64-bit value.
                            SteamIDTracker.PutSteamID(memberInfo.m_memberID.ToUint64(), memberInfo.m_steamId);

                            string steamName = GetLobbyMemberData(memberInfo.m_memberID, "steam_name");
                            // If the member did not publish steam_name, the name Steam itself
                            // knows for that Steam ID is used instead.
                            if (string.IsNullOrEmpty(steamName))
                            {
                                steamName = SteamFriends.GetFriendPersonaName(new CSteamID { m_SteamID = memberInfo.m_steamId });
                            }

                            SteamIDTracker.PutSteamName(memberInfo.m_memberID.ToUint64(), steamName);

                            // RequestUserInformation returns false when Steam already has the
                            // user's information, so the data counts as fetched now. True means a
                            // PersonaStateChange_t will follow, and OnSteamPersonaStateChanged
                            // completes the member then.
                            if (!SteamFriends.RequestUserInformation(new CSteamID(memberInfo.m_steamId), false))
                            {
                                memberInfo.m_steamDataFetched = true;
                            }
                            else
                            {
                                return;
                            }

                        }
                        else
                        {
                            // A parsed Steam ID of 0 is treated as nothing to wait for.
                            memberInfo.m_steamDataFetched = true;
                        }
                    }
                    else
                    {
                        memberInfo.m_steamDataFetched = true;
                    }
                }
            }

            /// <summary>
            /// Reloads member data and retries activation; does nothing for members that are not
            /// pending here.
            /// </summary>
            private void UpdateEnteredMemberLobbyMemberData(GalaxyID memberID)
            {
                MemberInfo memberInfo = FindEnteredPendingMember(memberID);
                if (memberInfo != null)
                {
                    LoadLobbyMemberData(memberInfo);
                    TryToActivateEnteredMember(memberInfo);
                }
            }

            private void UpdateInitialMemberLobbyMemberData(GalaxyID memberID)
            {
                MemberInfo memberInfo = FindInitialPendingMember(memberID);
                if (memberInfo != null)
                {
                    LoadLobbyMemberData(memberInfo);
                    TryToActivateInitialMember(memberInfo);
                }
            }

            /// <summary>
            /// An invalid memberID marks a lobby-wide data change, which is always forwarded.
            /// Member data changes are forwarded only for active members, so callers never see
            /// pending ones. The reload calls that follow then give pending members another chance
            /// to complete.
            /// </summary>
            private void OnLobbyDataUpdated(GalaxyID lobbyID, GalaxyID memberID)
            {
                if (m_lobbyID == lobbyID)
                {

                    if (memberID.IsValid())
                    {
                        if (IsActiveUser(memberID))
                        {
                            m_onLobbyDataUpdated?.Invoke(lobbyID, memberID);
                        }
                    }
                    else
                    {
                        m_onLobbyDataUpdated?.Invoke(lobbyID, memberID);
                    }

                    UpdateEnteredMemberLobbyMemberData(memberID);
                    UpdateInitialMemberLobbyMemberData(memberID);
                }
            }

            private void OnLobbyLeft(GalaxyID lobbyID, bool ioError)
            {
                if (m_lobbyID == lobbyID)
                {
                    // The caller is notified before Cleanup, while the member lists still describe
                    // the lobby being left.
                    m_onLobbyLeft?.Invoke(lobbyID, ioError);
                    Cleanup();
                } 
            }

            /// <summary>
            /// Resets flags and member lists but keeps m_lobbyID, so GetLobbyID still returns the
            /// last lobby.
            /// </summary>
            private void Cleanup()
            {
                m_enteredToLobby = false;
                m_initialPendingMembersInfoCollected = false;
                m_createdLobby = false;
                m_initialPendingMembers.Clear();
                m_enteredPendingMembers.Clear();
                m_activeMembers.Clear();
            }

            /// <summary>
            /// A created lobby's ID is only known once this callback arrives, so it is adopted
            /// here. For a joined lobby, JoinLobby already set m_lobbyID and events for any other
            /// lobby are ignored.
            /// </summary>
            private void OnLobbyEntered(GalaxyID lobbyID, LobbyEnterResult _result)
            {
                Console.Write("GA_Log: GalaxyUtils.OnLobbyEntered(lobbyID={0},_result={1}) called", lobbyID, _result);
                if (m_createdLobby)
                {
                    m_lobbyID = lobbyID;
                }

                // The self entry is added before the result is checked; a failed entry removes it
                // from m_activeMembers again.
                if (m_lobbyID == lobbyID)
                {
                    // Add self to Active Users Collection
                    var memberInfo = new MemberInfo
                    {
                        m_memberID = GalaxyInstance.User().GetGalaxyID(),
                        m_personaDataFetched = true,
                        m_lobbyMemberDataFetched = true,
                        m_steamDataFetched = true,
                        m_steamId = SteamUser.GetSteamID().m_SteamID
                    };

                    // The local user is fully flagged and added directly to the active list,
                    // bypassing IsReady; m_clientType stays null.
                    m_activeMembers.Add(memberInfo);

                    if (_result == LobbyEnterResult.LOBBY_ENTER_SUCCESS)
                    {
                        m_enteredToLobby = true;

                        // Publishes this client's Steam ID, name and client type, which other
                        // clients' LoadLobbyMemberData reads to complete their entry for this
                        // user.
                        GalaxyInstance.Matchmaking().SetLobbyMemberData(m_lobbyID, "steam_id", SteamUser.GetSteamID().m_SteamID.ToString());
                        GalaxyInstance.Matchmaking().SetLobbyMemberData(m_lobbyID, "steam_name", GalaxyManager.GetSafePersonaName());
                        GalaxyInstance.Matchmaking().SetLobbyMemberData(m_lobbyID, "client_type", "steam");

                        // Whoever created the lobby has no other members to wait for, so entry is
                        // reported immediately. A joiner waits until every member found by
                        // AddInitialPendingMembers is active.
                        if (m_createdLobby)
                        {
                            m_initialPendingMembersInfoCollected = true;
                            m_onLobbyEntered?.Invoke(lobbyID, _result);
                        }
                        else
                        {
                            AddInitialPendingMembers();
                        }
                    }
                    else
                    {
                        // On failure the self entry is removed, m_enteredToLobby stays false, and
                        // the SDK's failure result is passed to the caller.
                        m_activeMembers.Remove(memberInfo);
                        m_onLobbyEntered?.Invoke(lobbyID, _result);
                    }
                }
            }

            /// <summary>
            /// Works in two passes: every other member is added to the pending list first, and
            /// activation is tried afterwards. Activating inside the loop would let the first ready
            /// member empty the list and report entry too early. With A and B both ready, A leaves
            /// a count of 1 and B brings it to 0, so entry is reported once.
            /// </summary>
            private void AddInitialPendingMembers()
            {
                var tempMembers = new List<MemberInfo>();
                uint numLobbyMembers = GalaxyInstance.Matchmaking().GetNumLobbyMembers(m_lobbyID);

                GalaxyID selfID = GalaxyInstance.User().GetGalaxyID();

                for (uint i = 0; i < numLobbyMembers; i++)
                {
                    GalaxyID galaxyID = GalaxyInstance.Matchmaking().GetLobbyMemberByIndex(m_lobbyID, i);

                    // The local user is skipped because OnLobbyEntered has already made it active.
                    if (galaxyID != selfID)
                    {
                        var memberInfo = new MemberInfo
                        {
                            m_memberID = galaxyID
                        };


                        LoadPersonaData(memberInfo);
                        LoadLobbyMemberData(memberInfo);

                        m_initialPendingMembers.Add(memberInfo);
                        tempMembers.Add(memberInfo);
                    }
                }

                foreach (MemberInfo memberInfo in tempMembers)
                {
                    TryToActivateInitialMember(memberInfo);
                }
            }

            /// <summary>
            /// Data is loaded immediately, so a member whose data is already available becomes
            /// active, and is announced, within this call.
            /// </summary>
            private void AddEnteredPendingMember(GalaxyID memberID)
            {
                var memberInfo = new MemberInfo
                {
                    m_memberID = memberID
                };

                LoadPersonaData(memberInfo);
                LoadLobbyMemberData(memberInfo);

                m_enteredPendingMembers.Add(memberInfo);

                TryToActivateEnteredMember(memberInfo);
            }

            /// <summary>
            /// A persona event marks the data fetched without re-reading it, then retries
            /// activation.
            /// </summary>
            private void UpdateInitialMemberPersonaData(GalaxyID userID)
            {
                MemberInfo memberInfo = FindInitialPendingMember(userID);
                if (memberInfo != null)
                {
                    memberInfo.m_personaDataFetched = true;

                    TryToActivateInitialMember(memberInfo);
                }
            }

            /// <summary>
            /// Same as the initial-member variant, but activation here emits the ENTERED
            /// notification.
            /// </summary>
            private void UpdateEnteredMemberPersonaData(GalaxyID userID)
            {
                MemberInfo memberInfo = FindEnteredPendingMember(userID);
                if (memberInfo != null)
                {
                    memberInfo.m_personaDataFetched = true;
                    
                    TryToActivateEnteredMember(memberInfo);
                }
            }

            /// <summary>
            /// Replays queued messages in arrival order and then drops the list, so nothing is
            /// replayed twice.
            /// </summary>
            private void SendPostponedMessages(MemberInfo memberInfo)
            {
                if (memberInfo.m_postponedMessages != null)
                {
                    foreach (var message in memberInfo.m_postponedMessages)
                    {
                        m_onLobbyMessageReceived?.Invoke(message.m_lobbyID, message.m_senderID, message.m_messageID, message.m_messageLength);
                    }
                    memberInfo.m_postponedMessages = null;
                }
            }

            /// <summary>
            /// Moves a ready member to the active list and returns true; returns false and leaves
            /// the member pending otherwise. The ENTERED notification goes out before the queued
            /// messages, so the caller knows the sender before its messages arrive.
            /// </summary>
            private bool TryToActivateEnteredMember(MemberInfo memberInfo)
            {
                Console.Write("GA_Log: GalaxyUtils.TryToActivateEnteredMember(memberInfo={0}) called", memberInfo);
                if (memberInfo.IsReady())
                {
                    m_activeMembers.Add(memberInfo);
                    m_enteredPendingMembers.Remove(memberInfo);
                    // we notify only for entered users. For initial users the lobby entered notification is enough.
                    m_onLobbyMemberStateChanged?.Invoke(m_lobbyID, memberInfo.m_memberID, LobbyMemberStateChange.LOBBY_MEMBER_STATE_CHANGE_ENTERED);
                    SendPostponedMessages(memberInfo);

                    return true;
                }

                return false;
            }

            /// <summary>
            /// No per-member notification is sent here. The lobby-entered success fires once, when
            /// the last initial pending member activates, guarded by
            /// m_initialPendingMembersInfoCollected.
            /// </summary>
            private bool TryToActivateInitialMember(MemberInfo memberInfo)
            {
                Console.Write("GA_Log: GalaxyUtils.TryToActivateInitialMember(memberInfo={0}) called", memberInfo);
                if (memberInfo.IsReady())
                {
                    m_activeMembers.Add(memberInfo);
                    m_initialPendingMembers.Remove(memberInfo);

                    SendPostponedMessages(memberInfo);

                    if (!m_initialPendingMembersInfoCollected && m_initialPendingMembers.Count == 0)
                    {
                        m_initialPendingMembersInfoCollected = true;
                        m_onLobbyEntered(m_lobbyID, LobbyEnterResult.LOBBY_ENTER_SUCCESS);
                    }

                    return true;
                }

                return false;
            }

            /// <summary>
            /// The lobby ID is stored before the request so the resulting callbacks pass the
            /// m_lobbyID checks.
            /// </summary>
            public void JoinLobby(GalaxyID lobbyId)
            {
                Console.Write("GA_Log: GalaxyUtils.JoinLobby(lobbyId={0}) called", lobbyId);
                m_lobbyID = lobbyId;
                m_createdLobby = false;
                GalaxyInstance.Matchmaking().JoinLobby(lobbyId);
            }

            /// <summary>
            /// The lobby ID is unknown until OnLobbyEntered, so only m_createdLobby is set here,
            /// telling that handler to adopt the ID.
            /// </summary>
            public void CreateLobby(Galaxy.Api.LobbyType lobbyType, uint maxMembers, bool joinable, LobbyTopologyType lobbyTopologyType)
            {
                Console.Write("GA_Log: CreateLobby(lobbyType={0},maxMembers={1},joinable={2},lobbyTopologyType={3}) called",lobbyType, maxMembers, joinable, lobbyTopologyType);
                m_createdLobby = true;
                GalaxyInstance.Matchmaking().CreateLobby(lobbyType, maxMembers, joinable, lobbyTopologyType);
            }

            /// <summary>
            /// Invalid IDs are ignored. After a successful call, state is reset when OnLobbyLeft
            /// arrives; if the call throws, state is reset at once and m_onLobbyLeft is not called.
            /// </summary>
            public void LeaveLobby(GalaxyID lobbyId)
            {
                if (lobbyId.IsValid())
                {
                    try
                    {
                        GalaxyInstance.Matchmaking().LeaveLobby(lobbyId);
                    }
                    catch (Exception e)
                    {
                        Cleanup();
                    }

                }

            }

            /// <summary>
            /// Counts only active members, the local user included; any other lobby ID gives 0.
            /// </summary>
            public uint GetNumLobbyMembers(GalaxyID lobbyID)
            {
                if (lobbyID == m_lobbyID)
                {
                    return (uint) m_activeMembers.Count;
                }
                return 0;
            }

            /// <summary>
            /// index must be below GetNumLobbyMembers for the same lobby, since the List indexer
            /// throws otherwise; another lobby ID gives an invalid GalaxyID.
            /// </summary>
            public GalaxyID GetLobbyMemberByIndex(GalaxyID lobbyID, uint index)
            {
                if (lobbyID == m_lobbyID)
                {
                    return m_activeMembers[(int) index].m_memberID;
                }

                return new GalaxyID();
            }

            /// <summary>
            /// Caller handlers; they only receive events that pass this tracker's lobby and
            /// readiness filters.
            /// </summary>
            private OnLobbyEnteredDelegate m_onLobbyEntered;
            private OnLobbyLeftDelegate m_onLobbyLeft;
            private OnLobbyDataUpdatedDelegate m_onLobbyDataUpdated;
            private OnLobbyMessageReceivedDelegate m_onLobbyMessageReceived;
            private OnLobbyMemberStateChangedDelegate m_onLobbyMemberStateChanged;
            /// <summary>
            /// Kept in a field so the Steam callback registration lives as long as the tracker.
            /// </summary>
            private Callback<PersonaStateChange_t> m_steamPersonaStateChanged;

            private ILobbyEnteredListener m_lobbyEnteredListener;
            private ILobbyLeftListener m_lobbyLeftListener;
            private ILobbyDataListener m_lobbyDataListener;
            private ILobbyMessageListener m_lobbyMessageListener;
            private ILobbyMemberStateListener m_lobbyMemberStateListener;
            private IPersonaDataChangedListener m_personaDataChangedListener;

            /// <summary>
            /// Members present at join time, waiting for their data; emptying this list completes
            /// lobby entry.
            /// </summary>
            private List<MemberInfo> m_initialPendingMembers;
            /// <summary>
            /// Members who arrived after this client, waiting for their data before they are
            /// announced.
            /// </summary>
            private List<MemberInfo> m_enteredPendingMembers;
            /// <summary>
            /// Members visible to callers; the local user is added here as soon as the lobby is
            /// entered.
            /// </summary>
            private List<MemberInfo> m_activeMembers;

            private GalaxyID m_lobbyID;
            /// <summary>
            /// Set only on a successful entry; until then persona change events are ignored.
            /// </summary>
            private bool m_enteredToLobby;
            /// <summary>
            /// True between CreateLobby and Cleanup; makes OnLobbyEntered take the lobby ID from
            /// the callback.
            /// </summary>
            private bool m_createdLobby;
            /// <summary>
            /// Ensures the lobby-entered success is reported only once per entry, whichever path
            /// completes it.
            /// </summary>
            private bool m_initialPendingMembersInfoCollected;
        }

        /// <summary>
        /// The factories below return the wrapper typed as its SDK interface. Only the success
        /// handler is required here; the lost and failure handlers default to null and are then
        /// skipped.
        /// </summary>
        public static IAuthListener CreateAuthListener(OnAuthSuccessDelegate onAuthSuccess, OnAuthLostDelegate onAuthLost = null, OnAuthFailureDelegate onAuthFailure = null)
        {
            return new AuthListener(onAuthSuccess, onAuthLost, onAuthFailure);
        }

        /// <summary>
        /// The handler receives the state already split into signedIn and loggedOn.
        /// </summary>
        public static IOperationalStateChangeListener CreateOperationalStateChangeListener(OnOperationalStateChangedDelegate callback)
        {
            return new OperationalStateChangeListener(callback);
        }

        /// <summary>
        /// onFailure may be omitted, in which case retrieval failures are silently dropped.
        /// </summary>
        public static IUserStatsAndAchievementsRetrieveListener CreateUserStatsAndAchievementsRetrieveListener(OnUserStatsAndAchievementsRetrieveSuccessDelegate onSuccess, OnUserStatsAndAchievementsRetrieveFailureDelegate onFailure = null)
        {
            return new UserStatsAndAchievementsRetrieveListener(onSuccess, onFailure);
        }

        /// <summary>
        /// onFailure may be omitted, in which case store failures are silently dropped.
        /// </summary>
        public static IStatsAndAchievementsStoreListener CreateStatsAndAchievementsListener(OnUserStatsAndAchievementsStoreSuccessDelegate onSuccess, OnUserStatsAndAchievementsStoreFailureDelegate onFailure = null)
        {
            return new StatsAndChievementsStoreListener(onSuccess, onFailure);
        }

        /// <summary>
        /// LobbyUserTracker uses this factory for its own persona tracking.
        /// </summary>
        public static IPersonaDataChangedListener CreatePersonaDataChangeListener(OnPersonaDataChangedDelegate onPersonaDataChanged)
        {
            return new PersonaDataChangedListener(onPersonaDataChanged);
        }

        public static ILobbyListListener CreateLobbyListListener(OnLobbyListDelegate onLobbyList)
        {
            return new LobbyListListener(onLobbyList);
        }

        public static ILobbyCreatedListener CreateLobbyCreatedListener(OnLobbyCreatedDelegate onLobbyCreated)
        {
            return new LobbyCreatedListener(onLobbyCreated);
        }

        public static ILobbyEnteredListener CreateLobbyEnteredListener(OnLobbyEnteredDelegate onLobbyEntered)
        {
            return new LobbyEnteredListener(onLobbyEntered);
        }

        public static ILobbyLeftListener CreateLobbyLeftListener(OnLobbyLeftDelegate onLobbyLeft)
        {
            return new LobbyLeftListener(onLobbyLeft);
        }

        public static ILobbyDataListener CreateLobbyDataListener(OnLobbyDataUpdatedDelegate onLobbyDataUpdated)
        {
            return new LobbyDataListener(onLobbyDataUpdated);
        }

        /// <summary>
        /// Both handlers are positional here, unlike the stats factories, although a null one is
        /// still skipped.
        /// </summary>
        public static ILobbyDataRetrieveListener CreateLobbyDataRetrieveListener(OnLobbyDataRetrieveSuccessDelegate onLobbyDataRetrieveSuccess, OnLobbyDataRetrieveFailureDelegate onLobbyDataRetrieveFailure)
        {
            return new LobbyDataRetrieveListener(onLobbyDataRetrieveSuccess, onLobbyDataRetrieveFailure);
        }

        /// <summary>
        /// The resulting listener forwards every lobby message, with no readiness filtering;
        /// LobbyUserTracker adds that.
        /// </summary>
        public static ILobbyMessageListener CreateLobbyMessageListener(OnLobbyMessageReceivedDelegate onLobbyMessageReceived)
        {
            return new LobbyMessageListener(onLobbyMessageReceived);
        }

        /// <summary>
        /// Unlike LobbyUserTracker, this listener forwards ENTERED changes immediately, whether or
        /// not the member's data is available.
        /// </summary>
        public static ILobbyMemberStateListener CreateLobbyMemberStateListener(OnLobbyMemberStateChangedDelegate onLobbyMemberStateChanged)
        {
            return new LobbyMemberStateListener(onLobbyMemberStateChanged);
        }

        public static IGameJoinRequestedListener CreateGameJoinRequestedListener(OnGameJoinRequestedDelegate onGameJoinRequested)
        {
            return new GameJoinRequestedListener(onGameJoinRequested);
        }

        public static IGameInvitationReceivedListener CreateGameInvitationReceivedListener(OnGameInvitationReceivedDelegate onGameInvitationReceived)
        {
            return new GameInvitationReceivedListener(onGameInvitationReceived);
        }

        public static IRichPresenceListener CreateRichPresenceListener(OnRichPresenceUpdatedDelegate onRichPresenceUpdated)
        {
            return new RichPresenceListener(onRichPresenceUpdated);
        }

        /// <summary>
        /// Owner changes are not tracked by LobbyUserTracker, so callers register this listener
        /// separately.
        /// </summary>
        public static ILobbyOwnerChangeListener CreateLobbyOwnerChangeListener(OnLobbyOwnerChangeDelegate onLobbyOwnerChange)
        {
            return new LobbyOwnerChangeListener(onLobbyOwnerChange);
        }

    }
}
