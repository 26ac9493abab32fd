/*
 * Two lobby widgets describe the selected structure. The portrait widget draws either the unit's
 * menu portrait or one of four player-colored commander portraits. It tints through a hue-shift
 * shader when a mask exists, and draws the image in black when the unit is locked. The stats
 * widget draws a background and a wrapped description label, then writes the name, cost, attack
 * and defense at fixed pixel positions. Each widget caches its data in setter methods, and Draw
 * only reads those fields.
 */
#region Using Statements
using NuclearWinter.UI;
using NuclearWinter;
using ArmadaData;
using ArmadaDebug;
using Armada.Graphics;
using Armada.GUI.Widgets;
using Armada.GUI;
using Armada.Network;

#endregion

namespace Armada
{
	public class LobbyUnitPortraitWidget : AnimatedGroup
	{
		private ArmadaData.StructureData _selectedUnit;
		private ArmadaData.Entities.FactionData _faction;
		private bool _displayCommander = false;
		private DataTexture _texture;
		private DataTexture _maskTexture;
		/// <summary>
		/// Indexed by player index 0 to 3 in red, blue, yellow and green order.
		/// </summary>
		private DataTexture[] _factionPortraits = new DataTexture[4];
		private bool _locked;
		private int _playerIndex = 0;

		public LobbyUnitPortraitWidget(Screen screen)
			: base(screen)
		{
			// Faction 0 is the default until SetFaction is called.
			this._faction = DataSet.Active.Factions[0];

			for (int i = 0; i < 4; i++)
			{
				string name = "";
				switch (i)
				{
					case 0: name = "com_red_small"; break;
					case 1: name = "com_blue_small"; break;
					case 2: name = "com_yellow_small"; break;
					case 3: name = "com_green_small"; break;
				}
				_factionPortraits[i] = new DataTexture("ui/portraits/cropped/" + name);
			}
		}

		public void SetUnit(StructureData unit)
		{
			_selectedUnit = unit;
			// The locked state is read when the unit is set, and it chooses between the tinted and
			// black drawing in Draw.
			_locked = OptionsData.Active.IsUnitLocked(unit);
			UpdatePortrait();
		}

		public void SetFaction(int faction)
		{
			// -1 is ignored and leaves the previous faction. Other values must be 0 to 3, because
			// they also index the four-element portrait array.
			if (faction == -1)
				return;
			_playerIndex = faction;
			_faction = DataSet.Active.Factions[faction];
			UpdatePortrait();
		}

		public void ShowCommander(bool displayCommander)
		{
			_displayCommander = displayCommander;
			UpdatePortrait();
		}

		private void UpdatePortrait()
		{
			// The commander portrait wins over the unit. It has no hue mask, so it is drawn in
			// plain white. If neither applies, the previous texture stays.
			if (_displayCommander)
			{
				_texture = _factionPortraits[_playerIndex];
				_maskTexture = null;
			}
			else if (_selectedUnit != null)
			{
				_texture = _selectedUnit.MenuPortrait;
				_maskTexture = _selectedUnit.MenuPortraitHueMask;
			}

			if(_texture != null)
			{
				// The widget is resized to match the texture it is about to draw.
				this.ContentWidth = _texture.Width;
				this.ContentHeight = _texture.Height;
			}
		}

		public override void Draw()
		{
			if (!this.Visible || _texture == null)
				return;

			Microsoft.Xna.Framework.Graphics.Texture2D tex = _texture.Get(false).Texture;

			// A commander, or an unlocked unit, is drawn normally. A locked unit falls through to
			// the black draw below.
			if (_displayCommander || (_selectedUnit != null && !_locked))
			{
				float hue = _faction.HueShift;

				if (_maskTexture != null)
				{
					// The shared screen batch is paused so a separate batch can use the hue-shift
					// shader. It must be resumed after End, so the two batches never overlap.
					this.Screen.SuspendBatch();

					// The mask parameter is set before Begin so the shader draws with this unit's
					// mask.
					GraphicsManager.HueShiftShader.Parameters["MaskTexture"].SetValue(_maskTexture.Get(false).Texture);

					GraphicsManager.Begin(0, Microsoft.Xna.Framework.Graphics.SpriteSortMode.Deferred,
						Microsoft.Xna.Framework.Graphics.BlendState.AlphaBlend,
						Microsoft.Xna.Framework.Graphics.SamplerState.LinearClamp,
						null, null, GraphicsManager.HueShiftShader,
						this.Screen.Game.SpriteMatrix);

					// The red channel carries the faction hue to the shader, and alpha carries the
					// widget's opacity.
					Microsoft.Xna.Framework.Color filterColor = new Microsoft.Xna.Framework.Color(hue, 0f, 0f, this.Opacity);
					GraphicsManager.Draw(0, tex,
							new Microsoft.Xna.Framework.Rectangle(this.LayoutRect.Center.X - this.ContentWidth / 2 + this.Padding.Left,
									this.LayoutRect.Center.Y - this.ContentHeight / 2 + this.Padding.Top,
									this.ContentWidth, this.ContentHeight), filterColor);

					GraphicsManager.End(0);
					this.Screen.ResumeBatch();
				}
				else
				{
					GraphicsManager.Draw(0, tex,
							new Microsoft.Xna.Framework.Rectangle(this.LayoutRect.Center.X - this.ContentWidth / 2 + this.Padding.Left,
									this.LayoutRect.Center.Y - this.ContentHeight / 2 + this.Padding.Top,
									this.ContentWidth, this.ContentHeight), Microsoft.Xna.Framework.Color.White);
				}
			}
			else if (_locked)
			{
				GraphicsManager.Draw(0, tex,
						new Microsoft.Xna.Framework.Rectangle(this.LayoutRect.Center.X - this.ContentWidth / 2 + this.Padding.Left,
								this.LayoutRect.Center.Y - this.ContentHeight / 2 + this.Padding.Top,
								this.ContentWidth, this.ContentHeight), Microsoft.Xna.Framework.Color.Black);
			}
		}
	}


	public class LobbyUnitStatsWidget : AnimatedGroup
	{
		private string _unitName;
		private int _cost;
		private FInt _attack;
		private FInt _defense;

		private DataTexture _background;
		private FontManager.GameFont _nameFont;
		private FontManager.GameFont _statNumberFont;
		private UIFont _textFont;
		private Label _descLabel;

		/// <summary>
		/// Centers for the cost, attack and defense numbers, measured from the widget's top-left
		/// corner.
		/// </summary>
		private Microsoft.Xna.Framework.Vector2 _costDrawPos = new Microsoft.Xna.Framework.Vector2(294, 34);
		private Microsoft.Xna.Framework.Vector2 _attackDrawPos = new Microsoft.Xna.Framework.Vector2(345, 34);
		private Microsoft.Xna.Framework.Vector2 _defDrawPos = new Microsoft.Xna.Framework.Vector2(395, 34);

		public LobbyUnitStatsWidget(Screen screen)
			: base(screen)
		{
			_background = new DataTexture("ui/menus/custommatch_unitstats");

			_nameFont = FontManager.GameFont.SnowstormBold26;
			_statNumberFont = FontManager.GameFont.SnowstormBold26;
			_textFont = Screen.Style.Fonts[(int)FontManager.GameFont.SnowstormBold26];

			_descLabel = new Label(this.Screen, "", Anchor.Start);
			_descLabel.AnchoredRect = AnchoredRect.CreateTopLeftAnchored(22, 50, 390, 160);
			_descLabel.Color = _descLabel.BaseColor = GUIManager.GrayLabelColor;
			_descLabel.Font = _textFont;
			_descLabel.WrapText = true;
			this.AddChild(_descLabel);

			this.ContentWidth = _background.Width;
			this.ContentHeight = _background.Height;
		}

		public void SetUnit(StructureData unit)
		{
			// A unit with a production behavior shows the name, damage and health of the actor it
			// produces. The cost shown is always the structure's own BuildCost.
			BehaviorDataProduction production = unit.GetBehavior<BehaviorDataProduction>();

			if (production != null)
			{
				ActorData actorData = production.GetProductionData() as ActorData;
				this._unitName = actorData.DisplayName;
				this._attack = actorData.Damage;
				this._defense = actorData.Health;
			}
			else
			{
				this._unitName = unit.DisplayName;
				this._attack = unit.Damage;
				this._defense = unit.Health;
			}
			this._cost = unit.BuildCost;
			this._descLabel.Text = unit.Description;
		}

		public override void Draw()
		{
			if (!this.Visible)
				return;

			// Background	
			GraphicsManager.Draw(0, _background.Get(true).Texture, this.LayoutRect, Microsoft.Xna.Framework.Color.White * this.Opacity);

			// Draw the labels and widgets
			base.Draw();

			// Until SetUnit has run, only the background and the description label are drawn.
			if (string.IsNullOrEmpty(_unitName))
				return;

			Microsoft.Xna.Framework.Vector2 nameDrawPos = new Microsoft.Xna.Framework.Vector2(22, 25);
			Microsoft.Xna.Framework.Vector2 drawOffset = new Microsoft.Xna.Framework.Vector2(this.LayoutRect.X, this.LayoutRect.Y);

			// Unit Name
			GraphicsManager.DrawString(0, FontManager.GetFont(_nameFont), _unitName,
															drawOffset + nameDrawPos,
															GUIManager.ScreenTitleColor * this.Opacity);

			// Unit Stats
			Microsoft.Xna.Framework.Vector2 costSize = FontManager.GetFont(_statNumberFont).MeasureString(_cost.ToString());
			// Each number is centered on its position by subtracting half its measured size. For
			// example, a cost text measuring 40×26 is drawn at X+274, Y+21.
			Microsoft.Xna.Framework.Vector2 attackSize = FontManager.GetFont(_statNumberFont).MeasureString(_attack.ToString());
			Microsoft.Xna.Framework.Vector2 defSize = FontManager.GetFont(_statNumberFont).MeasureString(_defense.ToString());
			Microsoft.Xna.Framework.Color statColor = GUIManager.GrayLabelColor * this.Opacity;
			GraphicsManager.DrawString(0, FontManager.GetFont(_statNumberFont), _cost.ToString(),
															drawOffset + _costDrawPos - costSize / 2,
															statColor);
			GraphicsManager.DrawString(0, FontManager.GetFont(_statNumberFont), _attack.ToString(),
															drawOffset + _attackDrawPos - attackSize / 2,
															statColor);
			GraphicsManager.DrawString(0, FontManager.GetFont(_statNumberFont), _defense.ToString(),
															drawOffset + _defDrawPos - defSize / 2,
															statColor);
		}
	}
}
