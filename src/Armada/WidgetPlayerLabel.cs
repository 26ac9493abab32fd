/*
 * Player name label for the match summary. It draws a wooden background behind the text and, for a
 * winner, a star icon.
 */
using Microsoft.Xna.Framework;
using NuclearWinter;
using NuclearWinter.UI;
using ArmadaData;
using NWFont = NuclearWinter.UI.UIFont;
using Armada.GUI.Core;
using Armada.GUI.Widgets;
using Armada.SessionUtil;

namespace Armada
{
	public class WidgetPlayerLabel : NuclearWinter.UI.Label
	{
		private DataTexture _backgroundTex;
		private DataTexture _winnerIcon;
		private bool _isWinner;
		public WidgetPlayerLabel(NuclearWinter.UI.Screen screen, string text, bool winner, Anchor anchor = Anchor.Center)
			: base(screen, text, anchor)
		{
			_isWinner = winner;
			_backgroundTex = new DataTexture("ui/menus/button_woodbg4");
			_winnerIcon = new DataTexture("ui/menus/gameover_star");
			Font = Screen.Style.Fonts[(int)FontManager.GameFont.SnowstormBold34];
		}

		/// <summary>
		/// Layers are drawn back to front: background, text, then the star. The background extends
		/// 20 pixels past each side, 8 above and 12 below the layout rectangle.
		/// </summary>
		public override void Draw()
		{
			Screen.Game.Draw(_backgroundTex.Get().Texture, new Rectangle(LayoutRect.Left - 20, LayoutRect.Top - 8, LayoutRect.Width + 40, LayoutRect.Height + 20), Color.White);
			base.Draw();
			if (_isWinner)
			{
				// The star is centred vertically on the label, with its centre 10 pixels left of
				// the label's left edge.
				Screen.Game.Draw(_winnerIcon.Get().Texture, new Rectangle(LayoutRect.Left - _winnerIcon.Width / 2 - 10, LayoutRect.Center.Y - _winnerIcon.Height / 2, _winnerIcon.Width, _winnerIcon.Height), Color.White);
			}
		}
	}
}
