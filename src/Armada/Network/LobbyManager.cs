/*
 * A singleton that picks the lobby backend (online or offline) and owns the custom-lobby and
 * arena-matchmaking model/controller pairs bound to it. Init must run first: it builds both
 * backends and records the session that starts. SetLobbyInterface tears down the previous state,
 * builds fresh pairs, subscribes them to the chosen backend and starts it. Update then drives the
 * controllers and the backend every frame. During an online custom match in progress, Update also
 * reports local human players to the platform.
 */
using System;
using System.Collections.Generic;

using Armada;
using Armada.Graphics;
using Armada.SessionUtil;
using Armada.Utils;

using ArmadaDebug;

namespace Armada.Network
{
    public class LobbyManager : Singleton<LobbyManager>
    {
        public CustomLobbyModel CustomLobbyModel {get; private set;}
        public CustomLobbyController CustomLobbyController {get; private set;}

        public ArenaMatchmakingModel ArenaMatchmakingModel {get; private set;}
        public ArenaMatchmakingController ArenaMatchmakingController {get; private set;}

        /// <summary>
        /// Init fills this with exactly one Online and one Local entry.
        /// </summary>
        public Dictionary<LobbyInterfaceTypes, LobbyInterface> LobbyInterfaces;

        private GameWrapper GameManager;
        /// <summary>
        /// Set only by SetLobbyInterface; ClearLobbyInterface stops it and sets it to null.
        /// </summary>
        private LobbyInterface _activeNetworkInterface;

        public LobbyInterface ActiveLobby { get { return _activeNetworkInterface; } }

        private SessionManager _sessionManager;
        /// <summary>
        /// A scratch list reused by Update so no new list is allocated each frame.
        /// </summary>
        private List<Player> _localHumanPlayers = new List<Player>();

        /// <summary>
        /// Stops the backend before dropping it. It unsubscribes both controllers so the dropped
        /// objects no longer react to network events, and removes the game-started listeners. Each
        /// step is skipped when its object is already null, so repeated calls are allowed.
        /// </summary>
        public void ClearLobbyInterface()
        {
            Console.WriteLine("ClearLobbyInterface");

            if (_activeNetworkInterface != null)
            {
                _activeNetworkInterface.Stop();
                _activeNetworkInterface = null;
            }

            if (this.CustomLobbyController != null)
            {
                this.CustomLobbyController.UnsubscribeFromNetworkEvents();
                this.CustomLobbyController.EventGameStarted.ClearListeners();
                this.CustomLobbyController = null;
            }

            if (this.ArenaMatchmakingController != null)
            {
                this.ArenaMatchmakingController.UnsubscribeFromNetworkEvents();
                this.ArenaMatchmakingController = null;
            }

            this.CustomLobbyModel = null;
            this.ArenaMatchmakingModel = null;
        }

        /// <summary>
        /// Needs Init to have run, because it reads LobbyInterfaces and GameManager. The arena
        /// controller gets menuManager's GameManager, while the custom controller gets the one
        /// stored by Init. Game starts reported by the custom controller are forwarded to
        /// menuManager.OnGameStart.
        /// </summary>
        public LobbyInterface SetLobbyInterface(LobbyInterfaceTypes netInterface, GUIShell menuManager, bool enableArenaMatchmaking)
        {
            ClearLobbyInterface();

            Console.WriteLine("SetLobbyInterface");

            this.ArenaMatchmakingModel = new ArenaMatchmakingModel();
            this.ArenaMatchmakingModel.Me = Party.PrimaryLocalPlayer;

            DebugTools.Assert(Party.PrimaryLocalPlayer != PlayerId.Nil, "LobbyManager.SetLobbyInterface: primary local player is null");

            this.ArenaMatchmakingController = new ArenaMatchmakingController(this.ArenaMatchmakingModel);
            this.ArenaMatchmakingController.SetGameWrapper(menuManager.GameManager);

            this.CustomLobbyModel = new CustomLobbyModel();
            this.CustomLobbyController = new CustomLobbyController(this.CustomLobbyModel, GameManager);
            this.CustomLobbyController.EventGameStarted.Listen(menuManager.OnGameStart);

            // Any value other than Local or Online throws. By that point the previous backend is
            // already stopped and the new pairs already exist.
            switch (netInterface)
            {
                case LobbyInterfaceTypes.Local:
                    _activeNetworkInterface = LobbyInterfaces[LobbyInterfaceTypes.Local];
                    break;

                case LobbyInterfaceTypes.Online:
                    _activeNetworkInterface = LobbyInterfaces[LobbyInterfaceTypes.Online];
                    break;

                default:
                    throw new System.Exception(String.Format("Unhandled/invalid case for enum value '{0}'.", netInterface));
            }

            this.CustomLobbyController.SubscribeToNetworkEvents(_activeNetworkInterface);

            // The arena controller is always created and updated, but it hears network events only
            // when this flag is true.
            if (enableArenaMatchmaking)
            {
                this.ArenaMatchmakingController.SubscribeToNetworkEvents(_activeNetworkInterface);
            }

            // Start runs after the subscriptions, so any events raised while starting can reach
            // the controllers.
            if (_activeNetworkInterface != null)
            {
                _activeNetworkInterface.Start();
            }

            GameManager.SetActiveDataSet(GameWrapper.DataSets.Multiplayer);

            return _activeNetworkInterface;
        }

        /// <summary>
        /// Creates both backends with the same game wrapper and listens for session start and end.
        /// </summary>
        public void Init(GameWrapper mgr)
        {
            GameManager = mgr;

            LobbyInterfaces = new Dictionary<LobbyInterfaceTypes, LobbyInterface>()
            {
                { LobbyInterfaceTypes.Online, new OnlineLobby(GameManager) },
                { LobbyInterfaceTypes.Local, new OfflineLobby(GameManager) }
            };

            GameManager.SessionStartedEvent.Listen(OnSessionStarted);
            GameManager.SessionEndedEvent.Listen(OnSessionEnded);
        }

        private void OnSessionStarted(object sender, SessionManager sessionManager)
        {
            // The "as" cast yields null for any other SessionManager type. A null here turns off
            // the realtime-multiplayer notice in Update.
            _sessionManager = sessionManager as Armada.SessionUtil.SessionGameManager;
        }

        private void OnSessionEnded(object sender, SessionManager sessionManager)
        {
            DebugTools.Info()?.Emit("LobbyManager.OnSessionEnded(sender={0}, sessionManager={1}) called.", "sender", "sessionManager");

            if (_sessionManager == null)
            {
                return;
            }

            // Only the recorded session clears the field. An end event from a different session
            // manager leaves the current one in place.
            if (Object.ReferenceEquals(sessionManager, _sessionManager))
            {
                _sessionManager = null;
            }
        }

        /// <summary>
        /// Unlike SetLobbyInterface, this neither unsubscribes the old controllers nor sets the
        /// arena model's Me, a game wrapper or any subscription.
        /// </summary>
        public void InitLobbyControllers()
        {
            // CustomLobbyController
            this.CustomLobbyModel = new CustomLobbyModel();
            this.CustomLobbyController = new CustomLobbyController(this.CustomLobbyModel, GameManager);

            // ArenaMatchmakingController
            this.ArenaMatchmakingModel = new ArenaMatchmakingModel();
            this.ArenaMatchmakingController = new ArenaMatchmakingController(this.ArenaMatchmakingModel);
        }

        /// <summary>
        /// The replacement controller is not subscribed to any backend and has no game-started
        /// listener until SetLobbyInterface runs again.
        /// </summary>
        public void ResetCustomLobbyMC()
        {
            Console.WriteLine("ResetCustomLobbyMC");

            if (this.CustomLobbyController != null)
            {
                this.CustomLobbyController.UnsubscribeFromNetworkEvents();
                this.CustomLobbyController.EventGameStarted.ClearListeners();
            }

            this.CustomLobbyModel = new CustomLobbyModel();
            this.CustomLobbyController = new CustomLobbyController(this.CustomLobbyModel, GameManager);
        }

        /// <summary>
        /// The new model gets Me again, but the new controller gets no game wrapper and no
        /// subscription.
        /// </summary>
        public void ResetArenaMC()
        {
            if (this.ArenaMatchmakingController != null)
            {
                this.ArenaMatchmakingController.UnsubscribeFromNetworkEvents();
            }

            this.ArenaMatchmakingModel = new ArenaMatchmakingModel();
            this.ArenaMatchmakingModel.Me = Party.PrimaryLocalPlayer;
            this.ArenaMatchmakingController = new ArenaMatchmakingController(this.ArenaMatchmakingModel);
        }

        /// <summary>
        /// When the platform API is not okay, this returns without leaving lobbies or resetting
        /// anything. Otherwise it leaves lobbies on both backends, not only the active one, and
        /// keeps the active backend set and started.
        /// </summary>
        public void LeaveAllLobbies()
        {
            ArmadaDebug.DebugTools.WriteLine("LeaveAllLobbies");

            if (!PlatformManager.Use.APIOkay)
            {
                return;
            }

            foreach (LobbyInterface ifc in LobbyInterfaces.Values)
            {
                ifc.LeaveLobby();
            }

            ResetCustomLobbyMC();
            ResetArenaMC();
        }

        /// <summary>
        /// The controllers update before the backend, so they act on state from the previous
        /// frame's network processing.
        /// </summary>
        public virtual void Update(float elapsedTime)
        {
            if (this.CustomLobbyController != null)
            {
                this.CustomLobbyController.Update(elapsedTime);
            }

            if (this.ArenaMatchmakingController != null)
            {
                this.ArenaMatchmakingController.Update(elapsedTime);
            }

            if (_activeNetworkInterface != null)
            {
                 _activeNetworkInterface.Update(elapsedTime);
            }

            //only do this if we're in an online match
            if (this.CustomLobbyController?.IsOnlineMatch == true && this.CustomLobbyModel?.GameInProgress == true)
            {
                // count covers every player in the active group that is neither a bot nor an
                // observer; the local ones among them are collected. For example, one local human,
                // one remote human and a bot give count 2, so the local user is notified. A lone
                // human with bots gives count 1, and nothing is sent.
                int count = 0;

                _localHumanPlayers.Clear();
                if (_sessionManager != null)
                {
                    Session session = _sessionManager.Session;
                    if (session != null)
                    {
                        foreach (Player p in PlayerGroup.Active.Players)
                        {
                            if (!p.IsBot && !p.IsObserver(_sessionManager.Session))
                            {
                                count++;
                                if (p.Local)
                                {
                                    _localHumanPlayers.Add(p);
                                }
                            }
                        }

                        if (count > 1)
                        {
                            foreach (Player p in _localHumanPlayers)
                            {
                                // Each local human's network id is resolved to its platform user
                                // before the notice is sent.
                                NetPlayerId netId = p.Identity.NetId;
                                User user = PlatformManager.Use.GetLocalUser(netId);
                                PlatformManager.Use.NotifyInRealtimeMultiplayer(user);
                            }
                        }
                    }
                }
                // Emptied again so the list keeps no Player references between frames.
                _localHumanPlayers.Clear();

            }
        }

        /// <summary>
        /// Joins the platform's numeric value and the owner's name with no separator: platform
        /// value 2 and the name "Owner" give "2Owner".
        /// </summary>
        public static string GetLobbyName(Player.Platform platform, PlayerId lobbyOwner)
        {
            return ((int)platform) + lobbyOwner.Name;
        }
    }
}
