/*
 * Read-only view of a user: player index, offline and online handles, name and online flags.
 * Handle takes an IdType to choose between the kinds of handle.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Armada.Network;

namespace Armada
{
    public interface User
    {
        bool IsReleased { get; }
        PlayerIndex PlayerIndex { get; }
        int OfflineHandle { get; }
        ulong OnlineHandle { get; }
        ulong Handle(IdType type);
        string Name { get; }
        bool AllowOnline { get; }
        bool LoggedInToRemoteService { get; }
    }
}
