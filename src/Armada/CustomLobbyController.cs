/*
 * Drives one game lobby from entry to match end. It listens to a LobbyInterface's events,
 * validates each lobby data snapshot into CustomLobbyModel, creates or removes Player and Party
 * entries, and moves the lobby through the MatchProgress phases: choosing commanders, choosing
 * decks, starting and in progress. Any machine can send requests through the Request* methods;
 * OnPlayerRequest applies them as the server and writes lobby and player data through the Server*
 * methods, and those writes come back as lobby data updates that OnModelUpdated reconciles.
 * SubscribeToNetworkEvents must run first, because Update returns early and most other members
 * dereference the stored interface until it does. Update takes elapsed time and runs the phase
 * countdowns and the match-start fade, lets the owner advance from MP_Starting to MP_InProgress,
 * and calls StartMatch. OnGameEnd, guarded by _receivedGameEndSignal, records the result and then
 * leaves a ranked lobby or resets a custom one.
 */
using ArmadaDebug;
using ArmadaData;
using ArmadaData.Entities;
using Armada.GameStates;
using Armada.Network;
using Armada.SessionUtil;
using Armada.Utils;
using Microsoft.Xna.Framework;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Armada
{
    public class CustomLobbyController
    {
        public static WorldGenData.TeamConfig DefaultTeamConfig;

        /// <summary>
        /// Lobby state that every handler reads and that UpdateLobbyData refreshes with each
        /// validated snapshot; the field is readonly, so the instance itself is never replaced.
        /// </summary>
        private readonly CustomLobbyModel _model;
        private readonly GameWrapper _gameWrapper;

        /// <summary>
        /// Assigned by SetView. ShowLobbyErrorMessage and the mod check in OnModelUpdated skip
        /// their view calls while it is null.
        /// </summary>
        private CustomLobbyView _view;
        /// <summary>
        /// Stored by SubscribeToNetworkEvents and kept after unsubscribing. IsLocalOwner,
        /// IsOnlineMatch and every Request* and Server* method call through it.
        /// </summary>
        private LobbyInterface _netInterface;

        /// <summary>
        /// Set from outside through SetSessionGameManager. OnGameEnd returns early while it or its
        /// Session is null, and OnModelUpdated pushes the lobby's match time into it.
        /// </summary>
        private SessionGameManager _sessionManager; //"reference" to our game session

        /// <summary>
        /// Becomes true on the first update whose LobbyType is Custom or Ranked, so the Custom
        /// branch's LobbyStart call and the owner's phase reset run once per lobby; LeaveLobby and
        /// OnLobbyLeft clear it.
        /// </summary>
        private bool _detectedLobbyType;
        /// <summary>
        /// Set by StartMatch and cleared when progress falls back below MP_Starting, on LeaveLobby,
        /// or in OnLobbyLeft. Update only calls StartMatch while it is false.
        /// </summary>
        private bool _matchStarted;
        /// <summary>
        /// Set on the first OnGameEnd pass of a match. Later calls, whether from the network event,
        /// EndMatchAndAlertRemotePlayers or the owner's Update loop, return at the guard.
        /// StartMatch, the MP_Starting branch of Update and LeaveLobby clear it.
        /// </summary>
        private bool _receivedGameEndSignal;
        /// <summary>
        /// Set by EndMatchAndAlertRemotePlayers. While it is true during MP_InProgress, the owner's
        /// Update reports the session's results through OnGameEnd and SignalGameEnd.
        /// </summary>
        private bool _simulationComplete;

        private int _lastTimeStampUpdated;

        /// <summary>
        /// Fired at the end of StartMatch, after the game state has been switched, carrying the
        /// session manager and the network interface.
        /// </summary>
        public EventListener<EventArgsGameStarted> EventGameStarted
                        = new EventListener<EventArgsGameStarted>();

        public bool IsLocalOwner { get { return _netInterface.IsLocalOwner(); } }

        public bool IsOnlineMatch {
            get { return !(_netInterface is OfflineLobby); }
        }

        /// <summary>
        /// Ranked lobbies switch off bots, invites, observers and private lobbies whatever the
        /// interface supports. Each of these four properties combines the interface flag with that
        /// rule.
        /// </summary>
        public bool SupportsBots {
            get { return _netInterface.SupportsBots && !_model.IsRankedLobby(); }
        }

        public bool SupportsInvites {
            get { return _netInterface.SupportsInvites && !_model.IsRankedLobby(); }
        }

        public bool SupportsObservers {
            get { return _netInterface.SupportsObservers && !_model.IsRankedLobby(); }
        }

        public bool SupportsPrivateLobbies {
            get { return _netInterface.SupportsPrivateLobbies && !_model.IsRankedLobby(); }
        }

        public bool CanBackOutOfDeckSelection { get { return _netInterface.CanBackOutOfDeckSelection; } }


        private NetRandom _random;

        /// <summary>
        /// Phase countdowns, in the same units as the elapsedTime passed to Update.
        /// ChangeLobbyState sets the commander phase from TIMER_SELECT_COMMANDER and the deck phase
        /// from TIMER_CHOOSE_DECKS on entering each phase.
        /// </summary>
        public const float TIMER_CHOOSE_DECKS = 45;
        public const float TIMER_SELECT_COMMANDER = 15;
        /// <summary>
        /// How far below zero the phase countdown may run before the lobby is abandoned. It applies
        /// whenever _model.IsTimerEnabled() is true, and a ranked lobby also records a draw at that
        /// point.
        /// </summary>
        public const float RANKED_LOBBY_TIMEOUT = 10f;
        public bool SubscribedToEvents { get; private set; }

        /// <summary>
        /// Remaining time in the current phase. It only decreases during MP_ChoosingCommander and
        /// MP_ChoosingDecks and can go negative; GetLocalTimer hides negative values by clamping at
        /// zero.
        /// </summary>
        private float _localActiveTimer;
        private float _lobbyTimeOut;

        /// <summary>
        /// Match-start fade: RequestMatchStart sets _fading, UpdateLocalMatchStartFadeTimer counts
        /// _fadeTimer down from FADE_TIME, and at zero it sets CompletedMatchStartFade. Update
        /// needs that flag before it advances to MP_InProgress or calls StartMatch.
        /// </summary>
        private bool _fading;
        private float _fadeTimer = FADE_TIME;
        public bool CompletedMatchStartFade { get; private set; }
        public const float FADE_TIME = 1.25f;
        /// <summary>
        /// Player data received in OnLobbyEntered. The next OnModelUpdated sends it once for the
        /// primary local player and then clears it.
        /// </summary>
        private List<KeyValuePair<LobbyHashKeys, object>> _playerEnterParams;

        /// <summary>
        /// Only records the model and the game wrapper and primes the commander countdown; there is
        /// no network interface until SubscribeToNetworkEvents is called.
        /// </summary>
        public CustomLobbyController(CustomLobbyModel model, GameWrapper game)
        {
            _gameWrapper = game;
            _model = model;
            _detectedLobbyType = false;
            _matchStarted = false;
            _receivedGameEndSignal = false;
            _random = new NetRandom(GameUtils.NextRandomSeedInt());
            _localActiveTimer = TIMER_SELECT_COMMANDER;

        }

        public void SetView(CustomLobbyView view)
        {
            _view = view;
        }

        /// <summary>
        /// Binds the controller to one lobby interface: it stores the interface, reinitialises the
        /// model and hooks the eight lobby events to their handlers.
        /// </summary>
        public void SubscribeToNetworkEvents(LobbyInterface netInterface)
        {
            _netInterface = netInterface;
            _model.Init();
            SubscribedToEvents = true;

            // UnsubscribeFromNetworkEvents removes this same set of handlers. A handler added here
            // without a matching StopListening there stays attached after the controller
            // unsubscribes.
            _netInterface.EventPlayerJoined.Listen(OnPlayerJoined);
            _netInterface.EventPlayerLeft.Listen(OnPlayerLeft);
            _netInterface.EventLobbyDataUpdate.Listen(OnLobbyDataUpdate);
            _netInterface.EventLobbyEntered.Listen(OnLobbyEntered);
            _netInterface.EventPlayerRequest.Listen(OnPlayerRequest);
            _netInterface.EventLobbyCreated.Listen(OnLobbyCreated);
            _netInterface.EventLobbyLeft.Listen(OnLobbyLeft);
            _netInterface.EventGameEnded.Listen(OnGameEnd);
            
            PlayerGroup.Active.Reset(); //No player data can be cruft from the previous match
            DebugTools.Info("CLC: Subscribed to steam events", DebugTools.Categories.CustomLobbyEvents);
        }

        public void UnsubscribeFromNetworkEvents()
        {
            // Returns without effect if SubscribeToNetworkEvents never ran. The interface
            // reference is kept, so IsLocalOwner and the other properties still answer after
            // unsubscribing.
            if (_netInterface == null) { return; }

            SubscribedToEvents = false;
            _netInterface.EventPlayerJoined.StopListening(OnPlayerJoined);
            _netInterface.EventPlayerLeft.StopListening(OnPlayerLeft);
            _netInterface.EventLobbyDataUpdate.StopListening(OnLobbyDataUpdate);
            _netInterface.EventLobbyEntered.StopListening(OnLobbyEntered);
            _netInterface.EventPlayerRequest.StopListening(OnPlayerRequest);
            _netInterface.EventLobbyCreated.StopListening(OnLobbyCreated);
            _netInterface.EventLobbyLeft.StopListening(OnLobbyLeft);
            _netInterface.EventGameEnded.StopListening(OnGameEnd);
            PlayerGroup.Active.Reset();
            DebugTools.Info("CLC: Unsubscribed from steam events", DebugTools.Categories.CustomLobbyEvents);
        }

        /// <summary>
        /// Owner-only return to pre-match setup after a custom match. It sets a new session seed,
        /// moves progress back to MP_ChoosingCommander, resets the model, empties decks, unreadies
        /// everyone and removes all bots, then opens the lobby to joiners again.
        /// </summary>
        public void ResetLobby()
        {
            Console.WriteLine("ResetLobby 1");
            if (!IsLocalOwner) { return; }
            Console.WriteLine("ResetLobby 2");
            ServerSetSessionSeed(GameUtils.NextRandomSeedInt());
            ServerSetMatchProgress(MatchProgress.MP_ChoosingCommander);
            _model.ResetLobby();
            ServerClearAllPlayerDecks();
            ServerSetAllPlayersUnready();
            RemoveAllBots();
            // This deck-length value holds only until the MATCH_PROGRESS change comes back as an
            // update; if the progress actually changed, ChangeLobbyState then sets
            // TIMER_SELECT_COMMANDER.
            _localActiveTimer = TIMER_CHOOSE_DECKS;

            // A random world that is hidden in the UI is written again with a new random seed for
            // the next match, while a chosen or shown world keeps its settings. ServerSetWorld
            // also sets every player back to ChoosingCommander.
            if (_model.LobbyInfo.WorldDescription.Source == SessionDescription.SessionSource.Random &&
                !_model.LobbyInfo.ShowMapInUi)
            {
                ServerSetWorld(_model.LobbyInfo.WorldDescription, GameUtils.NextRandomSeed(), false);
            }

            // OnPlayerRemoved closes joining when a player leaves during MP_Starting or
            // MP_InProgress; this reopens it.
            _netInterface.SetJoinable(true);
        }

        /// <summary>
        /// Leaves the network lobby and clears local match and fade state; OnLobbyLeft resets the
        /// model when the interface reports the departure. A non-zero Error shows ErrorString to
        /// the user first, and a default EventArgsNetwork leaves without a message.
        /// </summary>
        public void LeaveLobby(EventArgsNetwork args)
        {
            DebugTools.WriteLine("CLC: LeaveLobby", DebugTools.Categories.None, importance: DebugTools.Importance.INFO);

            if (args.Error != 0)
            {
                ShowLobbyErrorMessage(args);
            }

            _netInterface.LeaveLobby();

            _detectedLobbyType = false;
            _matchStarted = false;
            _receivedGameEndSignal = false;
            _simulationComplete = false;
            ResetLocalMatchStartFadeTimer();

            // If the active mod has a path, SessionIO.LoadMod is called again on leaving, before
            // the menu state is restored.
            if (!DataSet.Active.GetModInfo().ModPath.Equals(""))
            {
                DebugTools.Write("Leaving Lobby --> Unloading Mod.",
                                    DebugTools.Categories.CustomLobbyEvents,
                                    importance: DebugTools.Importance.VERBOSE);
                SessionIO.LoadMod("");
            }

            DiscordGameBridge.Use.SetStateMenus();
            
        }


        /// <summary>
        /// Advances the lobby from elapsed time. Every step is skipped while there is no interface
        /// or the lobby id is not valid.
        /// </summary>
        public void Update(float elapsedTime)
        {
            if (_netInterface == null) { return;  }
            if (_netInterface.GetLobbyId().IsValid())
            {
                UpdateLocalTimer(elapsedTime);
                UpdateLocalMatchStartFadeTimer(elapsedTime);
                // In MP_Starting the end-of-match flags are cleared for the coming match. The
                // owner then moves to MP_InProgress once its own fade has finished or the game has
                // already left the shell state; other machines follow through the resulting lobby
                // update.
                if (_model.LobbyInfo.MatchProgress == MatchProgress.MP_Starting)
                {
                    _simulationComplete = false;
                    _receivedGameEndSignal = false;
                    bool areWeDoneFading = CompletedMatchStartFade || (_gameWrapper.GameStateMgr.CurrentState != _gameWrapper.StateShell);
                    if (areWeDoneFading && IsLocalOwner)
                    {
                        ServerSetMatchProgress(MatchProgress.MP_InProgress);
                    }
                }
                else if (_model.LobbyInfo.MatchProgress == MatchProgress.MP_InProgress)
                {
                    UpdateStateInProgress(elapsedTime);
                    // Each machine starts its match after its own fade completes, and
                    // _matchStarted keeps StartMatch from running again on later frames of the
                    // same match.
                    if (!_matchStarted && CompletedMatchStartFade)
                    {
                        if (!_netInterface.IsOnlineGame||_netInterface.GetLobbyId().IsValid())
                            StartMatch();
                    }
                    else if (_simulationComplete && IsLocalOwner)
                    {
                        if (_sessionManager?.Session?.Results != null)
                        {
                            DebugTools.WriteLine("Simulation Complete", DebugTools.Categories.None, importance: DebugTools.Importance.INFO);
                            OnGameEnd(this, new EventArgsGameEnded { winner = _sessionManager.Session.Results.WinningTeam });
                            _netInterface.SignalGameEnd(_sessionManager.Session.Results.WinningTeam);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Whole units for display: the value is rounded to the nearest integer and clamped at
        /// zero, so 3.6 shows as 4 and a grace-period value such as -2.2 shows as 0.
        /// </summary>
        public int GetLocalTimer()
        {
            return Math.Max(0, (int)Math.Round(_localActiveTimer));
        }

        /// <summary>
        /// Counts the phase timer down and fires OnTimerComplete once, on the step that crosses
        /// zero; the timerWas &gt; 0 test stops it firing again while the value stays negative.
        /// Example with TIMER_CHOOSE_DECKS: after 45 units the deck phase times out, and after 55
        /// the timer crosses -RANKED_LOBBY_TIMEOUT and the lobby is left.
        /// </summary>
        private void UpdateLocalTimer(float elapsedTime)
        {
            if (_model.IsTimerEnabled())
            {
                float timerWas = _localActiveTimer;
                if (_model.LobbyInfo.MatchProgress == MatchProgress.MP_ChoosingCommander)
                {
                    _localActiveTimer -= elapsedTime;
                    if (timerWas > 0 && _localActiveTimer <= 0)
                    {
                        OnTimerComplete();
                    }
                }
                else if (_model.LobbyInfo.MatchProgress == MatchProgress.MP_ChoosingDecks)
                {
                    _localActiveTimer -= elapsedTime;
                    if (timerWas > 0 && _localActiveTimer <= 0)
                    {
                        OnTimerComplete();
                    }
                }

                // The grace check also fires only on the crossing step. It leaves with Error 1 so
                // that LeaveLobby shows the localized took-too-long message, and a ranked lobby
                // records a draw first.
                if (timerWas > -RANKED_LOBBY_TIMEOUT && _localActiveTimer <= -RANKED_LOBBY_TIMEOUT)
                {
                    DebugTools.Warn(DebugTools.Categories.None)?.Emit("Lobby Timed Out!");
                    EventArgsNetwork networkArgs = new EventArgsNetwork
                    {
                        Error = 1,
                        ErrorString = Localization.Get(LocString.CL_ArenaOpponentTookTooLongToReadyUp)
                    };
                    if (_model.IsRankedLobby())
                    {
                        MatchmakingStats.Use.RecordDraw(true);
                    }
                    LeaveLobby(networkArgs);
                }
            }
        }

        /// <summary>
        /// Counts the fade down only while _fading is set. With FADE_TIME 1.25 and steps of 0.5 it
        /// reaches -0.25 on the third step, which resets the timer, stops fading and sets
        /// CompletedMatchStartFade. That flag stays true until StartMatch, OnGameEnd,
        /// OnLobbyEntered or OnLobbyLeft clears it.
        /// </summary>
        private void UpdateLocalMatchStartFadeTimer(float elapsedTime)
        {
            if (_fading)
            {
                _fadeTimer -= elapsedTime;
                if (_fadeTimer <= 0f)
                {
                    ResetLocalMatchStartFadeTimer();
                    CompletedMatchStartFade = true;
                }
            }
        }

        /// <summary>
        /// Restores the full fade length and stops fading, but leaves CompletedMatchStartFade
        /// unchanged; RequestMatchStart calls it before setting _fading again.
        /// </summary>
        public void ResetLocalMatchStartFadeTimer()
        {
            _fadeTimer = FADE_TIME;
            _fading = false;
            Console.WriteLine("ResetLocalMatchStartFadeTimer");
        }

        #region State Control
        /// <summary>
        /// Runs when a phase countdown reaches zero and acts only for the first local player.
        /// Outside a valid lobby it does nothing; with no local player it leaves the lobby with a
        /// generic error.
        /// </summary>
        private void OnTimerComplete()
        {
            if (!_netInterface.GetLobbyId().IsValid()) { return; }

            PlayerInfo info = _model.GetFirstLocalPlayer();
            if (info == null) //IMPORTANT: If we don't return here, ServerSetPlayerState can change on us when we have local players!
            {
                DebugTools.Warn(DebugTools.Categories.None)?.Emit("OnTimerComplete called, but _model.GetFirstLocalPlayer() was null!");
                EventArgsNetwork timeoutArgs = new EventArgsNetwork { Error = 1, ErrorString = "An error occurred" };
                LeaveLobby(timeoutArgs);
                return;
            }

            // Commander phase: if player slots are still open when time runs out, the lobby is
            // abandoned with the took-too-long-to-join message, recording a draw for ranked.
            // Otherwise the local player asks to move on to deck choice.
            if (_model.LobbyInfo.MatchProgress == MatchProgress.MP_ChoosingCommander)
            {
                if (_model.PlayerSlotsAvailable())
                {
                    EventArgsNetwork timeoutArgs = new EventArgsNetwork {Error = 1, ErrorString = Localization.Get(LocString.CL_ArenaOpponentTookTooLongToJoin)};
                    if (_model.IsRankedLobby())
                    {
                        MatchmakingStats.Use.RecordDraw(true);
                    }
                    LeaveLobby(timeoutArgs);
                    return;
                }
                // This is a request: the owner applies it through OnPlayerRequest and
                // ServerSetPlayerState, which may also pick a random faction for a player still at
                // faction -1.
                _netInterface.RequestSetPlayerData(info.Id, LobbyHashKeys.PLAYER_STATE, PlayerLobbyState.ChoosingDeck);
            }
            else if (_model.LobbyInfo.MatchProgress == MatchProgress.MP_ChoosingDecks)
            {
                // Deck phase: the local player is marked ready and any unfilled deck slots are
                // filled with random cards; both go out as requests to the owner.
                _netInterface.RequestSetPlayerData(info.Id, LobbyHashKeys.PLAYER_STATE, PlayerLobbyState.Ready);
                FillEmptyDeckSlotsFor(info);
            }
        }

        private void UpdateStateInProgress(float elapsedTime)
        {
        }
        #endregion

        /// <summary>
        /// Tops the player's deck up to the world's DeckSize with random, distinct cards.
        /// Candidates are the valid deck items not already in the deck, and each pick is removed
        /// from the candidate list, so no card is added twice; for example, DeckSize 8 with 5 cards
        /// chosen draws three. Cards are added to the PlayerInfo's deck in place, and the whole
        /// deck is then sent with RequestSetDeck.
        /// </summary>
        private void FillEmptyDeckSlotsFor(PlayerInfo p)
        {
            List<StructureData> fullStructureList = StructureData.GetValidDeckItems();
            Random rand = new Random(GameUtils.NextRandomSeedInt());

            if (p.Deck.Cards.Count != _model.LobbyInfo.WorldDescription.DeckSize)
            {
                IEnumerable<StructureData> notInDeck = fullStructureList.Where(x => !p.Deck.ContainsCard(x));
                List<StructureData> randomStructures = notInDeck.ToList();
                while (p.Deck.Count != _model.LobbyInfo.WorldDescription.DeckSize)
                {
                    // rand.Next() never returns a negative number, so with at least one candidate
                    // the remainder is an index from 0 to Count - 1.
                    int structureIndex = Math.Max(0, rand.Next() % randomStructures.Count);
                    p.Deck.AddCard(randomStructures[structureIndex]);
                    randomStructures.RemoveAt(structureIndex);
                }
                RequestSetDeck(p.Id, p.Deck);
            }
        }

        #region Adding Players

        /// <summary>
        /// Registers a local user in the party and, when possible, in the lobby. The net id uses
        /// the user's online or offline handle, depending on the match type.
        /// </summary>
        public void AddLocalPlayer(User user)
        {
            DebugTools.Write("GA_Log: CustomLobbyController.AddLocalPlayer(user = {0}) called",
                                    user,
                                    DebugTools.Categories.CustomLobbyEvents,
                                    DebugTools.Importance.VERBOSE);
            DebugTools.Write("CustomLobbyController.AddLocalPlayer(); user={0} - begin",
                                user,
                                DebugTools.Categories.CustomLobbyEvents,
                                DebugTools.Importance.VERBOSE);
            NetPlayerId nid;
            if (IsOnlineMatch)
            {
                nid = NetPlayerId.Online(user.OnlineHandle);
            }
            else
            {
                nid = NetPlayerId.Offline(user.OfflineHandle);
            }
            DebugTools.Write("GA_Log:     nid = {0}",
                                nid,
                                DebugTools.Categories.CustomLobbyEvents,
                                DebugTools.Importance.VERBOSE);

            int localPlayerIndex;
            // A user who is already a party member keeps their own PlayerIndex as slot; anyone
            // else gets PLAYER_IN_CHARGE_NETWORK_GAMEPAD.
            if (Party.Active.Members.Any(m => m.Id.NetId == nid))
            {
                localPlayerIndex = (int)user.PlayerIndex;
            }
            else
            {
                localPlayerIndex = PlayerId.PLAYER_IN_CHARGE_NETWORK_GAMEPAD;
            }

            PlayerId pid = PlayerId.PlayerEx(nid, user.Name, localPlayerIndex);
            DebugTools.Write("GA_Log:     pid = {0}",
                                pid,
                                DebugTools.Categories.CustomLobbyEvents,
                                DebugTools.Importance.VERBOSE);
            DebugTools.Write("GA_Log:     slot = {0}",
                                localPlayerIndex,
                                DebugTools.Categories.CustomLobbyEvents,
                                DebugTools.Importance.VERBOSE);
            DebugTools.Write("GA_Log:     IsOnlineMatch = {0}",
                                IsOnlineMatch,
                                DebugTools.Categories.CustomLobbyEvents,
                                DebugTools.Importance.VERBOSE);

            // Online, a user who was not already in the party is only queued as pending; AddPlayer
            // promotes the member and sends RequestAddLocalPlayer once the lobby reports that
            // player id. Offline, or for known party members, the member is added and the lobby
            // request goes out at once.
            if (localPlayerIndex == PlayerId.PLAYER_IN_CHARGE_NETWORK_GAMEPAD && IsOnlineMatch)
            {
                Party.Member pendingPartyMember = new Party.Member(pid, (int)user.PlayerIndex, true);
                Party.Active.AddPending(pendingPartyMember);
            }
            else
            {
                Party.Member partyMember = new Party.Member(pid, (int)user.PlayerIndex, true);
                Party.Active.Add(partyMember);
                RequestAddLocalPlayer(pid);
            }
        }

        /// <summary>
        /// Lets a local player leave. Unknown ids and non-local players are logged and ignored.
        /// </summary>
        public void LocalPlayerRequestedToLeave(PlayerId pid)
        {
            PlayerInfo playerInfo = _model.GetPlayerInfo(pid);
            if (playerInfo == null)
            {
                DebugTools.Error(DebugTools.Categories.CustomLobbyEvents)?.Emit(
                    "LocalPlayerRequestedToLeave() pid={0}; returning because GetPlayerInfo returned null.",
                    pid.ToDebugString());
                return;
            }

            if (playerInfo.NetworkType != NetworkTypes.Local)
            {
                DebugTools.Error(DebugTools.Categories.CustomLobbyEvents)?.Emit(
                    "LocalPlayerRequestedToLeave() pid={0}; returning because is not a local player.",
                    pid.ToDebugString());
                return;
            }

            // The primary local player cannot leave alone, because that takes the whole machine
            // out of the lobby; a secondary player is removed on its own.
            bool isPrimaryLocalPlayerLeaving = !playerInfo.IsSecondary;
            if (isPrimaryLocalPlayerLeaving)
            {
                DebugTools.Info(DebugTools.Categories.CustomLobbyEvents)?.Emit(
                    "LocalPlayerRequestedToLeave() pid={0}; primary local player is leaving, leaving entire lobby.",
                    pid.ToDebugString());
                // Primary player is requesting to leave -> leave lobby (triggers callbacks which handle the cleanup.
                EventArgsNetwork eventargs = new EventArgsNetwork();
                LeaveLobby(eventargs);
            }
            else
            {
                DebugTools.Info(DebugTools.Categories.CustomLobbyEvents)?.Emit(
                    "LocalPlayerRequestedToLeave() pid={0}; secondary local player is leaving.",
                    pid.ToDebugString());
                // Non primary local players.

                // IsOnlineGame may be false even in a party mode match, see
                // SteamLobby.MatchmakingLobbyDataUpdate();
                // It is only set after the Lobby is successfully entered.
                bool isOnlineGame = Singleton<LobbyManager>.Use.ActiveLobby.IsOnlineGame;
                if (!isOnlineGame)
                {
                    DebugTools.Verbose(DebugTools.Categories.CustomLobbyEvents)?.Emit(
                        "Current lobby is NOT online."
                        );
                    // Always true for offline, only for the first user in an online match.
                    RemoveLocalPlayer(pid);
                }
                else
                {
                    DebugTools.Verbose(DebugTools.Categories.CustomLobbyEvents)?.Emit(
                        "Current lobby IS online."
                        );
                    // Always true for online.
                    RemoveLocalPlayer(pid);
                }
            }
        }


        public void RemoveLocalPlayer(PlayerId id)
        {
            DebugTools.Verbose(DebugTools.Categories.CustomLobbyEvents)?.Emit(
                "CustomLobbyController.RemoveLocalPlayer; id={0}, has been called.",
                id.ToDebugString());
            // Remove the NetPlayerId from the lobby.
            RequestRemovePlayer(id);
            // Now clean up the party manager; this causes the player instances to go stale.
            Party.Active.Remove(id);
        }
        #endregion

        public void SendChatMessage(int gamepadIndex, string message)
        {
            _netInterface.SendChatMessage(gamepadIndex, message, false);
        }

        /// <summary>
        /// Owner only. Each bot is removed by a PLAYER_EXISTS false request rather than by editing
        /// the model directly.
        /// </summary>
        public void RemoveAllBots()
        {
            if (!IsLocalOwner) { return; }

            for (int i = _model.LobbyInfo.Players.Count - 1; i >= 0; i--)
            {
                if (_model.LobbyInfo.Players[i].NetworkType == NetworkTypes.Bot)
                {
                    RequestRemovePlayer(_model.LobbyInfo.Players[i].Id);
                }
            }
        }

        public void AddBot(int faction, int team, int personality, LobbyPlayerSlot playerSlot)
        {
            _netInterface.AddBot(faction, team, personality, playerSlot);
        }

        /// <summary>
        /// Owner only. Bots among the non-spectators are removed, and every other non-spectator is
        /// sent back to ChoosingCommander and team 0. The state change still has to pass the
        /// model's IsValidStateChange check in RequestSetPlayerState.
        /// </summary>
        public void RequestResetPlayers()
        {
            if (!IsLocalOwner) { return; }

            List<PlayerInfo> nonSpectators = _model.GetNonSpectators();
            foreach (PlayerInfo player in nonSpectators)
            {
                if (player.NetworkType == NetworkTypes.Bot)
                {
                    RequestRemovePlayer(player.Id);
                    continue;
                }

                RequestSetPlayerState(player.Id, PlayerLobbyState.ChoosingCommander);
                RequestSetTeam(player.Id, 0);
            }
        }

        public void InviteFriend()
        {
            _netInterface.InviteFriend();
        }

        /// <summary>
        /// Ignored without notice when the interface does not support private lobbies.
        /// </summary>
        public void SetAccessibility(MatchAccessibility accessibility)
        {
            if (!_netInterface.SupportsPrivateLobbies) { return; }

            _netInterface.SetAccessibility(accessibility);
        }

        /// <summary>
        /// Owner only. Sends all world settings in one RequestSetData batch; unlike ServerSetWorld,
        /// it neither writes the model nor unreadies players. SHOW_WORLD_IN_UI is forced true for
        /// any world that is not random, so only a random world can be hidden. A world with a mod
        /// first sends that mod through RequestSetMod.
        /// </summary>
        public void RequestSetWorld(SessionDescription world, string seed, bool showMapInUi)
        {
            if (!IsLocalOwner) { return; }

            List<KeyValuePair<LobbyHashKeys, object>> argList = new List<KeyValuePair<LobbyHashKeys, object>>
            {
                new KeyValuePair<LobbyHashKeys, object>(LobbyHashKeys.SHOW_WORLD_IN_UI, showMapInUi || world.Source != SessionDescription.SessionSource.Random),
                new KeyValuePair<LobbyHashKeys, object>(LobbyHashKeys.WORLD_ID, world.Id),
                new KeyValuePair<LobbyHashKeys, object>(LobbyHashKeys.DECK_SIZE, world.DeckSize),
                new KeyValuePair<LobbyHashKeys, object>(LobbyHashKeys.SESSION_SOURCE, (int)world.Source),
                new KeyValuePair<LobbyHashKeys, object>(LobbyHashKeys.WORLD_RANDOM_SEED, seed),
                new KeyValuePair<LobbyHashKeys, object>(LobbyHashKeys.GAME_TYPE, (int)world.TeamConfig),
            };
            if (world.Mod != null) { RequestSetMod(world.Mod); }

            _netInterface.RequestSetData(argList);
        }

        /// <summary>
        /// Owner only. Offline, the mod is loaded immediately and the view's deck options are
        /// refreshed. Online, only the mod's PublishedId is published as a string, and
        /// OnModelUpdated refreshes deck options when an update carries a changed ModIdentifier.
        /// </summary>
        public void RequestSetMod(ModInfo modInfo)
        {
            if (!IsLocalOwner) { return; }

            if (!IsOnlineMatch)
            {
                SessionIO.LoadMod(modInfo.ModPath);
                _view.UpdateDeckOptions();
            }
            else
            {
                List<KeyValuePair<LobbyHashKeys, object>> argList = new List<KeyValuePair<LobbyHashKeys, object>>
                {
                    new KeyValuePair<LobbyHashKeys, object>(LobbyHashKeys.MOD, modInfo.PublishedId.ToString())
                };

                _netInterface.RequestSetData(argList);
            }
        }

        /// <summary>
        /// A request is dropped without notice when the model judges the transition invalid for
        /// this player.
        /// </summary>
        public void RequestSetPlayerState(PlayerId player, PlayerLobbyState state)
        {
            PlayerInfo info = _model.GetPlayerInfo(player);
            if (_model.IsValidStateChange(info, state))
            {
                _netInterface.RequestSetPlayerData(player, LobbyHashKeys.PLAYER_STATE, state);
            }
        }

        /// <summary>
        /// With no free player slot, a request to become a player turns into spectating and the
        /// user is told why. Any player who ends up a spectator is also sent back to
        /// ChoosingCommander.
        /// </summary>
        public void RequestSetPlayerType(PlayerId player, PlayerType type)
        {
            if (type == PlayerType.Player && !_model.PlayerSlotsAvailable())
            {
                //Can't be a player without a valid slot :(
                _view.DisplayLobbyMessage(Localization.Get(LocString.CL_NoPlayerSlotsAvailableErrorMessage));
                type = PlayerType.Spectator;
            }

            _netInterface.RequestSetPlayerData(player, LobbyHashKeys.PLAYER_TYPE, type);

            if (type == PlayerType.Spectator)
            {
                RequestSetPlayerState(player, PlayerLobbyState.ChoosingCommander);
            }
        }

        /// <summary>
        /// Thin request wrappers, each sending one player key to the owner. OnPlayerRequest applies
        /// faction, team, state, flag, personality and deck only while progress is at most
        /// MP_ChoosingDecks, and ServerSetFaction and ServerSetTeam add refusals of their own.
        /// </summary>
        public void RequestSetFaction(PlayerId player, int faction)
        {
            _netInterface.RequestSetPlayerData(player, LobbyHashKeys.FACTION, faction);
        }

        public void RequestSetTeam(PlayerId player, int team)
        {
            _netInterface.RequestSetPlayerData(player, LobbyHashKeys.PLAYER_TEAM, team);
        }

        public void RequestSetFlag(PlayerId player, int flag)
        {
            _netInterface.RequestSetPlayerData(player, LobbyHashKeys.FLAG, flag);
        }

        public void RequestSetPlatform(PlayerId player, int p)
        {
            _netInterface.RequestSetPlayerData(player, LobbyHashKeys.PLATFORM, p);
        }

        public void RequestSetPersonality(PlayerId id, int personality)
        {
            _netInterface.RequestSetPlayerData(id, LobbyHashKeys.PERSONALITY, personality);
        }

        /// <summary>
        /// The deck is sent in the form that LobbyInterface.ConvertToArgs produces.
        /// </summary>
        public void RequestSetDeck(PlayerId player, DeckData deck)
        {
            _netInterface.RequestSetPlayerData(player, LobbyHashKeys.PLAYER_DECK, LobbyInterface.ConvertToArgs(deck));
        }

        /// <summary>
        /// Starts only this machine's fade; Update does the rest once CompletedMatchStartFade is
        /// set.
        /// </summary>
        public void RequestMatchStart()
        {
            ResetLocalMatchStartFadeTimer();
            _fading = true;
            Console.WriteLine("RequestMatchStart");
        }

        /// <summary>
        /// Removal is expressed as PLAYER_EXISTS false on the player's data, not as a separate
        /// message.
        /// </summary>
        private void RequestRemovePlayer(PlayerId id)
        {
            DebugTools.Info(DebugTools.Categories.CustomLobbyEvents)?.Emit(
                            "CustomLobbyController.RequestRemovePlayer(); id={0}",
                            id.ToDebugString());
            _netInterface.RequestSetPlayerData(id, new List<KeyValuePair<LobbyHashKeys, object>>
                {
                    new KeyValuePair<LobbyHashKeys, object>(LobbyHashKeys.PLAYER_EXISTS, false)
                }
            );
        }

        /// <summary>
        /// Asks for a full player entry in one batch: exists flag, next free slot, Player type,
        /// next available faction, team, flag from the options, and platform. Without team
        /// selection the team follows the faction, so faction 2 gives team 2; with team selection
        /// everyone starts on team 0.
        /// </summary>
        private void RequestAddLocalPlayer(PlayerId player)
        {
            int faction = _model.GetNextAvailableFaction(-1);
            int playerSlot = (int)_model.GetNextAvailablePlayerSlot();
            var vars = new List<KeyValuePair<LobbyHashKeys, object>>();
            vars.Add(new KeyValuePair<LobbyHashKeys, object>(LobbyHashKeys.PLAYER_EXISTS, true));
            vars.Add(new KeyValuePair<LobbyHashKeys, object>(LobbyHashKeys.PLAYER_SLOT, playerSlot));
            vars.Add(new KeyValuePair<LobbyHashKeys, object>(LobbyHashKeys.PLAYER_TYPE, PlayerType.Player));
            vars.Add(new KeyValuePair<LobbyHashKeys, object>(LobbyHashKeys.FACTION, faction));
            vars.Add(new KeyValuePair<LobbyHashKeys, object>(LobbyHashKeys.PLAYER_TEAM, _model.GetTeamSelectionRequired() ? 0 : faction));
            vars.Add(new KeyValuePair<LobbyHashKeys, object>(LobbyHashKeys.FLAG, FlagData.GetIndex(OptionsData.Active.Other.ActiveFlag.Data)));
            vars.Add(new KeyValuePair<LobbyHashKeys, object>(LobbyHashKeys.PLATFORM, (int)Player.GetPlatform()));
                
            _netInterface.RequestSetPlayerData(player, vars);
        }

        #region Network Events
        /// <summary>
        /// A creation error is logged and leads to LeaveLobby, which shows it. Success is only
        /// logged, since lobby setup runs in OnLobbyEntered.
        /// </summary>
        private void OnLobbyCreated(object sender, EventArgsLobbyCreated e)
        {
            if (e.Error != 0)
            {
                DebugTools.Write("Custom Lobby: error occured trying to create lobby; error={0}, msg=\"{1}\"",
                                    e.Error, e.ErrorString,
                                    DebugTools.Categories.CustomLobbyEvents,
                                    DebugTools.Importance.ERROR);
                LeaveLobby(e);
                return;
            }

            DebugTools.Write("Custom Lobby: Lobby created successfully: {0}",
                                e.lobbyId.ToString(),
                                DebugTools.Categories.CustomLobbyEvents,
                                DebugTools.Importance.VERBOSE);
        }

        //Handle the current lobby state and add players based on it here
        private void OnLobbyEntered(object sender, EventArgsLobbyEntered e)
        {
            // On an entry error the lobby is left at once and the error is shown.
            if (e.Error != 0)
            {
                DebugTools.Write("Custom Lobby: error occured trying to enter lobby; error={0}, msg=\"{1}\"",
                                    e.Error, e.ErrorString,
                                    DebugTools.Categories.CustomLobbyEvents,
                                    DebugTools.Importance.ERROR);
                LeaveLobby(e);
                return;
            }

            DebugTools.Write("Custom Lobby: Lobby ({0}) entered successfully.",
                                e.LobbyId.Handle,
                                DebugTools.Categories.CustomLobbyEvents,
                                DebugTools.Importance.INFO);

            // The owner gives the lobby a new session seed and publishes the lobby parameters
            // carried by the entry event.
            if (IsLocalOwner)
            {
                ServerSetSessionSeed(GameUtils.NextRandomSeedInt());
                _netInterface.RequestSetData(e.LobbyEnterParams.ToList());
            }
            // Players already in the lobby at entry go through the same AddPlayer path as players
            // who join later.
            foreach (PlayerInfo info in e.InitialLobbyInfo.Players)
            {
                DebugTools.Write("{0}", info,
                                    DebugTools.Categories.CustomLobbyEvents,
                                    DebugTools.Importance.VERBOSE);
                AddPlayer(info);
            }

            DebugTools.WriteDictionary(e.PlayerEnterParams, "CLC:OnLobbyEntered:PlayerEnterParams",
                                        DebugTools.Categories.NetworkInterfaceLayer,
                                        DebugTools.Importance.INFO);

            // Held back until the first model update, which sends it for the primary local player.
            _playerEnterParams = e.PlayerEnterParams.ToList();
            CompletedMatchStartFade = false; //Needed in the "Leave and join back as host" case
        }

        /// <summary>
        /// Handles having left the lobby: calls LobbyStop on the shell state, resets the model,
        /// clears the lobby-type, match and fade flags, and calls SetMenuProgress(0, 0) on the
        /// music manager.
        /// </summary>
        private void OnLobbyLeft(object sender, EventArgsNetwork e)
        {
            DebugTools.Write("Custom Lobby: lobby left; error={0}, errormsg=\"{1}\".",
                                e.Error, e.ErrorString,
                                DebugTools.Categories.CustomLobbyEvents,
                                DebugTools.Importance.INFO);
            _gameWrapper.StateShell.LobbyStop();
            _model.ResetLobby();
            _detectedLobbyType = false;
            _matchStarted = false;
            CompletedMatchStartFade = false;
            Singleton<MusicManager>.Use.SetMenuProgress(0, 0);
        }

        /// <summary>
        /// Players who join go straight to AddPlayer; the log line tolerates a null Info.
        /// </summary>
        private void OnPlayerJoined(object sender, PlayerInfoArgs infoArgs)
        {
            DebugTools.Info(DebugTools.Categories.CustomLobbyEvents)?.Emit(
                            "Custom Lobby: {0} joined",
                            infoArgs.Info?.Id.ToDebugString());
            AddPlayer(infoArgs.Info);
        }

        /// <summary>
        /// Departures go through OnPlayerRemoved with its default setting, which also removes the
        /// player's split-screen companions.
        /// </summary>
        private void OnPlayerLeft(object sender, PlayerIdArgs idArgs)
        {
            DebugTools.Info(DebugTools.Categories.CustomLobbyEvents)?.Emit(
                            "Custom Lobby: {0} left",
                            idArgs.Id.ToDebugString());
            OnPlayerRemoved(idArgs.Id);
        }

        private void OnLobbyDataUpdate(object sender, EventArgsLobbyDataChanged networkUpdateInfo)
        {
            DebugTools.Info(DebugTools.Categories.CustomLobbyEvents)?.Emit("Custom Lobby: lobby data update");
            UpdateLobbyData(networkUpdateInfo);
        }

        public void ShowLobbyErrorMessage(EventArgsNetwork args)
        {
            if (_view != null)
            {
                _view.DisplayLobbyMessage(args.ErrorString);
            }
        }

        /// <summary>
        /// Ends the current match once. It returns if no session is attached or the end was already
        /// handled; otherwise it plays held frames, builds a GameResult from the winning team and
        /// the world's factions, and finally ends the session with that result.
        /// </summary>
        private void OnGameEnd(object sender, EventArgsGameEnded args)
        {
            DebugTools.Info("OnGameEnd 1",DebugTools.Categories.None);
            if (_sessionManager == null || _sessionManager.Session == null || _receivedGameEndSignal)
            {
                return;
            }
            DebugTools.Info("OnGameEnd 2", DebugTools.Categories.None);
            _receivedGameEndSignal = true;
            CompletedMatchStartFade = false;
            // A side that is behind plays on to the end that another side's lockstep reached.
            _sessionManager.PlayHeldFrames();

            GameResult results = new GameResult(args.winner, _sessionManager.Session.World.Factions);
            if (_model.IsRankedLobby())
            {
                // A ranked lobby updates matchmaking stats by the local outcome: a win records the
                // local deck, a loss records a loss, and an observer or any other state records a
                // draw.
                GameResult.WinState state = results.GetLocalWinState();
                DebugTools.Write("OnGameEnd, WinState: {0}", state, DebugTools.Categories.None, DebugTools.Importance.INFO);
                switch (state)
                {
                    case GameResult.WinState.WIN:
                        PlayerInfo playerInfo = _model.GetFirstLocalPlayer();
                        var localPlayerDeck = playerInfo?.Deck;
                        MatchmakingStats.Use.RecordWin(localPlayerDeck, true);
                        break;
                    case GameResult.WinState.LOSE:
                        MatchmakingStats.Use.RecordLoss(true);
                        break;
                    case GameResult.WinState.OBSERVER:
                        DebugTools.Error("Arena match ended with player as an observer.");
                        MatchmakingStats.Use.RecordDraw(true);
                        break;
                    default:
                        MatchmakingStats.Use.RecordDraw(true);
                        break;
                }

                // For a local win the first winner index is taken, and for a loss the first loser
                // index, so winningFaction holds the faction of the local player's side in both
                // cases.
                if (state != GameResult.WinState.OBSERVER)
                {
                    bool isLocalPlayerWinner = state == GameResult.WinState.WIN;
                    List<int> winners = isLocalPlayerWinner ? results.GetWinners() : results.GetLosers();
                    Faction winningFaction = _sessionManager.Session.World.Factions[winners[0]];
                    DiscordBotServicePostMatchEndWebRequest.MatchEndPlayer_t player = new DiscordBotServicePostMatchEndWebRequest.MatchEndPlayer_t();
                    PlayerInfo localPlayerInfo = _model.GetFirstLocalPlayer();
                    player.id = localPlayerInfo.Id.NetId.ToString();
                    player.faction = winningFaction.Data != null ? (int)winningFaction.Data.Faction : 0;
                    player.rank = MatchmakingStats.Use.CurrentStreak;
                    player.name = localPlayerInfo.Id.Name;
                    // The lobby handle is sent as a string, empty when there is no interface; true
                    // marks the ranked broadcast, and the custom branch passes false.
                    DiscordGameBridge.Use.BroadcastMatchEnd((_netInterface?.GetLobbyId().Handle.ToString()) ?? string.Empty, true, ArenaMatchmakingModel.GetTierQualified(MatchmakingStats.Use.CurrentStreak), player, isLocalPlayerWinner, _sessionManager.Session.MatchTime.ToInt());
                }

                // A ranked lobby is left after one match, while a custom lobby is reset for the
                // next one; ResetLobby acts only for the owner.
                LeaveLobby(new EventArgsNetwork());
            }
            else
            {
                GameResult.WinState state = results.GetLocalWinState();

                if (state != GameResult.WinState.OBSERVER)
                {
                    bool isLocalPlayerWinner = state == GameResult.WinState.WIN;
                    List<int> winners = isLocalPlayerWinner ? results.GetWinners() : results.GetLosers();
                    Faction winningFaction = _sessionManager.Session.World.Factions[winners[0]];
                    DiscordBotServicePostMatchEndWebRequest.MatchEndPlayer_t player = new DiscordBotServicePostMatchEndWebRequest.MatchEndPlayer_t();
                    PlayerInfo localPlayerInfo = _model.GetFirstLocalPlayer();
                    player.id = localPlayerInfo.Id.NetId.ToString();
                    player.faction = winningFaction.Data != null ? (int)winningFaction.Data.Faction : 0;
                    player.rank = MatchmakingStats.Use.CurrentStreak;
                    player.name = localPlayerInfo.Id.Name;
                    DiscordGameBridge.Use.BroadcastMatchEnd((_netInterface?.GetLobbyId().Handle.ToString()) ?? string.Empty, false, ArenaMatchmakingModel.GetTierQualified(MatchmakingStats.Use.CurrentStreak), player, isLocalPlayerWinner, _sessionManager.Session.MatchTime.ToInt());
                }

                ResetLobby();
            }

            // Runs after LeaveLobby or ResetLobby, so the session is ended in either branch.
            _sessionManager.Session.EndSession(results);
            DebugTools.Info("OnGameEnd 3", DebugTools.Categories.None);
        }

        /// <summary>
        /// Removes a player everywhere on this machine: from PlayerGroup, Party and the model. A
        /// local player first goes through LocalPlayerRequestedToLeave, which for the primary
        /// player leaves the whole lobby. Ids the model does not know are ignored.
        /// </summary>
        private void OnPlayerRemoved(PlayerId id, bool removeSplitScreenPlayers = true)
        {
            PlayerInfo playerInfo = _model.GetPlayerInfo(id);
            Console.WriteLine("CustomLobbyController.OnPlayerRemoved(); pid={0}, removeSplitScreenPlayers={1}, playerinfoNull?={2}",
                                id.ToDebugString(), removeSplitScreenPlayers, playerInfo == null);
            if (playerInfo == null) { return; }

            if (playerInfo.NetworkType == NetworkTypes.Local)
            {
                LocalPlayerRequestedToLeave(id);
            }

            // Captured before the model entry is removed. Only a player, not a spectator, triggers
            // the phase and joinability changes below.
            bool playerLeft = playerInfo.PlayerType == PlayerType.Player;
            Player p = PlayerGroup.Active.Players.Find(x => x.Identity == id);

            if (p != null)
            {
                PlayerGroup.Active.Remove(p);
            }

            Party.Active.Remove(id);
            _model.RemovePlayer(id);

            // Split-screen companions share the NetId and differ by Slot. For example, removing
            // slot 0 of a machine that also has slot 1 removes slot 1 too; the recursive call
            // passes false, so it does not search again.
            if (removeSplitScreenPlayers)
            {
                List<PlayerInfo> matchingSplitScreenPlayerInfos =
                    _model.LobbyInfo.Players.FindAll(x => x.Id.NetId.Equals(id.NetId) && x.Id.Slot != id.Slot);

                foreach (PlayerInfo p2 in matchingSplitScreenPlayerInfos)
                {
                    OnPlayerRemoved(p2.Id, false);
                }
            }

            // Owner-side cleanup: the id is marked Pending with no slot. A player leaving during
            // deck choice sends everyone back to commander choice, and one leaving during
            // MP_Starting or MP_InProgress closes the lobby to joiners.
            if (IsLocalOwner)
            {
                _netInterface.SetPlayerData(id, LobbyHashKeys.PLAYER_TYPE, PlayerType.Pending);
                _netInterface.SetPlayerData(id, LobbyHashKeys.PLAYER_SLOT, LobbyPlayerSlot.None);
                if (_model.LobbyInfo.MatchProgress == MatchProgress.MP_ChoosingDecks & playerLeft)
                {
                    ServerSetMatchProgress(MatchProgress.MP_ChoosingCommander);
                }
                else if (_model.LobbyInfo.MatchProgress == MatchProgress.MP_Starting
                            || _model.LobbyInfo.MatchProgress == MatchProgress.MP_InProgress)
                {
                    if (playerLeft)
                    {
                        _netInterface.SetJoinable(false);
                    }
                }

                // Secondary players also get a PLAYER_EXISTS false request.
                if (playerInfo.IsSecondary)
                {
                    RequestRemovePlayer(playerInfo.Id);
                }

                // The lobby name is rebuilt from the platform and the primary local player, and
                // the free slot count is republished only when it differs.
                ServerSetLobbyName(LobbyManager.GetLobbyName(Player.GetPlatform(), Party.PrimaryLocalPlayer));

                int numSlots = _model.GetNumPlayerSlotsAvailable();
                if (numSlots != _model.LobbyInfo.PlayerSlotsAvailable)
                {
                    _netInterface.SetData(LobbyHashKeys.PLAYER_SLOTS_AVAILABLE, numSlots);
                }
            }
        }

        /// <summary>
        /// Leaves the network lobby before calling OnGameEnd, passing the WinState value as the
        /// winner field.
        /// </summary>
        public void EndMatchLocally(GameResult.WinState winState)
        {
            DebugTools.WriteLine(string.Format("End Match Locally {0}", winState.ToString()),
                                DebugTools.Categories.None,
                                importance: DebugTools.Importance.INFO
                                );
            _netInterface.LeaveLobby(); //Causes all session managers to be cleared.
            OnGameEnd(this, new EventArgsGameEnded { winner = (int)winState });
        }

        /// <summary>
        /// Tells the other machines who won and marks the simulation complete. Any machine may send
        /// the signal, but only the owner also runs OnGameEnd here; with _simulationComplete set,
        /// the owner's Update keeps reporting the session results too.
        /// </summary>
        public void EndMatchAndAlertRemotePlayers(int winningTeam)
        {
            DebugTools.WriteLine("EndMatchAndAlertRemotePlayers",
                                    DebugTools.Categories.None,
                                    importance: DebugTools.Importance.INFO);
            if (_netInterface != null)
            {
                // The inputs queued this frame go out first, so a side that hears of the end holds them.
                GameClient.Use.SendMsgQueue();
                _netInterface.SignalGameEnd(winningTeam);
                if (IsLocalOwner)
                {
                    OnGameEnd(this, new EventArgsGameEnded { winner = winningTeam });
                }
            }
            _simulationComplete = true;
        }
        #endregion

        #region Update State
        /// <summary>
        /// Adds a player reported by the lobby to the model and creates its Player object, choosing
        /// a slot first. The non-spectator count is taken before this player is added. On a 4-slot
        /// map: with 2 players it gets the next free slot, with 4 neither test holds and it gets
        /// None, and with 5 it gets the next free slot again.
        /// </summary>
        private void AddPlayer(PlayerInfo info)
        {
            DebugTools.Write("GA_Log: CustomLobbyController.AddPlayer(info = {0}) called",
                                info,
                                DebugTools.Categories.CustomLobbyEvents,
                                DebugTools.Importance.VERBOSE);
            int totalPlayers = _model.GetNonSpectators().Count;

            if (info.PlayerType != PlayerType.Player)
            {
                info.PlayerSlot = LobbyPlayerSlot.None;
            }
            else if (totalPlayers < 4 ||
                        totalPlayers > _model.LobbyInfo.WorldDescription.NumMapSlots())
            {
                info.PlayerSlot = _model.GetNextAvailablePlayerSlot();
            }
            else
            {
                info.PlayerSlot = LobbyPlayerSlot.None;
            }

            _model.AddPlayer(info);

            // Every network type except Remote is created as local, and every player type except
            // Player is created as an observer.
            Player player = Player.Create(
                                info.Id, //NetId and device id are the same for local multiplayer
                                info.NetworkType != NetworkTypes.Remote, //Remote really means "Handle as if remote"
                                info.Platform,
                                info.Faction,
                                info.Flag,
                                null, //armyVariant
                                0, //champKills
                                info.PlayerType != PlayerType.Player,
                                info.NetworkType == NetworkTypes.Bot);

            // Is this PlayerID one of the pending users?
            Party.Member pendingMatchingMember = Party.Active.Pending.Find(m => m.Id == info.Id);
            bool isPendingUser = pendingMatchingMember != null;

            // Look up the PID of what this user should be;
            bool wasCreatedAsPendingUser = false;
            // A local player other than the active platform user is expected to have been queued
            // as pending in AddLocalPlayer.
            if (info.NetworkType == NetworkTypes.Local)
            {
                User user = PlatformManager.Use.GetLocalUser(info.Id.NetId, false);
                if (user != PlatformManager.Use.GetActiveUser())
                {
                    // In Offline, we emit a new PID with the same NetID.
                    // In Online, we emit a PID with local/pending=true semantics.
                    // When we leave back to the menu, remove these silly PIDs from Party.
                    wasCreatedAsPendingUser = true;

                    // We create Member/Device instances for the machine login, which is a lie.
                    // We should instead be adding Member/Devices from the platform UserList (which contains correct instances).
                }
            }
                // Log this user state.
                DebugTools.Importance importance = DebugTools.Importance.INFO;
                // A mismatch between that expectation and the pending list only raises the log
                // level to ERROR; behaviour does not change.
                if (wasCreatedAsPendingUser != isPendingUser)
                {
                    importance = DebugTools.Importance.ERROR;
                }

                string madeAPendingUser = wasCreatedAsPendingUser ? "expected=yes" : "expected=no";
                string wasPendingUser = isPendingUser ? "was_pending=yes" : "was_pending=no";
                DebugTools.Write("CustomLobbyController.AddPlayer(); info.Id={0}, info.NetworkType={1}, {2}, {3}",
                    info.Id.ToDebugString(), info.NetworkType, madeAPendingUser, wasPendingUser, DebugTools.Categories.CustomLobbyEvents, importance);

                // A pending member is promoted once the lobby reports its id: every pending entry
                // with that id is dropped, the member joins the party, and its lobby entry is
                // requested.
                if (pendingMatchingMember != null)
                {
                // Remove all members from the pending list matching this player.
                Party.Active.Pending.RemoveAll(m => m.Id == info.Id);
                    Party.Active.Add(pendingMatchingMember);
                    RequestAddLocalPlayer(info.Id);
                }
        }

        /// <summary>
        /// Validates the incoming lobby game state, then notifies the model and view the state has changed and they
        /// need to update. If this user is the lobby owner, will dispatch the same validation info via steam network.
        /// </summary>
        /// <param name="networkUpdateInfo"> Struct containing new and old lobby information </param>
        private void UpdateLobbyData(EventArgsLobbyDataChanged networkUpdateInfo)
        {
            // The network's OldInfo is kept while NewInfo is replaced by the validated snapshot,
            // and the model takes that snapshot before OnModelUpdated compares old and new.
            LobbyInfo validInfo = ValidateUpdateInfo(networkUpdateInfo.NewInfo);

            _model.UpdateLobbyInfo(validInfo);
            EventArgsLobbyDataChanged info = new EventArgsLobbyDataChanged
            {
                OldInfo = networkUpdateInfo.OldInfo,
                NewInfo = validInfo
            };
            OnModelUpdated(info);
        }

        /// <summary>
        /// Reconciles this machine with a validated snapshot: it sends held enter parameters,
        /// detects the lobby type once, adds and removes players, applies phase changes, lets the
        /// owner advance the phase, and reacts to mod and workshop world changes.
        /// </summary>
        private void OnModelUpdated(EventArgsLobbyDataChanged networkUpdateInfo)
        {
            LobbyInfo newInfo = networkUpdateInfo.NewInfo;
            LobbyInfo oldInfo = networkUpdateInfo.OldInfo;

            if (_playerEnterParams != null)
            {
                _netInterface.RequestSetPlayerData(Party.PrimaryLocalPlayer, _playerEnterParams);
                _playerEnterParams = null;
            }

            // The first Custom snapshot calls LobbyStart on the shell state, and the owner sets
            // MP_ChoosingCommander; a Ranked snapshot is only marked as detected.
            if (!_detectedLobbyType && newInfo.LobbyType == LobbyType.Custom)
            {
                if (IsLocalOwner)
                {
                    ServerSetMatchProgress(MatchProgress.MP_ChoosingCommander);
                }
                _gameWrapper.StateShell.LobbyStart(_netInterface);
                _detectedLobbyType = true;
            }
            else if (!_detectedLobbyType && newInfo.LobbyType == LobbyType.Ranked)
            {
                _detectedLobbyType = true;
            }

            if (_matchStarted)
            {
                if (newInfo.MatchProgress < MatchProgress.MP_Starting)
                {
                    //The flag seems to be set to false too early, so guard against rejoining if
                    //the match has already been completed
                    DebugTools.Info("CLC: Resetting match start flag. Match was completed.",
                        DebugTools.Categories.None);
                    _matchStarted = false;
                }
            }

            //Spawn any new people
            var newPlayers = new List<PlayerInfo>();
            // In an online match, primary non-bot players are skipped because OnPlayerJoined and
            // OnPlayerLeft handle them; only secondary players and bots are reconciled here.
            // Offline, every player is compared by id.
            foreach (PlayerInfo player in newInfo.Players)
            {
                if (IsOnlineMatch && !player.IsSecondary && player.NetworkType != NetworkTypes.Bot) { continue; }
                if (!_model.LobbyInfo.Players.Exists(p => p.Id == player.Id))
                {
                    newPlayers.Add(player);
                }
            }

            Console.WriteLine("Found {0} players added.", newPlayers.Count);
            foreach (PlayerInfo p in newPlayers)
            {
                AddPlayer(p);
            }

            //Despawn any removed people
            var removedPlayers = new List<PlayerId>();
            foreach (PlayerInfo player in _model.LobbyInfo.Players)
            {
                if (IsOnlineMatch && !player.IsSecondary && player.NetworkType != NetworkTypes.Bot) { continue; }
                if (!newInfo.Players.Exists(p => p.Id == player.Id))
                {
                    removedPlayers.Add(player.Id);
                }
            }

            Console.WriteLine("Found {0} players removed.", removedPlayers.Count);
            foreach (PlayerId p in removedPlayers)
            {
                OnPlayerRemoved(p, false); //removeSplitScreenPlayers is handled by the networking layer
            }

            // Timers reset only when MatchProgress differs between the old and new snapshots.
            ChangeLobbyState(networkUpdateInfo.OldInfo, newInfo);

            // The owner re-runs the phase rules against the updated model and republishes the free
            // slot count only when it changed.
            if (IsLocalOwner)
            {
                UpdateLobbyState();
                int numSlots = _model.GetNumPlayerSlotsAvailable();
                if (numSlots != _model.LobbyInfo.PlayerSlotsAvailable)
                {
                    _netInterface.SetData(LobbyHashKeys.PLAYER_SLOTS_AVAILABLE, numSlots);
                }
            }

            if (_sessionManager != null)
            {
                _sessionManager.SetTotalMatchTime(newInfo.MatchTime);
            }

            // Deck options are refreshed when a mod identifier appears or differs from the
            // previous one; a cleared identifier refreshes nothing.
            if (_view != null && newInfo.ModIdentifier != null && newInfo.ModIdentifier != oldInfo.ModIdentifier)
            {
                if (oldInfo.ModIdentifier == null)
                {
                    _view.UpdateDeckOptions();
                }
                else if (!newInfo.ModIdentifier.Equals(oldInfo.ModIdentifier))
                {
                    _view.UpdateDeckOptions();
                }
            }

            // A workshop world is loaded when there was no previous world or its id changed, and
            // the view is then told the model changed.
            if (newInfo.WorldDescription != null && newInfo.WorldDescription.Source == SessionDescription.SessionSource.Worskhop)
            {
                if (oldInfo.WorldDescription == null || (newInfo.WorldDescription.Source == SessionDescription.SessionSource.Worskhop && newInfo.WorldDescription.Id != oldInfo.WorldDescription.Id))
                {
                    SessionIO.LoadWorkshop(newInfo.WorldDescription.Id, GameRules.Usage.Game, false);
                    _view.OnModelChanged(this, null);
                }
            }
        }

        /// <summary>
        /// Revalidates the lobby information; one issue that can arise is that more local players are in the lobby than
        /// the capacity (4) allows for, so we need to despawn them (the primary is exclusive so no revalidation needs to be
        /// done on it)
        /// </summary>
        /// <param name="lobbyInfo"> The updated lobby information </param>
        /// <returns></returns>
        private LobbyInfo ValidateUpdateInfo(LobbyInfo lobbyInfo)
        {
            DebugTools.Info(DebugTools.Categories.CustomLobbyEvents)?.Emit(
                            "CustomLobbyController.ValidateUpdateInfo called.");
            // The checks below run on a separate model built from the incoming info, and that
            // model's LobbyInfo is returned; nothing here writes the controller's own model.
            var model = CustomLobbyModel.CreateFromLobbyInfo(lobbyInfo);

            // Where the interface does not allow backing out of deck selection, every player in a
            // deck-phase snapshot is forced to ChoosingDeck.
            if (lobbyInfo.MatchProgress == MatchProgress.MP_ChoosingDecks && !CanBackOutOfDeckSelection)
            {
                foreach (PlayerInfo info in lobbyInfo.Players)
                {
                    if (info.State != PlayerLobbyState.ChoosingDeck)
                    {
                        info.State = PlayerLobbyState.ChoosingDeck;
                    }
                }
            }

            var sortedPlayers = model.GetNonSpectatorsSlotOrder();

            // Faction clashes are corrected only from the deck phase on; during commander choice,
            // duplicate factions are left alone.
            if (lobbyInfo.MatchProgress >= MatchProgress.MP_ChoosingDecks)
            {
                ValidatePreventFactionCollisions(sortedPlayers);
            }

            int numLobbyPlayerSlotsAvailable = lobbyInfo.WorldDescription.NumMapSlots();
            // Only one surplus local player can be turned into a spectator; any further surplus
            // local players are removed.
            int localObserversAvailable = 1;

            // True when the snapshot's map has a different slot count from the current model's
            // map. In that case every bot and secondary player is removed and gives its slot back,
            // so only primary players use up the new map's slots.
            bool canAddOnlinePlayers = numLobbyPlayerSlotsAvailable != _model.LobbyInfo.WorldDescription.NumMapSlots();
            var toRemove = new List<PlayerInfo>();
            var toSpectate = new List<PlayerInfo>();

            // Walks the non-spectators in slot order, counting the map's slots down. Example on a
            // 2-slot map with players in slots 0, 1 and 2: the third takes the count to -1 and is
            // handled by its type; a bot or secondary player is removed, the first surplus local
            // player is made a spectator, and a remote player is made a spectator.
            for (int i = 0; i < sortedPlayers.Count; ++i)
            {
                if (sortedPlayers[i].PlayerType == PlayerType.Player)
                {
                    numLobbyPlayerSlotsAvailable -= 1;

                    if (canAddOnlinePlayers)
                    {
                        if (sortedPlayers[i].NetworkType == NetworkTypes.Bot || sortedPlayers[i].IsSecondary)
                        {
                            numLobbyPlayerSlotsAvailable += 1;
                            toRemove.Add(sortedPlayers[i]);
                            continue;
                        }
                    }

                    if (numLobbyPlayerSlotsAvailable < 0)
                    {
                        var localLogger = DebugTools.Warn(DebugTools.Categories.CustomLobbyEvents);
                        if (sortedPlayers[i].NetworkType == NetworkTypes.Bot || sortedPlayers[i].IsSecondary)
                        {
                            localLogger?.Emit(
                                "Too many players in lobby. Removing {0}",
                                sortedPlayers[i].Id.ToDebugString());
                            toRemove.Add(sortedPlayers[i]);
                        }
                        else if (sortedPlayers[i].NetworkType == NetworkTypes.Local)
                        {
                            if (localObserversAvailable > 0)
                            {
                                localLogger?.Emit(
                                    "Too many local players in lobby. Setting to Spectator {0}",
                                    sortedPlayers[i].Id.ToDebugString());
                                sortedPlayers[i].PlayerType = PlayerType.Spectator;
                                toSpectate.Add(sortedPlayers[i]);
                                localObserversAvailable -= 1;
                            }
                            else
                            {
                                localLogger?.Emit(
                                    "Too many local players in lobby. Local observer slot is FULL. Removing {0}",
                                    sortedPlayers[i].Id.ToDebugString());
                                toRemove.Add(sortedPlayers[i]);
                            }
                        }
                        else
                        {
                            localLogger?.Emit(
                                "Too many players in lobby. Setting to Spectator {0}",
                                sortedPlayers[i].Id.ToDebugString());
                            sortedPlayers[i].PlayerType = PlayerType.Spectator;
                            toSpectate.Add(sortedPlayers[i]);
                        }
                    }
                    else if ((int)sortedPlayers[i].PlayerSlot >= lobbyInfo.WorldDescription.NumMapSlots())
                    {
                        sortedPlayers[i].PlayerSlot = model.GetNextAvailablePlayerSlot();
                    }
                }
            }

            Console.WriteLine("ValidateUpdateInfo found {0} players toRemove and {1} players toSpectate.",
                toRemove.Count, toSpectate.Count);

            // Removed players leave the local list either way, but only the owner asks the lobby
            // to drop them or to make them spectators.
            foreach (PlayerInfo info in toRemove)
            {
                sortedPlayers.Remove(info);
                //Only request if this machine actually owns this player id
                if (IsLocalOwner)
                {
                    RequestRemovePlayer(info.Id);
                }
            }

            foreach (PlayerInfo info in toSpectate)
            {
                if (IsLocalOwner)
                {
                    RequestSetPlayerType(info.Id, PlayerType.Spectator);
                }
            }

            //At this point, any new players arent going to mess with us
            //but there are cases where players can revert back to a position that's already taken
            for (int i = 0; i < sortedPlayers.Count; ++i)
            {
                // A slot beyond the map moves to the lowest number that no Player holds, and when
                // two Players share a slot the later one in the list moves. Example on a 4-slot
                // map with slots 0, 1, 1: the second slot-1 player moves to 2. Only the owner
                // publishes the new slot.
                if (sortedPlayers[i].PlayerType == PlayerType.Player)
                {
                    if ((int)sortedPlayers[i].PlayerSlot >= lobbyInfo.WorldDescription.NumMapSlots())
                    {
                        DebugTools.Write("Player slot too high. {0}", sortedPlayers[i].Id.Name,
                                            DebugTools.Categories.CustomLobbyEvents,
                                            DebugTools.Importance.WARNING);
                        //Set to the first available numbered player slot
                        for (int j = 0; j < lobbyInfo.WorldDescription.NumMapSlots(); ++j)
                        {
                            //Found an open slot, set it and break the loop
                            if (!sortedPlayers.Any(p => p.PlayerType == PlayerType.Player && (int)p.PlayerSlot == j))
                            {
                                sortedPlayers[i].PlayerSlot = (LobbyPlayerSlot)j;

                                //Only request if this machine actually owns this player id
                                if (!IsLocalOwner) { break; }

                                _netInterface.SetPlayerData(sortedPlayers[i].Id, LobbyHashKeys.PLAYER_SLOT, j);
                                break;
                            }
                        }
                    }
                    else
                    {
                        for (int j = i + 1; j < sortedPlayers.Count; ++j)
                        {
                            if (sortedPlayers[j].PlayerType == PlayerType.Player
                                && sortedPlayers[i].PlayerSlot == sortedPlayers[j].PlayerSlot)
                            {
                                DebugTools.Write("Player slot collision. {0}", sortedPlayers[j].Id.Name,
                                                    DebugTools.Categories.CustomLobbyEvents,
                                                    DebugTools.Importance.WARNING);
                                //Set to the first available numbered player slot
                                for (int k = 0; k < lobbyInfo.WorldDescription.NumMapSlots(); ++k)
                                {
                                    //Found an open slot, set it and break the loop
                                    if (!sortedPlayers.Any(p => p.PlayerType == PlayerType.Player && (int)p.PlayerSlot == k))
                                    {
                                        sortedPlayers[j].PlayerSlot = (LobbyPlayerSlot)k;

                                        //Only request if this machine actually owns this player id
                                        if (!IsLocalOwner) { break; }

                                        _netInterface.SetPlayerData(sortedPlayers[j].Id, LobbyHashKeys.PLAYER_SLOT, k);
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return model.LobbyInfo;
        }

        /// <summary>
        /// Makes factions distinct among the given players. Whenever another player shares a
        /// player's faction, that player's faction steps by one modulo 4 until no one else holds
        /// it, and the new faction is requested. Example in list order A=1, B=1, C=2: the walk
        /// starts from the end, so B moves first, skips 2 because C holds it, and lands on 3; A
        /// then no longer clashes. A faction of -1 steps to 0.
        /// </summary>
        private void ValidatePreventFactionCollisions(List<PlayerInfo> sortedPlayers)
        {
            for (int i = sortedPlayers.Count - 1; i >= 0; --i)
            {
                var playerInfo = sortedPlayers[i];
                for (int j = sortedPlayers.Count - 1; j >= 0; --j)
                {
                    if (i == j) { continue; }
                    var otherPlayer = sortedPlayers[j];
                    if (playerInfo.Id != otherPlayer.Id && otherPlayer.Faction == playerInfo.Faction)
                    {
                        DebugTools.Write("Faction collision detected: {0} and {1}, changing {0}'s faction...", playerInfo.Id.Name, otherPlayer.Id.Name,
                            DebugTools.Categories.CustomLobbyEvents,
                            DebugTools.Importance.WARNING);

                        bool isValid = false;
                        while (!isValid)
                        {
                            playerInfo.Faction = (playerInfo.Faction + 1) % 4;
                            isValid = true;
                            foreach (PlayerInfo member in sortedPlayers)
                            {
                                if (member.Id != playerInfo.Id && member.Faction == playerInfo.Faction)
                                {
                                    isValid = false;
                                }
                            }
                        }

                        _netInterface.RequestSetPlayerData(playerInfo.Id, LobbyHashKeys.FACTION, playerInfo.Faction);
                    }
                }
            }
        }

        /// <summary>
        /// Owner-side phase rules. Players count as ready when every non-spectator has at least
        /// reached ChoosingDeck and there are at least as many non-spectators as map slots; for
        /// example, a 2-slot map with one player who has chosen never counts as ready.
        /// </summary>
        private void UpdateLobbyState()
        {
            List<PlayerInfo> nonSpectators = _model.GetNonSpectators();
            bool playersReady = nonSpectators.All(p => p.State >= PlayerLobbyState.ChoosingDeck);
            if (_model.GetNonSpectators().Count < _model.LobbyInfo.WorldDescription.NumMapSlots())
            { playersReady = false; }

            if (_model.LobbyInfo.MatchProgress == MatchProgress.MP_ChoosingCommander)
            {
                // An all-bot lobby skips deck choice and goes straight to MP_Starting; otherwise
                // the lobby moves to deck choice.
                if (playersReady)
                {
                    List<PlayerInfo> players = _model.GetNonSpectators();
                    if (players.All(p => p.NetworkType == NetworkTypes.Bot))
                    {
                        if (_model.LobbyInfo.MatchProgress < MatchProgress.MP_Starting)
                        {
                            ServerSetMatchProgress(MatchProgress.MP_Starting);
                        }
                    }
                    else
                    {
                        ServerSetMatchProgress(MatchProgress.MP_ChoosingDecks);
                    }
                }
            }

            if (_model.LobbyInfo.MatchProgress == MatchProgress.MP_ChoosingDecks)
            {
                // If readiness is lost during deck choice, a custom lobby falls back to commander
                // choice, while a ranked lobby stays and puts every non-spectator back in
                // ChoosingDeck. With everyone ready, the match starts once the model reports all
                // decks chosen.
                if (!playersReady)
                {
                    if (!_model.IsRankedLobby())
                    {
                        ServerSetMatchProgress(MatchProgress.MP_ChoosingCommander);
                    }
                    else
                    {
                        List<PlayerInfo> players = _model.GetNonSpectators();
                        foreach (PlayerInfo info in players)
                        {
                            ServerSetPlayerState(info.Id, PlayerLobbyState.ChoosingDeck);
                        }
                    }
                }
                else if (_model.AllPlayersDecksChosen())
                {
                    ServerSetMatchProgress(MatchProgress.MP_Starting);
                }
            }
        }

        /// <summary>
        /// Resets the phase countdown on entering commander or deck choice, and on entering
        /// commander choice the owner also unreadies everyone; other transitions change nothing
        /// here.
        /// </summary>
        private void ChangeLobbyState(LobbyInfo oldLobbyInfo, LobbyInfo newLobbyInfo)
        {
            if (oldLobbyInfo.MatchProgress == newLobbyInfo.MatchProgress)
            {
                return; //No lobby change
            }

            DebugTools.Write("Custom Lobby State Changed: {0}",
                                newLobbyInfo.MatchProgress.ToString(),
                                DebugTools.Categories.CustomLobbyEvents,
                                DebugTools.Importance.VERBOSE);

            if (newLobbyInfo.MatchProgress == MatchProgress.MP_ChoosingCommander)
            {
                if (IsLocalOwner)
                {
                    ServerSetAllPlayersUnready();
                }
                _localActiveTimer = TIMER_SELECT_COMMANDER;
            }
            else if (newLobbyInfo.MatchProgress == MatchProgress.MP_ChoosingDecks)
            {
                _localActiveTimer = TIMER_CHOOSE_DECKS;
            }
        }

        public void SetSessionGameManager(SessionGameManager sgm)
        {
            _sessionManager = sgm;
        }


        /// <summary>
        /// Builds the match from the lobby: it clears the per-match flags, records remote players
        /// as played with, copies each player's lobby settings onto its Player, switches to the
        /// game state and fires EventGameStarted.
        /// </summary>
        private void StartMatch()
        {
            Console.WriteLine("StartMatch1");
            _matchStarted = true;
            _simulationComplete = false;
            _receivedGameEndSignal = false;
            CompletedMatchStartFade = false;
            PlatformManager.Use.SetPlayedWith(PlayerGroup.Active.Players.Where(p => !p.Local).ToList());
            foreach (Player player in PlayerGroup.Active.Players)
            {
                PlayerInfo playerInfo = _model.GetPlayerInfo(player.Identity);
                // Observers skip the rest of the per-player setup.
                player.Observer = playerInfo != null && playerInfo.PlayerType != PlayerType.Player;

                if (player.Observer)
                {
                    continue;
                }

                player.ArmyIndex = _model.GetArmyIndex(player.Identity);
                // Faction is clamped to 0..3, so an unset -1 becomes 0.
                player.FactionId = MathHelper.Clamp(playerInfo.Faction, 0, 3);
                player.IsBot = playerInfo.NetworkType == NetworkTypes.Bot;
                player.Personality = new DataReference<PersonalityData>(
                                        PersonalityData.GetPersonalityByIndex(playerInfo.Personality)
                                    );
                player.Flag = playerInfo.Flag;

                // With team selection, each player's chosen team is used. Otherwise the team is
                // the player's position in slot order, so with A in slot 0 and B in slot 1, A
                // plays team 0 and B team 1.
                if (_model.GetTeamSelectionRequired())
                {
                    player.Team = _model.GetPlayerTeam(player.Identity);
                }
                else
                {
                    player.Team = _model.GetNonSpectatorsSlotOrder().FindIndex(p => p.Id == player.Identity);
                }

                player.Deck = playerInfo.Deck;
                player.Deck.Sort();
            }

            PlayerInfo localPlayer = _model.GetFirstLocalPlayer();
            if (localPlayer != null && localPlayer.PlayerType == PlayerType.Player)
            {
                OptionsData.Active.Player.ActiveFaction = localPlayer.Faction;
            }

            // Online and offline matches take their input delay from separate option values, and
            // the game state also receives the lobby's session seed.
            uint inputDelay = IsOnlineMatch ? OptionsData.Active.Network.InputDelay : OptionsData.Active.Network.OfflineInputDelay;
            _gameWrapper.GameStateMgr.SwitchState(new GameStateGame(_gameWrapper, _netInterface, null, PlayerGroup.Active, _model.LobbyInfo.SessionRandomSeed, inputDelay, _model.IsRankedLobby(), GameRules.Usage.Game, !IsOnlineMatch));

            Console.WriteLine("StartMatch2");
            EventGameStarted.FireEvent(this, new EventArgsGameStarted { GameManager = _sessionManager, NetworkInterface = _netInterface});
            Console.WriteLine("StartMatch3");

            // Ranked: the matchmaking controller stops listening and its model is reset, the local
            // deck is recorded as a match start, and the owner broadcasts the first two players'
            // names.
            if (_model.IsRankedLobby())
            {
                var mc = Singleton<LobbyManager>.Use.ArenaMatchmakingController;
                mc.UnsubscribeFromNetworkEvents();
                ArenaMatchmakingModel amm = Singleton<LobbyManager>.Use.ArenaMatchmakingModel;
                amm.Reset();

                if (localPlayer != null && localPlayer.PlayerType == PlayerType.Player)
                {
                    var localPlayerDeck = localPlayer.Deck;
                    MatchmakingStats.Use.RecordMatchStart(localPlayerDeck);
                }

                if (IsLocalOwner && PlayerGroup.Active.Players.Count >= 2)
                {
                    DiscordGameBridge.Use.BroadcastMatchBegin(PlayerGroup.Active.Players[0].Identity.Name, PlayerGroup.Active.Players[1].Identity.Name);
                }
            }

            // Once the match is running, the owner sets every player back to ChoosingCommander.
            if (IsLocalOwner)
            {
                ServerSetAllPlayersUnready();
            }
        }
        #endregion



        #region Server
        /// <summary>
        /// Applies a request as the server: each field the sender filled in is applied and empty
        /// ones are skipped. Player-specific fields act on args.Source, and faction, team, state,
        /// flag, personality and deck are honoured only up to MP_ChoosingDecks.
        /// </summary>
        private void OnPlayerRequest(object sender, RequestArgs args)
        {
            DebugTools.Write("OnPlayerRequest; sender={0}",
                                sender,
                                DebugTools.Categories.CustomLobbyEvents,
                                DebugTools.Importance.VERBOSE);
            //Handle the request as the server and set player state accordingly
            PlayerId sourceId = args.Source.GetValueOrDefault();

            if (args.VersionHash != null)
            {
                ServerSetVersionHash(args.VersionHash);
            }
            if (args.Region != null)
            {
                ServerSetRegion(args.Region.GetValueOrDefault());
            }
            if (args.Name != null)
            {
                ServerSetLobbyName(args.Name);
            }
            if (args.DesyncCheckInterval != null)
            {
                ServerSetDesyncInterval(args.DesyncCheckInterval.GetValueOrDefault());
            }

            // Absent values fall back to the current world: a request with only a WorldId keeps
            // the current DeckSize, and one with only a DeckSize keeps the current world id.
            int deckSize = args.DeckSize ?? _model.LobbyInfo.WorldDescription.DeckSize;
            if (args.WorldId != null || args.DeckSize != null)
            {
                ulong argsWorldId = args.WorldId ?? _model.LobbyInfo.WorldDescription.Id;

                SessionDescription newSession;
                // A random world is rebuilt from its id, seed and deck size; a workshop world from
                // its id, deck size and team config; and any other source is looked up by id.
                // ServerSetWorld then unreadies everyone.
                if (args.UseRandomWorld == SessionDescription.SessionSource.Random)
                {
                    newSession = new SessionDescription(argsWorldId, args.RandomWorldSeed, deckSize);
                }
                else if (args.UseRandomWorld == SessionDescription.SessionSource.Worskhop)
                {
                    newSession = new SessionDescription();
                    newSession.Source = args.UseRandomWorld;
                    newSession.Id = argsWorldId;
                    newSession.DeckSize = deckSize;
                    newSession.TeamConfig = args.TeamConfig;
                }
                else
                {
                    newSession = SessionIO.GetWorldById(argsWorldId);
                }

                ServerSetWorld(newSession, args.RandomWorldSeed, args.ShowWorldInUI);
            }

            if (args.Mod != null)
            {
                _netInterface.SetData(LobbyHashKeys.MOD, args.Mod);
            }

            if (args.PlayerExists != null)
            {
                var requestedOperations = new List<KeyValuePair<LobbyHashKeys, object>>();

                // Add becomes PLAYER_EXISTS true and any other value false; a bot flag, if
                // present, goes in the same write.
                requestedOperations.Add(new KeyValuePair<LobbyHashKeys, object>(
                    LobbyHashKeys.PLAYER_EXISTS, args.PlayerExists == LocalPlayerRequest.Add));

                if (args.IsBot != null)
                {
                    requestedOperations.Add(new KeyValuePair<LobbyHashKeys, object>(
                        LobbyHashKeys.IS_BOT, args.IsBot.Value));
                }

                _netInterface.SetPlayerData(args.Source.Value, requestedOperations);
            }

            if (args.PlayerType != null)
            {
                PlayerInfo playerInfo = _model.GetPlayerInfo(args.Source.Value);

                ServerSetPlayerSpectator(args.Source.Value, args.PlayerType.Value);
            }

            if (args.PlayerSlot != null)
            {
                _netInterface.SetPlayerData(args.Source.Value, LobbyHashKeys.PLAYER_SLOT, args.PlayerSlot.Value);
            }

            if (args.Platform != null)
            {
                ServerSetPlatform(args.Source.Value, args.Platform.Value);
            }

            if (_model.LobbyInfo.MatchProgress <= MatchProgress.MP_ChoosingDecks)
            {
                if (args.Faction != null)
                {
                    ServerSetFaction(args.Source.Value, args.Faction.Value);
                }

                if (args.Team != null)
                {
                    ServerSetTeam(args.Source.Value, args.Team.Value);
                }

                if (args.PlayerState != null)
                {
                    ServerSetPlayerState(args.Source.Value, args.PlayerState.Value);
                }

                if (args.Flag != null)
                {
                    ServerSetFlag(args.Source.Value, args.Flag.Value);
                }

                if (args.Personality != null)
                {
                    ServerSetPersonality(args.Source.Value, args.Personality.Value);
                }

                if (args.Deck != null)
                {
                    ServerSetDeck(args.Source.Value, args.Deck);
                }
            }

            if (args.LobbyType != null)
            {
                _netInterface.SetData(LobbyHashKeys.LOBBY_TYPE, args.LobbyType.Value);
            }

            if (args.PlayerSlotsAvailable != null)
            {
                _netInterface.SetData(LobbyHashKeys.PLAYER_SLOTS_AVAILABLE, args.PlayerSlotsAvailable.Value);
            }

            if (args.Accessibility != null)
            {
                _netInterface.SetData(LobbyHashKeys.ACCESSIBILITY, args.Accessibility.Value);
            }

            if (args.LowEndInclusive != null)
            {
                _netInterface.SetData(LobbyHashKeys.LOW_END_INCLUSIVE, args.LowEndInclusive.Value);
            }

            if (args.HighEndInclusive != null)
            {
                _netInterface.SetData(LobbyHashKeys.HIGH_END_INCLUSIVE, args.HighEndInclusive.Value);
            }

            if (args.PlayerTier != null)
            {
                _netInterface.SetPlayerData(args.Source.Value, LobbyHashKeys.PLAYER_TIER, args.PlayerTier.Value);
            }

            if (args.DisableCrossplay != null)
            {
                _netInterface.SetData(LobbyHashKeys.DISABLE_CROSSPLAY, args.DisableCrossplay.Value);
            }

            // An empty password is stored as LobbyInterface.DefaultPassword, and any other value
            // is stored as given.
            if (args.LobbyPassword != null )
            {
                if (args.LobbyPassword.Length == 0)
                {
                    _netInterface.SetData(LobbyHashKeys.LOBBY_PASSWORD, LobbyInterface.DefaultPassword);
                }
                else
                {
                    _netInterface.SetData(LobbyHashKeys.LOBBY_PASSWORD, args.LobbyPassword);
                }
            }
        }

        private void ServerSetDeck(PlayerId player, DeckData deck)
        {
            _netInterface.SetPlayerData(player, LobbyHashKeys.PLAYER_DECK, LobbyInterface.ConvertToArgs(deck));
        }

        /// <summary>
        /// Refused when any Player past commander choice already holds the faction; the check does
        /// not exclude the player being changed.
        /// </summary>
        private void ServerSetFaction(PlayerId player, int faction)
        {
            //Can't set the faction if it's taken
            if (_model.LobbyInfo.Players.Any(p => p.PlayerType == PlayerType.Player
                                                    && p.State != PlayerLobbyState.ChoosingCommander
                                                    && p.Faction == faction))
            {
                return;
            }
            _netInterface.SetPlayerData(player, LobbyHashKeys.FACTION, faction);
        }

        /// <summary>
        /// Teams are locked from deck choice onwards.
        /// </summary>
        private void ServerSetTeam(PlayerId player, int team)
        {
            if (_model.LobbyInfo.MatchProgress >= MatchProgress.MP_ChoosingDecks) { return; }
            _netInterface.SetPlayerData(player, LobbyHashKeys.PLAYER_TEAM, team);
        }

        public void ServerSetPersonality(PlayerId player, int personality)
        {
            _netInterface.SetPlayerData(player, LobbyHashKeys.PERSONALITY, personality);
        }

        private void ServerSetFlag(PlayerId player, int flag)
        {
            _netInterface.SetPlayerData(player, LobbyHashKeys.FLAG, flag);
        }

        private void ServerSetPlatform(PlayerId player, Player.Platform p)
        {
            _netInterface.SetPlayerData(player, LobbyHashKeys.PLATFORM, p);
        }

        /// <summary>
        /// Covers every entry, spectators included, writing ChoosingCommander as its integer value.
        /// </summary>
        private void ServerSetAllPlayersUnready()
        {
            foreach (PlayerInfo info in _model.LobbyInfo.Players)
            {
                _netInterface.SetPlayerData(info.Id, LobbyHashKeys.PLAYER_STATE, (int)PlayerLobbyState.ChoosingCommander);
            }
        }

        /// <summary>
        /// Every player gets a new, empty DeckData.
        /// </summary>
        private void ServerClearAllPlayerDecks()
        {
            foreach (PlayerInfo info in _model.LobbyInfo.Players)
            {
                ServerSetDeck(info.Id, new DeckData());
            }
        }

        /// <summary>
        /// Owner-side player type change; asking for the type the player already has does nothing.
        /// </summary>
        private void ServerSetPlayerSpectator(PlayerId pid, PlayerType targetPlayerType)
        {
            DebugTools.Write("ServerSetPlayerSpectator: {0} {1}", pid.ToDebugString(), targetPlayerType,
                                DebugTools.Categories.CustomLobbyEvents,
                                DebugTools.Importance.INFO);
            PlayerInfo playerInfo = _model.GetPlayerInfo(pid);
            if (playerInfo != null && playerInfo.PlayerType == targetPlayerType)
            {
                DebugTools.Write("ALREADY SET",
                                    DebugTools.Categories.CustomLobbyEvents,
                                    importance: DebugTools.Importance.VERBOSE);
                return;
            }
                
            Console.WriteLine("ServerSetPlayerSpectator - 1");

            //Should we try to add a slot for this player?
            if (targetPlayerType == PlayerType.Spectator)
            {
                Console.WriteLine("ServerSetPlayerSpectator - 1.1");
                //Some lobbies, such as arena, do not allow players to migrate to spectators.
                //We have to differentiate between the bots that do not have a singular owner
                //and the other players that can leave the lobby to spectate
                if (playerInfo != null && (playerInfo.IsSecondary || playerInfo.NetworkType == NetworkTypes.Bot))
                {
                    Console.WriteLine("ServerSetPlayerSpectator - 1.1.1");
                    _netInterface.SetPlayerData(pid, LobbyHashKeys.PLAYER_TYPE, PlayerType.Spectator);
                    _netInterface.SetPlayerData(pid, LobbyHashKeys.PLAYER_EXISTS, false);
                    _netInterface.SetPlayerData(pid, LobbyHashKeys.PLAYER_SLOT, LobbyPlayerSlot.None);
                }
                else
                {
                    Console.WriteLine("ServerSetPlayerSpectator - 1.1.2");
                    // A primary player becomes a spectator with no slot and returns to
                    // ChoosingCommander, and every secondary player whose MachinePrimaryPlayerId
                    // matches this player's NetId is removed.
                    _netInterface.SetPlayerData(pid, LobbyHashKeys.PLAYER_TYPE, targetPlayerType);
                    _netInterface.SetPlayerData(pid, LobbyHashKeys.PLAYER_SLOT, LobbyPlayerSlot.None);
                    RequestSetPlayerState(pid, PlayerLobbyState.ChoosingCommander);

                    //Remove secondaries here; note that we set spectate above
                    var secondaryPlayersToDelete = new List<PlayerId>();
                    foreach (var info in _model.LobbyInfo.Players)
                    {
                        if (info.IsSecondary && info.MachinePrimaryPlayerId == pid.NetId)
                        {
                            secondaryPlayersToDelete.Add(info.Id);
                        }
                    }

                    foreach (var info in secondaryPlayersToDelete)
                    {
                        RequestRemovePlayer(info);
                    }
                }
            }
            else if (targetPlayerType == PlayerType.Player)
            {
                Console.WriteLine("ServerSetPlayerSpectator - 1.2");
                // Becoming a player takes the next free slot, or falls back to spectating with no
                // slot when none is free.
                if (_model.PlayerSlotsAvailable())
                {
                    Console.WriteLine("ServerSetPlayerSpectator - 1.2.1");
                    _netInterface.SetPlayerData(pid, LobbyHashKeys.PLAYER_TYPE, targetPlayerType);
                    _netInterface.SetPlayerData(pid, LobbyHashKeys.PLAYER_SLOT, _model.GetNextAvailablePlayerSlot());
                }
                else
                {
                    Console.WriteLine("ServerSetPlayerSpectator - 1.2.2");
                    _netInterface.SetPlayerData(pid, LobbyHashKeys.PLAYER_TYPE, PlayerType.Spectator);
                    _netInterface.SetPlayerData(pid, LobbyHashKeys.PLAYER_SLOT, LobbyPlayerSlot.None);
                }
            }
            else
            {
                Console.WriteLine("ServerSetPlayerSpectator - 1.3");
                // Any other type is written without touching the slot.
                _netInterface.SetPlayerData(pid, LobbyHashKeys.PLAYER_TYPE, targetPlayerType);
            }

            Console.WriteLine("ServerSetPlayerSpectator - 2");
        }

        /// <summary>
        /// Owner only; setting the progress it already has is a no-op.
        /// </summary>
        private void ServerSetMatchProgress(MatchProgress progress)
        {
            if (_model.LobbyInfo.MatchProgress == progress) { return; }
            if (!IsLocalOwner) { return; }

            //Disallow matches from starting when there's only one team to select
            if (_model.LobbyInfo.MatchProgress == MatchProgress.MP_ChoosingCommander 
                && progress == MatchProgress.MP_ChoosingDecks
                && _model.GetTeamSelectionRequired()
                && !_model.GetTeamSelectionIsValid())
            {
                return;
            }

            // Entering MP_InProgress also restarts MATCH_TIME at 0.
            _netInterface.SetData(LobbyHashKeys.MATCH_PROGRESS, (int)progress);

            if (progress == MatchProgress.MP_InProgress)
            {
                _netInterface.SetData(LobbyHashKeys.MATCH_TIME, 0);
            }
        }

        /// <summary>
        /// Owner only; unknown players are ignored.
        /// </summary>
        private void ServerSetPlayerState(PlayerId player, PlayerLobbyState state)
        {
            if (!IsLocalOwner) { return; }

            PlayerInfo info = _model.GetPlayerInfo(player);
            if (info == null) { return; }

            // A player moving to ChoosingDeck or beyond without a faction gets one at random.
            // Factions 0..3 are drawn without replacement into a shuffled order, and the first one
            // not held by a player in ChoosingDeck state goes to ServerSetFaction, which can still
            // refuse it.
            if (state >= PlayerLobbyState.ChoosingDeck && info.Faction == -1)
            {
                Random random = new Random(GameUtils.NextRandomSeedInt());
                List<int> validFactions = new List<int>{0, 1, 2, 3};
                List<int> validFactionsRandomOrder = new List<int> {};

                while (validFactions.Count > 0)
                {
                    int factionIndex = random.Next(0, validFactions.Count);
                    validFactionsRandomOrder.Add(validFactions[factionIndex]);
                    validFactions.RemoveAt(factionIndex);
                }

                foreach (int randomFaction in validFactionsRandomOrder)
                {
                    if (!_model.LobbyInfo.Players.Any(p => p.Faction == randomFaction && p.State == PlayerLobbyState.ChoosingDeck))
                    {
                        ServerSetFaction(player, randomFaction);
                        break;
                    }
                }
            }

            // The model's copy changes at once, so checks made before the lobby update returns,
            // such as the ranked loop in UpdateLobbyState, see the new state.
            info.State = state;
            _netInterface.SetPlayerData(player, LobbyHashKeys.PLAYER_STATE, state);
        }

        private void ServerSetLobbyName(string name)
        {
            _netInterface.SetData(LobbyHashKeys.NAME, name);
        }

        private void ServerSetSessionSeed(int seed)
        {
            _netInterface.SetData(LobbyHashKeys.SESSION_RANDOM_SEED, seed);
        }

        private void ServerSetDesyncInterval(int interval)
        {
            _netInterface.SetData(LobbyHashKeys.DESYNC_CHECK_INTERVAL, interval);
        }

        private void ServerSetMatchTimer(int time)
        {
            _netInterface.SetData(LobbyHashKeys.MATCH_TIME, time);
        }

        /// <summary>
        /// The hash is also written into the model's LobbyInfo immediately.
        /// </summary>
        private void ServerSetVersionHash(string hash)
        {
            _netInterface.SetData(LobbyHashKeys.VERSION_HASH, hash);
            LobbyInfo lobbyInfo = _model.LobbyInfo;
            lobbyInfo.VersionHash = hash;
        }

        private void ServerSetRegion(OptionsData.NetworkOptions.Regions r)
        {
            _netInterface.SetData(LobbyHashKeys.REGION, r);
        }

        /// <summary>
        /// Writes each world key directly, updates the model's world and seed, and then sets every
        /// player back to ChoosingCommander.
        /// </summary>
        private void ServerSetWorld(SessionDescription world, string seed, bool showMapInUi)
        {
            _netInterface.SetData(LobbyHashKeys.SHOW_WORLD_IN_UI, showMapInUi || world.Source != SessionDescription.SessionSource.Random);
            _netInterface.SetData(LobbyHashKeys.WORLD_ID, world.Id);
            _netInterface.SetData(LobbyHashKeys.DECK_SIZE, world.DeckSize);
            _netInterface.SetData(LobbyHashKeys.SESSION_SOURCE, (int)world.Source);
            _netInterface.SetData(LobbyHashKeys.GAME_TYPE, (int)world.TeamConfig);

            _netInterface.SetData(LobbyHashKeys.WORLD_RANDOM_SEED, seed);

            LobbyInfo lobbyInfo = _model.LobbyInfo;
            lobbyInfo.WorldDescription = world;
            lobbyInfo.WorldRandomSeed = seed;

            ServerSetAllPlayersUnready();
        }
        #endregion
    }
}
