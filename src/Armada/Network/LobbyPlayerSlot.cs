using Microsoft.Xna.Framework.Input;


namespace Armada.Network
{
    /// <summary>
    /// Player slot designator to be stored in a LobbyMemberHash's slot
    /// hash key.
    /// </summary>
    public enum LobbyPlayerSlot
    {
        /// <summary>
        /// None is -1 for a member without a slot; First to Fourth map to slots 0 to 3.
        /// </summary>
        None = -1,
        First = 0,
        Second,
        Third,
        Fourth
    }
}
