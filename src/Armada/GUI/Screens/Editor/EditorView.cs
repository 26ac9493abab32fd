/*
 * Builds and runs the map editor's on-screen interface over an editor world view. Clicks, hovers
 * and key presses go to an EditorController, and the controller's state is shown back. The
 * constructor registers the view with the controller, adds the world view, builds the hotkey table
 * and then calls SetupLayout. SetupLayout creates every other widget and keeps them in fields.
 * UpdateSession clears the screen and repeats that build for a new session. The public
 * Set*Visibility methods switch which option widgets show in the row under the category bar.
 * SetDataPanel fills the scrollable grid of data buttons. Each frame, HandleInput fades the status
 * message, runs the hotkeys and refreshes the grid-position label.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Armada.Graphics;
using Armada.GUI.Core;
using ArmadaData;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Input;
using NuclearWinter.UI;

namespace Armada.GUI.Screens.Editor
{
    public class EditorView : ArmadaMenuManager
    {
        /// <summary>
        /// Pairs a key combination with the action it runs and the caption of its on-screen button.
        /// The action takes a Button so that it can also serve as that button's ClickHandler; the
        /// keyboard path calls it with null.
        /// </summary>
        private class HotKey
        {
            public System.Action<Button> Action;
            /// <summary>
            /// Every key in the list must match for the hotkey to fire. Ctrl, Alt and Shift keys
            /// only need to be held, while any other key must have been pressed this frame (see
            /// HandleHotkeys).
            /// </summary>
            public List<Keys> Keys = new List<Keys>();
            public string Tooltip = "";
        }

        /// <summary>
        /// The order of this list is the top-to-bottom order of the hotkey buttons, and also the
        /// order in which hotkeys that match in the same frame run.
        /// </summary>
        private List<HotKey> HotKeys;


        private EditorController _controller;

        private GameViewEditor _worldView;

        private RadioButtonSet _elevationSelector;
        private RadioButtonSet _factionSelector;
        private RadioButtonSet _decorHeightSelector;

        private Dictionary<string, Group> _groupPanels;
        private Panel _dataPanel;

        private EntityInspector _entityInspector;

        private Label _controllerMessagePanel;

        private Label _gridPosIndicator;

        private Label _previewText;

        /// <summary>
        /// Seconds left before the message label hides itself. DisplayMessage sets it and
        /// HandleInput counts it down.
        /// </summary>
        private float _controllerMessageFade;

        private CheckBox _continuousParticlesBox;
        private CheckBox _flipBox;
        private CheckBox _snapToGridBox;
        private Button _clearParticlesButton;

        private Minimap _minimap;

        /// <summary>
        /// Sets the number of decor-height buttons. The same value is also used as a pixel offset
        /// in several layout rectangles in SetupLayout and SetDataPanel, so changing it moves those
        /// widgets too.
        /// </summary>
        private const int _numDecorHeights = 10;

        /// <summary>
        /// The world view is added to the root before SetupLayout runs, so every panel built there
        /// is added after it. The world view is laid out over the full screen and uses the
        /// controller's camera.
        /// </summary>
        public EditorView(GameWrapper game, ContentManager content, EditorController controller)
            : base(game, Singleton<GUIManager>.Use.DefaultUIStyle, content)
        {
            _controller = controller;
            _controller.SetView(this);

            _worldView = new GameViewEditor(MenuScreen, _controller, _controller.Session);

            _worldView.DoLayout(new Rectangle(0, 0, MenuScreen.Width, MenuScreen.Height));

            _worldView.SetCamera(_controller.WorldCamera);
            MenuScreen.Root.AddChild(_worldView);

            _groupPanels = new Dictionary<string, Group>();

            // This list must exist before SetupLayout is called, because SetupLayout makes one
            // button per entry. If it were built later, the right-hand hotkey column would be
            // empty. The two tool-size entries step the current tool's Size by one in either
            // direction.
            HotKeys = new List<HotKey>
            {
                new HotKey { Tooltip="[Esc] Menu",            Keys={Keys.Escape},             Action=b => _controller.ShowPauseMenu() },
                new HotKey { Tooltip="[F3] Change Weather",   Keys={Keys.F3},                 Action=b => _controller.Session.Rules.Cheat(GameRules.CheatType.ToggleWeather) },
                new HotKey { Tooltip="[F5] Save",             Keys={Keys.F5},                 Action=b => _controller.DoSave("") },
                new HotKey { Tooltip="[F9] Reload",           Keys={Keys.F9},                 Action=b => _controller.DoLoad("") },
                new HotKey { Tooltip="[Ctrl+Z] Undo",         Keys={Keys.LeftControl, Keys.Z},Action=b => _controller.DoUndo() },
                new HotKey { Tooltip="[Ctrl+Y] Redo",         Keys={Keys.LeftControl, Keys.Y},Action=b => _controller.DoRedo() },
                new HotKey { Tooltip="[ Toolsize--",          Keys={Keys.OemOpenBrackets},    Action=b => _controller.CurrentTool.SetSize(_controller.CurrentTool.Size - 1) },
                new HotKey { Tooltip="] Toolsize++",          Keys={Keys.OemCloseBrackets},   Action=b => _controller.CurrentTool.SetSize(_controller.CurrentTool.Size + 1) },
                new HotKey { Tooltip="[E]levation Overlay",   Keys={Keys.E},                  Action=b => _controller.ToggleDisplayElevationGrid() },
                new HotKey { Tooltip="[G]rid Overlay",        Keys={Keys.G},                  Action=b => _controller.ToggleDisplayGrid() },
                new HotKey { Tooltip="[H]eight Overlay",      Keys={Keys.H},                  Action=b => _controller.Session.Rules.ShowEntityHeights = !_controller.Session.Rules.ShowEntityHeights },
                new HotKey { Tooltip="[T]rigger Overlay",     Keys={Keys.T},                  Action=b => _controller.Session.Rules.ShowTriggerNames = !(_controller.Session.Rules.ShowTriggerNames) }
            };

            SetupLayout();
        }

        /// <summary>
        /// Rebuilds the view for the controller's current Session. Root.Clear drops every widget,
        /// including all the panels, so a fresh world view is added and SetupLayout then recreates
        /// the panels, refilling every widget field with new objects.
        /// </summary>
        public void UpdateSession()
        {
            if (_worldView != null)
            {
                MenuScreen.Root.Clear();

                _worldView = new GameViewEditor(MenuScreen, _controller, _controller.Session);

                _worldView.DoLayout(new Rectangle(0, 0, MenuScreen.Width, MenuScreen.Height));

                _worldView.SetCamera(_controller.WorldCamera);

                MenuScreen.Root.AddChild(_worldView);

                _groupPanels.Clear();

                SetupLayout();
            }

            if (_minimap != null)
            {
                _minimap.SetSession(_controller.Session);
            }
        }

        /// <summary>
        /// Creates all the editor widgets and stores them in fields. The option widgets all sit in
        /// one row, and every one of them starts hidden until a Set*Visibility method shows it.
        /// This method can run more than once, through UpdateSession, so anything it creates must
        /// not carry over from an earlier run.
        /// </summary>
        public void SetupLayout()
        {
            Group dataPanel = new Group(MenuScreen);
            dataPanel.AnchoredRect = AnchoredRect.CreateTopLeftAnchored(_numDecorHeights, _numDecorHeights, MenuScreen.Width, MenuScreen.Height - 40);
            MenuScreen.Root.AddChild(dataPanel);


            List<Button> categoryButtons = new List<Button>();

            // Makes one category button for each integer value 0 to 10 of DataType, using the enum
            // name as its text. The Tag holds the DataType, which OnCategoryChanged reads back.
            // Enum.GetName returns null for a value that is not defined.
            for (int i = 0; i < 11; ++i)
            {
                string name = Enum.GetName(typeof(DataType), i);
                Button b = new Button(MenuScreen, name, null, Anchor.Center);
                b.Tag = (DataType)i;
                categoryButtons.Add(b);
            }

            RadioButtonSet categorySelector = new RadioButtonSet(MenuScreen, categoryButtons, 0);
            categorySelector.Style = Singleton<GUIManager>.Use.SimpleRadioButtonStyle;
            categorySelector.AnchoredRect = AnchoredRect.CreateTopLeftAnchored(_numDecorHeights, _numDecorHeights, categorySelector.ContentWidth, 60);
            categorySelector.ClickHandler = OnCategoryChanged;

            MenuScreen.Root.AddChild(categorySelector);

            Group elevationPanel = new Group(MenuScreen);
            // This row sits 60 px down inside dataPanel, which itself starts at y 10. The row
            // therefore covers screen y 70 to 120, and _dataPanel and the entity inspector start
            // just below it, at y 120.
            elevationPanel.AnchoredRect = AnchoredRect.CreateTopLeftAnchored(0, 60, MenuScreen.Width, 50);
            dataPanel.AddChild(elevationPanel);

            List<Button> buttons = new List<Button>();
            // Uses <= so there are 11 elevation buttons, labelled 0 to 10. Odd levels get grey
            // text, each button is tinted with the controller's colour for that level, and the Tag
            // holds the elevation number.
            for (int i = 0; i <= _numDecorHeights; ++i)
            {
                string name = i.ToString();
                Button element = new Button(MenuScreen, i.ToString(), null, Anchor.Center);
                element.TintColor = _controller.GetElevationColor(i);

                if (i % 2 == 1)
                {
                    element.TextColor = Color.Gray;
                }

                element.Tag = i;
                buttons.Add(element);
            }

            _elevationSelector = new RadioButtonSet(MenuScreen, buttons, 0);
            _elevationSelector.AnchoredRect = AnchoredRect.CreateLeftAnchored(20, 0, 0, 500);
            _elevationSelector.ClickHandler = _controller.HandleElevationChanged;
            _elevationSelector.Visible = false;
            elevationPanel.AddChild(_elevationSelector);

            _previewText = new Label(MenuScreen, "", Anchor.Start);
            _previewText.AnchoredRect = AnchoredRect.CreateLeftAnchored(0, 0, 0, 400);
            elevationPanel.AddChild(_previewText);

            _flipBox = new CheckBox(MenuScreen, "[F]lip", null);
            _flipBox.CheckState = _controller.Mirror ? CheckBoxState.Checked : CheckBoxState.Unchecked;
            _flipBox.ChangeHandler = (box, state) => { _controller.Mirror = state == CheckBoxState.Checked; };
            _flipBox.AnchoredRect = AnchoredRect.CreateLeftAnchored(400, 0, 0, 120);
            elevationPanel.AddChild(_flipBox);
            _flipBox.Visible = false;

            _snapToGridBox = new CheckBox(MenuScreen, "Snap to G[R]id", null);
            _snapToGridBox.CheckState = _controller.SnapToGrid ? CheckBoxState.Checked : CheckBoxState.Unchecked;
            _snapToGridBox.ChangeHandler = (box, state) => { _controller.SnapToGrid = state == CheckBoxState.Checked; };
            _snapToGridBox.AnchoredRect = AnchoredRect.CreateLeftAnchored(500, 0, 0, 200);
            elevationPanel.AddChild(_snapToGridBox);
            _snapToGridBox.Visible = false;

            List<Button> armyElements = new List<Button>();

            // Makes one button per faction in the world, tagged with its key. Only keys of 0 or
            // more look up a colour in the active data set; negative keys keep the default tint.
            foreach (KeyValuePair<int, Faction> f in _controller.Session.World.Factions)
            {
                string name = f.Key.ToString();
                Button element = new Button(MenuScreen, f.Key.ToString(), null, Anchor.Center);
                if (f.Key >= 0)
                {
                    element.TintColor = ArmadaData.DataSet.Active.Factions[f.Key].Color.Get();
                }
                element.Tag = f.Key;
                armyElements.Add(element);
            }

            _factionSelector = new RadioButtonSet(MenuScreen, armyElements, 0);
            _factionSelector.Visible = false;
            _factionSelector.AnchoredRect = AnchoredRect.CreateLeftAnchored(730, 0, 0, 300);
            _factionSelector.ClickHandler = _controller.HandleArmyChanged;
            elevationPanel.AddChild(_factionSelector);

            List<Button> decorHeightElements = new List<Button>();
            // The labels run from 1 to 10 but the Tags run from 0 to 9. The visible number is
            // therefore one more than the value the controller receives.
            for (int i = 0; i < _numDecorHeights; ++i)
            {
                string name = (i + 1).ToString();
                Button element = new Button(MenuScreen, (i + 1).ToString(), null, Anchor.Center);
                element.Tag = i;
                decorHeightElements.Add(element);
            }

            _decorHeightSelector = new RadioButtonSet(MenuScreen, decorHeightElements, 0);
            _decorHeightSelector.Visible = false;
            _decorHeightSelector.AnchoredRect = AnchoredRect.CreateLeftAnchored(1200, 0, 0, 300);
            _decorHeightSelector.ClickHandler = _controller.HandleDecorHeightChanged;
            elevationPanel.AddChild(_decorHeightSelector);

            _continuousParticlesBox = new CheckBox(MenuScreen, "Continuous particles?", null);
            _continuousParticlesBox.CheckState = _controller.ContinuousParticles ? CheckBoxState.Checked : CheckBoxState.Unchecked;
            _continuousParticlesBox.ChangeHandler = (box, state) => { _controller.ContinuousParticles = state == CheckBoxState.Checked; };
            _continuousParticlesBox.AnchoredRect = AnchoredRect.CreateLeftAnchored(300, 0, 0, 200);
            elevationPanel.AddChild(_continuousParticlesBox);
            _continuousParticlesBox.Visible = false;

            _clearParticlesButton = new Button(MenuScreen, "Clear Particles", null);
            _clearParticlesButton.ClickHandler = _controller.HandleClearParticles;
            // The snap-to-grid box and this button share x 500. None of the four mode methods
            // below shows both at the same time.
            _clearParticlesButton.AnchoredRect = AnchoredRect.CreateLeftAnchored(500, 0, 0, 200);
            elevationPanel.AddChild(_clearParticlesButton);
            _clearParticlesButton.Visible = false;

            // Starts hidden and is shown by SetDataPanel only when it has nodes. Clipping and
            // scrolling keep a long grid inside the panel, whose height is fitted again on each
            // fill.
            _dataPanel = new Panel(MenuScreen, null, _numDecorHeights);
            _dataPanel.Texture = ArmadaData.TextureManager.SimpleTexture;
            _dataPanel.Color = Color.Gray * 0.75f;
            _dataPanel.AnchoredRect = AnchoredRect.CreateTopLeftAnchored(5, 120, 600, MenuScreen.Height - 125);
            _dataPanel.DoClipping = true;
            _dataPanel.EnableScrolling = true;
            _dataPanel.Visible = false;

            MenuScreen.Root.AddChild(_dataPanel);

            // Right-hand column with one button per HotKey. A click runs the same action as the
            // keyboard shortcut, passing the clicked button.
            BoxGroup boxGroup = new BoxGroup(MenuScreen, Orientation.Vertical, 2, Anchor.Start);
            boxGroup.AnchoredRect = AnchoredRect.CreateTopRightAnchored(5, 5, 180, MenuScreen.Height);
            MenuScreen.Root.AddChild(boxGroup);

            foreach (HotKey hotKey in HotKeys)
            {
                Button b = new Button(MenuScreen, Singleton<GUIManager>.Use.SimpleButtonStyle, hotKey.Tooltip, null, Anchor.Center);
                b.Anchor = Anchor.Start;
                b.ClickHandler = hotKey.Action;
                boxGroup.AddChild(b);
            }

            // Centred status label that DisplayMessage fills. It hides again after its timer runs
            // out in HandleInput.
            _controllerMessagePanel = new Label(MenuScreen, "", Anchor.Center);
            _controllerMessagePanel.AnchoredRect = AnchoredRect.CreateCentered(300, 300);
            _controllerMessagePanel.Font = MenuScreen.Style.Fonts[(int)FontManager.GameFont.SnowstormRegular28];
            _controllerMessagePanel.WrapText = true;
            MenuScreen.Root.AddChild(_controllerMessagePanel);

            _gridPosIndicator = new Label(MenuScreen, "", Anchor.End);
            _gridPosIndicator.AnchoredRect = AnchoredRect.CreateTopRightAnchored(190, 5, 200, 50);
            _gridPosIndicator.Font = MenuScreen.Style.Fonts[(int)FontManager.GameFont.SnowstormRegular24];
            MenuScreen.Root.AddChild(_gridPosIndicator);

            _minimap = new Minimap(MenuScreen, 1, AnchoredRect.CreateBottomRightAnchored(-15, -15, 350, 250));
            _minimap.SetSession(_controller.Session);
            MenuScreen.Root.AddChild(_minimap);

            _entityInspector = new EntityInspector(MenuScreen, this, _controller);
            _entityInspector.AnchoredRect = AnchoredRect.CreateLeftAnchored(5, 120, 5, 350);
            _entityInspector.Visible = false;
            MenuScreen.Root.AddChild(_entityInspector);

            WidgetChatLog chatLog = new WidgetChatLog(MenuScreen, _controller.Session);
            chatLog.AnchoredRect = AnchoredRect.CreateLeftAnchored(40, 360, 360, 200);
            MenuScreen.Root.AddChild(chatLog);
        }

        /// <summary>
        /// Replaces the data panel's content with a grid of buttons, one per node. Categories,
        /// terrain and particle data get text buttons; all other data gets icon buttons. Nodes
        /// marked HideInEditor are skipped. The grid's height is added up row by row, and the
        /// panel's height is then fitted to it.
        /// </summary>
        public void SetDataPanel(List<EditorUtils.DataTreeNode> nodes)
        {
            _dataPanel.Clear();

            Rectangle panelRect = _dataPanel.LayoutRect;

            int nodeCount = nodes.Count;
            int columnCount = 8;
            // Any category, terrain or particle node switches the whole grid from 8 columns to 3.
            if (nodes.Any(x => x.IsCategory || (x.Data != null && (x.Data is ArmadaData.TerrainData || x.Data is ArmadaData.ParticleSystemData))))
            {
                columnCount = 3; // terrain/decor menu - more room for longer text
            }
            // The row count comes from integer division plus one. For example, 20 nodes in 8
            // columns give 20/8+1 = 3 rows. Hidden nodes are counted here too.
            GridGroup dataGrid = new GridGroup(MenuScreen, columnCount, nodeCount / columnCount + 1, false, 0);
            dataGrid.Padding = new Box();

            int j = 0, k = 0;
            int colWidth = panelRect.Width / columnCount;
            // Height starts at 80 px. Each completed row then adds 1.2 times the tallest button in
            // that row.
            int height = 80;
            int maxButtonHeight = 0;

            for (int i = 0; i < nodes.Count; ++i)
            {
                EditorUtils.DataTreeNode node = nodes[i];

                Button b;
                if (node.IsCategory || node.Data is ArmadaData.TerrainData || node.Data is ArmadaData.ParticleSystemData)
                {
                    b = new Button(MenuScreen, node.DisplayName, null, Anchor.Center);
                    b.ClickHandler = OnDataClicked;
                    b.HoverHandler = OnDataHovered;
                    b.Font = MenuScreen.Style.ParagraphFont;
                    b.TintColor = node.DisplayColor;
                    dataGrid.AddChildAt(b, j, k);

                    // This is an assignment, not a maximum, so a row with any text button counts
                    // as 40 px tall unless a later icon in the same row is taller.
                    maxButtonHeight = 40; // can't hover over terrain/decor sets, so no preview
                }
                else
                {
                    if (node.Data.HideInEditor)
                    {
                        // The continue also skips the cell advance, so the next visible node takes
                        // this cell and no Tag is set.
                        continue;
                    }

                    string name = columnCount == 4 ? node.Data.DisplayName : "";
                    ArmadaData.EntityData entityData = node.Data as ArmadaData.EntityData;
                    ArmadaData.DataTexture tex = node.Data.GetTexture();
                    if (entityData != null)
                    {
                        // The icon is cropped to frame 0 of the first sprite, and that frame's
                        // height feeds the row height. If Sprites is empty, First throws; the
                        // catch then builds an uncropped icon and the row height is left
                        // unchanged.
                        try
                        {
                            SpriteData sprite = entityData.Sprites.First();
                            Rectangle sourceRect = sprite.GetFrameRect(0);

                            IconButton iconButton = new IconButton(MenuScreen, tex, name, x => { }, Color.White, true);
                            iconButton.SourceRect = sourceRect;

                            b = iconButton;

                            maxButtonHeight = Math.Max(sourceRect.Height, maxButtonHeight);
                        }
                        catch (Exception)
                        {
                            b = new IconButton(MenuScreen, tex, name, x => { }, Color.White, true);
                        }
                    }
                    else
                    {
                        b = new IconButton(MenuScreen, tex, name, x => { }, Color.White, true);
                    }
                    // Replaces the default button style with one that only sets the focus overlay
                    // texture.
                    b.Style = new Button.ButtonStyle { FocusOverlay = ArmadaData.TextureManager.GetTexture("ui/default/buttonfocus") };

                    (b as IconButton).ChunkyPixels = true;
                    b.TintColor = node.DisplayColor;
                    b.ClickHandler = OnDataClicked;
                    b.HoverHandler = OnDataHovered;
                    dataGrid.AddChildAt(b, j, k);
                }

                // The click and hover handlers read the node back from Tag.
                b.Tag = node;
                // The column wraps with modulo. When it returns to 0 the row index moves on and
                // the row's height is added. With 3 columns, nodes fill (0,0), (1,0) and (2,0),
                // and the next goes to (0,1). A part-filled last row adds no height.
                j = (j + 1) % columnCount;
                if (j == 0)
                {
                    ++k;
                    height += (int)(maxButtonHeight * 1.2);
                    maxButtonHeight = 0;
                }
            }

            dataGrid.AnchoredRect = AnchoredRect.CreateTopLeftAnchored(-5, 0, panelRect.Width - _numDecorHeights, height);
            // Hidden nodes count here, so a list made only of hidden nodes still shows the (empty)
            // panel.
            _dataPanel.Visible = nodeCount > 0;
            _dataPanel.AddChild(dataGrid);

            // For example, a grid height of 200 gives a 220 px panel, capped at the screen height
            // minus 125.
            _dataPanel.AnchoredRect = AnchoredRect.CreateTopLeftAnchored(5, 120, 600, Math.Min(height + 20, MenuScreen.Height - 125));
        }

        /// <summary>
        /// Resets the scroll position, tells the controller the new DataType, then passes the
        /// category button to HandleDataSelected. That button's Tag is a DataType, not a
        /// DataTreeNode.
        /// </summary>
        private void OnCategoryChanged(RadioButtonSet set, int index)
        {
            Button b = set.Buttons[index];

            _dataPanel.Scrollbar.Offset = 0;

            _controller.HandleCategoryChanged((DataType)b.Tag);

            // Mock clicking the category as a node
            _controller.HandleDataSelected(b);
        }

        /// <summary>
        /// Only entity data updates the preview text; hovering anything else leaves the previous
        /// text in place.
        /// </summary>
        private void OnDataHovered(Button obj)
        {
            EditorUtils.DataTreeNode node = obj.Tag as EditorUtils.DataTreeNode;
            if (node != null && node.Data != null)
            {
                if (node.Data is ArmadaData.EntityData)
                {
                    SetPreviewData(node.Data as ArmadaData.EntityData);
                }
            }
        }

        /// <summary>
        /// The controller handles the selection first, and the preview text is updated after that.
        /// </summary>
        private void OnDataClicked(Button obj)
        {
            _controller.HandleDataSelected(obj);

            EditorUtils.DataTreeNode node = obj.Tag as EditorUtils.DataTreeNode;
            if (node != null && node.Data != null)
            {
                if (node.Data is ArmadaData.EntityData)
                {
                    SetPreviewData(node.Data as ArmadaData.EntityData);
                }
            }
        }


        /// <summary>
        /// This and the next three mode methods each set all nine option widgets. Whichever one
        /// runs last therefore fully decides the row, whatever mode came before. Here only the
        /// elevation selector follows the argument, so passing false hides the whole row.
        /// </summary>
        public void SetElevationPanelVisibility(bool visible)
        {
            _elevationSelector.Visible = visible;
            _previewText.Visible = false;
            _flipBox.Visible = false;
            _snapToGridBox.Visible = false;
            _entityInspector.Visible = false;
            _factionSelector.Visible = false;
            _decorHeightSelector.Visible = false;
            _continuousParticlesBox.Visible = false;
            _clearParticlesButton.Visible = false;
        }

        /// <summary>
        /// Only the two particle widgets follow the argument; every other option widget is hidden.
        /// </summary>
        public void SetParticleToolsVisibility(bool visible)
        {
            _continuousParticlesBox.Visible = visible;
            _clearParticlesButton.Visible = visible;

            _flipBox.Visible = false;
            _snapToGridBox.Visible = false;
            _elevationSelector.Visible = false;
            _previewText.Visible = false;
            _entityInspector.Visible = false;
            _factionSelector.Visible = false;
            _decorHeightSelector.Visible = false;
        }

        /// <summary>
        /// The preview text always shows here; the faction and decor-height selectors follow the
        /// argument.
        /// </summary>
        public void SetTeamPanelVisibility(bool visible)
        {
            _elevationSelector.Visible = false;
            _entityInspector.Visible = false;
            _previewText.Visible = true;
            _continuousParticlesBox.Visible = false;
            _clearParticlesButton.Visible = false;

            _factionSelector.Visible = visible;
            _decorHeightSelector.Visible = visible;
            _flipBox.Visible = false;
            _snapToGridBox.Visible = false;
        }

        /// <summary>
        /// Changes just this one widget, so it is meant to be called after a mode method to adjust
        /// the row it set.
        /// </summary>
        public void SetUnitFlipBoxVisibility(bool visible)
        {
            _flipBox.Visible = visible;
        }

        public void SetSnapToGridVisibility(bool visible)
        {
            _snapToGridBox.Visible = visible;
        }

        /// <summary>
        /// Only the inspector follows the argument. The preview, flip, snap, faction and
        /// decor-height widgets are always shown.
        /// </summary>
        public void SetUnitSelectPanelVisibiltiy(bool visible)
        {
            _entityInspector.Visible = visible;
            _previewText.Visible = true;
            _flipBox.Visible = true;
            _snapToGridBox.Visible = true;
            _elevationSelector.Visible = false;
            _factionSelector.Visible = true;
            _decorHeightSelector.Visible = true;
            _continuousParticlesBox.Visible = false;
            _clearParticlesButton.Visible = false;
        }

        /// <summary>
        /// Shows the message for 4 seconds. A new message replaces the text and restarts the timer.
        /// </summary>
        public void DisplayMessage(string message)
        {
            _controllerMessagePanel.Text = message;
            _controllerMessagePanel.Visible = true;

            _controllerMessageFade = 4.0f;
        }

        /// <summary>
        /// A null selection hides the inspector and clears its entity; any other selection shows
        /// the inspector for that entity.
        /// </summary>
        public void UpdateSelected(GameplayEntity selected)
        {
            if (selected == null)
            {
                _entityInspector.Visible = false;
                _entityInspector.SetEntity(null);
                return;
            }

            _entityInspector.Visible = true;
            _entityInspector.SetEntity(selected);
        }

        /// <summary>
        /// Runs the base input handling first. The message timer counts down by the frame time, so
        /// at about 0.016 s per frame 4 seconds lasts roughly 250 frames. Hotkeys run only when no
        /// popup is on top, and the label shows the X and Z of the mouse's grid position every
        /// frame.
        /// </summary>
        public override void HandleInput(float _fElapsedTime)
        {
            base.HandleInput(_fElapsedTime);

            if (_controllerMessageFade > 0.0f)
            {
                _controllerMessageFade -= _fElapsedTime;
                if (_controllerMessageFade <= 0.0f)
                {
                    _controllerMessagePanel.Visible = false;
                }
            }

            if (TopMostPopup == null)
            {
                HandleHotkeys();
            }

            _gridPosIndicator.Text = "(" + _controller.MouseGridPosition.X + ", " + _controller.MouseGridPosition.Z + ")";
        }

        public override void Draw(float elapsedTime)
        {
            base.Draw(elapsedTime);
        }

        /// <summary>
        /// Despite the "random" wording, the index is worked out from the next entity id. For
        /// example, LastEntityId 5 and 4 sprites give 6 % 4 = 2, shown as "(3/4)". The count is
        /// taken from sprites in the same SelectRandomGroup as the first sprite, and the suffix
        /// appears only when that count is above one. With no sprites, only the name is shown.
        /// </summary>
        public void SetPreviewData(ArmadaData.EntityData data)
        {
            // Select random sprite
            int randomSeed = _controller.Session.World.LastEntityId + 1;
            int spriteIndex = 0;
            List<SpriteData> spritesInGroup = new List<SpriteData>();
            if (data.Sprites.Count > 0)
            {
                spriteIndex = randomSeed % data.Sprites.Count;
                spritesInGroup = data.Sprites.Where(a => a.SelectRandomGroup == data.Sprites[0].SelectRandomGroup).ToList();
            }

            _previewText.Text = data.DisplayName;
            if (spritesInGroup.Count > 1)
            {
                _previewText.Text += " (" + (spriteIndex + 1) + "/" + spritesInGroup.Count + ")";
            }
        }

        /// <summary>
        /// Returns true when the active screen has nothing focused, or when its focus is not a text
        /// input. On the menu screen only a TextArea blocks; on the popup screen an EditBox also
        /// blocks. The menu screen is checked before the popup screen. The type tests use exact
        /// GetType matches, so subclasses of these types do not block.
        /// </summary>
        public bool ShouldAllowWorldInteraction()
        {
            if ((MenuScreen.IsActive == true) && (MenuScreen.FocusedWidget[0] == null))
            {
                return true;
            }
            if ((PopupScreen.IsActive == true) && (PopupScreen.FocusedWidget[0] == null))
            {
                return true;
            }

            if (MenuScreen.IsActive == true)
            {
                if (MenuScreen.FocusedWidget[0].GetType() != typeof(TextArea))
                {
                    return true;
                }
            }
            else if (PopupScreen.IsActive == true)
            {
                // chat/typing box is a edit box, always gets focus - edit box is a single-line textbox
                if (PopupScreen.FocusedWidget[0].GetType() != typeof(TextArea) &&
                    PopupScreen.FocusedWidget[0].GetType() != typeof(EditBox))
                {
                    return true;
                }
            }
            else
            {
                // no popup, no screen, do nothing
                return false;
            }

            return false;
        }

        /// <summary>
        /// Right mouse goes back in the data tree. F and R click the flip and snap boxes. Number
        /// keys D1 to D9 select decor heights 0 to 8, D0 selects index 9, and each fires the
        /// selected button's own ClickHandler.
        /// </summary>
        private void HandleHotkeys()
        {
            // ignore if textbox
            if (!ShouldAllowWorldInteraction())
            {
                return;
            }

            if (GameManager.InputMgr.WasMouseButtonJustPressed(1)) // right
            {
                _controller.HandleDataBackPressed(null);
            }

            if (GameManager.InputMgr.WasKeyJustPressed(Keys.F))
            {
                _flipBox.OnClick();
            }
            if (GameManager.InputMgr.WasKeyJustPressed(Keys.R))
            {
                _snapToGridBox.OnClick();
            }

            for (int i = 0; i < _decorHeightSelector.Buttons.Count; ++i)
            {
                if ((i == 9 && GameManager.InputMgr.WasKeyJustPressed(Keys.D0)) || GameManager.InputMgr.WasKeyJustPressed((Keys)((int)Keys.D1 + i)))
                {
                    _decorHeightSelector.SelectedButtonIndex = i;
                    _decorHeightSelector.SelectedButton.ClickHandler(_decorHeightSelector.SelectedButton);
                }
            }

            // A hotkey fires only when all of its keys match. Ctrl+Z therefore needs the left
            // Control key held while Z is newly pressed; right Control does not count. Single-key
            // hotkeys ignore modifiers, so Ctrl+E still toggles the elevation overlay.
            foreach(HotKey h in HotKeys)
            {
                bool all = true;
                foreach(Keys k in h.Keys)
                {
                    switch(k)
                    {
                        case Keys.LeftControl:
                        case Keys.RightControl:
                        case Keys.LeftAlt:
                        case Keys.RightAlt:
                        case Keys.LeftShift:
                        case Keys.RightShift:
                            if (!GameManager.InputMgr.KeyboardState.IsKeyDown(k)) all = false;
                            break;
                        default:
                            if (!GameManager.InputMgr.WasKeyJustPressed(k)) all = false;
                            break;
                    }
                }
                if (all) h.Action(null);
            }
        }

        /// <summary>
        /// These overrides do nothing, so the base class's show and hide behaviour does not run and
        /// the editor view stays as it is.
        /// </summary>
        public override void Hide()
        {
        }

        public override void HideFast()
        {
        }

        public override void Show()
        {
        }

        public override void ShowFast()
        {
        }

        public void ShowFade()
        {
        }

        public void HideFade()
        {
        }

        /// <summary>
        /// Passes the call to the minimap built by the latest SetupLayout.
        /// </summary>
        public void SaveMinimap(string path, string filename)
        {
            _minimap.SaveMinimap(path, filename);
        }
    }
}
