/*
 * Runs ranked arena matchmaking as a state machine over a lobby network interface and a shared
 * ArenaMatchmakingModel. Update is called each frame: it paces lobby searches and, over time,
 * widens the tier tolerance and search range. Each lobby list either fills a queue of lobbies to
 * join or leads to creating a home lobby that waits for a partner. Network event handlers,
 * registered by SubscribeToNetworkEvents, move the model between Searching,
 * AwaitingMatchConfirmation, Matched and NotSearching. Once both players hold slots and tiers,
 * control passes to the custom lobby through GameWrapper.
 */
using Armada.Network;
using Armada.Utils;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Armada
{
  /// <summary>
  /// Keeps per-search flags and timers here, while the model holds the state the view shows.
  /// SetGameWrapper and SetView must be called before a match is handed off, because
  /// TransferControlToCustomLobby uses both.
  /// </summary>
  public class ArenaMatchmakingController
  {
    private ArenaMatchmakingModel _model;
    private ArenaMatchmakingView _view;
    /// <summary>
    /// True from the moment a lobby list request is sent until a non-error list is processed or
    /// CancelSearching runs. While it is set, another search attempt only counts as unresponsive.
    /// </summary>
    private bool _awaitingLobbySearchResponse;
    /// <summary>
    /// Set while a join or create request is outstanding. It pauses the search timers in Update,
    /// blocks new searches and makes list results ignored. It is cleared on a successful enter, by
    /// CancelSearching, or when a failed enter leaves nothing queued.
    /// </summary>
    private bool _tryingToCreateOrJoinLobby;
    /// <summary>
    /// Counts search attempts made while an earlier request is still unanswered; more than 5 raises
    /// the service-unavailable error.
    /// </summary>
    private int _unresponsiveSearches;
    /// <summary>
    /// Number of dots in the searching text, always in the range 0 to 3.
    /// </summary>
    private int _ellipsisCount;
    /// <summary>
    /// Counts down, in the units of Update's elapsedTime, to the next search attempt, and is reset
    /// to LOBBY_SEARCH_INTERVAL whenever it reaches zero.
    /// </summary>
    private float _lobbySearchTimer;
    private float _ellipsisTimer;
    /// <summary>
    /// Set to AWAIT_MATCH_CONFIRM_TIME by AwaitMatchConfirmation; when Update runs it down to zero,
    /// the current lobby is marked as failed.
    /// </summary>
    private float _awaitMatchConfirmationTimer;
    private LobbyInterface _netInterface;
    private GameWrapper _gameWrapper;
    /// <summary>
    /// Lobbies excluded from joining. Entries are added when match confirmation times out and are
    /// filtered out of every later lobby list.
    /// </summary>
    private List<LobbyId> _failedLobbies = new List<LobbyId>();
    /// <summary>
    /// Candidate lobbies from the latest list, in list order. The first is joined at once and the
    /// rest are tried one by one when an enter fails.
    /// </summary>
    private Queue<LobbyDescription> _joinQueue = new Queue<LobbyDescription>();

    public bool IsLocalOwner => this._netInterface.IsLocalOwner();

    public bool TryingToCreateOrJoinLobby => this._tryingToCreateOrJoinLobby;

    public ArenaMatchmakingController(ArenaMatchmakingModel model)
    {
      this._model = model;
      this._failedLobbies = new List<LobbyId>();
    }

    public void SetGameWrapper(GameWrapper gw) => this._gameWrapper = gw;

    public void SetView(ArenaMatchmakingView view) => this._view = view;

    private void LeaveLobby(LobbyId lid) => this._netInterface.LeaveLobby(new LobbyId?(lid));

    public bool SubscribedToEvents { get; private set; }

    /// <summary>
    /// Stores the interface, then registers every network handler plus the model's error event.
    /// RestartSearching calls this again with the same interface.
    /// </summary>
    public void SubscribeToNetworkEvents(LobbyInterface netInterface)
    {
      if (this._netInterface != null)
        this._netInterface = null;
      this.SubscribedToEvents = true;
      this._netInterface = netInterface;
      this._netInterface.EventLobbyEntered.Listen(new EventListener<EventArgsLobbyEntered>.EventDel(this.OnLobbyEntered));
      this._netInterface.EventLobbyCreated.Listen(new EventListener<EventArgsLobbyCreated>.EventDel(this.OnLobbyCreated));
      this._netInterface.EventLobbyListUpdated.Listen(new EventListener<LobbyListArgs>.EventDel(this.OnLobbyListUpdated));
      this._netInterface.EventLobbyLeft.Listen(new EventListener<EventArgsLobbyLeft>.EventDel(this.OnLobbyLeft));
      this._netInterface.EventPlayerJoined.Listen(new EventListener<PlayerInfoArgs>.EventDel(this.OnPlayerJoined));
      this._netInterface.EventPlayerLeft.Listen(new EventListener<PlayerIdArgs>.EventDel(this.OnPlayerLeft));
      this._netInterface.EventLobbyDataUpdate.Listen(new EventListener<EventArgsLobbyDataChanged>.EventDel(this.OnLobbyDataUpdate));
      this._model.OnMatchmakingError.Listen(new EventListener<string>.EventDel(this.OnMatchmakingError));
      ArmadaDebug.DebugTools.Info("AMMC: Subscribed to steam events!", ArmadaDebug.DebugTools.Categories.ArenaEvents);
    }

    /// <summary>
    /// Removes the same handlers and does nothing if no interface was ever set. The interface
    /// reference is kept, so IsLocalOwner still answers afterwards.
    /// </summary>
    public void UnsubscribeFromNetworkEvents()
    {
      if (this._netInterface == null)
        return;
      this.SubscribedToEvents = false;
      this._netInterface.EventLobbyEntered.StopListening(new EventListener<EventArgsLobbyEntered>.EventDel(this.OnLobbyEntered));
      this._netInterface.EventLobbyCreated.StopListening(new EventListener<EventArgsLobbyCreated>.EventDel(this.OnLobbyCreated));
      this._netInterface.EventLobbyListUpdated.StopListening(new EventListener<LobbyListArgs>.EventDel(this.OnLobbyListUpdated));
      this._netInterface.EventLobbyLeft.StopListening(new EventListener<EventArgsLobbyLeft>.EventDel(this.OnLobbyLeft));
      this._netInterface.EventPlayerJoined.StopListening(new EventListener<PlayerInfoArgs>.EventDel(this.OnPlayerJoined));
      this._netInterface.EventPlayerLeft.StopListening(new EventListener<PlayerIdArgs>.EventDel(this.OnPlayerLeft));
      this._netInterface.EventLobbyDataUpdate.StopListening(new EventListener<EventArgsLobbyDataChanged>.EventDel(this.OnLobbyDataUpdate));
      this._model.OnMatchmakingError.StopListening(new EventListener<string>.EventDel(this.OnMatchmakingError));
      ArmadaDebug.DebugTools.Info("AMMC: Unsubscribed from steam events!", ArmadaDebug.DebugTools.Categories.ArenaEvents);
    }

    public void OnRankUpdate(object sender, int newStreak)
    {
      ArmadaDebug.DebugTools.Write<int, int>("AMMC: RankUpdated, old: {0}, new: {1}", this._model.CurrentRank, newStreak, ArmadaDebug.DebugTools.Categories.ArenaEvents, ArmadaDebug.DebugTools.Importance.INFO);
      // Replaces the rank after logging the old value next to the new one.
      this._model.CurrentRank = newStreak;
    }

    public void OnPreLoss(object sender, int curStreak)
    {
      ArmadaDebug.DebugTools.Write("AMMC: PreLoss", ArmadaDebug.DebugTools.Categories.ArenaEvents, ArmadaDebug.DebugTools.Importance.INFO);
      // Keeps the streak passed with the pre-loss event as PreviousRank.
      this._model.PreviousRank = curStreak;
    }

    /// <summary>
    /// While Searching, this animates the status text, paces searches and widens the criteria.
    /// While awaiting confirmation it runs the timeout, and in any other state it does nothing.
    /// </summary>
    public void Update(float elapsedTime)
    {
      if (this._model.IsSearching)
      {
        string ellipsis = "";
        this._ellipsisTimer -= elapsedTime;
        if (this._ellipsisTimer <= 0.0)
        {
          this._ellipsisTimer = 0.65f;
          // Pre-increment then modulo keeps the count within 0 to 3, so 3 wraps to 0 and the dots
          // cycle once every four ticks of 0.65.
          this._ellipsisCount = ++this._ellipsisCount % 4;
        }
        // Pads with spaces to a fixed width of four, so a count of 2 gives two dots and two spaces
        // and the text does not shift.
        for (int index = 0; index < 4; ++index)
        {
          if (index < this._ellipsisCount)
            ellipsis += ".";
          else
            ellipsis += " ";
        }
        // While a join or create is pending, none of the steps below run, so the status, the
        // search timer and MatchmakingTime all pause.
        if (!this._tryingToCreateOrJoinLobby)
        {
          // Shows progress as steps taken out of the total. Say TIER_MAX were 3 and RANGE_MAX 1:
          // tolerance 2 at range 1 reads 2 + 3 = 5 of 3 × 2 = 6.
          string[] p = new string[3]
          {
            ellipsis,
            (this._model.Tolerance + ArenaMatchmakingModel.TIER_MAX * this._model.SearchRange).ToString(),
            (ArenaMatchmakingModel.TIER_MAX * (ArenaMatchmakingModel.RANGE_MAX + 1)).ToString()
          };
          this._model.StatusMessage(ArmadaData.Localization.Format(ArmadaData.LocString.AMMC_Searching, p));
          this._lobbySearchTimer -= elapsedTime;
          this._model.MatchmakingTime += elapsedTime;
          if (this._lobbySearchTimer <= 0.0)
          {
            this._lobbySearchTimer = ArenaMatchmakingModel.LOBBY_SEARCH_INTERVAL;
            // Only one search is made per tolerance step. OnLobbyListUpdated raises the counter,
            // and expansion resets it to zero so that the next timer tick searches again. With no
            // response the counter stays at zero, so the search is retried every interval.
            if (this._model.SearchesAtThisTolerance == 0)
              this.SearchForArenaLobbies();
          }
          if (this._model.ShouldExpandSearch())
          {
            // Tolerance climbs to TIER_MAX within a range, then the range steps up and tolerance
            // restarts at zero. At RANGE_MAX with full tolerance, Math.Min keeps tolerance at
            // TIER_MAX.
            if (this._model.SearchRange < ArenaMatchmakingModel.RANGE_MAX && this._model.Tolerance == ArenaMatchmakingModel.TIER_MAX)
            {
              this._model.SearchRange = this._model.SearchRange + 1;
              this._model.Tolerance = 0;
            }
            else
              this._model.Tolerance = Math.Min(this._model.Tolerance + 1, ArenaMatchmakingModel.TIER_MAX);
            this._model.SearchesAtThisTolerance = 0;
            // Republishes the widened bounds while we host our home lobby, so searchers using
            // wider criteria can match it.
            this.UploadMatchmakingData();
            ArmadaDebug.DebugTools.Write<int, int>("AMMC: Tolerance expanded to {0}/{1}.", this._model.Tolerance, this._model.SearchRange, ArmadaDebug.DebugTools.Categories.ArenaEvents, ArmadaDebug.DebugTools.Importance.INFO);
          }
          else if (this._model.ShouldRestartSearch() && this._model.IsSearching)
            this.RestartSearching();
          // Expiry is checked each frame after the other steps; when it fires, the error is raised
          // and StopSearching tears everything down.
          if (!this._model.ShouldExpireSearch())
            return;
          this._model.Error(ArmadaData.Localization.Get(ArmadaData.LocString.AMMC_NoMatchesFound));
          this.StopSearching();
        }
        else
          return;
      }
      else if (this._model.IsAwaitingMatchConfirmation)
      {
        this._awaitMatchConfirmationTimer -= elapsedTime;
        if (this._awaitMatchConfirmationTimer > 0.0)
          return;
        ArmadaDebug.DebugTools.Warn("AMMC: AwaitingMatchConfirmation state timed out.");
        // Adding the lobby here makes later lobby lists skip it.
        this._failedLobbies.Add(this._model.CurrentLobby);
        this._model.Error(ArmadaData.Localization.Get(ArmadaData.LocString.AMMC_Error_YourOpponentLeft));
        this._model.StatusMessage(ArmadaData.Localization.Get(ArmadaData.LocString.AMMC_Status_Canceled));
      }
      else
        return;
    }

    /// <summary>
    /// An error stops matchmaking, and results that arrive unrequested, during a pending join or
    /// create, or outside Searching are ignored. Otherwise failed lobbies are removed and what
    /// remains decides between creating a home lobby and joining one.
    /// </summary>
    private void OnLobbyListUpdated(object sender, LobbyListArgs e)
    {
      if (e.Error != 0)
      {
        ArmadaDebug.DebugTools.Write<int, int, string>("AMMC: OnLobbyListUpdated, found={0}, error={1}, errormsg={2}", e.Lobbies.Count, e.Error, e.ErrorString, ArmadaDebug.DebugTools.Categories.ArenaEvents, ArmadaDebug.DebugTools.Importance.ERROR);
        this.StopSearching();
      }
      else if (!this._awaitingLobbySearchResponse || this._tryingToCreateOrJoinLobby || !this._model.IsSearching)
      {
        ArmadaDebug.DebugTools.Warn("AMMC: Ignoring OnLobbyListUpdated, _tryingToCreateOrJoinLobby is true, or we are not searching.");
      }
      else
      {
        ArmadaDebug.DebugTools.Write<int, int, string>("AMMC: OnLobbyListUpdated, found={0}, error={1}, errormsg={2} - 1", e.Lobbies.Count, e.Error, e.ErrorString, ArmadaDebug.DebugTools.Categories.ArenaEvents, ArmadaDebug.DebugTools.Importance.INFO);
        List<LobbyDescription> lobbies = e.Lobbies;
        lobbies.RemoveAll(l => this._failedLobbies.Contains(l.Id));
        int lobbyCount = lobbies.Count;
        // A home lobby is created only when none exists and no candidate is left. If a home lobby
        // already exists and there are no candidates, we keep waiting in it.
        if (!this._model.HomeLobby.IsValid() && lobbyCount == 0)
        {
          this.AttemptCreateLobby();
        }
        else if (lobbyCount > 0)
        {
          // Rebuilt from each result so the queue reflects only the latest list, skipping our
          // current lobby, our home lobby and failed ones.
          this._joinQueue.Clear();
          foreach (LobbyDescription lobby in e.Lobbies)
          {
            if (!(lobby.Id == this._model.CurrentLobby) && !(lobby.Id == this._model.HomeLobby) && !this._failedLobbies.Contains(lobby.Id))
              this._joinQueue.Enqueue(lobby);
          }
          if (this._joinQueue.Count > 0)
            this.AttemptJoinLobby(this._joinQueue.Dequeue());
        }
        // Marks this tolerance step as searched, which stops Update from searching again until the
        // criteria widen.
        this._model.SearchesAtThisTolerance = this._model.SearchesAtThisTolerance + 1;
        this._unresponsiveSearches = 0;
        this._awaitingLobbySearchResponse = false;
        ArmadaDebug.DebugTools.Write("AMMC: returning from OnLobbyListUpdated", ArmadaDebug.DebugTools.Categories.ArenaEvents, ArmadaDebug.DebugTools.Importance.VERBOSE);
      }
    }

    private void OnLobbyEntered(object sender, EventArgsLobbyEntered e)
    {
      if (e.Error != 0)
      {
        ArmadaDebug.DebugTools.Write<LobbyId, int, string>("AMMC: OnLobbyEntered, lobbyid={0}, error={1}, errormsg={2}", e.LobbyId, e.Error, e.ErrorString, ArmadaDebug.DebugTools.Categories.ArenaEvents, ArmadaDebug.DebugTools.Importance.ERROR);
        // After a failed enter, the next queued lobby is tried. With the queue empty and no home
        // lobby, one is created instead. Otherwise only the pending flag is cleared, and the next
        // Update resumes searching.
        this.LeaveLobby(e.LobbyId);
        this._tryingToCreateOrJoinLobby = this._joinQueue.Count > 0;
        if (this._tryingToCreateOrJoinLobby)
          this.AttemptJoinLobby(this._joinQueue.Dequeue());
        else if (!this._model.HomeLobby.IsValid())
          this.AttemptCreateLobby();
      }
      else if (this._model.CurrentLobby == e.LobbyId)
      {
        ArmadaDebug.DebugTools.Warn("AMMC: Received LobbyEnter event, but we are already in this lobby.  Ignore.");
      }
      else if (!this._model.IsSearching || !this._tryingToCreateOrJoinLobby)
      {
        ArmadaDebug.DebugTools.Warn("AMMC: Received LobbyEnter event, but we are no longer searching. Did the user cancel the operation too soon?");
        this.LeaveLobby(e.LobbyId);
      }
      else
      {
        this._model.CurrentLobby = e.LobbyId;
        // Joining someone else's lobby ends our own search and starts the confirmation timer.
        // Entering the lobby we created instead publishes our search bounds and marks the lobby as
        // waiting for a partner.
        if (this._model.CurrentLobby != this._model.HomeLobby)
        {
          ArmadaDebug.DebugTools.Info("AMMC: Found a match, and joined another host.", ArmadaDebug.DebugTools.Categories.ArenaEvents);
          // CancelSearching also sets HomeLobby to Nil and clears the awaiting-response flag, so
          // lobby lists arriving later are ignored.
          this.CancelSearching();
          this.AwaitMatchConfirmation();
        }
        else
        {
          ArmadaDebug.DebugTools.Info("AMMC: Successfully entered our home lobby.", ArmadaDebug.DebugTools.Categories.ArenaEvents);
          this.UploadMatchmakingData();
          this._netInterface.SetData<MatchProgress>(LobbyHashKeys.MATCH_PROGRESS, MatchProgress.MP_AwaitingMatchPartner);
        }
        this._tryingToCreateOrJoinLobby = false;
      }
    }

    private void OnMatchmakingError(object sender, string message)
    {
      ArmadaDebug.DebugTools.Write<object, string>("AMMC: OnMatchmakingError, sender={0}, message={1}", sender, message, ArmadaDebug.DebugTools.Categories.ArenaEvents, ArmadaDebug.DebugTools.Importance.ERROR);
      // Any error raised on the model's error event ends matchmaking completely.
      this.StopSearching();
    }

    private void OnPlayerJoined(object sender, PlayerInfoArgs e)
    {
      ArmadaDebug.DebugTools.Write<PlayerId>("AMMC: OnPlayerJoined, pid={0}", e.Info.Id, ArmadaDebug.DebugTools.Categories.ArenaEvents, ArmadaDebug.DebugTools.Importance.INFO);
      CustomLobbyModel customLobbyModel = Singleton<LobbyManager>.Use.CustomLobbyModel;
      // Only the lobby owner pairs an incoming player.
      if (!this.IsLocalOwner)
        return;
      PlayerId id = e.Info.Id;
      // Goes on only for a player other than our primary local player, and only while the lobby
      // still reports AwaitingMatchPartner.
      if (!(id != Party.PrimaryLocalPlayer) || customLobbyModel.LobbyInfo.MatchProgress != MatchProgress.MP_AwaitingMatchPartner)
        return;
      this.CancelSearching();
      this.AwaitMatchConfirmation();
      // Setting ChoosingCommander together with the slots below lets OnLobbyDataUpdate find every
      // player slotted and hand off to the custom lobby.
      this._netInterface.SetData<MatchProgress>(LobbyHashKeys.MATCH_PROGRESS, MatchProgress.MP_ChoosingCommander);
      ArmadaDebug.DebugTools.Info("AMMC: Switch MP to Choosing Commander from AwaitingMatchPartner.", ArmadaDebug.DebugTools.Categories.ArenaEvents);
      this._netInterface.SetPlayerData<bool>(id, LobbyHashKeys.PLAYER_STATE, true);
      this._netInterface.SetPlayerData<PlayerType>(id, LobbyHashKeys.PLAYER_TYPE, PlayerType.Player);
      this._netInterface.SetPlayerData<LobbyPlayerSlot>(id, LobbyHashKeys.PLAYER_SLOT, LobbyPlayerSlot.Second);
      // The owner's lobby was created with no slot of its own (OnlineLobby.CreateCustomLobby, ranked), so it takes the first.
      this._netInterface.SetPlayerData<LobbyPlayerSlot>(Party.PrimaryLocalPlayer, LobbyHashKeys.PLAYER_SLOT, LobbyPlayerSlot.First);
    }

    private void OnPlayerLeft(object sender, PlayerIdArgs e)
    {
      ArmadaDebug.DebugTools.Write<PlayerId>("AMMC: OnPlayerLeft, pid={0}", e.Id, ArmadaDebug.DebugTools.Categories.ArenaEvents, ArmadaDebug.DebugTools.Importance.INFO);
      // Our own departure only matters once a match has been made.
      if (e.Id == this._model.Me)
      {
        if (!this._model.IsMatched)
          return;
        this.StopSearching();
      }
      else
      {
        // If the opponent leaves before confirmation, we leave and go back to searching. If they
        // leave after the match, it is recorded as a draw and we leave the lobby.
        if (this._model.IsAwaitingMatchConfirmation)
        {
          this.ContinueSearching();
        }
        else
        {
          if (!this._model.IsMatched)
            return;
          Singleton<MatchmakingStats>.Use.RecordDraw(true);
          this._model.Error(ArmadaData.Localization.Get(ArmadaData.LocString.AMMC_Error_YourOpponentLeft));
          this._model.StatusMessage(ArmadaData.Localization.Get(ArmadaData.LocString.AMMC_Status_Canceled));
          this.LeaveLobby(this._model.CurrentLobby);
        }
      }
    }

    private void OnLobbyDataUpdate(object sender, EventArgsLobbyDataChanged e)
    {
      ArmadaDebug.DebugTools.Write("AMMC: OnLobbyDataUpdate", ArmadaDebug.DebugTools.Categories.ArenaEvents, ArmadaDebug.DebugTools.Importance.INFO);
      MatchProgress matchProgress = e.NewInfo.MatchProgress;
      // Updates are ignored unless the model's lobby is the one the interface is in.
      if (this._model.CurrentLobby != this._netInterface.GetLobbyId())
      {
        ArmadaDebug.DebugTools.Warn("AMMC: Received lobby data update, but _model.CurrentLobby does not match the lobby interface's current lobby ID.", ArmadaDebug.DebugTools.Categories.ArenaEvents);
      }
      else
      {
        // The hand-off needs confirmation to be pending, progress at ChoosingCommander and at
        // least two players.
        if (!this._model.IsAwaitingMatchConfirmation || matchProgress != MatchProgress.MP_ChoosingCommander || e.NewInfo.Players.Count <= 1)
          return;
        // Every player must be a Player with a slot and a non-negative tier; otherwise we wait for
        // a later update.
        if (e.NewInfo.Players.All<PlayerInfo>(p => p.PlayerType == PlayerType.Player && p.PlayerSlot != LobbyPlayerSlot.None && p.CurrentTier >= 0))
        {
          int starsOnLoss = 0;
          int starsOnWin = 0;
          PlayerInfo remotePlayer = e.NewInfo.Players.FirstOrDefault<PlayerInfo>(p => p.NetworkType == NetworkTypes.Remote);
          PlayerInfo localPlayer = e.NewInfo.Players.FirstOrDefault<PlayerInfo>(p => p.NetworkType == NetworkTypes.Local);
          // If either the local or the remote player is missing, both star counts stay at 0.
          if (remotePlayer != null && localPlayer != null)
          {
            int remoteTier = remotePlayer.CurrentTier;
            int localTier = localPlayer.CurrentTier;
            starsOnLoss = this._model.GetStarsToLose(localTier, remoteTier);
            // Stars on a win reuse GetStarsToLose with the tiers swapped, which gives what the
            // opponent would lose.
            starsOnWin = this._model.GetStarsToLose(remoteTier, localTier);
          }
          this.TransferControlToCustomLobby(starsOnLoss, starsOnWin);
        }
      }
    }

    private void OnLobbyCreated(object sender, EventArgsLobbyCreated e)
    {
      ArmadaDebug.DebugTools.Write<LobbyId, int, string>("AMMC: OnLobbyCreated, lobbyid={0}, error={1}, errormsg={2}", e.lobbyId, e.Error, e.ErrorString, ArmadaDebug.DebugTools.Categories.ArenaEvents, ArmadaDebug.DebugTools.Importance.INFO);
      if (e.Error != 0)
      {
        this._model.Error(ArmadaData.Localization.Format(ArmadaData.LocString.AMMC_Error_CreatingLobby, e.ErrorString));
        this.StopSearching();
      }
      else if (this._model.IsSearching && this._tryingToCreateOrJoinLobby)
      {
        ArmadaDebug.DebugTools.Info("AMMC: detected OnLobbyCreated", ArmadaDebug.DebugTools.Categories.ArenaEvents);
        this._model.HomeLobby = e.lobbyId;
      }
      else
      {
        ArmadaDebug.DebugTools.Warn("AMMC: Received LobbyCreated event, but we are no longer searching. Did the user cancel the operation too soon?");
        this.LeaveLobby(e.lobbyId);
      }
    }

    private void OnLobbyLeft(object sender, EventArgsNetwork args)
    {
      if (args.Error != 0)
        ArmadaDebug.DebugTools.Write<string>("AMMC: CL exited with error: {0}", args.ErrorString, ArmadaDebug.DebugTools.Categories.ArenaEvents, ArmadaDebug.DebugTools.Importance.WARNING);
      // Leaving after a match resets the state to NotSearching. CurrentLobby is then refreshed
      // from whatever lobby the interface reports.
      if (this._model.IsMatched)
      {
        this._model.StatusMessage(ArmadaData.Localization.Get(ArmadaData.LocString.AMMC_Status_Not_Searching));
        this._model.SetState(ArenaMatchmakingModel.MatchmakingState.NotSearching);
      }
      ArmadaDebug.DebugTools.Info("AMMC: detected OnLobbyLeft", ArmadaDebug.DebugTools.Categories.ArenaEvents);
      this._model.CurrentLobby = this._netInterface.GetLobbyId();
    }

    public void StopSearching()
    {
      ArmadaDebug.DebugTools.Info("AMMC: StopSearching()", ArmadaDebug.DebugTools.Categories.ArenaEvents);
      // Both lobbies must be left before CancelSearching, which sets HomeLobby to Nil.
      this.LeaveLobby(this._model.CurrentLobby);
      this.LeaveLobby(this._model.HomeLobby);
      this.CancelSearching();
      this._joinQueue.Clear();
      this._model.SetState(ArenaMatchmakingModel.MatchmakingState.NotSearching);
      this._model.StatusMessage(ArmadaData.Localization.Get(ArmadaData.LocString.AMMC_Status_Canceled));
      Singleton<DiscordGameBridge>.Use.SetStateMenus();
    }

    /// <summary>
    /// Resets only the search bookkeeping and HomeLobby. It neither leaves lobbies nor changes the
    /// model state, so each caller sets the state itself afterwards.
    /// </summary>
    public void CancelSearching()
    {
      ArmadaDebug.DebugTools.Info("AMMC: CancelSearching()", ArmadaDebug.DebugTools.Categories.ArenaEvents);
      this._model.SearchesAtThisTolerance = 0;
      this._model.HomeLobby = LobbyId.Nil;
      this._model.DataChanged();
      this._unresponsiveSearches = 0;
      this._awaitingLobbySearchResponse = false;
      this._tryingToCreateOrJoinLobby = false;
    }

    /// <summary>
    /// The parameters give the starting tolerance and range; RestartSearching passes the maximums.
    /// </summary>
    public void StartSearching(int tolerance = 0, int searchRange = 0)
    {
      ArmadaDebug.DebugTools.Assert(this.SubscribedToEvents, "AMMC: StartSearching() called, but AMMC is not subscribed to net events!");
      ArmadaDebug.DebugTools.Assert(Singleton<LobbyManager>.Use.CustomLobbyController.SubscribedToEvents, "AMMC: StartSearching() called, but CLC is not subscribed to net events!");
      ArmadaDebug.DebugTools.Info("AMMC: StartSearching()", ArmadaDebug.DebugTools.Categories.ArenaEvents);
      // The timer starts full, so the first search happens one LOBBY_SEARCH_INTERVAL after
      // starting.
      this._lobbySearchTimer = ArenaMatchmakingModel.LOBBY_SEARCH_INTERVAL;
      this._unresponsiveSearches = 0;
      this._model.UpdateArenaLobbyAge();
      this._model.MatchmakingTime = 0.0f;
      this._model.Tolerance = tolerance;
      this._model.SearchRange = searchRange;
      this._model.SearchesAtThisTolerance = 0;
      this._model.SetState(ArenaMatchmakingModel.MatchmakingState.Searching);
      // Current and home lobbies are only reset to Nil here, not left.
      this._model.CurrentLobby = LobbyId.Nil;
      this._model.HomeLobby = LobbyId.Nil;
      this._model.DataChanged();
      this._model.StatusMessage(ArmadaData.Localization.Get(ArmadaData.LocString.AMMC_Status_Searching));
      Singleton<DiscordGameBridge>.Use.SetStateSearching(this._model.CurrentRank);
    }

    private void RestartSearching()
    {
      ArmadaDebug.DebugTools.Info("AMMC: RestartSearching()", ArmadaDebug.DebugTools.Categories.ArenaEvents);
      this.LeaveLobby(this._model.CurrentLobby);
      this.LeaveLobby(this._model.HomeLobby);
      this.CancelSearching();
      // CancelSearching leaves the state alone, so this check tells whether we are still
      // Searching. If so, both controllers resubscribe and the search resumes at the widest
      // criteria.
      if (!this._model.IsSearching)
        return;
      Singleton<LobbyManager>.Use.CustomLobbyController.SubscribeToNetworkEvents(this._netInterface);
      this.SubscribeToNetworkEvents(this._netInterface);
      this.StartSearching(ArenaMatchmakingModel.TIER_MAX, ArenaMatchmakingModel.RANGE_MAX);
    }

    private void ContinueSearching()
    {
      // Unlike StartSearching, this keeps the earlier Tolerance, SearchRange and MatchmakingTime,
      // and it also resets the active player group.
      ArmadaDebug.DebugTools.Assert(this._model.IsAwaitingMatchConfirmation, "AMMC: ContinueSearching() operation only valid in Awaiting state!");
      ArmadaDebug.DebugTools.Info("AMMC: ContinueSearching()", ArmadaDebug.DebugTools.Categories.ArenaEvents);
      PlayerGroup.Active.Reset();
      this.LeaveLobby(this._model.CurrentLobby);
      this.LeaveLobby(this._model.HomeLobby);
      this._model.SetState(ArenaMatchmakingModel.MatchmakingState.Searching);
      this._model.StatusMessage(ArmadaData.Localization.Get(ArmadaData.LocString.AMMC_Status_Searching));
    }

    private void AwaitMatchConfirmation()
    {
      ArmadaDebug.DebugTools.Info("AMMC: Awaiting match confirmation.", ArmadaDebug.DebugTools.Categories.ArenaEvents);
      this._awaitMatchConfirmationTimer = ArenaMatchmakingModel.AWAIT_MATCH_CONFIRM_TIME;
      this._model.SetState(ArenaMatchmakingModel.MatchmakingState.AwaitingMatchConfirmation);
      this._model.StatusMessage(ArmadaData.Localization.Get(ArmadaData.LocString.AMMC_Status_ConfirmingMatch));
    }

    private void TransferControlToCustomLobby(int starsOnLoss, int starsOnWin)
    {
      ArmadaDebug.DebugTools.Info("AMMC: transferring full control to the custom lobby", ArmadaDebug.DebugTools.Categories.ArenaEvents);
      // After the hand-off, the lobby is closed to further joins and the pre-loss star amounts are
      // recorded.
      this._gameWrapper.StateShell.LobbyStart(this._netInterface);
      this._model.SetState(ArenaMatchmakingModel.MatchmakingState.Matched);
      this._view.LobbyLaunched();
      this._netInterface.SetJoinable(false);
      Singleton<MatchmakingStats>.Use.RecordPreLoss(starsOnLoss, starsOnWin, true);
    }

    private void AttemptJoinLobby(LobbyDescription lobby)
    {
      LobbyId id = lobby.Id;
      ArmadaDebug.DebugTools.Assert(id.IsValid(), "AMMC: AttemptJoinLobby received invalid lobby ID!");
      ArmadaDebug.DebugTools.Assert(id != this._model.CurrentLobby, "AMMC: AttemptJoinLobby tried to join our current lobby!");
      ArmadaDebug.DebugTools.Write<string, ulong>("AMMC: AttemptJoinLobby name: {0}, id: {1}", lobby.Name, id.Handle, ArmadaDebug.DebugTools.Categories.ArenaEvents, ArmadaDebug.DebugTools.Importance.INFO);
      // Our home lobby is left first, so we stop hosting before joining another lobby.
      this.LeaveLobby(this._model.HomeLobby);
      // Faction, flag, tier and platform are requested before the join itself is sent.
      this._netInterface.RequestSetPlayerData<int>(this._model.Me, LobbyHashKeys.FACTION, ArmadaData.OptionsData.Active.Player.ActiveFaction);
      this._netInterface.RequestSetPlayerData<int>(this._model.Me, LobbyHashKeys.FLAG, ArmadaData.FlagData.GetIndex(ArmadaData.OptionsData.Active.Other.ActiveFlag.Data));
      this._netInterface.RequestSetPlayerData<int>(this._model.Me, LobbyHashKeys.PLAYER_TIER, this._model.CurrentTier);
      this._netInterface.RequestSetPlayerData<Player.Platform>(this._model.Me, LobbyHashKeys.PLATFORM, Player.GetPlatform());
      this._netInterface.JoinLobby(id);
      // The pending flag pauses Update's search block until OnLobbyEntered reports the outcome.
      this._tryingToCreateOrJoinLobby = true;
      this._model.StatusMessage(ArmadaData.Localization.Get(ArmadaData.LocString.MM_JoiningMatch));
    }

    private void AttemptCreateLobby()
    {
      Console.Write("GA_Log: ArenaMatchmakingController.AttemptCreateLobby() called");
      this.LeaveLobby(this._model.HomeLobby);
      this.LeaveLobby(this._model.CurrentLobby);
      this._netInterface.RequestSetPlayerData<int>(this._model.Me, LobbyHashKeys.PLAYER_TIER, this._model.CurrentTier);
      // Describes a public ranked lobby owned by a player, with a random world and seed that is
      // hidden in the UI.
      MatchOptions matchOptions = new MatchOptions()
      {
        Accessibility = MatchAccessibility.Public,
        OwnerRole = LobbyOwnerRole.Player,
        LobbyType = LobbyType.Ranked,
        ShowWorldInUi = false,
        WorldSeed = GameUtils.NextRandomSeed(),
        World = SessionDescription.DefaultRandom
      };
      // For a player that IsCheater reports, no lobby is created, yet the pending flag is still
      // set, so searching stays paused in Update.
      if (PlatformMatchmaking.IsCheater(this._model.Me))
        this._tryingToCreateOrJoinLobby = true;
      else
        this._netInterface.CreateCustomLobby(this._model.Me, matchOptions);
      this._tryingToCreateOrJoinLobby = true;
      this._model.StatusMessage(ArmadaData.Localization.Get(ArmadaData.LocString.MM_FindMatch_CreatingMatchMsgEvent));
    }

    private void UploadMatchmakingData()
    {
      // Runs only for the owner, and only while inside our own home lobby.
      if (!this.IsLocalOwner)
        return;
      LobbyId currentLobby = this._model.CurrentLobby;
      if (!currentLobby.IsValid() || this._model.CurrentLobby != this._model.HomeLobby)
        return;
      // At full tolerance the published bounds become 0 to 1000; otherwise the model's computed
      // bounds are published.
      if (this._model.Tolerance >= ArenaMatchmakingModel.TIER_MAX)
      {
        this._netInterface.SetData(LobbyHashKeys.LOW_END_INCLUSIVE, 0);
        this._netInterface.SetData(LobbyHashKeys.HIGH_END_INCLUSIVE, 1000);
      }
      else
      {
        this._netInterface.SetData(LobbyHashKeys.LOW_END_INCLUSIVE, this._model.LowEndInclusive);
        this._netInterface.SetData(LobbyHashKeys.HIGH_END_INCLUSIVE, this._model.HighEndInclusive);
      }
      this._netInterface.SetData(LobbyHashKeys.OWNER_TIER, this._model.CurrentTier);
      this._netInterface.SetData(LobbyHashKeys.ARENA_LOBBY_AGE, this._model.ArenaLobbyAge);
    }

    private void SearchForArenaLobbies()
    {
      if (this._tryingToCreateOrJoinLobby)
        return;
      // A search made while the last one is unanswered is only counted. With no response at all,
      // the sixth such attempt takes the count past 5 and raises the service-unavailable error.
      if (this._awaitingLobbySearchResponse)
      {
        ArmadaDebug.DebugTools.Write("Additional arena lobby search performed before first search's results.", ArmadaDebug.DebugTools.Categories.ArenaEvents, ArmadaDebug.DebugTools.Importance.WARNING);
        ++this._unresponsiveSearches;
        if (this._unresponsiveSearches > 5)
        {
          ArmadaDebug.DebugTools.Write("Matchmaking canceled. Cannot currently find lobbies.", ArmadaDebug.DebugTools.Categories.ArenaEvents, ArmadaDebug.DebugTools.Importance.ERROR);
          this._model.Error(ArmadaData.Localization.Get(ArmadaData.LocString.AMMC_Error_ServiceUnavailable));
        }
      }
      else
      {
        this._awaitingLobbySearchResponse = true;
        ArmadaDebug.DebugTools.Info("Searching for arena lobbies.", ArmadaDebug.DebugTools.Categories.ArenaEvents);
        // The filter mirrors the current criteria; Region is Near only when SearchRange is exactly
        // 1.
        FilterMatchOptions filterOptions = new FilterMatchOptions()
        {
          LobbyType = LobbyType.Ranked,
          LowEndInclusive = this._model.LowEndInclusive,
          HighEndInclusive = this._model.HighEndInclusive,
          MyTier = this._model.CurrentTier,
          MinimumLobbyAge = this._model.ArenaLobbyAge,
          PlayOrSpectate = FilterMatchOptions.PlayOrSpectateType.PlayOnly,
          Region = this._model.SearchRange == 1 ? FilterMatchOptions.RegionType.Near : FilterMatchOptions.RegionType.Default,
          FriendsOnly = FilterMatchOptions.FriendsOnlyType.No,
          Version = GameWrapper.VersionHash
        };
        // For a player that IsCheater reports, the request is skipped after the awaiting flag is
        // set, so each later attempt counts as unresponsive.
        if (PlatformMatchmaking.IsCheater(this._model.Me))
          return;
        this._netInterface.RequestGameLobbies(filterOptions);
      }
    }
  }
}
