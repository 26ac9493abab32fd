/*
 * Holds entry and exit times, interrupt permissions and the start state for one posture such as
 * cloak, siege, flying or burrow; DataHashUtils hashes it as a whole.
 */
namespace ArmadaData {
    public class PostureData : IDataHash {
        public FInt EntryTime;
        public FInt ExitTime;
        public bool AllowEntryInterrupt;
        public bool AllowExitInterrupt;
        public bool StartsActive;

        public int GetDataHash()
        {
            return DataHashUtils.GetDataHash(this, false);
        }
    }
}
