/*
 * A value-type event payload that wraps a single PlayerId.
 */
namespace Armada.Network
{
    public struct PlayerIdArgs
    {
        public PlayerIdArgs(PlayerId id)
        {
            this.Id = id;
        }

        public PlayerId Id;
    }
}
