using System.Collections.Generic;
using System;
using ArmadaData;
using Armada.Utils;
using System.Text;
using System.Globalization;

namespace Armada.Network
{
#if false // repeats Network/EventArgs.cs and Network/EventMatchStateChangedArgs.cs
    /// <summary>
    /// Base carrying an error code and text, shared by the lobby event argument types below.
    /// </summary>
    public class EventArgsNetwork
    {
        public int Error;
        public string ErrorString;
    }
    
    public class EventArgsGameEnded : EventArgsNetwork
    {
        public int winner;
    }
    
    public class EventArgsGameInvite : EventArgsNetwork
    {
        public LobbyId lobbyId;
    }

    public class EventArgsLobbyCreated : EventArgsNetwork
    {
        public LobbyId lobbyId;
    }

    public class EventArgsLobbyEntered : EventArgsNetwork
    {
        public LobbyInfo InitialLobbyInfo;
        public Dictionary<LobbyHashKeys, object> LobbyEnterParams;
        public Dictionary<LobbyHashKeys, object> PlayerEnterParams;
        public LobbyId LobbyId;
    }

    /// <summary>
    /// Fields are readonly and set only through the constructor, so listeners cannot alter them.
    /// </summary>
    public class EventArgsLobbyLeft : EventArgsNetwork
    {
        public readonly LobbyId LobbyId;
        public readonly string Reason;

        public EventArgsLobbyLeft(LobbyId lobbyid, string reason)
        {
            LobbyId = lobbyid;
            Reason = reason;
        }
    }

    /// <summary>
    /// Carries both the previous and the new info so listeners can compare them.
    /// </summary>
    public class EventArgsLobbyDataChanged : EventArgs
    {
        public LobbyInfo OldInfo;
        public LobbyInfo NewInfo;
    }
    
    public class EventMatchStateChangedArgs
    {
        public MatchProgress MatchProgress;
        public MatchProgress PreviousMatchProgress;
        public Action ControllerAction;
    }
#endif
    
    /// <summary>
    /// Platform-neutral lobby contract. Subclasses implement the abstract members. The
    /// EventListener fields exist from construction, so listeners can subscribe before Start.
    /// </summary>
    public abstract class LobbyInterface
    {
        public EventListener<EventArgsLobbyCreated> EventLobbyCreated = new EventListener<EventArgsLobbyCreated>();
        public EventListener<EventArgsLobbyEntered> EventLobbyEntered = new EventListener<EventArgsLobbyEntered>();
        public EventListener<EventArgsLobbyLeft> EventLobbyLeft = new EventListener<EventArgsLobbyLeft>();
        public EventListener<System.EventArgs> EventLobbyServiceDisconnected = new EventListener<System.EventArgs>();

        public EventListener<RequestArgs> EventPlayerRequest = new EventListener<RequestArgs>();
        public EventListener<MessageArgs> EventLobbyChatMessage = new EventListener<MessageArgs>();
        public EventListener<PlayerInfoArgs> EventPlayerJoined = new EventListener<PlayerInfoArgs>();
        public EventListener<PlayerIdArgs> EventPlayerLeft = new EventListener<PlayerIdArgs>();
        public EventListener<LobbyListArgs> EventLobbyListUpdated = new EventListener<LobbyListArgs>();
        public EventListener<EventArgsLobbyDataChanged> EventLobbyDataUpdate = new EventListener<EventArgsLobbyDataChanged>();
        public EventListener<EventArgsGameEnded> EventGameEnded = new EventListener<EventArgsGameEnded>();
        public EventListener<EventArgsGameInvite> EventGameInviteAccepted = new EventListener<EventArgsGameInvite>();
        

        protected GameWrapper _game;
        
        /// <summary>
        /// Keeps the game wrapper for subclasses; no null check is done here.
        /// </summary>
        public LobbyInterface(GameWrapper game)
        {
            _game = game;
        }
        
        public abstract bool SupportsPrivateLobbies { get; }
        public abstract bool SupportsInvites { get; }
        public abstract bool SupportsBots { get; }
        public abstract bool SupportsObservers { get; }
        
        public abstract bool CanInvite { get; }
        public abstract bool CanBackOutOfDeckSelection { get; }
        
        public abstract bool IsOnlineGame { get; }
        public abstract bool IsModTest { get; }

        public abstract void Start();
        public abstract void Stop();

        public abstract LobbyId GetLobbyId();

        public abstract void Update(float dt);
        public abstract void RequestGameLobbies(FilterMatchOptions filters);
        public abstract void CancelLobbySearch();
        public abstract bool IsLocalOwner();

        public abstract void CreateCustomLobby(PlayerId lobbyOwner, MatchOptions options);
        public abstract void JoinLobby(LobbyId lobby);
        public abstract void SetJoinable(bool joinable);
        public abstract void LeaveLobby(LobbyId? lid = null);

        public abstract void RequestSetData(LobbyHashKeys key, object value);
        public abstract void RequestSetData(List<KeyValuePair<LobbyHashKeys, object>> args);
        public abstract void RequestSetPlayerData<T>(PlayerId player, LobbyHashKeys key, T value) where T : struct, System.IConvertible;
        public abstract void RequestSetPlayerData(PlayerId player, LobbyHashKeys key, string value);
        public abstract void RequestSetPlayerData(PlayerId player, LobbyHashKeys key, object value);
        public abstract void RequestSetPlayerData(PlayerId player, List<KeyValuePair<LobbyHashKeys, object>> args);

        // TRUE: updates immediately, assumes global ownership
        // FALSE: makes a request, but doesn't update until the update is returned
        public abstract void SetData<T>(LobbyHashKeys key, T value) where T : struct, System.IConvertible;
        public abstract void SetData(LobbyHashKeys key, int value);
        public abstract void SetData(LobbyHashKeys key, string value);
        public abstract void SetData(LobbyHashKeys key, object value);
        public abstract void SetPlayerData<T>(PlayerId player, LobbyHashKeys key, T value) where T : struct, System.IConvertible;
        public abstract void SetPlayerData(PlayerId player, LobbyHashKeys key, string value);
        public abstract void SetPlayerData(PlayerId player, LobbyHashKeys key, object value);
        public abstract void SetPlayerData(PlayerId player, List<KeyValuePair<LobbyHashKeys, object>> args);
        
        public abstract void RemovePlayerData(PlayerId player);
        
        public abstract int GetNumMembers();
        public abstract int GetMaxMembers();

        public abstract void SignalGameEnd(int winningTeam);
        public abstract void SendChatMessage(int gamepadIndex, string message, bool isEncoded);
        public abstract void InviteFriend();
        public abstract void SetAccessibility(MatchAccessibility accessibility);
        public abstract PlayerId AddBot(int faction, int team, int personality, LobbyPlayerSlot playerSlot);
        
        public abstract LobbyDescription GetLobbyDescription(LobbyId lobbyId);
        public abstract void PrintLobbyData();
        
        /// <summary>
        /// One-character prefixes and separators for text payloads. Changing any of them changes
        /// what peers must parse.
        /// </summary>
        protected const string PLAYER_REQUEST_PREFIX = "r";
        protected const string PLAYER_COMMAND_PREFIX = "c";
        
        protected const string REACTION_CHAT_PREFIX = "x";
        protected const string CHAT_MSG_PREFIX = "h";
        
        protected const string GAME_END_PREFIX = "f";

        protected const string SEPARATOR_PREFIX = ":";
        protected const string SEPARATOR_GAMEPADINDEX = "@";
        protected const string SEPARATOR_KEY = "|";
        protected const string SEPARATOR_KEY_VALUE_PAIRS = ";";

        /// <summary>
        /// Hard-codes "@" and "|" rather than using the separator constants, so editing those
        /// constants does not change this key. Example: a NetId printing as 123, slot 2 and a key
        /// whose int string is 7 give "123@2|7".
        /// </summary>
        public static string FormatPlayerDataKey(PlayerId id, LobbyHashKeys key)
        {
            return string.Format("{0}@{1}|{2}", id.NetId, id.Slot, key.ToIntStringCached());
        }

        public static readonly string DefaultPassword = ".............";

        /// <summary>
        /// Same "NetId@Slot" form as the start of FormatPlayerDataKey, so every player data key
        /// begins with this id.
        /// </summary>
        public static string FormatPlayerId(PlayerId id)
        {
            return string.Format("{0}@{1}", id.NetId, id.Slot);
        }

        /// <summary>
        /// Writes structure indices separated by commas, with no trailing comma. For example, cards
        /// at indices 3, 0 and 12 give "3,0,12", and an empty deck gives "".
        /// </summary>
        public static string ConvertToArgs(DeckData deck)
        {
            System.Text.StringBuilder sb = new StringBuilder();
            for (int i = 0; i < deck.Cards.Count; i++)
            {
                int structIndex = StructureData.GetStructureIndex(deck.Cards[i].Data);
                sb.Append(structIndex);
                if (i < deck.Cards.Count - 1)
                {
                    sb.Append(',');
                }
                
            }
            return sb.ToString();
        }

        /// <summary>
        /// Inverse of ConvertToArgs, but reads at most the first 10 entries. A null string returns
        /// an empty deck. An empty string yields one empty entry, so only slot 0 is set to null.
        /// </summary>
        public static DeckData ParsePlayerDeck(string deckString)
        {
            DeckData deck = new DeckData();
            if (deckString != null)
            {
                string[] deckStringParts = deckString.Split(',');
                for (int i = 0; i < Math.Min(deckStringParts.Length, Session.MAX_DECK_SIZE); ++i)
                {
                    StructureData structure = null;
                    // Invariant culture keeps parsing the same under every machine locale. A
                    // non-numeric or negative entry sets that slot to null instead of failing the
                    // whole deck.
                    if (int.TryParse(deckStringParts[i], NumberStyles.Any, CultureInfo.InvariantCulture, out var structIndex) 
                        && structIndex >= 0)
                    {
                        structure = StructureData.GetDeckItem(structIndex);
                    }

                    deck.SetCard(i, structure);
                }
            }

            return deck;
        }
    }
    
    /// <summary>
    /// Identity is Id alone: two infos for the same player compare equal even when faction, team or
    /// deck differ.
    /// </summary>
    public class PlayerInfo : IEquatable<PlayerInfo>
    {
        public PlayerId Id;
        public bool Owner;
        public bool IsSecondary;
        public NetPlayerId MachinePrimaryPlayerId;
        public int Faction;
        public int Team;
        public int Flag;
        public int Personality;
        public Player.Platform Platform;
        public int Tolerance;
        public int CurrentTier = -1;
        public NetworkTypes NetworkType;
        public PlayerType PlayerType;
        public LobbyPlayerSlot PlayerSlot;
        public DeckData Deck = new DeckData();
        public PlayerLobbyState State;

        /// <summary>
        /// Deck goes through Deck.Clone instead of sharing the reference. Every other field is
        /// copied directly.
        /// </summary>
        public PlayerInfo Clone()
        {
            return new PlayerInfo
            {
                Id = Id,
                Owner = Owner,
                IsSecondary = IsSecondary,
                MachinePrimaryPlayerId = MachinePrimaryPlayerId,
                Faction = Faction,
                Team = Team,
                Flag = Flag,
                Platform = Platform,
                Tolerance = Tolerance,
                CurrentTier = CurrentTier,
                Personality = Personality,
                NetworkType = NetworkType,
                PlayerType = PlayerType,
                PlayerSlot = PlayerSlot,
                Deck = Deck.Clone(),
                State = State,
            };
        }

        /// <summary>
        /// The GetType comparison means a subclass instance never equals a plain PlayerInfo, even
        /// with the same Id.
        /// </summary>
        public override bool Equals(object obj)
        {
            // If parameter is null or not a PlayerInfo return false.
            if (obj == null || GetType() != obj.GetType())
            {
                return false;
            }

            PlayerInfo p = obj as PlayerInfo;
            if((object)p == null)
            {
                return false;
            }

            // Return true if the fields match:
            return (p.Id == Id);
        }

        public bool Equals(PlayerInfo other) {
        
            if((object)other == null)
            {
                return false;
            }

            return (other.Id == Id);
        }

        public static bool operator==(PlayerInfo a, PlayerInfo b) {

            // Covers both the both-null and same-instance cases. The object casts below avoid
            // re-entering this operator.
            if (ReferenceEquals(a,b)) {
                return true;
            }

            // If one is null, but not both, return false.
            if (((object) a == null) || ((object) b == null)) {
                return false;
            }

            return a.Equals(b);
        }

        public static bool operator!=(PlayerInfo a, PlayerInfo b) {
            return !(a == b);
        }

        /// <summary>
        /// Multi-line debug dump; CurrentTier is printed under the label CurrentRank.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Player=");
            sb.AppendLine("{");
            sb.AppendFormat("   Id :                        {0}\n", Id.ToDebugString());
            sb.AppendFormat("   Owner :                     {0}\n", Owner);
            sb.AppendFormat("   IsSecondary :               {0}\n", IsSecondary);
            sb.AppendFormat("   MachinePrimaryPlayerId :    {0}\n", MachinePrimaryPlayerId);
            sb.AppendFormat("   Faction :                   {0}\n", Faction);
            sb.AppendFormat("   Team :                      {0}\n", Team);
            sb.AppendFormat("   Flag :                      {0}\n", Flag);
            sb.AppendFormat("   Platform :                  {0}\n", Platform);
            sb.AppendFormat("   Tolerance :                 {0}\n", Tolerance);
            sb.AppendFormat("   CurrentRank :               {0}\n", CurrentTier);
            sb.AppendFormat("   Personality :               {0}\n", Personality);
            sb.AppendFormat("   NetworkType :               {0}\n", NetworkType);
            sb.AppendFormat("   PlayerType :                {0}\n", PlayerType);
            sb.AppendFormat("   LobbySlot   :               {0}\n", PlayerSlot);
            sb.AppendFormat("   Deck :                      {0}\n", Deck);
            sb.AppendFormat("   State :                     {0}\n", State);
            
            sb.AppendLine("}");

            return sb.ToString();
        }

        public bool IsCheater()
        {
            // Compares the decimal text of the handle against two fixed ids.
            var lhandle = this.Id.NetId.Handle;
            return lhandle.ToString().Equals(@"100000000000000001") ||
                lhandle.ToString().Equals(@"100000000000000002");
        }
    }



    /// <summary>
    /// A struct, so assignment copies the value fields, but the Players list is shared between
    /// copies.
    /// </summary>
    public struct LobbyInfo {
        public string Name;
        public string VersionHash;
        public string LobbyPassword;
        public MatchProgress MatchProgress;
        public LobbyType LobbyType;
        public int LowEndInclusive;
        public int HighEndInclusive;
        public int OwnerTier;
        public int ArenaLobbyAge;
        public SessionDescription WorldDescription;
        public string ModIdentifier; 
        public int PlayerSlotsAvailable;
        public string WorldRandomSeed;
        public bool ShowMapInUi;
        public int SessionRandomSeed;
        public int DesyncCheckInterval;
        public MatchAccessibility Accessibility;
        public int ActiveLobbyTimer;
        public int MatchTime;
        public bool DisableCrossplay;
        public List<PlayerInfo> Players;
        
        /// <summary>
        /// Flattens the public fields by reflection into a name-keyed map, expanding Players into
        /// one entry per player field. Any public field added to the struct appears here without
        /// changes.
        /// </summary>
        public Dictionary<string, object> ToDictionary()
        {
            Dictionary<string, object> map = new Dictionary<string, object>();
            foreach (var field in GetType().GetFields())
            {
                // Recognises the Players field by name; a null Players list adds no entries.
                if (field.Name == "Players")
                {
                    foreach (var player in Players ?? new List<PlayerInfo>())
                    {
                        foreach (var subpartField in player.GetType().GetFields())
                        {
                            // Example: a player named P in slot 1 gets keys like "P1.Faction",
                            // while in slot 4 it gets "P.Faction".
                            string key = player.Id.Name;
                            if (player.Id.Slot != PlayerId.PLAYER_IN_CHARGE_NETWORK_GAMEPAD)
                            {
                                // Only add the . slot numbers to local players, we don't have more than 4 local players.
                                key += player.Id.Slot;
                            }

                            key += "." + subpartField.Name;
                            // When two players produce the same key, the first one wins and later
                            // values are dropped.
                            if (!map.ContainsKey(key))
                            {
                                map.Add(key, subpartField.GetValue(player));
                            }
                        }
                    }
                }
                else
                {
                    // GetValue on this boxes a copy of the struct, so later changes to value
                    // fields do not show in the map.
                    map.Add(field.Name, field.GetValue(this));
                }
            }
            return map;
        }
        
        /// <summary>
        /// Multi-line debug dump. Players must not be null; LobbyPassword is printed as empty when
        /// null.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("LobbyInfo=");
            sb.AppendLine("{");
            sb.AppendFormat("   Name :                {0}\n", Name);
            sb.AppendFormat("   VersionHash :         {0}\n", VersionHash);
            sb.AppendFormat("   LobbyPassword :       {0}\n", LobbyPassword ?? String.Empty);
            sb.AppendFormat("   MatchProgress :       {0}\n", MatchProgress);
            sb.AppendFormat("   GameType :            {0}\n", LobbyType);
            sb.AppendFormat("   WorldDescription.Id : {0}\n", WorldDescription.Id);
            sb.AppendFormat("   WorldRandomSeed :     {0}\n", WorldRandomSeed);
            sb.AppendFormat("   ModPath :             {0}\n", ModIdentifier);
            sb.AppendFormat("   LowEndInclusive :     {0}\n", LowEndInclusive);
            sb.AppendFormat("   HighEndInclusive :    {0}\n", HighEndInclusive);
            sb.AppendFormat("   OwnerTier :           {0}\n", OwnerTier);
            sb.AppendFormat("   ArenaLobbyAge :       {0}\n", ArenaLobbyAge);
            sb.AppendFormat("   ShowMapInUi :         {0}\n", ShowMapInUi);
            sb.AppendFormat("   SessionRandomSeed :   {0}\n", SessionRandomSeed);
            sb.AppendFormat("   DesyncCheckInterval : {0}\n", DesyncCheckInterval);
            sb.AppendFormat("   Accessibility :       {0}\n", Accessibility);
            sb.AppendFormat("   ActiveLobbyTimer :    {0}\n", ActiveLobbyTimer);
            sb.AppendFormat("   MatchTime :           {0}\n", MatchTime);
            sb.AppendLine();
            for (int i = 0; i < Players.Count; ++i)
            {
                var player = Players[i];
                sb.AppendFormat("   Players[{0}]=\n", i);
                sb.AppendLine("   {");
                sb.AppendFormat("      Id :                     {0}\n", player.Id.ToDebugString());
                sb.AppendFormat("      Owner :                  {0}\n", player.Owner);
                sb.AppendFormat("      IsSecondary :            {0}\n", player.IsSecondary);
                sb.AppendFormat("      MachinePrimaryPlayerId : {0}\n", player.MachinePrimaryPlayerId);
                sb.AppendFormat("      Faction :                {0}\n", player.Faction);
                sb.AppendFormat("      Team :                   {0}\n", player.Team);
                sb.AppendFormat("      Flag :                   {0}\n", player.Flag);
                sb.AppendFormat("      Platform :               {0}\n", player.Platform);
                sb.AppendFormat("      Tolerance :              {0}\n", player.Tolerance);
                sb.AppendFormat("      CurrentRank :            {0}\n", player.CurrentTier);
                sb.AppendFormat("      Personality :            {0}\n", player.Personality);
                sb.AppendFormat("      NetworkType :            {0}\n", player.NetworkType);
                sb.AppendFormat("      PlayerType :             {0}\n", player.PlayerType);
                sb.AppendFormat("      PlayerSlot :             {0}\n", player.PlayerSlot);
                sb.AppendFormat("      Deck :                   {0}\n", player.Deck);
                sb.AppendFormat("      State :                  {0}\n", player.State);
                sb.AppendLine("   }");
            }
            sb.AppendLine("}");

            return sb.ToString();
        }
    };
}
