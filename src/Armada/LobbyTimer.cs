/*
 * Builds a lobby countdown widget: a 128-pixel round icon that shows the time, and optionally a
 * wood-backed label and subtitle to its right. The widget's size depends on showLabels.
 * UpdateTimer forwards each new time value to the icon.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using NuclearWinter.UI;
using ArmadaData;
using Network = Armada.Network;
using Armada.Graphics;

namespace Armada
{
	public class LobbyTimer : AnimatedGroup
	{
		// Widgets
		private CharacterIcon _timerPog;


		public LobbyTimer(
			Screen screen,
			String text,
			String subtitle,
			Boolean showLabels
		)
		 : base(screen)
		{
			var bodyFont = Screen.Style.Fonts[(Int32)FontManager.GameFont.SnowstormRegular22];
			var headerFont = Screen.Style.Fonts[(Int32)FontManager.GameFont.SnowstormRegular28];

			var measuredText = bodyFont.MeasureString(text);
			
			const Int32 timerPogWidth = 64;

			ArmadaImage timerOverlay = new ArmadaImage(Screen, "ui/menus/button_woodbg1");

			if (showLabels)
			{
				this.AddChild(timerOverlay);
				// The board starts 96 pixels in and is vertically centred on y 64, the icon's
				// midpoint. Its width is 64 plus the text width; for example, text 150 pixels wide
				// gives a 214-pixel board.
				timerOverlay.AnchoredRect = AnchoredRect.CreateFixed(96, 64 - timerOverlay.ContentHeight / 2, timerPogWidth + (Int32)measuredText.X, timerOverlay.ContentHeight);
			}

			_timerPog = new CharacterIcon(Screen, "blank_pog");
			_timerPog.AnchoredRect = AnchoredRect.CreateFixed(0, 0, 128, 128);
			_timerPog.Scale = 1f;
			this.AddChild(_timerPog);

			Label label = new Label(Screen, text);
			label.Color = GUIManager.CalloutTextColor;
			label.BaseColor = label.Color;
			label.Font = bodyFont;
			label.Anchor = Anchor.Center;
			label.AnchoredRect = AnchoredRect.CreateFixed(96, 64 - timerOverlay.ContentHeight / 2, timerPogWidth + (Int32)measuredText.X, timerOverlay.ContentHeight);
			if (showLabels)
			{
				this.AddChild(label);
			}

			// Both labels are built even when hidden; showLabels only controls whether they are
			// added.
			Label line2 = new Label(screen, subtitle, Anchor.End);
			line2.Color = GUIManager.CalloutTextColor;
			line2.BaseColor = line2.Color;
			line2.Font = headerFont;
			line2.AnchoredRect = AnchoredRect.CreateFixed(120, 64, timerOverlay.ContentWidth - timerPogWidth, timerOverlay.ContentHeight);

			if (showLabels)
			{
				this.AddChild(line2);
			}

			if (showLabels)
			{
				// With labels the width comes from the overlay's content width plus 32, not from
				// the board's anchored width. The height follows the icon at its scale.
				this.ContentWidth = timerOverlay.ContentWidth + 32;
				this.ContentHeight = (Int32)(_timerPog.ContentHeight * (double)_timerPog.Scale);
			}
			else
			{
				this.ContentWidth = (Int32)(_timerPog.ContentWidth * (double)_timerPog.Scale);
				this.ContentHeight = (Int32)(_timerPog.ContentHeight * (double)_timerPog.Scale);
			}
		}

		public void UpdateTimer(float timeLeft)
		{
			_timerPog.SetTimer(timeLeft);
		}
	}
}
