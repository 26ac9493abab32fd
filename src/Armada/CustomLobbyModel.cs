using ArmadaData;
using ArmadaData.Entities;
using ArmadaDebug;
using Microsoft.Xna.Framework;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Armada
{
	/// <summary>
	/// Lobby state for one match: players, factions, teams, slots and ready states. Every change
	/// made through AddPlayer, RemovePlayer or UpdateLobbyInfo fires EventChanged; UpdatePlayer
	/// alone does not fire it.
	/// </summary>
	public class CustomLobbyModel
	{
		private Armada.Network.LobbyInfo _lobbyInfo;
		public Armada.Network.LobbyInfo LobbyInfo { get { return _lobbyInfo; } }

		public Armada.Utils.EventListener<EventArgs> EventChanged = new Armada.Utils.EventListener<EventArgs>();
		public Armada.Utils.EventListener<Armada.Network.EventArgsNetwork> EventModelError = new Armada.Utils.EventListener<Armada.Network.EventArgsNetwork>();

		public bool GameStarting { get { return LobbyInfo.MatchProgress == MatchProgress.MP_Starting; } }
		public bool GameInProgress { get { return LobbyInfo.MatchProgress == MatchProgress.MP_InProgress; } }

		public CustomLobbyModel()
		{
			_lobbyInfo.Players = new List<Network.PlayerInfo>();
			ResetLobby();
		}

		public static CustomLobbyModel CreateFromLobbyInfo(Network.LobbyInfo info)
		{
			CustomLobbyModel model = new CustomLobbyModel();
			// The given info replaces the constructor's player list and match progress outright,
			// so the caller's Players list becomes the live list this model edits.
			model._lobbyInfo = info;
			return model;
		}

		#region Public Accessors

		public bool GetTeamIsValid(int team)
		{
			// Index 0 is counted as a valid team, so a config whose table has length 3 accepts
			// teams 0, 1 and 2.
			return (team >= 0 && team < WorldGenData.TeamConfigNumSlotsByTeam[LobbyInfo.WorldDescription.TeamConfig].Length);
		}

		public int GetNumTeams()
		{
			if (LobbyInfo.WorldDescription != null)
			{
				// Returns the highest team index rather than a count, because the team pickers
				// wrap with "> GetNumTeams()". Without a WorldDescription it returns 0, so team 0
				// is the only choice.
				return (WorldGenData.TeamConfigNumSlotsByTeam[LobbyInfo.WorldDescription.TeamConfig].Length - 1);
			}
			return 0;
		}

		public bool GetTeamSelectionIsValid(Armada.Network.PlayerInfo playerChanged = null)
		{
			// In practice, this method figures out if our team assignments are such that every player
			// is a part of the same team. For instance, in a 2v2v2v2, everyone on team 0 could be connected
			// and everyone on team 2 connected, but one team wouldn't be valid because it lacks a team 1/2
			// player, so we return false. This is used for validating where players can go on a map to avoid
			// disconnects.
			if (!GetTeamSelectionRequired())
				return true;
			// Cache off config and players, build graph
			var config = LobbyInfo.WorldDescription.TeamConfig;
			// Spectators are never part of the team graph, so they can never make a team selection
			// invalid.
			var graphPlayers = GetNonSpectators();
			int numSlots = WorldGenData.TeamConfigNumSlots[config];

			// Are there too many players for the configuration?
			if (graphPlayers.Count > numSlots)
			{
				return false;
			}

			// The pending change is fed into the graph so that a candidate team is tested before
			// it is committed to the player list.
			var voltTeams = BuildTeamPlayerGraph(playerChanged);

			// Group players by their team using dfs on the above graph
			Dictionary<int, HashSet<Network.PlayerInfo>> teamGroups = new Dictionary<int, HashSet<Network.PlayerInfo>>();
			HashSet<int> teams = new HashSet<int>();
			// Indexes in visited, the graph and graphPlayers all refer to the same
			// GetNonSpectators order, so the graph must be built from the same player list.
			bool[] visited = new bool[graphPlayers.Count];
			Stack<int> pending = new Stack<int>();
			for (int i = 0; i < graphPlayers.Count; i++)
			{
				pending.Push(i);
			}
			while (pending.Count > 0)
			{
				int start = pending.Pop();
				if (visited[start] || start >= graphPlayers.Count || start < 0)
					continue;

				Network.PlayerInfo node = graphPlayers[start];
				// The pending copy of the player replaces the stored one, so teamGroups is keyed
				// by the candidate team and holds the playerChanged object itself. The later
				// Contains check depends on this.
				if (playerChanged != null && node.Id == playerChanged.Id)
					node = playerChanged;
				visited[start] = true;
				// Create a team if we haven't seen it before
				if (teamGroups.ContainsKey(node.Team) == false)
					teamGroups[node.Team] = new HashSet<Network.PlayerInfo>();
				// Add the node to our team
				teamGroups[node.Team].Add(node);
				teams.Add(node.Team);
				for (int i = 0; i < graphPlayers.Count; i++)
				{
					if (voltTeams[start][i])
						pending.Push(i);
				}
			}

			// Sort the groups by descending size
			var sortedTeams = teamGroups.OrderByDescending(kvp => kvp.Value.Count);

			// Do a pass to check the team sizes. For an example, consider 2v2v2v2. An invalid group
			// would be one that picked up all 5 teams, because then it would have 5 players on 1 team
			// and no opponents. A valid group in this situation would be has 2 members per 2 teams. If
			// include another team, we'd then have gone over our limit of 2 slots, so we'd have a group
			// of 3 on team 0/1 and 2 on 3/4. This represents a failure.
			bool valid = true;
			int teami = 0;
			// Groups are matched in order of size with the per-team slot counts. For example, with
			// slot counts {3,2}, a group of 4 locked players in first place fails, and a group of
			// 2 in second place passes.
			foreach (var kvp in sortedTeams)
			{
				// Check for off by 1 error
				if (teami >= numSlots)
				{
					break;
				}

				if (teami >= WorldGenData.TeamConfigNumSlotsByTeam[config].Length)
					break;

				if (kvp.Value.Count > WorldGenData.TeamConfigNumSlotsByTeam[config][teami])
				{
					// If we've already picked a team and have too many, they are all chosen
					// and this is invalid
					if (kvp.Value.All(pi => pi.State > PlayerLobbyState.ChoosingTeam))
						return false;
				}

				teami++;
			}

			// Handle edge cases if we have too few members in a team configuration. Examine
			// 2v2v2, with 0 and 1 on team 1 and 2 and 3 on team 0. The above loop will fail
			// because there were 3 teams created in the graph, but only 2 will have been allowed
			// (TeamConfig.PICK_TWOS has 3 slots per team, so the team size is only "invalid"  after
			// we've picked all 3 allowed teams). In this case, the validity depends on whether we're
			// the player with the switch pending. We already know it isn't valid before this change,
			// so if we're not switching it can't become valid by switching, and vice versa if a switch
			// is pending
			Network.PlayerInfo playerBreakingPair = playerChanged;
			// In the actual edge case, the above loop checks all teams sizes and finds no mismatch, so
			// all teams are < size. We have to double-check that solos won't break things too, ie. you
			// have 0,1,2 on team 1, and 3 on team 2. This loop catches that case too by checking all group
			// sizes.
			int connectedPlayers = GetNonSpectators().Count(player => player.State > PlayerLobbyState.ChoosingTeam);
			// This second pass only runs for a pending change once enough players are locked: at
			// least the first team's slot count minus 1, and never fewer than 2.
			if (playerBreakingPair != null && valid == true && connectedPlayers >= Math.Max(WorldGenData.TeamConfigNumSlotsByTeam[config][0] - 1, 2))
			{
				// First off, if our group is not the same size as our team we're not valid. Eg, if you're assigned team 0 and
				// you're on the 0, 1, 2 team
				teami = 0;
				// Check on solos
				if (connectedPlayers >= (WorldGenData.TeamConfigNumSlots[config] - 1))
				{
					foreach (var teamPlayerSet in sortedTeams)
					{
						if (teami >= WorldGenData.TeamConfigNumSlotsByTeam[config].Length)
						{
							// This is likely an unreachable codepath because the length of team configs are small, but we get here and we've
							// got a solo teams... so it's not valid
							valid = false;
						}
						else
						{
							valid = valid && !(teamPlayerSet.Value.Count > WorldGenData.TeamConfigNumSlotsByTeam[config][teami]);
						}
						teami++;
					}
				}
				else
				{
					// Now find us and make sure our group isn't too big
					foreach (var kvp in sortedTeams)
					{
						// Contains works here only because the dfs stored the playerChanged
						// instance itself in its group.
						if (kvp.Value.Contains(playerBreakingPair))
						{
							// Check for off by 1 error
							if (teami >= WorldGenData.TeamConfigNumSlotsByTeam[config].Length)
							{
								valid = false;
							}
							else
							{
								valid = kvp.Value.Count <= WorldGenData.TeamConfigNumSlotsByTeam[config][teami];
							}
						}
						teami++;
					}
				}
			}
			return valid;
		}

		// Build an adjacency matrix representing team membership and return it. In our matrix, x[row][col] is
		// true if row is on the same team as col, and false otherwise. These entries will always represent a
		// non-empty matrix (player i on team 4 means row i will not be null) because of the way team players are
		// stored. This matrix is non directional, so x[i][j] == x[j][i] is always true. x[i][i] is always false.
		public bool[][] BuildTeamPlayerGraph(Network.PlayerInfo playerChanged)
		{
			var graphPlayers = GetNonSpectators();
			bool[][] voltPlayers = new bool[graphPlayers.Count][];

			// Clear the matrix
			for (int i = 0; i < graphPlayers.Count; i++)
			{
				voltPlayers[i] = new bool[graphPlayers.Count];
				for (int j = 0; j < graphPlayers.Count; j++)
				{
					voltPlayers[i][j] = false;
				}
			}

			// Build the graph
			for (int i = 0; i < graphPlayers.Count; i++)
			{
				Network.PlayerInfo row = graphPlayers.ElementAt(i);
				if (playerChanged != null && (row.Id == playerChanged.Id))
					row = playerChanged;
				
				for (int j = 0; j < graphPlayers.Count; j++)
				{
					Network.PlayerInfo col = graphPlayers.ElementAt(j);
					if (playerChanged != null && col.Id == playerChanged.Id)
						col = playerChanged;
					
					// Don't add ourselves
					if (row.Id != col.Id)
						voltPlayers[i][j] = (row.Team == col.Team);
				}
			}

			return voltPlayers;
		}

		public bool GetTeamSelectionRequired()
		{
			// Team selection is needed only for configs that come after FFA_4P in the enum.
			// The FFA configs are free-for-all, where each player forms its own team.
			return LobbyInfo.WorldDescription.TeamConfig > WorldGenData.TeamConfig.FFA_4P;
		}

		public int GetTeam(Network.PlayerInfo player)
		{
			if (!GetTeamSelectionRequired())
				return GetNonSpectators().FindIndex(p => p.Id == player.Id);
			return player.Team;
		}

		public bool GetTimerFinished()
		{
			return LobbyInfo.ActiveLobbyTimer <= 0 && IsTimerEnabled();
		}

		public Network.PlayerInfo GetPlayerInfo(PlayerId id)
		{
			return LobbyInfo.Players.Find(x => x.Id.Equals(id));
		}

		public Network.PlayerInfo GetFirstLocalPlayer()
		{
			return LobbyInfo.Players.Find(x => x.NetworkType == Network.NetworkTypes.Local);
		}

		public Network.PlayerInfo GetLocalPlayerAtGamepad(int gamepad)
		{
			Party.Member member = Party.Active.GetMemberUsingGamepad(gamepad);
			if (member == null)
				return null;

			foreach (var p in LobbyInfo.Players)
			{
				if (p.NetworkType == Network.NetworkTypes.Local && member.Id == p.Id)
					return p;
			}

			return null;
		}

		public List<Network.PlayerInfo> GetPlayersControlled(int gamepad)
		{
			DebugTools.Write<int>("GA_Log: CustomLobbyModel.GetPlayersControlled(gamepad = {0}) called", gamepad, DebugTools.Categories.CustomLobbyEvents, DebugTools.Importance.VERBOSE);

			List<Network.PlayerInfo> playersControlled = new List<Network.PlayerInfo>();

			Network.PlayerInfo owner = LobbyInfo.Players.Find(p => p.Owner == true);
			if (owner == null)
				return playersControlled;

			User localUser = PlatformManager.Use.GetLocalUser((PlayerIndex)gamepad, false);
			if (localUser == null)
				return playersControlled;

			bool isOwner = false;
			Party.Member gamepadUserMember = Party.Active.GetMemberUsingGamepad(gamepad);
			// Do not allow this if we have no members on the gamepad, if our local user is null, or if the local user doesn't match the party member on the same gamepad.
			// The active user isn't necessarily the member on gamepad 0, so ensure that we don't try to edit those via network.
			if (gamepadUserMember == null)
				return playersControlled;
			// Only the active user who owns the lobby on this gamepad also drives the bots. Other
			// local users on the same console control only their own player.
			if (ReferenceEquals(localUser, PlatformManager.Use.GetActiveUser()) && owner.Id == gamepadUserMember.Id)
				isOwner = true;

			DebugTools.Write<bool>("GA_Log: isowner={0}", isOwner, DebugTools.Categories.CustomLobbyEvents, DebugTools.Importance.VERBOSE);
			// Add the local player on the given gamepad, and the bots
			// as well when that player owns the lobby
			foreach (Network.PlayerInfo pi in LobbyInfo.Players)
			{
				DebugTools.Write<Network.NetworkTypes>("GA_Log: pi.NetworkType={0}", pi.NetworkType, DebugTools.Categories.CustomLobbyEvents, DebugTools.Importance.VERBOSE);
				if (isOwner)
				{
					// The lobby owner also controls the bots
					if (pi.NetworkType == Network.NetworkTypes.Bot)
					{
						playersControlled.Add(pi);
					}
					else if (pi.NetworkType == Network.NetworkTypes.Local && gamepadUserMember.Id == pi.Id)
					{
						playersControlled.Add(pi);
					}
				}
				else
				{
					if (pi.NetworkType == Network.NetworkTypes.Local && gamepadUserMember.Id == pi.Id)
					{
						playersControlled.Add(pi);
					}
				}
			}

			return playersControlled;
		}

		public bool PlayerSlotsAvailable()
		{
			int playerSlot = (int)GetNextAvailablePlayerSlot();
			// GetNextAvailablePlayerSlot returns None when the map is full, and its numeric value
			// falls outside [0, NumMapSlots), so this returns false.
			return ((playerSlot < LobbyInfo.WorldDescription.NumMapSlots()) && (playerSlot >= 0));
		}

		public int GetNumPlayerSlotsAvailable()
		{
			// The result is clamped at 0 in case there are more non-spectators than map slots, for
			// example after the map changes to a smaller one.
			return Math.Max(LobbyInfo.WorldDescription.NumMapSlots() - GetNonSpectators().Count, 0);
		}

		public string GetLobbyOwnerName()
		{
			//first we check who the owner is
			Network.PlayerInfo player = LobbyInfo.Players.Find(p => p.Owner == true);
			if (player != null)
				return player.Id.Name;
			return "";
		}

		public List<Network.PlayerInfo> GetNonSpectators()
		{
			return LobbyInfo.Players.Where(p => p.PlayerType == PlayerType.Player).ToList();
		}

		// Used in cases where we want to sort our players into positions that match their team assignments and avoid situations
		// where a bad assignment yields a player being unable to move on the team config selection page. Can be used to trivially
		// started games too, and the team config selection page disconnect situation where no teams are assigned is favorable
		public List<Network.PlayerInfo> GetNonSpectatorsSlotOrder()
		{
			List<Network.PlayerInfo> players = LobbyInfo.Players.Where(p => p.PlayerType == PlayerType.Player).ToList();
			players.Sort(ComparePlayerSlotAscending);
			return players;
		}

		public static int ComparePlayerSlotAscending(Network.PlayerInfo a, Network.PlayerInfo b)
		{
			// Ties between players on the same slot are broken by Id hash. This keeps the order
			// fixed within one process, but it is not guaranteed to match across machines.
			int result = a.PlayerSlot.CompareTo(b.PlayerSlot);
			if (result != 0)
				return result;
			// If someone is trying to ensure the same ordering across independent computations,
			// we will need to provide a more thorough comparison here
			return (a.Id.GetHashCode().CompareTo(b.Id.GetHashCode()));
		}


		public bool AllPlayersDecksChosen()
		{
			var players = GetNonSpectators();
			// Each player is ready only when the deck is full size, unless the session has a fixed
			// Description. In that case the deck size is not checked.
			return (players.Count == LobbyInfo.WorldDescription.NumMapSlots() && players.All(p => p.State == PlayerLobbyState.Ready && (p.Deck.Count == LobbyInfo.WorldDescription.DeckSize || LobbyInfo.WorldDescription.Description != null)));
		}

		public bool IsFactionAvailable(int faction, PlayerId? me = default(PlayerId?))
		{
			return
					!LobbyInfo.Players.Any(p => p.PlayerType == PlayerType.Player && p.State > PlayerLobbyState.ChoosingCommander && p.Faction == faction && p.Id != me) &&
					(LobbyInfo.WorldDescription.Players == null || LobbyInfo.WorldDescription.Players.Count == 0 || LobbyInfo.WorldDescription.Players.Any(p => (int)p.Faction.Data.Faction == faction));
		}

		//gets a random faction, providing there arent more players than there are factions
		public int GetRandomAvailableFaction(PlayerId? me)
		{
			// With fewer than 4 free factions this loop keeps trying at random. If all 4 are
			// taken, it never ends. The me argument is passed on, so the caller's own faction
			// counts as free.
			Random rand = new Random();
			int randVal = 0;
			do 
			{
				randVal = rand.Next(4);
			}
			while (IsFactionAvailable(randVal, me) == false);

			return randVal;
		}

		//gets the next faction
		public int GetNextAvailableFaction(int faction)
		{
			// Factions cycle through 0 to 3 and wrap around. The search does not stop if no
			// faction is free.
			faction++;
			if (faction >= 4)
				faction = 0;
			while (IsFactionAvailable(faction) == false)
			{
				faction++;
				if (faction >= 4)
					faction = 0;
			}
			return faction;
		}

		public int ChangeTeam(Network.PlayerInfo playerInfo, int current = -1, bool next = true)
		{
			// On maps with fixed player descriptions, the team comes from the entry for the
			// player's faction, and the cycling direction is ignored.
			SessionDescription.PlayerDescription playerDes = (LobbyInfo.WorldDescription.Players == null || LobbyInfo.WorldDescription.Players.Count == 0)
					? null
					: LobbyInfo.WorldDescription.Players.Find(p => (int)p.Faction.Data.Faction == playerInfo.Faction);

			if (playerDes == null)
			{
				return ((next)
						? GetNextAvailableTeam(playerInfo.Id, current)
						: GetPreviousAvailableTeam(playerInfo.Id, current));
			}
			else
			{
				return playerDes.Team;
			}
		}

		//gets the next team
		public int GetNextAvailableTeam(PlayerId id, int team)
		{
			int newTeam = team;
			newTeam++;
			if (newTeam > GetNumTeams())
				newTeam = 0;
			// A probe PlayerInfo that holds only Id and the candidate Team is used as the pending
			// change in the validity test.
			Network.PlayerInfo pi = new Network.PlayerInfo();
			pi.Id = id;
			pi.Team = newTeam;
			while (!GetTeamSelectionIsValid(pi))
			{
				newTeam++;
				if (newTeam > GetNumTeams())
					newTeam = 0;
				pi.Team = newTeam;
				// After one full cycle the search stops and returns the starting team, even if
				// that team is invalid. A player with no team yet (team < 0) stops on team 0.
				if (team == newTeam || (team < 0 && newTeam == 0))
					break;
			}
			return newTeam;
		}

		public Network.LobbyPlayerSlot GetNextAvailablePlayerSlot()
		{
			List<Network.PlayerInfo> infos = LobbyInfo.Players;
			int newSlot = 0;
			// The loop finds the lowest slot not used by a non-spectator. Running the outer loop 4
			// times lets newSlot move forward even when the players are out of order. For example,
			// slots {1,0} give 2.
			for (int i = 0; i < 4; i++)
			{
				foreach (Network.PlayerInfo pi in infos)
				{
					if (pi.PlayerType != PlayerType.Spectator && pi.PlayerSlot == (Network.LobbyPlayerSlot)i && newSlot == i)
						newSlot = i + 1;
				}
			}
			// A slot past the map's slot count becomes None, so callers must check for None and
			// not use it as an index.
			if (newSlot >= LobbyInfo.WorldDescription.NumMapSlots())
				return Network.LobbyPlayerSlot.None;
			else return (Network.LobbyPlayerSlot)newSlot;
		}

		public int GetPreviousAvailableFaction(int faction, bool avoidUnready)
		{
			faction--;
			if (faction < 0)
				faction = 3;
			while (IsFactionAvailable(faction) == false)
			{
				faction--;
				if (faction < 0)
					faction = 3;
			}
			return faction;
		}

		//gets the previous team
		public int GetPreviousAvailableTeam(PlayerId id, int team)
		{
			int newTeam = team;
			newTeam--;
			if (newTeam < 0)
				newTeam = GetNumTeams();
			Network.PlayerInfo pi = new Network.PlayerInfo();
			pi.Id = id;
			pi.Team = newTeam;
			while (!GetTeamSelectionIsValid(pi))
			{
				newTeam--;
				if (newTeam < 0)
					newTeam = GetNumTeams();
				pi.Team = newTeam;
				// One full cycle ends at the starting team. A negative start stops once it
				// wraps back to the highest team.
				if (team == newTeam || (team < 0 && newTeam == GetNumTeams()))
					break;
			}
			return newTeam;
		}

		public int GetNumberOfAllies(PlayerId id)
		{
			Network.PlayerInfo thisPlayer = GetPlayerInfo(id);
			var allies = GetNonSpectators();
			// The player is counted as not being their own ally, so a lone player has 0 allies.
			return allies.Count(p => p.Id != id && p.Team == thisPlayer.Team);
		}

		public int GetArmyIndex(PlayerId playerId)
		{
			Network.PlayerInfo player = GetPlayerInfo(playerId);
			// Players without a faction and spectators have no army index, so the method returns
			// -1. The player must exist, or this line throws.
			if ((player.Faction == -1) || (player.PlayerType != PlayerType.Player))
				return -1;

			// Ideally, we would sort our underlying list of players in the same order every time,
			// but since it gets passed to the server, keeps the same order, and gets recycled between
			// mods, it's much safer to compute this ordering.
			var players = GetTeamSortedNonSpectators();
			return players.FindIndex(p => p.Id == playerId);
		}

		private List<Network.PlayerInfo> GetTeamSortedNonSpectators()
		{
			var players = GetNonSpectators();
			// Under the assumption this is equivalent to a stable sort...
			players.Sort((a, b) => {
				// return b vs a, because we want greater value labels towards front of collection
				int result = (GetNumberOfAllies(b.Id) - GetNumberOfAllies(a.Id));
				if (result != 0)
					return result;
				result = ((int)a.PlayerSlot - (int)b.PlayerSlot);
				if (result != 0)
					return result;
				// If someone is trying to ensure the same ordering across independent computations,
				// we will need to provide a more thorough comparison here
				return (a.Id.GetHashCode().CompareTo(b.Id.GetHashCode()));
			});
			return players;
		}

		public int GetPlayerTeam(PlayerId playerId)
		{
			Network.PlayerInfo player = GetPlayerInfo(playerId);
			if ((player.Faction == -1) || (player.PlayerType != PlayerType.Player))
				return -1;
			return player.Team;
		}

		public bool IsRankedLobby()
		{
			return _lobbyInfo.LobbyType == Network.LobbyType.Ranked;
		}

		public bool IsTimerEnabled()
		{
			return IsRankedLobby();
		}

		public bool IsLobbyOwnerLocal()
		{
			Network.PlayerInfo player = LobbyInfo.Players.Find(p => p.Owner == true);
			if (player == null)
				return false;
			return player.NetworkType == Network.NetworkTypes.Local;
		}

		public bool CanEditDeck(Network.PlayerInfo player)
		{
			return (player != null && player.NetworkType == Network.NetworkTypes.Local);
		}

		public bool IsLocalSecondary(Network.PlayerInfo player)
		{
			return (player != null && player.IsSecondary && player.NetworkType == Network.NetworkTypes.Local);
		}

		public bool IsValidStateChange(Network.PlayerInfo playerInfo, PlayerLobbyState state)
		{
			if (playerInfo == null)
				return false;

			// Makse sure the player is not readying before selecting their faction
			if ((state > PlayerLobbyState.ChoosingCommander) && (IsFactionAvailable(playerInfo.Faction, playerInfo.Id) == false))
				return false;

			if ((state > PlayerLobbyState.ChoosingTeam) && (GetTeamSelectionIsValid(playerInfo) == false))
				return false;

			return true;
		}
		#endregion

		#region Network updates
		public void Init()
		{
			_lobbyInfo = new Network.LobbyInfo();
			_lobbyInfo.Players = new List<Network.PlayerInfo>();
			_lobbyInfo.WorldDescription = SessionDescription.DefaultRandom;

			ResetLobby();
		}

		public void ResetLobby()
		{
			_lobbyInfo.MatchProgress = MatchProgress.MP_ChoosingCommander;
		}

		public void AddPlayer(Network.PlayerInfo info)
		{
			// This Contains check uses PlayerInfo equality, so the duplicate check is only as
			// strong as that equality.
			if (LobbyInfo.Players.Contains(info))
				return;
			LobbyInfo.Players.Add(info);
			DataChanged();
		}

		public void RemovePlayer(PlayerId id)
		{
			Network.PlayerInfo player = GetPlayerInfo(id);
			// An unknown id gives null, and removing null does nothing, but the change event still
			// fires.
			LobbyInfo.Players.Remove(player);
			DataChanged();
		}

		public void UpdateLobbyInfo(Network.LobbyInfo newInfo)
		{
			_lobbyInfo.SessionRandomSeed = newInfo.SessionRandomSeed;
			_lobbyInfo.LobbyPassword = newInfo.LobbyPassword;
			_lobbyInfo.WorldDescription = newInfo.WorldDescription;
			_lobbyInfo.WorldRandomSeed = newInfo.WorldRandomSeed;
			_lobbyInfo.DesyncCheckInterval = newInfo.DesyncCheckInterval;
			_lobbyInfo.ShowMapInUi = newInfo.ShowMapInUi;
			_lobbyInfo.Accessibility = newInfo.Accessibility;
			_lobbyInfo.PlayerSlotsAvailable = newInfo.PlayerSlotsAvailable;
			_lobbyInfo.MatchProgress = newInfo.MatchProgress;
			_lobbyInfo.ActiveLobbyTimer = newInfo.ActiveLobbyTimer;
			_lobbyInfo.LobbyType = newInfo.LobbyType;
			_lobbyInfo.LowEndInclusive = newInfo.LowEndInclusive;
			_lobbyInfo.HighEndInclusive = newInfo.HighEndInclusive;
			_lobbyInfo.OwnerTier = newInfo.OwnerTier;
			_lobbyInfo.VersionHash = newInfo.VersionHash;
			_lobbyInfo.MatchTime = newInfo.MatchTime;
			_lobbyInfo.DisableCrossplay = newInfo.DisableCrossplay;

			// Players are merged one at a time. Local players missing from newInfo are never
			// removed, and new ones are not added (see UpdatePlayer).
			foreach (Network.PlayerInfo playerInfo in newInfo.Players)
			{
				UpdatePlayer(playerInfo);
			}
			DataChanged();
		}

		public void UpdatePlayer(Network.PlayerInfo updatedPlayerInfo)
		{
			var player = GetPlayerInfo(updatedPlayerInfo.Id);
			if (player == null)
			{
				// A player not already in the lobby is filled into a new object that is never
				// added to Players, so the update is dropped.
				player = new Network.PlayerInfo();
			}
			player.State = updatedPlayerInfo.State;
			player.PlayerSlot = updatedPlayerInfo.PlayerSlot;
			player.Deck = updatedPlayerInfo.Deck;
			player.Flag = updatedPlayerInfo.Flag;
			player.Platform = updatedPlayerInfo.Platform;
			player.PlayerType = updatedPlayerInfo.PlayerType;
			player.Faction = updatedPlayerInfo.Faction;
			player.Team = updatedPlayerInfo.Team;
			player.Personality = updatedPlayerInfo.Personality;
			player.NetworkType = updatedPlayerInfo.NetworkType;
			// Names are sanitized for the sender's platform. This runs after Platform is copied so
			// the new platform is the one used.
			player.Id.Name = PlatformManager.Use.SanitizeUsername(updatedPlayerInfo.Id.Name, player.Platform);
			player.Owner = updatedPlayerInfo.Owner;
			player.IsSecondary = updatedPlayerInfo.IsSecondary;
			player.MachinePrimaryPlayerId = updatedPlayerInfo.MachinePrimaryPlayerId;

			Party.Member partyMember = Party.Active.Members.Find(m => m.Id == player.Id);
			// Faction -1 means none chosen, and it would go outside the array, so party members
			// keep their old faction.
			if (partyMember != null && player.Faction >= 0)
			{
				partyMember.Faction = DataSet.Active.Factions[player.Faction];
			}
		}

		private void DataChanged()
		{
			EventChanged.FireEvent(this, null);
		}
		#endregion
	}
}
