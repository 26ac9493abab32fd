// Stand-in for the GOG Galaxy SDK's matchmaking (lobbies). Each lobby is a record in the shared
// place (SharedPlace.cs): the local user creates, lists, joins and leaves lobbies, sets lobby and
// member data and sends lobby messages there, and reads them from its own copy of each lobby it
// knows. GalaxyInstance.ProcessData compares the joined lobbies' records with those copies and
// raises what the other users changed; every result reaches the listeners from ProcessData.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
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

    /// <summary>A lobby as the shared place keeps it; ids are kept as numbers.</summary>
    internal class LobbyRecord
    {
        public ulong Id;
        public LobbyType Type;
        public bool Joinable;
        public uint MaxMembers;
        public ulong Owner;
        public List<ulong> Members = new List<ulong>();
        public Dictionary<string, string> Data = new Dictionary<string, string>();
        public Dictionary<ulong, Dictionary<string, string>> MemberData = new Dictionary<ulong, Dictionary<string, string>>();
        public List<KeyValuePair<ulong, string>> Messages = new List<KeyValuePair<ulong, string>>();
    }

    public class IMatchmaking
    {
        class Filter
        {
            public string Key;
            public string Text;
            public int Number;
            public bool Numerical;
            public LobbyComparisonType Comparison;
        }

        class Counter
        {
            public ulong Last;
        }

        /// <summary>This user's copy of each lobby it knows, as of its last look or its own change.</summary>
        readonly Dictionary<ulong, LobbyRecord> _lobbies = new Dictionary<ulong, LobbyRecord>();
        readonly List<Filter> _filters = new List<Filter>();
        readonly Stopwatch _sincePoll = Stopwatch.StartNew();
        readonly Stopwatch _sinceConnectionCheck = Stopwatch.StartNew();
        List<GalaxyID> _lobbyList = new List<GalaxyID>();

        internal IMatchmaking()
        {
        }

        static GalaxyID Self()
        {
            return GalaxyInstance.User().GetGalaxyID();
        }

        static string RecordName(ulong lobbyID)
        {
            return "lobbies/" + lobbyID;
        }

        /// <summary>This user's copy of the lobby, read from the shared place when it has none.</summary>
        LobbyRecord Find(GalaxyID lobbyID)
        {
            LobbyRecord lobby;
            if (lobbyID == null || !_lobbies.TryGetValue(lobbyID.ToUint64(), out lobby))
            {
                lobby = lobbyID == null ? null : SharedPlace.Read<LobbyRecord>(RecordName(lobbyID.ToUint64()));
                if (lobby == null)
                    throw new GalaxyInstance.InvalidArgumentError("No such lobby: " + lobbyID);
                _lobbies[lobby.Id] = lobby;
            }
            return lobby;
        }

        /// <summary>
        /// Makes the change to the lobby's record in the shared place and to this user's copy, so
        /// the next look at the record finds only the other users' changes.
        /// </summary>
        LobbyRecord Change(GalaxyID lobbyID, Action<LobbyRecord> change)
        {
            LobbyRecord copy = Find(lobbyID);
            LobbyRecord lobby = SharedPlace.Update<LobbyRecord>(RecordName(copy.Id), l => {
                if (l == null)
                    throw new GalaxyInstance.InvalidArgumentError("No such lobby: " + lobbyID);
                change(l);
                return l;
            });
            change(copy);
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
            foreach (string name in SharedPlace.List("lobbies"))
            {
                LobbyRecord lobby = SharedPlace.Read<LobbyRecord>(name);
                if (lobby != null && !lobby.Members.TrueForAll(UserRecord.Connected))
                {
                    Drop(lobby.Id, m => !UserRecord.Connected(m));
                    lobby = SharedPlace.Read<LobbyRecord>(name);
                }
                if (lobby != null && lobby.Type == LobbyType.LOBBY_TYPE_PUBLIC && lobby.Joinable && _filters.TrueForAll(f => Matches(lobby, f)))
                {
                    if (!_lobbies.ContainsKey(lobby.Id) || !_lobbies[lobby.Id].Members.Contains(Self().ToUint64()))
                        _lobbies[lobby.Id] = lobby;
                    list.Add(new GalaxyID(lobby.Id));
                }
            }
            _filters.Clear();
            GalaxyInstance.Post<ILobbyListListener>(l => {
                _lobbyList = list;
                // The second argument is always false in this stub because nothing goes over a
                // network. In the SDK it reports whether the request failed on input/output.
                l.OnLobbyList((uint)list.Count, false);
            });
        }

        /// <summary>Compares the lobby's value against the filter's, e.g. LOWER_OR_EQUAL holds when the lobby's value is at most the filter's.</summary>
        static bool Matches(LobbyRecord lobby, Filter filter)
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

        /// <summary>Refreshes this user's copy of a lobby it is not in.</summary>
        public void RequestLobbyData(GalaxyID lobbyID)
        {
            var id = new GalaxyID(lobbyID.ToUint64());
            LobbyRecord lobby = SharedPlace.Read<LobbyRecord>(RecordName(id.ToUint64()));
            if (lobby != null && !(_lobbies.ContainsKey(lobby.Id) && _lobbies[lobby.Id].Members.Contains(Self().ToUint64())))
                _lobbies[lobby.Id] = lobby;
            if (lobby != null)
                GalaxyInstance.Post<ILobbyDataRetrieveListener>(l => l.OnLobbyDataRetrieveSuccess(id));
            else
                GalaxyInstance.Post<ILobbyDataRetrieveListener>(l => l.OnLobbyDataRetrieveFailure(id, ILobbyDataRetrieveListener.FailureReason.FAILURE_REASON_UNDEFINED));
        }

        #endregion

        #region Entering and leaving

        /// <summary>The local user creates the lobby and is its owner and first member; the id is unique in the shared place.</summary>
        public void CreateLobby(LobbyType lobbyType, uint maxMembers, bool joinable, LobbyTopologyType lobbyTopologyType)
        {
            ulong number = SharedPlace.Update<Counter>("lobbies.counter", c => new Counter { Last = (c == null ? 0 : c.Last) + 1 }).Last;
            var lobby = new LobbyRecord
            {
                Id = (1UL << 56) | number,
                Type = lobbyType,
                MaxMembers = maxMembers,
                Joinable = joinable,
                Owner = Self().ToUint64(),
            };
            lobby.Members.Add(Self().ToUint64());
            SharedPlace.Update<LobbyRecord>(RecordName(lobby.Id), l => lobby);
            _lobbies[lobby.Id] = SharedPlace.Copy(lobby);
            var id = new GalaxyID(lobby.Id);
            // Creating a lobby never fails in this stub: success is always reported, and the
            // topology argument is never read. In the SDK, creation goes over the network, applies
            // the chosen topology and can report an error.
            GalaxyInstance.Post<ILobbyCreatedListener>(l => l.OnLobbyCreated(id, LobbyCreateResult.LOBBY_CREATE_RESULT_SUCCESS));
            GalaxyInstance.Post<ILobbyEnteredListener>(l => l.OnLobbyEntered(id, LobbyEnterResult.LOBBY_ENTER_RESULT_SUCCESS));
        }

        public void JoinLobby(GalaxyID lobbyID)
        {
            var id = new GalaxyID(lobbyID.ToUint64());
            ulong self = Self().ToUint64();
            LobbyEnterResult result = LobbyEnterResult.LOBBY_ENTER_RESULT_SUCCESS;
            LobbyRecord lobby = SharedPlace.Update<LobbyRecord>(RecordName(id.ToUint64()), l => {
                if (l == null)
                    result = LobbyEnterResult.LOBBY_ENTER_RESULT_LOBBY_DOES_NOT_EXIST;
                else if (!l.Members.Contains(self))
                {
                    if (!l.Joinable)
                        result = LobbyEnterResult.LOBBY_ENTER_RESULT_ERROR;
                    else if (l.Members.Count >= l.MaxMembers)
                        result = LobbyEnterResult.LOBBY_ENTER_RESULT_LOBBY_IS_FULL;
                    else
                        l.Members.Add(self);
                }
                return l;
            });
            if (result == LobbyEnterResult.LOBBY_ENTER_RESULT_SUCCESS)
                _lobbies[lobby.Id] = SharedPlace.Copy(lobby);
            GalaxyInstance.Post<ILobbyEnteredListener>(l => l.OnLobbyEntered(id, result));
        }

        /// <summary>The owner passes to the next member when the owner leaves; the lobby is deleted once empty.</summary>
        public void LeaveLobby(GalaxyID lobbyID)
        {
            LobbyRecord copy = Find(lobbyID);
            ulong self = Self().ToUint64();
            if (!copy.Members.Contains(self))
                throw new GalaxyInstance.InvalidArgumentError("Not a member of lobby " + lobbyID);
            Leave(copy.Id);
            _lobbies.Remove(copy.Id);
            var id = new GalaxyID(copy.Id);
            GalaxyInstance.Post<ILobbyLeftListener>(l => l.OnLobbyLeft(id, false));
        }

        static void Leave(ulong lobbyID)
        {
            ulong self = Self().ToUint64();
            Drop(lobbyID, m => m == self);
        }

        /// <summary>Takes the members out of the lobby's record; the owner passes to the next member, and an empty lobby is deleted.</summary>
        static void Drop(ulong lobbyID, Predicate<ulong> members)
        {
            SharedPlace.Update<LobbyRecord>(RecordName(lobbyID), l => {
                if (l == null)
                    return null;
                foreach (ulong member in l.Members.FindAll(members))
                    l.MemberData.Remove(member);
                l.Members.RemoveAll(members);
                if (!l.Members.Contains(l.Owner) && l.Members.Count > 0)
                    l.Owner = l.Members[0];
                return l.Members.Count == 0 ? null : l;
            });
        }

        /// <summary>Leaves, with no callback, every lobby of the shared place the local user is still in (from an earlier run).</summary>
        internal void LeaveAll()
        {
            ulong self = Self().ToUint64();
            foreach (string name in SharedPlace.List("lobbies"))
            {
                LobbyRecord lobby = SharedPlace.Read<LobbyRecord>(name);
                if (lobby != null && lobby.Members.Contains(self))
                    Leave(lobby.Id);
            }
            _lobbies.Clear();
        }

        public void SetLobbyType(GalaxyID lobbyID, LobbyType lobbyType)
        {
            Change(lobbyID, l => l.Type = lobbyType);
        }

        public void SetLobbyJoinable(GalaxyID lobbyID, bool joinable)
        {
            Change(lobbyID, l => l.Joinable = joinable);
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
            LobbyRecord lobby = Change(lobbyID, l => l.Data[key] = value);
            var id = new GalaxyID(lobby.Id);
            GalaxyInstance.Post<ILobbyDataListener>(l => l.OnLobbyDataUpdated(id, new GalaxyID()));
            return true;
        }

        public string GetLobbyMemberData(GalaxyID lobbyID, GalaxyID memberID, string key)
        {
            Dictionary<string, string> data;
            string value;
            if (Find(lobbyID).MemberData.TryGetValue(memberID.ToUint64(), out data) && data.TryGetValue(key, out value))
                return value;
            return "";
        }

        /// <summary>Sets a value of the local user's own member data.</summary>
        public void SetLobbyMemberData(GalaxyID lobbyID, string key, string value)
        {
            ulong self = Self().ToUint64();
            LobbyRecord lobby = Change(lobbyID, l => {
                Dictionary<string, string> data;
                if (!l.MemberData.TryGetValue(self, out data))
                    l.MemberData[self] = data = new Dictionary<string, string>();
                data[key] = value;
            });
            var id = new GalaxyID(lobby.Id);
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
            LobbyRecord lobby = Find(lobbyID);
            if (index >= lobby.Members.Count)
                throw new GalaxyInstance.InvalidArgumentError("Member index out of range: " + index);
            return new GalaxyID(lobby.Members[(int)index]);
        }

        public GalaxyID GetLobbyOwner(GalaxyID lobbyID)
        {
            return new GalaxyID(Find(lobbyID).Owner);
        }

        #endregion

        #region Messages

        /// <summary>Adds the message to the lobby's record; its members, the sender too, hear of it.</summary>
        public bool SendLobbyMessage(GalaxyID lobbyID, string msg)
        {
            ulong self = Self().ToUint64();
            if (!Find(lobbyID).Members.Contains(self))
                throw new GalaxyInstance.InvalidArgumentError("Not a member of lobby " + lobbyID);
            LobbyRecord lobby = SharedPlace.Update<LobbyRecord>(RecordName(lobbyID.ToUint64()), l => {
                if (l == null)
                    throw new GalaxyInstance.InvalidArgumentError("No such lobby: " + lobbyID);
                l.Messages.Add(new KeyValuePair<ulong, string>(self, msg));
                return l;
            });
            var id = new GalaxyID(lobby.Id);
            GalaxyID sender = Self();
            uint messageID = (uint)lobby.Messages.Count - 1;
            uint length = (uint)Encoding.UTF8.GetByteCount(msg);
            GalaxyInstance.Post<ILobbyMessageListener>(l => { if (_lobbies.ContainsKey(lobby.Id)) l.OnLobbyMessageReceived(id, sender, messageID, length); });
            return true;
        }

        /// <summary>Copies up to bufferLength bytes of the message, as UTF-8, into buffer and returns how many were copied.</summary>
        public uint GetLobbyMessage(GalaxyID lobbyID, uint messageID, ref GalaxyID senderID, ref byte[] buffer, uint bufferLength)
        {
            LobbyRecord lobby = Find(lobbyID);
            if (messageID >= lobby.Messages.Count)
                lobby = SharedPlace.Read<LobbyRecord>(RecordName(lobby.Id)) ?? lobby;
            if (messageID >= lobby.Messages.Count)
                throw new GalaxyInstance.InvalidArgumentError("No such message: " + messageID);
            KeyValuePair<ulong, string> message = lobby.Messages[(int)messageID];
            byte[] bytes = Encoding.UTF8.GetBytes(message.Value);
            uint length = Math.Min(bufferLength, Math.Min((uint)buffer.Length, (uint)bytes.Length));
            Array.Copy(bytes, buffer, length);
            senderID = new GalaxyID(message.Key);
            return length;
        }

        #endregion

        #region Other users' changes

        /// <summary>
        /// Every 50 ms, reads the records of the lobbies the local user is in (every second first
        /// dropping the members whose game ended without leaving) and raises, against its copies,
        /// the members who entered or left, a new owner, changed lobby or member data
        /// and the other users' new messages; the records become the new copies.
        /// </summary>
        internal void Poll()
        {
            if (!SharedPlace.Shared || _sincePoll.ElapsedMilliseconds < 50)
                return;
            _sincePoll.Restart();
            ulong self = Self().ToUint64();
            bool checkConnections = _sinceConnectionCheck.ElapsedMilliseconds >= 1000;
            if (checkConnections)
                _sinceConnectionCheck.Restart();
            foreach (LobbyRecord old in _lobbies.Values.Where(l => l.Members.Contains(self)).ToList())
            {
                LobbyRecord now = SharedPlace.Read<LobbyRecord>(RecordName(old.Id));
                if (now == null || !now.Members.Contains(self))
                    continue;
                if (checkConnections && !now.Members.TrueForAll(UserRecord.Connected))
                {
                    Drop(now.Id, m => !UserRecord.Connected(m));
                    now = SharedPlace.Read<LobbyRecord>(RecordName(old.Id));
                }
                _lobbies[now.Id] = now;
                var id = new GalaxyID(now.Id);
                foreach (ulong member in now.Members.Except(old.Members))
                    GalaxyInstance.Post<ILobbyMemberStateListener>(l => l.OnLobbyMemberStateChanged(id, new GalaxyID(member), LobbyMemberStateChange.LOBBY_MEMBER_STATE_CHANGED_ENTERED));
                foreach (ulong member in old.Members.Except(now.Members))
                    GalaxyInstance.Post<ILobbyMemberStateListener>(l => l.OnLobbyMemberStateChanged(id, new GalaxyID(member), LobbyMemberStateChange.LOBBY_MEMBER_STATE_CHANGED_LEFT));
                if (now.Owner != old.Owner)
                    GalaxyInstance.Post<ILobbyOwnerChangeListener>(l => l.OnLobbyOwnerChanged(id, new GalaxyID(now.Owner)));
                if (!SameData(old.Data, now.Data) || old.Type != now.Type || old.Joinable != now.Joinable)
                    GalaxyInstance.Post<ILobbyDataListener>(l => l.OnLobbyDataUpdated(id, new GalaxyID()));
                foreach (ulong member in now.Members.Where(m => m != self))
                {
                    Dictionary<string, string> before, after;
                    old.MemberData.TryGetValue(member, out before);
                    now.MemberData.TryGetValue(member, out after);
                    if (!SameData(before, after))
                        GalaxyInstance.Post<ILobbyDataListener>(l => l.OnLobbyDataUpdated(id, new GalaxyID(member)));
                }
                for (int i = old.Messages.Count; i < now.Messages.Count; i++)
                {
                    KeyValuePair<ulong, string> message = now.Messages[i];
                    uint messageID = (uint)i;
                    if (message.Key != self)
                        GalaxyInstance.Post<ILobbyMessageListener>(l => { if (_lobbies.ContainsKey(now.Id)) l.OnLobbyMessageReceived(id, new GalaxyID(message.Key), messageID, (uint)Encoding.UTF8.GetByteCount(message.Value)); });
                }
            }
        }

        static bool SameData(Dictionary<string, string> a, Dictionary<string, string> b)
        {
            if (a == null || b == null)
                return (a == null || a.Count == 0) && (b == null || b.Count == 0);
            return a.Count == b.Count && a.All(p => b.TryGetValue(p.Key, out string v) && v == p.Value);
        }

        #endregion
    }
}
