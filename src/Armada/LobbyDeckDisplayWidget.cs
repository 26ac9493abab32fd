/*
 * Shows the deck-eligible structures as four rows of selectable pogs, with a grid cursor over them
 * for keyboard and gamepad navigation. Rows are built into _tiers and rendered by Layout into
 * _pogs. SetPlayer rebuilds both when the lobby offers this player a different set of deck
 * options. The cursor lives in _highlight as (column, row). Move, Highlight and mouse hover all
 * write it, while Activate and OnUnitSelect pass the chosen structure to the select handler.
 * Update restyles every pog each frame from the deck supplied through UpdateDeck, the player's
 * faction tint and whether the deck can still be edited.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using NuclearWinter.UI;
using System;
using System.Linq;
using System.Collections.Generic;
using Steamworks;
using Armada.Network;
using ArmadaData;
using ArmadaData.Entities;
using Galaxy.Api;
using Armada.GUI.Core;
using static ArmadaData.Bindings;
namespace Armada
{
	public class LobbyDeckDisplayWidget : AnimatedGroup
	{
		/// <summary>
		/// Row count for _tiers and Layout; the rows hold tiers 1, 2, 3 and then 0, in that order.
		/// </summary>
		private const int NUM_TIERS = 4;

		private Armada.Network.PlayerInfo _player;

		private Color _tint = Color.White;

		private float _dimColor;

		private ArmadaData.DeckData _deck;

		/// <summary>
		/// Cursor position: X is the index within a row and Y is the row index in _tiers. SetPlayer
		/// sets Y to -1 when every row is empty.
		/// </summary>
		private Microsoft.Xna.Framework.Point _highlight;

		private NuclearWinter.UI.BoxGroup _boxGroup;

		private List<ArmadaData.StructureData>[] _tiers;

		private List<DeckSelectionPog> _pogs;

		private System.Action<ArmadaData.StructureData, bool> HoverHandler;

		private System.Action<ArmadaData.StructureData> SelectHandler;

		private CustomLobbyModel _model;

		private bool _usesStandardFocus;

		/// <summary>
		/// Cap on highlighted picks: once the deck holds this many cards, no pog is highlighted.
		/// SetPlayer can lower it to the number of offered options.
		/// </summary>
		private int _deckSize;

		public LobbyDeckDisplayWidget(NuclearWinter.UI.Screen screen, CustomLobbyModel model, bool usesStandardFocus, float dimColor, System.Action<ArmadaData.StructureData, bool> hoverHandler, System.Action<ArmadaData.StructureData> selectHandler, int deckSize) : base(screen)
		{
			this._model = model;
			this._dimColor = dimColor;
			this._usesStandardFocus = usesStandardFocus;
			this._deck = new ArmadaData.DeckData();
			this._highlight = new Microsoft.Xna.Framework.Point();
			this._deckSize = deckSize;
			// Tier 0 items go into the last row, so the rows read tier 1, 2, 3, 0 from top to
			// bottom.
			this._tiers = new List<ArmadaData.StructureData>[NUM_TIERS];
			this._tiers[0] = (
				from s in ArmadaData.StructureData.GetValidDeckItems()
				where s.Tier == 1
				select s).ToList<ArmadaData.StructureData>();
			this._tiers[1] = (
				from s in ArmadaData.StructureData.GetValidDeckItems()
				where s.Tier == 2
				select s).ToList<ArmadaData.StructureData>();
			this._tiers[2] = (
				from s in ArmadaData.StructureData.GetValidDeckItems()
				where s.Tier == 3
				select s).ToList<ArmadaData.StructureData>();
			this._tiers[3] = (
				from s in ArmadaData.StructureData.GetValidDeckItems()
				where s.Tier == 0
				select s).ToList<ArmadaData.StructureData>();
			// Layout runs before the handlers are stored; the pogs only reference OnMouseHighlight
			// and OnUnitSelect, which read the handlers when an event fires.
			this.Layout();
			this.HoverHandler = hoverHandler;
			this.SelectHandler = selectHandler;
		}

		protected void Layout()
		{
			this._pogs = new List<DeckSelectionPog>();
			List<string> backgrounds = new List<string>()
			{
				"unitbar_circlebg",
				"unitbar_circlebg1",
				"unitbar_circlebg2"
			};
			// On a rebuild the old rows are emptied and detached, so only the new layout remains a
			// child.
			if (this._boxGroup != null)
			{
				this._boxGroup.Visible = false;
				foreach (NuclearWinter.UI.Widget child in this._boxGroup.mlChildren)
				{
					if (!(child is NuclearWinter.UI.Group))
					{
						continue;
					}
					(child as NuclearWinter.UI.Group).Clear();
				}
				this._boxGroup.Clear();
				this.RemoveChild(this._boxGroup);
			}
			// A vertical stack of NUM_TIERS rows, each 80 pixels high, with 5 pixels between them
			// inside a fixed 461 by 320 box.
			this._boxGroup = new NuclearWinter.UI.BoxGroup(base.Screen, NuclearWinter.UI.Orientation.Vertical, 5, NuclearWinter.UI.Anchor.Center)
			{
				AnchoredRect = NuclearWinter.UI.AnchoredRect.CreateFull(0)
			};
			this._boxGroup.AnchoredRect = NuclearWinter.UI.AnchoredRect.CreateFixed(0, 0, 461, 320);
			base.AddChild(this._boxGroup);
			for (int i = 0; i < NUM_TIERS; i++)
			{
				NuclearWinter.UI.Group group = new NuclearWinter.UI.Group(base.Screen)
				{
					AnchoredRect = NuclearWinter.UI.AnchoredRect.CreateFixed(0, 0, 461, 80)
				};
				this._boxGroup.AddChild(group);
				Armada.GUI.AnimatedImage rail = new Armada.GUI.AnimatedImage(base.Screen, new ArmadaData.DataTexture("ui/menus/armyselection_pograil"), 1f);
				group.AddChild(rail);
				// Each row assigns the same rail width, so the widget's width is the rail image's
				// width.
				base.ContentWidth = rail.ContentWidth;
				NuclearWinter.UI.Image railOverlay = new Armada.GUI.AnimatedImage(base.Screen, new ArmadaData.DataTexture("ui/menus/armyselection_pograil_overlay"), 1f);
				group.AddChild(railOverlay);
				// Spacing shrinks as a row fills: 3 items give 60 - 36 = 24 pixels, 5 give 0, and
				// 6 give -12.
				int spacing = (int)Math.Round(60d - 60d * this._tiers[i].Count / 5d);
				NuclearWinter.UI.BoxGroup boxGroup = new NuclearWinter.UI.BoxGroup(base.Screen, NuclearWinter.UI.Orientation.Horizontal, spacing, NuclearWinter.UI.Anchor.Center)
				{
					AnchoredRect = NuclearWinter.UI.AnchoredRect.CreateFull(30, 0, 30, 0)
				};
				group.AddChild(boxGroup);
				for (int j = 0; j < this._tiers[i].Count; j++)
				{
					ArmadaData.StructureData structure = this._tiers[i][j];
					// Backgrounds cycle by row, so the fourth row reuses the first background.
					DeckSelectionPog deckSelectionPog = new DeckSelectionPog(base.Screen, backgrounds[i % 3])
					{
						Scale = 0.55f
					};
					deckSelectionPog.SetStructure(structure, true, false);
					boxGroup.AddChild(deckSelectionPog);
					deckSelectionPog.TintColor = this._tint;
					bool locked = false;
					// A card with no entry in CardsLocked stays unlocked, because locked keeps
					// false.
					ArmadaData.OptionsData.Active.Player.CardsLocked.TryGetValue(structure.GetName(), out locked);
					deckSelectionPog.Locked = locked;
					deckSelectionPog.EventMouseHoverOrClick = new Action<ArmadaData.StructureData, int>(this.OnMouseHighlight);
					deckSelectionPog.EventUnitSelected = new Action<ArmadaData.StructureData, int>(this.OnUnitSelect);
					this._pogs.Add(deckSelectionPog);
				}
			}
		}

		/// <summary>
		/// Height follows the stacked rows rather than the sizes of individual children.
		/// </summary>
		protected internal override void UpdateContentSize()
		{
			this.ContentHeight = this._boxGroup.ContentHeight;
		}

		/// <summary>
		/// With standard focus off, the widget never takes focus itself. Pad moves, key presses and
		/// activation are then ignored here and only reach it through the public Internal methods.
		/// </summary>
		public override NuclearWinter.UI.Widget GetFirstFocusableDescendant(NuclearWinter.UI.Direction _direction, int gamepadIndex)
		{
			if (!this._usesStandardFocus)
			{
				return null;
			}
			return this;
		}

		protected internal override void OnPadMove(NuclearWinter.UI.Direction _direction, int gamepadIndex)
		{
			if (this._usesStandardFocus)
			{
				this.OnPadMoveInternal(_direction, gamepadIndex);
			}
		}

		protected internal override bool OnKeyPress(Keys _key)
		{
			if (!this._usesStandardFocus)
			{
				return false;
			}
			return this.OnKeyPressInternal(_key);
		}

		protected internal override bool OnActivateDown()
		{
			if (!this._usesStandardFocus)
			{
				return false;
			}
			return this.OnActivateDownInternal();
		}
        
		public int CountPogs()
		{
			return this._pogs.Count;
		}

		public void OnPadMoveInternal(NuclearWinter.UI.Direction _direction, int gamepadIndex)
		{
			this.Move(_direction);
		}

		public bool OnActivateDownInternal()
		{
			this.Activate();
			return true;
		}

		/// <summary>
		/// Space and the arrow keys always work. After them, the player's keyboard bindings for the
		/// four move actions are checked, and any other key is reported as unhandled.
		/// </summary>
		public bool OnKeyPressInternal(Keys _key)
		{
			switch (_key)
			{
				case Keys.Space:
					this.Activate();
					return true;
				case Keys.Left:
					this.Move(NuclearWinter.UI.Direction.Left);
					return true;
				case Keys.Right:
					this.Move(NuclearWinter.UI.Direction.Right);
					return true;
				case Keys.Up:
					this.Move(NuclearWinter.UI.Direction.Up);
					return true;
				case Keys.Down:
					this.Move(NuclearWinter.UI.Direction.Down);
					return true;
			}
			Keys leftKey;
			if (ArmadaData.OptionsData.Active.Bindings.Keyboard.TryGetValue(ArmadaData.Bindings.GameActions.MoveLeft, out leftKey) && _key == leftKey)
			{
				this.Move(NuclearWinter.UI.Direction.Left);
				return true;
			}
			Keys rightKey;
			if (ArmadaData.OptionsData.Active.Bindings.Keyboard.TryGetValue(ArmadaData.Bindings.GameActions.MoveRight, out rightKey) && _key == rightKey)
			{
				this.Move(NuclearWinter.UI.Direction.Right);
				return true;
			}
			Keys upKey;
			if (ArmadaData.OptionsData.Active.Bindings.Keyboard.TryGetValue(ArmadaData.Bindings.GameActions.MoveUp, out upKey) && _key == upKey)
			{
				this.Move(NuclearWinter.UI.Direction.Up);
				return true;
			}
			Keys downKey;
			if (ArmadaData.OptionsData.Active.Bindings.Keyboard.TryGetValue(ArmadaData.Bindings.GameActions.MoveDown, out downKey) && _key == downKey)
			{
				this.Move(NuclearWinter.UI.Direction.Down);
				return true;
			}
			return false;
		}

		/// <summary>
		/// Compares the pogs on screen with the deck options the lobby gives this player, applies
		/// the faction tint, and rebuilds the rows only when the two sets differ.
		/// </summary>
		public void SetPlayer(Armada.Network.PlayerInfo player)
		{
			IEnumerable<string> pogNames = 
				from w in this._pogs
				select w.Structure.GetName();
			IEnumerable<string> deckOptions = GameUtils.DeterminePlayerDeckOptions(this._model.LobbyInfo.WorldDescription, player);
			// The options differ if the counts differ or either set has a name the other lacks;
			// the count check also catches duplicate names that Except would hide.
			bool optionsChanged = pogNames.Count<string>() != deckOptions.Count<string>() || deckOptions.Except<string>(pogNames).Any<string>() || pogNames.Except<string>(deckOptions).Any<string>();
			this._player = player;
			// A negative faction keeps the previous tint.
			if (this._player.Faction >= 0)
			{
				this._tint = ArmadaData.DataSet.Active.Factions[this._player.Faction].Color.Get();
			}
			// Clears highlights when this player may not edit the deck, since Highlight returns
			// early in that case and would leave them set.
			if (!this.CanEditDeck())
			{
				foreach (DeckSelectionPog pog in this._pogs)
				{
					pog.Highlighted = false;
				}
			}
			if (optionsChanged && this._model.LobbyInfo.WorldDescription.Players != null)
			{
				// For example, a world deck size of 8 with only 6 offered options gives a cap of
				// 6.
				this._deckSize = Math.Min(this._model.LobbyInfo.WorldDescription.DeckSize, deckOptions.Count<string>());
				List<ArmadaData.StructureData> list = (
					from s in ArmadaData.StructureData.GetValidDeckItems()
					where (s.Tier != 1 ? false : deckOptions.Contains<string>(s.GetName()))
					select s).ToList<ArmadaData.StructureData>();
				this._tiers[0] = list;
				list = (
					from s in ArmadaData.StructureData.GetValidDeckItems()
					where (s.Tier != 2 ? false : deckOptions.Contains<string>(s.GetName()))
					select s).ToList<ArmadaData.StructureData>();
				this._tiers[1] = list;
				list = (
					from s in ArmadaData.StructureData.GetValidDeckItems()
					where (s.Tier != 3 ? false : deckOptions.Contains<string>(s.GetName()))
					select s).ToList<ArmadaData.StructureData>();
				this._tiers[2] = list;
				list = (
					from s in ArmadaData.StructureData.GetValidDeckItems()
					where (s.Tier != 0 ? false : deckOptions.Contains<string>(s.GetName()))
					select s).ToList<ArmadaData.StructureData>();
				this._tiers[3] = list;
				// Puts the cursor on the first item of the first non-empty row, or leaves Y at -1
				// when no row has items.
				this._highlight.Y = -1;
				for (int i = 0; i < this._tiers.Count<List<ArmadaData.StructureData>>(); i++)
				{
					List<ArmadaData.StructureData> row = this._tiers[i];
					if (row.Count > 0)
					{
						this._highlight.Y = i;
						this._highlight.X = 0;
						break;
					}
				}
				// Layout has to run after _tiers is replaced, because it builds the pogs from the
				// rows.
				this.Layout();
			}
			// Re-applies the highlight at the current cursor without sound.
			if (this._highlight.Y >= 0)
			{
				this.Highlight(this._tiers[this._highlight.Y][this._highlight.X], false);
			}
		}

		/// <summary>
		/// Moves the cursor one step and clamps it onto an item. Rows are clamped to 0..3. If the
		/// target row is empty, Up and Down keep searching in their direction, and the cursor stays
		/// put when nothing is found. The column is then clamped to the row length, so moving Down
		/// from column 4 into a row of 2 items lands on column 1.
		/// </summary>
		public void Move(NuclearWinter.UI.Direction dir)
		{
			// Point is a struct, so target is a copy and _highlight changes only at the end.
			Microsoft.Xna.Framework.Point target = this._highlight;
			if (dir == NuclearWinter.UI.Direction.Down)
			{
				target.Y++;
			}
			else if (dir == NuclearWinter.UI.Direction.Left)
			{
				target.X--;
			}
			else if (dir == NuclearWinter.UI.Direction.Right)
			{
				target.X++;
			}
			else if (dir == NuclearWinter.UI.Direction.Up)
			{
				target.Y--;
			}
			if (target.Y < 0)
			{
				target.Y = 0;
			}
			if (target.Y >= this._tiers.Length)
			{
				target.Y = this._tiers.Length - 1;
			}
			if (this._tiers[target.Y].Count == 0)
			{
				bool found = false;
				if (dir == NuclearWinter.UI.Direction.Up)
				{
					for (int i = target.Y; i > 0; i--)
					{
						if (this._tiers[i].Count != 0)
						{
							target.Y = i;
							found = true;
							break;
						}
					}
				}
				else if (dir == NuclearWinter.UI.Direction.Down)
				{
					for (int j = target.Y; j < this._tiers.Length; j++)
					{
						if (this._tiers[j].Count != 0)
						{
							target.Y = j;
							found = true;
							break;
						}
					}
				}
				if (!found)
				{
					target = this._highlight;
				}
			}
			if (target.X >= this._tiers[target.Y].Count)
			{
				target.X = this._tiers[target.Y].Count - 1;
			}
			if (target.X < 0)
			{
				target.X = 0;
			}
			this._highlight = target;
			this.Highlight(this._tiers[target.Y][target.X], true);
		}

		public void Activate()
		{
			// Reads the cursor position directly, so it relies on _highlight pointing at an
			// existing item.
			this.SelectHandler(this._tiers[this._highlight.Y][this._highlight.X]);
		}

		public void OnMouseHighlight(ArmadaData.StructureData data, int gamepadIndex)
		{
			// Hover moves the cursor only for input from the keyboard player's index.
			if (gamepadIndex != (int)base.Screen.Game.InputMgr.KeyboardPlayerIndex.Value)
			{
				return;
			}
			this.Highlight(data, true);
		}

		/// <summary>
		/// Finds data in the rows by reference to set the cursor, informs the hover handler, and
		/// marks the matching pog unless the deck already holds _deckSize cards. A null data resets
		/// the cursor to (0, 0).
		/// </summary>
		public void Highlight(ArmadaData.StructureData data, bool playAudio)
		{
			if (!this.CanEditDeck())
			{
				return;
			}
			if (data == null)
			{
				this._highlight = new Microsoft.Xna.Framework.Point();
				this.HoverHandler(data, playAudio);
				return;
			}
			// If the same structure appears twice, the last match wins.
			for (int i = 0; i < this._tiers.Length; i++)
			{
				for (int j = 0; j < this._tiers[i].Count; j++)
				{
					if (this._tiers[i][j] == data)
					{
						this._highlight = new Microsoft.Xna.Framework.Point(j, i);
					}
				}
			}
			if (this.HoverHandler != null)
			{
				this.HoverHandler(data, playAudio);
			}
			foreach (DeckSelectionPog pog in this._pogs)
			{
				if (pog.Structure != data || this._deck.Cards.Count >= this._deckSize)
				{
					pog.Highlighted = false;
				}
				else
				{
					pog.Highlighted = true;
				}
			}
		}

		public void OnUnitSelect(ArmadaData.StructureData data, int gamepadIndex)
		{
			if (!this.CanEditDeck())
			{
				return;
			}
			if (this.SelectHandler != null)
			{
				this.SelectHandler(data);
			}
		}

		public override void Update(float elapsedTime)
		{
			base.Update(elapsedTime);
			// Default dim tint; it switches to the pog dark colour when the deck is full against
			// the world deck size or the player cannot edit it.
			Microsoft.Xna.Framework.Color color = new Microsoft.Xna.Framework.Color(this._dimColor, this._dimColor, this._dimColor, 1f);
			if (this._player != null && this._deck != null && (this._deck.Cards.Count >= this._model.LobbyInfo.WorldDescription.DeckSize || !this._model.CanEditDeck(this._player)))
			{
				color = DeckSelectionPog.DefaultDarkColor;
			}
			foreach (DeckSelectionPog pog in this._pogs)
			{
				// Cards in the deck take the faction tint, locked cards are drawn black, and the
				// rest are gray.
				if (this._deck != null && this._deck.ContainsCard(pog.Structure))
				{
					pog.SetInDeck(true);
					pog.TintColor = this._tint;
				}
				else if (pog.Locked)
				{
					pog.SetInDeck(false);
					pog.Color = Microsoft.Xna.Framework.Color.Black;
				}
				else
				{
					pog.SetInDeck(false);
					pog.TintColor = Microsoft.Xna.Framework.Color.Gray;
					pog.Color = Microsoft.Xna.Framework.Color.Gray;
				}
				pog.DarkColor = color;
				// Highlights are dropped every frame while the deck is at the cap.
				if (this._deck.Cards != null && this._deck.Cards.Count >= this._deckSize)
				{
					pog.Highlighted = false;
				}
			}
		}

		public void UpdateDeck(ArmadaData.DeckData deck)
		{
			this._deck = deck;
		}

		/// <summary>
		/// Without a model, the deck counts as editable.
		/// </summary>
		private bool CanEditDeck()
		{
			if (this._model == null)
			{
				return true;
			}
			return this._model.CanEditDeck(this._player);
		}
	}
}
