/*
 * Observer food readout: a single left-anchored number in a dedicated numeric font, set by the
 * owner through UpdateFoodCount.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using ArmadaData;
using NuclearWinter;
using NuclearWinter.UI;
using NWFont = NuclearWinter.UI.UIFont;
using NWScreen = NuclearWinter.UI.Screen;
using Armada.GUI.Core;
using Armada.GUI.Widgets;

namespace Armada
{
	public class WidgetObserverFoodCounter : AnimatedGroup
	{
		NuclearWinter.UI.Label _foodLabel;
		Color _foodLabelColor = GUIManager.GrayLabelColor;

		public WidgetObserverFoodCounter(NuclearWinter.UI.Screen screen)
			: base(screen)
		{
			_foodLabel = new NuclearWinter.UI.Label(Screen, "", NuclearWinter.UI.Anchor.Start);
			_foodLabel.AnchoredRect = AnchoredRect.CreateLeftAnchored(20, 20, 0, 125);
			_foodLabel.Font = Screen.Style.Fonts[(int)FontManager.GameFont.eNumberObserverFood];
			_foodLabel.Color = _foodLabelColor;
			_foodLabel.BaseColor = _foodLabel.Color;
			AddChild(_foodLabel);
		}

		/// <summary>
		/// Caps the shown value at four digits, so 12000 shows as "9999". Smaller values, including
		/// negatives, pass through unchanged.
		/// </summary>
		public void UpdateFoodCount(int food)
		{
			_foodLabel.Text = Math.Min(9999, food).ToString();
		}
	}
}
