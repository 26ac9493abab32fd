using System.Collections.Generic;
using Microsoft.Xna.Framework.Input;


namespace Armada.Network
{
    // Interface used to allow services such as GalaxyMatchmaking or SteamMatchmaking
    // to edit data such as the kind of map that's being played on the fly.
    public interface IPlatformMatchmakingListener
    {
        /// <summary>
        /// Each handler receives a success flag or response code and a message to show when the
        /// call fails.
        /// </summary>
        void HandleLobbyList(List<LobbyId> found, bool success, string message);
        void HandleLobbyCreated(LobbyId lobbyid, bool success, string message);
        void HandleLobbyEntered(LobbyId lobbyid, LobbyEnteredResponse responseCode, string message);
        void HandleLobbyLeft(LobbyId lobbyid, bool success, string message);
        void HandleLobbyDataUpdated(LobbyId lobbyid, bool success, string message);
        void HandleLobbyChatMessage(LobbyId lobbyid, NetPlayerId nid, string text);
        /// <summary>
        /// changeType tells handlers whether a member entered, left, was kicked, was banned or was
        /// disconnected.
        /// </summary>
        void HandleLobbyMemberStateChange(LobbyId lobbyid, NetPlayerId nid, LobbyMemberStateChangeType changeType);
    }
}
