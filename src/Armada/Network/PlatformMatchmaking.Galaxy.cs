/*
 * Wraps the Galaxy matchmaking API for the game. It builds lobby-list filters, reads and writes
 * lobby, member and per-player data, and creates, joins and leaves lobbies. It also turns Galaxy
 * callbacks into calls on registered IPlatformMatchmakingListener objects. Init must run first: it
 * creates the listener list and, through _Init, the Galaxy listeners, the tracker and active-lobby
 * lists and the Steamworks join-request callback. Create and join requests go through a
 * LobbyUserTracker that is stored until entry fails or the lobby is left, and member counts and
 * lookups prefer that tracker over the plain Galaxy calls. Most wrappers catch
 * GalaxyInstance.Error, log a warning and return a fallback value instead of throwing.
 */
using ArmadaDebug;
using ArmadaData;
using System;
using System.Collections.Generic;
using System.Text;
using Galaxy.Api;
using LobbyUserTracker = Armada.Network.GalaxyUtils.LobbyUserTracker;

namespace Armada.Network
{
    /// <summary>
    /// Gameplay networking support built on PlatformNetworking.
    /// Provides matchmaking interface with some additional options for game.
    /// </summary>
    public static class PlatformMatchmaking
    {
        # region Private members

        /// <summary>
        /// Galaxy listener objects built in _Init, each forwarding one kind of Galaxy event to the
        /// matching _On handler below; keeping them in static fields keeps them referenced after
        /// _Init returns.
        /// </summary>
        private static ILobbyListListener m_lobbyListListener;
        private static ILobbyCreatedListener m_lobbyCreatedListener;
        private static IGameJoinRequestedListener m_gameJoinRequestedListener;
        private static IGameInvitationReceivedListener m_gameInvitationReceivedListener;
        private static ILobbyLeftListener m_lobbyLeftListener;

        /// <summary>
        /// Steamworks callback that hands the rich-presence connect string to JoinGame, the same
        /// path a Galaxy join request takes.
        /// </summary>
        private static Steamworks.Callback<Steamworks.GameRichPresenceJoinRequested_t> m_steamRichPresenceJoinRequested;

        /// <summary>
        /// One tracker per lobby this client asked to create or join, added only when the create or
        /// join call returns without throwing.
        /// </summary>
        private static List<LobbyUserTracker> m_lobbyUserTrackers;
        /// <summary>
        /// Linear search by lobby id that returns the first match or null; callers read null as a
        /// cue to call the Galaxy matchmaking API directly.
        /// </summary>
        private static LobbyUserTracker GetLobbyUserTracker(GalaxyID lobbyID)
        {
            return m_lobbyUserTrackers.Find(v => v.GetLobbyID() == lobbyID);
        }

        /// <summary>
        /// Written by _OnLobbyEntered: reset to a fresh GalaxyID on every entry callback and set to
        /// the lobby id only when entry succeeds.
        /// </summary>
        internal static GalaxyID m_currentLobby;

        /// <summary>
        /// Lobbies entered successfully and not yet left: added in _OnLobbyEntered on success and
        /// removed in _OnLobbyLeft.
        /// </summary>
        private static List<GalaxyID> m_activeLobbies;

        private static void _OnSteamRichPresenceJoinRequested(Steamworks.GameRichPresenceJoinRequested_t param)
        {
            JoinGame(param.m_rgchConnect);
        }
        
        #endregion


        #region Methods

        /// <summary>
        /// This submit's a search filter to the matchmaking process. these filters are then
        /// sent to the matchmaking service and the game will attempt to find a lobby that
        /// contains these tags.
        /// </summary>
        /// <param name="options">The filtering options you wish to request.</param>
        public static void SubmitSearch(FilterMatchOptions options)
        {
            // Sanitation and processing done on the matchmaking options
            // to convert them to network friendly formats.

            if (!OptionsData.Active.Network.IgnoreBuildNumber)
            {
                // The filters added in this method apply to the RequestLobbyList call at its end,
                // so every filter must be added before that call. With IgnoreBuildNumber off, only
                // lobbies whose version-hash entry equals this build's hash match.
                GalaxyInstance.Matchmaking().AddRequestLobbyListStringFilter(
                    LobbyHashKeys.VERSION_HASH.ToIntStringCached(),
                    GameWrapper.VersionHash,
                    LobbyComparisonType.LOBBY_COMPARISON_TYPE_EQUAL);
            }
            // The lobby type is compared as the decimal string of its enum value, so only lobbies
            // that stored the same number under this key match.
            GalaxyInstance.Matchmaking().AddRequestLobbyListStringFilter(
                LobbyHashKeys.LOBBY_TYPE.ToIntStringCached(),
                ((int)options.LobbyType).ToString(),
                LobbyComparisonType.LOBBY_COMPARISON_TYPE_EQUAL);

            // An empty or null password still adds a password filter, using
            // LobbyInterface.DefaultPassword, so a search without a password only finds lobbies
            // carrying that default value.
            if (!string.IsNullOrEmpty(options.Password))
            {
                GalaxyInstance.Matchmaking().AddRequestLobbyListStringFilter(
                    LobbyHashKeys.LOBBY_PASSWORD.ToIntStringCached(),
                    options.Password,
                    LobbyComparisonType.LOBBY_COMPARISON_TYPE_EQUAL);
            }
            else
            {
                DebugTools.Write(
                    "GA_Log: GalaxyInstance.Matchmaking().AddRequestLobbyListStringFilter({0}, {1},{2});", 
                    LobbyHashKeys.LOBBY_PASSWORD.ToIntStringCached(), 
                    LobbyInterface.DefaultPassword,
                    LobbyComparisonType.LOBBY_COMPARISON_TYPE_EQUAL,
                    DebugTools.Categories.CustomLobbyEvents,
                    DebugTools.Importance.VERBOSE);

                GalaxyInstance.Matchmaking().AddRequestLobbyListStringFilter(
                    LobbyHashKeys.LOBBY_PASSWORD.ToIntStringCached(),
                    LobbyInterface.DefaultPassword,
                    LobbyComparisonType.LOBBY_COMPARISON_TYPE_EQUAL);
            }

            if (options.LobbyType == LobbyType.Ranked)
            {
                // A ranked lobby stores a tier window, and these two filters keep lobbies whose
                // window contains MyTier. For example, a window of 3..7 passes MyTier 5, while
                // MyTier 8 fails the HIGH_END_INCLUSIVE check.
                GalaxyInstance.Matchmaking().AddRequestLobbyListNumericalFilter(
                    LobbyHashKeys.LOW_END_INCLUSIVE.ToIntStringCached(),
                    options.MyTier,
                    LobbyComparisonType.LOBBY_COMPARISON_TYPE_LOWER_OR_EQUAL);
                GalaxyInstance.Matchmaking().AddRequestLobbyListNumericalFilter(
                    LobbyHashKeys.HIGH_END_INCLUSIVE.ToIntStringCached(),
                    options.MyTier,
                    LobbyComparisonType.LOBBY_COMPARISON_TYPE_GREATER_OR_EQUAL);

                // Check lobby owner is in our tier range
                GalaxyInstance.Matchmaking().AddRequestLobbyListNumericalFilter(
                    LobbyHashKeys.OWNER_TIER.ToIntStringCached(),
                    options.HighEndInclusive,
                    LobbyComparisonType.LOBBY_COMPARISON_TYPE_LOWER_OR_EQUAL);
                // With LowEndInclusive at 0 no lower bound is added and the owner check is
                // one-sided. For example, LowEndInclusive 0 with HighEndInclusive 4 accepts any
                // owner tier up to 4.
                if (options.LowEndInclusive > 0)
                {
                    GalaxyInstance.Matchmaking().AddRequestLobbyListNumericalFilter(
                        LobbyHashKeys.OWNER_TIER.ToIntStringCached(),
                        options.LowEndInclusive,
                        LobbyComparisonType.LOBBY_COMPARISON_TYPE_GREATER_OR_EQUAL);	// You can't rank higher than tier 0
                }

                // Custom Arena Filters
                GalaxyInstance.Matchmaking().AddRequestLobbyListNumericalFilter(
                    LobbyHashKeys.MATCH_PROGRESS.ToIntStringCached(),
                    0,
                    LobbyComparisonType.LOBBY_COMPARISON_TYPE_EQUAL);

                // Together with the MATCH_PROGRESS filter just above, this keeps only unstarted
                // lobbies older than the minimum. The comparison is strict, so MinimumLobbyAge 10
                // rejects a lobby that stores exactly 10.
                GalaxyInstance.Matchmaking().AddRequestLobbyListNumericalFilter(
                    LobbyHashKeys.ARENA_LOBBY_AGE.ToIntStringCached(),
                    options.MinimumLobbyAge,
                    LobbyComparisonType.LOBBY_COMPARISON_TYPE_GREATER);
            }

            // Player/Spectator Override Filters
            if (options.PlayOrSpectate == FilterMatchOptions.PlayOrSpectateType.SpectateOnly)
            {
                // SpectateOnly keeps lobbies with no player slots left, and PlayOnly below keeps
                // those with at least one; any other PlayOrSpectate value adds neither filter.
                GalaxyInstance.Matchmaking().AddRequestLobbyListNumericalFilter(
                    LobbyHashKeys.PLAYER_SLOTS_AVAILABLE.ToIntStringCached(),
                    0,
                    LobbyComparisonType.LOBBY_COMPARISON_TYPE_EQUAL);
            }
            if(options.PlayOrSpectate == FilterMatchOptions.PlayOrSpectateType.PlayOnly)
            {
                GalaxyInstance.Matchmaking().AddRequestLobbyListNumericalFilter(
                    LobbyHashKeys.PLAYER_SLOTS_AVAILABLE.ToIntStringCached(),
                    0,
                    LobbyComparisonType.LOBBY_COMPARISON_TYPE_GREATER);
            }

            // Only Near narrows by region, requiring the lobby's number to equal GetRegionInt of
            // the local region option; Default, Far and Worldwide add no filter, so those three
            // search the same way.
            switch (options.Region)
            {
				// Distance Filters
				case FilterMatchOptions.RegionType.Near:
                    GalaxyInstance.Matchmaking().AddRequestLobbyListNumericalFilter(
                        LobbyHashKeys.REGION.ToIntStringCached(),
					    GetRegionInt(OptionsData.Active.Network.Region),
                        LobbyComparisonType.LOBBY_COMPARISON_TYPE_EQUAL);
					break;

				case FilterMatchOptions.RegionType.Default:
					break;

				case FilterMatchOptions.RegionType.Far:
					break;

				case FilterMatchOptions.RegionType.Worldwide:
					break;
			}

            // Sends the request with the filters gathered above; the results arrive later through
            // _OnLobbyList.
            GalaxyInstance.Matchmaking().RequestLobbyList();
        }

        private static void CheckLobbyId(LobbyId lobbyid)
        {
        }
        
        public static void SendLobbyChatMsg(LobbyId lobbyid, PlayerId pid, byte[] encodedString, int length)
        {
            CheckLobbyId(lobbyid);

            // Nothing is sent while the platform API is not ready, and an invalid lobby id is only
            // logged.
            if(PlatformManager.Use.APIOkay)
            {
                GalaxyID galaxyID = lobbyid.Native;
                if(galaxyID.IsValid())
                {
                    // The whole byte array is decoded as UTF-16 (Encoding.Unicode), so callers
                    // must pass UTF-16 bytes for the text to survive.
                    string message = Encoding.Unicode.GetString(encodedString);

                    try
                    {
                        GalaxyInstance.Matchmaking().SendLobbyMessage(lobbyid.Native, message);
                    }
                    catch (GalaxyInstance.Error except)
                    {
                        DebugTools.Warn("SendLobbyChatMsg: " + except.ToString(), DebugTools.Categories.SteamAPI); // EResult code
                    }
                }
                else
                {
                    DebugTools.Warn("SendLobbyChatMsg: lobbyid == 0", DebugTools.Categories.SteamAPI);
                }
            }
        }

        /// <summary>
        /// Reads another member's member data in the lobby, using the cached integer-string form of
        /// the key as every accessor here does; returns "" if Galaxy throws.
        /// </summary>
        public static string GetLobbyMemberData(LobbyId lobbyid, PlayerId playerid, LobbyHashKeys key)
        {
            CheckLobbyId(lobbyid);

            string ret = "";

            try
            {
                ret = GalaxyInstance.Matchmaking().GetLobbyMemberData(lobbyid.Native, playerid.NetId.Native, key.ToIntStringCached());
            }
            catch(GalaxyInstance.Error except)
            {
                DebugTools.Warn("GetLobbyMemberData: " + except.ToString(), DebugTools.Categories.SteamAPI); // EResult code
            }

            return ret;
        }

        /// <summary>
        /// Reads lobby-wide data for the key. The "" returned on a Galaxy error looks the same as
        /// an unset key to callers.
        /// </summary>
        public static string GetLobbyData(LobbyId lobbyid, LobbyHashKeys key)
        {
            CheckLobbyId(lobbyid);

            string ret = "";

            try
            {
                ret = GalaxyInstance.Matchmaking().GetLobbyData(lobbyid.Native, key.ToIntStringCached());
            }
            catch (GalaxyInstance.Error except)
            {
                DebugTools.Warn("GetLobbyData: " + except.ToString(), DebugTools.Categories.SteamAPI); // EResult code
            }

            return ret;
        }

        /// <summary>
        /// Makes the same Galaxy call as GetLobbyData; only the warning text differs.
        /// </summary>
        public static string GetListLobbyData(LobbyId lobbyid, LobbyHashKeys key)
        {
            CheckLobbyId(lobbyid);

            string ret = "";

            try
            {
                ret = GalaxyInstance.Matchmaking().GetLobbyData(lobbyid.Native, key.ToIntStringCached());
            }
            catch (GalaxyInstance.Error except)
            {
                DebugTools.Warn("GetListLobbtData: " + except.ToString(), DebugTools.Categories.SteamAPI);
            }

            return ret;
        }

        /// <summary>
        /// Writes lobby-wide data. Only a thrown GalaxyInstance.Error is logged here.
        /// </summary>
        public static void SetLobbyData(LobbyId lobbyid, LobbyHashKeys key, string value)
        {
            CheckLobbyId(lobbyid);

            try
            {
                bool res = GalaxyInstance.Matchmaking().SetLobbyData(lobbyid.Native, key.ToIntStringCached(), value);
            }
            catch (GalaxyInstance.Error except)
            {
                DebugTools.Warn("SetLobbyData: " + except.ToString(), DebugTools.Categories.SteamAPI);
            }
        }

        /// <summary>
        /// Per-player values live in lobby-wide data under a key built by
        /// LobbyInterface.FormatPlayerDataKey, not in Galaxy member data, so SetPlayerData must
        /// build keys the same way for reads to find them.
        /// </summary>
        public static string GetPlayerData(LobbyId lobbyid, PlayerId id, LobbyHashKeys key)
        {
            CheckLobbyId(lobbyid);

            string ret = "";

            try
            {
                ret = GalaxyInstance.Matchmaking().GetLobbyData(lobbyid.Native, LobbyInterface.FormatPlayerDataKey(id, key));
            }
            catch (GalaxyInstance.Error except)
            {
                DebugTools.Warn("GetPlayerData: " + except.ToString(), DebugTools.Categories.SteamAPI); // EResult code
            }

            return ret;
        }

        /// <summary>
        /// Writes a per-player value as lobby data under the FormatPlayerDataKey key, so
        /// GetPlayerData with the same player and key reads it back.
        /// </summary>
        public static void SetPlayerData(LobbyId lobbyid, PlayerId id, LobbyHashKeys key, string value)
        {
            CheckLobbyId(lobbyid);

            try
            {
                bool res = GalaxyInstance.Matchmaking().SetLobbyData(lobbyid.Native, LobbyInterface.FormatPlayerDataKey(id, key), value);
            }
            catch (GalaxyInstance.Error except)
            {
                DebugTools.Warn("SetPlayerData: " + except.ToString(), DebugTools.Categories.SteamAPI);
            }
        }

        public static void RemovePlayerData(LobbyId lobbyid, PlayerId id)
        {
            CheckLobbyId(lobbyid);
        }

        /// <summary>
        /// Takes no player because Galaxy's SetLobbyMemberData writes the local user's own member
        /// data in that lobby.
        /// </summary>
        public static void SetLobbyMemberData(LobbyId lobbyId, LobbyHashKeys key, string value)
        {
            CheckLobbyId(lobbyId);

            try
            {
                GalaxyInstance.Matchmaking().SetLobbyMemberData(lobbyId.Native, key.ToIntStringCached(), value);
            }
            catch(GalaxyInstance.Error except)
            {
                DebugTools.Warn("SetLobbyMemberData: " + except.ToString(), DebugTools.Categories.SteamAPI); // EResult code
            }
        }

        public static int GetNumLobbyMembers(LobbyId lobbyId)
        {
            CheckLobbyId(lobbyId);

            // When this client holds a tracker for the lobby, the count comes from the tracker;
            // otherwise it comes from Galaxy. The result is 0 if the call throws.
            LobbyUserTracker tracker = GetLobbyUserTracker(lobbyId.Native);

            int count = 0;
            try
            {
                // Count members of the lobby based on the tracker members if available
                if (tracker == null)
                {
                    count = (int)GalaxyInstance.Matchmaking().GetNumLobbyMembers(lobbyId.Native);
                }
                else
                {
                    count = (int)tracker.GetNumLobbyMembers(lobbyId.Native);
                }
            }
            catch (GalaxyInstance.Error except)
            {
                DebugTools.Warn("GetLobbyMemberLimit: " + except.ToString(), DebugTools.Categories.SteamAPI); // EResult code
            }

            return count;
        }

        public static int GetLobbyMemberLimit(LobbyId lobbyId)
        {
            CheckLobbyId(lobbyId);

            int limit = 0;
            try
            {
                // The result is 0 if Galaxy throws, which callers cannot tell apart from a real
                // limit of 0.
                limit = (int)GalaxyInstance.Matchmaking().GetMaxNumLobbyMembers(lobbyId.Native);
            }
            catch (GalaxyInstance.Error except)
            {
                DebugTools.Warn("GetLobbyMemberLimit: " + except.ToString(), DebugTools.Categories.SteamAPI); // EResult code
            }

            return limit;
        }

        public static NetPlayerId GetLobbyMemberByIndex(LobbyId lobbyId, int index)
        {
            CheckLobbyId(lobbyId);

            // Uses the same tracker-first lookup as GetNumLobbyMembers, so an index should stay
            // within the count that method returns for the same lobby.
            LobbyUserTracker tracker = GetLobbyUserTracker(lobbyId.Native);

            GalaxyID id = new GalaxyID();

            try
            {
                if(tracker != null)
                {
                    // The cast to uint wraps negative indices; for example, -1 becomes 4294967295.
                    id = tracker.GetLobbyMemberByIndex(lobbyId.Native, (uint)index);
                }
                else
                {
                    id = GalaxyInstance.Matchmaking().GetLobbyMemberByIndex(lobbyId.Native, (uint)index);
                }
            }
            catch (GalaxyInstance.Error except)
            {
                DebugTools.Warn("GetLobbyMemberByIndex: " + except.ToString(), DebugTools.Categories.SteamAPI); // EResult code
            }

            // On a Galaxy error the id is still the freshly constructed GalaxyID, and it is still
            // wrapped and returned.
            return NetPlayerId.Online(id.ToUint64());
        }

        public static NetPlayerId GetLobbyOwner(LobbyId lobbyId)
        {
            CheckLobbyId(lobbyId);

            GalaxyID id = new GalaxyID();

            try
            {
                id = GalaxyInstance.Matchmaking().GetLobbyOwner(lobbyId.Native);
            }
            catch (GalaxyInstance.Error except)
            {
                DebugTools.Warn("GetLobbyOwner: " + except.ToString(), DebugTools.Categories.SteamAPI); // EResult code
            }

            // If Galaxy throws, the freshly constructed GalaxyID is wrapped and returned as the
            // owner.
            return NetPlayerId.Online(id.ToUint64());
        }

        public static string GetLobbyMemberName(LobbyId lobbyId, int index)
        {
            CheckLobbyId(lobbyId);
            // This placeholder is returned unchanged if any Galaxy call below throws.
            string name = "<unknown>";
            try
            {
                // Unlike GetLobbyMemberByIndex, this reads the member straight from Galaxy and
                // never from the tracker.
                GalaxyID id = GalaxyInstance.Matchmaking().GetLobbyMemberByIndex(lobbyId.Native, (uint)index);
                // The local user is recognised by comparing GalaxyIDs and named with
                // GetPersonaName; every other member's name comes from GetFriendPersonaName.
                if (id == GalaxyInstance.User().GetGalaxyID())
                {
                    name = new string(GalaxyInstance.Friends().GetPersonaName().ToCharArray());
                }
                else
                {
                    name = new string(GalaxyInstance.Friends().GetFriendPersonaName(id).ToCharArray());
                }
            }
            catch (GalaxyInstance.Error except)
            {
                DebugTools.Warn("GetLobbyMemberName: " + except.ToString(), DebugTools.Categories.SteamAPI); // EResult code
            }

            return name;
        }

        public static void SetLobbyAccess(LobbyId lobbyid, bool ispublic)
        {
            CheckLobbyId(lobbyid);

            try
            {
                // true maps to a public lobby and false to a private one; note that SubmitCreate's
                // flag runs the other way, with isPrivate true meaning private.
                GalaxyInstance.Matchmaking().SetLobbyType(lobbyid.Native, ispublic ? Galaxy.Api.LobbyType.LOBBY_TYPE_PUBLIC : Galaxy.Api.LobbyType.LOBBY_TYPE_PRIVATE);
            }
            catch (GalaxyInstance.Error except)
            {
                DebugTools.Warn("SetLobbyAccess: " + except.ToString(), DebugTools.Categories.SteamAPI);
            }
        }

        public static void SubmitCreate(bool isPrivate, uint max_lobby_members, bool isArena)
        {
            DebugTools.Write("GA_Log: SubmitCreate(isPrivate={0},max_lobby_members={1},isArena={2}) called", isPrivate, max_lobby_members, isArena, DebugTools.Categories.CustomLobbyEvents, DebugTools.Importance.VERBOSE);
            // The tracker routes lobby-entered, data-updated, chat-message and member-change
            // events to the handlers below, and its second handler slot is left null.
            LobbyUserTracker tracker = new LobbyUserTracker(_OnLobbyEntered, null, _OnLobbyDataUpdated, _OnLobbyChatMessage, _OnLobbyChatUpdate);
            DebugTools.Write("GA_Log: tracker={0}", tracker, DebugTools.Categories.CustomLobbyEvents, DebugTools.Importance.VERBOSE);
            
            DebugTools.Write("GA_Log: trying to create lobby", tracker, DebugTools.Categories.CustomLobbyEvents, DebugTools.Importance.VERBOSE);
            try
            {
                // Requests a joinable lobby with host migration. Completion arrives
                // asynchronously, through _OnLobbyCreated via m_lobbyCreatedListener and
                // _OnLobbyEntered via the tracker.
                tracker.CreateLobby(isPrivate ? Galaxy.Api.LobbyType.LOBBY_TYPE_PRIVATE : Galaxy.Api.LobbyType.LOBBY_TYPE_PUBLIC, max_lobby_members, true, LobbyTopologyType.LOBBY_TOPOLOGY_TYPE_FCM_HOST_MIGRATION);
                // The tracker is stored only after CreateLobby returns without throwing, so a
                // failed request leaves no stale entry.
                m_lobbyUserTrackers.Add(tracker);
            }
            catch (GalaxyInstance.Error except)
			{
                DebugTools.Warn("A_Log: SubmitCreate: " + except.ToString(), DebugTools.Categories.SteamAPI);
            }
        }

        public static void SubmitJoin(LobbyId lobbyid)
        {
            CheckLobbyId(lobbyid);

            // The join result arrives in _OnLobbyEntered, which removes this tracker again if
            // entry fails.
            LobbyUserTracker tracker = new LobbyUserTracker(_OnLobbyEntered, null, _OnLobbyDataUpdated, _OnLobbyChatMessage, _OnLobbyChatUpdate);
            try
            {
                
                tracker.JoinLobby(lobbyid.Native);
                m_lobbyUserTrackers.Add(tracker);
            }
            catch(GalaxyInstance.Error except)
            {
                DebugTools.Warn("SubmitJoin: " + except.ToString(), DebugTools.Categories.SteamAPI); // EResult code
            }
        }

        public static void SetJoinable(LobbyId lobbyid, bool joinable)
        {
            CheckLobbyId(lobbyid);

            GalaxyID id = lobbyid.Native;

            try
            {
                // Changes whether the lobby accepts joins without altering its public or private
                // type.
                GalaxyInstance.Matchmaking().SetLobbyJoinable(id, joinable);
            }
            catch (GalaxyInstance.Error except)
            {
                DebugTools.Warn("SetJoinable: " + except.ToString(), DebugTools.Categories.SteamAPI);
            }
        }

        public static void SubmitLeave(LobbyId lobbyid)
        {
            CheckLobbyId(lobbyid);

            // The tracker is not removed here; removal waits for the _OnLobbyLeft callback.
            LobbyUserTracker tracker = GetLobbyUserTracker(lobbyid.Native);

            try
            {
                if(tracker != null)
                {
                    tracker.LeaveLobby(lobbyid.Native);
                }
                else
                {
                    GalaxyInstance.Matchmaking().LeaveLobby(lobbyid.Native);
                }
            }
            catch(GalaxyInstance.Error except)
            {
                DebugTools.Warn("SubmitLeave: " + except.ToString(), DebugTools.Categories.SteamAPI);
            }
        }
        #endregion


        #region Galaxy callbacks

        private static void _OnLobbyList(uint lobbyCount, bool ioFailure)
        {
            // Galaxy's count arrives as uint and is cast once so it can size the list and bound
            // the loop.
            int numLobbies = (int)lobbyCount;

            List<LobbyId> list = new List<LobbyId>(numLobbies);

            for(int i = 0; i < numLobbies; ++i)
            {
                GalaxyID id = GalaxyInstance.Matchmaking().GetLobbyByIndex((uint)i);

                // Lobby data is requested asynchronously, so it may not be present yet when
                // listeners receive the id list below.
                GalaxyInstance.Matchmaking().RequestLobbyData(id);

                LobbyId lobbyid = new LobbyId(id.ToUint64());

                list.Add(lobbyid);
            }

            foreach(IPlatformMatchmakingListener listener in _listeners)
            {
                // Each listener gets the same list in Galaxy's index order.
                listener.HandleLobbyList(list, true, "");
            }
        }

        private static void _OnLobbyCreated(GalaxyID lobbyID, LobbyCreateResult _result)
        {
            LobbyId lobbyid = new LobbyId(lobbyID.ToUint64());

            int result = (int)_result;
            string resultStr = _result.ToString();

            foreach(IPlatformMatchmakingListener listener in _listeners)
            {
                // Listeners see success only for LOBBY_CREATE_RESULT_SUCCESS, and the Galaxy enum
                // name goes along as the message.
                listener.HandleLobbyCreated(lobbyid, _result == LobbyCreateResult.LOBBY_CREATE_RESULT_SUCCESS, resultStr);
            }
        }

        private static void _OnLobbyLeft(GalaxyID lobbyID, bool ioFailure)
        {
            // Cleanup runs first, so the tracker and active-lobby entry are gone before the match
            // check below.
            LobbyUserTracker tracker = GetLobbyUserTracker(lobbyID);
            if (tracker != null)
            {
                m_lobbyUserTrackers.Remove(tracker);
            }

            m_activeLobbies.Remove(lobbyID);
            UpdateRichPresence();

            // Forces a local end match result in the event the user closes the app or disconnects
            CustomLobbyController controller = LobbyManager.Use.CustomLobbyController;
            CustomLobbyModel model = LobbyManager.Use.CustomLobbyModel;
            ArenaMatchmakingModel arenamm = LobbyManager.Use.ArenaMatchmakingModel;
            // A local loss is recorded only when all three models exist, the match is online and
            // in progress, and the arena model's current lobby is this one. For example, leaving
            // an unrelated lobby mid-match records nothing.
            if (controller != null && model != null && arenamm != null && controller.IsOnlineMatch && model.GameInProgress && arenamm.CurrentLobby == new LobbyId(lobbyID.ToUint64()))
            {
                DebugTools.Warn("Leaving lobby and registering Loss. " + lobbyID.ToUint64().ToString(), DebugTools.Categories.ArenaEvents);
                controller.EndMatchLocally(GameResult.WinState.LOSE);
            }
        }

        private static void _OnLobbyEntered(GalaxyID lobbyID, LobbyEnterResult _result)
        {
            // Given id, returned by create or list
            LobbyId lobbyid = new LobbyId(lobbyID.ToUint64());

            LobbyEnteredResponse result;
            string resultStr = string.Empty;

            // Cleared before the result is examined, so a failed entry leaves no current lobby
            // even if one was set earlier.
            m_currentLobby = new GalaxyID();
            if (_result == LobbyEnterResult.LOBBY_ENTER_RESULT_SUCCESS)
            {
                m_currentLobby = lobbyID;   // (client)
                result = LobbyEnteredResponse.Success;
            }
            else if(_result == LobbyEnterResult.LOBBY_ENTER_RESULT_LOBBY_DOES_NOT_EXIST)
            {
                result = LobbyEnteredResponse.LobbyDoesNotExist;
            }
            else if(_result == LobbyEnterResult.LOBBY_ENTER_RESULT_LOBBY_IS_FULL)
            {
                result = LobbyEnteredResponse.LobbyFull;
            }
            else
            {
                result = LobbyEnteredResponse.ErrorCatchAll;
            }

            // Not sure how this could happen, but it sometimes makes it this far with
            // a failure code otherwise. The impact of this edge condition is severe and
            // we don't want to take the whole game offline because of it.
            try
            {
                // This check runs after the mapping, so it can turn even a successful entry into
                // ErrorCatchAll when the id is invalid or checking it throws.
                if(lobbyid.Native.IsValid() == false)
                {
                    result = LobbyEnteredResponse.ErrorCatchAll;
                }
            }
            catch(System.Exception)
            {
                result = LobbyEnteredResponse.ErrorCatchAll;
            }

            // The ErrorCatchAll text is replaced by a formatted failure message that includes the
            // raw Galaxy enum name.
            resultStr = Localization.Get(result);
            if(result == LobbyEnteredResponse.ErrorCatchAll)
            {
                resultStr = Localization.Format(LocString.SNI_MatchEntryFailure, _result.ToString());
            }

            // Each listener gets the entry result followed by a data-updated notice, so data reads
            // can happen right after entry.
            foreach(IPlatformMatchmakingListener listener in _listeners)
            {
                listener.HandleLobbyEntered(lobbyid, result, resultStr);
                listener.HandleLobbyDataUpdated(lobbyid, true, "");
            }

            // Branches on the raw Galaxy result rather than the mapped one: failure drops the
            // tracker, and success records the lobby as active.
            if (_result != LobbyEnterResult.LOBBY_ENTER_RESULT_SUCCESS)
            {
                LobbyUserTracker tracker = GetLobbyUserTracker(lobbyID);
                if (tracker != null)
                {
                    m_lobbyUserTrackers.Remove(tracker);
                }
            }
            else
            {
                m_activeLobbies.Add(lobbyID);
                UpdateRichPresence();
            }
        }

        private static void UpdateRichPresence()
		{
		}
        
        private static void _OnLobbyDataUpdated(GalaxyID lobbyID, GalaxyID memberID)
        {
            LobbyId lobbyid = new LobbyId(lobbyID.ToUint64());
            int success = 1;
            string resultStr = "";

            foreach(IPlatformMatchmakingListener listener in _listeners)
            {
                // Each Galaxy data update is forwarded as a success with an empty message, and
                // memberID is not passed on.
                listener.HandleLobbyDataUpdated(lobbyid, success == 1, resultStr);
            }
        }

        private static void _OnLobbyChatMessage(GalaxyID lobbyID, GalaxyID senderID, uint messageID, uint messageLength)
        {
            LobbyId lobbyid = new LobbyId(lobbyID.ToUint64());
            NetPlayerId speakerid = NetPlayerId.Online(senderID.ToUint64());

            // The text is read from Galaxy here, inside the callback, using the message id and
            // length Galaxy supplied.
            string message = DecodeText(lobbyID, messageID, messageLength);

            foreach(IPlatformMatchmakingListener listener in _listeners)
            {
                listener.HandleLobbyChatMessage(lobbyid, speakerid, message);
            }
        }

        private static void _OnLobbyChatUpdate(GalaxyID lobbyID, GalaxyID memberID, LobbyMemberStateChange memberStateChange)
        {
            LobbyId lobbyid = new LobbyId(lobbyID.ToUint64());
            NetPlayerId playerid = NetPlayerId.Online(memberID.ToUint64());
            // Stays Null for any Galaxy value not listed below; that value is logged and still
            // forwarded to listeners.
            LobbyMemberStateChangeType mstc = LobbyMemberStateChangeType.Null;

            switch(memberStateChange)
            {
                case LobbyMemberStateChange.LOBBY_MEMBER_STATE_CHANGED_ENTERED:
                    mstc = LobbyMemberStateChangeType.Entered;
                    break;
                case LobbyMemberStateChange.LOBBY_MEMBER_STATE_CHANGED_LEFT:
                    mstc = LobbyMemberStateChangeType.Left;
                    break;
                case LobbyMemberStateChange.LOBBY_MEMBER_STATE_CHANGED_DISCONNECTED:
                    mstc = LobbyMemberStateChangeType.Disconnected;
                    break;
                case LobbyMemberStateChange.LOBBY_MEMBER_STATE_CHANGED_KICKED:
                    mstc = LobbyMemberStateChangeType.Kicked;
                    break;
                case LobbyMemberStateChange.LOBBY_MEMBER_STATE_CHANGED_BANNED:
                    mstc = LobbyMemberStateChangeType.Banned;
                    break;
                default:
                    DebugTools.Write("Unhandled enum value '{0}'.", memberStateChange, DebugTools.Categories.SteamAPI, DebugTools.Importance.WARNING);
                    break;
            }

            // Each listener gets the member change followed by a data-updated notice for the same
            // lobby.
            foreach(IPlatformMatchmakingListener listener in _listeners)
            {
                listener.HandleLobbyMemberStateChange(lobbyid, playerid, mstc);
                listener.HandleLobbyDataUpdated(lobbyid, true, "");
            }
        }

        private static void _OnLobbyInvite(GalaxyID userID, string connectionString)
        {
            LobbyId inviterid = new LobbyId(0ul);
        }

        private static void JoinGame(string connectionString)
        {
            LobbyId lobbyid = default(LobbyId);

            string connect_string = "+connect_lobby ";

            // Expects "+connect_lobby " followed by a decimal id; for example, "+connect_lobby
            // 123" yields lobby 123. A null string throws at StartsWith.
            if(connectionString.StartsWith(connect_string) && connectionString.Length > connect_string.Length)
            {
                string lobbyid_str = connectionString.Substring(connect_string.Length);

                ulong parsedLobbyId = 0;
                // If the prefix is missing or the rest is not a ulong, lobbyid stays
                // default(LobbyId).
                if(ulong.TryParse(lobbyid_str, out parsedLobbyId))
                {
                    lobbyid = new LobbyId(parsedLobbyId);
                }
            }

            // GameInviteAccepted runs only when IsValid accepts the resulting id.
            if(lobbyid.IsValid())
            {
                GameWrapper.GameInviteAccepted(lobbyid);
            }
        }

        /// <summary>
        /// Galaxy join requests share JoinGame with the Steamworks rich-presence path.
        /// </summary>
        private static void _OnGameJoinRequested(GalaxyID userID, string connectionString)
        {
            JoinGame(connectionString);
        }

        private static string DecodeText(GalaxyID lobbyID, uint messageId, uint messageSize)
        {
            // The buffer is sized to the length reported in the chat-message callback, and Galaxy
            // fills it in GetLobbyMessage below.
            byte[] msgbuffer = new byte[messageSize];
            GalaxyID userId = new GalaxyID();
            
            uint retval = 0;
            retval = GalaxyInstance.Matchmaking().GetLobbyMessage(lobbyID, messageId, ref userId, ref msgbuffer, messageSize);

            // The bytes are read as UTF-8, and trailing NUL padding is trimmed; for example,
            // "gg\0" becomes "gg".
            string decodedString = System.Text.Encoding.UTF8.GetString(msgbuffer);
            decodedString = decodedString.TrimEnd('\0');
            string[] words = decodedString.Split(',');

            return decodedString;
        }
        #endregion


        #region Listener management
        /// <summary>
        /// Null until Init runs, and every callback loops over this list to notify listeners.
        /// </summary>
        private static List<IPlatformMatchmakingListener> _listeners;

        public static void Init()
        {
            // A second call throws InvalidOperationException, so the Galaxy listeners and callback
            // in _Init are created only once.
            if(_listeners != null)
            {
                throw new InvalidOperationException();
            }

            // The list is assigned before _Init, so the listener list already exists when the
            // Galaxy listeners are created.
            _listeners = new List<IPlatformMatchmakingListener>();

            _Init();
        }

        public static void RegisterListener(IPlatformMatchmakingListener listener)
        {
            lock(_listeners)
            {
                // List.Add accepts duplicates, so a listener registered twice receives each event
                // twice.
                _listeners.Add(listener);
            }
        }

        public static void UnregisterListener(IPlatformMatchmakingListener listener)
        {
            lock(_listeners)
            {
                // Removes only the first occurrence, so a listener registered twice needs two
                // calls to stop all events.
                _listeners.Remove(listener);
            }
        }
        #endregion

        #region Update
        /// <summary>
        /// Should be called every tick to pump PlatformMatchmaking.
        /// </summary>
        public static void Update()
        {
            _Update();
        }
        #endregion

        public static bool IsCheater(PlayerId id)
        {
            bool result = false;
            // The result starts false and is set by _IsCheater from the player's network handle.
            _IsCheater(id, ref result);
            return result;
        }
        
        /// <summary>
        /// Region numbers stored and compared under the REGION key; for example, Europe maps to 2.
        /// SouthAmerica and any unlisted value both map to 0, so they match each other in a Near
        /// search.
        /// </summary>
        public static int GetRegionInt(OptionsData.NetworkOptions.Regions r)
        {
            switch (r)
            {
                case OptionsData.NetworkOptions.Regions.SouthAmerica:
                    return 0;
                case OptionsData.NetworkOptions.Regions.NorthAmerica:
                    return 1;
                case OptionsData.NetworkOptions.Regions.Europe:
                    return 2;
                case OptionsData.NetworkOptions.Regions.Africa:
                    return 3;
                case OptionsData.NetworkOptions.Regions.Asia:
                    return 4;
                case OptionsData.NetworkOptions.Regions.Oceania:
                    return 5;
                default:
                    return 0;
            }
        }

        #region Platform Layer Methods
        private static void _Init()
        {
            // Each factory wraps one handler in a Galaxy listener object, kept in a field so it
            // stays referenced.
            m_lobbyListListener = GalaxyUtils.CreateLobbyListListener(_OnLobbyList);
            m_lobbyCreatedListener = GalaxyUtils.CreateLobbyCreatedListener(_OnLobbyCreated);
            m_gameJoinRequestedListener = GalaxyUtils.CreateGameJoinRequestedListener(_OnGameJoinRequested);
            m_gameInvitationReceivedListener = GalaxyUtils.CreateGameInvitationReceivedListener(_OnLobbyInvite);
            m_lobbyLeftListener = GalaxyUtils.CreateLobbyLeftListener(_OnLobbyLeft);

            // These lists must exist before any create, join or lookup call, since those calls use
            // them without null checks.
            m_lobbyUserTrackers = new List<LobbyUserTracker>();

            m_activeLobbies = new List<GalaxyID>();
            
            // The false argument registers this Steamworks callback as a client callback, not a
            // game-server one.
            m_steamRichPresenceJoinRequested = new Steamworks.Callback<Steamworks.GameRichPresenceJoinRequested_t>(_OnSteamRichPresenceJoinRequested, false);
        }

        private static void _Update()
        {
            
        }

        private static void _IsCheater(PlayerId id, ref bool isCheater)
        {
            // Reset first, so the caller's value is overwritten. It becomes true only when the
            // handle exactly equals one of the two constants below.
            isCheater = false;

            // hardcoded cheaters to be added as needed -- in a big way for tournaments
            if(id.NetId.Handle == 76561198407309785UL || id.NetId.Handle == 76561198000222206UL)
            {
                isCheater = true;
            }
        }
        #endregion
    }
}
