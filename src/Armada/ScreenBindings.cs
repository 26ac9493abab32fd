using ArmadaData;
using GameActions = ArmadaData.Bindings.GameActions;
using MouseInput = ArmadaData.Bindings.MouseInput;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using NuclearWinter.UI;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Armada
{
    /// <summary>
    /// Full-screen list of every game action with its keyboard or mouse input and its gamepad
    /// button. Edits go straight into OptionsData.Active.Bindings and are written to disk only when
    /// Back is pressed.
    /// </summary>
    public class ScreenBindings : FullscreenPopup<ArmadaMenuManager>
    {
        protected ArmadaData.DataTexture _backgroundTex;
        protected ArmadaImage _overlay = null;

        private AnimatedGroup Contents;
        private ListView _listView;

        private const int NUM_COLUMNS = 3;


        private ButtonHint _backHint;
        private ButtonHint _resetHint;
        private ButtonHint _clearHint;
        private ListViewRow _lastSelectedRow;

        public ScreenBindings(ArmadaMenuManager menu) : base(menu, PaneStyle.Fast)
        {
            SetTitle(Localization.Get(LocString.MM_Bindings_Title));
            Layout();
        }

        protected override void Layout()
        {
            _backgroundTex = new ArmadaData.DataTexture("ui/menus/keybinding_woodbg");
            Width = _backgroundTex.Width;
            Height = _backgroundTex.Height;

            Contents = new AnimatedGroup(Screen);
            // Starts one panel height above the screen so Show can slide it down. Hide moves it
            // back to the same spot.
            Contents.AnchoredRect = AnchoredRect.CreateFixed(new Rectangle((Screen.Width - Width) / 2, -Height, Width, Height));
            AddChild(Contents);

            Contents.AddChild(new ArmadaImage(Screen, _backgroundTex.FilePath, true));
            
            _listView = new ListView(Screen);
            _listView.DisplayColumnHeaders = false;
            _listView.ShowFocusedHighlight = false;
            _listView.MergeColumns = true;
            _listView.Scrollbar.ScrollXOffset = -3;

            _listView.AnchoredRect = AnchoredRect.CreateFull(38, 90, 38, 60);
            _listView.AddColumn(Localization.Get(ArmadaData.LocString.Bindings_Action), Screen.Style.DefaultTextColor, 370, Anchor.Start);
            _listView.AddColumn(Localization.Get(ArmadaData.LocString.Bindings_Keyboard), Screen.Style.DefaultTextColor, 200, Anchor.Center);
            _listView.AddColumn(Localization.Get(ArmadaData.LocString.Bindings_Gamepad), Screen.Style.DefaultTextColor, 200, Anchor.Center);

            _listView.Style = Screen.Style.ListViewStyle;

            Label actionLbl = new Label(Screen, Localization.Get(ArmadaData.LocString.Bindings_Action));
            Label keyboardLbl = new Label(Screen, Localization.Get(ArmadaData.LocString.Bindings_Keyboard));
            Label gamepadLbl = new Label(Screen, Localization.Get(ArmadaData.LocString.Bindings_Gamepad));


            actionLbl.Font = GUIManager.Use.DefaultUIStyle.Fonts[(int)FontManager.GameFont.SnowstormRegular24];
            keyboardLbl.Font = GUIManager.Use.DefaultUIStyle.Fonts[(int)FontManager.GameFont.SnowstormRegular24];
            gamepadLbl.Font = GUIManager.Use.DefaultUIStyle.Fonts[(int)FontManager.GameFont.SnowstormRegular24];

            actionLbl.AnchoredRect = AnchoredRect.CreateFixed(0, 30, 370, 40);
            keyboardLbl.AnchoredRect = AnchoredRect.CreateFixed(0, 30, 200, 40);
            gamepadLbl.AnchoredRect = AnchoredRect.CreateFixed(0, 30, 200, 40);

            actionLbl.UseEllipsis = false;
            keyboardLbl.UseEllipsis = false;
            gamepadLbl.UseEllipsis = false;

            BoxGroup headerLbls = new BoxGroup(Screen, Orientation.Horizontal);
            headerLbls.AnchoredRect = AnchoredRect.CreateTopAnchored(38, 0, 38, 90);

            headerLbls.AddChild(actionLbl);
            headerLbls.AddChild(keyboardLbl);
            headerLbls.AddChild(gamepadLbl);

            Contents.AddChild(headerLbls);

            _overlay = new ArmadaImage(Screen, "ui/menus/keybinding_woodbg_overlay");
            Contents.AddChild(_overlay);

            Contents.AddButtonHint(_backHint = new ButtonHint(Screen, Buttons.B, Localization.Get(LocString.MM_Back), GUIManager.ButtonHintTextColor, AudioManager.ButtonStyle.Back, Back));
            Contents.AddButtonHint(_resetHint = new ButtonHint(Screen, Buttons.X, Localization.Get(LocString.MM_OptionsRestoreDefaultsHint), GUIManager.ButtonHintTextColor, AudioManager.ButtonStyle.Normal, Reset));
            // Clears the keyboard, mouse and gamepad bindings of the selected row. With no row
            // selected, reading the row tag throws, and the empty catch makes Y do nothing.
            Contents.AddButtonHint(_clearHint = new ButtonHint(Screen, Buttons.Y, Localization.Get(ArmadaData.LocString.Bindings_Remove), GUIManager.ButtonHintTextColor, AudioManager.ButtonStyle.Normal, (btn, indx) => {
                    
                    try
                    {
                        GameActions actionRemove = GetGameActionFromRowTag(_listView.SelectedRow);
                        
                        OptionsData.Active.Bindings.Keyboard.Remove(actionRemove);
                        OptionsData.Active.Bindings.Gamepad.Remove(actionRemove);
                        OptionsData.Active.Bindings.Mouse.Remove(actionRemove);

                        UpdateBindingRowCells(_listView.SelectedRow, actionRemove);
                    }
                    catch
                    {
                    }
                } ));
            // Added after the overlay, so Draw paints the list above it. The selected-row
            // highlight is drawn just before the overlay, underneath both.
            Contents.AddChild(_listView);

            // iterate over actions, add row to _listView
            foreach (GameActions action in Enum.GetValues(typeof(GameActions)))
            {
                // Observer controls get no row, so they cannot be rebound here.
                if (action == GameActions.OBSERVER_CONTROLS)
                    continue;

#if false // Bindings.GameActions has no SPACECRAFT_* actions to skip
                // SPACECRAFT_1_SELECT_DIST .. SPACECRAFT_4_SELECT_HEALTH
                if (action >= GameActions.SPACECRAFT_1_SELECT_DIST && action <= GameActions.SPACECRAFT_4_SELECT_HEALTH)
                {
                    continue;
                }
#endif

                // Exactly NUM_COLUMNS cells, with an image cell last. UpdateBindingRowCells
                // ignores rows of any other length and casts cell 2 to ArmadaListViewImageCell.
                ListViewRow row = new ListViewRow(new ListViewCell[] {
                    new ListViewTextCell(_listView, Localization.Get(action)),
                    new ListViewTextCell(_listView, ""),
                    new ArmadaListViewImageCell(_listView, TextureManager.GetGamepadButtonImage(null)) }, null);

                // The tag is the only link from a row back to its action. Every refresh and edit
                // reads it.
                row.Tag = action;
                UpdateBindingRowCells(row, action);

                _listView.Rows.Add(row);
            }

            _listView.ValidateHandler = delegate(ListView listView)
            {

                try
                {
                    // Throws when no row is selected. The catch turns that into a no-op.
                    GameActions action = GetGameActionFromRowTag(listView.SelectedRow);
                    OnBindingSelected(action, _listView.SelectedRow);
                }
                catch
                {
                }
            };

            foreach (ListViewColumn col in _listView.Columns)
            {
                col.Label.UseEllipsis = false;
            }
        }

        private static GameActions GetGameActionFromRowTag(ListViewRow row)
        {
            // Throws on a null row or a tag that is not a GameActions. Callers either catch this
            // or pass rows built in Layout.
            return (GameActions)Convert.ChangeType(row.Tag, typeof(GameActions));
        }

        private void UpdateBindingRowCells(ListViewRow row, GameActions gameAction)
        {
            // Guards against rows not shaped like those built in Layout.
            if (row == null || row.Cells.Length != NUM_COLUMNS)
                return;

            // Keyboard and mouse share column 1. Mouse is read second, so it wins if both exist.
            // The rebinding code keeps only one of the two per action. With neither, the cell is
            // empty.
            string keyString = "";

            Keys key;
            if (OptionsData.Active.Bindings.Keyboard.TryGetValue(gameAction, out key))
            {
                keyString = Localization.Get(key);
            }
            MouseInput mouseInput;
            if (OptionsData.Active.Bindings.Mouse.TryGetValue(gameAction, out mouseInput))
                keyString = Localization.Get(mouseInput);
            row.Cells[1].Text = keyString;

            Buttons button;
            // An unbound action shows the image for a null button rather than keeping a stale one.
            if (OptionsData.Active.Bindings.Gamepad.TryGetValue(gameAction, out button))
            {
                (row.Cells[2] as ArmadaListViewImageCell).TextureRef = TextureManager.GetGamepadButtonImage(button);
            }
            else
            {
                (row.Cells[2] as ArmadaListViewImageCell).TextureRef = TextureManager.GetGamepadButtonImage(null);
            }
        }

        /// <summary>
        /// Only one input counts per call, in this priority: a key other than Keys.None, then a
        /// non-null button, then any mouse input other than MouseInput.NumMouseInputs.
        /// </summary>
        public delegate void KeybindAction(Keys key, Buttons? btn, MouseInput mouse);
        private KeybindAction MakeKeybindDelegate(GameActions ga, ListViewRow rowToUpdate)
        {
            return delegate(Keys key, Buttons? button, MouseInput mouse)
            {
                
                if(key != Keys.None)
                {
                    // Matches are copied with ToList first, because removing from the dictionary
                    // while enumerating it would throw.
                    int ga_int = (int)ga;

                    // remove any bindings that share the same action group
                    foreach (KeyValuePair<GameActions, Keys> actionKeyGroup in OptionsData.Active.Bindings.Keyboard.Where(x => x.Value == key).ToList())
                    {
                        int a = (int)actionKeyGroup.Key;

                        // Actions split into two groups: values up to 30, and values above 30. An
                        // input is unique only within a group. Binding a key to action 12 removes
                        // it from action 3 but leaves it on action 45.
                        if (ga_int > 30 && a > 30 || ga_int <= 30 && a <= 30)
                        {
                            OptionsData.Active.Bindings.Keyboard.Remove(actionKeyGroup.Key);
                        }
                    }

                    // remove any conflicting mouse actions
                    OptionsData.Active.Bindings.Mouse.Remove(ga);
                    // Clearing the mouse entry first keeps keyboard and mouse exclusive for this
                    // action, because they share one column.
                    OptionsData.Active.Bindings.Keyboard[ga] = key;

                }
                else if (button != null)
                {
                    // remove any bindings that share the same action group
                    int ga_int = (int)ga;
                    foreach (KeyValuePair<GameActions, Buttons> actionGamepad in OptionsData.Active.Bindings.Gamepad.Where(x => x.Value == button.Value).ToList())
                    {
                        int a = (int)actionGamepad.Key;

                        if (ga_int > 30 && a > 30 || ga_int <= 30 && a <= 30)
                        {
                            OptionsData.Active.Bindings.Gamepad.Remove(actionGamepad.Key);
                        }
                    }

                    // Any earlier button on this action is overwritten, not kept alongside.
                    OptionsData.Active.Bindings.Gamepad[ga] = (Buttons)button;
                }
                else if(mouse != MouseInput.NumMouseInputs)
                {
                    int ga_int = (int)ga;

                    foreach (KeyValuePair<GameActions, MouseInput> actionMouse in OptionsData.Active.Bindings.Mouse.Where(x => x.Value == mouse).ToList())
                    {
                        int a = (int)actionMouse.Key;

                        if (ga_int > 30 && a > 30 || ga_int <= 30 && a <= 30)
                        {
                            OptionsData.Active.Bindings.Mouse.Remove(actionMouse.Key);
                        }
                    }

                    // remove any conflicting keyboard actions
                    OptionsData.Active.Bindings.Keyboard.Remove(ga);

                    OptionsData.Active.Bindings.Mouse[ga] = mouse;
                }

                // All rows are refreshed, not just this one, because the group check may have
                // cleared bindings on other actions.
                foreach (ListViewRow row in _listView.Rows)
                {
                    UpdateBindingRowCells(row, (GameActions)(row.Tag));
                }
            };
        }

        private void OnBindingSelected(GameActions gameAction, ListViewRow rowToUpdate)
        {
            // Remembered so focus returns to this row when the dialog closes.
            _lastSelectedRow = rowToUpdate;
            AudioManager.Use.PlayCue("event:/ui/menu_nav_forward");
            Manager.Push(new ScreenBindingDialog(Manager, MakeKeybindDelegate(gameAction, rowToUpdate)));
        }

        private void Back(Button origin, int gamepadIndex)
        {
            // The only place bindings are saved. Closing any other way leaves edits in memory
            // only.
            SessionIO.SaveOptions();
            
            Close();
        }

        public void Reset(Button origin, int gamepadIndex)
        {
            // Restoring happens only on Yes. No closes the prompt and changes nothing.
            Manager.Push(new ScreenMessage<ArmadaMenuManager>(Manager,
                Localization.Get(ArmadaData.LocString.Bindings_RestoreDefaultsPrompt),
                PaneStyle.Confirm,
                new Action(() => this.RestoreDefaults()),
                new Action(() => { }),
                Localization.Get(LocString.YES),
                Localization.Get(LocString.NO)));
        }

        public void RestoreDefaults()
        {
            // Replaces the whole bindings object, then redraws every row. This is not saved until
            // Back.
            OptionsData.Active.Bindings = new Bindings();
            foreach( ListViewRow rowToUpdate in _listView.Rows )
            {
                UpdateBindingRowCells(rowToUpdate, GetGameActionFromRowTag(rowToUpdate));
            }
        }

        protected internal override bool OnPadButtonPressed(Buttons _button, int gamepadIndex)
        {
            // A from the player in charge confirms the selected row directly. Returning true stops
            // the base class from handling it too.
            if (!CancelInputs && _button == Buttons.A && gamepadIndex == (int)PlayerInCharge)
            {
                _listView.ValidateHandler(_listView);
                return true;
            }
            return base.OnPadButtonPressed(_button, gamepadIndex );
        }

        public override Widget GetFirstFocusableDescendant(Direction _direction, int gamepadIndex)
        {
            if (_lastSelectedRow != null)
                _listView.SelectedRow = _lastSelectedRow;
            return _listView;
        }

        public override Glide.Tween Show()
        {
            Contents.AnimateTo((Screen.Width - _backgroundTex.Width) / 2, (Screen.Height - _backgroundTex.Height) / 2, 0.25f).Ease(UIUtils.EaseBounce);
            ShowTitle(DEFAULT_TITLE_FADE_DURATION);
            return base.Show();
        }

        public override Glide.Tween Hide()
        {
            Contents.AnimateTo((Screen.Width - _backgroundTex.Width) / 2, -_backgroundTex.Height, 0.25f).Ease(UIUtils.EaseInHard);
            HideTitle(DEFAULT_TITLE_FADE_DURATION);
            // The panel slides out over 0.25 s, and the returned tween waits the same time so the
            // caller sees the popup finish.
            return _popupTweener.Tween(this, null, 0.25f);
        }

        public override void Update(float _fElapsedTime)
        {
            bool topMost = Manager.TopMostPopup == this;
            // Hints show only while this screen is on top, so they hide while the rebind dialog or
            // reset prompt is open.
            _backHint.Visible = (_clearHint.Visible = _resetHint.Visible = topMost);
            base.Update(_fElapsedTime);
        }

        public override void Draw()
        {
            // Replaces base drawing so the row highlight can be slotted in just before the
            // overlay.
            if (!Visible) 
                return;

            _titleShadow.Draw();
            _title.Draw();

            foreach (Widget child in Contents.mlChildren)
            {
                if (child == _overlay)
                {
                    _listView.DrawRowHighlight(_listView.SelectedRow);
                }

                child.Draw();
            }
        }
    }
}
