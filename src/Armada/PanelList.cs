/*
 * Shows a vertical, scrollable, clipped list of selectable rows, each wrapping a value of type T
 * and drawn as one line of text. PanelList keeps the rows in _items, lays them out through a
 * BoxGroup, and tracks the current row in _selectedRow. A row reaches that index through its
 * EventSelected callback, which fires when the row gains focus. Pad up/down moves the index and
 * refocuses the row, and A or a double click on the selected row raises
 * EventSelectedItemInteracted. When ParentHasOverlay is set, Draw paints only highlights, and
 * DrawPanelListPostOverlayLayer must be called later to paint the rows above the overlays.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ArmadaData;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using NuclearWinter.UI;
using Armada.Utils;

namespace Armada {
	public class PanelList<T> : Panel {
		public class PanelListItem : Group {			
			/// <summary>
			/// The label is the given name, or d.ToString() when name is null or empty. If d is
			/// itself a Widget it is also added as a child. UpdateContentSize runs last so the row
			/// height reflects the chosen text and font.
			/// </summary>
			public PanelListItem(Screen screen, T d, PanelList<T> listParent, string name = "", FontManager.GameFont font = FontManager.GameFont.SnowstormBold34) : base(screen)	{
				Item = d;
				if (!String.IsNullOrEmpty(name))
					_text = name;
				else
					_text = d.ToString();
				_listParent = listParent;
				_font = font;
				_highlightTex = new DataTexture("ui/menus/custommatch_lobbyhighlight");
				_hoverColor = Screen.Style.ListViewStyle.CellFocusOverlayColor;
				if (d is Widget)
					AddChild(d as Widget);
				UpdateContentSize();
			}
			// Simply used as initial hit test only. Why we don't simply rely on the panel itselt is beyond me...
			public override Widget HitTest(Point _point) {
				if (HitBox.Contains(_point)) 
					return this;
				return base.HitTest(_point);
			}
			protected internal override bool OnPadButtonPressed(Buttons _button, int gamepadIndex) {
				// Acts only for the A button, only on the selected row, and only for the pad whose
				// index equals PlayerInCharge; returning true marks the press as handled.
				if (_button == Buttons.A && Selected && gamepadIndex == (int)PlayerInCharge) {
					_listParent.EventSelectedItemInteracted.FireEvent(this, Item);
					return true;
				}
				return false;
			}
			protected internal override bool OnMouseDoubleClick(Point _hitPoint )	{
				// Only a double click inside the row that is already selected fires the
				// interaction event.
				if (HitBox.Contains(_hitPoint) && Selected) {
					_listParent.EventSelectedItemInteracted.FireEvent(this, Item);
					return true;
				}
				return false;
			}
			/// <summary>
			/// Focus is how a row becomes selected: EventSelected, set by PanelList.Add, updates
			/// the list's _selectedRow and raises EventItemSelected.
			/// </summary>
			protected internal override void OnFocus(int gamepadIndex) {
				if (EventSelected != null)
					EventSelected(Item);
			}
			public override Widget GetFirstFocusableDescendant(Direction _direction, int gamepadIndex) {
				// Intentionally focus ourself.
				return this;
			}
			/// <summary>
			/// Any sibling request returns the list's currently selected row, so focus stays on
			/// that row.
			/// </summary>
			public override Widget GetSibling(Direction _direction, Widget _child, int gamepadIndex) { 
				// Ignore lateral movements
				return _listParent.GetFirstFocusableDescendant(_direction, gamepadIndex);  
			}
			protected internal override bool OnMouseDown(Point _hitPoint, int _iButton) {
				// A press inside the row plays the click cue and focuses the row with index -1,
				// which leads to OnFocus and so selects it.
				if(HitBox.Contains(_hitPoint)) {
					AudioManager.Use.PlayCue("event:/ui/menu_nav_subclick_on");
					Screen.Focus(this, -1);
					return true;
				}
				return base.OnMouseDown(_hitPoint, _iButton);
			}
			// Pass along any move events we receive to our list parent
			protected internal override void OnPadMove(Direction _direction, int gamepadIndex) {
				// Forwarded moves change the list's _selectedRow; a row with no Parent ignores
				// them.
				if (Parent != null)
					_listParent.OnPadMove(_direction, gamepadIndex);
			}
			protected internal override void UpdateContentSize() {
				base.UpdateContentSize();
				// Row height is the measured text height in the row's font, and
				// PanelList.UpdateContentSize sums these heights.
				ContentHeight = (int)FontManager.GetFont(_font).MeasureString(_text).Y;
			}

			public void DrawHighlight() {
				// Drawn only for the row the list reports as selected, stretched over the row
				// rectangle.
				if (_listParent.SelectedItem == this)
					Screen.Game.Draw(_highlightTex.Get().Texture, LayoutRect, _hoverColor);
			}
			public override void Draw() {
				// Selected is refreshed here as well as in PanelList.Update. Text starts 10 pixels
				// in from the left and is centred vertically: a 40-pixel-high string in a row
				// centred at y 100 is drawn from y 80. Selected colour takes precedence over hover
				// colour.
				Selected = _listParent.SelectedItem == this;
				Vector2 drawPos = new Vector2(LayoutRect.Left + 10, LayoutRect.Center.Y - FontManager.GetFont(_font).MeasureString(_text).Y / 2.0f);
				if (Selected)
					Screen.Game.DrawString(FontManager.GetFont(_font), _text, drawPos, GUIManager.GameTextColor);
				else if (IsHovered)
					Screen.Game.DrawString(FontManager.GetFont(_font), _text, drawPos, _hoverColor);
				else
					Screen.Game.DrawString(FontManager.GetFont(_font), _text, drawPos, GUIManager.MenuTextColor);
			}

			public T Item { get; private set; }
			/// <summary>
			/// Assigned by PanelList.Add and invoked from OnFocus with the row's value.
			/// </summary>
			public Action<T> EventSelected;
			public bool Selected;
			private DataTexture _highlightTex;
			private Color _hoverColor;
      private FontManager.GameFont _font;
			private string _text; 
			private PanelList<T> _listParent;
		}

		/// <summary>
		/// Raised with the value and its index whenever a row becomes selected, including the
		/// automatic selection of the first row added.
		/// </summary>
		public Utils.EventListener<PanelListItemSelectedArgs<T>> EventItemSelected;
		public Utils.EventListener<T> EventSelectedItemInteracted;
		private BoxGroup _group;

		public bool ParentHasOverlay;

    public PanelListItem SelectedItem {
      // Returns null when _selectedRow is -1, as on an empty or cleared list, or is otherwise out
      // of range.
      get {
        if (_selectedRow >= 0 && _selectedRow < _items.Count)
          return _items.ElementAt(_selectedRow);
        return null;
      }
    }

		private List<PanelListItem> _items;
    private int _selectedRow = -1;

		private const int SPACING = 5;

    private FontManager.GameFont _itemFont;

    public PanelList(Screen screen, FontManager.GameFont itemFont = FontManager.GameFont.SnowstormBold34, bool parentHasOverlay = false) : base(screen)	{
			this.ParentHasOverlay = parentHasOverlay;
			this.EnableScrolling = true;
      this.DoClipping = true;
			EventItemSelected = new Utils.EventListener<PanelListItemSelectedArgs<T>>();
			EventSelectedItemInteracted = new Utils.EventListener<T>();
      _itemFont = itemFont;
			_group = new BoxGroup(Screen, Orientation.Vertical, SPACING);
			_items = new List<PanelListItem>();
			AddChild(_group);
		}

		protected internal override void UpdateContentSize() {
			// Guards the case where this runs before the constructor has created _items.
			if (_items == null) {
				base.UpdateContentSize();
				return;
			}
			// Sums each row height plus SPACING, so three rows of height 40 give 135.
			int totalHeight = 0;
			foreach (PanelListItem item in _items)
				totalHeight += item.Height + SPACING;
			ContentHeight = totalHeight;
			base.UpdateContentSize();
		}
    /// <summary>
    /// The callback captures the row and looks up its index when it runs, so the index stays
    /// correct as more rows are appended. The first row added is always selected, and isSelected
    /// selects a later row and raises EventItemSelected at once. For example, adding a second row
    /// with isSelected true sets _selectedRow to 1.
    /// </summary>
    public void Add(T d, string name = "", bool isSelected = false) {
      var item = new PanelListItem(Screen, d, this, name, _itemFont);
      item.EventSelected = (wd => {
        _selectedRow = _items.IndexOf(item);
        var args = new PanelListItemSelectedArgs<T>();
        args.Item = wd;
        args.ItemIndex = _selectedRow;
        EventItemSelected.FireEvent(this, args);
      });
      if (_items.Count == 0) {
        _selectedRow = 0;
      }
			_items.Add(item);
      if (_items.Count == 1 || isSelected) {
        item.EventSelected(d);
      }
			_group.AddChild(item);
			UpdateContentSize();
		}

		public override void Update(float _fElapsedTime) {
			// Each frame, marks only the row at _selectedRow as Selected, which gates the A-button
			// handling in the rows.
			foreach (PanelListItem item in _items) {
				item.Selected = false;
				if (item == SelectedItem)
					item.Selected = true;
			}

			base.Update(_fElapsedTime);
		}

    public override void Draw() {
      if (!Visible)
        return;

      // Without an overlay, highlights are painted first so the row text from base.Draw lands on
      // top of them.
      if (!ParentHasOverlay) {
        foreach (Widget wid in _group.mlChildren) {
          if (wid is PanelListItem)
            (wid as PanelListItem).DrawHighlight();
        }
        base.Draw();
        return;
      }

			// With an overlay, only the highlights are drawn here, clipped to the layout rectangle
			// minus padding and margin. The text is drawn later by DrawPanelListPostOverlayLayer.
			if (!LayoutRect.Intersects(Screen.ScissorRectangle))
				return;

			if (DoClipping)
				Screen.PushScissorRectangle(new Rectangle(LayoutRect.X + Padding.Left + Margin.Left, LayoutRect.Y + Padding.Top + Margin.Top, LayoutRect.Width - Padding.Horizontal - Margin.Horizontal, LayoutRect.Height - Padding.Vertical - Margin.Vertical));

			foreach (Widget wid in _group.mlChildren) {
				if (wid is PanelListItem)
					(wid as PanelListItem).DrawHighlight();
			}

			if (DoClipping)
				Screen.PopScissorRectangle();
    }

    /// <summary>
    /// Must be called after the parent's overlay has been drawn; it does nothing unless
    /// ParentHasOverlay is set.
    /// </summary>
    public void DrawPanelListPostOverlayLayer() {
      if (!Visible || !ParentHasOverlay)
        return;

      // Draw on top of overlays
      base.Draw();
    }

    public void ClearItems() {
      _items.Clear();
      _group.Clear();
      // Setting -1 makes SelectedItem null until a new row is added.
      _selectedRow = -1;
    }

    public override Widget GetFirstFocusableDescendant(Direction _direction, int gamepadIndex) {
      // Direction is ignored: the target is the selected row, or null for an out-of-range index
      // such as on an empty list. The subroll cue plays only when that row is not already focused
      // for the player in charge.
      if (_selectedRow < 0 || _selectedRow >= _items.Count)
        return null;

      if (_items[_selectedRow] != Screen.FocusedWidget[(int)Screen.Game.PlayerInCharge.Value])
        AudioManager.Use.PlayCue("event:/ui/menu_nav_subroll");

      // Return the item in our current _selectedRow
      return SelectedItem;
    }

    protected internal override void OnPadMove(Direction _direction, int gamepadIndex) {
      // Down and Up move one row and clamp at the ends, so Down on the last of five rows keeps
      // index 4. Other directions leave the index alone but still refocus and scroll.
      if (_direction == Direction.Down) {
        _selectedRow++;
        if (_selectedRow >= _items.Count)
          _selectedRow = _items.Count - 1;
      } else if (_direction == Direction.Up) {
        _selectedRow--;
        if (_selectedRow < 0)
          _selectedRow = 0;
      }

      // Focus our selected item
      Widget widget = GetFirstFocusableDescendant(_direction, gamepadIndex);
      if (widget != null)
        widget.Focus();
      // Call for a scroll bar update
      Scrollbar.AutoScrollToSelectedRow(_selectedRow, _items.Count);
    }

    /// <summary>
    /// Focusing the list passes focus on to its selected row, if there is one.
    /// </summary>
    protected internal override void OnFocus(int gamepadIndex) {
      // Focus our list of items
      if (SelectedItem != null)
        SelectedItem.Focus();
    }
  }
}
