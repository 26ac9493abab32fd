/*
 * Shared base for online lobbies. It reports every online capability flag as true and tracks one
 * lobby id. Start and Stop must alternate: Start throws if called twice, creates the cached
 * enter-parameter dictionaries and subscribes to reaction chat, and Stop clears them and resets
 * the id. Reaction chat messages are forwarded to SendChatMessage, and single-key player data
 * requests are wrapped into the list form.
 */
using System;
using System.Collections.Generic;

using Microsoft.Xna.Framework;

using ArmadaDebug;

namespace Armada.Network
{
    /// <summary>
    /// This class handles some of the more common actions of every online lobby.
    /// </summary>
    public abstract class OnlineLobbyBase : LobbyInterface
    {
        /// <summary>
        /// Stays Nil until a derived lobby assigns one, and Stop returns it to Nil.
        /// </summary>
        protected LobbyId _lobbyId = LobbyId.Nil;

        protected bool _lobbySearchCancelled;
        protected FilterMatchOptions _lobbySearchOptions;

        private bool _started;
        protected LobbyInfo _oldLobbyInfo;

        // These must cache the hash tables so they can be written to both before and after the lobby is created.
        protected Dictionary<LobbyHashKeys, object> _lobbyEnterParams;
        protected Dictionary<LobbyHashKeys, object> _lobbyPlayerEnterParams;

        public override bool SupportsPrivateLobbies { get { return true; } }
        public override bool CanInvite { get { return true; } }
        public override bool SupportsBots { get { return true;} }
        public override bool SupportsInvites { get { return true; } }
        public override bool SupportsObservers { get { return true; } }
        public override bool CanBackOutOfDeckSelection { get { return true; } }
        public override bool IsOnlineGame { get { return true; } }
        public override bool IsModTest { get { return false; } }

        public OnlineLobbyBase(GameWrapper game)
            : base(game)
        {
        }

        public override void Start()
        {
            if (_started)
                throw new Exception();

            _started = true;

            // New dictionaries are made on each Start, so values cached before a restart are
            // dropped.
            _lobbyEnterParams = new Dictionary<LobbyHashKeys, object>();
            _lobbyPlayerEnterParams = new Dictionary<LobbyHashKeys, object>();

            ReactionChat.EventReactionChatMessage += new ReactionChatHandler(OnReactionChatMessage);
        }

        public override void Stop()
        {
            _started = false;

            _lobbyEnterParams.Clear();
            _lobbyPlayerEnterParams.Clear();

            // A fresh delegate still removes the earlier subscription, because delegates compare
            // equal by target and method.
            ReactionChat.EventReactionChatMessage -= new ReactionChatHandler(OnReactionChatMessage);

            _lobbyId = LobbyId.Nil;
        }

        public override LobbyId GetLobbyId()
        {
            return _lobbyId;
        }

        protected Dictionary<LobbyHashKeys, object> GetLobbyEnterParams()
        {
            // Returns the cached instance itself, so changes made by the caller land in the
            // lobby's cache.
            Dictionary<LobbyHashKeys, object> result = _lobbyEnterParams;
            return result;
        }

        protected Dictionary<LobbyHashKeys, object> GetLobbyPlayerEnterParams()
        {
            Dictionary<LobbyHashKeys, object> result = _lobbyPlayerEnterParams;

            DebugTools.WriteDictionary(result, "<em>GetLobbyPlayerEnterParams</em>", DebugTools.Categories.NetworkInterfaceLayer, DebugTools.Importance.INFO);

            return result;
        }

        private void OnReactionChatMessage(int gamepadIndex, string chatMsg)
        {
            this.SendChatMessage(gamepadIndex, chatMsg, true);
        }

        public override void RequestSetPlayerData(PlayerId id, LobbyHashKeys key, object value)
        {
            // Wraps one key and value in a one-item list for the list overload.
            RequestSetPlayerData(id, new List<KeyValuePair<LobbyHashKeys, object>>(){new KeyValuePair<LobbyHashKeys,object>(key, value)});
        }
    }
}
