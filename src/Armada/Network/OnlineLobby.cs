/*
 * Connects the game's lobby layer to the platform matchmaking service: it creates, searches, joins
 * and leaves lobbies, and turns lobby key/value data into LobbyInfo, PlayerInfo and
 * LobbyDescription objects. Before a lobby exists, settings go into enter-parameter dictionaries,
 * which HandleLobbyEntered hands on and then clears. Once in a lobby, the local owner applies
 * changes by firing EventPlayerRequest. Other members encode their changes as
 * "<slot>@<cmd>:<payload>" strings, sent as UTF-16 bytes over lobby chat or direct player
 * requests. Both paths end in OnPlayerRequestReceived, which decodes chat, reaction, game-end and
 * data-request commands.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using ArmadaData;
using ArmadaData.Entities;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

using ArmadaDebug;
using static ArmadaDebug.DebugTools;
using Steamworks;

namespace Armada.Network
{
	/// <summary>
	/// Online lobby backed by PlatformMatchmaking. It receives the platform's callbacks through
	/// IPlatformMatchmakingListener, and the owner of the lobby acts as the single writer of shared
	/// lobby data.
	/// </summary>
	public class OnlineLobby : OnlineLobbyBase, IPlatformMatchmakingListener
	{
		public OnlineLobby(GameWrapper game)
			: base(game)
		{
		}

		public override bool SupportsInvites
		{
			get { return true; }
		}

		/// <summary>
		/// Registers for matchmaking callbacks and direct player requests. Stop must undo exactly
		/// these two steps, or callbacks keep reaching a stopped lobby.
		/// </summary>
		public override void Start()
		{
			base.Start();
			PlatformMatchmaking.RegisterListener(this);
			Singleton<GameClient>.Use.EventPlayerRequestReceived += OnPlayerRequestReceived;
		}

		/// <summary>
		/// Mirrors Start: unregisters the listener and unhooks the same handler that Start
		/// attached.
		/// </summary>
		public override void Stop()
		{
			base.Stop();
			PlatformMatchmaking.UnregisterListener(this);
			Singleton<GameClient>.Use.EventPlayerRequestReceived -= OnPlayerRequestReceived;
		}

		/// <summary>
		/// Lobby changes arrive through the listener callbacks and the GameClient event hooked in
		/// Start, so there is nothing to poll per frame.
		/// </summary>
		public override void Update(float elapsed)
		{
		}

		/// <summary>
		/// Ownership is checked in order: no lobby means false, an invalid owner means true, and an
		/// invalid local player means false. Only after these does it compare the local primary
		/// player's id with the owner id.
		/// </summary>
		public override bool IsLocalOwner()
		{
			if(!_lobbyId.IsValid())
			{
				return false;
			}
			NetPlayerId lobbyOwner = PlatformMatchmaking.GetLobbyOwner(_lobbyId);
			if(!lobbyOwner.IsValid())
			{
				//invalid lobby owner means we left the lobby, so return true.
				return true;
			}
			NetPlayerId localUserNetId = Party.PrimaryLocalPlayer.NetId;
			if(!localUserNetId.IsValid())
			{
				//invalid local user means the user is already gone, so return false.
				return false;
			}
			return (localUserNetId.Equals(lobbyOwner));
		}

		/// <summary>
		/// Builds a PlayerInfo from the per-player lobby keys. Each key falls back to its given
		/// default when missing or unparsable; for example, a player with no FACTION entry gets
		/// Faction -1.
		/// </summary>
		private PlayerInfo GetPlayerInfo(PlayerId id)
		{
			PlayerInfo info = new PlayerInfo();
			LobbyId lobbyId = GetLobbyId();
			info.Id = id;

			// IS_BOT wins over everything. For humans, a hit in the platform's local-user lookup
			// marks the player Local, and any other player is Remote.
			bool isBot = GetPlayerDataBool(id, LobbyHashKeys.IS_BOT, false);
			if(isBot)
			{
				info.NetworkType = NetworkTypes.Bot;
			}
			else
			{
				User pu = PlatformManager.Use.GetLocalUser(id.NetId.Handle, true/*attempt inefficient check*/);
				if(pu != null)
				{
					info.NetworkType = NetworkTypes.Local;
				}
				else
				{
					info.NetworkType = NetworkTypes.Remote;
				}
			}

			// Enum-backed values are stored as integer strings, so they are read as ints and cast
			// back; PLAYER_STATE and PLAYER_TYPE narrow through byte first.
			info.State = (PlayerLobbyState)(byte)GetPlayerDataEnum(id, LobbyHashKeys.PLAYER_STATE, PlayerLobbyState.ChoosingCommander);
			info.PlayerSlot = (LobbyPlayerSlot)GetPlayerDataEnum(id, LobbyHashKeys.PLAYER_SLOT, LobbyPlayerSlot.None);
			info.PlayerType = (PlayerType)(byte)GetPlayerDataEnum(id, LobbyHashKeys.PLAYER_TYPE, 0);
			info.Deck = GetPlayerDeck(id);
			info.Faction = GetPlayerDataInt(id, LobbyHashKeys.FACTION, -1);
			info.Team = GetPlayerDataInt(id, LobbyHashKeys.PLAYER_TEAM, 0);
			info.Flag = GetPlayerDataInt(id, LobbyHashKeys.FLAG, 0);
			info.Platform = (Player.Platform)GetPlayerDataEnum(id, LobbyHashKeys.PLATFORM, 0);
			info.Personality = GetPlayerDataInt(id, LobbyHashKeys.PERSONALITY, 0);
			info.CurrentTier = GetPlayerDataInt(id, LobbyHashKeys.PLAYER_TIER, -1);

			// Local secondary player info.
			if(id.Slot < 4)
			{
				// Slots 0 to 3 are the extra local players sharing a machine, and their primary is
				// the online player with the same network handle. GetCurrentLobbyInfo probes the
				// same 0 to 3 range.
				info.IsSecondary = true;
				info.MachinePrimaryPlayerId = NetPlayerId.Online(id.NetId.Handle);
			} else
			{
				info.IsSecondary = false;
				info.MachinePrimaryPlayerId = NetPlayerId.Nil;
			}

			return info;
		}

		/// <summary>
		/// Clears the cancel flag and keeps the options, because HandleLobbyList filters results
		/// later with TestSearchCriteria using these same options.
		/// </summary>
		public override void RequestGameLobbies(FilterMatchOptions options)
		{
			_lobbySearchCancelled = false;
			_lobbySearchOptions = options;
			PlatformMatchmaking.SubmitSearch(options);
		}

		/// <summary>
		/// Sets a flag only: the platform search keeps running, and HandleLobbyList throws away
		/// whatever it returns while the flag is set.
		/// </summary>
		public override void CancelLobbySearch()
		{
			_lobbySearchCancelled = true;
		}

		/// <summary>
		/// Runs before a lobby exists, so every RequestSetData call below is stored in the lobby
		/// enter params and reaches the owner through HandleLobbyEntered. SubmitCreate is issued
		/// last, after everything is staged.
		/// </summary>
		public override void CreateCustomLobby(PlayerId lobbyOwner, MatchOptions options)
		{
			DebugTools.Write<PlayerId, MatchOptions>("GA_Log: CreateCustomLobby(lobbyOwner={0},options={1}) called", lobbyOwner, options, DebugTools.Categories.CustomLobbyEvents, DebugTools.Importance.VERBOSE);
			DebugTools.Write<string, NetPlayerId>("GA_Log: lobbyOwner:{0},{1}", lobbyOwner.Name, lobbyOwner.NetId, DebugTools.Categories.CustomLobbyEvents, DebugTools.Importance.VERBOSE);

			// Ranked hosts always publish themselves as a Player with no slot, plus faction, flag
			// and platform, so quick-join peers find complete owner data.
			if(options.LobbyType == LobbyType.Ranked)
			{
				// Host needs data required for ranked quick game joins.
				RequestSetPlayerData(lobbyOwner, LobbyHashKeys.PLAYER_EXISTS, true);
				RequestSetPlayerData(lobbyOwner, LobbyHashKeys.PLAYER_TYPE, (int)PlayerType.Player);
				RequestSetPlayerData(lobbyOwner, LobbyHashKeys.PLAYER_SLOT, (int)LobbyPlayerSlot.None);
				RequestSetPlayerData(lobbyOwner, LobbyHashKeys.FACTION, OptionsData.Active.Player.ActiveFaction);
				RequestSetPlayerData(lobbyOwner, LobbyHashKeys.FLAG, FlagData.GetIndex(OptionsData.Active.Other.ActiveFlag.Data));
				RequestSetPlayerData(lobbyOwner, LobbyHashKeys.PLATFORM, Player.GetPlatform());
			} else
			{
				RequestSetPlayerData(lobbyOwner, LobbyHashKeys.PLAYER_EXISTS, true);
				RequestSetPlayerData(lobbyOwner, LobbyHashKeys.FLAG, FlagData.GetIndex(OptionsData.Active.Other.ActiveFlag.Data));
				RequestSetPlayerData(lobbyOwner, LobbyHashKeys.PLATFORM, Player.GetPlatform());
				// In custom lobbies the owner's faction is only published when the owner plays; a
				// spectating owner gets PlayerType.Spectator and no faction.
				if(options.OwnerRole == LobbyOwnerRole.Player)
				{
					RequestSetPlayerData(lobbyOwner, LobbyHashKeys.PLAYER_TYPE, (int)PlayerType.Player);
					RequestSetPlayerData(lobbyOwner, LobbyHashKeys.FACTION, OptionsData.Active.Player.ActiveFaction);
				} else
				{
					RequestSetPlayerData(lobbyOwner, LobbyHashKeys.PLAYER_TYPE, PlayerType.Spectator);
				}
			}

			// Lobby-wide metadata. Values are staged as objects and turned into strings only when
			// uploaded.
			RequestSetData(LobbyHashKeys.NAME, LobbyManager.GetLobbyName(Player.GetPlatform(), lobbyOwner));
			RequestSetData(LobbyHashKeys.SESSION_SOURCE, (int)options.World.Source);
			RequestSetData(LobbyHashKeys.SESSION_RANDOM_SEED, GameUtils.NextRandomSeedInt());
			// World id, world seed and the show-world flag are staged together as one batch.
			RequestSetData(new List<KeyValuePair<LobbyHashKeys, object>> {
				new KeyValuePair<LobbyHashKeys, object>(LobbyHashKeys.WORLD_ID, options.World.Id),
				new KeyValuePair<LobbyHashKeys, object>(LobbyHashKeys.WORLD_RANDOM_SEED, options.WorldSeed),
				new KeyValuePair<LobbyHashKeys, object>(LobbyHashKeys.SHOW_WORLD_IN_UI, options.ShowWorldInUi)
			});
			RequestSetData(LobbyHashKeys.DECK_SIZE, options.World.DeckSize);
			RequestSetData(LobbyHashKeys.GAME_TYPE, (int)(byte)options.World.TeamConfig);
			RequestSetData(LobbyHashKeys.PLAYER_SLOTS_AVAILABLE, options.World.NumMapSlots());
			RequestSetData(LobbyHashKeys.LOBBY_TYPE, (int)options.LobbyType);
			// Accessibility is stored as the integer's string, which is how SetAccessibility
			// writes it too.
			RequestSetData(LobbyHashKeys.ACCESSIBILITY, ((int)options.Accessibility).ToString());
			RequestSetData(LobbyHashKeys.VERSION_HASH, GameWrapper.VersionHash);
			RequestSetData(LobbyHashKeys.DESYNC_CHECK_INTERVAL, OptionsData.Active.Other.DesyncCheckInterval);
			RequestSetData(LobbyHashKeys.REGION, PlatformMatchmaking.GetRegionInt(OptionsData.Active.Network.Region));
			// An empty password is still written explicitly, so the key always exists in the
			// staged params.
			if(!String.IsNullOrEmpty(options.LobbyPassword))
			{
				RequestSetData(LobbyHashKeys.LOBBY_PASSWORD, options.LobbyPassword);
			} else
			{
				RequestSetData(LobbyHashKeys.LOBBY_PASSWORD, String.Empty);
			}
			// DISABLE_CROSSPLAY is only written when true; GetDataBool reads a missing key as
			// false.
			if(options.DisableCrossplay)
			{
				RequestSetData(LobbyHashKeys.DISABLE_CROSSPLAY, true);
			}

			bool lobbyIsPrivate = options.Accessibility == MatchAccessibility.Private;
			bool lobbyIsRanked = options.LobbyType == LobbyType.Ranked;
			// Ranked lobbies are capped at two members; all other lobby types use
			// Session.MAX_LOBBY_MEMBERS.
			uint maxPlayers = (uint)(lobbyIsRanked == true ? 2 : Session.MAX_LOBBY_MEMBERS);
			PlatformMatchmaking.SubmitCreate(lobbyIsPrivate, maxPlayers, lobbyIsRanked);
		}

		public override void JoinLobby(LobbyId lobbyId)
		{
			DebugTools.Write<LobbyId>("GA_Log: JoinLobby(lobbyId={0}) called", lobbyId, DebugTools.Categories.CustomLobbyEvents, DebugTools.Importance.VERBOSE);
			PlatformMatchmaking.SubmitJoin(lobbyId);
		}

		/// <summary>
		/// Toggles joinability of the current lobby on the platform side.
		/// </summary>
		public override void SetJoinable(bool joinable)
		{
			Console.WriteLine("SGA_Log: etting lobby joinable {0}", joinable);
			PlatformMatchmaking.SetJoinable(GetLobbyId(), joinable);
		}

		/// <summary>
		/// Local state is reset and EventLobbyLeft fires before the platform leave is submitted, so
		/// listeners see the lobby as gone at once. HandleLobbyLeft raises its own event when the
		/// platform answers.
		/// </summary>
		public override void LeaveLobby(LobbyId? lid = null)
		{
			DebugTools.Write<LobbyId>("GA_Log: Leave Lobby ({0})", _lobbyId, DebugTools.Categories.NetworkInterfaceLayer, DebugTools.Importance.WARNING);

			// With no argument, the lobby being left is the current one, captured before _lobbyId
			// is cleared.
			if(!lid.HasValue)
			{
				lid = _lobbyId;
			}

			// Clearing _oldLobbyInfo makes the next lobby's first data update compare against an
			// empty snapshot.
			_lobbyId = LobbyId.Nil;
			_oldLobbyInfo = new LobbyInfo();
			EventLobbyLeft.FireEvent(this, new EventArgsLobbyLeft(lid.Value, "You left the lobby."));

			// The event still fires for an invalid id, but no platform request is sent.
			if(!lid.Value.IsValid())
				return;

			PlatformMatchmaking.SubmitLeave(lid.Value);
		}

		/// <summary>
		/// Loads the lobby's mod ahead of layout, but only when crossplay is disabled and a mod
		/// identifier is set; HandleLobbyDataUpdated handles later mod changes.
		/// </summary>
		public void LoadMod()
		{
			LobbyId curLobbyId = GetLobbyId();
			if(curLobbyId.IsValid())
			{
				LobbyInfo info = GetCurrentLobbyInfo(curLobbyId);
				if(info.DisableCrossplay && !info.ModIdentifier.Equals(0) && info.ModIdentifier.Length >= 1)
				{
					DebugTools.Write("Loading Mod before LobbyView.Layout().", DebugTools.Categories.CustomLobbyEvents, DebugTools.Importance.VERBOSE);
					SessionIO.LoadMod(info.ModIdentifier);
				}
			}
		}

		/// <summary>
		/// Reads the joining player's lobby data right away, so the PlayerInfo in the event
		/// reflects whatever keys that player already has.
		/// </summary>
		private void PlayerJoined(PlayerId pid)
		{
			DebugTools.Write<string>("GA_Log: OnlineLobby.PlayerJoined(); pid={0}", pid.ToDebugString(), DebugTools.Categories.NetworkInterfaceLayer, DebugTools.Importance.WARNING);
			PlayerInfo info = GetPlayerInfo(pid);
			PlayerInfoArgs playerMsg = new PlayerInfoArgs(info);
			EventPlayerJoined.FireEvent(this, playerMsg);
		}

		/// <summary>
		/// The event fires before RemovePlayerData, so handlers still run while the leaving
		/// player's lobby data is present.
		/// </summary>
		private void PlayerLeft(PlayerId pid)
		{
			DebugTools.Write<string>("GA_Log: OnlineLobby.PlayerLeft(); pid={0}", pid.ToDebugString(), DebugTools.Categories.NetworkInterfaceLayer, DebugTools.Importance.WARNING);
			PlayerIdArgs playerMsg = new PlayerIdArgs(pid);
			EventPlayerLeft.FireEvent(this, playerMsg);
			RemovePlayerData(pid);
		}

		// Called when a gamepad earns a "reaction" chat message.
		private void OnReactionChatMessage(int gamepadIndex, string chatMsg)
		{
			SendChatMessage(gamepadIndex, chatMsg, true);
		}

		public override void SendChatMessage(int gamepadIndex, string message, bool encoded)
		{
			string encodedMessage;
			if(encoded)
			{
				encodedMessage = String.Concat(gamepadIndex, "@x:", message);
			} else
			{
				encodedMessage = String.Concat(gamepadIndex, "@h:", message);
			}
			byte[] data = EncodeChatMessage(encodedMessage);
			DebugTools.Write<string>("sending lobbychatmsg [ChatMessage]: =\n{0}", encodedMessage, DebugTools.Categories.NetworkInterfaceLayer, DebugTools.Importance.VERBOSE);
			PlatformMatchmaking.SendLobbyChatMsg(GetLobbyId(), Party.PrimaryLocalPlayer, data, data.Length);
		}

		/// <summary>
		/// Broadcasts "0@f:&lt;team&gt;" on lobby chat. For team 3 that is "0@f:3", and every
		/// receiver fires EventGameEnded with winner 3.
		/// </summary>
		public override void SignalGameEnd(int winningTeam)
		{
			string encodedMessage = String.Concat("0@f:", winningTeam);
			byte[] data = EncodeChatMessage(encodedMessage);
			DebugTools.WriteLine(String.Format("SignalGameEnd {0}", winningTeam));
			Console.WriteLine("sending lobbychatmsg [SignalGameEnd] =\n{0}", encodedMessage);
			PlatformMatchmaking.SendLobbyChatMsg(GetLobbyId(), Party.PrimaryLocalPlayer, data, data.Length);
		}

		/// <summary>
		/// Opens the Steam overlay invite dialog, only while in a valid lobby.
		/// </summary>
		public override void InviteFriend()
		{
			if(_lobbyId.IsValid())
			{
				SteamFriends.ActivateGameOverlayInviteDialog(default(CSteamID));
			}
		}

		/// <summary>
		/// Inside a lobby, the accessibility key and the platform access flag change together, and
		/// only Public maps to accessible. Outside a lobby, the value is staged for creation.
		/// </summary>
		public override void SetAccessibility(MatchAccessibility accessibility)
		{
			LobbyId lobbyId = GetLobbyId();
			if(lobbyId.IsValid())
			{
				SetData(LobbyHashKeys.ACCESSIBILITY, ((int)accessibility).ToString());
				// Must set lobby type to be 'public' or 'private'
				bool isAccessible = (accessibility == MatchAccessibility.Public);
				PlatformMatchmaking.SetLobbyAccess(lobbyId, isAccessible);
			} else
			{
				RequestSetData(LobbyHashKeys.ACCESSIBILITY, ((int)accessibility).ToString());
			}
		}

		public override void PrintLobbyData()
		{
			LobbyId lobbyId = GetLobbyId();
			if(lobbyId.IsValid())
			{
				Console.WriteLine(GetCurrentLobbyInfo(lobbyId).ToString());
			}
		}

		/// <summary>
		/// Routes one lobby-wide change. Outside a lobby it is staged in the enter params, where a
		/// later value for the same key overwrites an earlier one. The owner applies it through
		/// EventPlayerRequest, and any other member broadcasts a request on lobby chat.
		/// </summary>
		public override void RequestSetData(LobbyHashKeys key, object value)
		{
			if(!GetLobbyId().IsValid())
			{
				// Not in a Lobby yet so store locally for later upload.
				GetLobbyEnterParams()[key] = value;
				return;
			}

			if(IsLocalOwner())
			{
				// A null player marks the request as lobby-wide rather than per-player.
				EventPlayerRequest.FireEvent(this, new RequestArgs(null, key, value));
			} else
			{
				// Encoded, so good fast operation.
				string encodedMessage = "0@r:" + key.ToIntStringCached() + "|"
					+ value;
				// Non-owners send "0@r:<key>|<value>"; only the owner acts on "r" commands, in
				// OnPlayerRequestReceived.
				byte[] data = EncodeChatMessage(encodedMessage);
				DebugTools.Write<string>("RequestSetData(): <pre>{0}</pre>", Encoding.Default.GetString(data), DebugTools.Categories.NetworkInterfaceLayer, DebugTools.Importance.VERBOSE);
				PlatformMatchmaking.SendLobbyChatMsg(GetLobbyId(), Party.PrimaryLocalPlayer, data, data.Length);
			}
		}

		public override void RequestSetPlayerData(PlayerId player, LobbyHashKeys key, string value)
		{
			DebugTools.Write<PlayerId, LobbyHashKeys, string>("RequestSetData(): pid: {0} key: {1} val: {2}", player, key, value, DebugTools.Categories.NetworkInterfaceLayer, DebugTools.Importance.VERBOSE);
			RequestSetPlayerData(player, key, (object)value);
		}

		/// <summary>
		/// Enums become their integer value as a string, and other values use invariant-culture
		/// formatting, so every machine writes and parses the same text.
		/// </summary>
		public override void RequestSetPlayerData<T>(PlayerId player, LobbyHashKeys key, T value)
		{
			Type t = value.GetType();
			if(t.IsEnum)
			{
				RequestSetPlayerData(player, key, value.ToInt32(CultureInfo.InvariantCulture).ToString());
			} else
			{
				RequestSetPlayerData(player, key, value.ToString(CultureInfo.InvariantCulture));
			}
		}

		/// <summary>
		/// Batch version of RequestSetData; an empty list does nothing, not even staging.
		/// </summary>
		public override void RequestSetData(List<KeyValuePair<LobbyHashKeys, object>> args)
		{
			if(args.Count == 0)
			{
				return;
			}

			// Before a lobby exists, each pair goes into the enter params, and duplicates keep the
			// last value.
			LobbyId lobbyId = GetLobbyId();
			if(!lobbyId.IsValid())
			{
				// Not in a Lobby yet so store locally for later upload.
				Dictionary<LobbyHashKeys, object> enterParams = GetLobbyEnterParams();
				foreach(KeyValuePair<LobbyHashKeys, object> kvp in args)
				{
					GetLobbyEnterParams()[kvp.Key] = kvp.Value;
				}
				return;
			}

			lobbyId = GetLobbyId();
			NetPlayerId lobbyOwner = PlatformMatchmaking.GetLobbyOwner(lobbyId);
			bool localOwner = IsLocalOwner();
			// The owner resolves its own local User to build a named PlayerId for the request;
			// with no such user it throws instead of firing an anonymous request.
			if(localOwner)
			{
				User lu = null;
				if(lobbyOwner.IsValid())
				{
					lu = PlatformManager.Use.GetLocalUser(lobbyOwner.Handle, false/*efficient method*/);
				} else
				{
					// Rare test case (building from source) for Steam becoming invalid from local class GetLocalUser().
					// Fortunately, there is only one active user, so we can get them.
					// Note of caution: But this may not always be the case!! What if the last player didn't clean up properly?
					lu = PlatformManager.Use.GetActiveUser();
				}
				// Reached only when neither the owner-handle lookup nor the active-user fallback
				// found a user.
				if(lu == null)
				{
					throw new Exception("PlatformManager.Use.GetLocalUser returned null");
				}
				PlayerId playerId = PlayerId.Player(lobbyOwner, lu.Name);
				EventPlayerRequest.FireEvent(this, new RequestArgs(playerId, args));
			} else
			{
				// Encoded, so fast operation.
				string encodedMessage = "0@r:";
				// Builds "0@r:<k>|<v>;<k>|<v>;", one key|value pair per entry, each ending in ";".
				foreach(KeyValuePair<LobbyHashKeys, object> kvp in args)
				{
					encodedMessage += kvp.Key.ToIntStringCached() + "|"
						+ kvp.Value + ";";
				}
				byte[] data = EncodeChatMessage(encodedMessage);
				DebugTools.Write<string>("sending lobbychatmsg [RequestSetData]: =\n{0}", encodedMessage, DebugTools.Categories.NetworkInterfaceLayer, DebugTools.Importance.VERBOSE);
				// Unlike the single-key path, the batch goes straight to the lobby owner as a
				// player request, not to the whole lobby chat.
				Singleton<GameClient>.Use.SendPlayerRequest(PlayerId.Player(lobbyOwner, PlayerId.UnknownName), data, data.Length); // SteamId of the lobby's primary player.
			}
		}

		/// <summary>
		/// Writes lobby data directly on the platform, with no staging or owner check; enums are
		/// stored as integer strings, matching how GetDataInt reads them back.
		/// </summary>
		public override void SetData<T>(LobbyHashKeys key, T value)
		{
			if(value.GetType().IsEnum)
			{
				PlatformMatchmaking.SetLobbyData(GetLobbyId(), key, value.ToInt32(CultureInfo.InvariantCulture).ToString());
			} else
			{
				PlatformMatchmaking.SetLobbyData(GetLobbyId(), key, value.ToString(CultureInfo.InvariantCulture));
			}
		}

		public override void SetData(LobbyHashKeys key, int value)
		{
			PlatformMatchmaking.SetLobbyData(GetLobbyId(), key, value.ToString(CultureInfo.InvariantCulture));
		}

		public override void SetData(LobbyHashKeys key, string value)
		{
			PlatformMatchmaking.SetLobbyData(GetLobbyId(), key, value);
		}

		/// <summary>
		/// The object overload relies on the value's own ToString, so its culture and format depend
		/// on the runtime type.
		/// </summary>
		public override void SetData(LobbyHashKeys key, object value)
		{
			PlatformMatchmaking.SetLobbyData(GetLobbyId(), key, value.ToString());
		}

		/// <summary>
		/// Per-player batch version of RequestSetData. It stages, applies as owner, or sends to the
		/// owner, following the same three-way split.
		/// </summary>
		public override void RequestSetPlayerData(PlayerId player, List<KeyValuePair<LobbyHashKeys, object>> args)
		{
			LobbyId lobbyId = GetLobbyId();
			if(!lobbyId.IsValid())
			{
				// Not in a Lobby yet so store locally for later upload.
				Dictionary<LobbyHashKeys, object> enterParams = GetLobbyPlayerEnterParams();
				foreach(KeyValuePair<LobbyHashKeys, object> kvp in args)
				{
					// Staging into the player enter params overwrites existing keys, so the last
					// value for a key wins.
					if(enterParams.ContainsKey(kvp.Key))
					{
						enterParams[kvp.Key] = kvp.Value;
					} else
					{
						enterParams.Add(kvp.Key, kvp.Value);
					}
				}
				DebugTools.WriteDictionary<LobbyHashKeys, object>(enterParams, "RequestSetPlayerData batch.", DebugTools.Categories.NetworkInterfaceLayer, DebugTools.Importance.INFO);
				return;
			}

			// The owner fires the request with the target player, so the handler knows whose data
			// to change.
			if(IsLocalOwner())
			{
				EventPlayerRequest.FireEvent(this, new RequestArgs(player, args));
			} else
			{
				// Encoded, so good fast operation.
				string encodedMessage = player.Slot + "@";
				// Every pair gets its own "r:" prefix, so slot 1 with two keys gives
				// "1@r:<k1>|<v1>;r:<k2>|<v2>;". After splitting on ";", each piece then decodes as
				// a separate "r" command.
				foreach(KeyValuePair<LobbyHashKeys, object> kvp in args)
				{
					encodedMessage += "r:" + kvp.Key.ToIntStringCached() + "|" + kvp.Value + ";";
				}
				byte[] data = EncodeChatMessage(encodedMessage);
				DebugTools.Write<string>("sending lobbychatmsg [RequestSetPlayerData]: =\n{0}", encodedMessage, DebugTools.Categories.NetworkInterfaceLayer, DebugTools.Importance.VERBOSE);

				// The owner id is looked up at send time, so the request reaches whoever owns the
				// lobby now.
				NetPlayerId lobbyOwner = PlatformMatchmaking.GetLobbyOwner(lobbyId);
				Singleton<GameClient>.Use.SendPlayerRequest(PlayerId.Player(lobbyOwner, PlayerId.UnknownName), data, data.Length); // SteamId of the lobby's primary player.
			}
		}

		/// <summary>
		/// Direct platform write of one player key, using the same enum-to-integer-string rule as
		/// SetData&lt;T&gt;.
		/// </summary>
		public override void SetPlayerData<T>(PlayerId pid, LobbyHashKeys key, T value)
		{
			if(value.GetType().IsEnum)
			{
				PlatformMatchmaking.SetPlayerData(GetLobbyId(), pid, key, value.ToInt32(CultureInfo.InvariantCulture).ToString());
			} else
			{
				PlatformMatchmaking.SetPlayerData(GetLobbyId(), pid, key, value.ToString(CultureInfo.InvariantCulture));
			}
		}

		public override void SetPlayerData(PlayerId pid, LobbyHashKeys key, string value)
		{
			PlatformMatchmaking.SetPlayerData(GetLobbyId(), pid, key, value);
		}

		public override void SetPlayerData(PlayerId pid, LobbyHashKeys key, object value)
		{
			PlatformMatchmaking.SetPlayerData(GetLobbyId(), pid, key, value.ToString());
		}

		/// <summary>
		/// Writes each pair through the object overload, so values are stored as plain ToString
		/// text.
		/// </summary>
		public override void SetPlayerData(PlayerId pid, List<KeyValuePair<LobbyHashKeys, object>> args)
		{
			LobbyId lobbyId = GetLobbyId();
			foreach(KeyValuePair<LobbyHashKeys, object> kvp in args)
			{
				SetPlayerData(pid, kvp.Key, kvp.Value);
			}
		}

		/// <summary>
		/// Removes all of this player's data from the current lobby; PlayerLeft calls it after
		/// announcing the departure.
		/// </summary>
		public override void RemovePlayerData(PlayerId pid)
		{
			DebugTools.Verbose(Categories.NetworkInterfaceLayer)?.Emit("LobbyInterface.RemovePlayerData; player={0}", pid.ToDebugString());
			PlatformMatchmaking.RemovePlayerData(GetLobbyId(), pid);
		}

		/// <summary>
		/// Returns 0 when not in a lobby instead of asking the platform.
		/// </summary>
		public override int GetNumMembers()
		{
			LobbyId id = GetLobbyId();
			if(!id.IsValid())
			{
				return 0;
			}
			return PlatformMatchmaking.GetNumLobbyMembers(id);
		}

		public override int GetMaxMembers()
		{
			LobbyId id = GetLobbyId();
			if(!id.IsValid())
			{
				return 0;
			}
			return PlatformMatchmaking.GetLobbyMemberLimit(id);
		}

		/// <summary>
		/// Only the owner may add bots; anyone else gets PlayerId.Nil and nothing is written.
		/// </summary>
		public override PlayerId AddBot(int faction, int team, int personality, LobbyPlayerSlot playerSlot)
		{
			if(IsLocalOwner())
			{
				LobbyInfo curInfo = GetCurrentLobbyInfo(_lobbyId);
				int slot = PlayerId.BOT_PLAYER_OFFSET;
				// Takes the first free bot slot counting up from BOT_PLAYER_OFFSET. If bots
				// already hold the offset and the offset plus 1, the new bot gets the offset plus
				// 2.
				while(curInfo.Players.Any(p => { return p.Id.Slot == slot; }))
				{
					++slot;
				}
				PlayerInfo newInfo = new PlayerInfo();
				PlayerId newId = PlayerId.Bot(slot);
				newInfo.Id = newId;
				newInfo.NetworkType = NetworkTypes.Bot;
				newInfo.Faction = faction;
				newInfo.PlayerSlot = playerSlot;
				newInfo.Team = team;
				newInfo.Flag = 0;
				newInfo.Personality = personality;
				newInfo.State = PlayerLobbyState.ChoosingCommander;
				// Every key that GetCurrentLobbyInfo needs to find and describe a bot is written
				// in one batch, including both PLAYER_EXISTS and IS_BOT.
				RequestSetPlayerData(newId, new List<KeyValuePair<LobbyHashKeys, object>>{
					new KeyValuePair<LobbyHashKeys, object>(LobbyHashKeys.FACTION, newInfo.Faction),
					new KeyValuePair<LobbyHashKeys, object>(LobbyHashKeys.PLAYER_TEAM, newInfo.Team),
					new KeyValuePair<LobbyHashKeys, object>(LobbyHashKeys.FLAG, newInfo.Flag),
					new KeyValuePair<LobbyHashKeys, object>(LobbyHashKeys.PLAYER_STATE, (int)PlayerLobbyState.ChoosingCommander),
					new KeyValuePair<LobbyHashKeys, object>(LobbyHashKeys.PLAYER_EXISTS, true),
					new KeyValuePair<LobbyHashKeys, object>(LobbyHashKeys.PLAYER_TYPE, (int)PlayerType.Player),
					new KeyValuePair<LobbyHashKeys, object>(LobbyHashKeys.PLAYER_SLOT, (int)playerSlot),
					new KeyValuePair<LobbyHashKeys, object>(LobbyHashKeys.PERSONALITY, personality),
					new KeyValuePair<LobbyHashKeys, object>(LobbyHashKeys.IS_BOT, true)
				});
				return newId;
			}
			return PlayerId.Nil;
		}

		/// <summary>
		/// A missing or unparsable value reads as false.
		/// </summary>
		private bool GetDataBool(LobbyHashKeys key)
		{
			string data = PlatformMatchmaking.GetLobbyData(GetLobbyId(), key);
			bool.TryParse(data, out var parsedValue);
			return parsedValue;
		}

		/// <summary>
		/// Only an empty string returns the caller's default; non-empty text that fails to parse
		/// returns 0, not the default.
		/// </summary>
		private int GetDataInt(LobbyHashKeys key, int val)
		{
			string data = PlatformMatchmaking.GetLobbyData(GetLobbyId(), key);
			if(data == String.Empty)
			{
				return val;
			}

			int.TryParse(data, out var parsedValue);
			return parsedValue;
		}

		/// <summary>
		/// Converts the enum default to its integer, so the result is an int for the caller to cast
		/// back.
		/// </summary>
		private int GetDataEnum<E>(LobbyHashKeys key, E val) where E : struct, IConvertible
		{
			return GetDataInt(key, val.ToInt32(CultureInfo.InvariantCulture));
		}

		/// <summary>
		/// No default: missing and unparsable values both read as 0.
		/// </summary>
		private int GetDataInt(LobbyHashKeys key)
		{
			string data = PlatformMatchmaking.GetLobbyData(GetLobbyId(), key);
			int.TryParse(data, out var parsedValue);
			return parsedValue;
		}

		private ulong GetDataULong(LobbyHashKeys key)
		{
			string data = PlatformMatchmaking.GetLobbyData(GetLobbyId(), key);
			ulong.TryParse(data, out var parsedValue);
			return parsedValue;
		}

		private string GetDataString(LobbyHashKeys key)
		{
			return PlatformMatchmaking.GetLobbyData(GetLobbyId(), key);
		}

		/// <summary>
		/// Any value that bool.TryParse rejects, including a missing key, gives defaultVal.
		/// </summary>
		private bool GetPlayerDataBool(PlayerId id, LobbyHashKeys key, bool defaultVal)
		{
			string data = PlatformMatchmaking.GetPlayerData(GetLobbyId(), id, key);
			if(!bool.TryParse(data, out var val))
			{
				val = defaultVal;
			}
			return val;
		}

		private int GetPlayerDataEnum<E>(PlayerId id, LobbyHashKeys key, E defaultVal) where E : struct, IConvertible
		{
			return GetPlayerDataInt(id, key, defaultVal.ToInt32(CultureInfo.InvariantCulture));
		}

		/// <summary>
		/// Unlike GetDataInt, any parse failure here falls back to defaultVal.
		/// </summary>
		private int GetPlayerDataInt(PlayerId id, LobbyHashKeys key, int defaultVal)
		{
			string data = PlatformMatchmaking.GetPlayerData(GetLobbyId(), id, key);
			if(!int.TryParse(data, out var val))
			{
				val = defaultVal;
			}
			return val;
		}

		private string GetPlayerDataString(PlayerId id, LobbyHashKeys key)
		{
			string str = PlatformMatchmaking.GetPlayerData(GetLobbyId(), id, key);
			return str;
		}

		/// <summary>
		/// Decodes the PLAYER_DECK string with LobbyInterface.ParsePlayerDeck.
		/// </summary>
		private DeckData GetPlayerDeck(PlayerId id)
		{
			string decklist = GetPlayerDataString(id, LobbyHashKeys.PLAYER_DECK);
			DeckData deck = LobbyInterface.ParsePlayerDeck(decklist);
			return deck;
		}

		/// <summary>
		/// Reads member data; an empty string gives the default, while any other text goes to
		/// int.Parse, which throws if it is not a number.
		/// </summary>
		private int GetMemberDataInt(PlayerId id, LobbyHashKeys key, int defaultVal)
		{
			string str = PlatformMatchmaking.GetLobbyMemberData(GetLobbyId(), id, key);
			if(str == String.Empty)
			{
				return defaultVal;
			}
			return int.Parse(str);
		}

		/// <summary>
		/// Same rule as GetMemberDataInt, using bool.Parse.
		/// </summary>
		private bool GetMemberDataBool(PlayerId id, LobbyHashKeys key, bool defaultVal)
		{
			string str = PlatformMatchmaking.GetLobbyMemberData(GetLobbyId(), id, key);
			if(str == String.Empty)
			{
				return defaultVal;
			}
			return bool.Parse(str);
		}

		#region IPlatformMatchmakingListener

		/// <summary>
		/// Drops the whole result when the search was cancelled. Otherwise it keeps only lobbies
		/// that pass TestSearchCriteria and fires the filtered list once.
		/// </summary>
		void IPlatformMatchmakingListener.HandleLobbyList(List<LobbyId> list, bool success, string message)
		{
			DebugTools.Write<int, bool, string, bool>("IPlatformMatchmakingListener.HandleLobbyList(); list.Count={0}, success={1}, message={2}, _lobbySearchCancelled={3}", list.Count, success, message, _lobbySearchCancelled, DebugTools.Categories.NetworkInterfaceLayer, DebugTools.Importance.VERBOSE);
			if(_lobbySearchCancelled)
			{
				return;
			}

			LobbyListArgs msg = new LobbyListArgs();
			msg.Lobbies = new List<LobbyDescription>();
			for(int i = 0; i < list.Count; ++i)
			{
				LobbyId id = list[i];
				bool wasSuccessful = TestSearchCriteria(id, _lobbySearchOptions);
				if(wasSuccessful)
				{
					LobbyDescription lobby = GetLobbyDescription(id);
					msg.Lobbies.Add(lobby);
				} else
				{
					DebugTools.Write<LobbyId>("Search criteria not met by lobby '{0}' so it has been excluded from the search results.", id, DebugTools.Categories.NetworkInterfaceLayer, DebugTools.Importance.VERBOSE);
				}
			}
			// A failed search still sends whatever lobbies passed, with Error set to 1 and the
			// platform message attached.
			if(!success)
			{
				msg.Error = 1;
				msg.ErrorString = message;
			}
			EventLobbyListUpdated.FireEvent(this, msg);
		}

		/// <summary>
		/// With FriendsOnly set to No, every lobby passes and nothing else is checked.
		/// </summary>
		private bool TestSearchCriteria(LobbyId id, FilterMatchOptions op)
		{
			if(op.FriendsOnly == FilterMatchOptions.FriendsOnlyType.No)
			{
				return true;
			}

			// A missing or unparsable MATCH_PROGRESS parses to 0, which equals the enum default,
			// so such lobbies are rejected along with those truly in that state.
			int.TryParse(PlatformMatchmaking.GetListLobbyData(id, LobbyHashKeys.MATCH_PROGRESS), out var parsedValue);
			MatchProgress matchProgress = (MatchProgress)(byte)parsedValue;
			if(matchProgress == default(MatchProgress))
			{
				DebugTools.Write<LobbyId, MatchProgress>("TestSearchCriteria rejected lobby '{0}' because it is in state MatchProgress.{1}", id, matchProgress, DebugTools.Categories.NetworkInterfaceLayer, DebugTools.Importance.WARNING);
				return false;
			}

			int.TryParse(PlatformMatchmaking.GetListLobbyData(id, LobbyHashKeys.LOBBY_TYPE), out parsedValue);
			LobbyType lobbyType = (LobbyType)parsedValue;
			if(lobbyType != LobbyType.Custom)
			{
				// Only custom games may be joined via the lobby list.
				DebugTools.Write<LobbyId, LobbyType>("TestSearchCriteria rejected lobby '{0}' because it is in state LobbyType.{1}", id, lobbyType, DebugTools.Categories.NetworkInterfaceLayer, DebugTools.Importance.WARNING);
				return false;
			}

			return true;
		}

		/// <summary>
		/// A lobby id is adopted only on success. On failure the event carries a localized error
		/// plus whatever id the platform gave.
		/// </summary>
		void IPlatformMatchmakingListener.HandleLobbyCreated(LobbyId lobbyid, bool success, string message)
		{
			DebugTools.Write<LobbyId, bool, string>("GA_Log: IPlatformMatchmakingListener.HandleLobbyCreated(); lobbyid={0}, success={1}, message={2}", lobbyid, success, message, DebugTools.Categories.NetworkInterfaceLayer, DebugTools.Importance.VERBOSE);
			if(!success)
			{
				string error = ArmadaData.Localization.Get(LocString.SNI_MatchCreationFailure);
				EventLobbyCreated.FireEvent(this, new EventArgsLobbyCreated { Error = 1, ErrorString = error, lobbyId = lobbyid });
				DebugTools.Write<string>("GA_Log: error={0}", error, DebugTools.Categories.CustomLobbyEvents, DebugTools.Importance.VERBOSE);
			} else
			{
				DebugTools.Assert(lobbyid.IsValid(), "Created lobby with invalid lobby id.");
				_lobbyId = lobbyid;
				EventLobbyCreated.FireEvent(this, new EventArgsLobbyCreated { lobbyId = _lobbyId });
			}
		}

		/// <summary>
		/// On both success and failure, the staged enter params are cleared once this callback
		/// finishes. On failure they are dropped without being sent.
		/// </summary>
		void IPlatformMatchmakingListener.HandleLobbyEntered(LobbyId lobbyid, LobbyEnteredResponse success, string message)
		{
			DebugTools.Write<LobbyId, bool, string>("IPlatformMatchmakingListener.HandleLobbyEntered(); lobbyid={0}, success={1}, message={2}", lobbyid, success == LobbyEnteredResponse.Success, message, DebugTools.Categories.NetworkInterfaceLayer, DebugTools.Importance.VERBOSE);
			if(success != LobbyEnteredResponse.Success)
			{
				GetLobbyEnterParams().Clear();
				GetLobbyPlayerEnterParams().Clear();
				EventLobbyEntered.FireEvent(this, new EventArgsLobbyEntered { Error = 1, ErrorString = message });
			} else
			{
				_lobbyId = lobbyid;
				DebugTools.Assert(_lobbyId.IsValid(), "Entered lobby with invalid lobby id.");

				EventArgsLobbyEntered msg = new EventArgsLobbyEntered();
				msg.InitialLobbyInfo = GetCurrentLobbyInfo(lobbyid);
				// The event gets copies of the staged dictionaries, because the originals are
				// cleared right after it fires.
				msg.PlayerEnterParams = new Dictionary<LobbyHashKeys, object>(GetLobbyPlayerEnterParams());
				msg.LobbyId = lobbyid;
				// Only the owner receives LobbyEnterParams, because only the owner applies the
				// lobby-wide settings staged by CreateCustomLobby.
				if(IsLocalOwner())
				{
					Dictionary<LobbyHashKeys, object> dic = GetLobbyEnterParams();
					DebugTools.WriteDictionary(dic, "<em>GetLobbyEnterParams</em> - ", DebugTools.Categories.NetworkInterfaceLayer, DebugTools.Importance.INFO);
					msg.LobbyEnterParams = new Dictionary<LobbyHashKeys, object>(dic);
				}
				DebugTools.WriteDictionary<LobbyHashKeys, object>(msg.PlayerEnterParams, "SNI:OnLobbyEntered:PlayerEnterParams", DebugTools.Categories.NetworkInterfaceLayer, DebugTools.Importance.INFO);

				EventLobbyEntered.FireEvent(this, msg);

				// Clearing after the event means handlers see the params, and a later lobby starts
				// with nothing staged.
				GetLobbyEnterParams().Clear();
				GetLobbyPlayerEnterParams().Clear();
			}
		}

		/// <summary>
		/// Both branches fire EventLobbyLeft for the given id, and only the failure branch sets
		/// error fields.
		/// </summary>
		void IPlatformMatchmakingListener.HandleLobbyLeft(LobbyId lobbyid, bool success, string message)
		{
			DebugTools.Write<LobbyId, bool, string>("IPlatformMatchmakingListener.HandleLobbyLeft(); lobbyid={0}, success={1}, message={2}", lobbyid, success, message, DebugTools.Categories.NetworkInterfaceLayer, DebugTools.Importance.VERBOSE);
			if(!success)
			{
				EventLobbyLeft.FireEvent(this, new EventArgsLobbyLeft(lobbyid, "???") { Error = 1, ErrorString = message });
			} else
			{
				EventLobbyLeft.FireEvent(this, new EventArgsLobbyLeft(lobbyid, "???"));
			}
		}

		/// <summary>
		/// Rebuilds the full LobbyInfo on every change and sends old and new snapshots together,
		/// then stores the new one for the next comparison.
		/// </summary>
		void IPlatformMatchmakingListener.HandleLobbyDataUpdated(LobbyId lobbyid, bool success, string message)
		{
			DebugTools.Write<bool, string>("IPlatformMatchmakingListener.HandleLobbyDataUpdated(); success={0}, message={1}", success, message, DebugTools.Categories.NetworkInterfaceLayer, DebugTools.Importance.VERBOSE);
			if(!success)
			{
				DebugTools.Write("IPlatformMatchmakingListener.HandleLobbyDataUpdated() was passed some sort of error response but we aren't handling it!", DebugTools.Categories.NetworkInterfaceLayer, DebugTools.Importance.WARNING);
			} else
			{
				// Updates from any other lobby, for example one just left, are ignored so they
				// cannot overwrite the current snapshot.
				if(lobbyid != GetLobbyId())
				{
					DebugTools.Write<LobbyId>("Ignored data update for lobby that we are no longer in. [{0}]", lobbyid, DebugTools.Categories.NetworkInterfaceLayer, DebugTools.Importance.VERBOSE);
					return;
				}
				LobbyInfo newInfo = GetCurrentLobbyInfo(lobbyid);
				// A changed mod identifier reloads the mod before handlers see the new info.
				if(newInfo.ModIdentifier != _oldLobbyInfo.ModIdentifier)
				{
					SessionIO.LoadMod(newInfo.ModIdentifier);
				}
				EventLobbyDataUpdate.FireEvent(this, new EventArgsLobbyDataChanged { NewInfo = newInfo, OldInfo = _oldLobbyInfo });
				_oldLobbyInfo = newInfo;
			}
		}

		/// <summary>
		/// Lobby chat and direct player requests share one decoder; chat passes in its own lobby
		/// id, so messages from other lobbies are dropped there.
		/// </summary>
		void IPlatformMatchmakingListener.HandleLobbyChatMessage(LobbyId lobbyid, NetPlayerId from, string text)
		{
			DebugTools.Write<LobbyId, NetPlayerId, string>("IPlatformMatchmakingListener.HandleLobbyChatMessage(); lobbyid={0}, from={1}, text={2}", lobbyid, from, text, DebugTools.Categories.NetworkInterfaceLayer, DebugTools.Importance.VERBOSE);
			OnPlayerRequestReceived(from, lobbyid, text);
		}

		/// <summary>
		/// Entered raises PlayerJoined for the member that matches nid. Kicked, Banned,
		/// Disconnected and Left all raise PlayerLeft with the network-gamepad slot.
		/// </summary>
		void IPlatformMatchmakingListener.HandleLobbyMemberStateChange(LobbyId lobbyid, NetPlayerId nid, LobbyMemberStateChangeType changeType)
		{
			DebugTools.Write<LobbyId, NetPlayerId, LobbyMemberStateChangeType>("IPlatformMatchmakingListener.HandleLobbyMemberStateChange(); lobbyid={0}, nid={1}, changeType={2}", lobbyid, nid, changeType, DebugTools.Categories.NetworkInterfaceLayer, DebugTools.Importance.VERBOSE);
			switch(changeType)
			{
			case LobbyMemberStateChangeType.Entered:
				int count = PlatformMatchmaking.GetNumLobbyMembers(lobbyid);

				// Missing names are numbered: the first unknown keeps UnknownName, the second gets
				// UnknownName2, the third UnknownName3.
				int unknownNameCount = 0;

				for(int i = 0; i < count; ++i)
				{
					NetPlayerId playerId = PlatformMatchmaking.GetLobbyMemberByIndex(lobbyid, i);
					string pname = PlatformManager.Use.GetKnownPlayerName(nid);
					if(String.IsNullOrEmpty(pname))
					{
						pname = PlayerId.UnknownName;
						if(unknownNameCount > 0)
						{
							pname += (unknownNameCount + 1);
						}
						unknownNameCount++;
					}
					PlayerId pid = PlayerId.PlayerEx(nid, pname, PlayerId.PLAYER_IN_CHARGE_NETWORK_GAMEPAD);
					if(playerId == nid)
					{
						PlayerJoined(pid);
						break;
					}
				}
				break;
			case LobbyMemberStateChangeType.Kicked:
			case LobbyMemberStateChangeType.Banned:
			case LobbyMemberStateChangeType.Disconnected:
			case LobbyMemberStateChangeType.Left:
				// The leaving player is identified by net id and the network-gamepad slot; the
				// name only falls back to UnknownName.
				string pname2 = PlatformManager.Use.GetKnownPlayerName(nid);
				if(String.IsNullOrEmpty(pname2))
					pname2 = PlayerId.UnknownName;
				int pslot = PlayerId.PLAYER_IN_CHARGE_NETWORK_GAMEPAD;
				PlayerId pid2 = PlayerId.PlayerEx(nid, pname2, pslot);
				PlayerLeft(pid2);
				break;
			}
		}
		#endregion // IPlatformMatchmakingListener

		/// <summary>
		/// Copies the string's UTF-16 chars as raw bytes, two per char, so "0@f:3" becomes 10
		/// bytes; the byte-array OnPlayerRequestReceived reverses this.
		/// </summary>
		private byte[] EncodeChatMessage(string message)
		{
			byte[] data = new byte[message.Length * sizeof(char)];
			Buffer.BlockCopy(message.ToArray(), 0, data, 0, data.Length);
			return data;
		}

		/// <summary>
		/// Splits a payload on ";" and skips bare "c" entries; each other entry must be "key|data"
		/// and is written straight to the player's platform data.
		/// </summary>
		private void ExecutePlayerCommand(PlayerId id, string msg)
		{
			string[] cmds = msg.Split(";".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
			foreach(string cmd in cmds)
			{
				if(cmd != "c")
				{
					string[] args = cmd.Split("|".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
					string key = args[0];
					string data = args[1];
					LobbyHashKeys hkey;
					// The key may be an enum name or number. If Enum.TryParse fails, an int is
					// tried and narrowed through byte, and anything else throws.
					if(!Enum.TryParse(key, out hkey))
					{
						DebugTools.Write<string>("Failed to decode '{0}' as a LobbyHashKey.", key, DebugTools.Categories.NetworkInterfaceLayer, DebugTools.Importance.ERROR);
						int parsedInt;
						if(!int.TryParse(key, out parsedInt))
						{
							DebugTools.Write<string>("Failed to decode '{0}' as an int.", key, DebugTools.Categories.NetworkInterfaceLayer, DebugTools.Importance.ERROR);
							throw new Exception();
						}
						hkey = (LobbyHashKeys)(byte)parsedInt;
					}
					PlatformMatchmaking.SetPlayerData(GetLobbyId(), id, hkey, data);
				}
			}
		}

		/// <summary>
		/// Lobby-wide keys are read from the current lobby through the GetData* helpers, while
		/// owner and member lookups use lobbyId; the callers here pass the lobby they are in or
		/// have just entered.
		/// </summary>
		private LobbyInfo GetCurrentLobbyInfo(LobbyId lobbyId)
		{
			LobbyInfo info = new LobbyInfo();
			info.WorldRandomSeed = GetDataString(LobbyHashKeys.WORLD_RANDOM_SEED);
			info.SessionRandomSeed = GetDataInt(LobbyHashKeys.SESSION_RANDOM_SEED);
			info.ShowMapInUi = GetDataBool(LobbyHashKeys.SHOW_WORLD_IN_UI);
			info.LobbyType = (LobbyType)GetDataInt(LobbyHashKeys.LOBBY_TYPE);
			info.ArenaLobbyAge = GetDataInt(LobbyHashKeys.ARENA_LOBBY_AGE);
			info.OwnerTier = GetDataInt(LobbyHashKeys.OWNER_TIER);
			info.LowEndInclusive = GetDataInt(LobbyHashKeys.LOW_END_INCLUSIVE);
			info.HighEndInclusive = GetDataInt(LobbyHashKeys.HIGH_END_INCLUSIVE);
			info.DesyncCheckInterval = GetDataInt(LobbyHashKeys.DESYNC_CHECK_INTERVAL);
			info.MatchProgress = (MatchProgress)(byte)GetDataInt(LobbyHashKeys.MATCH_PROGRESS);
			info.Accessibility = (MatchAccessibility)GetDataInt(LobbyHashKeys.ACCESSIBILITY);
			info.PlayerSlotsAvailable = GetDataInt(LobbyHashKeys.PLAYER_SLOTS_AVAILABLE);
			info.Name = GetDataString(LobbyHashKeys.NAME);
			info.DisableCrossplay = GetDataBool(LobbyHashKeys.DISABLE_CROSSPLAY);
			info.ModIdentifier = GetDataString(LobbyHashKeys.MOD);
			info.LobbyPassword = GetDataString(LobbyHashKeys.LOBBY_PASSWORD);
			info.VersionHash = GetDataString(LobbyHashKeys.VERSION_HASH);
			// MatchTime uses the defaulted overload, so an absent key gives 0.
			info.MatchTime = GetDataInt(LobbyHashKeys.MATCH_TIME, 0);
			ulong worldId = GetDataULong(LobbyHashKeys.WORLD_ID);
			int sessionSource = GetDataInt(LobbyHashKeys.SESSION_SOURCE);

			// Random worlds are rebuilt from id, seed and deck size. Workshop worlds are loaded by
			// id, and any other source is looked up in SessionIO.Worlds.
			if(sessionSource == (int)SessionDescription.SessionSource.Random)
			{
				info.WorldDescription = new SessionDescription(worldId, info.WorldRandomSeed, GetDataInt(LobbyHashKeys.DECK_SIZE));
			} else if(sessionSource == (int)SessionDescription.SessionSource.Worskhop)
			{
				// If the workshop session cannot be loaded, an empty description is used, and its
				// source, id, deck size and team config still come from lobby data.
				Session session = SessionIO.LoadWorkshop(worldId, GameRules.Usage.Game, false);
				if(session == null)
				{
					info.WorldDescription = new SessionDescription();
				} else
				{
					info.WorldDescription = session.Description;
				}
				info.WorldDescription.Source = SessionDescription.SessionSource.Worskhop;
				info.WorldDescription.Id = worldId;
				info.WorldDescription.DeckSize = GetDataInt(LobbyHashKeys.DECK_SIZE, Session.DEFAULT_DECK_SIZE);
				info.WorldDescription.TeamConfig = (WorldGenData.TeamConfig)(byte)GetDataInt(LobbyHashKeys.GAME_TYPE, (int)ArmadaData.Entities.WorldGenData.TeamConfig.Team_2v2);
			} else
			{
				// Built-in worlds are looked up by the WORLD_ID value, which reads as 0 when
				// missing or unparsable.
				info.WorldDescription = SessionIO.Worlds[worldId];
			}

			NetPlayerId lobbyOwner = PlatformMatchmaking.GetLobbyOwner(lobbyId);
			int numMembers = PlatformMatchmaking.GetNumLobbyMembers(lobbyId);

			// Same unknown-name numbering as in HandleLobbyMemberStateChange, so names stay
			// distinct within one snapshot.
			int unknownNameCount = 0;

			info.Players = new List<PlayerInfo>();
			for(int i = 0; i < numMembers; i++)
			{
				NetPlayerId nid = PlatformMatchmaking.GetLobbyMemberByIndex(lobbyId, i);
				string pname = PlatformManager.Use.GetKnownPlayerName(nid);
				if(String.IsNullOrEmpty(pname))
				{
					pname = PlayerId.UnknownName;
					if(unknownNameCount > 0)
					{
						pname += (unknownNameCount + 1);
					}
					unknownNameCount++;
				}
				PlayerId pid = PlayerId.PlayerEx(nid, pname, PlayerId.PLAYER_IN_CHARGE_NETWORK_GAMEPAD);
				bool playerExists = GetPlayerDataBool(pid, LobbyHashKeys.PLAYER_EXISTS, true); // HACK: Ranked Mode requires some phantom data back and forth before player enters lobby. They won't exist yet.
				if(playerExists)
				{
					PlayerInfo pInfo = GetPlayerInfo(pid);
					if(nid == lobbyOwner)
					{
						pInfo.Owner = true;
					}
					info.Players.Add(pInfo);

					// Check for secondary players on the same machine as the primary player.
					for(int secondaryIndex = 0; secondaryIndex < 4; ++secondaryIndex)
					{
						// Secondary players are probed at slots 0 to 3 under the name "<primary
						// name> <index>". Only those with PLAYER_EXISTS true are added, tied to
						// their primary's net id.
						string playerName = String.Format("{0} {1}", pname, secondaryIndex);
						PlayerId secondaryPid = PlayerId.PlayerEx(nid, playerName, secondaryIndex);
						if(GetPlayerDataBool(secondaryPid, LobbyHashKeys.PLAYER_EXISTS, false))
						{
							PlayerInfo secondaryInfo = GetPlayerInfo(secondaryPid);
							secondaryInfo.IsSecondary = true;
							secondaryInfo.MachinePrimaryPlayerId = nid;
							info.Players.Add(secondaryInfo);
						}
					}
				}
			}

			// Probes bot ids from BOT_PLAYER_OFFSET through the offset plus NumMapSlots,
			// inclusive. A 4-slot map checks five ids, and a bot counts only if PLAYER_EXISTS and
			// IS_BOT are both true.
			for(int i = PlayerId.BOT_PLAYER_OFFSET; i < PlayerId.BOT_PLAYER_OFFSET + info.WorldDescription.NumMapSlots() + 1; ++i)
			{
				PlayerId pid = PlayerId.Bot(i);
				if(GetPlayerDataBool(pid, LobbyHashKeys.PLAYER_EXISTS, false) && GetPlayerDataBool(pid, LobbyHashKeys.IS_BOT, false))
				{
					PlayerInfo botInfo = GetPlayerInfo(pid);
					info.Players.Add(botInfo);
				}
			}

			// Diagnostics.
			DebugTools.Write("GA_Log: lobby info ++++++++++++++++++++++++++++++++++++++++++++++", DebugTools.Categories.CustomLobbyEvents, DebugTools.Importance.VERBOSE);
			DebugTools.Write<MatchAccessibility>("GA_Log: info.Accessibility={0}", info.Accessibility, DebugTools.Categories.CustomLobbyEvents, DebugTools.Importance.VERBOSE);
			DebugTools.Write<string>("GA_Log: info.LobbyPassword={0}", String.IsNullOrEmpty(info.LobbyPassword) ? "<none>" : "<set>", DebugTools.Categories.CustomLobbyEvents, DebugTools.Importance.VERBOSE);
			DebugTools.Write<LobbyType>("GA_Log: info.LobbyType={0}", info.LobbyType, DebugTools.Categories.CustomLobbyEvents, DebugTools.Importance.VERBOSE);
			DebugTools.Write<string>("GA_Log: info.ModPath={0}", info.ModIdentifier, DebugTools.Categories.CustomLobbyEvents, DebugTools.Importance.VERBOSE);
			DebugTools.Write<MatchProgress>("GA_Log: info.MatchProgress={0}", info.MatchProgress, DebugTools.Categories.CustomLobbyEvents, DebugTools.Importance.VERBOSE);
			DebugTools.Write<string>("GA_Log: info.Name={0}", info.Name, DebugTools.Categories.CustomLobbyEvents, DebugTools.Importance.VERBOSE);
			DebugTools.Write<int>("GA_Log: info.Players.Count={0}", info.Players.Count, DebugTools.Categories.CustomLobbyEvents, DebugTools.Importance.VERBOSE);
			for(int i = 0; i < info.Players.Count; ++i)
			{
				DebugTools.Write<NetPlayerId, int>("GA_Log: info.Players[{1}].Id.NetId={0}", info.Players[i].Id.NetId, i, DebugTools.Categories.CustomLobbyEvents, DebugTools.Importance.VERBOSE);
				DebugTools.Write<string, int>("GA_Log: info.Players[{1}].Id.Name={0}", info.Players[i].Id.Name, i, DebugTools.Categories.CustomLobbyEvents, DebugTools.Importance.VERBOSE);
			}
			DebugTools.Write<string>("GA_Log: info.VersionHash={0}", info.VersionHash, DebugTools.Categories.CustomLobbyEvents, DebugTools.Importance.VERBOSE);
			DebugTools.Write<SessionDescription.MissionTypes>("GA_Log: info.WorldDescription.MissionType={0}", info.WorldDescription.MissionType, DebugTools.Categories.CustomLobbyEvents, DebugTools.Importance.VERBOSE);
			DebugTools.Write<string>("GA_Log: info.WorldDescription.Script={0}", info.WorldDescription.Script, DebugTools.Categories.CustomLobbyEvents, DebugTools.Importance.VERBOSE);
			DebugTools.Write<WorldGenData.TeamConfig>("GA_Log: info.WorldDescription.TeamConfig={0}", info.WorldDescription.TeamConfig, DebugTools.Categories.CustomLobbyEvents, DebugTools.Importance.VERBOSE);
			DebugTools.Write<int>("GA_Log: info.ArenaLobbyAge={0}", info.ArenaLobbyAge, DebugTools.Categories.CustomLobbyEvents, DebugTools.Importance.VERBOSE);
			DebugTools.Write<int>("GA_Log: info.HighEndInclusive={0}", info.HighEndInclusive, DebugTools.Categories.CustomLobbyEvents, DebugTools.Importance.VERBOSE);
			DebugTools.Write<int>("GA_Log: info.LowEndInclusive={0}", info.LowEndInclusive, DebugTools.Categories.CustomLobbyEvents, DebugTools.Importance.VERBOSE);
			DebugTools.Write("GA_Log: info -----------------------------------------------", DebugTools.Categories.CustomLobbyEvents, DebugTools.Importance.VERBOSE);

			return info;
		}

		/// <summary>
		/// Every read uses the passed lobbyId through GetListLobbyData, so it can describe lobbies
		/// from search results that are not the current lobby. Unparsable numbers become 0.
		/// </summary>
		public override LobbyDescription GetLobbyDescription(LobbyId lobbyId)
		{
			int.TryParse(PlatformMatchmaking.GetListLobbyData(lobbyId, LobbyHashKeys.MATCH_PROGRESS), out var progVal);
			int.TryParse(PlatformMatchmaking.GetListLobbyData(lobbyId, LobbyHashKeys.SESSION_SOURCE), out var sessSource);
			int.TryParse(PlatformMatchmaking.GetListLobbyData(lobbyId, LobbyHashKeys.LOBBY_TYPE), out var lobbyType);
			ulong.TryParse(PlatformMatchmaking.GetListLobbyData(lobbyId, LobbyHashKeys.WORLD_ID), out var worldId);
			string hash = PlatformMatchmaking.GetListLobbyData(lobbyId, LobbyHashKeys.VERSION_HASH);
			string seed = PlatformMatchmaking.GetListLobbyData(lobbyId, LobbyHashKeys.WORLD_RANDOM_SEED);

			SessionDescription desc;
			if(sessSource == (int)SessionDescription.SessionSource.Random)
			{
				int.TryParse(PlatformMatchmaking.GetListLobbyData(lobbyId, LobbyHashKeys.DECK_SIZE), out var deckSize);
				desc = new SessionDescription(worldId, seed, deckSize);
			} else if(sessSource == (int)SessionDescription.SessionSource.Worskhop)
			{
				desc = new SessionDescription();
				desc.Id = worldId;
				int.TryParse(PlatformMatchmaking.GetListLobbyData(lobbyId, LobbyHashKeys.GAME_TYPE), out var gameType);
				// Workshop entries only carry id, deck size, team config and source; nothing is
				// loaded from disk here.
				int.TryParse(PlatformMatchmaking.GetListLobbyData(lobbyId, LobbyHashKeys.DECK_SIZE), out desc.DeckSize);
				desc.TeamConfig = (WorldGenData.TeamConfig)(byte)gameType;
				desc.Source = SessionDescription.SessionSource.Worskhop;
			} else
			{
				desc = SessionIO.Worlds[worldId];
			}

			string name = PlatformMatchmaking.GetListLobbyData(lobbyId, LobbyHashKeys.NAME);

			// A name whose first char is a digit is read as "<platform digit><name>". The digit
			// picks the platform for SanitizeUsername and is stripped, so "1Host" becomes a
			// sanitized "Host" for platform 1. Other names are left as they are.
			int platformVal = 0;
			if(name != null && name.Length > 0)
			{
				char platChar = name[0];
				if(int.TryParse(platChar.ToString(), out platformVal))
				{
					name = PlatformManager.Use.SanitizeUsername(name.Substring(1), (Player.Platform)platformVal);
				}
			}

			int.TryParse(PlatformMatchmaking.GetListLobbyData(lobbyId, LobbyHashKeys.PLAYER_SLOTS_AVAILABLE), out var slots);
			int.TryParse(PlatformMatchmaking.GetListLobbyData(lobbyId, LobbyHashKeys.MATCH_TIME), out var time);
			bool.TryParse(PlatformMatchmaking.GetListLobbyData(lobbyId, LobbyHashKeys.DISABLE_CROSSPLAY), out var noXplay);

			var lobby = new LobbyDescription
			{
				Id = lobbyId,
				PlayerSlotsAvailable = slots,
				MatchProgress = (MatchProgress)(byte)progVal,
				MatchTime = time,
				WorldDescription = desc,
				Name = name,
				VersionHash = hash,
				IsRanked = (lobbyType == (int)LobbyType.Ranked),
				CrossplayDisabled = noXplay
			};

			return lobby;
		}

		/// <summary>
		/// Rebuilds the string from UTF-16 bytes. The buffer is sized from the whole array and only
		/// dataLength bytes are copied, so the leftover zero chars are trimmed off the end.
		/// </summary>
		private void OnPlayerRequestReceived(PlayerId from, byte[] data, int dataLength)
		{
			// it's better to use a stream, charwriter whatever, but this is the quickest way to 
			// correct the buffer size... I was getting invalid characters in the string. this works.
			char[] dataBuffer = new char[data.Length / sizeof(char)];
			Buffer.BlockCopy(data, 0, dataBuffer, 0, dataLength);
			string str = new String(dataBuffer);
			str = str.TrimEnd(new char[] { '\0' }); // invalid character
			// Direct requests carry no lobby id, so the current one is used and the lobby check in
			// the string handler always passes for them.
			OnPlayerRequestReceived(from.NetId, this._lobbyId, str);
		}

		/// <summary>
		/// Decodes "&lt;slot&gt;@&lt;payload&gt;". An "h" payload is plain chat. Otherwise the
		/// payload is split on ";" and each "cmd:arg" is handled: r requests data, c runs player
		/// commands, f ends the game and x is a reaction.
		/// </summary>
		private void OnPlayerRequestReceived(NetPlayerId from, LobbyId lobbyid, string text)
		{
			DebugTools.Write<LobbyId, NetPlayerId, string>("OnlineLobby.OnPlayerRequestReceived(); lobbyid={0}, from={1}, text={2}", lobbyid, from, text, DebugTools.Categories.NetworkInterfaceLayer, DebugTools.Importance.VERBOSE);

			// Ends up being a chat message.
			Action<PlayerId, string> onChatMessage = (sender, msg) =>
			{
				// Strips the "h" tag and its separator, two chars in all, so "h:hello" is shown as
				// "hello".
				string str = msg;
				if(msg.StartsWith("h"))
				{
					str = msg.Substring("h".Length + 1);
				}
				MessageArgs chatMsg = new MessageArgs { Id = sender, Message = str };
				EventLobbyChatMessage.FireEvent(this, chatMsg);
			};

			if(lobbyid != GetLobbyId())
				return; // message to an old lobby, just ditch it

			if(string.IsNullOrEmpty(text))
			{
				DebugTools.Warn("IPlatformMatchmakingListener.HandleLobbyChatMessage(); text was null or empty!");
				return;
			}

			// Splits at the first "@" only, so "@" inside the payload survives; text with no "@"
			// is logged and dropped.
			string[] argCheck = text.Split("@".ToCharArray(), 2, StringSplitOptions.RemoveEmptyEntries);

			if(argCheck.Length < 2)
			{
				DebugTools.Info("IPlatformMatchmakingListener.HandleLobbyChatMessage(); text could not fully be decoded!");
				return;
			}

			// The prefix must be a decimal slot number, and Int32.Parse throws otherwise; the
			// sender gets that slot and UnknownName.
			int playerSlot = Int32.Parse(argCheck[0]);
			PlayerId pid = PlayerId.PlayerEx(from, PlayerId.UnknownName, playerSlot);
			var setData = new List<KeyValuePair<LobbyHashKeys, object>>();

			if(argCheck[1].StartsWith("h"))
			{
				onChatMessage(pid, argCheck[1]);
				return;
			}

			// Sample payload "r:5|a;r:9|b;" splits into "r:5|a" and "r:9|b", each turned into one
			// key/value pair below.
			string[] commands = argCheck[1].Split(";".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
			foreach(string cmd in commands)
			{
				// Splitting on ":" drops empty parts, so "r:5|a" gives ["r", "5|a"].
				string[] cmdPair = cmd.Split(":".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
				if(cmdPair.Length < 2)
				{
					// Text only so treat as chat.
					onChatMessage(pid, cmdPair[0]);
				}

				// Data requests are acted on only by the owner; other members who see them in
				// lobby chat ignore them.
				if(cmdPair[0] == "r")
				{
					if(IsLocalOwner())
					{
						string key = "", val = "";
						LobbyHashKeys hkey;
						try
						{
							// A piece with no "|" makes args[1] throw IndexOutOfRangeException,
							// which skips just that command.
							string[] args = cmdPair[1].Split("|".ToCharArray());
							key = args[0];
							val = args[1];
							//Strip any chat
							if(val.IndexOf(';') != -1)
								val = val.Substring(0, val.IndexOf(';'));
						} catch(IndexOutOfRangeException)
						{
							// Chat message bypassed tampering prefix.
							DebugTools.Write<string>("Failed to decode lobby chat message: '{0}'!", cmdPair[1], DebugTools.Categories.NetworkInterfaceLayer, DebugTools.Importance.ERROR);
							continue;
						}

						// Keys are decoded as in ExecutePlayerCommand: an enum name or number
						// first, then a byte-narrowed int, and anything else throws.
						if(!Enum.TryParse(key, out hkey))
						{
							DebugTools.Write<string>("Failed to decode '{0}' as a LobbyHashKey.", key, DebugTools.Categories.NetworkInterfaceLayer, DebugTools.Importance.ERROR);
							int parsedInt;
							if(!int.TryParse(key, out parsedInt))
							{
								DebugTools.Write<string>("Failed to decode '{0}' as an int.", key, DebugTools.Categories.NetworkInterfaceLayer, DebugTools.Importance.ERROR);
								throw new Exception();
							}
							hkey = (LobbyHashKeys)(byte)parsedInt;
						}
						setData.Add(
							new KeyValuePair<LobbyHashKeys, object>(
								hkey,
								val));
					}
				} else if(cmdPair[0] == "c")
				{
					// Player commands also run only on the owner, and they write directly to the
					// sender's player data.
					if(IsLocalOwner())
					{
						ExecutePlayerCommand(pid, cmdPair[1]);
					}
				} else if(cmdPair[0] == "f")
				{
					Console.WriteLine("Game End Chat Msg Receieved");
					// The team is the text after the last ":". For "f:3" the split already leaves
					// "3", LastIndexOf returns -1, and the whole string is parsed as team 3.
					string teamStr = cmdPair[1].Substring(cmdPair[1].LastIndexOf(":") + 1);
					int team = Int32.Parse(teamStr);
					EventGameEnded.FireEvent(this, new EventArgsGameEnded() { winner = team });
				} else if(cmdPair[0] == "x")
				{
					ReactionChat.ChatType messageType;
					int messageTeam;
					string messageContent;
					// Reaction payloads are decoded by ReactionChat into type, team code and text.
					String args = cmdPair[1].Substring(cmdPair[1].LastIndexOf(":") + 1);
					ReactionChat.DecodeChatMessage(args, out messageType, out messageTeam, out messageContent);
					// The sender's team is that of its player in the match; the decoded team is the message code.
					Player sender = PlayerGroup.Active.Players.Find(p => p.Identity.NetId.Equals(pid.NetId));
					// The sender's identity and team come from the active player list when a
					// player there has the same net id; otherwise the raw pid is used and Team
					// stays null.
					MessageArgs chatMsg = new MessageArgs { Id = sender != null ? sender.Identity : pid, Message = messageContent, Type = messageType, Team = sender != null ? sender.Team : (int?)null };
					EventLobbyChatMessage.FireEvent(this, chatMsg);
				}
			}

			// All "r" pairs from one message are sent together as a single EventPlayerRequest for
			// the sender.
			if(setData.Count > 0)
			{
				RequestArgs arg = new RequestArgs(pid, setData);
				EventPlayerRequest.FireEvent(this, arg);
			}
		}
	}
}
