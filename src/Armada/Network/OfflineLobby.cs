/*
 * Runs a lobby entirely on the local machine: lobby settings and each player's settings are held
 * as text in two in-memory key/value tables, and lobby events are raised directly rather than sent
 * over a network. The Request methods raise EventPlayerRequest instead of writing, while SetData
 * and SetPlayerData write the tables and mark them dirty. Update turns a dirty state into one
 * EventLobbyDataUpdate. That event carries a LobbyInfo rebuilt by GetCurrentLobbyInfo, which
 * parses the text back with per-key defaults, plus the previous snapshot. Start must run before
 * any read or write because it creates the tables; CreateCustomLobby, AddLocalPlayer and AddBot
 * then fill them, and LeaveLobby discards them.
 */
using System;
using ArmadaData;
using System.Collections.Generic;
using ArmadaDebug;
using ArmadaData.Core;
using ArmadaData.Entities;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Armada.Network
{
    public class OfflineLobby : LobbyInterface
    {
        /// <summary>
        /// Capability flags read by callers: no invites or private lobbies, but bots, observers and
        /// backing out of deck selection are allowed.
        /// </summary>
        public override bool SupportsPrivateLobbies => false;
        public override bool CanInvite => false;
        public override bool SupportsBots => true;
        public override bool SupportsInvites => false;
        public override bool SupportsObservers => true;
        public override bool CanBackOutOfDeckSelection => true;
        public override bool IsOnlineGame => false;
        /// <summary>
        /// Taken from the MatchOptions given to CreateCustomLobby and false until then; Stop and
        /// LeaveLobby leave it as it is.
        /// </summary>
        public override bool IsModTest => _isModTest;

        private LobbyData _lobbyData;
        /// <summary>
        /// Set by every table write; Update clears it and raises a single data-update event, so
        /// several writes in one frame produce one event.
        /// </summary>
        private bool _lobbyDataDirty;
        /// <summary>
        /// Last LobbyInfo handed out as NewInfo, passed as OldInfo on the next update.
        /// GetNumMembers and GetMaxMembers read this snapshot rather than the tables, so they
        /// reflect writes only after Update or OnPlayerJoined has run.
        /// </summary>
        private LobbyInfo _oldLobbyInfo;

        private bool _isModTest;

        /// <summary>
        /// Set in CreateCustomLobby and reset by Stop and LeaveLobby; LeaveLobby calls IsValid on
        /// it to decide whether there is anything to leave.
        /// </summary>
        private LobbyId _lobbyId = LobbyId.Nil;
        private NetPlayerId _lobbyOwnerId = NetPlayerId.Nil;

        
        
        #region CONSTRUCTOR/DESTRUCTOR

        public OfflineLobby(GameWrapper game) : base(game)
        {

        }
        #endregion

        /// <summary>
        /// With no remote peers, the local machine is always reported as the owner.
        /// </summary>
        public override bool IsLocalOwner()
        {
            return true;
        }
        
        #region INTERFACE_PARENT_CALLS

        /// <summary>
        /// Creates the tables that every setter and getter dereferences, so it has to run before
        /// CreateCustomLobby or any data call. Calling it again drops all stored data without
        /// raising an event.
        /// </summary>
        public override void Start()
        {
            _lobbyData = new LobbyData();
        }

        /// <summary>
        /// Only the ids are cleared; the tables and _oldLobbyInfo stay until the next Start or
        /// LeaveLobby.
        /// </summary>
        public override void Stop()
        {
            _lobbyId = LobbyId.Nil;
            _lobbyOwnerId = NetPlayerId.Nil;
        }

        public override LobbyId GetLobbyId()
        {
            return _lobbyId;
        }

        public override void CancelLobbySearch()
        {

        }

        /// <summary>
        /// Returns a fresh empty description for any id, since there is no lobby list to look up.
        /// </summary>
        public override LobbyDescription GetLobbyDescription(LobbyId lobbyId)
        {
            return new LobbyDescription();
        }

        /// <summary>
        /// Raises EventLobbyCreated first and EventLobbyEntered last. The entered event comes after
        /// _lobbyId and _isModTest are set, so its handlers already see the new id and the mod-test
        /// flag.
        /// </summary>
        public override void CreateCustomLobby(PlayerId pid, MatchOptions options)
        {
            EventLobbyCreated.FireEvent(this, new EventArgsLobbyCreated());

            var plEvent = new EventArgsLobbyEntered();
            plEvent.PlayerEnterParams = new Dictionary<LobbyHashKeys, object>();
            // This snapshot is taken before the creator's keys are written below, so the creator
            // is appended to it by hand as owner in the first slot.
            plEvent.InitialLobbyInfo = this.GetCurrentLobbyInfo();

            var playerInfo = new PlayerInfo();
            playerInfo.Id = pid;
            playerInfo.Id.Name = pid.Name;
            playerInfo.NetworkType = NetworkTypes.Local;
            playerInfo.Faction = OptionsData.Active.Player.ActiveFaction;
            playerInfo.Flag = FlagData.GetIndex(OptionsData.Active.Other.ActiveFlag.Data);
            playerInfo.Owner = true;
            playerInfo.IsSecondary = false;
            playerInfo.MachinePrimaryPlayerId = NetPlayerId.Nil;
            playerInfo.PlayerSlot = LobbyPlayerSlot.First;
            plEvent.InitialLobbyInfo.Players.Add(playerInfo);

            // These lobby-level values travel only in the event; this method writes none of them
            // into the lobby table itself.
            plEvent.LobbyEnterParams = new Dictionary<LobbyHashKeys, object>
            {
                // Active Lobby Keys
                {LobbyHashKeys.SESSION_SOURCE, (int) options.World.Source},
                {LobbyHashKeys.WORLD_ID, options.World.Id},
                {LobbyHashKeys.LOBBY_TYPE, (int) options.LobbyType},
                {LobbyHashKeys.GAME_TYPE, (int) options.World.TeamConfig},
                {LobbyHashKeys.WORLD_RANDOM_SEED, options.WorldSeed},
                {LobbyHashKeys.DECK_SIZE, options.World.DeckSize},
                {LobbyHashKeys.SHOW_WORLD_IN_UI, options.ShowWorldInUi},
                {LobbyHashKeys.VERSION_HASH, GameWrapper.VersionHash},
            };

            // The generic SetPlayerData stores an enum as its integer text, so
            // LobbyPlayerSlot.First becomes its number. A bool is stored as "True" or "False".
            // These are the forms the GetPlayerData readers parse back.
            SetPlayerData(pid, LobbyHashKeys.FACTION, OptionsData.Active.Player.ActiveFaction);
            SetPlayerData(pid, LobbyHashKeys.FLAG, FlagData.GetIndex(OptionsData.Active.Other.ActiveFlag.Data));
            SetPlayerData(pid, LobbyHashKeys.PLAYER_EXISTS, true);
            SetPlayerData(pid, LobbyHashKeys.PLAYER_SLOT, LobbyPlayerSlot.First);
            SetPlayerData(pid, LobbyHashKeys.PLAYER_STATE, PlayerLobbyState.ChoosingCommander);
            SetPlayerData(pid, LobbyHashKeys.IS_BOT, false);

            // LeaveLobby later checks this id with IsValid before tearing anything down.
            _lobbyId = new LobbyId(42);
            _isModTest = options.IsModTest;

            EventLobbyEntered.FireEvent(this, plEvent);
        }

        public override void Update(float dt)
        {
            // Clearing the flag before building the snapshot means a write made by a handler of
            // this event marks the lobby dirty again, and that write is reported on the next call.
            if(_lobbyDataDirty){
                _lobbyDataDirty = false;
                var info = GetCurrentLobbyInfo();
                EventLobbyDataUpdate.FireEvent(this, new EventArgsLobbyDataChanged()
                {
                    NewInfo = info,
                    OldInfo = _oldLobbyInfo,
                });
                _oldLobbyInfo = info;
            }
        }

        public override void SetJoinable(bool joinable)
        {

        }

        public override void SendChatMessage(int gamepadIndex, string message, bool encoded)
        {
            // Only encoded messages are decoded and echoed back as a chat event; with encoded
            // false nothing is raised. The sender is always the active local player.
            if (encoded)
            {
                ReactionChat.ChatType chatType;
                string msg;
                int team;
                ReactionChat.DecodeChatMessage(message, out chatType, out team, out msg);
                var args = new MessageArgs
                {
                    Id = PlayerGroup.Active.LocalPlayer.Identity,
                    Message = msg,
                    Type = chatType,
                    Team = team
                };
                EventLobbyChatMessage.FireEvent(this, args);
            }
        }
        /// <summary>
        /// Request methods do not touch the tables. They raise EventPlayerRequest for whatever
        /// applies lobby changes, and lobby-level requests carry a null player.
        /// </summary>
        public override void RequestSetData(LobbyHashKeys key, object value)
        {
            EventPlayerRequest.FireEvent(this, new RequestArgs(null, key, value));
        }

        

        public override void RequestSetPlayerData(PlayerId player, LobbyHashKeys key, string value)
        {
            EventPlayerRequest.FireEvent(this, new RequestArgs(player, key, value));
        }

        /// <summary>
        /// Enums are sent as their int value and everything else as invariant-culture text, so a
        /// float 1.5 travels as "1.5" whatever the user's locale.
        /// </summary>
        public override void RequestSetPlayerData<T>(PlayerId player, LobbyHashKeys key, T value)
        {
            Type type = value.GetType();
            if(type.IsEnum)
            {
                EventPlayerRequest.FireEvent(this, new RequestArgs(player, key, value.ToInt32(CultureInfo.InvariantCulture)));
            }
            else
            {
                EventPlayerRequest.FireEvent(this, new RequestArgs(player, key, value.ToString(CultureInfo.InvariantCulture)));
            }
            
        }

        public override void RequestSetData(List<KeyValuePair<LobbyHashKeys, object>> args)
        {
            EventPlayerRequest.FireEvent(this, new RequestArgs(null, args));
        }

        /// <summary>
        /// Uses the same conversion as the request form, but writes the result straight into the
        /// lobby table through the string overload; an enum becomes its number as text.
        /// </summary>
        public override void SetData<T>(LobbyHashKeys key, T value)
        {
            Type type = value.GetType();
            if (type.IsEnum)
            {
                SetData(key, value.ToInt32(CultureInfo.InvariantCulture).ToString());
            }
            else
            {
                SetData(key, value.ToString(CultureInfo.InvariantCulture));
            }
        }
        public override void SetData(LobbyHashKeys key, int value)
        {
            // Stored as invariant-culture text, the same form the generic overload writes for
            // numbers.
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
            // Plain ToString stores a bool as "True" or "False", which bool.TryParse in
            // GetDataBool accepts.
            _lobbyData.Data[key] = value.ToString();
            _lobbyDataDirty = true;
        }

        public override void RequestSetPlayerData(PlayerId pid, LobbyHashKeys key, object value)
        {
            // The early return skips only a request whose value Equals the stored entry. Entries
            // are stored as strings, so the skip can happen only when value is a string; other
            // values are always raised.
            if (_lobbyData.Players.ContainsKey(pid) && _lobbyData.Players[pid][key].Equals(value))
            {
                return;
            }
            EventPlayerRequest.FireEvent(this, new RequestArgs(pid, key, value));
        }

        public override void RequestSetPlayerData(PlayerId pid, List<KeyValuePair<LobbyHashKeys, object>> args)
        {
            EventPlayerRequest.FireEvent(this, new RequestArgs(pid, args));
        }

        /// <summary>
        /// The player's entry is created on the first write, so setting any key for an unknown id
        /// adds that player to the table. The entry shows up in GetCurrentLobbyInfo only once
        /// PLAYER_EXISTS parses as true.
        /// </summary>
        public override void SetPlayerData(PlayerId pid, LobbyHashKeys key, object value)
        {
            PlayerData data = null;
            if (!_lobbyData.Players.TryGetValue(pid, out data))
            {
                _lobbyData.Players[pid] = data = new PlayerData(pid);
            }
            data[key] = value.ToString();
            _lobbyDataDirty = true;
        }

        public override void SetPlayerData<T>(PlayerId pid, LobbyHashKeys key, T value)
        {
            // For example, PlayerLobbyState.ChoosingCommander is stored as its number, which
            // GetPlayerDataEnum reads back with int.TryParse.
            Type type = value.GetType();
            if (type.IsEnum)
            {
                SetPlayerData(pid, key, value.ToInt32(CultureInfo.InvariantCulture).ToString());
            }
            else
            {
                SetPlayerData(pid, key, value.ToString());
            }
        }

        public override void SetPlayerData(PlayerId pid, LobbyHashKeys key, string value)
        {
            PlayerData data = null;
            if (!_lobbyData.Players.TryGetValue(pid, out data))
            {
                _lobbyData.Players[pid] = data = new PlayerData(pid);
            }
            data[key] = value;
            _lobbyDataDirty = true;
        }

        /// <summary>
        /// All pairs go into one entry and the lobby is marked dirty once, so a batch yields a
        /// single update.
        /// </summary>
        public override void SetPlayerData(PlayerId pid, List<KeyValuePair<LobbyHashKeys, object>> args)
        {
            PlayerData data = null;
            if (!_lobbyData.Players.TryGetValue(pid, out data))
            {
                _lobbyData.Players[pid] = data = new PlayerData(pid);
            }
            foreach (var arg in args)
            {
                data[arg.Key] = arg.Value.ToString();
            }

            _lobbyDataDirty = true;
        }

        public override void RemovePlayerData(PlayerId pid)
        {
            // Only a real removal marks the lobby dirty; removing an unknown id raises nothing.
            if(_lobbyData.Players.Remove(pid)){
                _lobbyDataDirty = true;
            }
        }

        public override int GetNumMembers()
        {
            // Counts the players in the last snapshot, which lists only entries whose
            // PLAYER_EXISTS was true when it was built.
            return _oldLobbyInfo.Players.Count;
        }

        public override int GetMaxMembers()
        {
            // Capacity comes from the snapshot's world description, not from any stored lobby key.
            return _oldLobbyInfo.WorldDescription.NumMapSlots();
        }

        public override void RequestGameLobbies(FilterMatchOptions filters)
        {

        }

        public override void JoinLobby(LobbyId lobbyId)
        {

        }

        public override void SignalGameEnd(int winningTeam)
        {
            // Raised directly with Error 0 and the given team as winner.
            var endEvent = new EventArgsGameEnded();
            endEvent.winner = winningTeam;
            endEvent.Error = 0;
            EventGameEnded.FireEvent(this, endEvent);
        }

        public override void LeaveLobby(LobbyId? lid = null)
        {
            DebugTools.Write("SNI: Leave Lobby ({0})", _lobbyId, DebugTools.Categories.NetworkInterfaceLayer, DebugTools.Importance.WARNING);
            // Whatever id is passed, the current _lobbyId is the one left. State is reset before
            // EventLobbyLeft, so its handlers see an empty lobby. With no valid current lobby, the
            // method returns without raising anything.
            lid = _lobbyId;
            if (lid.Value.IsValid())
            {
                _lobbyId = LobbyId.Nil;
                _oldLobbyInfo = new LobbyInfo();
                _lobbyData = new LobbyData();

                EventLobbyLeft.FireEvent(this, new EventArgsLobbyLeft(lid.Value, "You left the lobby."));

                // Runs after EventLobbyLeft, so the mod change happens only after that event's
                // handlers have run.
                if (!DataSet.Active.GetModInfo().ModPath.Equals(""))
                {
                    DebugTools.Write("Leaving Lobby --> Unloading Mod.", DebugTools.Categories.CustomLobbyEvents, DebugTools.Importance.VERBOSE);
                    SessionIO.LoadMod("", null);
                }
            }
            else
            {
                return;
            }
        }

        public override void InviteFriend()
        {

        }

        public override void SetAccessibility(MatchAccessibility accessibility)
        {

        }
        #endregion

        /// <summary>
        /// Raises the joined event and then an immediate data update, refreshing _oldLobbyInfo, so
        /// callers see the new player without waiting for Update. The dirty flag is not cleared
        /// here, so the next Update raises one more update.
        /// </summary>
        public void OnPlayerJoined(PlayerInfo info)
        {
            this.EventPlayerJoined.FireEvent(this, new PlayerInfoArgs(info));
            var lobbyInfo = GetCurrentLobbyInfo();
            EventLobbyDataUpdate.FireEvent(this, new EventArgsLobbyDataChanged()
            {
                NewInfo = lobbyInfo,
                OldInfo = _oldLobbyInfo,
            });
            _oldLobbyInfo = lobbyInfo;
        }

        /// <summary>
        /// Rebuilds a full LobbyInfo from the text tables on every call. Each key falls back to its
        /// default when absent or unparsable, so an empty lobby yields a Random-source world with
        /// id 0 and no players.
        /// </summary>
        public LobbyInfo GetCurrentLobbyInfo()
        {
            LobbyInfo newInfo = new LobbyInfo();

            // Get Lobby Data
            newInfo.WorldRandomSeed = GetDataString(LobbyHashKeys.WORLD_RANDOM_SEED, "");
            newInfo.SessionRandomSeed = GetDataInt(LobbyHashKeys.SESSION_RANDOM_SEED, 0);
            newInfo.ShowMapInUi = GetDataBool(LobbyHashKeys.SHOW_WORLD_IN_UI, false);
            newInfo.DesyncCheckInterval = GetDataInt(LobbyHashKeys.DESYNC_CHECK_INTERVAL, OptionsData.Active.Other.DesyncCheckInterval);

            newInfo.PlayerSlotsAvailable = GetDataInt(LobbyHashKeys.PLAYER_SLOTS_AVAILABLE, 0);

            newInfo.Name = GetDataString(LobbyHashKeys.NAME, "");
            newInfo.VersionHash = GetDataString(LobbyHashKeys.VERSION_HASH, "");
            newInfo.MatchProgress = (MatchProgress)GetDataInt(LobbyHashKeys.MATCH_PROGRESS, (int)MatchProgress.MP_AwaitingMatchPartner);
            newInfo.LobbyType = (LobbyType)GetDataInt(LobbyHashKeys.LOBBY_TYPE, (int)LobbyType.Custom);

            ulong worldId = GetDataULong(LobbyHashKeys.WORLD_ID, 0);
            SessionDescription.SessionSource worldSource = (SessionDescription.SessionSource)GetDataInt(LobbyHashKeys.SESSION_SOURCE, (int)SessionDescription.SessionSource.Random);
            // A random world is rebuilt from id, seed and deck size. A workshop world is loaded
            // through SessionIO on every rebuild, falling back to an empty description when
            // loading returns null, and then takes the lobby's id, deck size and team config. Any
            // other source is looked up in SessionIO.Worlds by id.
            if (worldSource == SessionDescription.SessionSource.Random)
            {
                newInfo.WorldDescription = new SessionDescription(worldId, newInfo.WorldRandomSeed, GetDataInt(LobbyHashKeys.DECK_SIZE, Session.DEFAULT_DECK_SIZE));
            }
            else if (worldSource == SessionDescription.SessionSource.Worskhop)
            {
                var session = SessionIO.LoadWorkshop(worldId, GameRules.Usage.Game, false);
                if (session == null)
                {
                    newInfo.WorldDescription = new SessionDescription();
                }
                else
                {
                    newInfo.WorldDescription = session.Description;
                }
                newInfo.WorldDescription.Source = SessionDescription.SessionSource.Worskhop;
                newInfo.WorldDescription.Id = worldId;
                newInfo.WorldDescription.DeckSize = GetDataInt(LobbyHashKeys.DECK_SIZE, Session.DEFAULT_DECK_SIZE);
                newInfo.WorldDescription.TeamConfig = (WorldGenData.TeamConfig)GetDataInt(LobbyHashKeys.GAME_TYPE, (int)WorldGenData.TeamConfig.FFA_2P);
            }
            else
            {
                newInfo.WorldDescription = SessionIO.Worlds[worldId];
            }

            newInfo.Players = new List<PlayerInfo>();

            NetPlayerId lastFoundPlayer = NetPlayerId.Nil;
            // Only entries whose PLAYER_EXISTS parses as true are listed. The first one listed in
            // enumeration order is marked owner. Every later one is marked secondary, with that
            // first player's NetId as its machine primary.
            foreach (var pair in _lobbyData.Players)
            {
                PlayerId foundPid = pair.Key;
                bool playerExists = GetPlayerDataBool(foundPid, LobbyHashKeys.PLAYER_EXISTS, false);
                if (!playerExists)
                {
                    continue;
                }
                PlayerInfo info = GetPlayerInfo(foundPid);
                if(newInfo.Players.Count == 0)
                {
                    info.Owner = true;
                    lastFoundPlayer = foundPid.NetId;
                }
                else
                {
                    info.IsSecondary = true;
                    info.MachinePrimaryPlayerId = lastFoundPlayer;
                }

                newInfo.Players.Add(info);
            }

            return newInfo;
        }

        /// <summary>
        /// Missing keys take defaults. A player added by AddLocalPlayer, which writes no slot,
        /// state or team, comes out in slot None, choosing a commander, on team 0. IS_BOT stored as
        /// "True" makes NetworkType Bot.
        /// </summary>
        private PlayerInfo GetPlayerInfo(PlayerId pid)
        {
            return new PlayerInfo
            {
                Id = pid,
                State = (PlayerLobbyState)GetPlayerDataEnum(pid, LobbyHashKeys.PLAYER_STATE, PlayerLobbyState.ChoosingCommander),
                PlayerSlot = (LobbyPlayerSlot)GetPlayerDataEnum(pid, LobbyHashKeys.PLAYER_SLOT, LobbyPlayerSlot.None),
                PlayerType = (PlayerType)GetPlayerDataEnum(pid, LobbyHashKeys.PLAYER_TYPE, PlayerType.Player),
                NetworkType = GetPlayerDataBool(pid, LobbyHashKeys.IS_BOT, false) ? NetworkTypes.Bot : NetworkTypes.Local,
                Faction = GetPlayerDataInt(pid, LobbyHashKeys.FACTION, -1),
                Team = GetPlayerDataInt(pid, LobbyHashKeys.PLAYER_TEAM, 0),
                Flag = GetPlayerDataInt(pid, LobbyHashKeys.FLAG, 0),
                Deck = GetPlayerDeck(pid),
                Personality = GetPlayerDataInt(pid, LobbyHashKeys.PERSONALITY, 0),
            };
        }

        /// <summary>
        /// Reads a comma list of card indices, capped at MAX_DECK_SIZE entries. An entry that is
        /// not a number, or is negative, leaves a null card at that position: for "5,-1,x" slot 0
        /// gets deck item 5 and slots 1 and 2 get null. An absent key yields the empty string,
        /// which splits into one entry and so one null card.
        /// </summary>
        private DeckData GetPlayerDeck(PlayerId pid)
        {
            DeckData deck = new DeckData();
            string[] args = GetPlayerDataString(pid, LobbyHashKeys.PLAYER_DECK, "").Split(',');
            for (int i = 0; i < Math.Min(args.Length, Session.MAX_DECK_SIZE); i++)
            {
                StructureData card = null;
                int val;
                if (int.TryParse(args[i], out val) && val >= 0)
                {
                    card = StructureData.GetDeckItem(val);
                }
                deck.SetCard(i, card);
            }
            return deck;
        }


        /// <summary>
        /// Unlike the int and string readers, this one does not create an entry for an unknown
        /// player.
        /// </summary>
        private bool GetPlayerDataBool(PlayerId pid, LobbyHashKeys key, bool defaultVal)
        {
            if (!_lobbyData.Players.ContainsKey(pid))
            {
                return defaultVal;
            }
            var data = _lobbyData.Players[pid];
            if (!data.Contains(key))
            {
                return defaultVal;
            }

            bool val;

            if (!bool.TryParse(data[key], out val))
            {
                val = defaultVal;
            }

            return val;
        }

        private int GetPlayerDataEnum<E>(PlayerId pid, LobbyHashKeys key, E defaultVal) where E : struct, IConvertible
        {
            return GetPlayerDataInt(pid, key, defaultVal.ToInt32(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Reading for an unknown player inserts an empty entry; it has no PLAYER_EXISTS, so
        /// GetCurrentLobbyInfo still skips it. A stored "3" returns 3, while "abc" or a missing key
        /// returns defaultVal.
        /// </summary>
        private int GetPlayerDataInt(PlayerId pid, LobbyHashKeys key, int defaultVal)
        {
            if (!_lobbyData.Players.ContainsKey(pid))
            {
                _lobbyData.Players.Add(pid, new PlayerData(pid));
            }
            var data = _lobbyData.Players[pid];
            if (!data.Contains(key))
            {
                return defaultVal;
            }

            int val;

            if (!int.TryParse(data[key], out val))
            {
                val = defaultVal;
            }

            return val;
        }

        private string GetPlayerDataString(PlayerId pid, LobbyHashKeys key, string defaultVal)
        {
            if (!_lobbyData.Players.ContainsKey(pid))
            {
                _lobbyData.Players.Add(pid, new PlayerData(pid));
            }
            var data = _lobbyData.Players[pid];
            if (!data.Contains(key))
            {
                return defaultVal;
            }

            // A stored null gives defaultVal, so null comes back only when that default is itself
            // null.
            var sVal = (data[key] == null ? (object)defaultVal : data[key]);

            return (sVal == null ? null : sVal.ToString());
        }

        /// <summary>
        /// The lobby-level readers follow the same rule as the player ones: a missing key or
        /// unparsable text gives defaultVal, and nothing is inserted.
        /// </summary>
        private bool GetDataBool(LobbyHashKeys key, bool defaultVal)
        {
            if (!_lobbyData.Data.Contains(key))
            {
                return defaultVal;
            }

            bool val;

            if (!bool.TryParse(_lobbyData.Data[key], out val))
            {
                val = defaultVal;
            }

            return val;
        }

        private int GetDataInt(LobbyHashKeys key, int defaultVal)
        {
            if (!_lobbyData.Data.Contains(key))
            {
                return defaultVal;
            }

            int val;

            if (!int.TryParse(_lobbyData.Data[key], out val))
            {
                val = defaultVal;
            }

            return val;
        }

        private ulong GetDataULong(LobbyHashKeys key, ulong defaultVal)
        {
            if (!_lobbyData.Data.Contains(key))
            {
                return defaultVal;
            }

            ulong val;

            if (!ulong.TryParse(_lobbyData.Data[key], out val))
            {
                val = defaultVal;
            }

            return val;
        }

        private string GetDataString(LobbyHashKeys key, string defaultVal)
        {
            if (!_lobbyData.Data.Contains(key))
            {
                return defaultVal;
            }
            return _lobbyData.Data[key];
        }
        #region BOTS

        public override PlayerId AddBot(int faction, int team, int personality, LobbyPlayerSlot playerSlot)
        {
            // Takes the lowest free slot number from BOT_PLAYER_OFFSET upward among listed
            // players. With the offset and offset+1 taken, the bot gets offset+2; entries without
            // PLAYER_EXISTS do not count as taken.
            LobbyInfo info = GetCurrentLobbyInfo();
            int slot = PlayerId.BOT_PLAYER_OFFSET;
            while (info.Players.Any(p => p.Id.Slot == slot))
            {
                slot++;
            }

            var newPlayer = new PlayerInfo();
            var pId = PlayerId.Bot(slot);
            // Gives the bot the NetId of this machine's primary local player.
            pId.NetId = Party.PrimaryLocalPlayer.NetId;
            newPlayer.Id = pId;
            newPlayer.NetworkType = NetworkTypes.Bot;
            newPlayer.Faction = faction;
            newPlayer.Team = team;
            newPlayer.Flag = 0;
            newPlayer.PlayerSlot = playerSlot;
            newPlayer.Personality = personality;
            newPlayer.State = PlayerLobbyState.ChoosingCommander;

            // Keys are written straight into the entry rather than through SetPlayerData, so the
            // dirty flag is set by hand below.
            PlayerData data = null;
            if (!_lobbyData.Players.TryGetValue(pId, out data))
            {
                _lobbyData.Players[pId] = data = new PlayerData(pId);
            }

            data[LobbyHashKeys.FACTION] = newPlayer.Faction.ToString();
            data[LobbyHashKeys.PLAYER_TEAM] = newPlayer.Team.ToString();
            data[LobbyHashKeys.FLAG] = newPlayer.Flag.ToString();
            // Bots are stored as PlayerType.Player; it is IS_BOT that makes GetPlayerInfo report
            // them as NetworkTypes.Bot.
            data[LobbyHashKeys.PLAYER_TYPE] = ((int)PlayerType.Player).ToString();
            // The bot starts choosing its commander, as the joined event says, so the lobby steps it
            // to Ready and gives it its random army there.
            data[LobbyHashKeys.PLAYER_STATE] = ((int)newPlayer.State).ToString();
            data[LobbyHashKeys.PLAYER_SLOT] = ((int)playerSlot).ToString();
            data[LobbyHashKeys.PLAYER_EXISTS] = true.ToString();
            data[LobbyHashKeys.PERSONALITY] = personality.ToString();
            data[LobbyHashKeys.IS_BOT] = true.ToString();
            data[LobbyHashKeys.PLAYER_DECK] = LobbyInterface.ConvertToArgs(newPlayer.Deck);

            _lobbyDataDirty = true;

            OnPlayerJoined(newPlayer);

            return pId;
        }
        #endregion

        /// <summary>
        /// Writes only faction, flag, existence and the bot flag, so the other keys fall back to
        /// GetPlayerInfo's defaults. Owner is not set on the returned info; GetCurrentLobbyInfo
        /// marks the first listed entry instead.
        /// </summary>
        public PlayerInfo AddLocalPlayer(PlayerId pid)
        {
            var playerInfo = new PlayerInfo();
            playerInfo.Id = pid;
            playerInfo.Id.Name = pid.Name;
            playerInfo.NetworkType = NetworkTypes.Local;
            playerInfo.Faction = OptionsData.Active.Player.ActiveFaction;
            playerInfo.Flag = FlagData.GetIndex(OptionsData.Active.Other.ActiveFlag.Data);

            PlayerData data = null;
            if (!_lobbyData.Players.TryGetValue(pid, out data))
            {
                _lobbyData.Players[pid] = data = new PlayerData(pid);
            }

            data[LobbyHashKeys.FACTION] = playerInfo.Faction.ToString();
            data[LobbyHashKeys.FLAG] = playerInfo.Flag.ToString();
            data[LobbyHashKeys.PLAYER_EXISTS] = true.ToString();
            data[LobbyHashKeys.IS_BOT] = false.ToString();

            _lobbyDataDirty = true;

            OnPlayerJoined(playerInfo);
            return playerInfo;
        }

        /// <summary>
        /// Prints the rebuilt LobbyInfo, not the raw tables that LobbyData.ToString formats.
        /// </summary>
        public override void PrintLobbyData()
        {
            Console.WriteLine(GetCurrentLobbyInfo().ToString());
        }

        #region LobbyData
        private class LobbyDataTable : Table
        {
            public LobbyDataTable()
            {
            }
        }

        /// <summary>
        /// One player's key/value text, tagged with the id it belongs to.
        /// </summary>
        private class PlayerData : Table
        {
            public PlayerId Id;
            public PlayerData(PlayerId pid)
            {
                this.Id = pid;
            }
        }

        private class PlayerDatabase : Dictionary<PlayerId, PlayerData>
        {
            public PlayerDatabase()
            {
            }
        }

        /// <summary>
        /// Holds the two tables the lobby reads and writes: lobby-wide keys in Data and per-player
        /// keys in Players.
        /// </summary>
        private class LobbyData
        {
            /// <summary>
            /// A [ThreadStatic] initializer runs only on the first thread that touches the type, so
            /// other threads see null here, and ToString allocates a builder in that case.
            /// </summary>
            [ThreadStatic] private static StringBuilder _sb = new StringBuilder();

            public LobbyDataTable Data;
            public PlayerDatabase Players;

            public LobbyData()
            {
                Data = new LobbyDataTable();
                Players = new PlayerDatabase();
            }

            /// <summary>
            /// Prints only the lobby-level table, with keys sorted by their enum order, in aligned
            /// columns.
            /// </summary>
            public override string ToString()
            {
                StringBuilder res = _sb ?? (_sb = new StringBuilder());
                res.AppendLine("LobbyData=");
                res.AppendLine("{");
                var sortedList = Data._dict.ToList();
                sortedList.Sort((a, b) => a.Key.CompareTo(b.Key));
                int maxKeyLength = 0;
                if (sortedList.Count > 0)
                {
                    maxKeyLength = sortedList.Max(a => a.Key.ToString().Length);
                }

                // Worked example: a longest key of 10 characters gives 11 and remainder 3, so keys
                // are padded to 14. ": " has length 2 and remainder 2, so two spaces are added and
                // the separator becomes four characters.
                int tabSize = 4; //Tab size to match.
                int totalKeyLength = maxKeyLength + 1;
                int remainder = totalKeyLength % tabSize;
                if (remainder > 0)
                {
                    totalKeyLength += remainder;
                }

                var leftAlign = "{0," + "-" + totalKeyLength + "}";

                string preAppendString = ": ";
                remainder = preAppendString.Length % tabSize;
                for (int i = 0; i < remainder; i++)
                {
                    preAppendString += " ";
                }
                res.AppendLine();
                res.AppendLine("    Data=");
                res.AppendLine("    {");
                foreach (var pair in sortedList)
                {
                    res.AppendFormat("        " + leftAlign + preAppendString + "{1}\n", pair.Key, pair.Value.QuoteIfEmpty());
                }
                res.AppendLine("    }");
                
                res.AppendLine("}");
                string final = res.ToString();
                // Clearing after copying the text leaves the shared builder empty for the next
                // call on this thread.
                res.Clear();

                return final;
            }
        }
        #endregion
    }
}
