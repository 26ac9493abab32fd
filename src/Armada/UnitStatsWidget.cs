/*
 * Fixed 450x300 panel describing one unit. It shows a stat block, a traits text and a lore text
 * stacked over a wooden background. SetUnit fills all three from a StructureData. The nested text
 * area draws each line character by character so digits stand out from the surrounding words.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using ArmadaData;
using Armada.Graphics;
using NuclearWinter;
using NuclearWinter.UI;
using NWFont = NuclearWinter.UI.UIFont;
using Armada.GUI.Core;
using Armada.GUI.Widgets;

namespace Armada
{
	public class UnitStatsWidget: AnimatedGroup 
	{
		protected string _unitName;
		protected List<string> _traitNames;
		protected List<string> _traitDescs;
		protected int _cost;
		protected FInt _attack;
		protected FInt _defense;
		TraitTextArea _unitTraits;
		TraitTextArea _unitLore;
		UnitInfoText _unitStats;
		
		/// <summary>
		/// Read-only, non-interactive text area. Its empty mouse handlers stop hover reactions.
		/// </summary>
		class TraitTextArea : NuclearWinter.UI.TextArea
		{
			public TraitTextArea(NuclearWinter.UI.Screen screen) : base(screen, "")
			{
				IsReadOnly = true;
				CanFocus = false;
				CanHover = false;
				EnableScrolling = false;
			}

			public override void OnMouseEnter(Point _hitPoint) 
			{
			}

			public override void OnMouseOut(Point _hitPoint) 
			{
			}

			public override void Draw()
			{
				if (!Visible)
					return;
				Rectangle rect = LayoutRect;
				rect.Inflate(-Screen.Style.TextAreaScissorOffset, -Screen.Style.TextAreaScissorOffset);

				int x = LayoutRect.X + Padding.Left;
				int y = LayoutRect.Y + Padding.Top;
			
				float opacity = GetDrawOpacity();

				// Lines are drawn top-down, and drawing stops at the first line whose offset
				// passes the bottom edge.
				foreach (Tuple<string, bool> item in WrappedLines)
				{
					float _yOffset = (float)y + (float)Style.Font.YOffset - Scrollbar.LerpOffset;
					if (_yOffset > (float)LayoutRect.Bottom)
					{
						break;
					}
									
					string text = item.Item1;
					Color color = Screen.Style.DefaultTextColor;
					NuclearWinter.UI.UIFont font = Style.Font;
					
					int xOffset = 0;
					string tmp = "";
					bool wasSymbol = false;

					// Each character is measured and drawn on its own. Digits use GameTextColor
					// and everything else GrayLabelColor, both scaled by the widget's draw
					// opacity.
					for (int k = 0; k < text.Length; k++) {
						char ch = text[k];
						bool wasNum = wasSymbol;
						bool isCapital = (ch >= 'A' && ch <= 'Z');
						bool isLower = (ch >= 'a' && ch <= 'z');
						bool isNum = (ch >= '0'&& ch <= '9');
						wasSymbol = (isCapital || isLower || isNum);
						color = (isNum ? GUIManager.GameTextColor : GUIManager.GrayLabelColor) * opacity;
						tmp += ch;
						// Lines above the top edge by more than one line spacing are skipped but
						// still advance y.
						if (_yOffset >= LayoutRect.Top - Style.Font.LineSpacing)
						{
							if (color.A > 0)
								Screen.Game.DrawString(font, tmp, new Vector2(x + xOffset, _yOffset), color);
							xOffset += (int)font.MeasureString(tmp).X;
						}
						tmp = "";
					}
					y += Style.Font.LineSpacing;
				}
			}
		}
		protected internal override void UpdateContentSize() 
		{
				ContentWidth = 450;
				ContentHeight = 300;
		}


		public UnitStatsWidget(NuclearWinter.UI.Screen screen) : base(screen)
		{
			// Running vertical cursor for stacking. The stats block is 65 high plus a 10 gap, so
			// the traits start at 110 and the lore at 180.
			int curHeight = 35;
			CanFocus = false;

			ArmadaImage bg = new ArmadaImage(Screen, "ui/menus/custommatch_woodbg_med", true);
			AddChild(bg);

			_unitStats = new UnitInfoText(Screen, 1.0f, false);
			_unitStats.AnchoredRect = AnchoredRect.CreateTopAnchored(45, curHeight, 25, 65);
			AddChild(_unitStats);
			curHeight += _unitStats.AnchoredRect.Height + 10;
			
			_unitTraits = new TraitTextArea(Screen);
			_unitTraits.PanelTex = null;
			_unitTraits.Style = GUIManager.Use.TextBlockStyle;
			_unitTraits.AnchoredRect = AnchoredRect.CreateTopAnchored(25, curHeight, 20, 100);
			AddChild(_unitTraits);
			curHeight += 70;

			_unitLore = new TraitTextArea(Screen);
			_unitLore.PanelTex = null;
			_unitLore.Style = GUIManager.Use.TextBlockStyle;
			_unitLore.AnchoredRect = AnchoredRect.CreateFull(25, curHeight, 20, -100);
			AddChild(_unitLore);



		}

		/// <summary>
		/// For producing structures, damage, health and visibility come from the produced unit's
		/// BuildableData. Range is always read from the structure itself. Values are truncated to
		/// int before formatting.
		/// </summary>
		public void SetUnit(StructureData unit)
		{
			BehaviorDataProduction behavior = unit.GetBehavior<BehaviorDataProduction>();

			_unitName = unit.LongName;
			_unitLore.SetText(unit.Description);
			
			int damage;
			int health;
			int range;
			int visibility;
			BehaviorDataProduction behaviorProduction = unit.GetBehavior<BehaviorDataProduction>();
			range = unit.GetAttackRange();
			if (behaviorProduction != null)
			{
				damage = (int)(behaviorProduction.GetProductionData() as BuildableData).Damage;
				health = (int)(behaviorProduction.GetProductionData() as BuildableData).Health;
				visibility = (behaviorProduction.GetProductionData() as BuildableData).VisibilityRange;
			}
			else
			{
				damage = (int)unit.Damage;
				health = (int)unit.Health;
				visibility = unit.VisibilityRange;
			}
			
			StringBuilder sb = new StringBuilder();
			// The four numbers and the trait list are inserted into a localized template. That
			// template is then the whole traits text.
			sb.AppendFormat(ArmadaData.Localization.Format(ArmadaData.LocString.Help_AttackDefenseRangeVision, damage.ToString(), health.ToString(), range.ToString(), visibility.ToString(), unit.TraitList));
			_unitTraits.SetText(sb.ToString());

			_unitStats.SetStructure(unit);

			Color nameColor = GUIManager.MenuTextColor;
			Color labelColor = GUIManager.GrayLabelColor;
		}
	}
}
