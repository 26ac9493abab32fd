// Stand-in for the GOG Galaxy SDK's matchmaking (lobbies). Lobbies live in this process: the
// local user creates, lists, joins and leaves them, sets lobby and member data and sends lobby
// messages; every result reaches the listeners from GalaxyInstance.ProcessData.
using System;
using System.Collections.Generic;
using System.Text;

namespace Galaxy.Api
{
    public enum LobbyType
    {
        LOBBY_TYPE_PRIVATE,
        LOBBY_TYPE_PUBLIC,
    }

    public enum LobbyTopologyType
    {
        LOBBY_TOPOLOGY_TYPE_FCM_HOST_MIGRATION,
    }

    public enum LobbyComparisonType
    {
        LOBBY_COMPARISON_TYPE_EQUAL,
        LOBBY_COMPARISON_TYPE_GREATER,
        LOBBY_COMPARISON_TYPE_GREATER_OR_EQUAL,
        LOBBY_COMPARISON_TYPE_LOWER_OR_EQUAL,
    }

    public enum LobbyCreateResult
    {
        LOBBY_CREATE_RESULT_SUCCESS,
    }

    /// <summary>The game spells success two ways; both names stand for one value.</summary>
    public enum LobbyEnterResult
    {
        LOBBY_ENTER_RESULT_SUCCESS,
        LOBBY_ENTER_RESULT_LOBBY_DOES_NOT_EXIST,
        LOBBY_ENTER_RESULT_LOBBY_IS_FULL,
        LOBBY_ENTER_RESULT_ERROR,
        LOBBY_ENTER_SUCCESS = LOBBY_ENTER_RESULT_SUCCESS,
    }

    /// <summary>The game spells "entered" two ways; both names stand for one value.</summary>
    public enum LobbyMemberStateChange
    {
        LOBBY_MEMBER_STATE_CHANGED_ENTERED,
        LOBBY_MEMBER_STATE_CHANGED_LEFT,
        LOBBY_MEMBER_STATE_CHANGED_DISCONNECTED,
        LOBBY_MEMBER_STATE_CHANGED_KICKED,
        LOBBY_MEMBER_STATE_CHANGED_BANNED,
        LOBBY_MEMBER_STATE_CHANGE_ENTERED = LOBBY_MEMBER_STATE_CHANGED_ENTERED,
    }

    public class IMatchmaking
    {
        class Lobby
        {
            public GalaxyID Id;
            public LobbyType Type;
            public bool Joinable;
            public uint MaxMembers;
            public GalaxyID Owner;
            public readonly List<GalaxyID> Members = new List<GalaxyID>();
            public readonly Dictionary<string, string> Data = new Dictionary<string, string>();
            public readonly Dictionary<GalaxyID, Dictionary<string, string>> MemberData = new Dictionary<GalaxyID, Dictionary<string, string>>();
            public readonly List<KeyValuePair<GalaxyID, byte[]>> Messages = new List<KeyValuePair<GalaxyID, byte[]>>();
        }

        class Filter
        {
            public string Key;
            public string Text;
            public int Number;
            public bool Numerical;
            public LobbyComparisonType Comparison;
        }

        readonly Dictionary<GalaxyID, Lobby> _lobbies = new Dictionary<GalaxyID, Lobby>();
        readonly List<Filter> _filters = new List<Filter>();
        List<GalaxyID> _lobbyList = new List<GalaxyID>();
        ulong _lastLobbyNumber;

        internal IMatchmaking()
        {
        }

        static GalaxyID Self()
        {
            return GalaxyInstance.User().GetGalaxyID();
        }

        Lobby Find(GalaxyID lobbyID)
        {
            Lobby lobby;
            if (lobbyID == null || !_lobbies.TryGetValue(lobbyID, out lobby))
                throw new GalaxyInstance.InvalidArgumentError("No such lobby: " + lobbyID);
            return lobby;
        }

        #region Listing

        public void AddRequestLobbyListStringFilter(string keyToMatch, string valueToMatch, LobbyComparisonType comparisonType)
        {
            _filters.Add(new Filter { Key = keyToMatch, Text = valueToMatch, Comparison = comparisonType });
        }

        public void AddRequestLobbyListNumericalFilter(string keyToMatch, int valueToMatch, LobbyComparisonType comparisonType)
        {
            _filters.Add(new Filter { Key = keyToMatch, Number = valueToMatch, Numerical = true, Comparison = comparisonType });
        }

        /// <summary>Lists the public, joinable lobbies whose data passes every filter added since the last request.</summary>
        public void RequestLobbyList()
        {
            var list = new List<GalaxyID>();
            foreach (Lobby lobby in _lobbies.Values)
            {
                if (lobby.Type == LobbyType.LOBBY_TYPE_PUBLIC && lobby.Joinable && _filters.TrueForAll(f => Matches(lobby, f)))
                    list.Add(lobby.Id);
            }
            _filters.Clear();
            GalaxyInstance.Post<ILobbyListListener>(l => {
                _lobbyList = list;
                l.OnLobbyList((uint)list.Count, false);
            });
        }

        /// <summary>Compares the lobby's value against the filter's, e.g. LOWER_OR_EQUAL holds when the lobby's value is at most the filter's.</summary>
        static bool Matches(Lobby lobby, Filter filter)
        {
            string value;
            if (!lobby.Data.TryGetValue(filter.Key, out value))
                return false;
            int order;
            if (filter.Numerical)
            {
                int number;
                if (!int.TryParse(value, out number))
                    return false;
                order = number.CompareTo(filter.Number);
            }
            else
            {
                order = string.CompareOrdinal(value, filter.Text);
            }
            switch (filter.Comparison)
            {
                case LobbyComparisonType.LOBBY_COMPARISON_TYPE_EQUAL: return order == 0;
                case LobbyComparisonType.LOBBY_COMPARISON_TYPE_GREATER: return order > 0;
                case LobbyComparisonType.LOBBY_COMPARISON_TYPE_GREATER_OR_EQUAL: return order >= 0;
                case LobbyComparisonType.LOBBY_COMPARISON_TYPE_LOWER_OR_EQUAL: return order <= 0;
            }
            return false;
        }

        public GalaxyID GetLobbyByIndex(uint index)
        {
            if (index >= _lobbyList.Count)
                throw new GalaxyInstance.InvalidArgumentError("Lobby index out of range: " + index);
            return new GalaxyID(_lobbyList[(int)index].ToUint64());
        }

        public void RequestLobbyData(GalaxyID lobbyID)
        {
            var id = new GalaxyID(lobbyID.ToUint64());
            if (_lobbies.ContainsKey(id))
                GalaxyInstance.Post<ILobbyDataRetrieveListener>(l => l.OnLobbyDataRetrieveSuccess(id));
            else
                GalaxyInstance.Post<ILobbyDataRetrieveListener>(l => l.OnLobbyDataRetrieveFailure(id, ILobbyDataRetrieveListener.FailureReason.FAILURE_REASON_UNDEFINED));
        }

        #endregion

        #region Entering and leaving

        /// <summary>The local user creates the lobby and is its owner and first member.</summary>
        public void CreateLobby(LobbyType lobbyType, uint maxMembers, bool joinable, LobbyTopologyType lobbyTopologyType)
        {
            var lobby = new Lobby
            {
                Id = new GalaxyID((1UL << 56) | ++_lastLobbyNumber),
                Type = lobbyType,
                MaxMembers = maxMembers,
                Joinable = joinable,
                Owner = Self(),
            };
            lobby.Members.Add(Self());
            _lobbies.Add(lobby.Id, lobby);
            GalaxyID id = lobby.Id;
            GalaxyInstance.Post<ILobbyCreatedListener>(l => l.OnLobbyCreated(id, LobbyCreateResult.LOBBY_CREATE_RESULT_SUCCESS));
            GalaxyInstance.Post<ILobbyEnteredListener>(l => l.OnLobbyEntered(id, LobbyEnterResult.LOBBY_ENTER_RESULT_SUCCESS));
        }

        public void JoinLobby(GalaxyID lobbyID)
        {
            var id = new GalaxyID(lobbyID.ToUint64());
            Lobby lobby;
            LobbyEnterResult result = LobbyEnterResult.LOBBY_ENTER_RESULT_SUCCESS;
            if (!_lobbies.TryGetValue(id, out lobby))
                result = LobbyEnterResult.LOBBY_ENTER_RESULT_LOBBY_DOES_NOT_EXIST;
            else if (!lobby.Members.Contains(Self()))
            {
                if (!lobby.Joinable)
                    result = LobbyEnterResult.LOBBY_ENTER_RESULT_ERROR;
                else if (lobby.Members.Count >= lobby.MaxMembers)
                    result = LobbyEnterResult.LOBBY_ENTER_RESULT_LOBBY_IS_FULL;
                else
                    lobby.Members.Add(Self());
            }
            GalaxyInstance.Post<ILobbyEnteredListener>(l => l.OnLobbyEntered(id, result));
        }

        /// <summary>The local user is the only one who can be in a lobby, so a lobby it leaves is closed.</summary>
        public void LeaveLobby(GalaxyID lobbyID)
        {
            Lobby lobby = Find(lobbyID);
            if (!lobby.Members.Remove(Self()))
                throw new GalaxyInstance.InvalidArgumentError("Not a member of lobby " + lobbyID);
            _lobbies.Remove(lobby.Id);
            GalaxyID id = lobby.Id;
            GalaxyInstance.Post<ILobbyLeftListener>(l => l.OnLobbyLeft(id, false));
        }

        public void SetLobbyType(GalaxyID lobbyID, LobbyType lobbyType)
        {
            Find(lobbyID).Type = lobbyType;
        }

        public void SetLobbyJoinable(GalaxyID lobbyID, bool joinable)
        {
            Find(lobbyID).Joinable = joinable;
        }

        #endregion

        #region Lobby and member data

        public string GetLobbyData(GalaxyID lobbyID, string key)
        {
            string value;
            return Find(lobbyID).Data.TryGetValue(key, out value) ? value : "";
        }

        public bool SetLobbyData(GalaxyID lobbyID, string key, string value)
        {
            Lobby lobby = Find(lobbyID);
            lobby.Data[key] = value;
            GalaxyID id = lobby.Id;
            GalaxyInstance.Post<ILobbyDataListener>(l => l.OnLobbyDataUpdated(id, new GalaxyID()));
            return true;
        }

        public string GetLobbyMemberData(GalaxyID lobbyID, GalaxyID memberID, string key)
        {
            Dictionary<string, string> data;
            string value;
            if (Find(lobbyID).MemberData.TryGetValue(memberID, out data) && data.TryGetValue(key, out value))
                return value;
            return "";
        }

        /// <summary>Sets a value of the local user's own member data.</summary>
        public void SetLobbyMemberData(GalaxyID lobbyID, string key, string value)
        {
            Lobby lobby = Find(lobbyID);
            Dictionary<string, string> data;
            if (!lobby.MemberData.TryGetValue(Self(), out data))
                lobby.MemberData[Self()] = data = new Dictionary<string, string>();
            data[key] = value;
            GalaxyID id = lobby.Id;
            GalaxyID member = Self();
            GalaxyInstance.Post<ILobbyDataListener>(l => l.OnLobbyDataUpdated(id, member));
        }

        public uint GetNumLobbyMembers(GalaxyID lobbyID)
        {
            return (uint)Find(lobbyID).Members.Count;
        }

        public uint GetMaxNumLobbyMembers(GalaxyID lobbyID)
        {
            return Find(lobbyID).MaxMembers;
        }

        public GalaxyID GetLobbyMemberByIndex(GalaxyID lobbyID, uint index)
        {
            Lobby lobby = Find(lobbyID);
            if (index >= lobby.Members.Count)
                throw new GalaxyInstance.InvalidArgumentError("Member index out of range: " + index);
            return new GalaxyID(lobby.Members[(int)index].ToUint64());
        }

        public GalaxyID GetLobbyOwner(GalaxyID lobbyID)
        {
            return new GalaxyID(Find(lobbyID).Owner.ToUint64());
        }

        #endregion

        #region Messages

        /// <summary>Stores the message as UTF-8 and tells the lobby's members, here the local user, of it.</summary>
        public bool SendLobbyMessage(GalaxyID lobbyID, string msg)
        {
            Lobby lobby = Find(lobbyID);
            if (!lobby.Members.Contains(Self()))
                throw new GalaxyInstance.InvalidArgumentError("Not a member of lobby " + lobbyID);
            byte[] bytes = Encoding.UTF8.GetBytes(msg);
            lobby.Messages.Add(new KeyValuePair<GalaxyID, byte[]>(Self(), bytes));
            GalaxyID id = lobby.Id;
            GalaxyID sender = Self();
            uint messageID = (uint)lobby.Messages.Count - 1;
            GalaxyInstance.Post<ILobbyMessageListener>(l => l.OnLobbyMessageReceived(id, sender, messageID, (uint)bytes.Length));
            return true;
        }

        /// <summary>Copies up to bufferLength bytes of the message into buffer and returns how many were copied.</summary>
        public uint GetLobbyMessage(GalaxyID lobbyID, uint messageID, ref GalaxyID senderID, ref byte[] buffer, uint bufferLength)
        {
            Lobby lobby = Find(lobbyID);
            if (messageID >= lobby.Messages.Count)
                throw new GalaxyInstance.InvalidArgumentError("No such message: " + messageID);
            KeyValuePair<GalaxyID, byte[]> message = lobby.Messages[(int)messageID];
            uint length = Math.Min(bufferLength, Math.Min((uint)buffer.Length, (uint)message.Value.Length));
            Array.Copy(message.Value, buffer, length);
            senderID = new GalaxyID(message.Key.ToUint64());
            return length;
        }

        #endregion
    }
}
