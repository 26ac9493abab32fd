/*
 * Describes lobbies and their players, and defines the contract each platform's lobby layer
 * implements. LobbyInfo is a value snapshot of a lobby. Its ToDictionary flattens it by reflection
 * into entries keyed by name, expanding the players into per-player keys, and its ToString renders
 * it for logs. PlayerInfo is one lobby member whose equality depends only on its Id and whose
 * Clone also copies the deck. LobbyInterface holds the lobby event listeners, the shared key and
 * separator formats, and the deck string encoding used by ConvertToArgs and ParsePlayerDeck; all
 * its other members are abstract.
 */
#region

using                           System;
using                           System.Collections.Generic;
using                           System.Globalization;
using                           System.Text;
using                           ArmadaDebug;
using                           Armada.Utils;
using                           ArmadaData;
using                           Armada.PlayerState;

#endregion

namespace                       Armada.Network
{
    /// <summary>
    /// As a struct it is copied on assignment, but Players is a reference, so copies share one
    /// player list. Every public field name becomes a key in ToDictionary, so renaming a field
    /// changes those keys.
    /// </summary>
    public struct LobbyInfo
    {
        // Lobby Model Description
        public string Name;
        public string VersionHash;
        public string LobbyPassword;
        public MatchProgress MatchProgress;
        public LobbyType LobbyType;
        public int                 LowEndInclusive;
        public int                 HighEndInclusive;
        public int                 OwnerTier;
        public int                 ArenaLobbyAge;
        public SessionDescription  WorldDescription;

        public string              ModIdentifier;
        public int                 PlayerSlotsAvailable;
        public string              WorldRandomSeed;
        public bool                ShowMapInUi;
        public int                 SessionRandomSeed;
        public int                 DesyncCheckInterval;
        public MatchAccessibility  Accessibility;
        public int                 ActiveLobbyTimer;
        public int                 MatchTime;
        public bool                DisableCrossplay;

        /// <summary>
        /// May be null; ToDictionary treats a null list as empty.
        /// </summary>
        public List<PlayerInfo>    Players;

        /// <summary>
        /// Each field other than Players is added under its own name with its boxed value; nested
        /// values such as WorldDescription are stored whole, not flattened.
        /// </summary>
        public Dictionary<string, object> ToDictionary()        
        {
            var args = new Dictionary<string, object>();
            foreach (var info in GetType().GetFields()) {
                // Detects the Players field by name; a null Players list adds no entries.
                if (info.Name == "Players") 
                {

                    foreach (var player in Players ?? new List<PlayerInfo>()) 
                    {
                        foreach (var subInfo in player.GetType().GetFields()) 
                        {
                            // Key is the name, with the slot added when it is not 4, then the
                            // field name; duplicate keys keep the first value.
                            var playerName = player.Id.Name;
                            // Example: a player named Rook in slot 2 gives keys such as
                            // Rook2.Team, and in slot 4 Rook.Team; two players with the same name
                            // and slot produce the same keys.
                            if (player.Id.Slot != 4)
                                playerName += player.Id.Slot;
                            playerName += "." + subInfo.Name;
                            if (!args.ContainsKey(playerName))
                                args.Add(playerName, subInfo.GetValue(player));
                        }
                    }

                } 
                else 
                {
                    // Field names contain no dot while every player key does, so this Add cannot
                    // collide with a key already added for a player.
                    args.Add(info.Name, info.GetValue(this));
                }
            }

            return args;
        }

        /// <summary>
        /// Prints the lobby fields, then each player, for logs. Some labels differ from the field
        /// names: GameType is LobbyType, ModPath is ModIdentifier and CurrentRank is CurrentTier.
        /// PlayerSlotsAvailable and DisableCrossplay are not printed, and a null LobbyPassword
        /// prints as empty.
        /// </summary>
        public override string          ToString()
        {
            var result = new StringBuilder();
            result.AppendLine("LobbyInfo=");
            result.AppendLine("{");
            result.AppendFormat("   Name :                {0}\n", Name);
            result.AppendFormat("   VersionHash :         {0}\n", VersionHash);
            result.AppendFormat("   LobbyPassword :       {0}\n", LobbyPassword ?? string.Empty);
            result.AppendFormat("   MatchProgress :       {0}\n", MatchProgress);
            result.AppendFormat("   GameType :            {0}\n", LobbyType);
            result.AppendFormat("   WorldDescription.Id : {0}\n", WorldDescription.Id);
            result.AppendFormat("   WorldRandomSeed :     {0}\n", WorldRandomSeed);
            result.AppendFormat("   ModPath :             {0}\n", ModIdentifier);
            result.AppendFormat("   LowEndInclusive :     {0}\n", LowEndInclusive);
            result.AppendFormat("   HighEndInclusive :    {0}\n", HighEndInclusive);
            result.AppendFormat("   OwnerTier :           {0}\n", OwnerTier);
            result.AppendFormat("   ArenaLobbyAge :       {0}\n", ArenaLobbyAge);
            result.AppendFormat("   ShowMapInUi :         {0}\n", ShowMapInUi);
            result.AppendFormat("   SessionRandomSeed :   {0}\n", SessionRandomSeed);
            result.AppendFormat("   DesyncCheckInterval : {0}\n", DesyncCheckInterval);
            result.AppendFormat("   Accessibility :       {0}\n", Accessibility);
            result.AppendFormat("   ActiveLobbyTimer :    {0}\n", ActiveLobbyTimer);
            result.AppendFormat("   MatchTime :           {0}\n", MatchTime);
            result.AppendLine();

            for (int i = 0;i < Players.Count; ++i)
            {
                PlayerInfo  player=Players[i];
                result.AppendFormat("   Players[{0}]=\n", i);
                result.AppendLine("   {");
                result.AppendFormat("      Id :                     {0}\n", player.Id.ToDebugString());
                result.AppendFormat("      Owner :                  {0}\n", player.Owner);
                result.AppendFormat("      IsSecondary :            {0}\n", player.IsSecondary);
                result.AppendFormat("      MachinePrimaryPlayerId : {0}\n", player.MachinePrimaryPlayerId);
                result.AppendFormat("      Faction :                {0}\n", player.Faction);
                result.AppendFormat("      Team :                   {0}\n", player.Team);
                result.AppendFormat("      Flag :                   {0}\n", player.Flag);
                result.AppendFormat("      Platform :               {0}\n", player.Platform);
                result.AppendFormat("      Tolerance :              {0}\n", player.Tolerance);
                result.AppendFormat("      CurrentRank :            {0}\n", player.CurrentTier);
                result.AppendFormat("      Personality :            {0}\n", player.Personality);
                result.AppendFormat("      NetworkType :            {0}\n", player.NetworkType);
                result.AppendFormat("      PlayerType :             {0}\n", player.PlayerType);
                result.AppendFormat("      PlayerSlot :             {0}\n", player.PlayerSlot);
                result.AppendFormat("      Deck :                   {0}\n", player.Deck);
                result.AppendFormat("      State :                  {0}\n", player.State);
                result.AppendLine("   }");
            }

            result.AppendLine("}");
            return result.ToString();
        }

    }
    /// <summary>
    /// Identity is the Id alone: two infos with the same Id compare equal even when their team,
    /// deck or state differ.
    /// </summary>
    public class PlayerInfo : IEquatable<PlayerInfo> {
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
        /// <summary>
        /// Starts at -1 rather than 0; Clone carries the value over as is.
        /// </summary>
        public int CurrentTier = -1;
        public NetworkTypes NetworkType;
        public PlayerType PlayerType;
        public LobbyPlayerSlot PlayerSlot;
        /// <summary>
        /// Each new info gets its own deck; Clone replaces it with a copy of the source deck.
        /// </summary>
        public DeckData Deck = new DeckData();
        public PlayerLobbyState State;

        /// <summary>
        /// Every field is copied by assignment except Deck, which goes through DeckData.Clone
        /// instead of sharing the reference.
        /// </summary>
        public PlayerInfo           Clone()
        {
            PlayerInfo  result=new PlayerInfo {
                Id          =this.Id,
                Owner       =this.Owner,
                IsSecondary =this.IsSecondary,

                MachinePrimaryPlayerId =this.MachinePrimaryPlayerId,
                Faction     =this.Faction,
                Team        =this.Team,
                Flag        =this.Flag,
                Platform    =this.Platform,
                Tolerance   =this.Tolerance,
                CurrentTier =this.CurrentTier,
                Personality =this.Personality,
                NetworkType =this.NetworkType,
                PlayerType  =this.PlayerType,
                PlayerSlot  =this.PlayerSlot,
                Deck        =this.Deck.Clone(),
                State       =this.State
            };
            return  result;
        }

        /// <summary>
        /// Requires exactly the same runtime type, so an instance of a subclass never equals a
        /// plain PlayerInfo; after that, the Ids decide.
        /// </summary>
        public override bool        Equals(object obj)
        {
            // If parameter is null, return false.
            if(object.ReferenceEquals(obj,null) || this.GetType()!=obj.GetType())
                return  false;

            var  player2=obj as PlayerInfo;
            return  player2==null ? false : player2.Id==this.Id;
        }

        /// <summary>
        /// Unlike Equals(object), this overload does not check the runtime type.
        /// </summary>
        public  bool Equals(PlayerInfo other)
        {
            // if parameter is null, return false.
            if(object.ReferenceEquals(other,null))
                return false;
            // Compare the Ids
            return other.Id == Id;
        }

        /// <summary>
        /// Two nulls give true through ReferenceEquals, one null gives false, and otherwise the Ids
        /// decide. The casts to object keep the null checks from calling this operator again.
        /// </summary>
        public  static  bool    operator==(PlayerInfo a,PlayerInfo b)
        {
            if(object.ReferenceEquals(a,b))
                return true;
            if(((object)a==null) || ((object)b==null))
                return false;
            return a.Equals(b);
        }
        public  static  bool    operator!=(PlayerInfo a,PlayerInfo b)
        {
            return !(a==b);
        }


        /// <summary>
        /// Uses the same labels as the player section of LobbyInfo.ToString, except that the slot
        /// is labelled LobbySlot.
        /// </summary>
        public override string      ToString()
        {
            var result = new StringBuilder();
            result.AppendLine("Player=");
            result.AppendLine("{");
            result.AppendFormat("   Id :                        {0}\n", Id.ToDebugString());
            result.AppendFormat("   Owner :                     {0}\n", Owner);
            result.AppendFormat("   IsSecondary :               {0}\n", IsSecondary);
            result.AppendFormat("   MachinePrimaryPlayerId :    {0}\n", MachinePrimaryPlayerId);
            result.AppendFormat("   Faction :                   {0}\n", Faction);
            result.AppendFormat("   Team :                      {0}\n", Team);
            result.AppendFormat("   Flag :                      {0}\n", Flag);
            result.AppendFormat("   Platform :                  {0}\n", Platform);
            result.AppendFormat("   Tolerance :                 {0}\n", Tolerance);
            result.AppendFormat("   CurrentRank :               {0}\n", CurrentTier);
            result.AppendFormat("   Personality :               {0}\n", Personality);
            result.AppendFormat("   NetworkType :               {0}\n", NetworkType);
            result.AppendFormat("   PlayerType :                {0}\n", PlayerType);
            result.AppendFormat("   LobbySlot   :               {0}\n", PlayerSlot);
            result.AppendFormat("   Deck :                      {0}\n", Deck);
            result.AppendFormat("   State :                     {0}\n", State);
            result.AppendLine("}");

            return  result.ToString();
        }

        // I don't think we want to ban them but we could by adding a function to do so, this just denotes them
        public bool IsCheater() {
            var lhandle = this.Id.NetId.Handle;
            if (lhandle.ToString().Equals(@"100000000000000001") ||
                lhandle.ToString().Equals(@"100000000000000002"))
                return true;
            else
                return false;
        }
    }
    /// <summary>
    /// Platform lobby layers derive from this class; only the listeners, constants, key formatting
    /// and deck helpers are implemented here.
    /// </summary>
    public abstract class LobbyInterface {
        public abstract bool SupportsPrivateLobbies { get; }
        public abstract bool SupportsInvites { get; }
        public abstract bool SupportsBots { get; }
        public abstract bool SupportsObservers { get; }
        /// <summary>
        /// Is invites allowed in this lobby / platform? Used for menus to work out if invite option is available
        /// </summary>
        public abstract bool CanInvite { get; }
        /// <summary>
        /// If a player has connected to a lobby, but is waiting for something to happen like entering a password, can they back out.
        /// </summary>
        public abstract bool CanBackOutOfDeckSelection { get; }

        /// <summary>
        /// Listeners are public fields created once per instance, so subscribers attach to them
        /// directly.
        /// </summary>
        public EventListener<EventArgsLobbyCreated> EventLobbyCreated = new EventListener<EventArgsLobbyCreated>();
        public EventListener<EventArgsLobbyEntered> EventLobbyEntered = new EventListener<EventArgsLobbyEntered>();
        public EventListener<EventArgsLobbyLeft> EventLobbyLeft = new EventListener<EventArgsLobbyLeft>();
        public EventListener<EventArgs> EventLobbyServiceDisconnected = new EventListener<EventArgs>();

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
        /// Single-character prefixes and separators shared with derived classes.
        /// FormatPlayerDataKey and FormatPlayerId write @ and | as literals rather than through
        /// these constants, so the two must be kept in step.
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

        public LobbyInterface(GameWrapper game) {
            _game = game;
        }

        /// <summary>
        /// Builds NetId@Slot|key, where the key part is the ToIntStringCached text of the enum
        /// value; the part before | matches FormatPlayerId for the same player.
        /// </summary>
        public static string FormatPlayerDataKey(PlayerId id, LobbyHashKeys key) {
            return string.Format("{0}@{1}|{2}", id.NetId, id.Slot, key.ToIntStringCached());
        }

        // This is sometimes stored in other strings besides the constant keyed one, so if it's ever changed this can make
        // moving it around much easier.
        public static string FormatPlayerId(PlayerId id) {
            return string.Format("{0}@{1}", id.NetId, id.Slot);
        }

        public static readonly string DefaultPassword = ".............";

        /// <summary>
        /// Joins each card's StructureData.GetStructureIndex with commas, in deck order and with no
        /// trailing comma; an empty deck gives an empty string. Example: indices 3, 0 and 12 give
        /// 3,0,12.
        /// </summary>
        public static string ConvertToArgs(DeckData deck) {
            var cmd = new List<KeyValuePair<LobbyHashKeys, object>>();
            var sb = new StringBuilder();
            for (int j = 0; j < deck.Cards.Count; j++) {
                var card = deck.Cards[j];
                int index = StructureData.GetStructureIndex(card.Data);
                sb.Append(index);
                if (j < deck.Cards.Count - 1)
                    sb.Append(',');
            }

            return sb.ToString();
        }

        /// <summary>
        /// Reads at most the first 10 entries; a null string returns a fresh empty deck. An entry
        /// that fails to parse or is negative still fills its slot, with a null card. Example:
        /// 3,x,-1 sets slot 0 from GetDeckItem(3) and slots 1 and 2 to null.
        /// </summary>
        public static DeckData ParsePlayerDeck(string deckString) {
            var deck = new DeckData();
            if (deckString != null) {
                var deckSpecs = deckString.Split(',');
                for (int j = 0; j < Math.Min(deckSpecs.Length, 10); j++) {
                    StructureData cardData = null;
                    int dataIndex;
                    // NumberStyles.Any with the invariant culture accepts surrounding whitespace,
                    // signs and group separators, whatever the player's locale.
                    if (int.TryParse(deckSpecs[j], NumberStyles.Any, CultureInfo.InvariantCulture, out dataIndex) &&
                        dataIndex >= 0)
                        cardData = StructureData.GetDeckItem(dataIndex);
                    deck.SetCard(j, cardData);
                }
            }

            return deck;
        }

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
        /// <summary>
        /// The lobby id is optional and defaults to null.
        /// </summary>
        public abstract void LeaveLobby(LobbyId? lid = null);
        /// <summary>
        /// RequestSetData and RequestSetPlayerData mirror SetData and SetPlayerData key for key;
        /// how each request is applied is left to the implementation.
        /// </summary>
        public abstract void RequestSetData(LobbyHashKeys key, object value);
        public abstract void RequestSetData(List<KeyValuePair<LobbyHashKeys, object>> args);
        /// <summary>
        /// The generic overloads accept only value types that implement IConvertible, such as enums
        /// and numbers; strings and other objects use the separate overloads.
        /// </summary>
        public abstract void RequestSetPlayerData<T>(PlayerId player, LobbyHashKeys key, T value)
            where T : struct, IConvertible;
        public abstract void RequestSetPlayerData(PlayerId player, LobbyHashKeys key, string value);
        public abstract void RequestSetPlayerData(PlayerId player, LobbyHashKeys key, object value);
        public abstract void RequestSetPlayerData(PlayerId player, List<KeyValuePair<LobbyHashKeys, object>> args);
        // Only call locally
        public abstract void SetData<T>(LobbyHashKeys key, T value) where T : struct, IConvertible;
        public abstract void SetData(LobbyHashKeys key, int value);
        public abstract void SetData(LobbyHashKeys key, string value);
        public abstract void SetData(LobbyHashKeys key, object value);
        public abstract void SetPlayerData<T>(PlayerId player, LobbyHashKeys key, T value) where T : struct, IConvertible;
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

        /// <summary>
        /// Returns the PlayerId assigned to the new bot.
        /// </summary>
        public abstract PlayerId AddBot(int faction, int team, int personality, LobbyPlayerSlot playerSlot);

        public abstract bool IsOnlineGame { get; } // Tells us whether the lobby is a type of online lobby at all

        public abstract LobbyDescription GetLobbyDescription(LobbyId lobbyId);

        public abstract void PrintLobbyData();

        /// <summary>
        /// This is for autoreadying dev games
        /// </summary>
        public abstract bool IsModTest { get; }
    }
}
