/*
 * Presents a grid of unit and structure pogs from which a player picks cards for a deck. The
 * constructor fills four fixed lists of five entries each. Layout then builds a background, four
 * column headers and one vertical column per list, and wires every pog's highlight and select
 * events to HoverHandler and SelectHandler. Each Update recolours every pog by whether the current
 * deck contains it or it is locked. Pad navigation between pogs runs through
 * GetFirstFocusableDescendant, which keeps a column and row cursor and looks up the pog by its Col
 * and Row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using NuclearWinter.UI;
using ArmadaData;

namespace Armada {
  public class UnitSelectionWidget : AnimatedGroup {
    /// <summary>
    /// Top offset given to every column; Layout reads it, so it must be set before Layout runs.
    /// </summary>
    protected int _pogTopMargin;
    DeckData _deck;
    protected List<UnitSelectionItem> _pogs;
    protected List<StructureData> _tier1;
    protected List<StructureData> _tier2;
    protected List<StructureData> _tier3;
    protected List<StructureData> _structures;
    /// <summary>
    /// Pad navigation cursor: _lastX is the column, 0 to 3, and _lastY is the row within that
    /// column.
    /// </summary>
    protected int _lastX = 0;
    protected int _lastY = 0;
    public Action<StructureData> HoverHandler;
    public Action<StructureData> SelectHandler;
    List<BoxGroup> _unitContainers;
    Color _tint = Color.White;
    Color _textColor = GUIManager.ScreenTitleColor;
    DataTexture _backgroundTex;
    /// <summary>
    /// Pad index for this widget; a value of -1 stops hover and select events from reaching the
    /// handlers.
    /// </summary>
    int _gamepadIndex;

    public UnitSelectionWidget(Screen screen, int gamepadIndex, DataTexture bgTex, Action<StructureData> hoverHandler, Action<StructureData> selectHandler)
      : base(screen) {
			_pogs = new List<UnitSelectionItem>();
      _gamepadIndex = gamepadIndex;

      // create available unit lists
      _tier1 = new List<StructureData>();
      _tier2 = new List<StructureData>();
      _tier3 = new List<StructureData>();
      _structures = new List<StructureData>();

      // Lists are shown as columns in the order tier1, tier2, tier3, structures. The row clamp in
      // GetFirstFocusableDescendant uses _tier1.Count for every column, which matches because
      // every list has five entries.
      _tier3.Add(StructureData.GetData("warren_badger"));
      _tier3.Add(StructureData.GetData("warren_boar"));
      _tier3.Add(StructureData.GetData("warren_fox"));
      _tier3.Add(StructureData.GetData("warren_owl"));
      _tier3.Add(StructureData.GetData("warren_wolf"));

      _tier2.Add(StructureData.GetData("warren_ferret"));
      _tier2.Add(StructureData.GetData("warren_chameleon"));
      _tier2.Add(StructureData.GetData("warren_falcon"));
      _tier2.Add(StructureData.GetData("warren_skunk"));
      _tier2.Add(StructureData.GetData("warren_snake"));

      _tier1.Add(StructureData.GetData("warren_squirrel"));
      _tier1.Add(StructureData.GetData("warren_lizard"));
      _tier1.Add(StructureData.GetData("warren_mole"));
      _tier1.Add(StructureData.GetData("warren_toad"));
      _tier1.Add(StructureData.GetData("warren_pigeon"));

      _structures.Add(StructureData.GetData("structure_machinegun"));
      _structures.Add(StructureData.GetData("structure_barbedwire"));
      _structures.Add(StructureData.GetData("structure_landmine"));
      _structures.Add(StructureData.GetData("structure_balloon"));
      _structures.Add(StructureData.GetData("structure_artillery"));

      // Layout our pogs
      _backgroundTex = bgTex;
      _pogTopMargin = 0;
      // Layout runs before the handlers are stored further down; OnUnitHighlight and OnUnitSelect
      // check for null in the meantime.
      Layout();
      
      // Update the deck
      UpdateDeck(new DeckData());

      // Store our local handlers
      HoverHandler = hoverHandler;
      SelectHandler = selectHandler;
    }

    protected void Layout() {
      // Removes all children and pogs so Layout can run again without duplicating widgets.
      Clear();
			_pogs.Clear();

      ArmadaImage background = new ArmadaImage(Screen, _backgroundTex.FilePath);
      AddChild(background);
      // The widget takes the background image's size, and the column widths below are derived from
      // it.
      this.ContentWidth = background.ContentWidth;
      this.ContentHeight = background.ContentHeight;

      UIFont headerFont = Screen.Style.Fonts[(int)FontManager.GameFont.SnowstormBold34];
      Label labelA = new Label(Screen, Localization.Get(ArmadaData.LocString.LobbyView_Rabble));
      labelA.Font = headerFont;
      labelA.BaseColor = _textColor;
      labelA.AnchoredRect = AnchoredRect.CreateTopAnchored(35, 10, 0, 55);
      AddChild(labelA);
      Label labelB = new Label(Screen, Localization.Get(ArmadaData.LocString.LobbyView_Militants));
      labelB.Font = headerFont;
      labelB.BaseColor = _textColor;
      labelB.AnchoredRect = AnchoredRect.CreateTopAnchored(130, 10, 0, 55);
      AddChild(labelB);
      Label labelC = new Label(Screen, Localization.Get(ArmadaData.LocString.LobbyView_Heroes));
      labelC.Font = headerFont;
      labelC.BaseColor = _textColor;
      labelC.AnchoredRect = AnchoredRect.CreateTopAnchored(220, 10, 0, 55);
      AddChild(labelC);
      Label labelD = new Label(Screen, Localization.Get(ArmadaData.LocString.LobbyView_Defense));
      labelD.Font = headerFont;
      labelD.BaseColor = _textColor;
      labelD.AnchoredRect = AnchoredRect.CreateTopAnchored(310, 10, 0, 55);
      AddChild(labelD);

      // Columns 0, 1 and 2 each get their own circle background; r % 3 makes column 3 reuse the
      // first.
      List<string> circleTex = new List<string> { "unitbar_circlebg", "unitbar_circlebg1", "unitbar_circlebg2" };
      int xOffset = 25;
      // Columns split the width left after a 25-pixel margin on each side. With ContentWidth 450,
      // totalWidth is 400 and each column slot is 100 wide, so column 2 starts at 25 + 200 + 1 =
      // 226 with width 95.
      int totalWidth = ContentWidth - (xOffset * 2);
      for (int r = 0; r < 4; r++) {
        UnitSelectionGroup group = new UnitSelectionGroup(Screen, r);
        group.AnchoredRect = AnchoredRect.CreateLeftAnchored(xOffset + (r * (totalWidth / 4)) + 1, _pogTopMargin, 0, (totalWidth / 4) - 5);
        AddChild(group);
        List<StructureData> dataForRow;
        switch (r) {
          case 0:
            dataForRow = _tier1;
            break;
          case 1:
            dataForRow = _tier2;
            break;
          case 2:
            dataForRow = _tier3;
            break;
          default:
            dataForRow = _structures;
            break;
        }
        for (int c = 0; c < dataForRow.Count; c++) {
          StructureData structData = dataForRow[c];
					var pog = new UnitSelectionItem(Screen, circleTex[r % 3], new Point(0, -4), new Vector2(0.0f, 12.0f), _gamepadIndex, new Vector2(0.0f, 12.0f));
          pog.Scale = 0.6f;
          pog.SetStructure(structData, true);
          group.AddChild(pog);
          // Col is the column index r and Row the position c within it; pad navigation searches on
          // these two values.
          pog.Col = r;
          pog.Row = c;
          bool locked;
          // A card missing from CardsLocked leaves locked at its default false, so that card shows
          // as unlocked.
          OptionsData.Active.Player.CardsLocked.TryGetValue(structData.GetName(), out locked);
          pog.Locked = locked;
          
          pog.EventUnitHighlighted = new Action<StructureData>(OnUnitHighlight);
          pog.EventUnitSelected = new Action<StructureData>(OnUnitSelect);
          _pogs.Add(pog);
        }
      }
    }

    public void SetGamepadIndex(int i) {
      // Also updates every pog, because each pog compares its own GamepadIndex with the pad that
      // pressed A.
      _gamepadIndex = i;
      foreach (var pog in _pogs) {
        pog.GamepadIndex = i;
      }
    }

    public void SetColor(Color tint) {
      _tint = tint;
    }

    public void OnUnitHighlight(StructureData data) {
      // Forwarded only when a handler is set and the pad index is not -1.
      if (HoverHandler != null && _gamepadIndex != -1)
        HoverHandler(data);
    }
    public void OnUnitSelect(StructureData data) {
      if (SelectHandler != null && _gamepadIndex != -1)
        SelectHandler(data);
    }

    public override void Update(float elapsedTime) {
      base.Update(elapsedTime);
      foreach (var pog in _pogs) {
        // The deck check comes first, so a card that is both in the deck and locked gets the gray
        // tint rather than black. Both dimmed cases set Color to dark gray without touching
        // Opacity.
        if (_deck != null && _deck.ContainsCard(pog.Structure)) {
          pog.Color = Color.FromNonPremultiplied(75, 75, 75, 255);
          pog.TintColor = Color.Gray;
          pog.IsInDeck = true;
        } else if (pog.Locked) {
          pog.Color = Color.FromNonPremultiplied(75, 75, 75, 255);
          pog.TintColor = Color.Black;
          pog.IsInDeck = false;
        } else {
          // Unlocked cards reset Opacity and Color, clearing any dimming from an earlier frame.
          pog.Opacity = 1.0f;
          pog.Color = Color.White;
          pog.TintColor = _tint;
          pog.IsInDeck = false;
        }
      }
    }
    
    public override Widget GetFirstFocusableDescendant(Direction _direction, int gamepadIndex) {
      // Adjust lastX/Y values
      switch (_direction) {
        case Direction.Right:
          _lastX++;
          if (_lastX >= 4) {
            _lastX = (4 - 1);
          }
          break;
        case Direction.Down:
          _lastY++;
          if (_lastY >= _tier1.Count) {
            _lastY = (_tier1.Count - 1);
          }
          break;
        case Direction.Left:
          _lastX--;
          if (_lastX < 0) {
            _lastX = 0;
          }
          break;
        case Direction.Up:
          _lastY--;
          if (_lastY < 0) {
            _lastY = 0;
          }
          break;
      }

      // Focus the target pog
      return _pogs.Find(p => p.Col == _lastX && p.Row == _lastY);
    }
    protected internal override void OnFocus(int gamepadIndex) {
      // Focuses the first pog created, which is column 0, row 0.
      _pogs.First().Focus();
      base.OnFocus(gamepadIndex);
    }
    public override void Draw() {
      if (!Visible)
        return;

      // The background texture is stretched over the whole widget before the children draw on top.
      if (_backgroundTex != null)
        Screen.Game.Draw(_backgroundTex.Get().Texture, LayoutRect, Color.White);
      base.Draw();
    }

    public void UpdateDeck(DeckData deck) {
      _deck = deck;
    }
    /// <summary>
    /// One column of pogs, stacked vertically 22 pixels apart and centred.
    /// </summary>
    protected class UnitSelectionGroup : BoxGroup {
      public int ColIndex;
      
      public List<UnitSelectionItem> _unitList;
      public UnitSelectionGroup(Screen screen, int colIndex) : base(screen, Orientation.Vertical, 22, Anchor.Center) {
        this.ColIndex = colIndex;
        _unitList = new List<UnitSelectionItem>();
      }
      public override void AddChild(Widget _widget, int _iIndex) {
        // Records each added child in _unitList as well as adding it to the normal child list.
        _unitList.Add(_widget as UnitSelectionItem);
        base.AddChild(_widget, _iIndex);
      }
      /// <summary>
      /// Every move from a pog is handed to the parent widget, so navigation always goes through
      /// its cursor rather than the column's own order.
      /// </summary>
      public override Widget GetSibling(Direction _direction, Widget _child, int gamepadIndex) { 
        // Ignore lateral movements
        return Parent.GetFirstFocusableDescendant(_direction, gamepadIndex);  
      }
    }

    /// <summary>
    /// One selectable card pog: it turns pointer and pad input into EventUnitSelected and
    /// EventUnitHighlighted, and draws focus and lock overlays.
    /// </summary>
    public class UnitSelectionItem : CharacterIcon {
      public UnitSelectionItem(Screen screen, string backgroundTex, Point timerOffset, Vector2? scaleOffset, int gamepadIndex, Vector2? tabOffset = null)
        : base(screen, backgroundTex, null, null, timerOffset, scaleOffset, tabOffset, false) {
        GamepadIndex = gamepadIndex;
        _highlightTex = new DataTexture("ui/menus/editarmy_unitpogselection");
        _lockTex = new DataTexture("ui/menus/editarmy_unitlocked");
        var bgTexture = TextureManager.GetTexture(backgroundTex);
        // Sized to half the background texture in each dimension and centred in its slot.
        AnchoredRect = AnchoredRect.CreateCentered(bgTexture.Width / 2, bgTexture.Height / 2);
      }
      public override void DoLayout(Rectangle _rect) {
        base.DoLayout(_rect);
        // Setting HitBox to the full layout rectangle lets HitTest accept any point inside it,
        // regardless of transparent pixels.
        HitBox = LayoutRect;
      }
      protected internal override void OnMouseUp(Point _hitPoint, int _iButton)	{
        // Only a primary-button release over this pog activates it; other buttons are ignored.
        if(_iButton != Screen.Game.InputMgr.PrimaryMouseButton)
          return;
        if(HitTest(_hitPoint) == this)
          OnActivateUp();
      }
      protected internal override bool OnPadButtonPressed(Buttons _button, int gamepadIndex) {
        // Responds only to A, only while focused, and only from the pad matching GamepadIndex;
        // other presses fall through to the base handler.
        if (_button == Buttons.A && HasFocus && gamepadIndex == GamepadIndex) {
          Activate();
          return true;
        }

        return base.OnPadButtonPressed(_button, gamepadIndex);
      }
      public override void OnMouseEnter(Point _hitPoint) {
        // Hover and focus both raise the highlight event, so mouse and pad produce the same
        // preview.
        base.OnMouseEnter(_hitPoint);
        if (EventUnitHighlighted != null)
          EventUnitHighlighted(Structure);
      }
      protected internal override void OnFocus(int gamepadIndex) {
        base.OnFocus(gamepadIndex);
        if (EventUnitHighlighted != null)
          EventUnitHighlighted(Structure);
      }
      
      public override Widget GetFirstFocusableDescendant(Direction _direction, int gamepadIndex) { 
        // Intentionally focus ourself.
        return this;
      }
      public void Activate() { 
        if (EventUnitSelected != null) {
          EventUnitSelected(Structure);
        }
      }
      /// <summary>
      /// Activation from the base class and from the pad both end in Activate, the one place
      /// EventUnitSelected is raised.
      /// </summary>
      protected internal override void OnActivateUp() {
        base.OnActivateUp();
        Activate();
      }
      public override Widget HitTest(Point _point) {
        // Completely ignore any transparency
        if (HitBox.Contains(_point)) 
          return this;
        return base.HitTest(_point);
      }

      protected override void DrawBackground(float opacity) {
        // The selection ring is drawn over the background when the pog is focused or hovered,
        // centred one pixel above the rectangle centre. _scaleOffset is added to both position and
        // origin, and the ring is scaled by the pog's Scale.
        base.DrawBackground(opacity);
        Color drawColor = Color.White;
        if (HasFocus || IsHovered) {
          Screen.Game.Draw(_highlightTex.Get().Texture, new Vector2(LayoutRect.Center.X, LayoutRect.Center.Y - 1) + _scaleOffset, new Rectangle(0, 0, _highlightTex.Width, _highlightTex.Height), drawColor, 0, new Vector2(_highlightTex.Width, _highlightTex.Height) / 2 + _scaleOffset, Scale, SpriteEffects.None, 0f);
        }
      }
      protected override void DrawIcon(float opacity) {
        base.DrawIcon(opacity);
        // The lock badge is drawn after the icon so it sits on top, with the same centring as the
        // selection ring.
        if (Locked) {
          Screen.Game.Draw(_lockTex.Get().Texture, new Vector2(LayoutRect.Center.X, LayoutRect.Center.Y - 1) + _scaleOffset, new Rectangle(0, 0, _lockTex.Width, _lockTex.Height), Color.White, 0, new Vector2(_lockTex.Width, _lockTex.Height) / 2 + _scaleOffset, Scale, SpriteEffects.None, 0f);
        }
      }

      public DataTexture _highlightTex;
      public DataTexture _lockTex;
      public Action<StructureData> EventUnitSelected;
      public Action<StructureData> EventUnitHighlighted;
      public bool Locked = false;
      /// <summary>
      /// Set each frame by UnitSelectionWidget.Update from the current deck.
      /// </summary>
      public bool IsInDeck = false;
      /// <summary>
      /// Column index assigned by Layout, from 0 to 3.
      /// </summary>
      public int Col;
      public int Row;
      public int GamepadIndex;
    }
  }
}
