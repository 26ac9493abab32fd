/*
 * Drives the full-screen custom-match lobby screen: it builds one commander popup and one deck
 * popup for each of four slots, a row of map and observer widgets, two phase timers and a set of
 * button hints, then keeps them in step with the lobby model. Model change events arrive in
 * OnModelChanged, which pushes player data into every popup, refreshes hint visibility, and, when
 * match progress or the map changes, runs HideState for the old phase and ShowState for the new
 * one. ShowState moves through commander selection, deck selection and match start, tweening
 * popups in and out through DisplayLobbyPopup and HideLobbyPopup. User actions such as leaving,
 * switching to observer, adding split-screen players or changing match options become requests on
 * the controller rather than direct model edits. Gamepad and keyboard input goes to the popup of
 * the slot chosen by GetFocusedSlot, and CancelInputs, set once the lobby is left, stops all of
 * it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Armada.Network;
using ArmadaData;
using ArmadaDebug;
using static ArmadaDebug.DebugTools;
using Glide;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using NuclearWinter.UI;
using ArmadaData.Entities;
using Armada.Utils;

namespace Armada
{
    /// <summary>
    /// Owns its popups, timers and hints; the controller is given this view in the constructor, and
    /// the listeners registered there are removed in both Close and Dispose.
    /// </summary>
    public class CustomLobbyView : FullscreenPopup<GUIShell>
    {
        /// <summary>
        /// CommanderSelection and DeckSelection index the second dimension of _lobbyPopups;
        /// NumLobbyPopupTypes is both the array size and a sentinel meaning no popup type, which
        /// makes DisplayLobbyPopup hide every popup in a slot.
        /// </summary>
        public enum LobbyPopupType
        {
            CommanderSelection,
            DeckSelection,
            NumLobbyPopupTypes
        }

        /// <summary>
        /// Direction a popup leaves the screen when hidden: Up sends it above the top edge, Down
        /// below the bottom edge. ShowState is given Down when match progress moves forward and Up
        /// when it moves back or the map changes.
        /// </summary>
        private enum LobbyPopupTweenDir
        {
            Down,
            Up
        }

        CustomLobbyModel _model;
        CustomLobbyController _controller;
        /// <summary>
        /// Filled in Layout with four slots by NumLobbyPopupTypes entries, so an entry exists for
        /// every slot even on smaller maps; Close disposes each entry.
        /// </summary>
        LobbyPopup[,] _lobbyPopups; // popupType, player idx

        LobbyMapWidgetSlim _mapInfo;
        LobbyObserverWidgetSlim _observerInfo;
        /// <summary>
        /// Both timers are only made visible and ticked when the model reports the timer as
        /// enabled.
        /// </summary>
        LobbyTimer _commanderSelectionTimer;
        LobbyTimer _deckSelectionTimer;

        //buttons
        ButtonHint _backHint;
        ButtonHint _lobbyOptionsHint;
        ButtonHint _gameOptionsHint;
        ButtonHint _observerHint;
        ButtonHint _defaultDeckHint;
        ButtonHint _unitInfoHint;
        ButtonHint _addLocalPlayerHint;
        ButtonHint _playerOptions;

        /// <summary>
        /// Added as a child in Layout, but the popups themselves are added to the view directly,
        /// not to this group.
        /// </summary>
        BoxGroup _popupGroup;

        const int screenMarginLeft = 25; //left edge including MGUI inner border
        const int screenMarginTotal = 15; // width to subtract from Screen for cropped display. So (Screen.Width - screenMarginTotal)
        /// <summary>
        /// Description text of the last briefing built; a model update shows the briefing again
        /// only when the world description text differs from this.
        /// </summary>
        private string _lastWorldDescriptionText = "";

        /// <summary>
        /// Snapshot of lobby info from the previous OnModelChanged; it starts as a fresh LobbyInfo,
        /// so the first update is compared against defaults. Differences in MatchProgress or
        /// WorldDescription against it trigger phase transitions.
        /// </summary>
        LobbyInfo _lastModelUpdate = new LobbyInfo();
        /// <summary>
        /// Popup type most recently displayed; back, A, movement and key input are forwarded to the
        /// popup of this type in the focused slot.
        /// </summary>
        LobbyPopupType _lastPopupType;
        private LobbyInterface _lobbyInterface;
        /// <summary>
        /// Set once the mod description is acknowledged at deck selection, so it is shown once per
        /// pass; reset when returning to commander selection or when the match starts.
        /// </summary>
        bool _modKnown = false;


        /// <summary>
        /// Order matters: the controller gets this view first, listeners are attached before Layout
        /// builds the widgets, and the view is pushed before the briefing so the briefing sits
        /// above it on the popup stack.
        /// </summary>
        public CustomLobbyView( GUIShell manager, CustomLobbyModel model, CustomLobbyController controller, LobbyInterface lobbyInterface )
            : base( manager, PaneStyle.None )
        {
            
            _model = model;
            _controller = controller;
            _controller.SetView(this);
            _lobbyInterface = lobbyInterface;

            SubscribeToEvents();

            // Only OnlineLobby instances load a mod here; other lobby types skip it.
            if (lobbyInterface is OnlineLobby)
            {
                (lobbyInterface as OnlineLobby).LoadMod();
            }
            
            Layout();

            // A null or empty world description means no briefing at open.
            if (_model.LobbyInfo.WorldDescription.Description != null && _model.LobbyInfo.WorldDescription.Description.Length > 0)
            {
                Manager.Push(this);
                ShowMissionBriefing(_model.LobbyInfo.WorldDescription);
            }

            
            if (controller.IsOnlineMatch)
            {
                if (model.IsRankedLobby())
                {
                    int streakRank = MatchmakingStats.Use.CurrentStreak;
                    // The tier comes from ArenaMatchmakingModel for the player's current streak,
                    // and both values go to the presence bridge; an online lobby where
                    // IsRankedLobby is false sends -1 for both.
                    int tier = ArenaMatchmakingModel.GetTierQualified(streakRank);
                    DiscordGameBridge.Use.SetStateOnlineLobby(tier, streakRank);
                }
                else
                {
                    DiscordGameBridge.Use.SetStateOnlineLobby(-1, -1); // vanilla ranked
                }
            }
            else
            {
                DiscordGameBridge.Use.SetStateOfflineLobby();
            }
        }

        /// <summary>
        /// OnModelChanged handles every model change; OnLobbyLeft closes the view when the lobby is
        /// left.
        /// </summary>
        private void SubscribeToEvents()
        {
            _model.EventChanged.Listen(new EventListener<EventArgs>.EventDel(OnModelChanged));
            _lobbyInterface.EventLobbyLeft.Listen( new EventListener<EventArgsLobbyLeft>.EventDel( OnLobbyLeft ) );
        }

        private void UnsubscribeFromEvents()
        {
            _model.EventChanged.StopListening(new EventListener<EventArgs>.EventDel(OnModelChanged));
            _lobbyInterface.EventLobbyLeft.StopListening( new EventListener<EventArgsLobbyLeft>.EventDel( OnLobbyLeft ) );
        }

        /// <summary>
        /// Only detaches listeners; the popups are disposed in Close, not here.
        /// </summary>
        public override void Dispose()
        {
            UnsubscribeFromEvents();
        }

        /// <summary>
        /// Closes the popup, detaches listeners so model events no longer reach this view, restores
        /// the screen fade when no fade-in is running, resets the controller's match-start fade
        /// timer, and disposes all eight popups.
        /// </summary>
        public override void Close()
        {
            base.Close();
            UnsubscribeFromEvents();

            if( !Manager.IsFadingIn )
                Manager.ResetFade();

            _controller.ResetLocalMatchStartFadeTimer();

            foreach( LobbyPopup popup in _lobbyPopups )
                popup.Dispose();
        }

        /// <summary>
        /// Builds every child once: the bottom-right widget row, four hidden popups of each type,
        /// two timers and the button hints, then forces a layout pass. Popups start at y =
        /// -Screen.Height - 50, above the screen, so the first DisplayLobbyPopup moves them down
        /// into view.
        /// </summary>
        protected override void Layout()
        {
            SetTitle( Localization.Get( LocString.CL_HeadingSelectCommander ) );
            // buttons

            BoxGroup buttonGroup = new BoxGroup( Screen, Orientation.Horizontal, screenMarginLeft, Anchor.End );
            buttonGroup.AnchoredRect = AnchoredRect.CreateBottomRightAnchored( 75, screenMarginTotal, 1000, 80 );
            AddChild( buttonGroup );

            // popups
            _popupGroup = new BoxGroup( Screen, Orientation.Horizontal, 100, Anchor.Center );
            AddChild( _popupGroup );

            // The array is indexed [slot, LobbyPopupType]. Four slots are always built, even when
            // the map has fewer, so every loop over 0..3 can assume a popup exists.
            _lobbyPopups = new LobbyPopup[4, (int)LobbyPopupType.NumLobbyPopupTypes];
            for( int i = 0; i < 4; ++i )
            {
                // Worked example at 1920 wide with four slots: the centre is 25 + 1905 / 2 = 977,
                // so slot 0 starts at 977 + (0 - 2) * 476 = 25 and slot 3 at 977 + 476 = 1453.
                // DisplayLobbyPopup replaces this x with ComputePopupX when it brings the popup on
                // screen.
                int popupX = screenMarginLeft + (Screen.Width - screenMarginTotal) / 2 + (int)((i - _model.LobbyInfo.WorldDescription.NumMapSlots() / 2f) * 476); // The hardcoded 476 x offset keeps the spectator slot from disappearing.

                LobbyPopupPlayerInfo commanderSelectionPopup = new LobbyPopupPlayerInfo( Screen, _model, this, _controller, i );
                commanderSelectionPopup.AnchoredRect = AnchoredRect.CreateTopLeftAnchored( popupX, -Screen.Height - 50, commanderSelectionPopup.ContentWidth, commanderSelectionPopup.ContentHeight );
                AddChild( commanderSelectionPopup );
                commanderSelectionPopup.Visible = false;
                _lobbyPopups[i, (int)LobbyPopupType.CommanderSelection] = commanderSelectionPopup;
				
                LobbyPopupDeckOptions deckSelectionPopup = new LobbyPopupDeckOptions( Screen, _model, this, _controller );
                // Deck popups start at quarter-width steps: on a 1920 screen slot i gets x = 25 +
                // 476 * i, since 1905 / 4 is 476 in integer division.
                deckSelectionPopup.AnchoredRect = AnchoredRect.CreateTopLeftAnchored( screenMarginLeft + (Screen.Width - screenMarginTotal) / 4 * i, -Screen.Height - 50, deckSelectionPopup.ContentWidth, deckSelectionPopup.ContentHeight );
                AddChild( deckSelectionPopup );
                deckSelectionPopup.Visible = false;
                _lobbyPopups[i, (int)LobbyPopupType.DeckSelection] = deckSelectionPopup;
            }

            // timers
            _deckSelectionTimer = new LobbyTimer( Screen, Localization.Get( LocString.CL_HeadingRecruit ), "", false );
            _deckSelectionTimer.AnchoredRect = AnchoredRect.CreateBottomAnchored( ( Screen.Width - _deckSelectionTimer.ContentWidth ) / 2, -_deckSelectionTimer.ContentHeight - 10, ( Screen.Width + _deckSelectionTimer.ContentWidth ) / 2, _deckSelectionTimer.ContentHeight );
            AddChild( _deckSelectionTimer );

            _commanderSelectionTimer = new LobbyTimer( Screen, Localization.Get( ArmadaData.LocString.POPUP_ReadyUp ), "", true );
            _commanderSelectionTimer.AnchoredRect = AnchoredRect.CreateBottomAnchored( ( Screen.Width - _commanderSelectionTimer.ContentWidth ) / 2, -_commanderSelectionTimer.ContentHeight - 10, ( Screen.Width + _commanderSelectionTimer.ContentWidth ) / 2, _commanderSelectionTimer.ContentHeight );
            AddChild( _commanderSelectionTimer );

            // actual layout
            
            _observerInfo = new LobbyObserverWidgetSlim( Screen, _model );
            _observerInfo.AnchoredRect = AnchoredRect.CreateCentered( 500, 80 );
            // The observer widget and its hint exist only when the controller supports observers;
            // _observerHint stays null otherwise, which is why later code null-checks it.
            if( _controller.SupportsObservers )
                buttonGroup.AddChild( _observerInfo );
			
            _mapInfo = new LobbyMapWidgetSlim( Screen, _model );
            _mapInfo.AnchoredRect = AnchoredRect.CreateCentered( 300, 80 );
            buttonGroup.AddChild( _mapInfo );

            // Back ignores the listen index so any gamepad can use it; OnBackPressed decides which
            // slot or player it applies to.
            _backHint = new ButtonHint( Screen, Buttons.B, Localization.Get( LocString.MM_Back ), Color.Gray, AudioManager.ButtonStyle.Back, OnBackPressed );
            _backHint.RespectListenIndex = false;
            AddButtonHint( _backHint, Anchor.Start, null, Orientation.Horizontal, 20 );

            _lobbyOptionsHint = new ButtonHint( Screen, Buttons.X, Localization.Get( LocString.CL_MatchOptions ), GUIManager.ButtonHintTextColor, AudioManager.ButtonStyle.Normal, OnMatchOptionsButton );
            _lobbyOptionsHint.RespectListenIndex = true;
            AddButtonHint( _lobbyOptionsHint, Anchor.Start, null, Orientation.Horizontal, 20 );

            if( _controller.SupportsObservers )
            {
                _observerHint = new ButtonHint( Screen, Buttons.Y, Localization.Get( LocString.CL_PlayerOptionsSwitchToObserver ), GUIManager.ButtonHintTextColor, AudioManager.ButtonStyle.Normal, ToggleObserver );
                _observerHint.RespectListenIndex = true;
                AddButtonHint( _observerHint, Anchor.Start, null, Orientation.Horizontal, 20 );
            }

            // Keyboard/mouse input handled by clicking x on empty slot in LobbyPopupPlayerInfo widget
            _addLocalPlayerHint = new ButtonHint( Screen, Buttons.Start, Localization.Get( ArmadaData.LocString.LobbyView_AddLocalPlayer ), GUIManager.ButtonHintTextColor, AudioManager.ButtonStyle.Normal, AddLocalPlayer );
            // Forced into controller mode and not bound to the listen index, so a gamepad without
            // a party member can use it; OnPadButtonPressed also routes A and Start from such
            // gamepads to AddLocalPlayer.
            _addLocalPlayerHint.ForceControllerMode( true );
            _addLocalPlayerHint.RespectListenIndex = false;
            AddButtonHint( _addLocalPlayerHint, Anchor.Start, null, Orientation.Horizontal, 20 );

            // X during deck selection toggles extra unit info on the deck popup of the slot
            // focused by the pressing gamepad.
            _unitInfoHint = new ButtonHint( Screen, Buttons.X, Localization.Get( LocString.CL_MoreInfo ), GUIManager.ButtonHintTextColor, AudioManager.ButtonStyle.Normal,
                                     ( b, i ) =>
                                     {
                                         int deckFocusedSlot = GetFocusedSlot( i );
                                         ( _lobbyPopups[deckFocusedSlot, (int)LobbyPopupType.DeckSelection] as LobbyPopupDeckOptions ).ToggleMoreInfo();
                                     } );
            _unitInfoHint.RespectListenIndex = false;
            AddButtonHint( _unitInfoHint, Anchor.Start, null, Orientation.Horizontal, 20 );

            // Starts hidden; UpdateButtonHints shows it during deck selection when some
            // non-spectator's deck can be edited.
            _defaultDeckHint = new ButtonHint( Screen, Buttons.Y, Localization.Get( LocString.CL_UseRandomArmy ), GUIManager.ButtonHintTextColor, AudioManager.ButtonStyle.Minor, DefaultDeck );
            _defaultDeckHint.RespectListenIndex = false;
            AddButtonHint( _defaultDeckHint, Anchor.Start, null, Orientation.Horizontal, 20 );
            _defaultDeckHint.Visible = false;

            _playerOptions = new ButtonHint( Screen, Buttons.RightShoulder, Localization.Get( LocString.CL_PlayerOptions ), GUIManager.ButtonHintTextColor, AudioManager.ButtonStyle.Normal, OnPlayerOptions );
            _playerOptions.RespectListenIndex = true;
            AddButtonHint( _playerOptions, Anchor.Start, null, Orientation.Horizontal, 20 );
            
            _gameOptionsHint = new ButtonHint(Screen, Buttons.RightTrigger, Localization.Get(LocString.MM_ButtonOptions), GUIManager.ButtonHintTextColor, AudioManager.ButtonStyle.Normal, OnGameOptionsPressed);
            _gameOptionsHint.RespectListenIndex = true;
            AddButtonHint(_gameOptionsHint, Anchor.Start, null, Orientation.Horizontal, 20);
            // O on the keyboard opens game options as well.
            _gameOptionsHint.SetAltKey(Keys.O);

            ForceLayout();
        }
        
        /// <summary>
        /// Recomputes hint visibility from the match phase, the ranked flag and the first local
        /// player; it runs on every model change and at the end of ShowState. Comparisons such as
        /// state &lt;= MP_ChoosingDecks rely on MatchProgress being declared in phase order.
        /// </summary>
        private void UpdateButtonHints()
        {
            MatchProgress state = _model.LobbyInfo.MatchProgress;

            Armada.Network.PlayerInfo primaryLocalPlayer = _model.GetFirstLocalPlayer();


            if( _lobbyOptionsHint != null )
                _lobbyOptionsHint.Visible = _controller.IsLocalOwner && state == MatchProgress.MP_ChoosingCommander && !_model.IsRankedLobby();

            if( _observerHint != null )
            {
                _observerHint.Visible = state == MatchProgress.MP_ChoosingCommander && !_model.IsRankedLobby();
                // The observer hint text flips to describe what pressing it would do for the first
                // local player.
                if( primaryLocalPlayer != null )
                    _observerHint.SetHint( primaryLocalPlayer.PlayerType == PlayerType.Spectator ? Localization.Get( LocString.CL_PlayerOptionsSwitchToPlayer ) : Localization.Get( LocString.CL_PlayerOptionsSwitchToObserver ) );
            }

            _backHint.Visible = state <= MatchProgress.MP_ChoosingDecks; // just let people back out at all times that are safe

            // Adding a split-screen player needs an unranked lobby in commander selection, a first
            // local player of type Player, and a free slot.
            _addLocalPlayerHint.Visible = state == MatchProgress.MP_ChoosingCommander && !_model.IsRankedLobby()
                                          && primaryLocalPlayer != null && primaryLocalPlayer.PlayerType == PlayerType.Player
                                          && _model.PlayerSlotsAvailable(); // Only show Add New Player button if there is a slot available

            _defaultDeckHint.Visible = state == MatchProgress.MP_ChoosingDecks && _model.GetNonSpectators().Any( p => _model.CanEditDeck( p ) );
            _unitInfoHint.Visible = state == MatchProgress.MP_ChoosingDecks && primaryLocalPlayer != null && primaryLocalPlayer.PlayerType == PlayerType.Player;

            // Player options, which list profiles to view, appear only in online matches at or
            // before deck selection.
            _playerOptions.Visible = _controller.IsOnlineMatch && state <= MatchProgress.MP_ChoosingDecks;
        }

        /// <summary>
        /// Created on demand and reused while its session still matches.
        /// </summary>
        CustomMissionBriefing missionBriefing;
        public bool BriefingShowing = false;
        /// <summary>
        /// Pops the briefing if it is already on the stack, rebuilds it only when the session
        /// differs, records its description text, then pushes it unless it is already the top
        /// popup.
        /// </summary>
        private void ShowMissionBriefing(SessionDescription sessionDescription)
        {
            BriefingShowing = true; // for some reason even SHOWING the briefing requires we disable updating the popup contents.
            if (Manager.PopupStack.Contains(missionBriefing))
                Manager.Pop(missionBriefing);

            // CompareSession keeps the existing briefing when the same session is shown again;
            // otherwise a new one is built and its text becomes the value that later updates
            // compare against.
            if (missionBriefing == null || !missionBriefing.CompareSession(sessionDescription)) {
                missionBriefing = new CustomMissionBriefing(Manager, sessionDescription, this);
                // A null description is stored as an empty string so the Equals calls in
                // OnModelChanged and ShowState can be made on it.
                _lastWorldDescriptionText = sessionDescription.Description == null ? "" : sessionDescription.Description;
                
            }
                

            if (Manager.PopupStack.Peek() != missionBriefing)
                Manager.Push( missionBriefing );
        }

        /// <summary>
        /// With timers enabled the commander timer eases to y = ContentHeight - 32; the map and
        /// observer widgets slide in either way.
        /// </summary>
        public void ShowCommanderSelection()
        {
            if( _model.IsTimerEnabled() )
            {
                _commanderSelectionTimer.AnimateTo( ( Screen.Width - _commanderSelectionTimer.ContentWidth ) / 2, _commanderSelectionTimer.ContentHeight - 32, DEFAULT_TITLE_FADE_DURATION ).Ease( UIUtils.EaseInHard );
                _commanderSelectionTimer.Visible = true;
            }

            ShowMapAndObserverWidgets();
        }
        /// <summary>
        /// Sends the timer to twice its height above the top edge; it stays Visible, only off
        /// screen.
        /// </summary>
        public void HideCommanderSelection()
        {
            if( _model.IsTimerEnabled() )
                _commanderSelectionTimer.AnimateTo( ( Screen.Width - _commanderSelectionTimer.ContentWidth ) / 2, -_commanderSelectionTimer.ContentHeight * 2, DEFAULT_TITLE_FADE_DURATION ).Ease( UIUtils.EaseInHard );
        }

        /// <summary>
        /// The observer widget eases to the origin over 0.5 s; the map widget jumps to y 0 with
        /// zero duration after a 0.25 s delay, keeping its x.
        /// </summary>
        public void ShowMapAndObserverWidgets()
        {
            _observerInfo.AnimateTo( 0, 0, 0.5f ).Ease( Ease.CubeOut );
            _mapInfo.AnimateTo( _mapInfo.LayoutRect.X, 0, 0f, delay: 0.25f ).Ease( UIUtils.EaseInHard );
        }

        /// <summary>
        /// Both widgets move 200 pixels above the top over 0.25 s, keeping their x.
        /// </summary>
        public void HideMapAndObserverWidgets()
        {
            _observerInfo.AnimateTo( _observerInfo.LayoutRect.X, -200, 0.25f ).Ease( Ease.CubeOut );
            _mapInfo.AnimateTo( _mapInfo.LayoutRect.X, -200, 0.25f ).Ease( Ease.CubeOut );
        }

        /// <summary>
        /// Sets deck-phase music, retitles the screen, bounces the deck timer to y 320 when timers
        /// are enabled, and hides match options and the observer toggle unless progress is still at
        /// or before commander selection.
        /// </summary>
        public void ShowDeckSelection()
        {
            var primaryLocalPlayer = _model.GetFirstLocalPlayer();
            var firstPlayer = _model.GetNonSpectators().FirstOrDefault();

            if( primaryLocalPlayer != null )
            {
                // A Player passes faction + 1 (faction 0 gives 1) and a spectator passes 0; with
                // no local player the first non-spectator's faction is passed unchanged.
                Singleton<MusicManager>.Use.SetMenuProgress( 2, primaryLocalPlayer.PlayerType == PlayerType.Player ? ( primaryLocalPlayer.Faction + 1 ) : 0 ); // Intro, Starting Faction
            }
            else if( firstPlayer != null )
            {
                Singleton<MusicManager>.Use.SetMenuProgress( 2, firstPlayer.Faction ); // Intro, Starting Faction
            }

            SetTitle( Localization.Get( LocString.CL_HeadingRecruit ) );
			
            if( _model.IsTimerEnabled() )
            {
                _deckSelectionTimer.Visible = true;
                _deckSelectionTimer.AnimateTo( ( Screen.Width - _deckSelectionTimer.ContentWidth ) / 2, 320, 0.5f ).Ease( UIUtils.EaseBounce );
            }

            // The observer hint mirrors the match options hint here.
            _lobbyOptionsHint.Visible = !_model.IsRankedLobby() && _model.LobbyInfo.MatchProgress <= MatchProgress.MP_ChoosingCommander;
            if( _observerHint != null )
                _observerHint.Visible = _lobbyOptionsHint.Visible;
            ShowMapAndObserverWidgets();
        }

        /// <summary>
        /// Music returns to menu progress 1, the title returns to commander selection, and the deck
        /// timer moves above the screen.
        /// </summary>
        public void HideDeckSelection()
        {
            Singleton<MusicManager>.Use.SetMenuProgress( 1, 0 ); // Back to "Main Menu" starting state
            SetTitle( Localization.Get( LocString.CL_HeadingSelectCommander ) );

            _deckSelectionTimer.AnimateTo( ( Screen.Width - _deckSelectionTimer.ContentWidth ) / 2, -_deckSelectionTimer.ContentHeight * 2, DEFAULT_TITLE_FADE_DURATION ).Ease( UIUtils.EaseInHard );
        }

        /// <summary>
        /// Re-lays out the deck popups of all four slots; UpdateLobbyPopup skips slots beyond the
        /// map's slot count.
        /// </summary>
        public void UpdateDeckOptions()
        {
			for( int i = 0; i < 4; ++i )
                UpdateLobbyPopup( LobbyPopupType.DeckSelection, i );
        }
		
        /// <summary>
        /// Only the popup of type t in slot index is laid out, and only when that slot exists on
        /// the current map.
        /// </summary>
        private void UpdateLobbyPopup( LobbyPopupType t, int index )
        {
            for( int j = 0; j < (int)LobbyPopupType.NumLobbyPopupTypes; j++ )
            {
                int popupX = ComputePopupX( index, j );
                

                if( j == (int)t && index < _model.LobbyInfo.WorldDescription.NumMapSlots() )
                   _lobbyPopups[index, j].Layout();
            }
        }
        
        /// <summary>
        /// Brings the popup of type t in slot index on screen and hides the slot's other type, or
        /// hides both when t is NumLobbyPopupTypes. The vertical target is centred, raised to at
        /// least 175, then pulled up so it ends 50 pixels above the bottom.
        /// </summary>
        private void DisplayLobbyPopup( LobbyPopupType t, int index, LobbyPopupTweenDir dir )
        {
            for( int j = 0; j < (int)LobbyPopupType.NumLobbyPopupTypes; j++ )
            {
                int popupX = ComputePopupX( index, j );

                if( j == (int)t && index < _model.LobbyInfo.WorldDescription.NumMapSlots() ) // check the current map size, otherwise popups for slots beyond it would be moved out of the viewport
                {
                    int popupHeight = _lobbyPopups[index, j].ContentHeight;
                    // On a 1080-high screen a 600-high popup gets (1080 - 600) / 2 = 240, which
                    // passes both checks; a 900-high popup gets 90, is nudged to 175, then
                    // overflows 1030 and is set to 1080 - 50 - 900 = 130.
                    int popupY = (Screen.Height - popupHeight) / 2;

                    if( popupY < 175 ) // nudge popup down so that map image doesn't overlap it
                        popupY = 175;

                    if( popupY + popupHeight > Screen.Height - 50 ) // If still overflowing, move up so that it's displayed within screen
                        popupY = Screen.Height - 50 - popupHeight;

                    // Skips the tween when the popup is already visible and headed for the same
                    // spot, so repeated model updates do not restart the bounce.
                    if( _lobbyPopups[index, j].DestX != popupX || _lobbyPopups[index, j].DestY != popupY || !_lobbyPopups[index, j].Visible )
                    {
                        // Cancel stops any running hide tween, and clearing Hiding lets a later
                        // HideLobbyPopup start a fresh exit.
                        _lobbyPopups[index, j].Cancel();
                        _lobbyPopups[index, j].Hiding = false;

                        // A hidden or off-screen popup snaps to its target x first while keeping
                        // its current y, so it enters with a vertical slide only.
                        if( !_lobbyPopups[index, j].Visible || !_lobbyPopups[index, j].LayoutRect.Intersects( new Rectangle( 0, 0, Screen.Width, Screen.Height ) ) )
                        {
                            _lobbyPopups[index, j].Visible = true;
                            _lobbyPopups[index, j].AnchoredRect = AnchoredRect.CreateTopLeftAnchored( popupX, _lobbyPopups[index, j].Y, _lobbyPopups[index, j].ContentWidth, _lobbyPopups[index, j].ContentHeight );
                        }

                        _lobbyPopups[index, j].AnimateTo( popupX, popupY, 0.5f ).Ease( UIUtils.EaseBounce );
                    }
                }
                else
                {
                    HideLobbyPopup( j, index, dir );
                }
            }

            // The sentinel used by HidePopups leaves _lastPopupType on the last real type, so
            // input routing still has a valid popup type.
            if( t != LobbyPopupType.NumLobbyPopupTypes )
                _lastPopupType = t;
        }

        /// <summary>
        /// Starts one 0.25 s exit tween to the x from ComputePopupX, either to just above the top
        /// edge or 250 pixels below the bottom; the Hiding flag makes repeat calls do nothing until
        /// DisplayLobbyPopup clears it. The popup stays Visible, only off screen.
        /// </summary>
        private void HideLobbyPopup( int popupType, int playerIndex, LobbyPopupTweenDir dir )
        {
            int popupX = ComputePopupX( playerIndex, popupType );

            if( !_lobbyPopups[playerIndex, popupType].Hiding )
            {
                _lobbyPopups[playerIndex, popupType].Hiding = true;
                _lobbyPopups[playerIndex, popupType].Cancel();
                if( dir == LobbyPopupTweenDir.Up )
                    _lobbyPopups[playerIndex, popupType].AnimateTo( popupX, -_lobbyPopups[playerIndex, popupType].ContentHeight, 0.25f ).Ease( UIUtils.EaseInHard );
                else
                    _lobbyPopups[playerIndex, popupType].AnimateTo( popupX, Screen.Height + 250, 0.25f ).Ease( UIUtils.EaseInHard );
            }
        }

        /// <summary>
        /// Commander popups are packed in a row centred on the screen; deck popups are spaced by
        /// their width plus 40 around the centre, e.g. width 400 with two slots puts slot 0 at 977
        /// + (0 - 1) * 440 = 537 on a 1920 screen.
        /// </summary>
        private int ComputePopupX( int index, int j )
        {
            if( j == (int)LobbyPopupType.CommanderSelection ) // commander popups
            {
                int numPlayers = _model.LobbyInfo.WorldDescription.NumMapSlots();
                // Up to three slots get 40-pixel gaps; four slots sit edge to edge.
                int commanderSpacing = numPlayers > 3 ? 0 : 40;
                int commanderWidth = _lobbyPopups[index, j].ContentWidth;
                int handWidth = numPlayers * (commanderWidth + commanderSpacing);
                // Worked example, 1920 wide, popup width 400: two slots give handWidth 2 * 440 =
                // 880 and left (1920 - 895) / 2 = 512, so slot 1 lands at 512 + 400 + 40 = 952;
                // four slots give handWidth 1600, left 152 and slot 3 at 1352.
                int commandersLeft = (Screen.Width - ( screenMarginTotal + handWidth )) / 2;

                return commandersLeft + index * commanderWidth + index * commanderSpacing;
            }
            // else deck options should be in their regular 'dial' positions
            return screenMarginLeft + (Screen.Width - screenMarginTotal) / 2 + (int)((index - _model.LobbyInfo.WorldDescription.NumMapSlots() / 2f) * (_lobbyPopups[index, j].ContentWidth  + 40)); // x is based on the width of each dialog.
        }

        /// <summary>
        /// Passing the NumLobbyPopupTypes sentinel hides both popup types in all four slots in the
        /// given direction.
        /// </summary>
        private void HidePopups( LobbyPopupTweenDir hideDirection )
        {
            for( int i = 0; i < 4; ++i )
                DisplayLobbyPopup( LobbyPopupType.NumLobbyPopupTypes, i, hideDirection );
        }

        /// <summary>
        /// -1 means the gamepad has no Player-type slot to focus, so back means leaving the lobby;
        /// otherwise the press goes to the focused slot's popup of the last shown type.
        /// </summary>
        private void OnBackPressed( Button button, int gamepadIndex )
        {
            int backIndex = GetFocusedBackSlot( gamepadIndex );
            if( backIndex == -1 )
            {
                // A null player is handled inside AttemptLeaveLobby.
                AttemptLeaveLobby( _model.GetLocalPlayerAtGamepad( gamepadIndex ) );
            }
            else
            {
                _lobbyPopups[backIndex, (int)_lastPopupType].OnBackPressed(gamepadIndex);
            }
        }

        /// <summary>
        /// Acts on the first local player whichever gamepad pressed: a spectator asks to become a
        /// Player, and a Player with other local players must confirm first, because becoming an
        /// observer offline also removes them.
        /// </summary>
        private void ToggleObserver( Button b, int gp )
        {
            Armada.Network.PlayerInfo primaryLocalPlayer = _model.GetFirstLocalPlayer();

            if (primaryLocalPlayer == null) {
                DebugTools.Write("CustomLobbyView.ToggleObserver( gp={0} ) called but primaryLocalPlayer=null.", gp,
                    DebugTools.Categories.None, DebugTools.Importance.WARNING);
                return;
            }

            DebugTools.Info(Categories.None)?.Emit(
                "CustomLobbyView.ToggleObserver( gp={0} ) called; " +
                    "primaryLocalPlayer={1}, primaryLocalPlayer.PlayerType={2}.",
                gp, primaryLocalPlayer.Id.ToDebugString(), primaryLocalPlayer.PlayerType);

            switch (primaryLocalPlayer.PlayerType) {
                case PlayerType.Spectator:
                    BecomePlayer(primaryLocalPlayer);
                    break;
                
                case PlayerType.Player:
                    LobbyInfo Lo = _model.LobbyInfo;
                    List<PlayerInfo> playerList = Lo.Players;
                    List<PlayerInfo> secondaryLocalPlayers = playerList
                    .Where(p => p.NetworkType == NetworkTypes.Local && p != primaryLocalPlayer).ToList();

                    // With no other local players nothing else is affected, so the switch happens
                    // without a prompt.
                    if (secondaryLocalPlayers.Count == 0) {
                        BecomeObserver(primaryLocalPlayer, secondaryLocalPlayers);
                        break;
                    }

                    DisplayBecomeSpectatorConfirmation(
                        onConfirm: () => BecomeObserver(primaryLocalPlayer, secondaryLocalPlayers),
                        onCancel: () => {} /* no-op */
                    );
                    break;
                
            }
        }

        /// <summary>
        /// Requests Player type, and when the faction is negative also requests the next available
        /// faction after it.
        /// </summary>
        private void BecomePlayer(PlayerInfo primaryLocalPlayer)
        {
            DebugTools.Info(Categories.None)?.Emit(
                "CustomLobbyView.BecomePlayer( pid={0} ) called.",
                primaryLocalPlayer.Id.ToDebugString());

            PlayerInfo pi = primaryLocalPlayer;
            _controller.RequestSetPlayerType(pi.Id, PlayerType.Player);
            if (pi.Faction < 0) {
                int nextFaction = _model.GetNextAvailableFaction(pi.Faction);
                _controller.RequestSetFaction(pi.Id, nextFaction);
            }
        }

        /// <summary>
        /// Requests spectator type for the primary player; in an offline lobby every secondary
        /// local player is then removed, while online they stay.
        /// </summary>
        private void BecomeObserver(
            PlayerInfo primaryLocalPlayer,
            List<PlayerInfo> secondaryLocalPlayers)
        {
            DebugTools.Assert(secondaryLocalPlayers != null, "secondaryLocalPlayers == null");

            DebugTools.Info(Categories.None)?.Emit(
                "CustomLobbyView.BecomeObserver() called\n   " +
                "primaryLocalPlayer={0}\n   secondaryLocalPlayers={1}",
                primaryLocalPlayer.Id.ToDebugString(),
                DebugTools.ListToString(
                    secondaryLocalPlayers?.Select(pi => pi.Id.ToDebugString()).ToList()));

            _controller.RequestSetPlayerType(primaryLocalPlayer.Id, PlayerType.Spectator);

            // Online status is read from LobbyManager's active lobby rather than from
            // _lobbyInterface.
            LobbyInterface active = LobbyManager.Use.ActiveLobby;
            bool lobbyIsOnline = active.IsOnlineGame;
            if (!lobbyIsOnline) {
                foreach (var otherLp in secondaryLocalPlayers)
                    _controller.RemoveLocalPlayer(otherLp.Id);
            }
        }

        /// <summary>
        /// Only the gamepad of the player in charge opens match options. Map, mod and password
        /// buttons are added only for the owner or an offline match; anyone else gets the titled
        /// list without them.
        /// </summary>
        private void OnMatchOptionsButton( Button unused, int gp )
        {

            if (gp != (int)Screen.Game.PlayerInCharge.Value)
            {
                return;
            }

            // Display popup that allows resetting of players in lobby
            ScreenButtonList<GUIShell> matchOptions = new ScreenButtonList<GUIShell>( Manager, PaneStyle.Fast, new Point2( 300, -Screen.Height ), new Point2( 810, 400 ), true, Localization.Get( LocString.CL_HeadingMatchOptions ) );

            if( _controller.IsLocalOwner || !_controller.IsOnlineMatch ) // All non-online players get to change lobby options
            {
                matchOptions.AddButton( Localization.Get( ArmadaData.LocString.LobbyView_ChangeMap ), _model.LobbyInfo.WorldDescription.Name, AudioManager.ButtonStyle.Normal,
                    ( b, id ) =>
                    {
                        // Shared by both map screens: applies the chosen world, seed and flag,
                        // then closes the options list.
                        Action<SessionDescription, string, bool> sch =
                            (w, s, u) =>
                            {
                                _controller.RequestSetWorld(w, s, u);
                                matchOptions.Close();
                            };

                        ScreenWorldType screen;
                        // With workshop support and crossplay disabled the ScreenWorldType picker
                        // is used; in every other case ScreenWorldGen opens.
                        if (PlatformManager.Use.SupportsWorkshop() && (_model.LobbyInfo.DisableCrossplay))
                        {
                            screen = new ScreenWorldType(Manager, _model.LobbyInfo.WorldDescription, _model.LobbyInfo.WorldRandomSeed, _model.LobbyInfo.ShowMapInUi, !_controller.IsOnlineMatch, sch);
                            Manager.Push(screen);
                        }
                        else
                        {
                            ScreenWorldGen sc = new ScreenWorldGen(Manager, _model.LobbyInfo.WorldDescription, _model.LobbyInfo.WorldRandomSeed, _model.LobbyInfo.ShowMapInUi, sch);
                            Manager.Push(sc);
                        }
                    } );

                if( PlatformManager.Use.SupportsWorkshop() )
                {
                    // Mods can be chosen when crossplay is disabled or the match is offline.
                    if (_model.LobbyInfo.DisableCrossplay || !_controller.IsOnlineMatch)
                    {
                        matchOptions.AddButton(Localization.Get(ArmadaData.LocString.CL_Mods), DataSet.Active.GetModInfo().ModName, AudioManager.ButtonStyle.Normal,
                            (b, id) =>
                            {
                                Action<ModInfo> callback = (modInfo) =>
                                {
                                    ModInfo oldInfo = DataSet.Active.GetModInfo();
                                    // Picking a different mod first asks the controller to reset
                                    // players and then sets the mod; picking the same mod only
                                    // sends it again.
                                    if( oldInfo != modInfo )
                                        _controller.RequestResetPlayers();
                                    _controller.RequestSetMod(modInfo);
                                    matchOptions.Close();
                                };

                                ScreenWorkshopModSelection modScreen = new ScreenWorkshopModSelection(Manager, callback, _lobbyInterface.IsModTest);
                                Manager.Push(modScreen);
                            });
                    }
                }

                if (_controller.IsOnlineMatch)
                {
                    // Declared before assignment so the lambda can update the button text after a
                    // password is entered.
                    MainMenuButton _passwordButton = null;
                    _passwordButton = ( MainMenuButton )matchOptions.AddButton( Localization.Get( ArmadaData.LocString.LobbyView_PasswordNone ), AudioManager.ButtonStyle.Normal, ( btn ) =>
                    {
                        var textEntryScreen = new ScreenTextEntry( Manager,
                            Localization.Get( ArmadaData.LocString.LobbyView_Password ),
                            new Rectangle( Manager.MenuScreen.Width / 2 - 205, -684, 411, 684 ),
                             new Point2( ( Manager.MenuScreen.Width - 411 ) / 2, ( Manager.MenuScreen.Height - 684 ) / 2 ),
                            ( string str ) =>
                            {
                                // Sends the password to the lobby data; an empty string shows the
                                // none label on the button instead.
                                _lobbyInterface.RequestSetData( LobbyHashKeys.LOBBY_PASSWORD, str );

                                if( !string.IsNullOrEmpty( str ) )
                                    _passwordButton.Text = str;
                                else
                                    _passwordButton.Text = Localization.Get( ArmadaData.LocString.LobbyView_PasswordNone );
                            },
                            ( string str ) =>
                            {
                                Manager.Push( new ScreenMessage<ArmadaMenuManager>( Manager, Localization.Get( ArmadaData.LocString.LobbyView_PasswordInvalid ), PaneStyle.Error ) );
                            }, PaneStyle.Small );


                        // Entry is capped at 12 characters.
                        textEntryScreen.Contents.MaxLength = 12;

                        // If default password, default to empty screen, otherwise default to existing password.
                        if( string.Equals( _model.LobbyInfo.LobbyPassword, LobbyInterface.DefaultPassword ) )
                            textEntryScreen.Contents.Text = string.Empty;
                        else if( !string.IsNullOrEmpty( _model.LobbyInfo.LobbyPassword ) )
                            textEntryScreen.Contents.Text = _model.LobbyInfo.LobbyPassword;

						Manager.Push( textEntryScreen );
                    } );

                    // Null, empty and the default password all display as none.
                    string passwordText = string.IsNullOrEmpty( _model.LobbyInfo.LobbyPassword ) || string.Equals( _model.LobbyInfo.LobbyPassword, LobbyInterface.DefaultPassword ) ? Localization.Get( ArmadaData.LocString.LobbyView_PasswordNone ) : _model.LobbyInfo.LobbyPassword;
                    _passwordButton.Title = Localization.Get(ArmadaData.LocString.LobbyView_SetPassword);
                    _passwordButton.Text = passwordText;
                }
            }
            matchOptions.CenterContentsOnScreen();
            Manager.Push( matchOptions );
        }

        /// <summary>
        /// Hides the lobby before pushing the options screen on top.
        /// </summary>
        private void OnGameOptionsPressed(Button obj, int gp)
        {
            Hide();
            Manager.Push(new ScreenOptionsSelect(Manager));
        }

        /// <summary>
        /// Lists every non-bot player in LobbyManager's custom lobby model, each button opening
        /// that player's platform profile.
        /// </summary>
        private void OnPlayerOptions(Button btn, int gp)
        {
            ScreenButtonList<ArmadaMenuManager> playerOptions = new ScreenButtonList<ArmadaMenuManager>( Manager, PaneStyle.Small, new Point2( 300, -Screen.Height ), new Point2( 810, 400 ), true, Localization.Get( LocString.CL_HeadingPlayerOptions ) );

            foreach (var player in LobbyManager.Use.CustomLobbyModel.LobbyInfo.Players)
            {
                if (player.NetworkType != NetworkTypes.Bot)
                {
                    playerOptions.AddButton(player.Id.Name, player.Id, AudioManager.ButtonStyle.Main, (b, id) =>
                    {
                        PlatformManager.Use.ViewProfile(player.Id, player.Platform);
                    });
                }
            }
            playerOptions.CenterContentsOnScreen();
            Manager.Push( playerOptions );
        }

        /// <summary>
        /// Checks in order: a full lobby plays an invalid cue, a gamepad already tied to a local
        /// player shows the split-screen prompt, and otherwise the pad's existing local user, or
        /// one acquired through the GalaxyManager cast, is added by the controller. Failing to get
        /// a user throws.
        /// </summary>
        private void AddLocalPlayer(Button btn, int gamepadIndex)
        {
            DebugTools.Write("GA_Log: CustomLobbyView.AddLocalPlayer(btn={0},gamepadIndex={1}) called.",
                btn, gamepadIndex,
                DebugTools.Categories.CustomLobbyEvents, DebugTools.Importance.VERBOSE);
            LobbyInterface li = LobbyManager.Use.ActiveLobby;
            int numFilled = li.GetNumMembers();
            int maxAllowed = li.GetMaxMembers();
            // Example: with 4 of 4 members the request is refused with only a sound.
            if (numFilled >= maxAllowed) {
                Singleton<AudioManager>.Use.PlayCue("event:/ui/menu_army_invalid", 1f, 0f, 1f);
                return;
            }
            PlayerInfo currentPlayer = _model.GetLocalPlayerAtGamepad(gamepadIndex);
            if (currentPlayer != null) {
                ScreenMessage<ArmadaMenuManager> screenMessage = new ScreenMessage<ArmadaMenuManager>(Manager, Localization.Get(LocString.CL_SplitScreenControllerPrompt), PaneStyle.Confirm);
                Manager.Push(screenMessage);
                return;
            }
            User newLocalPlayer = PlatformManager.Use.GetLocalUser((PlayerIndex)gamepadIndex, false);
            if (newLocalPlayer == null) {
                newLocalPlayer = (PlatformManager.Use as Armada.Network.GalaxyManager).AquireLocalUser((PlayerIndex)gamepadIndex);
                if (newLocalPlayer == null)
                    throw new Exception("Player.Nil returned by AquireLocalUser");
            }
            // if newLocalPlayer is still null
            if (newLocalPlayer == null)
                throw new Exception("Player.Nil returned by GetLocalPlayer");
            bool lobbyIsOnline = li.IsOnlineGame;
            _controller.AddLocalPlayer(newLocalPlayer);
        }

        /// <summary>
        /// Fills the focused slot's deck popup with a random deck built from the options open to
        /// this player, then requests ChoosingDeck state for that player; no focused slot means
        /// nothing happens.
        /// </summary>
        private void DefaultDeck( Button b, int gp )
        {
            int deckFocusedSlot = GetFocusedSlot( gp );
            if( deckFocusedSlot == -1 )
                return;

            Armada.Network.PlayerInfo p = _model.GetLocalPlayerAtGamepad( gp );
            IEnumerable<string> options = GameUtils.DeterminePlayerDeckOptions( _model.LobbyInfo.WorldDescription, p );
            // Deck size is capped by the available options: 8 options and a world deck size of 10
            // give a deck of 8.
            int deckSize = Math.Min( options.Count(), _model.LobbyInfo.WorldDescription.DeckSize );
            DeckData deck = GameUtils.CreateRandomDeck( new NetRandom( GameUtils.NextRandomSeedInt() ), options, deckSize, 1, deckSize );
            LobbyPopupDeckOptions deckOptions = _lobbyPopups[deckFocusedSlot, (int)LobbyPopupType.DeckSelection] as LobbyPopupDeckOptions;
            deckOptions.SetDeck( deck );

            _controller.RequestSetPlayerState( p.Id, PlayerLobbyState.ChoosingDeck );
        }

        /// <summary>
        /// Each message variant also moves all popups upward off screen while the message is shown.
        /// </summary>
        public void DisplayLobbyMessage( string message )
        {
            ScreenMessage<ArmadaMenuManager> screen = new ScreenMessage<ArmadaMenuManager>( Manager, message, PaneStyle.Confirm );
            Manager.Push( screen );
            HidePopups( LobbyPopupTweenDir.Up );
        }

        /// <summary>
        /// Input on the message goes to the player in charge, or gamepad 0 when none is set.
        /// </summary>
        public void DisplayLobbyMessage( string message, System.Action onConfirm, System.Action onCancel, bool respectListenIndex = false )
        {
            ScreenMessage<ArmadaMenuManager> screen = new ScreenMessage<ArmadaMenuManager>( Manager, message, PaneStyle.Confirm, onConfirm, onCancel );

            screen.ChangeGamepadIndex( Screen.Game.PlayerInCharge.GetValueOrDefault(), respectListenIndex );
            Manager.Push( screen );
            HidePopups( LobbyPopupTweenDir.Up );
        }

        /// <summary>
        /// Confirm and cancel are logged to the console before the callbacks run, and either
        /// callback may be null.
        /// </summary>
        public void DisplayBecomeSpectatorConfirmation(System.Action onConfirm, System.Action onCancel) {
            ConfirmSpectateMessage screen = new ConfirmSpectateMessage(Manager,
                Localization.Get(LocString.CL_PromptConfirmSpectate),
                PaneStyle.Confirm, () => {
                    Console.WriteLine("ConfirmSpectateMessage.onConfirm");
                    onConfirm?.Invoke();
                }, () => {
                    Console.WriteLine("ConfirmSpectateMessage.onCancel");
                    onCancel?.Invoke();
                });
            Manager.Push(screen);
            HidePopups(LobbyPopupTweenDir.Up);
        }

        /// <summary>
        /// Ranked leaves show a loss warning unless the first remote player is flagged as a
        /// cheater, in which case the ordinary prompt appears and confirming records a draw before
        /// the callback runs. Cancelling does nothing.
        /// </summary>
        public void DisplayLeaveLobbyConfirmation(System.Action callback)
        {
            bool leavingRankedWithoutLoss = false;
            string msg;
            if (_model.IsRankedLobby())
            {
                PlayerInfo enemy = _model.LobbyInfo.Players.FirstOrDefault(p => p.NetworkType == NetworkTypes.Remote);
                if (enemy != null && enemy.IsCheater())
                {
                    msg = Localization.Get(LocString.CL_PromptWantToLeave);
                    leavingRankedWithoutLoss = true;
                }
                else
                {
                    msg = Localization.Get(LocString.CL_ArenaLeaveLobbyLossWarning);
                }
            }
            else
            {   // not ranked 
                msg = Localization.Get(LocString.CL_PromptWantToLeave);
            }
          
            var screen = new ConfirmLeaveMessage(Manager, msg, PaneStyle.Confirm, () => 
            {
                if (leavingRankedWithoutLoss)
                {
                    DebugTools.WriteLine("Not losing points for leaving the lobby.", DebugTools.Categories.None, false, DebugTools.Importance.INFO);
                    MatchmakingStats.Use.RecordDraw(true);
                }
                callback();
            }, () => { });

            Manager.Push(screen);
            HidePopups(LobbyPopupTweenDir.Up);
        }

        private void onCancel()
        {
            // NOP
        }

        /// <summary>
        /// Decides what leaving means for one player, checked in order: a bot is removed, a
        /// spectator leaves the whole lobby, the platform's active user leaves the lobby, and any
        /// other local player is only removed. A disconnected gamepad ends the call silently.
        /// </summary>
        public void AttemptLeaveLobby( PlayerInfo leavingPlayer )
        {
            PlayerId leavingPlayerId = PlayerId.Nil;
            NetworkTypes leavingNetType = NetworkTypes.Local;
            // Pending type for a null player keeps it out of the bot and spectator branches.
            PlayerType playerType = PlayerType.Pending;

            if (leavingPlayer == null)
            { // Happens when pressing B for no controllers with left shoulder button. Defaults to primary account.
                leavingPlayerId = Party.PrimaryLocalPlayer;
                leavingNetType = NetworkTypes.Local;
                playerType = PlayerType.Pending;
            } else {
                leavingPlayerId = leavingPlayer.Id;
                leavingNetType = leavingPlayer.NetworkType;
                playerType = leavingPlayer.PlayerType;
            }

            var netPlayerId = leavingPlayerId.NetId;                
            // The leaving player's gamepad index selects which local user is compared with the
            // signed-in user.
            var gamepadIndex = Party.Active.GetGamepadIndex( leavingPlayerId );
            
            if( leavingNetType == NetworkTypes.Bot ) {
                _controller.RemoveLocalPlayer( leavingPlayerId );
                return;
            }

            if( playerType == PlayerType.Spectator ) {
                _controller.LeaveLobby( new EventArgsNetwork() );
                return;
            }

            User signedInUser = PlatformManager.Use.GetActiveUser();
            // Without an active user the call throws before any lobby change.
            if( signedInUser == null )
                throw new Exception( "PlatformManager.Use.GetActiveUser returned null" );

            User leavingLocalPlayer = PlatformManager.Use.GetLocalUser( (PlayerIndex)gamepadIndex, false );
            if( leavingLocalPlayer == null )
            {
                // Gamepad is disconnected, do nothing
                return;
            }
            bool isSignedInLocalPlayer = signedInUser == leavingLocalPlayer;
            LobbyInfo li = _model.LobbyInfo;
            List<PlayerInfo> players = li.Players;
            if( isSignedInLocalPlayer )
            {
                // Example: alone with no remote players, the lobby is left at once; with one
                // remote player or a second local player, the confirmation comes first.
                if( players.Any( a => a.NetworkType == NetworkTypes.Remote ) || players.Count( a => a.NetworkType == NetworkTypes.Local ) > 1 )
                {
                    DisplayLeaveLobbyConfirmation( () => 
                    {
                        var args = new EventArgsNetwork();
                        _controller.LeaveLobby( args );
                    } );
                }
                else
                {
                    var args = new EventArgsNetwork();
                    _controller.LeaveLobby( args );
                }
                return;
            }

            bool lobbyIsOnline = LobbyManager.Use.ActiveLobby.IsOnlineGame;
            if( !lobbyIsOnline )
                _controller.RemoveLocalPlayer( leavingPlayerId );
            else
            {
                _controller.RemoveLocalPlayer( leavingPlayerId );
            }
        }

        /// <summary>
        /// Widgets and hints always refresh; while a briefing shows only the snapshot is advanced,
        /// so later comparisons start from this state. Otherwise popups get fresh data, phase or
        /// map changes replay HideState and ShowState, and a new briefing is shown.
        /// </summary>
        public void OnModelChanged(object sender, EventArgs args) {
            DebugTools.Info(Categories.CustomLobbyEvents)?.Emit("CustomLobbyView.OnModelChanged() called");

            _mapInfo.OnLobbyUpdate();
            _observerInfo.OnLobbyUpdate();
            UpdateButtonHints();

            if (BriefingShowing) {
                _lastModelUpdate = _model.LobbyInfo;
                return;
            }

            // Each popup of both types in slot i gets the non-spectator whose PlayerSlot is i, or
            // null for an empty slot.
            List<PlayerInfo> nonSpectators = _model.GetNonSpectators();
            for( int i = 0; i < 4; ++i )
            {
                for( int j = 0; j < (int)LobbyPopupType.NumLobbyPopupTypes; ++j )
                {
                    Armada.Network.PlayerInfo pi = null;
                    foreach( var ns in nonSpectators ) {
                        if( (int)ns.PlayerSlot == i ) {
                            pi = ns;
                            break;
                        }
                    }

                    _lobbyPopups[i, j].OnLobbyDataUpdate( pi );
                }
            }

            if( _model.LobbyInfo.MatchProgress != _lastModelUpdate.MatchProgress )
            {
                // Before switching phase, any popups stacked above this view are popped, but only
                // when this view is itself on the popup stack.
                if (Manager.PopupStack.Contains(this)) // Commander selection is enabled
                {
                    while (Manager.TopMostPopup != this && Manager.TopMostPopup != null)
                    {
                        Manager.PopPopup(Manager.TopMostPopup);
                    }
                }
                HideState( _lastModelUpdate.MatchProgress );
                // Moving forward, such as commander to deck selection, uses Down; moving back uses
                // Up.
                ShowState( _model.LobbyInfo.MatchProgress, _model.LobbyInfo.MatchProgress > _lastModelUpdate.MatchProgress ? LobbyPopupTweenDir.Down : LobbyPopupTweenDir.Up );
            }
            else if( !_model.LobbyInfo.WorldDescription.Equals( _lastModelUpdate.WorldDescription ))
            {
                // A map change within the same phase replays that phase so popups are placed again
                // for the new slot count.
                HideState( _lastModelUpdate.MatchProgress );
                ShowState( _model.LobbyInfo.MatchProgress, LobbyPopupTweenDir.Up );
            }

            // The briefing reappears only for a non-empty description that differs from the last
            // one shown.
            if (_model.LobbyInfo.WorldDescription.Description != null && _model.LobbyInfo.WorldDescription.Description.Length > 0 && !( _lastWorldDescriptionText.Equals(_model.LobbyInfo.WorldDescription.Description) )) {
                ShowMissionBriefing(_model.LobbyInfo.WorldDescription);
            }


            // The snapshot is taken last so every check above compares against the previous
            // update.
            _lastModelUpdate = _model.LobbyInfo;
        }

        /// <summary>
        /// CancelInputs is set before closing so input handlers and focus lookups do nothing while
        /// the view shuts down. A non-zero error code adds an error message after the close.
        /// </summary>
        private void OnLobbyLeft( object sender, EventArgsLobbyLeft e )
        {
            CancelInputs = true;
            DebugTools.Info(Categories.CustomLobbyEvents)?.Emit(
                "CustomLobbyView closing from OnLobbyLeft. Error Code: {0}, Msg: {1}", e.Error, e.ErrorString ?? "null");
            Close();
            if( e.Error != 0 )
                Manager.Push( new ScreenMessage<ArmadaMenuManager>( Manager, e.ErrorString, PaneStyle.Error ) );
        }

        /// <summary>
        /// Plays the lobby-out cue for the two selection phases and runs their hide method; other
        /// phases have nothing to hide here.
        /// </summary>
        private void HideState( MatchProgress state )
        {
            if( state == MatchProgress.MP_ChoosingCommander || state == MatchProgress.MP_ChoosingDecks )
                Singleton<AudioManager>.Use.PlayCue( "event:/ui/pane_lobby_out", 1f, 0f, 1f );

            if( state == MatchProgress.MP_ChoosingDecks )
            {
                HideDeckSelection();
            }
            else if( state == MatchProgress.MP_ChoosingCommander )
            {
                HideCommanderSelection();
            }
        }

        /// <summary>
        /// Gives all four gamepads focus on this view, then sets up the phase: commander selection
        /// or earlier, deck selection, starting, in progress, or any other value. Button hints
        /// refresh at the end.
        /// </summary>
        private void ShowState( MatchProgress state, LobbyPopupTweenDir tweenDir )
        {
            for ( int i = 0; i < 4; ++i )
            {
                Screen.Focus( this, i );
            }

            if( state <= MatchProgress.MP_ChoosingCommander )
            {
                // Resetting here makes the mod description appear again at the next deck
                // selection.
                _modKnown = false;

                if( state == MatchProgress.MP_ChoosingCommander )
                    Singleton<AudioManager>.Use.PlayCue( "event:/ui/pane_lobby_in", 1f, 0f, 1f );

                ShowCommanderSelection();
                for( int i = 0; i < 4; ++i )
                    DisplayLobbyPopup( LobbyPopupType.CommanderSelection, i, tweenDir );

                // Fade is reset unless a fade-in is running, and the loading event is fired with
                // true, as in the other non-starting phases.
                if( !Manager.IsFadingIn )
                    Manager.ResetFade();

                _controller.ResetLocalMatchStartFadeTimer();
                GameWrapper.FireLoadingEvent( this, Localization.Get( LocString.LOAD_Loading ), true );

                if (_model.LobbyInfo.WorldDescription.Description != null  && _model.LobbyInfo.WorldDescription.Description.Length > 0 && !(_lastWorldDescriptionText.Equals(_model.LobbyInfo.WorldDescription.Description))) {
                    ShowMissionBriefing(_model.LobbyInfo.WorldDescription);
                }
                    
            }
            else if( state == MatchProgress.MP_ChoosingDecks )
            {
                Singleton<AudioManager>.Use.PlayCue( "event:/ui/pane_deck_in", 1f, 0f, 1f );
                ModInfo mod = DataSet.Active.GetModInfo();

                // A failed mod blocks deck selection: confirming the message closes the view and
                // leaves the lobby.
                if (mod.ModFailedToLoad)
                {
                    ScreenMessage<ArmadaMenuManager> screen = new ScreenMessage<ArmadaMenuManager>(Manager, "Mod failed to load. Please try re-joining the lobby.", PaneStyle.Confirm, onConfirm: () => {
                        Close();

                        var args = new EventArgsNetwork();
                        _controller.LeaveLobby(args);
                    });
                    Manager.Push(screen);
                }
                else if (!_modKnown && mod != null && !mod.ModPath.Equals(""))
                {
                    string description = Localization.Get("Mod: " + mod.ModName + "\n(" + mod.ModAuthors + ")\n\n" + mod.ModDescription + "\n ");
                    // Descriptions longer than 1000 characters are cut to their first 797 plus an
                    // ellipsis, 800 in all.
                    if (description.Length > 1000)
                    {
                        description = description.Substring(0, 797) + "...";
                    }
                    ScreenMessage<ArmadaMenuManager> screen = new ScreenMessage<ArmadaMenuManager>(Manager, description, PaneStyle.Confirm, onConfirm: () => { _modKnown = true; });
                    Manager.Push(screen);
                }
                else
                {
                    // Deck popups are displayed only in this branch, once the mod is known or it
                    // has no mod path.
                    ShowDeckSelection();

                    for (int i = 0; i < 4; ++i)
                        DisplayLobbyPopup(LobbyPopupType.DeckSelection, i, tweenDir);

                    if (!Manager.IsFadingIn)
                        Manager.ResetFade();

                    _controller.ResetLocalMatchStartFadeTimer();
                    GameWrapper.FireLoadingEvent(this, Localization.Get(LocString.LOAD_Loading), true);
                }
            }
            else if( _model.LobbyInfo.MatchProgress == MatchProgress.MP_Starting )
            {
                // The launch stinger uses the first local player's faction when that player is a
                // Player, else the faction of the first non-spectator in slot order.
                _modKnown = false;
                Armada.Network.PlayerInfo localPlayer = _model.GetFirstLocalPlayer();
                int faction = _model.GetNonSpectatorsSlotOrder().FirstOrDefault().Faction;

                if( localPlayer != null && localPlayer.PlayerType == PlayerType.Player)
                    faction = localPlayer.Faction;

                Singleton<AudioManager>.Use.PlayCue( "event:/ui/menu_nav_startgame", 1f, 0f, 1f );
                HideMapAndObserverWidgets();
                // ElementAtOrDefault gives null for a faction index outside the list instead of
                // throwing.
                Singleton<MusicManager>.Use.PlayLaunchStinger( DataSet.Active.Factions.ElementAtOrDefault( faction ) );
                // Fade and start request come before Hide, whose completion fires the loading
                // event with false.
                FadeOut( 1.25f );
                _controller.RequestMatchStart();

                Hide().OnComplete( () => GameWrapper.FireLoadingEvent( this, Localization.Get( LocString.LOAD_Loading ), false ) );
            }
            else if( _model.LobbyInfo.MatchProgress == MatchProgress.MP_InProgress )
            {
                // Joining a match already in progress skips the cue and stinger but otherwise
                // starts the same way.
                HideMapAndObserverWidgets();
                FadeOut( 1.25f );
                _controller.RequestMatchStart();

                Hide().OnComplete( () => GameWrapper.FireLoadingEvent( this, Localization.Get( LocString.LOAD_Loading ), false ) );
            }
            else
            {
                if( !Manager.IsFadingIn )
                    Manager.ResetFade();

                _controller.ResetLocalMatchStartFadeTimer();
                GameWrapper.FireLoadingEvent( this, Localization.Get( LocString.LOAD_Loading ), true );
            }

            UpdateButtonHints();
        }

        /// <summary>
        /// Sets menu music, the bunker scene and the lobby-in cue, focuses all gamepads, shows the
        /// current phase with unused popups hidden downward, then title and hints, and forces
        /// OnModelChanged to push current data into the popups. Input is allowed only when the 0.5
        /// s tween completes.
        /// </summary>
        public override Tween Show()
        {
            Singleton<MusicManager>.Use.SetMenuProgress( 1, 0 );
            Manager.SetScene(Scripts.MenuBackground.Scene.Bunker, true);
            Singleton<AudioManager>.Use.PlayCue( "event:/ui/pane_lobby_in", 1f, 0f, 1f );

            for( int i = 0; i < 4; ++i )
            {
                Screen.Focus( this, i );
            }

            ShowState( _model.LobbyInfo.MatchProgress, LobbyPopupTweenDir.Down );

            ShowTitle( DEFAULT_TITLE_FADE_DURATION );

            _buttonHints.Visible = true;

            // Null sender and args are fine because OnModelChanged reads neither.
            OnModelChanged( null, null );
            return _popupTweener.Tween( this, null, 0.5f ).OnComplete( AllowInput );
        }

        /// <summary>
        /// Popups exit downward when the game is starting and upward otherwise.
        /// </summary>
        public override Tween Hide()
        {
            HideState( _model.LobbyInfo.MatchProgress );
            HidePopups( _model.GameStarting ? LobbyPopupTweenDir.Down : LobbyPopupTweenDir.Up );

            HideTitle( DEFAULT_TITLE_FADE_DURATION );

            _buttonHints.Visible = false;
            return _popupTweener.Tween( this, null, 0.5f );
        }

        /// <summary>
        /// Skips the request while a fade-out is already running, so repeated phase changes do not
        /// restart it.
        /// </summary>
        private void FadeOut( float time, Action onComplete = null )
        {
            if( !Manager.IsFadingOut )
            {
                Manager.FadeOut( time, onComplete );
            }
        }

        /// <summary>
        /// Each timer ticks only in its own phase and only when timers are enabled, both from the
        /// controller's local timer.
        /// </summary>
        public override void Update( float _fElapsedTime )
        {
            base.Update( _fElapsedTime );
            if( _model.IsTimerEnabled() )
            {
                if( _model.LobbyInfo.MatchProgress == MatchProgress.MP_ChoosingDecks )
                    _deckSelectionTimer.UpdateTimer( _controller.GetLocalTimer() );
                else if( _model.LobbyInfo.MatchProgress == MatchProgress.MP_ChoosingCommander )
                    _commanderSelectionTimer.UpdateTimer( _controller.GetLocalTimer() );
            }
        }

       

        /// <summary>
        /// A or Start from a gamepad with no party member adds a local player when that hint is
        /// visible; otherwise A goes to the focused slot's current popup, and every other button
        /// falls through to the base handling.
        /// </summary>
        protected internal override bool OnPadButtonPressed( Buttons _button, int gamepadIndex )
        {
            DebugTools.Write("GA_Log: CustomLobbyView.OnPadButtonPressed(_button={0},gamepadIndex={1}) called.",
                _button, gamepadIndex,
                 DebugTools.Categories.CustomLobbyEvents, DebugTools.Importance.VERBOSE);

            if (CancelInputs) // Typcally when lobby is closing
                return true;

            DebugTools.Write("GA_Log: _addLocalPlayerHint.Visible) {0}",
                _addLocalPlayerHint.Visible,
                             DebugTools.Categories.CustomLobbyEvents, DebugTools.Importance.VERBOSE);

            if (Party.Active.GetMemberUsingGamepad(gamepadIndex) == null) {
                if (_button == Buttons.A || _button == Buttons.Start)
                {
                    if (_addLocalPlayerHint.Visible) {
                        AddLocalPlayer(null, gamepadIndex);
                        return true;
                    }
                }
            }

            if( _button == Buttons.A )
            {
                int deckFocusedSlot = GetFocusedSlot( gamepadIndex );
                if( deckFocusedSlot >= 0 )
                {
                    _lobbyPopups[deckFocusedSlot, (int)_lastPopupType].OnPadAPress( gamepadIndex );
                    return true;
                }
            }

            return base.OnPadButtonPressed( _button, gamepadIndex );
        }

        /// <summary>
        /// Moves go to the focused popup; with no focused slot the move is dropped rather than
        /// passed to the base class.
        /// </summary>
        protected internal override void OnPadMove(Direction _direction, int gamepadIndex)
        {
            if (CancelInputs) // Typcally when lobby is closing
                return;
            
            int deckFocusedSlot = GetFocusedSlot( gamepadIndex );
            if( deckFocusedSlot == -1 )
                return;

            _lobbyPopups[deckFocusedSlot, (int)_lastPopupType].OnPadMoveInternal(_direction);
        }

        /// <summary>
        /// Keys are treated as coming from the keyboard player's index; keys the focused popup does
        /// not handle go to the base class.
        /// </summary>
        protected internal override bool OnKeyPress( Keys _key )
        {
            if (CancelInputs) // Typcally when lobby is closing
                return true;

            int deckFocusedSlot = GetFocusedSlot((int)Screen.Game.InputMgr.KeyboardPlayerIndex );
            if( deckFocusedSlot == -1 )
                return base.OnKeyPress( _key );

            if( _lobbyPopups[deckFocusedSlot, (int)_lastPopupType].OnKeyPressInternal( _key ) )
                return true;
            
            return base.OnKeyPress( _key );
        }

        /// <summary>
        /// Returns the slot whose popup the gamepad drives, or -1. In commander selection it is the
        /// first controlled Player still below ChoosingDeck; when all are past it, an owner is sent
        /// to the next available slot and anyone else gets -1. In other phases it is the gamepad's
        /// own slot, or the first controlled player's slot when that player is not a Player.
        /// </summary>
        private int GetFocusedSlot( int gamepadIndex )
        {
            // User should never land on an empty slot when clicking ready...
            if (CancelInputs) // Typcally when lobby is closing
                return -1;

            List<Armada.Network.PlayerInfo> playersControlled = _model.GetPlayersControlled( gamepadIndex );
            Armada.Network.PlayerInfo player = _model.GetLocalPlayerAtGamepad( gamepadIndex );
            if( playersControlled.Count == 0 )
                return -1;

            // Example: a pad controlling two Players, one already at ChoosingDeck, focuses the
            // other one's slot.
            Predicate<Armada.Network.PlayerInfo> commandersPredicate = (p) => p.PlayerType == PlayerType.Player && p.State < PlayerLobbyState.ChoosingDeck;
            if ( _model.LobbyInfo.MatchProgress == MatchProgress.MP_ChoosingCommander )
            {
                Armada.Network.PlayerInfo playerToHoldReadyBox = playersControlled.Find( commandersPredicate );
                if (playerToHoldReadyBox == null && player.Owner)
                {
                    // All controlled players are ready, so we can focus on the ready box on the far right of the screen.
                    return (int)_model.GetNextAvailablePlayerSlot();
                }
                else if (playerToHoldReadyBox == null)
                {
                    // spectators shouldn't press ready. ;)
                    return -1;
                }
                return ( int )playerToHoldReadyBox.PlayerSlot;
            } 
            
            else if (player != null) // Focus the local player's window rather than the next player in the list.
            { 
                if (player.PlayerType != PlayerType.Player)
                    return (int)playersControlled.First().PlayerSlot;
                return ( int )player.PlayerSlot;
            }
                                    
            return -1;
        }

        /// <summary>
        /// Like GetFocusedSlot, but only Player-type entries count, so a pad with only spectators
        /// gets -1 and back leaves the lobby. In commander selection the last such player's slot is
        /// chosen.
        /// </summary>
        private int GetFocusedBackSlot( int gamepadIndex )
        {
            if (CancelInputs) // Typcally when lobby is closing
                return -1;

            List<Armada.Network.PlayerInfo> playersControlled = _model.GetPlayersControlled( gamepadIndex ).Where( p => p.PlayerType == PlayerType.Player ).ToList();
            if( playersControlled.Count == 0 )
                return -1;

            // When hitting ready in commander selection, choose the far right player box that runs off the screen on purpose (so that it expands to that side to see all boxes)
            if( _model.LobbyInfo.MatchProgress == MatchProgress.MP_ChoosingCommander )
            {
                Armada.Network.PlayerInfo playerToHoldBackBox = playersControlled.Last( p => p.PlayerType == PlayerType.Player );
                return ( int )playerToHoldBackBox.PlayerSlot;
            }
            else
            {
                Armada.Network.PlayerInfo player = _model.GetLocalPlayerAtGamepad( gamepadIndex );
                if( player.PlayerType != PlayerType.Player )
                    return (int)playersControlled.First().PlayerSlot;
                return ( int )player.PlayerSlot;
            }
        }

        /// <summary>
        /// Focus always lands on the view itself, and GetSibling returning null keeps navigation
        /// from moving to a child, so pad and key input reaches the overrides above, which route it
        /// to the popups.
        /// </summary>
        public override Widget GetFirstFocusableDescendant( Direction _direction, int gamepadIndex )
        {
            return this;
        }

        public override Widget GetSibling( Direction _direction, Widget _child, int gamepadIndex )
        {
            return null;
        }
    }
}
