namespace Armada
{
    /// <summary>
    /// The values are explicit, so reordering members keeps their numbers.
    /// </summary>
    public enum DialogType
    {
        PersistentQuest = 0,
        PersistentRetry = 1,
        PersistentWarp = 2,
        PersistentTalk = 3,
        PersistentLock = 4,
        CommanderBarkError = 5,
        CommanderBarkRally = 6,
        CommanderBarkFlavor = 7,
        CommanderBarkAlert = 8,
        Talk = 9,
        StoryRetryTalk = 10,
        /// <summary>
        /// Shown to every player, whatever the dialog's faction.
        /// </summary>
        MessageCommunal = 11,
    }
}
