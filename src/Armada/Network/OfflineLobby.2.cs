/*
 * Runs a lobby entirely in-process for offline play, keeping lobby-wide and per-player settings as
 * text in keyed tables. Each Set call writes a value and raises a dirty flag. The next Update then
 * builds a LobbyInfo snapshot and fires EventLobbyDataUpdate with the old and new snapshots.
 * Request calls store nothing themselves: they fire EventPlayerRequest and leave the write to a
 * listener. Start must run before any Set or Get call, because it creates the tables those calls
 * use. CreateCustomLobby seeds the first player and fires the created and entered events.
 */
using ArmadaData;
using ArmadaData.Core;
using ArmadaData.Entities;
using ArmadaDebug;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Armada.Network
{
    public class OfflineLobby : LobbyInterface
    {
        /// <summary>
        /// Nil until CreateCustomLobby assigns an id; LeaveLobby checks this id's validity to
        /// decide whether there is anything to leave.
        /// </summary>
        private LobbyId _lobbyId = LobbyId.Nil;
        /// <summary>
        /// Reset to Nil by Stop together with the lobby id.
        /// </summary>
        private NetPlayerId _lobbyOwnerId = NetPlayerId.Nil;
        /// <summary>
        /// Created by Start and replaced by LeaveLobby; every Set and Get helper reads it, so calls
        /// made before Start have no table to use.
        /// </summary>
        private LobbyData _lobbyData;
        /// <summary>
        /// Each write sets this flag, and Update clears it, so any number of writes between frames
        /// produce a single update event.
        /// </summary>
        private bool _lobbyDataDirty = false;
        /// <summary>
        /// Last snapshot that was published; it goes out as OldInfo in the next update, and
        /// GetNumMembers and GetMaxMembers read from it.
        /// </summary>
        private LobbyInfo _oldLobbyInfo;
        /// <summary>
        /// Copied from the match options in CreateCustomLobby and exposed through IsModTest.
        /// </summary>
        private bool _isModTest = false;

        //-----------------------------------------------------------------------------
        // LobbyInterface setup.
        //-----------------------------------------------------------------------------
        #region LobbyInterface setup
        private class LobbyDataTable : Table
        {
            /// <summary>
            /// Lobby-wide table, indexed by LobbyHashKeys, that holds values as strings.
            /// </summary>
            public LobbyDataTable() { }
        }
        /// <summary>
        /// Per-player table of string values, tagged with the player it belongs to.
        /// </summary>
        private class PlayerData : Table
        {
            public PlayerId Id;

            public PlayerData(PlayerId pid)
            {
                Id = pid;
            }
        }
        /// <summary>
        /// Maps each player id to its table; GetCurrentLobbyInfo builds its player list by
        /// enumerating this map.
        /// </summary>
        private class PlayerDatabase : Dictionary<PlayerId, PlayerData> { }

        /// <summary>
        /// Groups the lobby-wide table and the per-player tables so that LeaveLobby and Start can
        /// reset both by replacing one object.
        /// </summary>
        private class LobbyData
        {
            public LobbyDataTable Data;
            public PlayerDatabase Players;
            
            /// <summary>
            /// Each thread has its own builder, reused across ToString calls; ToString clears it
            /// after reading so the next call starts empty.
            /// </summary>
            [ThreadStatic]
            private static StringBuilder _sb = new StringBuilder();

            public LobbyData()
            {
                Data = new LobbyDataTable();
                Players = new PlayerDatabase();
            }

            /// <summary>
            /// Dumps only the lobby-wide table, sorted by key, with keys padded into a column; the
            /// per-player tables are not included.
            /// </summary>
            public override string ToString()
            {
                var sb = _sb;
                sb.AppendLine("LobbyData=");
                sb.AppendLine("{");

                // Copied into a list and sorted so the output order is stable whatever the table's
                // internal order.
                var kvps = Data._dict.ToList();
                kvps.Sort((a, b) => a.Key.CompareTo(b.Key));
                int len = 0;
                if (kvps.Count > 0)
                {
                    // Width of the longest key name; it stays 0 when the table is empty.
                    len = kvps.Max(a => a.Key.ToString().Length);
                }
                int align = 4;
                // Padding example: a longest key of 8 characters becomes 9, 9 % 4 is 1, so len
                // becomes 10; a 13-character key becomes 14, then 16.
                len += 1;

                int mod = len % align;
                if (mod > 0)
                    len += mod;
                // Composite format such as "{0,-10}" that left-aligns the key in a field of that
                // width.
                string row = "{0,-" + len + "}";
                string colon = ": ";

                // The separator ": " is 2 long and 2 % 4 is 2, so two spaces are appended, giving
                // ":   ".
                int colonlen = colon.Length;
                mod = colonlen % align;
                for (int i = 0; i < mod; ++i)
                    colon += " ";

                sb.AppendLine();
                sb.AppendLine("    Data=");
                sb.AppendLine("    {");

                foreach(var kvp in kvps)
                {
                    // Each row is indented eight spaces and ends with "\n", not AppendLine.
                    sb.AppendFormat("        " + row + colon + "{1}\n", kvp.Key,
                        kvp.Value.QuoteIfEmpty());
                }

                sb.AppendLine("    }");
                sb.AppendLine("}");

                // The text is read before Clear so the shared builder is empty for the next call.
                string str = sb.ToString();
                sb.Clear();
                return str;
            }
        }
        #endregion // LobbyInterface setup

        /// <summary>
        /// Nil when no lobby has been created, or after Stop or LeaveLobby.
        /// </summary>
        public override LobbyId GetLobbyId()
        {
            return _lobbyId;
        }

        /// <summary>
        /// Offline play has no lobby search, so there is nothing to cancel.
        /// </summary>
        public override void CancelLobbySearch()
        {
        }

        /// <summary>
        /// Returns an empty description for any id, since there are no other lobbies to describe.
        /// </summary>
        public override LobbyDescription GetLobbyDescription(LobbyId lobbyId)
        {
            return new LobbyDescription();
        }

        /// <summary>
        /// Capabilities offline: bots, observers and backing out of deck selection are allowed;
        /// invites and private lobbies are not.
        /// </summary>
        public override bool SupportsPrivateLobbies { get { return false; } }
        public override bool CanInvite { get { return false; } }
        public override bool SupportsBots { get { return true; } }
        public override bool SupportsInvites { get { return false; } }
        public override bool SupportsObservers { get { return true; } }
        public override bool CanBackOutOfDeckSelection { get { return true; } }
        public override bool IsOnlineGame { get { return false; } }
        public override bool IsModTest { get {return _isModTest; } }

        /// <summary>
        /// Holds no lobby state yet; Start creates the tables.
        /// </summary>
        public OfflineLobby(GameWrapper game) :
            base(game)
        {
        }

        /// <summary>
        /// Every player in this lobby is local, so this machine always owns it.
        /// </summary>
        public override bool IsLocalOwner()
        {
            return true;
        }

        //-----------------------------------------------------------------------------
        // Controls lobby state.
        //-----------------------------------------------------------------------------

        public override void Start()
        {
            // Discards any earlier settings by replacing both tables.
            _lobbyData = new LobbyData();
        }

        public override void Stop()
        {
            // Resets the id and owner but leaves the tables as they are; Start replaces them.
            _lobbyId = LobbyId.Nil;
            _lobbyOwnerId = NetPlayerId.Nil;
        }

        public override void CreateCustomLobby(PlayerId pid, MatchOptions options)
        {
            // The created event fires before any player data exists and before the lobby id is
            // set.
            EventLobbyCreated.FireEvent(this, new EventArgsLobbyCreated());


            EventArgsLobbyEntered args = new EventArgsLobbyEntered();
            args.PlayerEnterParams = new Dictionary<LobbyHashKeys, object>();
            // Snapshot built from whatever is stored at this point, before the SetPlayerData calls
            // below, so the creating player is added to it by hand.
            LobbyInfo info = GetCurrentLobbyInfo();
            args.InitialLobbyInfo = info;
            PlayerInfo pinfo = new PlayerInfo();
            pinfo.Id = pid;
            pinfo.Id.Name = pid.Name;
            pinfo.NetworkType = NetworkTypes.Local;
            pinfo.Faction = OptionsData.Active.Player.ActiveFaction;
            pinfo.Flag = FlagData.GetIndex(OptionsData.Active.Other.ActiveFlag.Data);
            pinfo.Owner = true;
            pinfo.IsSecondary = false;
            pinfo.MachinePrimaryPlayerId = NetPlayerId.Nil;
            pinfo.PlayerSlot = LobbyPlayerSlot.First;
            // The player must be added here because the snapshot above was taken before this
            // player's entries were written.
            info.Players.Add(pinfo);
            
            // These match options reach listeners only through the entered event; nothing here
            // writes them into the lobby-wide table.
            args.LobbyEnterParams = new Dictionary<LobbyHashKeys, object>
            {
                { LobbyHashKeys.WORLD_SOURCE, (int)options.World.Source },
                { LobbyHashKeys.WORLD_ID, options.World.Id },
                { LobbyHashKeys.LOBBY_TYPE, (int)options.LobbyType },

                { LobbyHashKeys.GAME_TYPE, (int)(byte)options.World.TeamConfig },
                { LobbyHashKeys.WORLD_RANDOM_SEED, options.WorldSeed },
                { LobbyHashKeys.DECK_SIZE, options.World.DeckSize },
                { LobbyHashKeys.SHOW_WORLD_IN_UI, options.ShowWorldInUi },
                { LobbyHashKeys.VERSION_HASH, GameWrapper.VersionHash }
            };
            // Writes the same values into the player's table so that later snapshots include this
            // player; PLAYER_EXISTS true is what GetCurrentLobbyInfo filters on. Each call sets
            // the dirty flag, so the next Update publishes the change.
            SetPlayerData(pid, LobbyHashKeys.FACTION, OptionsData.Active.Player.ActiveFaction);
            SetPlayerData(pid, LobbyHashKeys.FLAG, FlagData.GetIndex(OptionsData.Active.Other.ActiveFlag.Data));
            SetPlayerData(pid, LobbyHashKeys.PLAYER_EXISTS, true);
            SetPlayerData(pid, LobbyHashKeys.PLAYER_SLOT, LobbyPlayerSlot.First);
            SetPlayerData(pid, LobbyHashKeys.PLAYER_STATE, PlayerLobbyState.None);
            SetPlayerData(pid, LobbyHashKeys.IS_BOT, false);
            // Fixed id for the offline lobby; LeaveLobby checks this id's validity before tearing
            // the lobby down.
            _lobbyId = new LobbyId(42);
            _isModTest = options.IsModTest;

            // Fired last, after the id and player data are set, so handlers that query the lobby
            // see them.
            EventLobbyEntered.FireEvent(this, args);
        }

        //-----------------------------------------------------------------------------
        // Update: Implements LobbyInterface; updates lobby state.
        //-----------------------------------------------------------------------------
        public override void Update(float dt)
        {
            // dt is not used; the only work is publishing pending writes as one update.
            if (_lobbyDataDirty)
            {
                _lobbyDataDirty = false;
                var info = GetCurrentLobbyInfo();
                EventLobbyDataUpdate.FireEvent(this, new EventArgsLobbyDataChanged() { NewInfo = info, OldInfo = _oldLobbyInfo });
                // This snapshot becomes OldInfo for the next update.
                _oldLobbyInfo = info;
            }
        }

        //-----------------------------------------------------------------------------
        // SetJoinable: Implements LobbyInterface; changes the lobby join state.
        //-----------------------------------------------------------------------------
        public override void SetJoinable(bool joinable)
        {
        }

        //-----------------------------------------------------------------------------
        // SendChatMessage: Implements LobbyInterface; when the game requests
        //  that a chat message be sent, this will fire off an EventLobbyChatMessage
        //  to notify any parties listening for new chat messages.
        //-----------------------------------------------------------------------------
        public override void SendChatMessage(int gamepadIndex, string message, bool encoded)
        {
            // A user requested that we send a message to the lobby chat.
            //  For offline testing it is better to loopback the message as if it
            //  had been recieved by the lobby, so that we can see how it interacts
            //  with gameplay.
            if (encoded)
            {
                // Only encoded messages are looped back; a plain message fires no event. The
                // decode splits the text into chat type, team and body, and overwrites message
                // with the body.
                ReactionChat.ChatType chatType; int team;
                ReactionChat.DecodeChatMessage(message, out chatType,
                    out team, out message);

                // First create the parameters to be used in the event.
                MessageArgs args = new MessageArgs();
                // The sender is always the active local player's identity; gamepadIndex does not
                // choose it.
                args.Id = PlayerGroup.Active.LocalPlayer.Identity;
                args.Message = message;
                args.Type = chatType;
                args.Team = team;
                EventLobbyChatMessage.FireEvent(this,
                    args);
            }
        }

        //-----------------------------------------------------------------------------
        // RequestSetData: Implements LobbyInterface; called from core game logic 
        //  (i.e., Lobby code). Informs the lobby system that we want to set the
        //  given lobby setting to the specified value. This call does not have the
        //  immediate result of setting the key/value pair; instead, its value
        //  will be set when we receive the EventLobbyDataUpdate event at which
        //  point we know it has been set system-wide.
        //-----------------------------------------------------------------------------
        public override void RequestSetData(LobbyHashKeys key, object value)
        {
            // A null player marks this as a lobby-wide request rather than a per-player one.
            RequestArgs args = new RequestArgs(
                null, // EPlayerID not needed.
                key,
                value
            );

            EventPlayerRequest.FireEvent(this,
                args
                );
        }

        //-----------------------------------------------------------------------------
        // RequestSetData: Implements LobbyInterface; called from core game logic 
        //  (i.e., Lobby code). Informs the lobby system that we want to set the
        //  given player setting to the specified value. This call does not have the
        //  immediate result of setting the key/value pair; instead, its value
        //  will be set when we receive the EventLobbyDataUpdate event at which
        //  point we know it has been set system-wide.
        //
        //  Params:
        //      player: The player we are setting the data for
        //      key: The key/value pair of the data we are setting
        //      value: The value for the key.
        //-----------------------------------------------------------------------------
        public override void RequestSetPlayerData(PlayerId player,
            LobbyHashKeys key,
            string value)
        {
            // An example request is:
            // LobbyKey.Team -> player's new team
            RequestArgs args = new RequestArgs(
                player,
                key,
                value
            );

            // The string value is passed through unchanged.
            EventPlayerRequest.FireEvent(this, args);
        }

        public override void RequestSetPlayerData<T>(PlayerId player, LobbyHashKeys key, T value)
        {
            // value must be non-null, because GetType is called on it.
            Type itemType = value.GetType();
            if (itemType.IsEnum)
            {
                // An example request is:
                // EnumDescription.Team -> player's new team
                RequestArgs args = new RequestArgs(
                    player,
                    key,
                    (int)Convert.ChangeType(value, typeof(int), CultureInfo.InvariantCulture)
                );

                EventPlayerRequest.FireEvent(this, args);
            }
            else
            {
                // Other values become invariant-culture text, so 1.5 is sent as "1.5" even where
                // the current culture uses a decimal comma.
                RequestArgs args = new RequestArgs(
                    player,
                    key,
                    Convert.ChangeType(value, typeof(string), CultureInfo.InvariantCulture).ToString()
                );

                EventPlayerRequest.FireEvent(this, args);
            }
        }

        public override void RequestSetData(List<KeyValuePair<LobbyHashKeys, object>> args)
        {
            // The whole list travels in one event, so a listener can apply every lobby-wide change
            // together.
            RequestArgs rargs = new RequestArgs(
                null, // EPlayerID not needed.
                args
            );

            EventPlayerRequest.FireEvent(this, rargs);
        }

        /// <summary>
        /// value must be non-null, because GetType is called on it.
        /// </summary>
        public override void SetData<T>(LobbyHashKeys key, T value)
        {
            Type itemType = value.GetType();
            if (itemType.IsEnum)
            {
                // An enum member with underlying value 2 is stored as "2". The argument is a
                // string, so the call goes to the string overload.
                SetData(key,
                    ((int)Convert.ChangeType(value, typeof(int), CultureInfo.InvariantCulture)).ToString()
                );
            }
            else
            {
                SetData(key,
                    Convert.ChangeType(value, typeof(string), CultureInfo.InvariantCulture).ToString()
                );
            }
        }

        public override void SetData(LobbyHashKeys key, int value)
        {
            // Formatted with the invariant culture so that GetDataInt can parse the value back.
            _lobbyData.Data[key] = value.ToString(CultureInfo.InvariantCulture);
            _lobbyDataDirty = true;
        }

        public override void SetData(LobbyHashKeys key, string value)
        {
            _lobbyData.Data[key] = value;
            _lobbyDataDirty = true;
        }

        public override void SetData(LobbyHashKeys key, object value)
        {
            // Uses plain ToString, with no culture argument, unlike the int overload.
            _lobbyData.Data[key] = value.ToString();
            _lobbyDataDirty = true;
        }

        public override void RequestSetPlayerData(PlayerId pid, LobbyHashKeys key, object value)
        {
            // Skips the request when the stored text already equals value. The stored value is a
            // string, so only a string argument can match: an int 3 against a stored "3" still
            // fires a request.
            if (_lobbyData.Players.ContainsKey(pid) && _lobbyData.Players[pid][key].Equals(value))
                return;

            EventPlayerRequest.FireEvent(this,
                new RequestArgs(
                    pid,
                    key,
                    value
                    )
                );
        }

        public override void RequestSetPlayerData(PlayerId pid,
            List<KeyValuePair<LobbyHashKeys, object>> args)
        {
            // Sends all of a player's changes in one event.
            EventPlayerRequest.FireEvent(this,
                new RequestArgs(
                    pid,
                    args
                    )
                );
        }

        public override void SetPlayerData(PlayerId pid,
            LobbyHashKeys key,
            object value)
        {
            PlayerData data = null;
            // The player's table is created on first write and reused after that.
            if (!_lobbyData.Players.TryGetValue(pid, out data))
            {
                _lobbyData.
                    Players[pid] =
                    data =
                    new PlayerData(pid);
            }
            // Every value is stored as its ToString text.
            data[key] = value.ToString();
            _lobbyDataDirty = true;
        }

        public override void SetPlayerData<T>(PlayerId pid,
            LobbyHashKeys key,
            T value)
        {
            // value must be non-null, because GetType is called on it.
            Type itemType = value.GetType();
            if (itemType.IsEnum)
            {
                // Enums are stored as their underlying int in text form, for example
                // PlayerLobbyState.None is stored as its numeric value.
                SetPlayerData(pid, key,
                    ((int)Convert.ChangeType(value, typeof(int), CultureInfo.InvariantCulture)).ToString()
                );
            }
            else
            {
                // Non-enums are stored as ToString text, so true becomes "True", which
                // Boolean.TryParse reads back in GetPlayerDataBool.
                SetPlayerData(pid, key, value.ToString());
            }
        }

        public override void SetPlayerData(PlayerId pid, LobbyHashKeys key, string value)
        {
            PlayerData data = null;
            if (!_lobbyData.Players.TryGetValue(pid, out data))
            {
                _lobbyData.
                    Players[pid] =
                    data =
                    new PlayerData(pid);
            }
            // Stored as given, without any conversion.
            data[key] = value;
            _lobbyDataDirty = true;
        }

        public override void SetPlayerData(PlayerId pid,
            List<KeyValuePair<LobbyHashKeys, object>> args)
        {
            PlayerData data = null;
            if (!_lobbyData.Players.TryGetValue(pid, out data))
            {
                _lobbyData.
                    Players[pid] =
                    data =
                    new PlayerData(pid);
            }
            // An empty list still creates the player's table and sets the dirty flag.
            foreach (var kvp in args)
            {
                data[kvp.Key] = kvp.Value.ToString();
            }
            _lobbyDataDirty = true;
        }

        public override void RemovePlayerData(PlayerId pid)
        {
            // The dirty flag is set only if the player was actually present.
            bool didRemove = _lobbyData.Players.Remove(pid);
            if (didRemove)
            {
                _lobbyDataDirty = true;
            }
        }

        public override int GetNumMembers()
        {
            // Counts players in the last published snapshot; writes made since then are not seen
            // until Update or OnPlayerJoined publishes again.
            return _oldLobbyInfo.Players.Count;
        }

        public override int GetMaxMembers()
        {
            // Map slot count of the world in the last published snapshot.
            return _oldLobbyInfo.WorldDescription.NumMapSlots();
        }

        /// <summary>
        /// There are no remote lobbies to list or join offline.
        /// </summary>
        public override void RequestGameLobbies(FilterMatchOptions filters)
        {
        }

        public override void JoinLobby(LobbyId lobbyId)
        {
        }

        public override void SignalGameEnd(int winningTeam)
        {
            // Fires at once with Error set to 0; the lobby state is left unchanged.
            var args = new EventArgsGameEnded();
            args.winner = winningTeam;
            args.Error = 0;
            EventGameEnded.FireEvent(this, args);
        }

        //-----------------------------------------------------------------------------
        // LeaveLobby: Implements LobbyInterface
        //
        // Called by game code to inform the lobby system that we want to void our
        // membership within a lobby.
        //-----------------------------------------------------------------------------
        public override void LeaveLobby(LobbyId? lid = null)
        {
            DebugTools.Write("SNI: Leave Lobby ({0})", _lobbyId,
                DebugTools.Categories.NetworkInterfaceLayer, DebugTools.Importance.WARNING);
            // The argument is overwritten, so this always leaves the current lobby whatever id is
            // passed.
            lid = _lobbyId;
            if (!lid.Value.IsValid())    // lobby id is valid if its a non-zero address.
            {
                return; // when launching the game from the editor without joining a multiplayer match first, this happens.
            }
            // Clears the id, the snapshot and both tables, so a later CreateCustomLobby starts
            // from empty data without another Start.
            _lobbyId = LobbyId.Nil;
            _oldLobbyInfo = default(LobbyInfo);
            _lobbyData = new LobbyData();

            // The event carries the id of the lobby just left, which was captured before _lobbyId
            // was cleared.
            EventLobbyLeft.FireEvent(this, new EventArgsLobbyLeft(lid.Value, "You left the lobby."));

            // The mod check runs after the left event, so listeners see the lobby gone before any
            // mod is unloaded.
            if (!DataSet.Active.GetModInfo().ModPath.Equals(""))
            {
                DebugTools.Write("Leaving Lobby --> Unloading Mod.",
                    DebugTools.Categories.CustomLobbyEvents, DebugTools.Importance.VERBOSE);
                SessionIO.LoadMod("");
            }
        }

        public override void InviteFriend()
        {
        }

        public override void SetAccessibility(MatchAccessibility accessibility)
        {
        }

        //-----------------------------------------------------------------------------
        // OnPlayerJoined: Internal function for declaring when a player joined a lobby.
        //-----------------------------------------------------------------------------
        public void OnPlayerJoined(PlayerInfo info)
        {

            // Let the lobby system know a player has joined.
            EventPlayerJoined.FireEvent(this, new PlayerInfoArgs(info));

            // Send a data update so any logic that refreshes UI based on lobby data can update itself.
            // (i.e., AddBot AI in Lobby code).
            var newInfo = GetCurrentLobbyInfo();
            // Publishes at once instead of waiting for Update. The dirty flag stays set, so the
            // next Update sends a second update whose OldInfo is this snapshot.
            EventLobbyDataUpdate.FireEvent(this,
                new EventArgsLobbyDataChanged() { NewInfo = newInfo, OldInfo = _oldLobbyInfo });
            _oldLobbyInfo = newInfo;
        }

        public LobbyInfo GetCurrentLobbyInfo()
        {
            // Builds a fresh snapshot entirely from the tables, using a default for every key that
            // is missing or cannot be parsed. The dirty flag is never touched here.
            LobbyInfo info = new LobbyInfo();
            info.WorldRandomSeed = GetDataString(LobbyHashKeys.WORLD_RANDOM_SEED, "");
            info.SessionRandomSeed = GetDataInt(LobbyHashKeys.SESSION_RANDOM_SEED, 0);
            info.ShowMapInUi = GetDataBool(LobbyHashKeys.SHOW_WORLD_IN_UI, false);
            info.DesyncCheckInterval = GetDataInt(LobbyHashKeys.DESYNC_CHECK_INTERVAL, OptionsData.Active.Other.DesyncCheckInterval);
            info.PlayerSlotsAvailable = GetDataInt(LobbyHashKeys.PLAYER_SLOTS_AVAILABLE, 0);
            info.Name = GetDataString(LobbyHashKeys.NAME, "");
            info.VersionHash = GetDataString(LobbyHashKeys.VERSION_HASH, "");
            // Stored as an int and narrowed through byte to the enum.
            info.MatchProgress = (MatchProgress)(byte)GetDataInt(LobbyHashKeys.MATCH_PROGRESS, 0);
            info.LobbyType = (LobbyType)GetDataInt(LobbyHashKeys.LOBBY_TYPE, 2);
            
            // The source value chooses how the world description is built. Generate builds one
            // from the id, seed and deck size; Worskhop loads the session; any other value looks
            // the id up in SessionIO.Worlds.
            ulong worldId = GetDataULong(LobbyHashKeys.WORLD_ID, 0);
            var sessionSource = (SessionDescription.SessionSource)GetDataInt(LobbyHashKeys.SESSION_SOURCE, 0);
            if (sessionSource == SessionDescription.SessionSource.Generate)
            {
                info.WorldDescription = new SessionDescription(worldId,
                    info.WorldRandomSeed,
                    GetDataInt(LobbyHashKeys.DECK_SIZE, 6)
                    );
            }
            else if (sessionSource == SessionDescription.SessionSource.Worskhop)
            {
                // need to load the session to get the description.
                var ses = SessionIO.LoadWorkshop(worldId, GameRules.Usage.Game);
                // If the workshop session does not load, an empty description is used, and the
                // lobby's own fields are still filled in below.
                if (ses == null)
                {
                    info.WorldDescription = new SessionDescription();
                }
                else
                {
                    info.WorldDescription = ses.Description;
                }
                // Written after loading, so the lobby's id, deck size and team config override
                // whatever the loaded description held.
                info.WorldDescription.Source = SessionDescription.SessionSource.Worskhop;
                info.WorldDescription.Id = worldId;
                info.WorldDescription.DeckSize = GetDataInt(LobbyHashKeys.DECK_SIZE, 6);
                info.WorldDescription.TeamConfig = (WorldGenData.TeamConfig)(byte)GetDataInt(LobbyHashKeys.GAME_TYPE,
                    (int)WorldGenData.TeamConfig.FFA);
            }
            else
            {
                info.WorldDescription = SessionIO.Worlds[worldId];
            }
            info.Players = new List<PlayerInfo>();
            
            NetPlayerId owner = NetPlayerId.Nil;
            // The first existing player met while enumerating becomes owner; each later player is
            // marked secondary and points at the owner's NetId.
            foreach (var kvp in _lobbyData.Players)
            {
                var pid = kvp.Key;
                // Skips tables without PLAYER_EXISTS true, such as tables created as a side effect
                // of the int or string getters. The ids come from the map itself, so those getters
                // never add to it during this loop.
                if (!GetPlayerDataBool(pid, LobbyHashKeys.PLAYER_EXISTS, false)) continue;// no longer active.
                var pinfo = GetPlayerInfo(pid);
                if (info.Players.Count == 0)
                {
                    pinfo.Owner = true;
                    owner = pid.NetId;
                }
                else
                {
                    pinfo.IsSecondary = true;
                    pinfo.MachinePrimaryPlayerId = owner;
                }
                info.Players.Add(pinfo);
            }

            return info;
        }

        private PlayerInfo GetPlayerInfo(PlayerId pid)
        {
            PlayerInfo info = new PlayerInfo();
            info.Id = pid;
            // A player with no stored state reads as ChoosingCommander; one with no slot reads as
            // None.
            info.State = (PlayerLobbyState)(byte)GetPlayerDataEnum(pid,
                LobbyHashKeys.PLAYER_STATE, PlayerLobbyState.ChoosingCommander);
            info.PlayerSlot = (LobbyPlayerSlot)GetPlayerDataEnum(pid,
                LobbyHashKeys.PLAYER_SLOT, LobbyPlayerSlot.None);
            info.PlayerType = (PlayerType)(byte)GetPlayerDataEnum(pid,
                LobbyHashKeys.PLAYER_TYPE, PlayerType.Player);
            // Network type comes only from IS_BOT: Bot when it parses as true, otherwise Local.
            info.NetworkType = GetPlayerDataBool(pid, LobbyHashKeys.IS_BOT, false) ?
                NetworkTypes.Bot : NetworkTypes.Local;
            info.Faction = GetPlayerDataInt(pid,
                LobbyHashKeys.FACTION, -1);
            info.Team = GetPlayerDataInt(pid,
                LobbyHashKeys.PLAYER_TEAM, 0);
            info.Flag = GetPlayerDataInt(pid,
                LobbyHashKeys.FLAG, 0);
            info.Deck = GetPlayerDeck(pid);
            info.Personality = GetPlayerDataInt(pid,
                LobbyHashKeys.PERSONALITY, 0);
            return info;
        }

        /// <summary>
        /// PLAYER_DECK holds comma-separated card indices and at most the first 10 are read.
        /// Example: "3,x,-1" gives card 0 from index 3, cards 1 and 2 null, and positions 3 to 9
        /// left as the new DeckData has them.
        /// </summary>
        private DeckData GetPlayerDeck(PlayerId pid)
        {
            DeckData deck = new DeckData();
            string dstr = GetPlayerDataString(pid, LobbyHashKeys.PLAYER_DECK, "");
            // A missing deck yields one empty field, which fails to parse, so only card 0 is set,
            // to null.
            string[] cardstrs = dstr.Split(',');
            for (int i = 0; i < System.Math.Min(cardstrs.Length, 10); ++i)
            {
                StructureData sdata = null;
                int index = -1;
                if (System.Int32.TryParse(cardstrs[i], out index))
                {
                    if (index >= 0)
                    {
                        sdata = StructureData.GetDeckItem(index);
                    }
                }
                deck.SetCard(i, sdata);
            }
            return deck;
        }

        private bool GetPlayerDataBool(PlayerId pid, LobbyHashKeys key, bool defaultVal)
        {
            // Unlike the int and string getters, this one does not create a table for an unknown
            // player.
            if (!_lobbyData.Players.ContainsKey(pid)) return defaultVal;
            var pdata = _lobbyData.Players[pid];
            if (!pdata.Contains(key))
                return defaultVal;
            string str = pdata[key];
            bool val;
            bool success = System.Boolean.TryParse(str, out val);
            return success ? val : defaultVal;
        }

        private int GetPlayerDataEnum<E>(PlayerId pid, LobbyHashKeys key, E defaultVal)
            where E : struct, IConvertible
        {
            // The enum default is converted to its int value; callers cast the int result back to
            // the enum.
            return GetPlayerDataInt(pid, key,
                Convert.ToInt32(defaultVal, CultureInfo.InvariantCulture));
        }

        private int GetPlayerDataInt(PlayerId pid, LobbyHashKeys key, int defaultVal)
        {
            if (!_lobbyData.Players.ContainsKey(pid))
            {
                // Side effect: an unknown player gets an empty table. It has no PLAYER_EXISTS
                // entry, so snapshots skip it, and the dirty flag is not set.
                _lobbyData.Players.Add(pid, new PlayerData(pid));
            }
            var pdata = _lobbyData.Players[pid];
            if (!pdata.Contains(key))
                return defaultVal;
            string str = pdata[key];
            int val;
            bool success = System.Int32.TryParse(str, out val);
            return success ? val : defaultVal;
        }

        private string GetPlayerDataString(PlayerId pid, LobbyHashKeys key, string defaultVal)
        {
            if (!_lobbyData.Players.ContainsKey(pid))
            {
                _lobbyData.Players.Add(pid, new PlayerData(pid));
            }
            var pdata = _lobbyData.Players[pid];
            if (!pdata.Contains(key))
                return defaultVal;
            string str = pdata[key];
            // The chained conditional evaluates to the stored string, or to defaultVal when the
            // stored value is null.
            return str == null ? defaultVal : str == null ? str.ToString() : str ?? defaultVal;
        }

        private bool GetDataBool(LobbyHashKeys key, bool defaultVal)
        {
            // Lobby-wide getters share one rule: a missing key or text that fails to parse yields
            // defaultVal, so a stored "abc" reads as the default int.
            if (!_lobbyData.Data.Contains(key))
                return defaultVal;
            string str = _lobbyData.Data[key];
            bool val;
            bool success = System.Boolean.TryParse(str, out val);
            return success ? val : defaultVal;
        }

        private int GetDataInt(LobbyHashKeys key, int defaultVal)
        {
            if (!_lobbyData.Data.Contains(key))
                return defaultVal;
            string str = _lobbyData.Data[key];
            int val;
            bool success = System.Int32.TryParse(str, out val);
            return success ? val : defaultVal;
        }

        private ulong GetDataULong(LobbyHashKeys key, ulong defaultVal)
        {
            if (!_lobbyData.Data.Contains(key))
                return defaultVal;
            string str = _lobbyData.Data[key];
            ulong val;
            bool success = System.UInt64.TryParse(str, out val);
            return success ? val : defaultVal;
        }

        private string GetDataString(LobbyHashKeys key, string defaultVal)
        {
            if (!_lobbyData.Data.Contains(key))
                return defaultVal;
            // Returns the stored text as it is, even when it is null.
            return _lobbyData.Data[key];
        }

        public override PlayerId AddBot(int faction, int team, int personality,
            LobbyPlayerSlot playerSlot
            )
        {
            var info = GetCurrentLobbyInfo();
            int slot = 5;
            // Picks the first Slot value from 5 upward that no listed player uses: with bots at 5
            // and 6, the new bot gets 7. Only players with PLAYER_EXISTS true are listed, so slots
            // of removed players can be reused.
            while (info.Players.Any(p => p.Id.Slot == slot))
            {
                ++slot;
            }
            
            PlayerInfo pinfo = new PlayerInfo();
            var pid = PlayerId.Bot(slot);
            // The bot shares the NetId of the primary local player.
            pid.NetId = Party.PrimaryLocalPlayer.NetId;
            pinfo.Id = pid;
            pinfo.NetworkType = NetworkTypes.Bot;
            pinfo.Faction = faction;
            pinfo.Team = team;
            pinfo.Flag = 0;
            pinfo.PlayerSlot = playerSlot;
            pinfo.Personality = personality;
            pinfo.State = PlayerLobbyState.ChoosingCommander;

            // add to lobby info's player info
            PlayerData data = null;
            // A table already present for this id is reused, and its keys are overwritten below.
            if (!_lobbyData.Players.TryGetValue(pid, out data))
            {
                _lobbyData.
                    Players[pid] =
                    data =
                    new PlayerData(pid);
            }
            data[LobbyHashKeys.FACTION] = pinfo.Faction.ToString();
            data[LobbyHashKeys.PLAYER_TEAM] = pinfo.Team.ToString();
            data[LobbyHashKeys.FLAG] = pinfo.Flag.ToString();
            // Later snapshots read the state from here, so they show None rather than the
            // ChoosingCommander carried in the joined event's info.
            data[LobbyHashKeys.PLAYER_STATE] = ((int)PlayerLobbyState.None).ToString();
            data[LobbyHashKeys.PLAYER_TYPE] = ((int)PlayerType.Bot).ToString();
            data[LobbyHashKeys.PLAYER_SLOT] = ((int)playerSlot).ToString();
            data[LobbyHashKeys.PLAYER_EXISTS] = bool.TrueString;
            data[LobbyHashKeys.PERSONALITY] = personality.ToString();
            data[LobbyHashKeys.IS_BOT] = bool.TrueString;
            // The deck is serialised from the PlayerInfo built above, which never assigns one
            // here.
            data[LobbyHashKeys.PLAYER_DECK] = ConvertToArgs(pinfo.Deck);
            
            _lobbyDataDirty = true;
            // Publishes an update at once; the dirty flag set above causes another one on the next
            // Update.
            OnPlayerJoined(pinfo);
            return pid;
        }

        public PlayerInfo AddLocalPlayer(PlayerId pid)
        {
            // Only faction, flag, existence and the bot flag are stored, so snapshots show this
            // player with slot None, team 0 and state ChoosingCommander until those keys are set.
            PlayerInfo pinfo = new PlayerInfo();
            pinfo.Id = pid;
            pinfo.Id.Name = pid.Name;
            pinfo.NetworkType = NetworkTypes.Local;
            pinfo.Faction = OptionsData.Active.Player.ActiveFaction;
            pinfo.Flag = FlagData.GetIndex(OptionsData.Active.Other.ActiveFlag.Data);

            // add to lobby info's player info
            PlayerData data = null;
            if (!_lobbyData.Players.TryGetValue(pid, out data))
            {
                _lobbyData.
                    Players[pid] =
                    data =
                    new PlayerData(pid);
            }
            data[LobbyHashKeys.FACTION] = pinfo.Faction.ToString();
            data[LobbyHashKeys.FLAG] = pinfo.Flag.ToString();
            data[LobbyHashKeys.PLAYER_EXISTS] = bool.TrueString;
            data[LobbyHashKeys.IS_BOT] = bool.FalseString;
            
            _lobbyDataDirty = true;
            OnPlayerJoined(pinfo);
            return pinfo;
        }

        public override void PrintLobbyData()
        {
            // Prints a freshly built snapshot rather than the raw key dump that LobbyData.ToString
            // produces.
            Console.WriteLine(GetCurrentLobbyInfo().ToString());
        }
    }
}
