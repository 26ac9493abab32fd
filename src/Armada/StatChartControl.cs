/*
 * Post-match statistics panel, 1200x900, with a titled chart, page hints, the map seed and a row
 * of player names. The constructor builds all children in Layout before ChangeChart, which writes
 * into the chart and title. The shoulder-button hints cycle a position that is cast straight to a
 * stat type. RotatedLabel is a text label drawn at an angle whose opacity can be faded by tweens.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using NuclearWinter;
using NuclearWinter.UI;
using ArmadaData;
using Armada.GUI.Widgets;
using Armada.GUI.Core;
using Armada.Graphics;
using Armada.SessionUtil;
using NWFont = NuclearWinter.UI.UIFont;
using Microsoft.Xna.Framework.Graphics;

namespace Armada
{
	public class WidgetStatChartControl : AnimatedGroup
	{
		SessionManager _sessionManager;
		GameResult _result;
		SessionStats.StatTypes _curChart;

		ImageLabel _chartTitle;
		StatChart _chart;
		NuclearWinter.UI.Group _graphLabelAndBumpers;
		BoxGroup _playerLabels;
		ButtonHint _previousPage;
		ButtonHint _nextPage;

		public int CurrentPosition { get; private set; }

		/// <summary>
		/// A null result is allowed; no player is then marked as winner.
		/// </summary>
		public WidgetStatChartControl(NuclearWinter.UI.Screen screen, SessionManager sessionManager, GameResult result) : base(screen)
		{
			_result = result;
			_sessionManager = sessionManager;

			CurrentPosition = 0;
			Layout();
			ChangeChart(SessionStats.StatTypes.ArmyValue);
		}

		/// <summary>
		/// Releases the chart, the only child this class disposes of explicitly.
		/// </summary>
		public void Dispose()
		{
			_chart.Dispose();
		}

		protected internal override void UpdateContentSize()
		{
			ContentWidth = 1200;
			ContentHeight = 900;
		}

		protected void Layout()
		{
			_graphLabelAndBumpers = new NuclearWinter.UI.Group(Screen);
			_graphLabelAndBumpers.AnchoredRect = AnchoredRect.CreateTopAnchored(0, 0, 0, 105);

			_chartTitle = new ImageLabel(Screen, new DataTexture("ui/menus/button_woodbg1"), string.Empty, GUIManager.GameTextColor, Screen.Style.Fonts[(int)FontManager.GameFont.SnowstormRegular28], false);
			_chartTitle.AnchoredRect = AnchoredRect.CreateTopCentered(0, 400, 100);

			_previousPage = new ButtonHint(Screen, Buttons.LeftShoulder, 
				Localization.Get(ArmadaData.LocString.MM_Previous), 
				GUIManager.MenuTextColor, AudioManager.ButtonStyle.ScrollLeft, PreviousPage);
			_nextPage = new ButtonHint(Screen, Buttons.RightShoulder, Localization.Get(ArmadaData.LocString.MM_Next),
				GUIManager.MenuTextColor, AudioManager.ButtonStyle.ScrollRight, NextPage);
			int y = 26;
			int xOffset = 60;
			// The previous hint ends at x 390 and the next hint starts at x 810, both 26 down.
			// They flank the centre strip where the title sits.
			_previousPage.AnchoredRect = AnchoredRect.CreateFixed(450 - xOffset - _previousPage.ContentWidth, y , _previousPage.ContentWidth, _previousPage.ContentHeight);
			// The next hint reuses the previous hint's measured width and height.
			_nextPage.AnchoredRect = AnchoredRect.CreateFixed(750 + xOffset, y, _previousPage.ContentWidth, _previousPage.ContentHeight);
			_nextPage.LeftAligned = false;

			_graphLabelAndBumpers.AddChild(_previousPage);
			_graphLabelAndBumpers.AddChild(_nextPage);

			_graphLabelAndBumpers.AddChild(_chartTitle);
			AddChild(_graphLabelAndBumpers);

			_chart = new StatChart(Screen, _sessionManager, AnchoredRect.CreateTopCentered(110, 1200, 700), GameRules.Usage.Game);
			AddChild(_chart);

			NuclearWinter.UI.Label mapRef = new NuclearWinter.UI.Label(Screen, Localization.Format(LocString.MM_MatchStats_MapSeed, _sessionManager.Session.WorldSeed.ToString()), GUIManager.MenuTextColor);
			mapRef.Font = Screen.Style.Fonts[(int)FontManager.GameFont.SnowstormRegular22];
			// The label is as wide as its measured text plus 25 pixels of slack.
			int strLen = (int)mapRef.Font.MeasureString(mapRef.Text).X + 25;
			mapRef.AnchoredRect = AnchoredRect.CreateTopRightAnchored(20, 75, strLen, 100);

			AddChild(mapRef);

			_playerLabels = new BoxGroup(Screen, Orientation.Horizontal, 75, NuclearWinter.UI.Anchor.Center);
			_playerLabels.AnchoredRect = AnchoredRect.CreateBottomAnchored(0, 0, 0, 60);
			AddChild(_playerLabels);

			List<int> winners = new List<int>();

			if (_result != null)
			{
				winners = _result.GetWinners();
			}

			// Only active, non-neutral factions get a label. A faction is highlighted when its key
			// is among the winners.
			foreach (KeyValuePair<int, Faction> item in _sessionManager.Session.World.Factions) {
				Faction faction = item.Value;
				if (faction.Active && !faction.IsNeutral)
				{
					string name = faction.Identity.Name;
					Color color = faction.GetColor();
					bool highlight = winners.Contains(item.Key);
					WidgetPlayerLabel stats = new WidgetPlayerLabel(Screen,
						name, winner:highlight, anchor: NuclearWinter.UI.Anchor.Center);
					// Blends 80% toward the faction colour so the names stay slightly muted.
					stats.Color = stats.BaseColor = Color.Lerp(Color.Gray, color, 0.8f);
					_playerLabels.AddChild(stats);
				}
			}


		}

		/// <summary>
		/// Hides or shows the page hints only. The current chart stays as it is.
		/// </summary>
		public void SetActive(bool a)
		{
			_previousPage.Visible = _nextPage.Visible = a;
		}

		void NextPage(NuclearWinter.UI.Button b, int gamepadIndex)
		{
			// Only positions 0 and 1 are reached, so from 1 this wraps back to 0.
			CurrentPosition = (CurrentPosition + 1) % 2;
			SessionStats.StatTypes stat = (SessionStats.StatTypes)CurrentPosition;
			ChangeChart(stat);
		}

		void PreviousPage(NuclearWinter.UI.Button b, int gamepadIndex)
		{
			CurrentPosition--;
			// Stepping below 0 lands on 1, the last position, mirroring NextPage.
			if (CurrentPosition < 0)
			{
				CurrentPosition = 2;
				CurrentPosition--;
			}
			SessionStats.StatTypes stat = (SessionStats.StatTypes)CurrentPosition;
			ChangeChart(stat);
		}

		/// <summary>
		/// The title comes from SessionStats.StatTitle, so every stat passed here needs an entry
		/// there.
		/// </summary>
		public void ChangeChart(SessionStats.StatTypes stat)
		{
			_curChart = stat;
			_chart.DisplayStat(_curChart);
			_chartTitle.Text = SessionStats.StatTitle[_curChart];
		}

	}

	/// <summary>
	/// Label drawn with a rotation angle and an extra opacity factor that FadeIn and FadeOut
	/// animate through a private tweener.
	/// </summary>
	public class RotatedLabel : NuclearWinter.UI.Label
	{
		public float Angle;
		public float Opacity = 1.0f;
		public Vector2 AnchorPoint = Vector2.Zero;
		public bool IsAnimating;
		private Glide.Tweener _tweener;
		private Glide.Tween _fadeTween;

		public RotatedLabel(NuclearWinter.UI.Screen screen, string text, NuclearWinter.UI.Anchor anchor) : base(screen, "", anchor)
		{
			this.Text = text;
			_tweener = new Glide.Tweener();
		}

		/// <summary>
		/// Any running fade is cancelled first, so only one fade drives Opacity at a time. FadeIn
		/// jumps to the given starting value and tweens to 1. The tween is returned so callers can
		/// chain on it.
		/// </summary>
		public Glide.Tween FadeIn(float from, float duration, float delay = 0)
		{
			if (_fadeTween != null && IsAnimating)
				_fadeTween.Cancel();
			Opacity = from;
			_fadeTween = _tweener.Tween(this, new { Opacity = 1 }, duration, delay);
			StartAnimation(_fadeTween);
			return _fadeTween;
		}

		/// <summary>
		/// Starts from whatever Opacity currently is and tweens to 0.
		/// </summary>
		public Glide.Tween FadeOut(float duration, float delay = 0)
		{
			if (_fadeTween != null && IsAnimating)
				_fadeTween.Cancel();
			_fadeTween = _tweener.Tween(this, new { Opacity = 0 }, duration, delay);
			StartAnimation(_fadeTween);
			return _fadeTween;
		}

		void StartAnimation(Glide.Tween t)
		{
			// IsAnimating is cleared only when the tween completes, so a cancelled tween leaves it
			// as the next fade sets it.
			t.OnComplete(() => { IsAnimating = false; });
			IsAnimating = true;
		}

		public override void Update(float _fElapsedTime)
		{
			base.Update(_fElapsedTime);
			// Tweens only advance while this label receives Update calls.
			_tweener.Update(_fElapsedTime);
		}

		public override void Draw()
		{
			float xpos = LayoutRect.X;

			float width = Font.MeasureString(Text).X;
			// With Center anchoring, the text is centred on the layout rectangle by its measured
			// width. Otherwise it starts at the left edge.
			if (Anchor == NuclearWinter.UI.Anchor.Center)
				xpos = LayoutRect.Center.X - width / 2;

			Vector2 ap = new Vector2(xpos, (float)LayoutRect.Y);
			// A non-zero AnchorPoint overrides the anchor and is taken as an offset from the
			// rectangle's top-left corner.
			if (AnchorPoint != Vector2.Zero)
				ap = new Vector2(LayoutRect.X, LayoutRect.Y) + AnchorPoint;

			Screen.Game.DrawString(Font, Text, ap, Color * Opacity, Angle, Vector2.Zero, 1, SpriteEffects.None, 0);
		}
	}

}
