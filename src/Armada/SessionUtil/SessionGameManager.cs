/*
 * Runs a lockstep multiplayer match. Each frame it gathers this side's controller input and
 * schedules it InputDelay frames ahead. That input stays in a per-player resend queue until the
 * receiver acknowledges it. The simulation advances only once every remote, alive,
 * player-controlled faction has supplied its input for the current frame. Incoming inputs and
 * acknowledgements arrive through GameClient events and feed the same per-faction, per-frame table
 * that the frame loop drains. On selected frames the hash recorded after an update travels inside
 * the inputs, and disagreeing hashes end the match as a desync. StartSession must run before any
 * update, because every table and the history are created there.
 */
#pragma warning disable 1591

using Armada.Network;
using Armada.Utils;
using ArmadaDebug;
using static ArmadaDebug.DebugTools;
using ArmadaData;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework;

namespace Armada.SessionUtil
{
    public class SessionGameManager : SessionManager
    {
        /// <summary>
        /// Carries no data; UpdateFrame fires it each time a frame cannot advance.
        /// </summary>
        public class EventArgsFrameMissed : EventArgs
        {
            public EventArgsFrameMissed()
            {
            }
        }

        /// <summary>
        /// Calls left until unacknowledged inputs are resent to playing participants.
        /// SendUnacknolwedgedInputs resets it to InputSendFrequency after each resend.
        /// </summary>
        int _inputSendTimer;
        /// <summary>
        /// The same countdown, but for observers; SendUnacknolwedgedInputs(true) resets it.
        /// </summary>
        int _inputSpectatorSendTimer;
        /// <summary>
        /// For each remote player, every local input they have not yet acknowledged. Entries leave
        /// only through an acknowledged range or when the player is removed, so each input keeps
        /// being resent until it is acked.
        /// </summary>
        Dictionary<PlayerId, List<GameEventWithHash>> _localCommanderInputsToSend;
        /// <summary>
        /// Maps faction key to frame to input. Local and received inputs both land here and are
        /// removed once applied at their frame. A faction with no entry here is never waited on.
        /// </summary>
        Dictionary<int, Dictionary<uint, ComplexInput>> _commanderInputsToApply = null;
        /// <summary>
        /// Local controller input accumulated since the last CollectNextInputs, keyed by army
        /// index; it is cleared each time it is consumed.
        /// </summary>
        Dictionary<int, ComplexInput> _pendingInputs = null;
        /// <summary>
        /// Simulation hash per frame. It is read when stamping outgoing inputs and when checking
        /// the inputs of that frame for a desync.
        /// </summary>
        Dictionary<uint, int> _simulationHashStates = null;


        MemoryStream _hashStream;
        XmlSerializer _hashSerializer;

        /// <summary>
        /// Frames received since the last acknowledgement pass, per sender and army index. The
        /// sorted order lets SendAcknolwedgements collapse them into contiguous ranges.
        /// </summary>
        Dictionary<PlayerId, Dictionary<int, SortedSet<uint>>> _lastInputReceived;

        public bool IsSimulationComplete { get { return Complete; } }

        /// <summary>
        /// Fires for every frame that could not advance: late inputs, a hash not yet recorded, or a
        /// paused session.
        /// </summary>
        public EventListener<EventArgsFrameMissed> EventFrameMissed = new EventListener<EventArgsFrameMissed>();

        internal SessionGameManager() { }

        /// <summary>
        /// Creates every input table and the history before Session.Start, since the frame loop
        /// reads them from its very first frame.
        /// </summary>
        internal void StartSession(GameWrapper game, Session session, PlayerGroup playerGroup, int randomSeed, uint inputDelay, bool ranked, GameRules.Usage usage, bool allowPause)
        {
            DebugTools.Write("GA_Log: SessionGameManager.StartSession(game={0},session={1},playerGroup={2},randomSeed={3},inputDelay={4},ranked={5},usage={6},allowPause={7}) called.", game, session, playerGroup, randomSeed, inputDelay, ranked, usage, allowPause, DebugTools.Categories.CustomLobbyEvents);

            DebugTools.Write("GA_Log: Initing game", DebugTools.Categories.CustomLobbyEvents);
            Init(game);

            // setup networking events
            GameClient.Use.EventInputReceived += OnInputReceived;
            GameClient.Use.EventInputAckReceived += OnInputAckReceived;

            _hashStream = new MemoryStream();
            _hashSerializer = new XmlSerializer(typeof(Session));

            _pendingInputs = new Dictionary<int, ComplexInput>();
            _localCommanderInputsToSend = new Dictionary<PlayerId, List<GameEventWithHash>>();
            _commanderInputsToApply = new Dictionary<int, Dictionary<uint, ComplexInput>>();
            _simulationHashStates = new Dictionary<uint, int>();
            _lastInputReceived = new Dictionary<PlayerId, Dictionary<int, SortedSet<uint>>>();

            WasRankedGame = ranked;

            // Workshop sessions take their map id from the published id.
            if (session.Description.Source == SessionDescription.SessionSource.Worskhop)
            {
                session.Description.MapId = session.PublishedId;
            }

            this.Session = session;
            this.Session.InputDelay = inputDelay;
            this.Session.SessionSeed = randomSeed;

            // Starting at zero makes the first CollectAndSendInputs resend to players at once.
            _inputSendTimer = 0;
            _inputSpectatorSendTimer = 1;
            // Seeds, delay, check interval, and the counts of minerals whose data is the windmill
            // or campsite entry are kept in the history. EndSession later writes this history out
            // as a replay.
            _history = new EventHistory()
            {
                // Add in a few more bits of data we need for consistent in-game time.
                WorldSeed = session.WorldSeed,
                RandomSeed = session.SessionSeed,
                Description = session.Description,
                VersionHash = GameWrapper.VersionHash,
                InputDelay = inputDelay,
                DesyncCheckInterval = session.DesyncCheckInterval,
                OriginalDate = DateTime.Now.Ticks,
                WindmillCount = Session.World.EntityMinerals.Count(m => m.GetData() == ArmadaData.DataSet.Active.WindmillData),
                CampsiteCount = Session.World.EntityMinerals.Count(m => m.GetData() == ArmadaData.DataSet.Active.CampsiteData),
            };

            // save off unit and structure stats to be put in replay
            if (ArmadaData.OptionsData.Active.Other.RichReplayData)
            {
                // These four listeners exist only when RichReplayData is on, and each handler
                // appends to _history.GameEvents.
                session.World.Events.UnitDeath.Listen(OnUnitDeath);
                session.World.Events.UnitProduced.Listen(OnUnitProduced);
                session.World.Events.BuildStructureEvents.Listen(OnStructureBuild);
                session.World.Events.UnitSold.Listen(OnUnitSold);
            }

            // An empty frame table for each faction is what makes AllInputsIn and
            // GetPlayersWaitingOn wait on that faction.
            foreach (KeyValuePair<int, Faction> pair in Session.World.Factions)
            {
                if (!_commanderInputsToApply.ContainsKey(pair.Key))
                {
                    _commanderInputsToApply.Add(pair.Key, new Dictionary<uint, ComplexInput>());
                }
            }

            // add all the players to the faction / history / session
            // this has to be here and not earlier to because the session changes for each game...
            if (playerGroup != null)
            {
                playerGroup.OnRemovePlayer.Listen(OnRemovePlayer);

                // Observers get neither a history entry nor a faction.
                foreach (Player player in playerGroup.Players)
                {
                    if (!player.Observer)
                    {
                        // set the deck up here
                        ArmadaData.DeckData deck = player.Deck ?? ArmadaData.DataSet.Active.DefaultDeck;
                        // A player with no deck is recorded with the default deck.
                        _history.Players.Add(new Player()
                        {
                            Deck = deck.Clone(),
                            ArmyIndex = player.ArmyIndex,
                            FactionId = player.FactionId,
                            Team = player.Team,
                            Identity = player.Identity,
                            IsBot = player.IsBot,
                            Personality = player.Personality
                        });

                        // set the player to the proper faction
                        Faction faction = null;
                        // The army index doubles as the faction key. A player whose index has no
                        // slot is only logged and stays without a faction.
                        if (Session.World.Factions.TryGetValue(player.ArmyIndex, out faction))
                        {
                            faction.SetPlayer(player);
                        }
                        else
                        {
                            DebugTools.Write("Attempted to assign a player with ArmyIndex {0} to a faction, but World.Factions does not have an army slot for them.", player.ArmyIndex, DebugTools.Categories.None, DebugTools.Importance.ERROR);
                        }

                    }
                }

                // PostLoad runs only when a player group was given.
                Session.PostLoad(_gameManager, usage);
            }

            game.SessionStartedEvent.FireEvent(this, this);

            DebugTools.Write("GA_Log: Starting session", DebugTools.Categories.CustomLobbyEvents);

            Session.Start(allowPause);
        }

        public void StopSession()
        {
            Session.Stop();
        }

        /// <summary>
        /// Plays on, as Update does, the frames whose inputs this side already holds, until the
        /// match ends; another side is at most the input delay ahead, so a side that hears of an
        /// end that another reached first applies the same inputs up to it.
        /// </summary>
        public void PlayHeldFrames()
        {
            // Inputs that arrived before the news of the end are taken in first.
            GameClient.Use.Update(0);
            // Runs at most InputDelay + 1 passes, for example 5 for a delay of 4, and stops as
            // soon as results exist. Each pass is one call of the base Update with an empty
            // GameTime.
            for (uint frame = 0; frame <= _history.InputDelay && Session.Results == null; frame++)
            {
                Update(new GameTime());
            }
        }

        public override void Dispose()
        {
            // These are the same three handlers EndSession detaches. Afterwards Session and
            // _history are null, so this manager cannot be used again.
            GameClient.Use.EventInputReceived -= OnInputReceived;
            GameClient.Use.EventInputAckReceived -= OnInputAckReceived;
            PlayerGroup.Active.OnRemovePlayer.StopListening(OnRemovePlayer);

            // save off unit and structure stats to be put in replay
            Session.World.Events.UnitDeath.StopListening(OnUnitDeath);
            Session.World.Events.UnitProduced.StopListening(OnUnitProduced);
            Session.World.Events.BuildStructureEvents.StopListening(OnStructureBuild);
            Session.World.Events.UnitSold.StopListening(OnUnitSold);

            Session.Dispose();
            Session = null;
            _history = null;
        }

        protected override void UpdateFrame()
        {
            // Get the inputs for this frame...
            Dictionary<int, FrameEvent> inputs;
            bool actionTaken = CollectAndSendInputs(out inputs);

            // If this returns "false", that means inputs for this frame were not in,
            // so we hold off on the update. Otherwise, go ahead and update the session
            // using the collected inputs.
            if (!actionTaken)
            {
                // A stalled frame caps the game manager's time scale at 1, dropping any speed
                // above normal while it waits.
                EventFrameMissed.FireEvent(this, new EventArgsFrameMissed());
                _gameManager.TimeScale = Math.Min(1, _gameManager.TimeScale);
                return;
            }

            // _timeStamp was already advanced inside CollectAndSendInputs. RecordSimulationHash is
            // passed as a callback and stores a hash only for frames that ShouldCollectGameHash
            // selects.
            Session.Update(inputs, _timeStamp + _history.InputDelay + 10u, RecordSimulationHash);
        }

        /// <summary>
        /// Until a selected frame has a stored hash, HasGameHash holds back the call that would
        /// collect inputs for that frame. This way outgoing inputs always carry the hash this side
        /// computed.
        /// </summary>
        void RecordSimulationHash(uint hashComparisonTimeStamp)
        {
            if (ShouldCollectGameHash(hashComparisonTimeStamp))
            {
                // this version determines hash after the update
                System.Console.WriteLine(string.Format("Collecting Game Hash for {0}, at TS {1}", hashComparisonTimeStamp, _timeStamp));
                _simulationHashStates[hashComparisonTimeStamp] = CollectGameHash();
            }
        }

        /// <summary>
        /// With a custom lobby, a local observer who saw a desync ends only their own match. In
        /// every other case, the winning team from Session.Results, not from the results argument,
        /// is sent to remote players.
        /// </summary>
        protected override bool EndSession(GameResult results)
        {
            if (LobbyManager.Use.CustomLobbyController != null)
            {
                if (PlayerGroup.Active.LocalPlayer != null && PlayerGroup.Active.LocalPlayer.IsObserver(Session) && results.WinningTeam == (int)GameResult.WinState.DESYNC)
                {
                    LobbyManager.Use.CustomLobbyController.EndMatchLocally(GameResult.WinState.DESYNC);
                }
                else
                {
                    LobbyManager.Use.CustomLobbyController.EndMatchAndAlertRemotePlayers(Session.Results.WinningTeam);
                }
            }

            // clear input state
            foreach (Faction faction in Session.World.Factions.Values)
            {
                if (faction.FactionInputController != null)
                {
                    faction.FactionInputController.ClearCurrentInputs();
                }
            }

            _history.Results = results;

            // attempt to save official match replays
            if (Session.Description.MissionType == SessionDescription.MissionTypes.PVP)
            {
                try
                {
                    if (ArmadaData.OptionsData.Active.Other.AutosaveReplays)
                    {
                        DateTime now = DateTime.Now;
                        string date = string.Format("{0} {1}", now.ToShortDateString(), now.ToShortTimeString()).Replace(' ', '_').Replace('/', '-').Replace(':', '_');

                        SessionIO.SaveReplay(string.Format("replays/{0}.xml", date), GetHistory());
                    }
                    else
                    {
                        string fileName = "LastReplay.xml";

                        SessionIO.SaveReplay(string.Format("replays/{0}", fileName), GetHistory());
                    }
                }
                catch
                {
                    DebugTools.Warn(Categories.None)?.Emit("Unable to save post-match replay. Please check your hard disk space.");
                }
            }

            // After these lines no more inputs or acknowledgements reach this manager; the method
            // always reports true.
            GameClient.Use.EventInputReceived -= OnInputReceived;
            GameClient.Use.EventInputAckReceived -= OnInputAckReceived;
            PlayerGroup.Active.OnRemovePlayer.StopListening(OnRemovePlayer);

            return true;
        }

        /// <summary>
        /// Frames below InputDelay always pass, because an input collected at frame t is scheduled
        /// for t + InputDelay, so nothing can arrive for them. For example, with a delay of 3,
        /// frames 0 to 2 pass at once, while frame 3 needs each remote player's input collected at
        /// their frame 0. A completed session also passes.
        /// </summary>
        bool AllInputsIn(uint timeStamp)
        {
            if (timeStamp < _history.InputDelay)
            {
                return true;
            }

            if (Complete)
            {
                return true;
            }

            // check to see if all of the factions have moved
            // AI's just return true
            // network will return true once there's an event in the queue
            foreach (KeyValuePair<int, Faction> faction in Session.World.Factions)
            {
                // A frame waits only on factions that are player-controlled, alive, remote and own
                // a frame table, and only while that table lacks this frame.
                if (faction.Value.PlayerControlled && faction.Value.Alive && !faction.Value.IsLocal && _commanderInputsToApply.ContainsKey(faction.Key) && !_commanderInputsToApply[faction.Key].ContainsKey(timeStamp))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Advances only when all inputs for _timeStamp are in and the hash for nextInputFrame
        /// exists. It then collects local inputs for nextInputFrame, checks hashes at _timeStamp,
        /// moves this frame's inputs into the output and the history, and increments _timeStamp.
        /// Acknowledgements, resends and the unapplied-input copy run on every call, stalled or
        /// not, so the network keeps flowing while this side waits.
        /// </summary>
        bool CollectAndSendInputs(out Dictionary<int, FrameEvent> inputs)
        {
            bool actionTaken = false;

            inputs = new Dictionary<int, FrameEvent>();

            // calculate what the timestamp will be when we apply the inputs we're grabbing
            uint nextInputFrame = _timeStamp + _history.InputDelay;

            // check to see if all of the factions have moved
            // AI's just return true
            // network will return true once there's an event in the queue
            if (AllInputsIn(_timeStamp) && HasGameHash(nextInputFrame))
            {
                // A paused session leaves actionTaken false, so UpdateFrame treats the pause like
                // a stall.
                if (!Session.GetPaused())
                {
                    actionTaken = true;

                    // Once results exist, each faction is fed a default input and true is returned
                    // without advancing _timeStamp. The acknowledgement and resend steps below are
                    // skipped as well.
                    if (Session.Results != null)
                    {
                        // if the sim is over, then we send no inputs at all (for cleanup)
                        foreach (KeyValuePair<int, Faction> faction in Session.World.Factions)
                        {
                            faction.Value.FactionInputController.ApplyInput(default(Input));
                        }

                        return true; // just hang out and not update anything
                    }

                    // The recorded match time only ever grows here.
                    _history.MatchTime = Math.Max(_history.MatchTime, (float)Session.MatchTime);

                    CollectNextInputs(nextInputFrame);

                    // desync check
                    if (ShouldCollectGameHash(_timeStamp))
                    {
                        CheckForDesync(_timeStamp);
                    }

                    // grab the inputs to apply
                    foreach (KeyValuePair<int, Faction> faction in Session.World.Factions)
                    {
                        ComplexInput i;
                        // Only factions with an input for this exact frame get an entry. That
                        // input is added to the history unless the session is complete, then
                        // dropped from the table.
                        if (faction.Value.PlayerControlled && _commanderInputsToApply.ContainsKey(faction.Key) && _commanderInputsToApply[faction.Key].TryGetValue(_timeStamp, out i))
                        {
                            FrameEvent.FrameEventInput completedInput = new FrameEvent.FrameEventInput(_timeStamp, i.Input);
                            inputs.Add(faction.Key, completedInput);

                            // record inputs for posterity
                            if (!Complete)
                            {
                                _history.History.Events.Add(new GameEventWithHash(i.Hash, (sbyte)faction.Key, completedInput));
                            }

                            // remove the old info
                            _commanderInputsToApply[faction.Key].Remove(_timeStamp);
                        }
                    }

                    // Incrementing here, before UpdateFrame calls Session.Update, is why the
                    // update sees the next stamp.
                    ++_timeStamp;
                }
            }
            else
            {
                DebugTools.Info(".", DebugTools.Categories.NetTraffic);
            }

            // Send out inputs from the local player commanders...
            SendAcknolwedgements();

            // Both countdowns drop once per call. For example, with InputSendFrequency 4, a resend
            // happens every fourth call.
            --_inputSendTimer;
            if (_inputSendTimer <= 0)
            {
                SendUnacknolwedgedInputs(false);
            }

            --_inputSpectatorSendTimer;
            if (_inputSpectatorSendTimer <= 0)
            {
                SendUnacknolwedgedInputs(true);
            }

            RecordUnappliedInputs();

            return actionTaken;
        }

        /// <summary>
        /// Compares this side's hash with the hash carried by every faction's input for the frame,
        /// the local one included. A single mismatch saves the session as a desync file, if that
        /// succeeds, and ends it with the DESYNC result. With no inputs for the frame, nothing is
        /// compared.
        /// </summary>
        void CheckForDesync(uint timestamp)
        {
            // The hash exists because HasGameHash required it back when this frame was
            // nextInputFrame.
            int hashForThisTimeStamp = _simulationHashStates[timestamp];

            //need to make sure all the inputs have been received.
            List<int> hashesToCompare = new List<int>();
            foreach (Dictionary<uint, ComplexInput> inputDic in _commanderInputsToApply.Values)
            {
                ComplexInput currentComplexInput;
                if (inputDic.TryGetValue(_timeStamp, out currentComplexInput))
                {
                    hashesToCompare.Add(currentComplexInput.Hash);
                }
            }
            if (hashesToCompare.Count > 0)
            {
                if (!hashesToCompare.All(x => x == hashForThisTimeStamp))
                {
                    try
                    {
                        SessionIO.SaveDesync(Session);
                    }
                    catch (Exception e)
                    {
                        DebugTools.Error("Error saving desync session.", e);
                    }
                    Session.EndSession(new GameResult((int)GameResult.WinState.DESYNC, null));
                }
            }
        }

        /// <summary>
        /// Collapses each sorted set of received frames into contiguous runs and sends one
        /// acknowledgement per run, then forgets them all. For example, with {5,6,7,10}, 10 breaks
        /// the run at j = 3, which sends 5 to 7 and moves i to 3. Then j = 4 runs past the end,
        /// which sends 10 to 10 and ends the loop. An empty set sends nothing.
        /// </summary>
        void SendAcknolwedgements()
        {
            foreach (KeyValuePair<PlayerId, Dictionary<int, SortedSet<uint>>> receivedPair in _lastInputReceived)
            {
                foreach (KeyValuePair<int, SortedSet<uint>> indexPair in receivedPair.Value)
                {
                    int i = 0;
                    for (int j = 1; i < indexPair.Value.Count; j++)
                    {
                        if (j >= indexPair.Value.Count || indexPair.Value.ElementAtOrDefault(j) != indexPair.Value.ElementAtOrDefault(j - 1) + 1)
                        {
                            GameClient.Use.SendGameInputAck(receivedPair.Key, indexPair.Key, indexPair.Value.ElementAtOrDefault(i), indexPair.Value.ElementAtOrDefault(j - 1));
                            i = j;
                        }
                    }
                }
            }
            _lastInputReceived.Clear();
        }

        /// <summary>
        /// Resets the matching countdown. Then, for each remote player in the chosen group
        /// (observers or players), it sends the oldest MaxInputsToSendPerPlayer queued inputs.
        /// Nothing leaves the queue here. Players with no queue, or an empty one, are skipped.
        /// </summary>
        void SendUnacknolwedgedInputs(bool sendToSpectators)
        {
            if (sendToSpectators)
            {
                _inputSpectatorSendTimer = ArmadaData.OptionsData.Active.Network.InputSendFrequency;
            }
            else
            {
                _inputSendTimer = ArmadaData.OptionsData.Active.Network.InputSendFrequency;
            }

            foreach (Player player in PlayerGroup.Active.Players)
            {
                if (!player.Local && player.IsObserver(Session) == sendToSpectators && _localCommanderInputsToSend.ContainsKey(player.Identity) && _localCommanderInputsToSend[player.Identity].Count > 0)
                {
                    int inputCount = 0;
                    foreach (GameEventWithHash input in _localCommanderInputsToSend[player.Identity])
                    {
                        // The post-increment makes the limit exact: with a limit of 3, inputs 0, 1
                        // and 2 go out and the fourth check breaks. A limit of 0 sends nothing.
                        if (inputCount++ >= ArmadaData.OptionsData.Active.Network.MaxInputsToSendPerPlayer)
                        {
                            break;
                        }

                        GameClient.Use.SendGameInput(player.Identity, input.PlayerIndex, input);
                    }
                }
            }
        }

        /// <summary>
        /// Nothing is queued once the session is complete. On selected frames every local input
        /// carries the stored hash; on all other frames it carries 0.
        /// </summary>
        void CollectNextInputs(uint nextInputFrame)
        {
            if (Complete)
                return;

            int hashToSend = 0;
            if (ShouldCollectGameHash(nextInputFrame))
            {
                hashToSend = _simulationHashStates[nextInputFrame];
            }

            foreach (Player player in PlayerGroup.Active.Players)
            {
                Faction faction = player.GetFaction(Session);
                // Only a faction that a player plays takes their inputs: the menu world's take none, so none
                // of a lobby player's inputs from it reaches another side's match.
                if (faction != null && faction.PlayerControlled && player.Local && !player.IsObserver(Session) && !player.IsBot)
                {
                    // Make sure we have a place to store get the input for this player...
                    if (!_commanderInputsToApply.ContainsKey(player.ArmyIndex))
                    {
                        _commanderInputsToApply.Add(player.ArmyIndex, new Dictionary<uint, ComplexInput>());
                    }

                    // Make sure we have a place to store input for this frame (and it's not in already)
                    if (!_commanderInputsToApply[player.ArmyIndex].ContainsKey(nextInputFrame))
                    {
                        // A player with nothing collected still sends an empty input, because
                        // remote sides wait on every frame.
                        ComplexInput currentInput;
                        if (!_pendingInputs.TryGetValue(player.ArmyIndex, out currentInput))
                        {
                            // There's nothing in pending events, so default to a dummy input...
                            currentInput = new ComplexInput();
                            currentInput.PlayerIndex = (sbyte)player.ArmyIndex;
                        }

                        currentInput.Hash = hashToSend;

                        FinalizeAndQueueInputForSend(nextInputFrame, currentInput);
                    }
                }
            }
            // Clear out the pending event buffer... this will make sure that we don't "double fire" events in cases where we 
            // missed a frame due to resync. (An example would be fire mission who's effect is delayed by several frames.)
            _pendingInputs.Clear();
        }

        /// <summary>
        /// Stores the input in the local table first, then queues it for each remote non-bot
        /// player. A player seen for the first time gets a queue rebuilt from history and the apply
        /// table, and that rebuild picks up this input because it was stored first.
        /// </summary>
        void FinalizeAndQueueInputForSend(uint nextInputFrame, ComplexInput inputThisFrame)
        {
            // Apply it our local copy...
            _commanderInputsToApply[inputThisFrame.PlayerIndex].Add(nextInputFrame, inputThisFrame);

            foreach (Player player in PlayerGroup.Active.Players)
            {
                if (!player.Local && !player.IsBot)
                {
                    if (!_localCommanderInputsToSend.ContainsKey(player.Identity))
                    {
                        AddJoinInProgressPlayerAndSendAllInputs(player);
                    }
                    else
                    {
                        // Enqueue it to be sent out to the rest of the players...
                        _localCommanderInputsToSend[player.Identity].Add(new GameEventWithHash(
                            inputThisFrame.Hash,
                            inputThisFrame.PlayerIndex,
                            new FrameEvent.FrameEventInput(nextInputFrame, inputThisFrame.Input)));
                    }
                }
            }
        }

        /// <summary>
        /// Mirrors the queued but not yet applied inputs of each local playing participant into the
        /// faction's UnappliedInputs, ordered by frame. The lock covers the list while it is
        /// cleared and refilled.
        /// </summary>
        protected override void RecordUnappliedInputs()
        {
            foreach (Player player in PlayerGroup.Active.Players)
            {
                Faction faction = player.GetFaction(Session);
                if (faction != null && player.Local && !player.IsObserver(Session) && !player.IsBot)
                {
                    // first record untriggered inputs
                    List<KeyValuePair<uint, ComplexInput>> recordedInputs = _commanderInputsToApply[player.ArmyIndex].ToList();
                    recordedInputs.Sort((a, b) => (int)(a.Key - b.Key));

                    lock (faction.UnappliedInputs)
                    {
                        faction.UnappliedInputs.Clear();

                        foreach (KeyValuePair<uint, ComplexInput> remainingInput in recordedInputs)
                        {
                            faction.UnappliedInputs.Add(remainingInput.Value);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Accumulates controller input for every player who has a faction and a gamepad, into the
        /// entry CollectNextInputs will consume.
        /// </summary>
        protected override void CollectPendingInputs()
        {
            foreach (Player player in PlayerGroup.Active.Players)
            {
                Faction faction = player.GetFaction(Session);
                if (faction != null)
                {
                    int gamepadIndex = player.GetGamepadIndex();
                    if (gamepadIndex != -1)
                    {
                        int playerIndex = player.ArmyIndex;
                        ComplexInput currentInput;
                        
                        bool freshInput = false;
                        if (!_pendingInputs.TryGetValue(playerIndex, out currentInput))
                        {
                            freshInput = true;
                            currentInput = new ComplexInput();
                            currentInput.PlayerIndex = (sbyte)playerIndex;
                            _pendingInputs.Add(playerIndex, currentInput);
                        }

                        // freshInput tells the controller whether the input was created on this
                        // call, which happens only on the first collection after the buffer was
                        // cleared.
                        faction.FactionInputController.CollectInputs(playerIndex, gamepadIndex, ref currentInput, freshInput);
                        // Reaction chat gets the seconds of one tick: GameWrapper.TickTime divided
                        // by ticks per second.
                        ReactionChat.Update((float)GameWrapper.TickTime / TimeSpan.TicksPerSecond, gamepadIndex, Session);
                    }
                }
            }
        }

        #region Network Events

        /// <summary>
        /// Hashes only in a running game, meaning usage Game, not complete, and a delay above zero,
        /// and only past InputDelay + 10. From there it hashes every frame when the interval is 0,
        /// otherwise multiples of the interval plus the first eligible frame. For example, delay 5
        /// and interval 60 select 16, 60, 120 and so on.
        /// </summary>
        bool ShouldCollectGameHash(uint frame)
        {
            return Session != null && Session.Rules.CurrentSessionUsage == GameRules.Usage.Game && _history != null && !Complete && _history.InputDelay > 0 && frame > _history.InputDelay + 10u &&
                (Session.DesyncCheckInterval == 0 || frame % Session.DesyncCheckInterval == 0 || frame == _history.InputDelay + 10u + 1);
        }

        /// <summary>
        /// Returns false only for a selected frame whose hash has not been recorded yet, which
        /// stalls CollectAndSendInputs until an update records it.
        /// </summary>
        bool HasGameHash(uint frame)
        {
            if (ShouldCollectGameHash(frame) && !_simulationHashStates.ContainsKey(frame))
            {
                return false;
            }
            return true;
        }



        /// <summary>
        /// Builds the newcomer's queue from every input in the history. It then adds each local
        /// non-observer player's inputs still in the apply table, unless one with that frame and
        /// army index is already queued.
        /// </summary>
        void AddJoinInProgressPlayerAndSendAllInputs(Player player)
        {
            _localCommanderInputsToSend.Add(player.Identity, new List<GameEventWithHash>());

            foreach (GameEventWithHash eventAndHash in _history.History.Events)
            {
                // send all old player inputs
                if (eventAndHash.Event is FrameEvent.FrameEventInput)
                {
                    GameEventWithHash inputToSend = new GameEventWithHash(eventAndHash.Hash, eventAndHash.PlayerIndex, (eventAndHash.Event as FrameEvent.FrameEventInput));
                    _localCommanderInputsToSend[player.Identity].Add(inputToSend);
                }
            }
            //Also manually send local inputs that haven been lost.
            foreach (Player localPlayer in PlayerGroup.Active.Players)
            {
                if (localPlayer.Local && !localPlayer.Observer)
                {
                    //Don't use lock in case the game freezes because a remote player disconnected. 
                    //It's ok to collide with local inputs, because they are processed at any rate.
                    foreach (KeyValuePair<uint, ComplexInput> input in _commanderInputsToApply[localPlayer.ArmyIndex])
                    {
                        if (!_localCommanderInputsToSend[player.Identity].Any(e => e.Event.TimeStamp == input.Key && e.PlayerIndex == localPlayer.ArmyIndex))
                        {
                            GameEventWithHash inputToSend = new GameEventWithHash(input.Value.Hash, (sbyte)localPlayer.ArmyIndex, new FrameEvent.FrameEventInput(input.Key, input.Value.Input));
                            _localCommanderInputsToSend[player.Identity].Add(inputToSend);
                        }
                    }
                }
            }
        }

        #endregion Network Events

        /// <summary>
        /// Runs the same test as AllInputsIn for the current frame and returns the players behind
        /// the stalling factions. The list is empty when complete or within the first InputDelay
        /// frames, and factions without a matching player are left out.
        /// </summary>
        public List<Player> GetPlayersWaitingOn()
        {
            List<Player> players = new List<Player>();

            if (Complete)
                return players;

            if (_timeStamp < _history.InputDelay)
            {
                // grace period, return nothing
                return players;
            }

            foreach (KeyValuePair<int, Faction> faction in Session.World.Factions)
            {
                if (faction.Value.PlayerControlled && faction.Value.Alive && !faction.Value.IsLocal && _commanderInputsToApply.ContainsKey(faction.Key) && !_commanderInputsToApply[faction.Key].ContainsKey(_timeStamp))
                {
                    Player player = PlayerGroup.Active.Players.Find(a => a.ArmyIndex == faction.Key);
                    if (player != null)
                    {
                        players.Add(player);
                    }
                }
            }

            return players;
        }

        /// <summary>
        /// MatchTime is in seconds and a DateTime tick is 100 ns, giving 1e7 ticks per second. For
        /// example, 90.5 s becomes 905,000,000 ticks, which reads as 00:01:30.5 on the minimum
        /// date. Without a history, the minimum DateTime is returned.
        /// </summary>
        public override System.DateTime GetTotalGameTime()
        {
            if (_history != null)
            {
                return new DateTime((long)(1e7 * _history.MatchTime));
            }
            else
            {
                return new DateTime();
            }
        }

        #region Event Handlers

        /// <summary>
        /// Ignores senders who own no faction. Inputs for frames already applied are not stored,
        /// and a resent frame keeps its first copy. Old frames are still recorded for
        /// acknowledgement, which lets the sender drop inputs it keeps resending.
        /// </summary>
        void OnInputReceived(PlayerId identity, int playerIndex, FrameEvent.FrameEventInput input, int hash)
        {
            if (Session == null || Session.World == null || Session.World.Factions == null || !Session.World.Factions.Values.Any(f => f.Identity == identity))
            {
                return;
            }

            if (input.TimeStamp >= _timeStamp)
            {
                Faction fa = Session.World.Factions.FirstOrDefault(a => a.Key == playerIndex).Value;
                if (fa == null || _commanderInputsToApply == null || !_commanderInputsToApply.ContainsKey(playerIndex))
                {
                    return;
                }
                if (!_commanderInputsToApply.ContainsKey(playerIndex))
                    _commanderInputsToApply[playerIndex] = new Dictionary<uint, ComplexInput>();

                // we haven't removed it yet - it still needs to be applied
                if (!_commanderInputsToApply[playerIndex].ContainsKey(input.TimeStamp))
                {
                    ComplexInput current = new ComplexInput();
                    current.PlayerIndex = (sbyte)playerIndex;
                    current.Input = input.GetGameInput();
                    current.Hash = hash;
                    _commanderInputsToApply[playerIndex].Add(input.TimeStamp, current);
                }
            }

            if (!_lastInputReceived.ContainsKey(identity))
            {
                _lastInputReceived.Add(identity, new Dictionary<int, SortedSet<uint>>());
            }

            if (!_lastInputReceived[identity].ContainsKey(playerIndex))
            {
                _lastInputReceived[identity].Add(playerIndex, new SortedSet<uint>());
            }

            _lastInputReceived[identity][playerIndex].Add(input.TimeStamp);
        }

        /// <summary>
        /// Finds the player by NetId and drops their queued inputs for that army index whose frames
        /// lie in the inclusive range; an ack for 5 to 7 removes frames 5, 6 and 7.
        /// </summary>
        void OnInputAckReceived(PlayerId identity, int playerIndex, uint startTimestamp, uint endTimestamp)
        {
            DebugTools.Write("                            REC ACK: {0} - ({1}), {2}", startTimestamp, endTimestamp, playerIndex, identity.NetId, DebugTools.Categories.NetTraffic, DebugTools.Importance.VERBOSE);

            Player player = PlayerGroup.Active.Players.Find(a => a.Identity.NetId.Equals(identity.NetId));

            if (player == null || _localCommanderInputsToSend == null || !_localCommanderInputsToSend.ContainsKey(player.Identity))
            {
                return;
            }

            _localCommanderInputsToSend[player.Identity].RemoveAll(e => e.PlayerIndex == playerIndex && e.Event.TimeStamp >= startTimestamp && e.Event.TimeStamp <= endTimestamp);
        }

        /// <summary>
        /// Only a live faction still owned by the leaver is finished off. PlayHeldFrames first
        /// plays the frames already held, and the faction dies only if that did not end the match.
        /// The leaver's send queue is dropped in every case.
        /// </summary>
        public void OnRemovePlayer(object sender, Player player)
        {
            // kill faction if still alive
            if (Session != null && Session.Results == null && !Session.IsStopped)
            {
                Faction faction = player.GetFaction(Session);

                if (faction != null && faction.Identity == player.Identity && faction.Alive)
                {
                    // A player who leaves once the match has ended on their side ends it here at the same frame.
                    PlayHeldFrames();
                    if (Session.Results == null)
                        faction.Die();
                }
            }

            // stop sending inputs
            if (_localCommanderInputsToSend.ContainsKey(player.Identity))
            {
                _localCommanderInputsToSend.Remove(player.Identity);
            }
        }

        /// <summary>
        /// Only raises the recorded match time, never lowers it.
        /// </summary>
        public void SetTotalMatchTime(float time)
        {
            if (_history != null)
            {
                _history.MatchTime = Math.Max(_history.MatchTime, time);
            }
        }

        /// <summary>
        /// Records a death only when the unit's faction exists and is alive, stamped with
        /// GetTimeStamp.
        /// </summary>
        void OnUnitDeath(object sender, Buildable b)
        {
            if (b.Faction != null && b.Faction.Alive)
            {
                _history.GameEvents.Add(new GameEvent()
                {
                    Data = b.DataName,
                    Event = GameEvent.EventType.Die,
                    Player = b.PlayerIndex,
                    TimeStamp = GetTimeStamp()
                });
            }
        }

        /// <summary>
        /// Records a build only while the owner's faction is alive.
        /// </summary>
        void OnStructureBuild(object sender, Buildable b)
        {
            if (b.Faction.Alive)
            {
                _history.GameEvents.Add(new GameEvent()
                {
                    Data = b.DataName,
                    Event = GameEvent.EventType.Build,
                    Player = b.PlayerIndex,
                    TimeStamp = GetTimeStamp()
                });
            }
        }

        /// <summary>
        /// Records a produced unit only while the owner's faction is alive.
        /// </summary>
        void OnUnitProduced(object sender, Buildable b)
        {
            if (b.Faction.Alive)
            {
                _history.GameEvents.Add(new GameEvent()
                {
                    Data = b.DataName,
                    Event = GameEvent.EventType.Produce,
                    Player = b.PlayerIndex,
                    TimeStamp = GetTimeStamp()
                });
            }
        }

        /// <summary>
        /// Records a sale only while the owner's faction is alive.
        /// </summary>
        void OnUnitSold(object sender, Buildable b)
        {
            if (b.Faction.Alive)
            {
                _history.GameEvents.Add(new GameEvent()
                {
                    Data = b.DataName,
                    Event = GameEvent.EventType.Sell,
                    Player = b.PlayerIndex,
                    TimeStamp = GetTimeStamp()
                });
            }
        }

        #endregion Event Handlers
    }
}
