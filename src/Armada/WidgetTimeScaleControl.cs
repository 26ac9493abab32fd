/*
 * Shows replay progress for a session: a translucent bar whose width tracks game time against
 * total time, an m:ss clock over it, and a speed label beside it. Update polls the session every
 * frame and mirrors Screen.Game.TimeScale back into PlaySpeed. It redraws the clock and bar only
 * when either tick count changes. D-pad left and right from the player in charge step PlaySpeed
 * through the enum. ClickSpeedButton turns PlaySpeed into a TimeScale, and UpdateTimeScale
 * refreshes the label.
 */
using System;
using ArmadaData;
using Glide;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Armada.Graphics;
using Microsoft.Xna.Framework.Audio;
using NuclearWinter;
using NuclearWinter.UI;
using System.Linq;
using System.Net.Http;
using GalaxyCSharp;
using Armada.GUI;
using Armada.SessionUtil;

namespace Armada
{
	public class WidgetTimeScaleControl : AnimatedGroup
	{
		public PlaybackSpeed PlaySpeed { get; private set; }
		private Label _wallClock;
		private Label _speed;
		private AnimatedImage _progress;

		private SessionManager _sessionManager;

		private const int PROGRESS_BAR_WIDTH = 87;
		private const int PROGRESS_BAR_HEIGHT = 32;
		private const int PROGRESS_BAR_TOP = 117;
		private const int PROGRESS_BAR_LEFT = 6;
		/// <summary>
		/// Last seen game and total ticks; Update compares against them and skips redrawing when
		/// neither moved.
		/// </summary>
		private long _currentTimeTicks;
		private long _totalTimeTicks;

		public WidgetTimeScaleControl(Screen screen, SessionManager sessionManager) : base(screen)
		{
			_sessionManager = sessionManager;
			_currentTimeTicks = 0;
			PlaySpeed = PlaybackSpeed.Play;
			Layout();
			UpdateContentSize();

			_totalTimeTicks = _sessionManager.GetTotalGameTime().Ticks;

			SetTime(new DateTime(0));
		}

		private void Layout()
		{
			Clear();

			var textColor = GUIManager.MenuTextColor;
			var grayLabelColor = GUIManager.GrayLabelColor;

			// Progress bar
			_progress = new AnimatedImage(Screen, new DataTexture("whitepixel"), 1f);
			_progress.AnchoredRect = AnchoredRect.CreateBottomLeftAnchored(PROGRESS_BAR_LEFT, 5, PROGRESS_BAR_WIDTH, PROGRESS_BAR_HEIGHT);
			_progress.Stretch = true;
			_progress.Opacity = 0.25f;
			AddChild(_progress);

			// Clock
			_wallClock = new Label(Screen, "00:00", Anchor.Center);
			_wallClock.Font = Screen.Style.Fonts[(int)FontManager.GameFont.SnowstormRegular32];
			// Centres the clock over the bar using the width of "99:99" rather than the current
			// text, so the label does not shift as the time changes. For example, a 47-pixel
			// string gives 6 + (87 - 47) / 2 = 26.
			var leftPos = PROGRESS_BAR_LEFT + (PROGRESS_BAR_WIDTH - (int)_wallClock.Font.MeasureString("99:99").X) / 2;
			_wallClock.AnchoredRect = AnchoredRect.CreateBottomLeftAnchored(leftPos, 5, PROGRESS_BAR_WIDTH, PROGRESS_BAR_HEIGHT);
			_wallClock.Color = textColor;
			_wallClock.BaseColor = textColor;
			AddChild(_wallClock);

			_speed = new Label(Screen, "2X", Anchor.Center);
			_speed.Font = Screen.Style.Fonts[(int)FontManager.GameFont.SnowstormRegular32];
			_speed.AnchoredRect = AnchoredRect.CreateBottomLeftAnchored(PROGRESS_BAR_LEFT + PROGRESS_BAR_WIDTH, 5, 50, PROGRESS_BAR_HEIGHT);
			_speed.Color = textColor;
			_speed.BaseColor = textColor;
			AddChild(_speed);
			UpdateTimeScale();
		}

		/// <summary>
		/// Runs the session manually while the game is paused. Each step is one TickTime, which is
		/// about 1/30 s. TimeScale is restored to 0 afterwards, so the replay stays paused after
		/// stepping.
		/// </summary>
		private void AdvanceFrame(int numFrames)
		{
			Screen.Game.TimeScale = 1;

			for (int i = 0; i < numFrames; ++i)
			{
				// Each step passes the session's current total time as total and one TickTime as
				// elapsed.
				_sessionManager.Update(new GameTime(new TimeSpan(_sessionManager.GetTotalGameTime().Ticks), new TimeSpan(GameWrapper.TickTime)));
			}

			Screen.Game.TimeScale = 0;
		}

		public override void Update(float elapsedTime)
		{
			base.Update(elapsedTime);

			// Re-draw the time
			var totalTime = _sessionManager.GetTotalGameTime();
			var gameTime = _sessionManager.GetGameTime();

			// Set the play speed in case the camera was used
			if (Screen.Game.TimeScale == 0)
			{
				PlaySpeed = PlaybackSpeed.Pause;
			}
			else if (Screen.Game.TimeScale == 1)
			{
				PlaySpeed = PlaybackSpeed.Play;
			}
			else if (Screen.Game.TimeScale == 2)
			{
				PlaySpeed = PlaybackSpeed.Faster;
			}
			else
			{
				PlaySpeed = PlaybackSpeed.Fastest;
			}

			if (_currentTimeTicks != gameTime.Ticks || _totalTimeTicks != totalTime.Ticks)
			{
				_currentTimeTicks = gameTime.Ticks;
				_totalTimeTicks = totalTime.Ticks;

				SetTime(gameTime);
				// Width is the played fraction of 87 pixels, capped at full: 30 s of 120 s gives
				// 0.25 * 87, truncated to 21.
				_progress.AnchoredRect.Width = Math.Min((int)((double)_currentTimeTicks / (double)_totalTimeTicks * PROGRESS_BAR_WIDTH), PROGRESS_BAR_WIDTH);
				_progress.Visible = !OptionsData.Active.Other.StreamerMode;
			}

			// Pressing R rebuilds every child widget from scratch.
			if (Screen.Game.InputMgr.WasKeyJustPressed(Keys.R, false))
			{
				Layout();
			}
		}

		protected internal override void UpdateContentSize()
		{
			ContentWidth = PROGRESS_BAR_WIDTH;
			ContentHeight = PROGRESS_BAR_HEIGHT;
		}

		public void SetTime(DateTime time)
		{
			// m:ss gives unpadded minutes and two-digit seconds, so 75 s shows as 1:15.
			_wallClock.Text = time.ToString("m:ss");
		}

		public void UpdateTimeScale()
		{
			// Adjust the button text
			switch (PlaySpeed)
			{
				case PlaybackSpeed.Play:
					_speed.Text = "1x";
					break;
				case PlaybackSpeed.Pause:
				case PlaybackSpeed.FrameSpeed:
					_speed.Text = "||";
					break;
				case PlaybackSpeed.Faster:
					_speed.Text = "2x";
					break;
				case PlaybackSpeed.Fastest:
					_speed.Text = "5x";
					break;
			}
		}

		/// <summary>
		/// Applies PlaySpeed to the game's TimeScale. FrameSpeed pauses and then steps exactly one
		/// frame.
		/// </summary>
		private void ClickSpeedButton()
		{
			switch (PlaySpeed)
			{
				case PlaybackSpeed.Play:
					Screen.Game.TimeScale = 1;
					break;
				case PlaybackSpeed.Pause:
					Screen.Game.TimeScale = 0;
					break;
				case PlaybackSpeed.FrameSpeed:
					Screen.Game.TimeScale = 0;
					AdvanceFrame(1);
					break;
				case PlaybackSpeed.Faster:
					Screen.Game.TimeScale = 2;
					break;
				case PlaybackSpeed.Fastest:
					Screen.Game.TimeScale = 5;
					break;
			}
		}

		protected internal override bool OnPadButtonPressed(Buttons _button, int gamepadIndex)
		{
			// Only the gamepad of the player in charge changes speed; other pads and other buttons
			// fall through to the base group.
			if (gamepadIndex == (int)PlayerInCharge)
			{
				if (_button == Buttons.DPadLeft)
				{
					DecreasePlaybackSpeed();
					return true;
				}
				else if (_button == Buttons.DPadRight)
				{
					IncreasePlaybackSpeed();
					return true;
				}
			}

			return base.OnPadButtonPressed(_button, gamepadIndex);
		}

		public void IncreasePlaybackSpeed()
		{
			// Enum order is FrameSpeed, Pause, Play, Faster, Fastest. Stepping up from FrameSpeed
			// lands on Pause, which is bumped to Play, so increasing never leaves the replay
			// paused. Fastest stays Fastest.
			PlaySpeed = (PlaybackSpeed)Math.Min((int)PlaySpeed + 1, (int)PlaybackSpeed.Fastest);

			if (PlaySpeed == PlaybackSpeed.Pause)
			{
				PlaySpeed = PlaybackSpeed.Play;
			}

			ClickSpeedButton();
			UpdateTimeScale();
		}

		public void DecreasePlaybackSpeed()
		{
			// Floors at FrameSpeed. From Play, one press pauses and the next selects FrameSpeed
			// and steps one frame. Each further press also steps one frame, because Update resets
			// the speed to Pause and this moves it back to FrameSpeed.
			PlaySpeed = (PlaybackSpeed)Math.Max((int)PlaySpeed - 1, (int)PlaybackSpeed.FrameSpeed);
			ClickSpeedButton();
			UpdateTimeScale();
		}

		public enum PlaybackSpeed
		{
			FrameSpeed,
			Pause,
			Play,
			Faster,
			Fastest
		}
	}
}
