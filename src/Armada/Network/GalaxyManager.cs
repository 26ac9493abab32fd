using System;
using System.Collections.Generic;
using System.Text;
using ArmadaData;
using Galaxy.Api;
using Glide;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Armada.Network
{
	/// <summary>
	/// GalaxyManager handles integration with the Galaxy online service.
	/// </summary>
	public partial class GalaxyManager : PlatformManager
	{
		private class SUser : User
		{
			#region User properties

			bool User.IsReleased
			{
				get
				{
					return !this._inUse;
				}
			}

			bool User.AllowOnline
			{
				get
				{
					if (!this._inUse)
					{
						return false;
					}
					// Assumes PlatformManager.Use is a GalaxyManager; otherwise manager is null
					// and the next line throws.
					var manager = PlatformManager.Use as GalaxyManager;
					if (!manager._hasInternet)
					{
						return false;
					}
					if (!manager._hasServiceConnection)
					{
						return false;
					}
					if (!manager._allowOnline)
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
					Galaxy.Api.GalaxyInstance.User().IsLoggedOn();
					if (!this._inUse)
					{
						return false;
					}
					var manager = PlatformManager.Use as GalaxyManager;
					if (!manager._hasInternet)
					{
						return false;
					}
					if (!manager._hasServiceConnection)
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
					return this._name;
				}
			}

			int User.OfflineHandle
			{
				get
				{
					return this._userId;
				}
			}

			ulong User.OnlineHandle
			{
				get
				{
					return this._galaxyId;
				}
			}

			ulong User.Handle(IdType type)
			{
				if (type == IdType.Offline)
				{
					// A negative _userId sign-extends, e.g. -1 becomes 0xFFFFFFFFFFFFFFFF.
					return (ulong)this._userId;
				}
				else if (type == IdType.Online)
				{
					return this._galaxyId;
				}
				else
				{
					// Any other IdType yields 0.
					return 0UL;
				}
			}

			Microsoft.Xna.Framework.PlayerIndex User.PlayerIndex
			{
				get
				{
					return this._gamepadIndex;
				}
			}

			#endregion

			public override string ToString()
			{
				if (!string.IsNullOrEmpty(this._name))
				{
					return this._name;
				}
				// Fallback when no name is set, e.g. "[no_name]:PlayerIndexOne".
				return "[no_name]:PlayerIndex" + this._gamepadIndex;
			}

			internal bool _inUse;
			internal Microsoft.Xna.Framework.PlayerIndex _gamepadIndex;
			internal ulong _galaxyId;
			internal string _name;
			internal int _userId;
			internal float _lastRealtimeTimestamp;
		}

		#region State

		private bool _initialized;
		private bool _disposed;
		private bool _hasServiceConnection;
		private bool _allowOnline;
		private Armada.Utils.Censor _censor;

		private float _lastUpdateTimestamp;

		private IOperationalStateChangeListener m_operationalStateChangeListener;
		private IAuthListener m_authListener;

		#endregion

		public GalaxyManager(GameWrapper game) : base(game)
		{
		}

		#region PlatformManager API

		public override void Init()
		{
			// Init may run only once; a second call throws rather than signing in again.
			if (_initialized) {
				throw new Exception("GalaxyManager is already initialized");
			}
			_initialized = true;

			// Reads the sign-in state right after requesting sign-in; OnOperationalStateChanged
			// later overwrites these flags when the service reports a change.
			Galaxy.Api.GalaxyInstance.Init(new InitParams("GALAXY_CLIENT_ID_PLACEHOLDER", "GALAXY_CLIENT_SECRET_PLACEHOLDER", ".", ".", true));
			InitSteam();
            // The listeners are held in fields for the manager's lifetime.
            this.m_operationalStateChangeListener = GalaxyUtils.CreateOperationalStateChangeListener(new GalaxyUtils.OnOperationalStateChangedDelegate(this.OnOperationalStateChanged));
            this.m_authListener = GalaxyUtils.CreateAuthListener(new GalaxyUtils.OnAuthSuccessDelegate(this.OnAuthSucceeded), new GalaxyUtils.OnAuthLostDelegate(this.OnAuthLost), new GalaxyUtils.OnAuthFailureDelegate(this.OnAuthFailure));
            Galaxy.Api.GalaxyInstance.User().SignIn(false);
            this._apiOk = Galaxy.Api.GalaxyInstance.User().SignedIn();
            this._hasInternet = Galaxy.Api.GalaxyInstance.User().IsLoggedOn();
            this._hasServiceConnection = Galaxy.Api.GalaxyInstance.User().IsLoggedOn();
		}

        private void OnAuthFailure(Galaxy.Api.IAuthListener.FailureReason failureReason)
        {
            ArmadaDebug.DebugTools.Write<Galaxy.Api.IAuthListener.FailureReason>("GA_Log: Galaxy auth failure; failureReason={0}", failureReason, ArmadaDebug.DebugTools.Categories.CustomLobbyEvents, ArmadaDebug.DebugTools.Importance.VERBOSE);
        }

        private void OnAuthLost()
        {
            ArmadaDebug.DebugTools.Write("GA_Log: Galaxy auth lost", ArmadaDebug.DebugTools.Categories.CustomLobbyEvents, ArmadaDebug.DebugTools.Importance.VERBOSE);
        }

        private void OnAuthSucceeded()
        {
            ArmadaDebug.DebugTools.Write("GA_Log: Galaxy auth succeeded", ArmadaDebug.DebugTools.Categories.CustomLobbyEvents, ArmadaDebug.DebugTools.Importance.VERBOSE);
        }

        private void OnAuthChanged(bool authSuccess, bool callSuccess, Galaxy.Api.IAuthListener.FailureReason failureReason)
		{
			ArmadaDebug.DebugTools.Write("GA_Log: OnAuthChanged", ArmadaDebug.DebugTools.Categories.CustomLobbyEvents, ArmadaDebug.DebugTools.Importance.VERBOSE);
			this._apiOk = Galaxy.Api.GalaxyInstance.User().SignedIn();
			if (this._apiOk)
			{
                this._hasServiceConnection = Galaxy.Api.GalaxyInstance.User().IsLoggedOn();
                this._allowOnline = Galaxy.Api.GalaxyInstance.User().IsLoggedOn();
                this._hasInternet = Galaxy.Api.GalaxyInstance.User().IsLoggedOn();
			}
		}


        private void OnOperationalStateChanged(bool signedIn, bool loggedOn)
        {
            ArmadaDebug.DebugTools.Write("GA_Log: OnOperationalStateChanged", ArmadaDebug.DebugTools.Categories.CustomLobbyEvents, ArmadaDebug.DebugTools.Importance.VERBOSE);
            this._apiOk = signedIn;
            this._hasServiceConnection = loggedOn;
            this._allowOnline = loggedOn;
            this._hasInternet = loggedOn;
            // An explicit LoggedOff state is kept; only the other states follow loggedOn.
            if (this.ServiceState != Armada.ServiceState.LoggedOff)
            {
                if (loggedOn)
                {
                    this.ServiceState = Armada.ServiceState.Using;
                }
                else
                {
                    this.ServiceState = Armada.ServiceState.NoService;
                }
            }

			// Runs on every logged-on notification, so stats and leaderboards are requested again
			// after each reconnect.
			if (loggedOn) {
				// request our own stats right away
				GalaxyInstance.Stats().RequestUserStatsAndAchievements();
				// map the local Galaxy id to the Steam id for the name, profile and played-with lookups
				SteamIDTracker.PutSteamID(GalaxyInstance.User().GetGalaxyID(), Steamworks.SteamUser.GetSteamID());

                // preload any global leaderboards
                PlatformLeaderboard.FindLeaderboards();
			}
        }

#if false // built from GalaxyManager.Steam.cs
		public override void Dispose()
		{
			// Does nothing if Init never ran, and only the first call shuts down.
			if (!_initialized) {
				return;
			}
			if (this._disposed) {
				return;
			}
			this._disposed = true;
			this._apiOk = false;

			ServiceStateChange.ClearListeners();

            PlatformLeaderboard.Cleanup();

			Galaxy.Api.GalaxyInstance.Shutdown(true);
		}

		public override string GetKnownPlayerName(NetPlayerId netPlayerId)
		{
            GalaxyID id = netPlayerId.Native;

            try
            {
                // The tracked name wins; the friends list is asked only when the tracker has none.
                var str = SteamIDTracker.GetSteamName(id.ToUint64());
                if (str != null)
                {
                    return str;
                }

                return Galaxy.Api.GalaxyInstance.Friends().GetFriendPersonaName(id);
            }
            catch (GalaxyInstance.Error e)
            {
                 ArmadaDebug.DebugTools.Warn("GetKnownPlayerName: " + e.ToString(), ArmadaDebug.DebugTools.Categories.SteamAPI);
            }

			// Reached only when a Galaxy call threw.
			return "<unknown>";
		}
#endif

		public static string GetPersonaName()
		{
            return Galaxy.Api.GalaxyInstance.Friends().GetPersonaName();
		}

		public static string GetSafePersonaName()
		{
			string unicodeName = GetPersonaName();

			// Replace all chars above 0x7f with 0x80.
            var builder = new StringBuilder();
			// Works per UTF-16 unit, so the length is kept: "Zoë" becomes "Zo" followed by
			// (char)0x80, and a surrogate pair becomes two such chars.
			foreach (char c in unicodeName)
			{
				if (c <= 0x7f)
				{
                    builder.Append(c);
				}
				else
				{
                    builder.Append((char)0x80);
				}
			}

            return builder.ToString();
		}

		/// <summary>
		/// Gets a User record for the local player, tied to the given gamepad.
		/// </summary>
		public override User AquireLocalUser(Microsoft.Xna.Framework.PlayerIndex index)
		{
			var user = new SUser();
            user._inUse = true;
			user._gamepadIndex = index;

			string baseName = Localization.Get(LocString.LobbyOwnerRole_Player, "");
			if (this._apiOk)
			{
                user._galaxyId = Galaxy.Api.GalaxyInstance.User().GetGalaxyID().ToUint64();
				baseName = GalaxyManager.GetSafePersonaName();
			}
			else
			{
                user._galaxyId = new Galaxy.Api.GalaxyID().ToUint64();
				baseName = Localization.Get(LocString.LobbyOwnerRole_Player, "");
			}
			// ulong.GetHashCode folds the high and low 32 bits, and a PlayerIndex hashes to its
			// numeric value, so two gamepads sharing one Galaxy ID still get distinct ids.
			user._userId = user._galaxyId.GetHashCode() ^ index.GetHashCode();

			// Counted before the add: with one user already present, the new name becomes "<base>
			// 2".
			int userCount = this._users.All.Count;
			if (userCount == 0) {
				user._name = baseName;
			} else {
				user._name = string.Format("{0} {1}", baseName, userCount + 1);
			}

			ArmadaDebug.DebugTools.Write("GA_Log: _users.All.Add(user={0}); _users.All.Count={1}", user, this._users.All.Count, ArmadaDebug.DebugTools.Categories.CustomLobbyEvents);
            this._users.All.Add(user);

			ArmadaDebug.DebugTools.Write("GA_Log: GalaxyManager.AquireLocalUser(index={0}) return {1}", index, user, ArmadaDebug.DebugTools.Categories.CustomLobbyEvents);
			return user;
		}

		public void ReleaseLocalUser(Microsoft.Xna.Framework.PlayerIndex index)
		{
			var user = this.GetLocalUser(index, false) as SUser;
			if (user != null)
			{
				user._inUse = false;
				// The suffix marks stale references to this user in logs and ToString after
				// removal.
				user._name = user._name + "[released]";
                this._users.All.Remove(user);
			}
		}

		public override void ClearActiveUser(object sender)
		{
			ArmadaDebug.DebugTools.Write("GA_Log: GalaxyManager.ClearActiveUsers called.", ArmadaDebug.DebugTools.Categories.CustomLobbyEvents, ArmadaDebug.DebugTools.Importance.VERBOSE);
            base.SetActiveUser(-1, sender);
            // The decrement and increment cancel out, so i stays 0: each pass removes the first
            // entry until the list is empty.
            for (int i = 0; i < _users.All.Count; i--, i++)
			{
				var user = this._users.All[i] as SUser;
				user._inUse = false;
				user._name = user._name + "[released]";
                this._users.All.Remove(user);
			}
		}

		public override float ElapsedSinceRealtimeMultiplayerUsed(User user)
		{
			var _user = user as SUser;
			if (_user == null)
			{
				return 42.0f;
			}
			return (this._lastUpdateTimestamp - _user._lastRealtimeTimestamp);
		}

		public override void PrintUsers()
		{
            var builder = new StringBuilder();
			builder.AppendFormat("Users({0})=\n", this._users.All.Count);
			builder.AppendLine("{");
			for (int iUser = 0; iUser < this._users.All.Count; ++iUser)
			{
				var user = this._users.All[iUser] as SUser;
				builder.AppendFormat("   user[{0}]{1}=\n", iUser, (user._userId == this._activeUser ? "[active]" : ""));
				builder.AppendLine("   {");
				builder.AppendFormat("      _gamepadIndex    : {0}\n", user._gamepadIndex);
				builder.AppendFormat("      _inUse           : {0}\n", user._inUse);
				builder.AppendFormat("      _galaxyId        : {0}\n", user._galaxyId);
				builder.AppendFormat("      _name            : {0}\n", user._name);
				builder.AppendFormat("      _userId          : {0}\n", user._userId);
				builder.AppendLine("   }");
			}
			builder.AppendLine("}");
			Console.WriteLine(builder);
		}

#if false // built from GalaxyManager.Steam.cs
		public override void Update(float elapsedTime)
		{
			// Accumulates elapsed time; ElapsedSinceRealtimeMultiplayerUsed measures against this
			// total.
			this._lastUpdateTimestamp += elapsedTime;

			// process all pending scheduled actions and call callbacks
			AsyncOperationManager.Use.Update();
			// Dispatches pending Galaxy callbacks before stats and leaderboards update, so both
			// see results from this frame.
			Galaxy.Api.GalaxyInstance.ProcessData();
			PlatformStats.Use.Update(elapsedTime);
			PlatformLeaderboard.Update(elapsedTime);
		}
#endif

		public override bool GetIncomingPacket(out NetPlayerId from, out UInt32 msgSize, out Byte[] msg)
		{
            if (this._apiOk)
            {
				msgSize = 0;
                uint availableBytes = 0u;
                // Reads at most one packet per call; the reported size allocates a buffer of
                // exactly that length.
                if (Galaxy.Api.GalaxyInstance.Networking().IsP2PPacketAvailable(ref availableBytes))
                {
                    msgSize = availableBytes;
                    msg = new byte[msgSize];
                    uint readBytes = 0u;
                    GalaxyID remoteId = new GalaxyID();
                    if (Galaxy.Api.GalaxyInstance.Networking().ReadP2PPacket(msg, msgSize, ref readBytes, ref remoteId))
                    {
                        // On a failed read the code falls through and returns false with a null
                        // msg.
                        from = NetPlayerId.Online(remoteId.ToUint64());
                        return true;
                    }
                }
            }
            else
            {
                Console.WriteLine("oops?");
            }
            
			msgSize = 0;
			msg = null;
			from = NetPlayerId.Nil;
			return false;
		}

#if false // built from GalaxyManager.Steam.cs
		public override void SetPlayedWith(List<Armada.Network.Player> players)
		{
		}

		public override void ViewProfile(PlayerId identity, Player.Platform platform)
		{
		}

#endif
		public override uint GetPlatformTime()
		{
			if (this._apiOk)
			{
                // Whole seconds since the Unix epoch, truncated to uint; 0 while not signed in.
                return (uint)(DateTime.UtcNow.Subtract(new DateTime(1970, 1, 1)).TotalSeconds);
			}
			return 0;
		}

#if false // built from GalaxyManager.Steam.cs
		public override string GetLanguage()
		{
			// A user language override takes precedence over the platform's language.
			if (!string.IsNullOrEmpty(ArmadaData.OptionsData.Active.Other.LanguageOverride))
			{
				return ArmadaData.Localization.SanitizeLanguageStringFromPlatform(ArmadaData.OptionsData.Active.Other.LanguageOverride);
			}

			try {
                string language = Galaxy.Api.GalaxyInstance.Apps().GetCurrentGameLanguage();
				ArmadaDebug.DebugTools.WriteLine("Language: " + language);
                return ArmadaData.Localization.SanitizeLanguageStringFromPlatform(language);
			} catch (System.Exception) {
             }

            return ArmadaData.Localization.SanitizeLanguageStringFromPlatform(ArmadaData.Localization.DefaultLanguage);
		}

		public override String SanitizeUsername(String name, Player.Platform remotePlatform)
		{
			// Names from another platform get its enum name as a prefix, e.g. "[X] name";
			// same-platform or Any names pass through unchanged.
			if (remotePlatform != Player.GetPlatform() && remotePlatform != Player.Platform.Any)
			{
				string platformHint = remotePlatform.ToString();
				return String.Format("[{0}] {1}", platformHint, name);
			}
			else
			{
				return name;
			}
		}
#endif

		public override Texture2D GetAvatar(PlayerId identity)
		{
			switch (this.ServiceState)
			{
			default:
				break;
			}

			return null;
		}

		public override void SendMessage(PlayerId identity, Byte[] bytes, int numBytes, bool reliable = false)
		{
            // Reliable packets use P2P_SEND_RELIABLE; all others are sent unreliable-immediate.
            Galaxy.Api.GalaxyInstance.Networking().SendP2PPacket(identity.NetId.Native, bytes, (uint)numBytes, reliable ? P2PSendType.P2P_SEND_RELIABLE : P2PSendType.P2P_SEND_UNRELIABLE_IMMEDIATE);
		}

		public override void TryEnterOnline(User user, System.Action<PlatformManager.TryEnterOnlineResult> callback)
		{
            this._TryEnterOnline(user, callback);
		}

		private void _TryEnterOnline(User user, System.Action<PlatformManager.TryEnterOnlineResult> callback)
		{
			// A null user still gets a failed result through the callback, so callers always hear
			// back.
			if (user == null)
			{
				Console.WriteLine("Warning: TryEnterOnline passed null user.");
				var invalidParam = new PlatformManager.TryEnterOnlineResult { Success = false };
				callback.Invoke(invalidParam);
				return;
			}

			bool connected = false;

			try
			{
                if (this._apiOk)
                {
                    connected = Galaxy.Api.GalaxyInstance.User().IsLoggedOn();
				}
			}
			catch (System.Exception)
			{
				connected = false;
			}
            // The online flag follows the latest check, so a failed attempt also withdraws it.
            this._allowOnline = connected;
			var result = new PlatformManager.TryEnterOnlineResult { Success = connected };
			// Invoked synchronously on every path; a null callback throws here.
			callback.Invoke(result);
		}

		public override void NotifyInRealtimeMultiplayer(User user)
		{
		}

		public override void ShowErrorAsync(User user, int errorCode)
		{
			// Hex formatting: 255 shows "Error: FF", and -1 shows "Error: FFFFFFFF".
			var errMsg = String.Format("Error: {0:X}", errorCode);
			var pushMe = new ScreenMessage<ArmadaMenuManager>(_game.StateShell.GUIManager, errMsg, PaneStyle.Error);
			_game.StateShell.GUIManager.Push(pushMe);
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
			return _steamAPIOK;
		}        

        #endregion
    }
}
