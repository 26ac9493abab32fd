using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using ArmadaDebug;
using Galaxy.Api;
using GalaxyManager = Armada.Network.GalaxyManager;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;
using Steamworks;
using ArmadaData;

namespace Armada.Network
{
	public partial class GalaxyManager : PlatformManager
	{
		const uint STEAM_APP_ID_PLACEHOLDER = 0u;

#if false // built from GalaxyManager.cs
		bool _initialized = false;
		bool _disposed = false;

		bool _hasServiceConnection = false;
		bool _allowOnline = false;
		Armada.Utils.Censor _censor = null;
#endif
		bool _steamAPIOK = false;
		Callback<GameLobbyJoinRequested_t> m_steamLobbyJoinCallback = null;


		byte[] m_steamAppTicket = null;
		CallResult<EncryptedAppTicketResponse_t> m_steamAppTicketCallResult = null;
		bool m_steamAppTicketRequesting = false;

#if false // built from GalaxyManager.cs
		public GalaxyManager(GameWrapper game) : base(game) {

		}

		public override void Init()
		{
			if (_initialized)
			{
				throw new Exception("GalaxyManager is already initialized");
			}
			_initialized = true;

			InitParams initOptions = new InitParams(
				"YOUR_GALAXY_CLIENT_ID",
				"YOUR_GALAXY_CLIENT_SECRET",
				".", ".", true);
			GalaxyInstance.Init(initOptions);

			InitSteam();

			// Kept in fields so the listeners stay referenced for as long as Galaxy may call them.
			m_operationalStateChangeListener = GalaxyUtils.CreateOperationalStateChangeListener(OnOperationalStateChanged);
			m_authListener = GalaxyUtils.CreateAuthListener(OnAuthSucceeded, OnAuthLost, OnAuthFailure);

			// Nothing counts as signed in yet; these only turn true later, through the ticket
			// callback and the state listener.
			_apiOk = false;
			_hasInternet = false;
			_hasServiceConnection = false;
		}
#endif

		void InitSteam()
		{
			AppId_t appID = new AppId_t(STEAM_APP_ID_PLACEHOLDER);
			bool appRestart = Steamworks.SteamAPI.RestartAppIfNecessary(appID);
			if (appRestart)
			{
				DebugTools.Warn("SteamAPI.RestartAppIfNecessary returned true!", DebugTools.Categories.SteamAPI);
			}
			if (!Steamworks.SteamAPI.Init())
			{
				DebugTools.Error("SteamAPI.Init failed!", DebugTools.Categories.SteamAPI);
				return;
			}
			else
			{
				_steamAPIOK = true;
			}

			RequestSteamAppTicket();

			m_steamLobbyJoinCallback = Callback<GameLobbyJoinRequested_t>.Create(_OnSteamLobbyJoin);
		}

		static void _OnSteamLobbyJoin(GameLobbyJoinRequested_t param)
		{
			LobbyId lobbyId = new LobbyId(param.m_steamIDLobby.m_SteamID);
			GameWrapper.GameInviteAccepted(lobbyId);
		}

		void RequestSteamAppTicket()
		{
			if(!m_steamAppTicketRequesting)
			{
				// Steamworks: param is other data, includes in ticket, so server can use it.
				m_steamAppTicketRequesting = true;
				// The call result lives in a field so it stays alive until Steam delivers the
				// ticket; the flag stops a second request while one is pending.
				m_steamAppTicketCallResult = CallResult<EncryptedAppTicketResponse_t>.Create(OnEncryptedAppTicket);
				SteamAPICall_t hSteamAPICall = Steamworks.SteamUser.RequestEncryptedAppTicket(new byte[] { }, 0);
				m_steamAppTicketCallResult.Set(hSteamAPICall);
			}
		}

		private void OnEncryptedAppTicket(EncryptedAppTicketResponse_t param, bool bIOFailure)
		{
			// Cleared before any result check, so a failed or rejected request still lets
			// RequestSteamAppTicket run again.
			m_steamAppTicketRequesting = false;
			if(!bIOFailure)
			{
				if(param.m_eResult == EResult.k_EResultOK)
				{
					// maximum = 2048
					byte[] smallBuf = new byte[2048];
					uint ticketSize = 0;
					if(SteamUser.GetEncryptedAppTicket(smallBuf, smallBuf.Length, out ticketSize))
					{
						m_steamAppTicket = new byte[ticketSize];
						// A ticket smaller than the buffer is copied out; one that fills all 2048
						// bytes is read again straight into the exactly sized array.
						if(ticketSize < smallBuf.Length)
						{
							// buffered result is as big or bigger than required
							Array.Copy(smallBuf, m_steamAppTicket, ticketSize);
						}
						else
						{
							// wasn't big enough
							SteamUser.GetEncryptedAppTicket(m_steamAppTicket, m_steamAppTicket.Length, out ticketSize);
						}
						SignInWithSteamAppTicket();
					}
				}
			}
		}

		void SignInWithSteamAppTicket()
		{
			// sign-in silently in the background
			GalaxyInstance.User().SignIn(true);

			// These flags are a snapshot taken right after the sign-in call;
			// OnOperationalStateChanged overwrites them when the state changes.
			_apiOk = GalaxyInstance.User().SignedIn();
			_hasInternet = GalaxyInstance.User().IsLoggedOn();
			_hasServiceConnection = GalaxyInstance.User().IsLoggedOn();
		}

#if false // built from GalaxyManager.cs
		void OnAuthFailure(IAuthListener.FailureReason failureReason)
		{
			DebugTools.Write("GA_Log: Galaxy auth failure; failureReason={0}", failureReason);
		}

		void OnAuthLost()
		{
			DebugTools.Write("GA_Log: Galaxy auth lost");
		}

		void OnAuthSucceeded()
		{
			DebugTools.Write("GA_Log: Galaxy auth succeeded");
		}
		IOperationalStateChangeListener m_operationalStateChangeListener;
		IAuthListener m_authListener;

		void OnAuthChanged(bool authSuccess, bool callSuccess, IAuthListener.FailureReason failureReason)
		{
			DebugTools.Write("GA_Log: OnAuthChanged");
			_apiOk = GalaxyInstance.User().SignedIn();

			if (_apiOk)
			{
				_hasServiceConnection = GalaxyInstance.User().IsLoggedOn();
				_allowOnline = GalaxyInstance.User().IsLoggedOn();
				_hasInternet = GalaxyInstance.User().IsLoggedOn();
			}
		}

		void OnOperationalStateChanged(bool signedIn, bool loggedOn)
		{
			DebugTools.Write("GA_Log: OnOperationalStateChanged");
			_apiOk = signedIn;
			_hasServiceConnection = loggedOn;
			_allowOnline = loggedOn;
			_hasInternet = loggedOn;
			// Missing is sticky: a state change never turns a missing service into Using or
			// NoService.
			if (ServiceState != ServiceState.Missing)
			{
				if (loggedOn)
				{
					this.ServiceState = ServiceState.Using;
				}
				else
				{
					this.ServiceState = ServiceState.NoService;
				}
			}

			if (loggedOn)
			{
				// Records the Galaxy-to-Steam mapping for the local user, which the name, avatar,
				// profile and played-with lookups depend on.
				CSteamID steamId = SteamUser.GetSteamID();
				SteamIDTracker.PutSteamID(GalaxyInstance.User().GetGalaxyID(), steamId);
				PlatformLeaderboard.FindLeaderboards();
			}
		}
#endif


		public override void Dispose()
		{
			// Safe to call more than once, and a no-op before Init.
			if (!_initialized)
			{
				return;
			}
			if (_disposed)
			{
				return;
			}
			_disposed = true;
			_apiOk = false;

			ServiceStateChange.ClearListeners();

			PlatformLeaderboard.Cleanup();

			// Galaxy is shut down before Steam, the reverse of the order Init started them.
			GalaxyInstance.Shutdown(true);
			Steamworks.SteamAPI.Shutdown();
		}

		public override string GetKnownPlayerName(NetPlayerId netPlayerId)
		{
			GalaxyID galaxyId = netPlayerId.Native;
			try
			{
				// Lookup order: cached Steam name, then Steam persona via the mapped Steam ID,
				// then Galaxy persona. Only Galaxy errors are caught and turn into "<unknown>".
				string name = SteamIDTracker.GetSteamName(galaxyId.ToUint64());
				if (name != null)
				{
					return name;
				}

				// otherwise try steam-name
				CSteamID steamId = SteamIDTracker.GetSteamID(galaxyId);
				if (steamId.IsValid())
				{
					return Steamworks.SteamFriends.GetFriendPersonaName(steamId);
				}

				// finally, try galaxy name
				return GalaxyInstance.Friends().GetFriendPersonaName(galaxyId);
			}
			catch (GalaxyInstance.Error except)
			{
				DebugTools.Warn("GetKnownPlayerName: " + except.ToString(), DebugTools.Categories.SteamAPI);
			}

			return "<unknown>";
		}


#if false // built from GalaxyManager.cs
		public static string GetPersonaName()
		{
			return Steamworks.SteamFriends.GetPersonaName();
		}


		public static string GetSafePersonaName()
		{
			string name = GetPersonaName();
			// replace all non-ASCII characters
			StringBuilder sb = new StringBuilder();
			foreach (char ch in name)
			{
				// Each UTF-16 unit of 128 or above becomes one placeholder, so the length is kept;
				// a surrogate pair yields two placeholders.
				if (ch >= 0x80)
				{
					// Converts all >= 128 unicode to a single placeholder character
					sb.Append((char)128);
				}
				else
				{
					sb.Append(ch);
				}
			}
			return sb.ToString();
		}

		public override User AquireLocalUser(PlayerIndex index)
		{
			SUser user = new SUser();
			user._inUse = true;
			user._gamepadIndex = index;

			string name = ArmadaData.Localization.Get(LocString.LobbyOwnerRole_Player);

			if (_apiOk)
			{
				user._galaxyId = GalaxyInstance.User().GetGalaxyID().ToUint64();
				name = GetSafePersonaName();
			}
			else
			{
				user._galaxyId = new GalaxyID().ToUint64();
				user._steamId = new CSteamID(SteamIDTracker.GetSteamID(user._galaxyId));

				name = ArmadaData.Localization.Get(LocString.LobbyOwnerRole_Player);
			}
			// XOR with the gamepad index gives one Galaxy ID a different offline handle on each
			// gamepad.
			user._userId = user._galaxyId.GetHashCode() ^ index.GetHashCode();
			// The count is taken before the add, so the first user keeps the bare name and the
			// second becomes "Name 2".
			int n = _users.All.Count;
			if (n == 0)
			{
				user._name = name;
			}
			else
			{
				user._name = String.Format("{0} {1}", name, n + 1); // humans are 1 based
			}
			// The count logged here is the one from before the add.
			DebugTools.Write("GA_Log: _users.All.Add(user={0}); _users.All.Count={1}", user, _users.All.Count);
			_users.All.Add(user);

			DebugTools.Write("GA_Log: GalaxyManager.AquireLocalUser(index={0}) return {1}", index, user);
			return user;
		}

		public void ReleaseLocalUser(PlayerIndex index)
		{
			SUser user = GetLocalUser(index, false) as SUser;
			if (user != null)
			{
				user._inUse = false;
				user._name += "[released]";
				_users.All.Remove(user);
			}
		}

		public override void ClearActiveUser(object sender)
		{
			DebugTools.Write("GA_Log: GalaxyManager.ClearActiveUsers called.");
			base.SetActiveUser(-1, sender);
			for (int i = 0; i < _users.All.Count; i--, i++)
			{
				SUser user = _users.All[i] as SUser;
				user._inUse = false;
				user._name += "[released]";
				_users.All.Remove(user);
			}
		}

		public override float ElapsedSinceRealtimeMultiplayerUsed(User user)
		{
			SUser gUser = user as SUser;
			if (gUser == null)
			{
				return 42.0f;
			}
			// Both times come from the summed Update elapsed times, not the wall clock; a user
			// that is not an SUser reports 42.
			float elapsed = _lastUpdateTimestamp - gUser._lastRealtimeTimestamp;
			return elapsed;
		}

		public override void PrintUsers()
		{
			StringBuilder sb = new StringBuilder();
			sb.AppendFormat("Users({0})=\n", _users.All.Count);
			sb.AppendLine("{");
			for (int i = 0; i < _users.All.Count; i++)
			{
				SUser user = _users.All[i] as SUser;
				sb.AppendFormat("   user[{0}]{1}=\n", i, (user._userId == _activeUser) ? "[active]" : "");
				sb.AppendLine("   {");
				sb.AppendFormat("      _gamepadIndex    : {0}\n", user._gamepadIndex);
				sb.AppendFormat("      _inUse           : {0}\n", user._inUse);
				sb.AppendFormat("      _galaxyId        : {0}\n", user._galaxyId);
				if (!user._steamId.IsValid())
				{
					user._steamId = new CSteamID(SteamIDTracker.GetSteamID(user._galaxyId));
				}
				sb.AppendFormat("      _steamId         : {0}\n", user._steamId);
				
				sb.AppendFormat("      _name            : {0}\n", user._name);
				sb.AppendFormat("      _userId          : {0}\n", user._userId);
				sb.AppendLine("   }");
			}
			sb.AppendLine("}");
			Console.WriteLine(sb);
		}

		float _lastUpdateTimestamp = 0.0f;
#endif

		public override void Update(float elapsedTime)
		{
			// Both services deliver callbacks only from ProcessData and RunCallbacks here, so
			// Update must run every frame or ticket, auth and lobby callbacks never fire. The
			// timestamp is advanced first so callbacks see the current time.
			_lastUpdateTimestamp += elapsedTime;
			AsyncOperationManager.Use.Update();
			GalaxyInstance.ProcessData();
			SteamAPI.RunCallbacks();

			PlatformStats.Use.Update(elapsedTime);
			PlatformLeaderboard.Update(elapsedTime);
		}
#if false // built from GalaxyManager.cs
		public override bool GetIncomingPacket(out NetPlayerId from, out uint msgSize, out byte[] msg)
		{
			if (_apiOk)
			{
				msgSize = 0;
				uint availableBytes = 0;
				// The buffer is sized to exactly the bytes reported as available.
				if (GalaxyInstance.Networking().IsP2PPacketAvailable(ref availableBytes))
				{
					msgSize = availableBytes;
					msg = new byte[msgSize];

					uint readBytes = 0;
					GalaxyID remoteId = new GalaxyID();
					if (GalaxyInstance.Networking().ReadP2PPacket(msg, msgSize, ref readBytes, ref remoteId))
					{
						from = NetPlayerId.Online(remoteId.ToUint64());
						return true;
					}
				}
			}
			else {
				System.Console.WriteLine("oops?");
			}
			// The out values for "no packet", including when the read fails.
			msgSize = 0;
			msg = null;
			from = NetPlayerId.Nil;
			return false;
		}
#endif

		public override void SetPlayedWith(List<Player> players)
		{
			foreach (Player player in players)
			{
				CSteamID steamId = SteamIDTracker.GetSteamID(player.Identity.NetId.Native);
				if (steamId.IsValid())
				{
					SteamFriends.SetPlayedWith(steamId);
				}
			}
		}

		public override void ViewProfile(PlayerId identity, Player.Platform platform)
		{
			CSteamID steamId = SteamIDTracker.GetSteamID(identity.NetId.Native);
			if (steamId.IsValid())
			{
				Steamworks.SteamFriends.ActivateGameOverlayToUser("steamid", steamId);
			}
		}

#if false // built from GalaxyManager.cs
		public override uint GetPlatformTime()
		{
			if (_apiOk)
			{
				// Returns 0 until Galaxy reports sign-in.
				return SteamUtils.GetServerRealTime();
			}
			return 0;
		}
#endif

		public override string GetLanguage()
		{
			// check for config-file override
			string configLanguage = ArmadaData.OptionsData.Active.Other.LanguageOverride;
			if (!String.IsNullOrEmpty(configLanguage))
			{
				return ArmadaData.Localization.SanitizeLanguageStringFromPlatform(configLanguage);
			}

			// do steam
			if (_steamAPIOK)
			{
				string steamLanguage = SteamApps.GetCurrentGameLanguage();

				return ArmadaData.Localization.SanitizeLanguageStringFromPlatform(steamLanguage);
			}

			// do galaxy
			try
			{
				string language = GalaxyInstance.Apps().GetCurrentGameLanguage();
				DebugTools.WriteLine("Language: " + language);

				return ArmadaData.Localization.SanitizeLanguageStringFromPlatform(language);
			}
			catch (Exception)
			{
			}

			return ArmadaData.Localization.SanitizeLanguageStringFromPlatform(ArmadaData.Localization.DefaultLanguage);
		}

		public override string SanitizeUsername(string name, Player.Platform remotePlatform)
		{
			// Names from the local platform or an unknown one are unchanged; others get a prefix,
			// e.g. "[PS4] name".
			if(remotePlatform != Player.GetPlatform() && remotePlatform != Player.Platform.Unknown)
			{
				// e.g. '[PS4] player'
				string platform = remotePlatform.ToString();
				string username = String.Format("[{0}] {1}", platform, name);
				return username;
			}

			return name;
		}

#if false // built from GalaxyManager.cs
		public override Texture2D GetAvatar(PlayerId identity)
		{
			CSteamID steamId = SteamIDTracker.GetSteamID(identity.NetId.Native);
			if (steamId.IsValid())
			{
				int avatarInt = SteamFriends.GetMediumFriendAvatar(steamId);
				uint width, height;
				if (!SteamUtils.GetImageSize(avatarInt, out width, out height) || width == 0 || height == 0)
				{
					return null;
				}

				// Steam gives RGBA at 4 bytes per pixel, so a 64x64 avatar needs 16384 bytes,
				// matching the Texture2D's Color format.
				byte[] imageBytes = new byte[width * height * 4];
				SteamUtils.GetImageRGBA(avatarInt, imageBytes, (int)(width * height * 4));

				Texture2D tex = new Texture2D(_game.GraphicsDevice, (int)width, (int)height);
				tex.SetData(imageBytes);
				return tex; 
			}

			// Without a Steam mapping there is no avatar in any service state.
			switch (this.ServiceState)
			{
				case ServiceState.Missing:
				default:
					{
						return null;
					}
			}
		}
		public override void SendMessage(PlayerId identity, byte[] bytes, int numBytes, bool reliable = false)
		{
			// Unreliable packets are sent immediately, without buffering.
			GalaxyInstance.Networking().SendP2PPacket(identity.NetId.Native, bytes, (uint)numBytes,
				reliable ? P2PSendType.P2P_SEND_RELIABLE : P2PSendType.P2P_SEND_UNRELIABLE_IMMEDIATE);
		}

		public override void TryEnterOnline(User user, Action<TryEnterOnlineResult> callback)
		{
			_TryEnterOnline(user, callback);
		}

		private void _TryEnterOnline(User user, Action<TryEnterOnlineResult> callback)
		{
			if(user == null)
			{
				Console.WriteLine("Warning: TryEnterOnline passed null user.");
				TryEnterOnlineResult result = new TryEnterOnlineResult();
				result.Success = false;
				callback(result);
				return;
			}
			bool loginSuccess = false;

			try
			{
				if (_apiOk)
				{
					loginSuccess = GalaxyInstance.User().IsLoggedOn();
				}
			}
			catch (Exception)
			{
				loginSuccess = false;
			}
			// Online permission follows the latest check, so a failed check also revokes it.
			_allowOnline = loginSuccess;

			TryEnterOnlineResult _result = new TryEnterOnlineResult();
			_result.Success = loginSuccess;
			callback(_result);
		}

		public override void NotifyInRealtimeMultiplayer(User user)
		{
		}

		public override void ShowErrorAsync(User user, int errorCode)
		{
			// The code is shown in hex, e.g. 255 becomes "Error: FF".
			string error = string.Format("Error: {0:X}", errorCode);
			ScreenMessage<ArmadaMenuManager> pane = new ScreenMessage<ArmadaMenuManager>((ArmadaMenuManager)base._game.StateShell.GUIManager, error, PaneStyle.Error);
			base._game.StateShell.GUIManager.Push(pane);
		}

		public override bool SupportsStoryModeLeaderboards()
		{
			return true;
		}

		public override bool SupportsEditor()
		{
			return true;
		}
		public override bool SupportsWorkshop()
		{
			return true;
		}

		class SUser : User
		{
			internal bool _inUse;
			internal PlayerIndex _gamepadIndex;
			internal UInt64 _galaxyId;
			internal CSteamID _steamId;
			internal string _name;
			internal int _userId;
			internal float _lastRealtimeTimestamp;

			bool User.IsReleased
			{
				get { return !_inUse; }
			}

			bool User.AllowOnline
			{
				get
				{
					if (!_inUse)
					{
						return false;
					}
					// Online needs all three manager flags, and a released user is never online.
					GalaxyManager platform = PlatformManager.Use as GalaxyManager;
					if (!platform._hasInternet)
					{
						return false;
					}
					if (!platform._hasServiceConnection)
					{
						return false;
					}
					if (!platform._allowOnline)
					{
						return false;
					}
					return true;
				}
			}

			bool User.LoggedInToRemoteService
			{
				get
				{
					bool isLoggedOn = Galaxy.Api.GalaxyInstance.User().IsLoggedOn();
					if (!_inUse)
					{
						return false;
					}
					// Unlike AllowOnline, this ignores _allowOnline, so a user can be logged in
					// while online play is refused.
					GalaxyManager platform = PlatformManager.Use as GalaxyManager;
					if (!platform._hasInternet)
					{
						return false;
					}
					if (!platform._hasServiceConnection)
					{
						return false;
					}
					return true;
				}
			}

			string User.Name
			{
				get
				{
					return _name;
				}
			}

			int User.OfflineHandle
			{
				get
				{
					return _userId;
				}
			}

			ulong User.OnlineHandle
			{
				get
				{
					return _galaxyId;
				}
			}

			ulong User.Handle(IdType type)
			{
				if (type == IdType.Offline)
				{
					// A negative _userId sign-extends, e.g. -1 becomes 18446744073709551615.
					return (ulong)_userId;
				}
				if (type == IdType.Online)
				{
					return _galaxyId;
				}
				return 0;
			}

			PlayerIndex User.PlayerIndex
			{
				get
				{
					return _gamepadIndex;
				}
			}


			public override string ToString()
			{
				if (!String.IsNullOrEmpty(_name))
				{
					return _name;
				}
				// Shown as "[no_name]:PlayerIndex" plus the gamepad index, e.g.
				// "[no_name]:PlayerIndexOne".
				return "[no_name]:" + "PlayerIndex" + _gamepadIndex;
			}
		}
#endif
	}
}
