using Microsoft.Xna.Framework.Input;


namespace Armada.Network
{
    /// <summary>
    /// These keys serve as keys for the hashes of data values such as PLAYER_SLOT
    /// having a value of the assigned player slot number in an online lobby.
    /// 
    ///  <para>The keys after PLAYER_KEY_LAST are for values not specific to a player within a lobby, such as NAME being the name of the lobby.</para>
    /// </summary>
    public enum LobbyHashKeys : byte
    {
        /// <summary>
        /// Keys for each player's own data; PLAYER_SLOT to PLAYER_DECK take the values 0 to 11.
        /// </summary>
        PLAYER_SLOT = 0,
        PLAYER_STATE,
        PLAYER_TEAM,
        PLAYER_TYPE,
        IS_BOT,
        PLAYER_EXISTS,
        FACTION,
        FLAG,
        PERSONALITY,
        PLAYER_TIER,
        PLATFORM,
        PLAYER_DECK,

        /// <summary>
        /// Bounds of the per-player key range, so any new player key must be added before
        /// PLAYER_DECK and PLAYER_KEY_LAST moved with it.
        /// </summary>
        PLAYER_KEY_FIRST = PLAYER_SLOT,
        PLAYER_KEY_LAST = PLAYER_DECK,

        /// <summary>
        /// Keys for the whole lobby start at 12, right after PLAYER_DECK (11), so the two ranges
        /// never overlap.
        /// </summary>
        NAME = 12,
        MATCH_PROGRESS,
        INPUT_DELAY,
        WORLD_ID,
        SHOW_WORLD_IN_UI,
        DECK_SIZE,
        VERSION_HASH,
        GAME_TYPE,
        REGION,
        SESSION_RANDOM_SEED,
        SESSION_SOURCE,
        WORLD_RANDOM_SEED,
        PLAYER_SLOTS_AVAILABLE,
        DESYNC_CHECK_INTERVAL,
        ACCESSIBILITY,
        MATCH_TIME,
        LOBBY_TYPE,
        ARENA_LOBBY_AGE,
        LOW_END_INCLUSIVE,
        HIGH_END_INCLUSIVE,
        OWNER_TIER,
        MOD,

        /// <summary>
        /// Set to 101 to keep a gap after the other lobby keys; DISABLE_CROSSPLAY is 102. All
        /// values must stay within one byte.
        /// </summary>
        LOBBY_PASSWORD = 101,
        DISABLE_CROSSPLAY
    }
}
