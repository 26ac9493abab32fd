/*
 * Shows the post-match results overlay: a button stack slides in from the left and a stat chart
 * drops in from the top, opening on army value. Which buttons appear depends on whether the
 * manager is a GUIReplay, whether the match was ranked or an online lobby, and whether that lobby
 * can still be returned to. Each action that leaves the screen sets _leavingScreen first. Hide
 * then also fires the loading event, hides the stack and fades in a black overlay, and the game
 * state is switched in Hide's completion. Update relabels the return button to spectate while the
 * custom lobby's match is in progress. ReplayIO asks for a replay name, checks the replays folder
 * for the same name, asks before overwriting, and shows an error popup if saving throws.
 */
using Armada.GameStates;
using Armada.GUI;
using ArmadaData;
using Glide;
using Microsoft.Xna.Framework;
using NuclearWinter.UI;
using Armada.Network;
using System;
using System.Collections.Generic;
using System.Linq;
using Armada.SessionUtil;

namespace Armada
{
	public class ScreenResultsGraphOverlay : FullscreenPopup<ArmadaMenuManager>
	{
		/// <summary>
		/// Every widget is built in the constructor through Layout, so the fields must be stored
		/// before that call.
		/// </summary>
		public ScreenResultsGraphOverlay(ArmadaMenuManager _manager, EventHistory hist, 
			bool ranked, bool onlineLobby, GameResult result, SessionManager sessionManager, bool cameFromReplayList) : base(_manager, PaneStyle.Large)
		{
			HideBackground = false;

			_history = hist;
			_isRanked = ranked;
			_isOnlineLobby = onlineLobby;
			_result = result;
			_sessionManager = sessionManager;
			_cameFromReplayList = cameFromReplayList;

			Layout();
		}

		public override void Dispose()
		{
			// Disposes only the stat chart.
			_statChart.Dispose();
		}

		protected override void Layout()
		{
			_menuStack = new MainMenuButtonStack(Screen);
			AddChild(_menuStack);
			// The stack starts to the left of the screen at -ContentWidth; Show slides it to x 100
			// and Hide to -600.
			_menuStack.AnchoredRect = AnchoredRect.CreateFixed(-_menuStack.ContentWidth, 430, 400, 800);

			// Build buttons
			string btnWatchText = Localization.Get(LocString.SRGO_WatchReplay);
			// A GUIReplay manager means this overlay follows replay playback, which swaps watch
			// for rewatch and drops the return button.
			bool rewatch = Manager is GUIReplay;
			if (rewatch)
			{
				btnWatchText = Localization.Get(LocString.SRGO_RewatchReplay);
			}

			// Valid by default, which covers offline matches. For an online lobby, no platform
			// service makes it invalid. Unranked online also needs an active lobby with a valid
			// id. Ranked online with the service stays valid and returns to the arena.
			_returnToLobbyIsValid = true;
			if (_isOnlineLobby) // No lobbies in single player
			{
				if (!PlatformManager.Use.ServiceInUse)
				{
					_returnToLobbyIsValid = false;
				}
				else if (!_isRanked)
				{
					if (LobbyManager.Use.ActiveLobby == null || !LobbyManager.Use.ActiveLobby.GetLobbyId().IsValid())
					{
						_returnToLobbyIsValid = false;
					}
				}
			}

			// The return button is kept in a field so Update can relabel it; its label becomes the
			// arena one for ranked matches.
			if (!rewatch && _returnToLobbyIsValid)
			{
				_returnToLobbyButtonOriginalText = Localization.Get(LocString.GR_BtnReturnToLobby);
				if (_isRanked)
				{
					_returnToLobbyButtonOriginalText = Localization.Get(LocString.GR_BtnReturnToArena);
				}
				_returnToLobbyButton = _menuStack.AddButton(_returnToLobbyButtonOriginalText, "", false,
				MainMenuButtonStack.ButtonSize.Medium, 1, AudioManager.ButtonStyle.Main, ReturnToLobby);
			}

			if (rewatch)
			{
				_menuStack.AddButton(btnWatchText, "", false,
				MainMenuButtonStack.ButtonSize.Medium, 1, AudioManager.ButtonStyle.Main, RewatchReplay);
			}
			else
			{
				_menuStack.AddButton(btnWatchText, "", false,
				MainMenuButtonStack.ButtonSize.Medium, 1, AudioManager.ButtonStyle.Main, WatchReplay);
			}

			if (!rewatch)
			{
				_menuStack.AddButton(Localization.Get(LocString.RP_SaveReplay), "", false,
					MainMenuButtonStack.ButtonSize.Medium, 1, AudioManager.ButtonStyle.Normal, OnSaveReplayButton);
			}
			else
			{
				_menuStack.AddButton(Localization.Get(LocString.RP_SaveReplay), "", false,
					MainMenuButtonStack.ButtonSize.Medium, 1, AudioManager.ButtonStyle.Normal, OnSaveReplayButton);

				_menuStack.AddButton(Localization.Get(ArmadaData.LocString.MM_MoreReplays), "", false,
				MainMenuButtonStack.ButtonSize.Medium, 1, AudioManager.ButtonStyle.Main, ReturnToReplayList);
			}

			if (_isOnlineLobby)
			{
				// View players button
				_menuStack.AddButton(Localization.Get(LocString.MM_FindMatch_Slots), "", false,
					MainMenuButtonStack.ButtonSize.Medium, 1, AudioManager.ButtonStyle.Normal, (btn) =>
					{
                        // Built above the screen at -Screen.Height, then centered before being
                        // pushed.
                        ScreenButtonList<ArmadaMenuManager> slotList = new ScreenButtonList<ArmadaMenuManager>(Manager, PaneStyle.Small,
	                        new Point2(300, -Screen.Height), new Point2(810, 400), true, Localization.Get(LocString.PM_HeadingViewPlayers));
                        foreach (var p in _history.Players)
                        {
	                        // Bots are skipped, so only human players get a profile button.
	                        if (p.IsBot)
	                        {
                                continue;
	                        }
                            // Each foreach iteration has its own p, so every button opens its own
                            // player's profile on that player's platform.
                            slotList.AddButton(p.Identity.Name, p.Identity, AudioManager.ButtonStyle.Main, (b, id) => 
	                        {
                                PlatformManager.Use.ViewProfile(p.Identity, p.PlayerPlatform);
							});
                        }

						slotList.CenterContentsOnScreen();

						Manager.Push(slotList);
					});
            }

			// Quit / leave lobby button
			_menuStack.AddButton(rewatch || _isRanked || !_returnToLobbyIsValid ? Localization.Get(LocString.MM_Quit) : 
			Localization.Get(LocString.SRGO_LeaveLobby), "", false,
			MainMenuButtonStack.ButtonSize.Medium, 1, AudioManager.ButtonStyle.Normal, QuitToMenu);

			// Starts above the top edge at -ContentHeight - 200; Show drops it to y 100 and Hide
			// lifts it to -ContentHeight - 300.
			_statChart = new WidgetStatChartControl(Screen, _sessionManager, _result);
			_statChart.AnchoredRect = AnchoredRect.CreateTopLeftAnchored(500, -_statChart.ContentHeight - 200, 1200, 900);
			_statChart.ChangeChart(SessionStats.StatTypes.ArmyValue);
			AddChild(_statChart);

			// This overlay is for fading out after 'next' is pressed
			_fadeOverlay = new AnimatedImage(Screen, Color.Black, AnchoredRect.CreateFixed(0, 0,
			Screen.Width, Screen.Height), 1);
			// Stays transparent until Hide runs with _leavingScreen set.
			_fadeOverlay.Opacity = 0;
			AddChild(_fadeOverlay);

			UpdateContentSize();
			ForceLayout();
		}

		private void ReturnToLobby(Button b)
		{
			// Set before Hide so the hide plays the loading fade as well.
			_leavingScreen = true;
			Hide().OnComplete(() =>
			{
				// Unranked matches return to the custom lobby. Ranked matches stop the lobby and
				// point the shell at the arena menu. In both cases the shell state is switched to
				// afterwards.
				if (!_isRanked)
				{
					Manager.GameManager.StateShell.ReturnToLobby();
				}
				else
				{
					Manager.GameManager.StateShell.LobbyStop();
					Manager.GameManager.StateShell.ReturnTo(ScreenMainMenu.Menu.Arena);
				}

                Screen.Game.GameStateMgr.SwitchState(Manager.GameManager.StateShell);
				_lastButtonFocused = b;
			});
		}

		private void WatchReplay(Button b)
		{
			// Watching from an unranked online lobby means leaving it, so a confirmation is asked
			// first and answering no does nothing.
			if (_isOnlineLobby && !_isRanked)
			{
				ScreenMessage<ArmadaMenuManager> confirm = new ScreenMessage<ArmadaMenuManager>(Manager, 
				Localization.Get(ArmadaData.LocString.RP_LeaveLobbyWatchReplayPrompt), PaneStyle.Confirm, ()=>
				{
					LobbyManager.Use.LeaveAllLobbies();
					_leavingScreen = true;
					RewatchReplay(b);
				}, ()=>
				{
				}, Localization.Get(LocString.YES), Localization.Get(LocString.NO));
				Manager.Push(confirm);
				return;
			}
			RewatchReplay(b);
		}

		private void RewatchReplay(Button b)
		{
			_leavingScreen = true;
			Hide().OnComplete(() =>
			{
				GameWrapper.FireLoadingEvent(this, Localization.Get(LocString.LOAD_Loading), false);
                // A new replay state is built from the stored history, passing on whether the
                // player came from the replay list.
                Screen.Game.GameStateMgr.SwitchState(new GameStateReplay(Screen.Game as GameWrapper, _history, _cameFromReplayList));
			});
			_lastButtonFocused = b;
		}

		private void OnSaveReplayButton(Button b)
		{
			ReplayIO.SaveAsync(_history, Manager);
			// Remembering the pressed button sends focus back to it through
			// GetFirstFocusableDescendant.
			_lastButtonFocused = b;
		}

		private void ReturnToReplayList(Button b)
		{
			// The shell's target menu is set before hiding, so switching to the shell lands on the
			// replays list.
			Manager.GameManager.StateShell.ReturnTo(ScreenMainMenu.Menu.Replays);

			_leavingScreen = true;
			Hide().OnComplete(() =>
			{
                Screen.Game.GameStateMgr.SwitchState(Manager.GameManager.StateShell);
			});
		}

		private void QuitToMenu(Button b)
		{
			// Lobby replays that were not loaded from file need confirmation
			if (_isOnlineLobby && !_isRanked && _returnToLobbyIsValid)
			{
				ScreenMessage<ArmadaMenuManager> confirm = new ScreenMessage<ArmadaMenuManager>(Manager, 
				Localization.Get(ArmadaData.LocString.RP_LeaveLobbyMainMenuPrompt), PaneStyle.Confirm, ()=>
				{
					// Confirming leaves every lobby before the hide and the state switch.
					LobbyManager.Use.LeaveAllLobbies();
					_leavingScreen = true;

					Hide().OnComplete(() => {
                        Screen.Game.GameStateMgr.SwitchState(Manager.GameManager.StateShell);
					});
				}, ()=>
				{
				}, Localization.Get(LocString.YES), Localization.Get(LocString.NO));
				Manager.Push(confirm);
				return;
			}

			_leavingScreen = true;
			Hide().OnComplete(() =>
			{
                Screen.Game.GameStateMgr.SwitchState(Manager.GameManager.StateShell);
			});
		}

		public override void Update(float _fElapsedTime)
		{
            base.Update(_fElapsedTime);

            // Disable return to lobby button if details from lobby replays were lost
			if (PlatformManager.Use.ServiceInUse && _returnToLobbyIsValid)
			{
				// Only unranked matches with a return button and a live custom lobby model are
				// relabelled.
				CustomLobbyModel lobbyModel = LobbyManager.Use.CustomLobbyModel;
				if (!_isRanked && lobbyModel != null && _returnToLobbyButton != null)
              {
					// Spectate mode --
					if (lobbyModel.LobbyInfo.MatchProgress == MatchProgress.MP_InProgress)
					{
						_returnToLobbyButton.Text = Localization.Get(LocString.MM_FindMatch_Spectate);
					}
					else
					{
						// This is lame, but needed to reset the string since it might have changed
						_returnToLobbyButton.Text = _returnToLobbyButtonOriginalText;
					}
              }
			}
		}

		public override Widget GetFirstFocusableDescendant(Direction _direction, int gamepadIndex)
		{
			// Focus goes back to the last pressed button, and only falls back to the stack's first
			// focusable widget when no button has been pressed.
			if (_lastButtonFocused != null)
			{
				return _lastButtonFocused;
			}
			return _menuStack.GetFirstFocusableDescendant(_direction, gamepadIndex);
		}

		public override Tween Show()
		{
			// Once leaving, the slide-in is skipped and the base show is used.
			if (_leavingScreen)
			{
				return base.Show();
			}

			_menuStack.Show();
			float posXStack = 100;
			_menuStack.AnimateTo((int)posXStack, _menuStack.Y, 0.25f, 0).Ease(UIUtils.EaseBounce);

			float posXChart = 100;

			_statChart.SetActive(true);
			_statChart.AnimateTo(_statChart.X, (int)posXChart, 0.4f, 0).Ease(UIUtils.EaseBounce);

			// 0.4 seconds, the same as the chart drop; input is allowed only when it completes.
			return _popupTweener.Tween(this, null, 0.4f, 0).OnComplete(AllowInput);
		}

		public override Tween Hide()
		{
			if (_leavingScreen)
			{
				// Only the leaving paths get the loading event and the black fade over 0.4
				// seconds.
				GameWrapper.FireLoadingEvent(this, Localization.Get(LocString.LOAD_Loading), false);
				_menuStack.Hide();
				_fadeOverlay.FadeIn(0.4f, 0).Ease(Ease.QuadIn);
			}

			_menuStack.AnimateTo(-600, _menuStack.Y, 0.25f, 0).Ease(UIUtils.EaseInHard);
			// The returned tween is the chart's 0.4 second lift, which ends after the stack's 0.25
			// second slide, so OnComplete callbacks run once both are off screen.
			return _statChart.AnimateTo(_statChart.X, -_statChart.ContentHeight - 300, 0.4f, 0).Ease(UIUtils.EaseInHard).OnComplete(() =>
			{
				_statChart.SetActive(false);
			});
		}

		private EventHistory _history;
		private bool _isRanked;
		private bool _isOnlineLobby;
		private bool _returnToLobbyIsValid;
		private GameResult _result;

		private SessionManager _sessionManager;

		private MainMenuButtonStack _menuStack;
		private Button _lastButtonFocused;
		private WidgetStatChartControl _statChart;
		private AnimatedImage _fadeOverlay;
		/// <summary>
		/// Set by every action that leaves this screen; it changes how Show and Hide behave.
		/// </summary>
		private bool _leavingScreen;
		private bool _cameFromReplayList;

		private MainMenuButton _returnToLobbyButton;
		/// <summary>
		/// Kept so Update can restore the label after showing the spectate text.
		/// </summary>
		private string _returnToLobbyButtonOriginalText = string.Empty;
	} // End ScreenResultsGraphOverlay class

	public static class ReplayIO
	{
		public static void SaveAsync(EventHistory data, ArmadaMenuManager menus)
		{
			{
                // An accepted name is saved; a rejected name shows an error popup that includes
                // the name.
                ScreenTextEntry entryPopup = ScreenTextEntry.CreateReplayNameTextbox(menus, (s) =>
				{
					SaveAsync_Internal(s, data, menus);
				}, (s) =>
                {
					_OnNameError(s, data, menus);
				}, "");
				menus.Push(entryPopup);
			}
		}

		public static void SaveAsync_Internal(string name,  EventHistory data, 
			ArmadaMenuManager menus, Action afterSaveFunc = null)
		{
			// The name becomes replays/<name>.xml in the current filesystem.
			string filename = "replays/" + name + ".xml";

			// Check file list first, to determine if the replay exists
			List<string> fileNames = FilesystemManager.CurrentFileystem.GetFilesInDirectory("replays/").ToList();
			bool dupeFound = false;
			foreach (var fileNameWithPath in fileNames)
			{
				string fileNameOnly = System.IO.Path.GetFileNameWithoutExtension(fileNameWithPath) ?? string.Empty;
				if (fileNameOnly.Equals(name))
				{
                    dupeFound = true;
				}
			}

			if (dupeFound)
			{
				// The popup on top when the check runs is removed after the confirmation is
				// pushed, so the confirmation takes its place.
				NuclearWinter.UI.Panel oldPanel = menus.TopMostPopup;
				ScreenMessage<ArmadaMenuManager> confirm = new ScreenMessage<ArmadaMenuManager>(menus, 
					Localization.Get(LocString.MM_ReplaySelection_OverwriteReplayPrompt), PaneStyle.Confirm, ()=>
				{
					try
					{
						SessionIO.SaveReplay(filename, data);
						if (afterSaveFunc != null)
						{
							afterSaveFunc();
						}
					}
					catch
					{
						menus.PopPopup(menus.TopMostPopup);
						menus.Push(new ScreenMessage<ArmadaMenuManager>(menus, Localization.Get(LocString.MM_ReplaySelection_ReplaySaveError), PaneStyle.Error));
					}

				}, ()=>
				{
				}, Localization.Get(LocString.YES), Localization.Get(LocString.NO));
				menus.Push(confirm);
				menus.PopPopup(oldPanel);
			}
			else
			{
				// With no duplicate, the replay is saved at once with no prompt.
				try
				{
					SessionIO.SaveReplay(filename, data);
					if (afterSaveFunc != null)
					{
						afterSaveFunc();
					}
				}
				catch
				{
					menus.PopPopup(menus.TopMostPopup);
					menus.Push(new ScreenMessage<ArmadaMenuManager>(menus, Localization.Get(LocString.MM_ReplaySelection_ReplaySaveError), PaneStyle.Error));
				}
			}
		}

		private static void _OnNameError(string name, EventHistory data, ArmadaMenuManager menus)
		{
			ScreenMessage<ArmadaMenuManager> popup = new ScreenMessage<ArmadaMenuManager>(menus, Localization.Format(LocString.GR_InvalidReplayName, name), PaneStyle.Error);
			menus.Push(popup);
		}
	} // End ReplayIO class
}
