/*
 * Runs the front end: a worker thread loads the menu background world, and each Start builds a
 * menu game session and a free camera from it, creates the GUIShell, and picks which screens to
 * push. Those choices come from flags set before the state is switched to. ReturnToLobby,
 * ReturnTo, ReturnToSplash, TransitionToErrorMessage and an accepted invite set them, and Start
 * reads and clears them, so a request only takes effect on the next Start. The update and draw
 * overrides forward to the session manager while it exists. If the online service drops while an
 * online lobby screen is open, an error is queued and this state is started again.
 */
using System;
using System.Linq;
using Armada.Graphics;
using Armada.Network;
using Armada.SessionUtil;
using ArmadaData;
using ArmadaDebug;
using static ArmadaDebug.DebugTools;
using Microsoft.Xna.Framework;
using NuclearWinter.UI;
using DiscordRPC;
using Microsoft.Xna.Framework.Media;
using System.Collections.Generic;
using Armada.Utils;

namespace Armada.GameStates
{
	internal class GameStateShell : GameStateGeneric<GUIShell>
	{
		/// <summary>
		/// Set by ReturnToLobby. Start clears it only when an active lobby exists, so without one
		/// it stays set for a later Start.
		/// </summary>
		private bool _returnToLobby = false;

		/// <summary>
		/// Starts true so the first Start shows the splash. Start clears it, and ReturnToSplash
		/// sets it again.
		/// </summary>
		private bool _showSplash = true;

		private bool _showErrorMessage = false;
        /// <summary>
        /// Defaults to the desync text. Both TransitionToErrorMessage overloads overwrite it with
        /// already localized text.
        /// </summary>
        private string _errorString = Localization.Get(LocString.MM_DesyncOccurredMessage);
		private Session _session;
		private SessionGameManager _sessionManager;
		private Camera _freeCamera;
    	/// <summary>
    	/// Null means no pending destination. Start navigates there once and then resets it to
    	/// null.
    	/// </summary>
    	private ScreenMainMenu.Menu? _returnToLocation = null;

        /// <summary>
        /// Nil means no pending invite. It is set by the constructor or by OnGameInviteAccepted
        /// when this state is not current, and Start consumes it.
        /// </summary>
        private LobbyId _connectLobbyId = LobbyId.Nil;

        public GameStateShell(GameWrapper _game, LobbyId connectLobbyId) : base(_game)
        {
            _connectLobbyId = connectLobbyId;
            // Subscribing in the constructor lets invites arrive while another state is current;
            // the handler then stores the lobby id and switches here.
            GameWrapper.GameInviteAcceptedEvent.Listen(OnGameInviteAccepted);
        }

		public override void StartWorkerThread()
		{
            // SessionStart builds its session manager from this loaded _session, so it must be
            // loaded before Start runs.
            _session = SessionIO.Load(Filesystem.GetModFile("worlds/menubackground.xml"), GameRules.Usage.Menu);
		}

		public override void Start()
		{
			// Disposes the session and camera from a previous Start before building new ones.
			CleanUpSession();
			SessionStart();

			// GUIShell takes the session manager and camera, so SessionStart has to run first.
			GUIManager = new GUIShell(Game, Content, _sessionManager, _freeCamera);

			GUIManager.FadeIn(1.0f);

			var main_menu = new ScreenMainMenu(GUIManager);
            GUIManager.SetCameraShouldWarp(true);


            // A pending invite skips the splash and goes straight to the lobby list and the join.
            bool connecting = _connectLobbyId.NotNull();
            if(!connecting)
            {
                // When this branch is taken and we are not returning to a lobby, the player in
                // charge is cleared.
                if(_showSplash || GameWrapper.IntroVideoPlaying)
                {
                    Console.WriteLine("GameStateShell.Start is about to push ScreenSplash");
                    _showSplash = false;
                    GUIManager.Push(new ScreenSplash(GUIManager));
                    if (!_returnToLobby)
                    {
                        Game.ClearPlayerInCharge();
                    }
                }
                else
                {
                    Console.WriteLine("GameStateShell.Start is about to push ScreenMainMenu");
                    // In this branch and in the invite branch, a splash is put on the PopupStack
                    // before the main menu is pushed.
                    GUIManager.PopupStack.Push(new ScreenSplash(GUIManager));
                    GUIManager.Push(main_menu);
                }
            }
            else
            {
                Console.WriteLine("GameStateShell.Start is about to push ScreenMainMenu");
                
                
                GUIManager.PopupStack.Push(new ScreenSplash(GUIManager));
                GUIManager.Push(main_menu);
                // With no primary local player, the keyboard player index becomes the player in
                // charge and save data is loaded synchronously; an unset index falls back to its
                // type's default.
                if(Party.PrimaryLocalPlayer == PlayerId.Nil)
                {
                    Game.ClearPlayerInCharge();
                    Game.SetPlayerInCharge(Game.InputMgr.KeyboardPlayerIndex.GetValueOrDefault());
                    SaveData.LoadSync();
                }
                main_menu.NavigateTo(ScreenMainMenu.Menu.CustomLobbyList);
                JoinLobby(_connectLobbyId);
            }

            // A lobby return, an arena return or an invite each lead somewhere other than the
            // plain menu. Only when none applies and no lobby is resumed is the online state torn
            // down below.
            bool returnedToNonMenuState = _returnToLobby || (_returnToLocation.HasValue && _returnToLocation.Value == ScreenMainMenu.Menu.Arena) || connecting;
            // Clears the invite so the next Start does not join it again.
            _connectLobbyId = LobbyId.Nil;

            if(LobbyManager.Use.ActiveLobby != null && _returnToLobby)
            {
                _returnToLobby = false;

                // Online lobby with the service in use: push the find-match screen and then the
                // lobby view. Offline lobby: push only the lobby view. Online lobby without the
                // service: clean up instead.
                if (LobbyManager.Use.ActiveLobby.IsOnlineGame && PlatformManager.Use.ServiceInUse)
                {
                    var find_match_model = new ScreenFindMatch(GUIManager, LobbyManager.Use.ActiveLobby);
                    find_match_model.SuppressNextRefreshOnShown = true;
                    GUIManager.Push(find_match_model);
                    LobbyStart(LobbyManager.Use.ActiveLobby);
                }
                else if (!LobbyManager.Use.ActiveLobby.IsOnlineGame)
                {
                    LobbyStart(LobbyManager.Use.ActiveLobby);
                }
                else
                {
                    CleanupNotOnline();
                }
            }
            else if (!returnedToNonMenuState)
            {
                CleanupNotOnline();
            }
			MusicManager.Use.PlayMainMenu();

			if (_returnToLocation.HasValue)
			{
                // Arena is not a menu page. The matchmaking view is pushed and the commander
                // portrait hidden instead of navigating.
                if(_returnToLocation.Value == ScreenMainMenu.Menu.Arena) {
                    GUIManager.Push(new ArenaMatchmakingView(GUIManager, LobbyManager.Use.ArenaMatchmakingModel, LobbyManager.Use.ActiveLobby));
                    GUIManager.HideCommanderPortrait();
                }
                else
                {
				    main_menu.NavigateTo(_returnToLocation.Value);
                }
                _returnToLocation = null;
			}
			// The queued error is shown once, then cleared so later Starts do not repeat it.
			if (_showErrorMessage)
			{
				// _errorString has already been localized, so it is shown as it is.
				var errorMessage = new ScreenMessage<GUIShell>(GUIManager, _errorString, PaneStyle.Error, () => { });
				GUIManager.Push(errorMessage);
				_showErrorMessage = false;
			}
			// The GUI is started only after every screen is pushed, and base.Start runs last.
			GUIManager.Start();
            base.Start();
        }

        /// <summary>
        /// Ends service usage and keeps only the party member on the active user's gamepad, giving
        /// it an offline id under the active user's name. It then leaves all lobbies and sets
        /// Discord presence to the menus. With no active user, or no member on that gamepad, the
        /// party ends up empty.
        /// </summary>
        public void CleanupNotOnline()
        {
            DebugTools.Info(Categories.None)?.Emit("GameStateShell.CleanupNotOnline called.");

            PlatformManager.Use.EndServiceUsage();
            var active_user = PlatformManager.Use.GetActiveUser();
            Party.Member local_party_member = null;
            if (active_user != null)
            {
                local_party_member = Party.Active.GetMemberUsingGamepad((int)active_user.PlayerIndex);
            }
            // The local member is captured before Clear so it can be re-added after the clear.
            Party.Active.Clear();
            if(local_party_member != null)
            {
                Party.Active.Members.Add(local_party_member);
                var player_id = NetPlayerId.Offline(active_user.OfflineHandle);
                var new_player_id = PlayerId.Player(player_id, active_user.Name);
                DebugTools.Info(Categories.None)?.Emit("Member.Id was {0} changed to {1}", local_party_member.Id.ToDebugString(), new_player_id.ToDebugString());

                local_party_member.Id = new_player_id;
            }

            LobbyManager.Use.LeaveAllLobbies();

            DiscordGameBridge.Use.SetStateMenus();
        }

        public override void OnServiceStateChange(object sender, ServiceStateChangedEventArgs args)
        {
            base.OnServiceStateChange(sender, args);

            // Acts only on a transition out of the Using state, not on changes between other
            // states.
            if(args.Prev == ServiceState.Using && args.State != ServiceState.Using)
            {
                bool online_lobby_screen_exists = false;
                foreach(Panel panel in GUIManager.PopupStack)
                {
                    if(panel is CustomLobbyView)
                    {
                        // A custom lobby view counts only when the controller reports an online
                        // match; the other three screen types always count.
                        online_lobby_screen_exists = online_lobby_screen_exists || LobbyManager.Use.CustomLobbyController.IsOnlineMatch;
                    }
                    if (panel is ArenaMatchmakingView) 
                    {
                        online_lobby_screen_exists = true;
                    }
                    if(panel is ScreenFindMatch)
                    {
                        online_lobby_screen_exists = true;
                    }			    
                    if(panel is ScreenLobbyListFilters)
                    {
                        online_lobby_screen_exists = true;
                    }			    
                }

                if (online_lobby_screen_exists)
                {
                    var message = "";
                    if(args.State == ServiceState.NoInternet)
                    {
                        message = Localization.Get(ArmadaData.LocString.ServiceStatus_NoInternet);
                    } else
                    {
                        message = Localization.Get(ArmadaData.LocString.ServiceStatus_NoServiceConnection);
                    }

                    // The error is queued first so that the Start run by SwitchState(this) shows
                    // it.
                    Game.StateShell.TransitionToErrorMessage(message);
                    GUIManager.ResetFade();
                    Game.GameStateMgr.SwitchState(this);
                }
            }
        }

        public override void OnUserLogout(object sender, UserLogoutEventArgs args)
        {
            base.OnUserLogout(sender, args);
        }

        public override void OnActiveUserChange(object sender, ActiveUserChangedEventArgs args)
        {
            base.OnActiveUserChange(sender, args);
        }

		public LobbyInterface SetNetInterface(LobbyInterfaceTypes netInterface, bool enableArenaMatchmaking)
		{
            return LobbyManager.Use.SetLobbyInterface(netInterface, GUIManager, enableArenaMatchmaking);
        }

		public void TransitionToDesyncMessage()
		{
			TransitionToErrorMessage(LocString.MM_DesyncOccurredMessage);
		}

		public void TransitionToErrorMessage(LocString errorString)
		{
			_showErrorMessage = true;
            _errorString = Localization.Get(errorString);
		}

        public void TransitionToErrorMessage(string errorString)
        {
            _showErrorMessage = true;
            _errorString = errorString;
        }

        public void OnGameInviteAccepted(object sender, EventArgsGameInvite args)
        {
            // Handled in place only when this state is current and a player is in charge.
            // Otherwise the lobby id is stored and the state switch lets Start perform the join.
            if (Game.GameStateMgr.CurrentState == this && Game.PlayerInCharge.HasValue)
            {
                // Prefer the local member on the gamepad in charge, else the first local member.
                var member = Party.Active.Members.FirstOrDefault(m => m.Local && m.GamepadIndex == (int)Game.PlayerInCharge.Value) ?? Party.Active.Members.FirstOrDefault(m => m.Local);
                if(member == null)
                {
                    throw new Exception("Party.Active.Members.Find((m) => m.Local) returned null");
                }
                // Throws when the platform has no local user for that member's net id.
                var user = PlatformManager.Use.GetLocalUser(member.Id.NetId);
                if(user == null)
                {
                    throw new Exception("PlatformManager.Use.GetLocalUser returned null");
                }

                // On success, service usage begins and the member's id is replaced with an online
                // id before joining, so the lobby sees the online identity. On failure, an error
                // message is pushed instead.
                Action<PlatformManager.TryEnterOnlineResult> success_action = (result) =>
                {
                    if (result.Success)
                    {
                        PlatformManager.Use.BeginServiceUsage();
                        var netId = NetPlayerId.Online(user.OnlineHandle);
                        var player_id = PlayerId.Player(netId, user.Name);
                        member.Id = player_id;
                        JoinLobby(args.lobbyId);
                    }
                    else
                    {
                        var screenMessage = new ScreenMessage<GUIShell>(GUIManager, Localization.Get(ArmadaData.LocString.ServiceStatus_InviteFailedError), PaneStyle.Error);
                        GUIManager.Push(screenMessage);
                    }
                };

                PlatformManager.Use.TryEnterOnline(user, success_action);
            }
            else
            {
                _connectLobbyId = args.lobbyId;

                Game.GameStateMgr.SwitchState(this);
            }
        }

        public LobbyId GetAcceptedInviteId()
        {
            return _connectLobbyId;
        }

        private void JoinLobby(LobbyId lobbyId)
        {
            // Invite joins always use the online interface with arena matchmaking disabled.
            var netInterface = SetNetInterface(LobbyInterfaceTypes.Online, false);
            GUIManager.JoinCustomLobby(lobbyId, netInterface, false);
        }

		/// <summary>
		/// The GUI stops first, then Started is reset after base.Stop, and the session is disposed
		/// last.
		/// </summary>
		public override void Stop()
		{
			GUIManager.Stop();
            base.Stop();
            Started = false;
			CleanUpSession();
		}

		public void ReturnToLobby()
		{
			_returnToLobby = true;
		}

		public void ReturnTo(ScreenMainMenu.Menu location)
		{
			_returnToLocation = location;
		}

		public void ReturnToSplash()
		{
            DebugTools.Warn(Categories.None)?.Emit("ReturnToSplash() has been called.");
            _showSplash = true;
		}

		public override void UpdateCameras(float elapsedTime)
		{
			// The null-conditionals cover the time before SessionStart and after CleanUpSession,
			// when no session manager exists.
			_sessionManager?.Session.UpdateCameras(elapsedTime);
		}

		public override void PrepDrawWorld(float elapsedTime)
		{
			_sessionManager?.Session.PrepDraw(elapsedTime);
		}

		public override void DrawWorld(float elapsedTime)
		{
			_sessionManager?.Session.Draw(elapsedTime);
		}

		public override void UpdateSimulation(GameTime gameTime)
		{
			_sessionManager?.Update(gameTime);
		}

		/// <summary>
		/// Starts a menu-usage session from the preloaded _session, with the input delay from
		/// network options. It then creates and spawns an orthographic free camera in that world
		/// and registers it there.
		/// </summary>
		private void SessionStart()
		{
            _sessionManager = SessionManagerFactory.StartNewGameSession(Game, _session, null, 0, OptionsData.Active.Network.InputDelay, false, GameRules.Usage.Menu, true);

			_freeCamera = new Camera();
			_freeCamera.OnCreate(_sessionManager.Session.World, CameraData.GetData("orthographiccamera"), true);
			_freeCamera.Spawn();
			_freeCamera.TeamIndex = -1;
			_freeCamera.SetViewOffset(new FPoint(5, 0, 40));
			_sessionManager.Session.World.RegisterCamera(_freeCamera);
		}

		/// <summary>
		/// Can be called repeatedly: null fields are skipped, and both fields are nulled after
		/// disposal.
		/// </summary>
		public void CleanUpSession()
		{
			if (_sessionManager != null)
			{
				_sessionManager.Dispose();
			}
			if (_freeCamera != null)
			{
				_freeCamera.Dispose();
			}
			_sessionManager = null;
			_freeCamera = null;
		}

		public void LobbyStart(LobbyInterface netInterface)
		{
			GUIManager.Push(new CustomLobbyView(GUIManager, LobbyManager.Use.CustomLobbyModel, LobbyManager.Use.CustomLobbyController, netInterface));
		}

		public void LobbyStop()
		{
			// Keeps only members whose gamepad matches the player in charge, so a player must be
			// in charge; PlayerInCharge.Value throws when it is unset.
			Party.Active.Members.RemoveAll((Party.Member x) => x.GamepadIndex != (int)Game.PlayerInCharge.Value);
		}
	}
}
