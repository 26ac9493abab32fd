/*
 * Turns lobby key/value pairs into typed fields. Most fields are nullable, so a consumer can tell
 * which values a request carried: a field stays null when its key did not appear. Each constructor
 * records the source player and passes every pair to SetValue as a string, and SetValue parses
 * that string according to the key. Text that does not parse throws from the constructor, so a
 * request is built either whole or not at all.
 */
using System;
using System.Collections.Generic;

namespace Armada.Network
{
    public class RequestArgs
    {
        /// <summary>
        /// Null is allowed and is stored as given.
        /// </summary>
        public PlayerId? Source;
        public String VersionHash;
        public String Name;
        public int? DesyncCheckInterval;
        public UInt64? WorldId;
        /// <summary>
        /// TeamConfig, UseRandomWorld and ShowWorldInUI are not nullable. A missing key leaves
        /// their default value, which looks the same as an explicit default.
        /// </summary>
        public ArmadaData.Entities.WorldGenData.TeamConfig TeamConfig;
        public SessionDescription.SessionSource UseRandomWorld;
        public bool ShowWorldInUI;
        public bool? DisableCrossplay;
        public int? DeckSize;
        public String RandomWorldSeed;
        public String Mod;
        public int? PlayerSlotsAvailable;
        public PlayerLobbyState? PlayerState;
        public LocalPlayerRequest? PlayerExists;
        public LobbyPlayerSlot? PlayerSlot;
        public PlayerType? PlayerType;
        public bool? IsBot;
        public LobbyType? LobbyType;
        /// <summary>
        /// Deck is filled from PLAYER_DECK through LobbyInterface.ParsePlayerDeck, and stays null
        /// when that key is absent.
        /// </summary>
        public ArmadaData.DeckData Deck;
        public int? Faction;
        public int? Team;
        public int? Flag;
        public Player.Platform? Platform;
        public int? Personality;
        public int? MatchTime;
        public int? LowEndInclusive;
        public int? HighEndInclusive;
        public int? PlayerTier;
        public int? OwnerTier;
        public bool? IsMatchmakingLobby;
        public MatchAccessibility? Accessibility;
        public string LobbyPassword;
        public ArmadaData.OptionsData.NetworkOptions.Regions? Region;

        /// <summary>
        /// A null list leaves only Source set. A null Value in any item throws on ToString. When a
        /// key repeats, the later item overwrites the earlier one.
        /// </summary>
        public RequestArgs(
            PlayerId? source,
            List<KeyValuePair<LobbyHashKeys, object>> requests)
        {
            this.Source = source;

            if (requests != null)
            {
                foreach (KeyValuePair<LobbyHashKeys, object> item in requests)
                {
                    this.SetValue(item.Key, item.Value.ToString());
            }
        }
        }

        /// <summary>
        /// The value goes through ToString. A bool gives "True", which bool.Parse accepts, but a
        /// boxed enum gives its member name, which the int.Parse cases reject with FormatException.
        /// Numeric keys therefore need integer values.
        /// </summary>
        public RequestArgs(
            PlayerId? source,
            LobbyHashKeys key,
            object value)
        {
            this.Source = source;
            SetValue(key, value.ToString());
        }

        /// <summary>
        /// A string argument binds to this overload and is passed on unchanged.
        /// </summary>
        public RequestArgs(
            PlayerId? source,
            LobbyHashKeys key,
            string value)
        {
            this.Source = source;
            SetValue(key, value);
        }

        /// <summary>
        /// Unparseable text throws FormatException, and numbers out of range for the parse type
        /// throw OverflowException. Keys that are not listed are ignored.
        /// </summary>
        private void SetValue(LobbyHashKeys key, string value)
        {
            switch (key)
            {
                case LobbyHashKeys.VERSION_HASH:
                    this.VersionHash = value;
                    break;
                case LobbyHashKeys.DESYNC_CHECK_INTERVAL:
                    this.DesyncCheckInterval = int.Parse(value);
                    break;
                case LobbyHashKeys.ACCESSIBILITY:
                    // Enum casts do not check that the value is defined: "7" yields member value 7
                    // even if no member has it.
                    this.Accessibility = (MatchAccessibility)int.Parse(value);
                    break;
                case LobbyHashKeys.REGION:
                    this.Region = (ArmadaData.OptionsData.NetworkOptions.Regions)int.Parse(value);
                    break;
                case LobbyHashKeys.WORLD_ID:
                    this.WorldId = UInt64.Parse(value);
                    break;
                case LobbyHashKeys.GAME_TYPE:
                    // The text is parsed as int and then cut to a byte before the cast. In the
                    // default unchecked context "258" becomes 2. PLAYER_STATE and PLAYER_TYPE work
                    // the same way.
                    this.TeamConfig = (ArmadaData.Entities.WorldGenData.TeamConfig)(byte)int.Parse(value);
                    break;
                case LobbyHashKeys.SESSION_SOURCE:
                    this.UseRandomWorld = (SessionDescription.SessionSource)int.Parse(value);
                    break;
                case LobbyHashKeys.WORLD_RANDOM_SEED:
                    this.RandomWorldSeed = value;
                    break;
                case LobbyHashKeys.SHOW_WORLD_IN_UI:
                    this.ShowWorldInUI = bool.Parse(value);
                    break;
                case LobbyHashKeys.DECK_SIZE:
                    this.DeckSize = int.Parse(value);
                    break;
                case LobbyHashKeys.NAME:
                    this.Name = value;
                    break;
                case LobbyHashKeys.PLAYER_SLOTS_AVAILABLE:
                    this.PlayerSlotsAvailable = int.Parse(value);
                    break;
                case LobbyHashKeys.PLAYER_EXISTS:
                    // The mapping is inverted: "True" becomes LocalPlayerRequest value 0 and
                    // "False" becomes value 1.
                    this.PlayerExists = (LocalPlayerRequest)(bool.Parse(value) ? 0 : 1);
                    break;
                case LobbyHashKeys.PLAYER_STATE:
                    this.PlayerState = (PlayerLobbyState)(byte)int.Parse(value);
                    break;
                case LobbyHashKeys.PLAYER_SLOT:
                    this.PlayerSlot = (LobbyPlayerSlot)int.Parse(value);
                    break;
                case LobbyHashKeys.LOBBY_TYPE:
                    this.LobbyType = (LobbyType)int.Parse(value);
                    break;
                case LobbyHashKeys.LOW_END_INCLUSIVE:
                    this.LowEndInclusive = int.Parse(value);
                    break;
                case LobbyHashKeys.HIGH_END_INCLUSIVE:
                    this.HighEndInclusive = int.Parse(value);
                    break;
                case LobbyHashKeys.OWNER_TIER:
                    this.OwnerTier = int.Parse(value);
                    break;
                case LobbyHashKeys.PLAYER_TIER:
                    this.PlayerTier = int.Parse(value);
                    break;
                case LobbyHashKeys.PLAYER_TYPE:
                    this.PlayerType = (PlayerType)(byte)int.Parse(value);
                    break;
                case LobbyHashKeys.IS_BOT:
                    this.IsBot = bool.Parse(value);
                    break;
                case LobbyHashKeys.FACTION:
                    this.Faction = int.Parse(value);
                    break;
                case LobbyHashKeys.PLAYER_TEAM:
                    this.Team = int.Parse(value);
                    break;
                case LobbyHashKeys.FLAG:
                    this.Flag = int.Parse(value);
                    break;
                case LobbyHashKeys.PLATFORM:
                    this.Platform = (Player.Platform)int.Parse(value);
                    break;
                case LobbyHashKeys.PERSONALITY:
                    this.Personality = int.Parse(value);
                    break;
                case LobbyHashKeys.MATCH_TIME:
                    this.MatchTime = int.Parse(value);
                    break;
                case LobbyHashKeys.PLAYER_DECK:
                    this.Deck = LobbyInterface.ParsePlayerDeck(value);
                    break;
                case LobbyHashKeys.MOD:
                    this.Mod = value;
                    break;
                case LobbyHashKeys.DISABLE_CROSSPLAY:
                    this.DisableCrossplay= bool.Parse(value);
                    break;
                case LobbyHashKeys.LOBBY_PASSWORD:
                    this.LobbyPassword = value;
                    break;
                // These keys, and any key not listed, are accepted and dropped, so the fields are
                // left as they were.
                case LobbyHashKeys.MATCH_PROGRESS:
                case LobbyHashKeys.INPUT_DELAY:
                case LobbyHashKeys.SESSION_RANDOM_SEED:
                case LobbyHashKeys.ARENA_LOBBY_AGE:
                default:
                    break;
            }
        }
    }
}
