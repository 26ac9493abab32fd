/*
 * Runs the full-screen arena popup: rank poster, leaderboard or stats panel, a sliding status
 * label and controller button hints. The constructor registers the view with the shared arena
 * controller and subscribes to the model's events. Play hooks both lobby controllers to the
 * network interface and starts a search. Back cancels a running search or closes the popup. Each
 * Update refreshes the hints to match the model state. While no search runs, it also feeds the
 * match-history list into the status label one entry at a time. Close unsubscribes and leaves
 * every lobby.
 */
using System;
using System.Collections.Generic;
using Armada.GUI.Widgets;
using Armada.Network;
using ArmadaData;
using ArmadaDebug;
using Glide;
using Microsoft.Xna.Framework;
using NuclearWinter.UI;
using Microsoft.Xna.Framework.Input;

namespace Armada
{
	public class ArenaMatchmakingView : FullscreenPopup<GUIShell>
	{
		/// <summary>
		/// Horizontal inset shared by the poster, leaderboard, stats panel and status label in
		/// every layout and animation.
		/// </summary>
		const int POSTER_LEFT = 180;
		const int PLAY_BUTTON_TOP_OFFSET = 20;

		#region Members

		private LobbyInterface _netInterface;
		private ArenaMatchmakingController _controller;
		private ArenaMatchmakingModel _model;

		private ButtonHint _backHint;
		private ButtonHint _playHint;
		private ButtonHint _helpHint;
		private ButtonHint _statHint;
		private ButtonHint _lbHint;
		private ButtonHint _optionsHint;
		private ButtonHint _addStarHint;
		private ButtonHint _remStarHint;
		private ButtonHint _drawHint;
		private ButtonHint _fakeDataHint;
		private ButtonHint _lbFilterHint;
		private ButtonHint _pageUpHint;
		private ButtonHint _pageDownHint;

		public ArenaLeaderboardWidget _leaderboard;
		private ArenaStatsWidget _stats;
		private ArenaPosterWidget _posterWidget;
		private ImageLabel _statusLabel;
		/// <summary>
		/// Resting y of the three panels, computed in Layout. The panels start above the screen,
		/// and Show slides them down to it.
		/// </summary>
		private int _posterTop;
		private int _statusTop;
		/// <summary>
		/// Seconds left before the displayed match news is cleared. It only counts down while not
		/// searching.
		/// </summary>
		private float _messageTimer;
		private string _messageToDisplay;

		/// <summary>
		/// Number of match-history entries already queued. Later polls queue only the entries from
		/// this index up to the new count, treating the polled list as cumulative.
		/// </summary>
		private int _matchHistoryCount;
		private Queue<DiscordGameBridge.MatchHistory> _messageQueue = new Queue<global::DiscordGameBridge.MatchHistory>();
		#endregion Members

		/// <summary>
		/// Every widget is built by Layout, which runs last. Handlers that touch widgets need
		/// Layout to have run first.
		/// </summary>
		public ArenaMatchmakingView( GUIShell manager, ArenaMatchmakingModel model, LobbyInterface netInterface )
			: base( manager, PaneStyle.Large )
		{
			_netInterface = netInterface;
			_model = model;
			_controller = Singleton<LobbyManager>.Use.ArenaMatchmakingController;
			_controller.SetView( this );

			SetTitle( Localization.Get( LocString.MM_Arena_Title ) );
			SubscribeToModelEvents();
			
			Layout();
		}

		private void SubscribeToModelEvents()
		{
			_model.OnMatchmakingError.Listen( OnMatchmakingError );
			_model.OnMatchmakingMessage.Listen( OnMatchmakingMessage );
			_model.OnModelChanged.Listen( OnModelChanged );
		}

		private void UnsubscribeFromModelEvents()
		{
			_model.OnMatchmakingError.StopListening( OnMatchmakingError );
			_model.OnMatchmakingMessage.StopListening( OnMatchmakingMessage );
			_model.OnModelChanged.StopListening( OnModelChanged );
		}

		/// <summary>
		/// Unsubscribing stops the model from calling back into this closed view. Leaving all
		/// lobbies also ends any search or match in progress.
		/// </summary>
		public override void Close()
		{
			base.Close();

			UnsubscribeFromModelEvents();
			Singleton<LobbyManager>.Use.LeaveAllLobbies();
		}

		/// <summary>
		/// Hints are refreshed every frame. The news feed pauses while searching: the timer stops
		/// and no polling happens. Entries added in the meantime are picked up afterwards from
		/// _matchHistoryCount.
		/// </summary>
		public override void Update( float _fElapsedTime )
		{
			base.Update( _fElapsedTime );

			UpdateButtonHints();

			if(!_model.IsSearching)
			{
				if (_messageToDisplay != null)
				{
					_messageTimer -= _fElapsedTime;
					if (_messageTimer <= 0)
					{
						// Once the timer runs out, the text is emptied, the label slides off the
						// bottom and its flag is cleared.
						_messageToDisplay = null;
						_statusLabel.Text = "";
						HideStatusLabel();
						_statusLabel.Visible = false;
					}
				}

				int count;
				var newMatchHistory = Singleton<DiscordGameBridge>.Use.PollMatchHistory(out count);
				for (int i = _matchHistoryCount; i < count; ++i)
				{
					_messageQueue.Enqueue(newMatchHistory[i]);
				}
				_matchHistoryCount = count;

				// A queued item is dequeued only when no message is on display. The 3-second timer
				// clears the label and lets the next entry through.
				if (_messageQueue.Count > 0 && _messageToDisplay == null)
				{
					_messageTimer = 3.0f;
					var mh = _messageQueue.Dequeue();
					_messageToDisplay = Localization.Format(ArmadaData.LocString.ArenaView_MatchNews, mh.winner, mh.loser);
					// The label slides in only if it is hidden. A new message replaces the text on
					// the label already shown.
					if (!_statusLabel.Visible)
					{
						ShowStatusLabel();
						_statusLabel.Visible = true;
					}
					_statusLabel.Text = _messageToDisplay;
				}
			}
		}

		/// <summary>
		/// The panels are anchored one content-height above the top edge and the status label below
		/// the bottom edge, so the Show and Hide tweens slide them in and out.
		/// </summary>
		protected override void Layout()
		{
			_posterWidget = new ArenaPosterWidget( Screen, Singleton<MatchmakingStats>.Use.CurrentStreak );
			_posterTop = ( Screen.Height - _posterWidget.ContentHeight ) / 2 - 25 ; // lowered 25 pixels to be more centered
			_posterWidget.AnchoredRect = AnchoredRect.CreateTopLeftAnchored( POSTER_LEFT, -_posterWidget.ContentHeight, _posterWidget.ContentWidth, _posterWidget.ContentHeight );
			AddChild( _posterWidget );

			_leaderboard = new ArenaLeaderboardWidget( Screen );
			_leaderboard.AnchoredRect = AnchoredRect.CreateTopRightAnchored( POSTER_LEFT, -_leaderboard.ContentHeight, _leaderboard.ContentWidth, _leaderboard.ContentHeight );
			AddChild( _leaderboard );

			_stats = new ArenaStatsWidget( Screen );
			_stats.AnchoredRect = AnchoredRect.CreateTopRightAnchored( POSTER_LEFT, -_stats.ContentHeight, _stats.ContentWidth, _stats.ContentHeight );
			AddChild( _stats );
			_stats.Visible = false;

			// These hints sit on the popup itself. The four below belong to the leaderboard widget
			// and work only through it.
			AddButtonHint( _backHint = new ButtonHint( Screen, Buttons.B, Localization.Get( LocString.MM_Back ), GUIManager.ButtonHintTextColor, AudioManager.ButtonStyle.Back, OnBackHint ), Anchor.Start, orientation: Orientation.Horizontal, verticalOffset: PLAY_BUTTON_TOP_OFFSET );
			AddButtonHint( _playHint = new ButtonHint( Screen, Buttons.A, Localization.Get( ArmadaData.LocString.ArenaView_Play ), GUIManager.ButtonHintTextColor, AudioManager.ButtonStyle.Main, OnPlayHint ), Anchor.Start, orientation: Orientation.Horizontal, verticalOffset: PLAY_BUTTON_TOP_OFFSET );
			AddButtonHint( _statHint = new ButtonHint( Screen, Buttons.Back, Localization.Get( ArmadaData.LocString.MM_ButtonStats ), GUIManager.ButtonHintTextColor, AudioManager.ButtonStyle.Normal, OnStatHint ), Anchor.Start, orientation: Orientation.Horizontal, verticalOffset: PLAY_BUTTON_TOP_OFFSET );
			AddButtonHint( _helpHint = new ButtonHint( Screen, Buttons.Start, Localization.Get( LocString.MM_ButtonHelp ), GUIManager.ButtonHintTextColor, AudioManager.ButtonStyle.Normal, OnHelpHint ), Anchor.Start, orientation: Orientation.Horizontal, verticalOffset: PLAY_BUTTON_TOP_OFFSET );
			AddButtonHint( _optionsHint = new ButtonHint( Screen, Buttons.RightTrigger, Localization.Get( LocString.MM_ButtonOptions ), GUIManager.ButtonHintTextColor, AudioManager.ButtonStyle.Normal, OnGameOptionsPressed ), Anchor.Start, orientation: Orientation.Horizontal, verticalOffset: PLAY_BUTTON_TOP_OFFSET );

			_leaderboard.AddButtonHint( _lbHint = new ButtonHint( Screen, Buttons.X, Localization.Get( ArmadaData.LocString.ArenaView_ChangeLeaderboard ), GUIManager.ButtonHintTextColor, AudioManager.ButtonStyle.Minor, OnLeaderboardHint ), Anchor.Start, orientation: Orientation.Horizontal, verticalOffset: PLAY_BUTTON_TOP_OFFSET );
			_leaderboard.AddButtonHint( _lbFilterHint = new ButtonHint( Screen, Buttons.Y, Localization.Get( ArmadaData.LocString.ArenaView_FilterLeaderboard ), GUIManager.ButtonHintTextColor, AudioManager.ButtonStyle.Minor, OnLeaderboardFilterHint ), Anchor.Start, orientation: Orientation.Horizontal, verticalOffset: PLAY_BUTTON_TOP_OFFSET );
			_leaderboard.AddButtonHint( _pageDownHint = new ButtonHint( Screen, Buttons.LeftShoulder, Localization.Get( ArmadaData.LocString.ArenaView_PreviousPage ), GUIManager.ButtonHintTextColor, AudioManager.ButtonStyle.ScrollLeft, OnLeaderboardPageDown ), Anchor.Start, orientation: Orientation.Horizontal, verticalOffset: PLAY_BUTTON_TOP_OFFSET );
			_leaderboard.AddButtonHint( _pageUpHint = new ButtonHint( Screen, Buttons.RightShoulder, Localization.Get( ArmadaData.LocString.ArenaView_NextPage ), GUIManager.ButtonHintTextColor, AudioManager.ButtonStyle.ScrollRight, OnLeaderboardPageUp ), Anchor.Start, orientation: Orientation.Horizontal, verticalOffset: PLAY_BUTTON_TOP_OFFSET );

			// Keyboard shortcuts for Help and Options, alongside their gamepad buttons.
			_helpHint.SetAltKey( Keys.H );
			_optionsHint.SetAltKey( Keys.O );

			// The label overlaps the poster's bottom edge by 15 px.
			_statusTop = _posterTop + _posterWidget.ContentHeight - 15;
			_statusLabel = new ImageLabel(Screen, new DataTexture("ui/menus/main_buttonsubmenubg"), "", GUIManager.MenuTextColor, Screen.Style.Fonts[(int)FontManager.GameFont.SnowstormRegular24]);
			_statusLabel.Visible = false;
			_statusLabel.AnchoredRect = AnchoredRect.CreateTopLeftAnchored(POSTER_LEFT, Screen.Height + _statusLabel.ContentHeight, _posterWidget.ContentWidth, 60);
			AddChild(_statusLabel);
		}

		/// <summary>
		/// Only the Searching state cancels. In AwaitingMatchConfirmation or Matched, Back closes
		/// the popup.
		/// </summary>
		private void OnBackHint( Button btn, int gp )
		{
			if( _model.IsSearching )
			{
				_controller.StopSearching();
				UpdateButtonHints();
				return;
			}

			Close();
		}

		/// <summary>
		/// Hides this popup, with its slide-out, before pushing the options screen over it.
		/// </summary>
		private void OnGameOptionsPressed( Button obj, int gp )
		{
			Hide();
			Manager.Push( new ScreenOptionsSelect( Manager ) );
		}

		/// <summary>
		/// Each press subscribes both the custom-lobby controller and the arena controller to the
		/// network interface before the search starts with (0, 0).
		/// </summary>
		private void OnPlayHint( Button btn, int gp )
		{
			Singleton<LobbyManager>.Use.CustomLobbyController.SubscribeToNetworkEvents( _netInterface );
			_controller.SubscribeToNetworkEvents( _netInterface );
			_controller.StartSearching( 0, 0 );

			UpdateButtonHints();
		}

		private void OnHelpHint( Button btn, int gp )
		{
			Manager.Push( new ScreenArenaHelp( Manager ) );
		}

		/// <summary>
		/// Stats and leaderboard are exclusive: whichever is shown hides the other. The fade backs
		/// the stats panel, and the hint names the panel a press would switch to.
		/// </summary>
		private void OnStatHint( Button btn, int gp )
		{
			_stats.Visible = !_stats.Visible;
			_leaderboard.Visible = !_stats.Visible;
			if (_stats.Visible)
			{
				Manager.ShowFade();
			}
			else
			{
				Manager.HideFade();
			}
			_statHint.SetHint( _stats.Visible ? Localization.Get( ArmadaData.LocString.MM_ButtonLeaderboards ) : Localization.Get( ArmadaData.LocString.MM_ButtonStats ) );
		}

		private void OnLeaderboardHint( Button btn, int gp )
		{
			_leaderboard.ChangeLeaderboard();
		}

		private void OnLeaderboardFilterHint( Button btn, int gp )
		{
			_leaderboard.ChangeLeaderboardFilter();
		}

		private void OnLeaderboardPageUp( Button btn, int gp )
		{
			_leaderboard.NextPage();
		}
		private void OnLeaderboardPageDown( Button btn, int gp )
		{
			_leaderboard.PreviousPage();
		}
		/// <summary>
		/// Records a pre-loss and then a win, animates the poster to the new streak and logs the
		/// filled stars. It then refreshes the leaderboard so the change shows at once.
		/// </summary>
		private void OnDebugWin( Button btn, int gp )
		{
			Singleton<MatchmakingStats>.Use.RecordPreLoss( 20, 20, false );
			Singleton<MatchmakingStats>.Use.RecordWin( null, true );

			// time to make our changes appear!
			_posterWidget.AnimateToNewRank( Singleton<MatchmakingStats>.Use.CurrentStreak, null );

			int debugTier = ArenaMatchmakingModel.GetTierQualified( Singleton<MatchmakingStats>.Use.CurrentStreak );
			DebugTools.Write( "CurrentStreak: {0}, NumStarsFilled: {1}/{2}",
				Singleton<MatchmakingStats>.Use.CurrentStreak, ArenaMatchmakingModel.GetNumStarsFilled( Singleton<MatchmakingStats>.Use.CurrentStreak, debugTier ), ArenaMatchmakingModel.GetNumStarsForTier( debugTier ) );

			_leaderboard.RequestLeaderboardScores();
		}

		/// <summary>
		/// Same sequence as OnDebugWin, but with a 1/1 pre-loss and a draw.
		/// </summary>
		private void OnDebugDraw( Button btn, int gp )
		{
			Singleton<MatchmakingStats>.Use.RecordPreLoss( 1, 1, false ); // Artifically set prelosses to cancel out, for debug controls
			Singleton<MatchmakingStats>.Use.RecordDraw( true );

			// time to make our changes appear!
			_posterWidget.AnimateToNewRank( Singleton<MatchmakingStats>.Use.CurrentStreak, null );

			int debugTier = ArenaMatchmakingModel.GetTierQualified( Singleton<MatchmakingStats>.Use.CurrentStreak );
			DebugTools.Write( "CurrentStreak: {0}, NumStarsFilled: {1}/{2}",
				Singleton<MatchmakingStats>.Use.CurrentStreak, ArenaMatchmakingModel.GetNumStarsFilled( Singleton<MatchmakingStats>.Use.CurrentStreak, debugTier ), ArenaMatchmakingModel.GetNumStarsForTier( debugTier ) );

			_leaderboard.RequestLeaderboardScores();
		}

		/// <summary>
		/// Same sequence with a pre-loss flagged true, then a loss.
		/// </summary>
		private void OnDebugLoss( Button btn, int gp )
		{
			Singleton<MatchmakingStats>.Use.RecordPreLoss( 20, 20, true ); // Artifically set prelosses to cancel out, for debug controls
			Singleton<MatchmakingStats>.Use.RecordLoss( true );

			// time to make our changes appear!
			_posterWidget.AnimateToNewRank( Singleton<MatchmakingStats>.Use.CurrentStreak, null );

			int debugTier = ArenaMatchmakingModel.GetTierQualified( Singleton<MatchmakingStats>.Use.CurrentStreak );
			DebugTools.Write( "CurrentStreak: {0}, NumStarsFilled: {1}/{2}",
				Singleton<MatchmakingStats>.Use.CurrentStreak, ArenaMatchmakingModel.GetNumStarsFilled( Singleton<MatchmakingStats>.Use.CurrentStreak, debugTier ), ArenaMatchmakingModel.GetNumStarsForTier( debugTier ) );

			_leaderboard.RequestLeaderboardScores();
		}

		#region Events

		/// <summary>
		/// If another popup covers this view, only the top one is popped, so the error lands over
		/// the arena screen.
		/// </summary>
		private void OnMatchmakingError( object sender, string message )
		{
			if( Manager.TopMostPopup != this )
				Manager.Pop( Manager.TopMostPopup );

			Manager.Push( new ScreenMessage<GUIShell>( Manager, message, PaneStyle.Error ) );
		}

		/// <summary>
		/// Null or empty text is ignored, and the label keeps its previous text. Label visibility
		/// is untouched here.
		/// </summary>
		private void OnMatchmakingMessage( object sender, string message )
		{
			if (string.IsNullOrEmpty(message) == false)
			{
				_statusLabel.Text = message;
			}
		}

		private void OnModelChanged( object sender, ArenaMatchmakingModel model )
		{
			UpdateButtonHints();
		}

		#endregion Events

		/// <summary>
		/// Any state other than NotSearching counts as busy. Play is hidden, the status label is
		/// slid in and Back reads Cancel.
		/// </summary>
		private void UpdateButtonHints()
		{
			if( _model.IsNotSearching )
			{
				_playHint.Visible = true;
				_backHint.SetHint( Localization.Get( LocString.MM_Back ) );
			}
			else
			{
				_playHint.Visible = false;
				if (!_statusLabel.Visible)
				{
					ShowStatusLabel();
					_statusLabel.Visible = true;
				}
				_backHint.SetHint(Localization.Get( LocString.CANCEL ));
			}
		}

		/// <summary>
		/// The poster animates a rank change only when CurrentRank differs from PreviousRank. The
		/// panels bounce into place over 0.5 s. The status label and fade come back only if they
		/// were showing when the view was hidden.
		/// </summary>
		public override Tween Show()
		{
			ShowTitle(DEFAULT_TITLE_FADE_DURATION);

			if( _model.CurrentRank != _model.PreviousRank )
			{
				_posterWidget.AnimateToNewRank( _model.CurrentRank, null );
			}

			_leaderboard.RequestLeaderboardScores();

			_posterWidget.AnimateTo( POSTER_LEFT, _posterTop, 0.5f, 0.0f ).Ease( UIUtils.EaseBounce );
			_leaderboard.AnimateTo( POSTER_LEFT, _posterTop, 0.5f, 0.0f ).Ease( UIUtils.EaseBounce );
			_stats.AnimateTo( POSTER_LEFT, _posterTop, 0.5f, 0.0f ).Ease( UIUtils.EaseBounce );

			if (_statusLabel.Visible)
			{
				ShowStatusLabel();
			}

			if (_stats.Visible)
			{
				Manager.ShowFade();
			}

			return base.Show();
		}

		private void ShowStatusLabel()
		{
			_statusLabel.AnimateTo(POSTER_LEFT, _statusTop, DEFAULT_TITLE_FADE_DURATION, 0.0f).Ease(UIUtils.EaseBounce);
		}

		/// <summary>
		/// Slides everything out over 0.25 s. The returned timer lasts the same time, so callers
		/// can wait for the slide to finish.
		/// </summary>
		public override Tween Hide()
		{
			HideTitle(DEFAULT_TITLE_FADE_DURATION);

			_posterWidget.AnimateTo( POSTER_LEFT, -_posterWidget.ContentHeight, 0.25f, 0.0f ).Ease( UIUtils.EaseOutHard );
			_leaderboard.AnimateTo( POSTER_LEFT, -_leaderboard.ContentHeight, 0.25f, 0.0f ).Ease( UIUtils.EaseOutHard );
			_stats.AnimateTo( POSTER_LEFT, -_stats.ContentHeight, 0.25f, 0.0f ).Ease( UIUtils.EaseOutHard );
			HideStatusLabel();

			Manager.HideFade();
			return _popupTweener.Timer( 0.25f, 0.0f );
		}

		private void HideStatusLabel()
		{
			_statusLabel.AnimateTo(POSTER_LEFT, Screen.Height + _statusLabel.ContentHeight, DEFAULT_TITLE_FADE_DURATION, 0.0f).Ease(UIUtils.EaseOutHard);
		}

		/// <summary>
		/// Slides the label off-screen but leaves Visible set. The next Show therefore brings it
		/// back.
		/// </summary>
		internal void LobbyLaunched()
		{
			HideStatusLabel();
		}
	}
}
