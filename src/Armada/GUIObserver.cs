/*
 * Runs a spectator view over a live session. It builds a free camera on the world, a game view, an
 * observer HUD and a stats chart, then each frame turns gamepad, keyboard and mouse input into
 * camera scroll and zoom velocities. Focus moves between factions by position. While the camera is
 * locked it follows the focused commander, and any movement input unlocks it until SwitchFocus
 * locks it again. Changing focus or visibility resets fog exploration and marks territory dirty.
 * Once the session has results, Update hides the overlays and pushes a results screen; GUIReplay
 * changes only pausing and the results screen setup.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using ArmadaData;


using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

using NuclearWinter.UI;


namespace Armada
{
	public class GUIObserver : ArmadaMenuManager
	{
		/// <summary>
		/// Y the stats chart slides to when shown; its hidden Y is above the screen at minus its
		/// height minus 100.
		/// </summary>
		private const int STATS_SCREEN_SHOWN_Y = 55;

		/// <summary>
		/// Cleared by the first movement input in HandleInput and set again by SwitchFocus; while
		/// true the camera snaps to and follows the focused commander.
		/// </summary>
		protected bool _lockCamera = true;

		protected Armada.SessionUtil.SessionManager _sessionManager;
		protected Armada.GUI.Core.GameViewGame _gameView;

		protected ObserverHUD _hud;

		protected ScreenResults _screenResults;

		protected WidgetStatChartControl _statsScreen;
		private bool _graphsVisible = false;

		private List<Widget> _buttonHints = new List<Widget>();

		protected Camera _freeCamera;
		protected int _focusPlayerIndex;
		/// <summary>
		/// Looks the faction up by position; if the index is past the end, ElementAtOrDefault
		/// yields a default pair whose Value is null.
		/// </summary>
		protected Faction _focusFaction
		{
			get { return _sessionManager.Session.World.Factions.ElementAtOrDefault(_focusPlayerIndex).Value; }
		}

		public bool IsOnlineLobby
		{
			get;
			private set;
		}

		/// <summary>
		/// Guards Update so the end-of-game hide and results push happen only once.
		/// </summary>
		private bool _complete;
		/// <summary>
		/// Set by PauseClicked here; while true HandleInput zeroes scroll velocity and skips all
		/// camera input.
		/// </summary>
		public bool Paused;

		public bool IsFading
		{
			get { return _gameView.IsFading; }
		}

		public GUIObserver(GameWrapper gameManager, ContentManager _content, Armada.SessionUtil.SessionManager sessionManager, Armada.Network.LobbyInterface netInterface)
			: base(gameManager, Singleton<GUIManager>.Use.DefaultUIStyle, _content)
		{
			_sessionManager = sessionManager;
			// A null lobby interface, as GUIReplay passes, counts as offline.
			IsOnlineLobby = netInterface != null ? netInterface.IsOnlineGame : false;

			_sessionManager.Session.World.DrawUnspawned = false;

			// Create camera
			_freeCamera = new Camera();
			// The camera is created and registered before FocusOnPlayer because focusing writes
			// its PlayerIndex and target.
			_freeCamera.OnCreate(_sessionManager.Session.World, CameraData.GetData("orthographiccamera"), false);
			_freeCamera.SetViewOffset(FPoint.Zero);
			_freeCamera.Spawn();
			_freeCamera.SetBehaviorScroll();
			_sessionManager.Session.World.RegisterCamera(_freeCamera);
			FocusOnPlayer(_sessionManager.Session.World.Factions.First().Key);
			// Set after focusing, so the session starts in the -1 team view rather than any
			// faction's team.
			_freeCamera.TeamIndex = -1;

            // Setup the gameview to have a page.
            _gameView = new Armada.GUI.Core.GameViewGame(MenuScreen, _sessionManager.Session);
			_gameView.DoLayout(new Rectangle(0, 0, MenuScreen.Width, MenuScreen.Height));
			_gameView.ObserverMode = true;
			MenuScreen.Root.AddChild(_gameView);
			_gameView.SetCamera(_freeCamera);


			_hud = new ObserverHUD(MenuScreen, _sessionManager, netInterface);
			MenuScreen.Root.AddChild(_hud);

			_statsScreen = new WidgetStatChartControl(MenuScreen, _sessionManager, null);
			// Anchored above the top edge by its own height plus 100, so the chart starts
			// off-screen until SetGraphsVisible slides it in.
			_statsScreen.AnchoredRect = AnchoredRect.CreateTopCentered(-_statsScreen.ContentHeight - 100, _statsScreen.ContentWidth, _statsScreen.ContentHeight);
			MenuScreen.Root.AddChild(_statsScreen);

			// Needs _hud to exist, since the hints are added to it.
			AddButtonHints();

			Show();
		}

		public override void Dispose()
		{
			base.Dispose();
			_gameView.Dispose();
			_statsScreen.Dispose();
		}

		protected void Slower(Button b, int gp)
		{
            _hud.Controls.DecreasePlaybackSpeed();
		}
		protected void Faster(Button b, int gp)
		{
			_hud.Controls.IncreasePlaybackSpeed();
		}
		protected void ToggleGraphs(Button b, int gp)
		{
			SetGraphsVisible(!_graphsVisible);
		}

		/// <summary>
		/// Each hint binds a gamepad button to one of the handlers below; the widgets are kept in
		/// _buttonHints so Update can move them away in streamer mode.
		/// </summary>
		protected void AddButtonHints()
		{
			_hud.ResetButtonHints();
			_buttonHints.Add(_hud.AddButtonHint(new ButtonHint(MenuScreen, Buttons.A, Localization.Get(LocString.OB_ChangeCommander), GUIManager.ButtonHintTextColor, AudioManager.ButtonStyle.Minor, SwitchFocus), Anchor.Start, AnchoredRect.CreateBottomAnchored(350, 50, 50, 33)));
			_buttonHints.Add(_hud.AddButtonHint(new ButtonHint(MenuScreen, Buttons.X, Localization.Get(LocString.OB_ToggleVisibility), GUIManager.ButtonHintTextColor, AudioManager.ButtonStyle.Minor, ToggleVisibility)));
			_buttonHints.Add(_hud.AddButtonHint(new ButtonHint(MenuScreen, Buttons.Y, Localization.Get(ArmadaData.LocString.OB_Graphs), GUIManager.ButtonHintTextColor, AudioManager.ButtonStyle.Normal, ToggleGraphs)));
			_buttonHints.Add(_hud.AddButtonHint(new ButtonHint(MenuScreen, Buttons.DPadLeft, Localization.Get(ArmadaData.LocString.OB_Slower), GUIManager.ButtonHintTextColor, AudioManager.ButtonStyle.ScrollLeft, Slower)));
			_buttonHints.Add(_hud.AddButtonHint(new ButtonHint(MenuScreen, Buttons.DPadRight, Localization.Get(ArmadaData.LocString.OB_Faster), GUIManager.ButtonHintTextColor, AudioManager.ButtonStyle.ScrollRight, Faster) { LeftAligned = false }));
		}

		public override void Show()
		{
			_hud.Show();
			// Reapplies the stored graph state, bringing the chart back to where it was before
			// Hide; this also plays the matching stats cue.
			SetGraphsVisible(_graphsVisible);
			_gameView.FadeIn(1, null);
		}

		public override void ShowFast()
		{
			Show();
		}

		public override void Hide()
		{
			_hud.Hide();
			// Slides the chart off-screen without touching _graphsVisible, so a later Show
			// restores it.
			_statsScreen.AnimateTo(_statsScreen.X, -_statsScreen.AnchoredRect.Height - 100, .2f, 0);
		}

		public override void HideFast()
		{
			Hide();
		}

		public override void Update(float elapsedTime)
		{
			base.Update(elapsedTime);
			if (_sessionManager == null)
				return;

			// Every frame in streamer mode, each hint is re-anchored to a zero-size rect 100 below
			// the bottom edge, keeping it out of view.
			if (OptionsData.Active.Other.StreamerMode)
			{
				foreach (Widget w in _buttonHints)
					w.AnchoredRect = AnchoredRect.CreateBottomAnchored(0, -100, 0, 0);
			}

			if (_focusFaction != null)
			{
				// A dead focused faction drops the camera back to the -1 team view.
				if (!_focusFaction.Alive)
					_freeCamera.TeamIndex = -1;
			}

			if (!_complete && _sessionManager.Session.Results != null)
			{
				Hide();
				_complete = true;
				OnGameEnd();
			}

			_hud.Visible = !_sessionManager.Session.Rules.HideHud;
		}

		protected virtual void OnGameEnd()
		{
			_screenResults = new ScreenResults(this, _sessionManager, IsOnlineLobby, false);
			Push(_screenResults);
		}

		/// <summary>
		/// A team view is carried over to the new faction only if one is active (TeamIndex &gt;=
		/// 0); otherwise it stays -1.
		/// </summary>
		protected void FocusOnPlayer(int playerIndex)
		{
			_focusPlayerIndex = playerIndex;
			_freeCamera.PlayerIndex = playerIndex;
			if (_freeCamera.TeamIndex >= 0)
				_freeCamera.TeamIndex = _focusFaction.Team;

			_freeCamera.World.Renderer.SetTerritoryDirty();

			if (_lockCamera && _focusFaction.Commander != null)
			{
				_freeCamera.SetTarget(_focusFaction.Commander);
				_freeCamera.SetViewOffset(_focusFaction.Commander.WorldPosition);
			}

			// Clears what every fog entry has explored, so the new focus starts from fresh fog.
			foreach (var kvp in _sessionManager.Session.World.Renderer.Fog)
			{
				kvp.Value.ResetExplored();
			}
		}

		public override void HandleInput(float dt)
		{
			base.HandleInput(dt);

			// A missing player in charge reads as index 0.
			var playerIndex = (int)MenuScreen.Game.PlayerInCharge.GetValueOrDefault();
			
			if (MenuScreen.IsActive)
			{
				if (GameManager.InputMgr.WasKeyJustReleased(Keys.Escape, false) ||
				   GameManager.InputMgr.WasButtonJustReleased(Buttons.Start, MenuScreen.Game.PlayerInCharge.GetValueOrDefault()))
				{
					PauseClicked();
				}
			}

			if (Paused)
			{
				_freeCamera.ViewVelocity = FPoint.Zero;
				return;
			}
			// Other camera behaviors take no scroll or zoom input here.
			if (_freeCamera.GetCurBehavior() == Camera.CameraBehavior.Scroll || _freeCamera.GetCurBehavior() == Camera.CameraBehavior.Follow)
			{
				// Account for gamepad first.
				var ThumbStickMovement2D = Vector2.Zero;
				if (MenuScreen.Game.InputMgr.GamePadStates[playerIndex].IsConnected)
				{
					ThumbStickMovement2D = MenuScreen.Game.InputMgr.GamePadStates[playerIndex].ThumbSticks.Left;
					// Flipped so pushing up gives negative Y, matching the MoveUp keys, which
					// subtract 1.
					ThumbStickMovement2D.Y = -ThumbStickMovement2D.Y;

					// Account for curvature of circle (rough approx is fine).
					var magnitude = ThumbStickMovement2D.Length();
					if (ThumbStickMovement2D != Vector2.Zero)
					{
						ThumbStickMovement2D.Normalize();
						ThumbStickMovement2D *= (float)Math.Sqrt(magnitude);
					}
				}
				// Keys count only when the stick is idle; opposite keys cancel to 0, and a
				// diagonal gives length √2.
				if (ThumbStickMovement2D.Length() == 0)
				{
					if (Singleton<GameInputManager>.Use.IsActionPressed(Bindings.GameActions.MoveUp, playerIndex) ||
						Singleton<GameInputManager>.Use.IsActionPressed(Bindings.GameActions.MoveUpAlt, playerIndex)) { ThumbStickMovement2D.Y += -1; }
					if (Singleton<GameInputManager>.Use.IsActionPressed(Bindings.GameActions.MoveDown, playerIndex) ||
						Singleton<GameInputManager>.Use.IsActionPressed(Bindings.GameActions.MoveDownAlt, playerIndex)) { ThumbStickMovement2D.Y += 1; }
					if (Singleton<GameInputManager>.Use.IsActionPressed(Bindings.GameActions.MoveLeft, playerIndex) ||
						Singleton<GameInputManager>.Use.IsActionPressed(Bindings.GameActions.MoveLeftAlt, playerIndex)) { ThumbStickMovement2D.X += -1; }
					if (Singleton<GameInputManager>.Use.IsActionPressed(Bindings.GameActions.MoveRight, playerIndex) ||
						Singleton<GameInputManager>.Use.IsActionPressed(Bindings.GameActions.MoveRightAlt, playerIndex)) { ThumbStickMovement2D.X += 1; }
				}

				// Maps input onto the camera's ground axes: stick Y along Forward, X along Right,
				// both negated.
				var playerMovement3D = -_freeCamera.Forward * ThumbStickMovement2D.Y - _freeCamera.Right * ThumbStickMovement2D.X;

				// Exponential smoothing: each frame keeps Smoothing of the old velocity and blends
				// in the rest from ScrollSpeed times the direction divided by Zoom, with Y dropped
				// to 0.
				_freeCamera.ViewVelocity = _freeCamera.ViewVelocity * _freeCamera.GetData().Smoothing + (1 - _freeCamera.GetData().Smoothing) * _freeCamera.GetData().ScrollSpeed * new FPoint((FInt)playerMovement3D.X, 0, (FInt)playerMovement3D.Z) / _freeCamera.Zoom;

				// Without this snap the decaying velocity would never quite reach zero and the
				// view would drift.
				if (ThumbStickMovement2D == Vector2.Zero && _freeCamera.ViewVelocity.Length() < .01f)
					_freeCamera.ViewVelocity = FPoint.Zero;

				if (ThumbStickMovement2D != Vector2.Zero && _lockCamera)
				{
					_lockCamera = false;
					_freeCamera.SetBehaviorScroll();
				}

				FInt maxZoom = 4;

				var mouseWheelDelta = (FInt)MenuScreen.Game.InputMgr.GetMouseWheelDelta() * (FInt)dt;
				if (mouseWheelDelta != 0)
				{
					// scroll wheel zooms immediately
					_freeCamera.ZoomVelocity = 0;
					// The wheel zooms at once by delta times dt over 20, with zoom velocity
					// cleared first so smoothing does not add to it.
					_freeCamera.IncrementZoom(mouseWheelDelta / 20, _freeCamera.GetData().MaxZoom, maxZoom);
				}
				else
				{
					FInt smoothness = 20;
					FInt speed = 250;
					FInt deltaV = 0;
					if (MenuScreen.Game.InputMgr.GamePadStates[playerIndex].IsConnected)
						deltaV += (FInt)MenuScreen.Game.InputMgr.GamePadStates[playerIndex].ThumbSticks.Right.Y * speed;
					if (Singleton<GameInputManager>.Use.IsActionPressed(Bindings.GameActions.ZoomOut, playerIndex)) { deltaV += speed; }
					if (Singleton<GameInputManager>.Use.IsActionPressed(Bindings.GameActions.ZoomIn, playerIndex)) { deltaV += -speed; }

					// Velocity is divided by 20 each frame, then input is added and clamped to
					// ±ZoomSpeed. Holding ZoomOut at dt 0.016 adds 4 per frame, settling near 4 /
					// (1 − 1/20) ≈ 4.21 before the clamp.
					_freeCamera.ZoomVelocity /= smoothness;
					_freeCamera.ZoomVelocity += deltaV * (FInt)dt;
					_freeCamera.ZoomVelocity = FInt.Clamp(_freeCamera.ZoomVelocity, -_freeCamera.GetData().ZoomSpeed, _freeCamera.GetData().ZoomSpeed);

					// Same snap to zero as scrolling, to stop a slow residual zoom.
					if (deltaV == 0 && FInt.Abs(_freeCamera.ZoomVelocity) < .01f)
						_freeCamera.ZoomVelocity = 0;
				}

				// move to the selected faction (last thing so it wont mess with velocities
				if (_focusFaction != null && _focusFaction.Commander != null && _lockCamera)
				{
					_freeCamera.SetBehaviorFollow(_focusFaction.Commander);
				}
			}
		}

		public void SwitchFocus(Button b, int gamepadIndex)
		{
			// Counts positions, not keys. Starting from the current position, the next one tried
			// is one further along.
			int currentFaction = _focusPlayerIndex;
			Faction faction;
			int steps = 0;
			// Steps forward through faction positions, wrapping to 0 at the end. The loop leaves
			// as soon as a living non-neutral faction is found. If none qualifies after every
			// position has been tried, the focus stays as it is.
			do
			{
				if (++steps > _sessionManager.Session.World.Factions.Count)
					return;
				currentFaction++;
				if (currentFaction >= _sessionManager.Session.World.Factions.Count)
					currentFaction = 0;
				faction = _sessionManager.Session.World.Factions.ElementAtOrDefault(currentFaction).Value;
				// The break and the while test differ. A living faction that is not neutral is
				// taken even without a commander. A neutral faction is taken if it is alive,
				// active and has a commander.
				if (faction.Alive && !faction.IsNeutral)
					break;
			} while (faction.Alive == false || faction.Active == false || faction.Commander == null);
			// Re-locking before SetView lets FocusOnPlayer snap the camera to the new commander.
			if (!_lockCamera)
			{
				_lockCamera = true;
				_freeCamera.SetBehaviorFollow(_focusFaction.Commander);
			}
			SetView(currentFaction);
		}

		public virtual void UpdateTimeScale(Button b, int gamepadIndex)
		{
			// Cycles 1 → 2 → 5 → 1; any other current scale resets to 1.
			var newScale = GameManager.TimeScale;
			if (newScale == 1)
				newScale = 2;
			else if (newScale == 2)
				newScale = 5;
			else newScale = 1;
			GameManager.TimeScale = newScale;
		}

		protected virtual void PauseClicked()
		{
			// Ignored during a fade. The session itself keeps running; only Paused freezes camera
			// input.
			if (!IsFading)
			{
				Push(new ScreenPause(this, _sessionManager, GameManager.PlayerInCharge.GetValueOrDefault()));
				Singleton<AudioManager>.Use.PlayCue("event:/ui/game_pause");
				Paused = true;
			}
		}

		public void SetView(int armyIndex)
		{
			FocusOnPlayer(armyIndex);
			// Read after FocusOnPlayer, which may have moved TeamIndex to the new faction's team.
			_hud.SetTeam(_freeCamera.TeamIndex);
			_freeCamera.World.Renderer.SetTerritoryDirty();
		}

		public void ToggleVisibility(Button btn, int gamepadIndex)
		{
			// Cycles three states: -1 with fog unshared → -1 with shared fog → focused team,
			// unshared → back to -1, unshared. Fog exploration and territory are reset after each
			// step.
			if (_freeCamera.TeamIndex == -1 && !_freeCamera.SharedFog)
			{
				_freeCamera.SharedFog = true;
			}
			else
			{
				if (_freeCamera.TeamIndex >= 0)
					_freeCamera.TeamIndex = -1;
				else
					_freeCamera.TeamIndex = _focusFaction.Team;

				_freeCamera.SharedFog = false;
			}

			foreach (var kvp in _sessionManager.Session.World.Renderer.Fog)
			{
				kvp.Value.ResetExplored();
			}

			_hud.SetTeam(_freeCamera.TeamIndex);
			_freeCamera.World.Renderer.SetTerritoryDirty();
		}

		private void SetGraphsVisible(bool v)
		{
			// The chart and the HUD's faction info are shown alternately, never together.
			_graphsVisible = v;
			_statsScreen.SetActive(_graphsVisible);
			if (_graphsVisible)
			{
				_statsScreen.AnimateTo(_statsScreen.X, STATS_SCREEN_SHOWN_Y, .2f, 0).Ease(UIUtils.EaseBounce);
				_hud.HideFactionInfo();
				Singleton<AudioManager>.Use.PlayCue("event:/ui/game_pane_stats_in");
			}
			else
			{
				_statsScreen.AnimateTo(_statsScreen.X, -_statsScreen.AnchoredRect.Height - 100, .2f, 0).Ease(UIUtils.EaseOutHard);
				_hud.ShowFactionInfo();
				Singleton<AudioManager>.Use.PlayCue("event:/ui/game_pane_stats_out");
			}
		}
	}

	/// <summary>
	/// Replays pass no lobby interface, so IsOnlineLobby is always false here.
	/// </summary>
	public class GUIReplay : GUIObserver
	{
		private bool _cameFromReplayList;

		public GUIReplay(GameWrapper gameManager, ContentManager _content, Armada.SessionUtil.SessionManager sessionManager, bool cameFromReplayList) :
			base(gameManager, _content, sessionManager, null)
		{
			_cameFromReplayList = cameFromReplayList;
			// The base constructor has already focused on the first faction key and called Show;
			// this repeats both.
			FocusOnPlayer(_sessionManager.Session.World.Factions.First().Key);
			Show();
		}

		/// <summary>
		/// Unlike the base, this pauses the session itself and leaves Paused false, so HandleInput
		/// still accepts camera input. It also requires the menu screen to be active.
		/// </summary>
		protected override void PauseClicked()
		{
			if (MenuScreen.IsActive && !IsFading)
			{
				_sessionManager.Session.SetPaused(true);
				Push(new ScreenPause(this, _sessionManager, GameManager.PlayerInCharge.GetValueOrDefault()));
				Singleton<AudioManager>.Use.PlayCue("event:/ui/game_pause");
			}
		}

		protected override void OnGameEnd()
		{
			ArmadaDebug.DebugTools.Assert(_screenResults == null, "Screen results non-null during OnGameEnd");
			// Passes whether the replay was opened from the replay list in place of the online
			// flag, which is always false for replays.
			_screenResults = new ScreenResults(this, _sessionManager, false, _cameFromReplayList);
			Push(_screenResults);
		}
	}
}
