/*
 * A value-type event payload that wraps a single PlayerInfo.
 */
namespace Armada.Network
{
    public struct PlayerInfoArgs
    {
        public PlayerInfoArgs(PlayerInfo info)
        {
            this.Info = info;
        }

        public PlayerInfo Info;
    }
}
