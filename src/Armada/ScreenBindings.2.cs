/*
 * Runs the controls screen where each game action can be bound to a key or mouse input and to a
 * gamepad button. Each list row keeps its game action in its Tag and shows keyboard-or-mouse text
 * in one cell and a gamepad button image in another, both read from the active options' Bindings
 * dictionaries. Validating a row pushes a ScreenBindingDialog whose callback, built by
 * MakeKeybindDelegate, writes the new binding, evicts conflicting ones and refreshes every row.
 * The Y hint clears the selected action, the X hint asks before replacing all bindings with a new
 * Bindings, and Back saves the options and closes. Layout runs in the constructor, and Show, Hide
 * and Draw depend on the widgets it creates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using ArmadaData;
using NuclearWinter.UI;
using Glide;

namespace Armada
{
    public class ScreenBindings : FullscreenPopup<ArmadaMenuManager>
    {
        protected ArmadaData.DataTexture _backgroundTex;
        /// <summary>
        /// Drawn as one of Contents' children; Draw paints the selected-row highlight just before
        /// this image, so the highlight sits beneath the overlay.
        /// </summary>
        protected ArmadaImage _overlay;

        /// <summary>
        /// Holds every visible part of the panel so that Show and Hide can slide it as a single
        /// unit.
        /// </summary>
        AnimatedGroup Contents;
        ListView _listView;
        const int NUM_COLUMNS = 3;//3 columns (1 for name, 1 for key, 1 for button)

        ButtonHint _backHint;
        ButtonHint _resetHint;
        ButtonHint _clearHint;

        /// <summary>
        /// Callback signature handed to the binding dialog. Only one input is applied, tested in
        /// this order: a key other than Keys.None, then a button with a value, then a mouse input
        /// other than NumMouseInputs, which stands for "no mouse input".
        /// </summary>
        public delegate void KeybindAction(Keys key, Buttons? btn, ArmadaData.Bindings.MouseInput mouse);
        /// <summary>
        /// Set whenever a row is opened for editing, so GetFirstFocusableDescendant can reselect
        /// that row when focus comes back to this screen.
        /// </summary>
        ListViewRow _lastSelectedRow;

        public ScreenBindings(ArmadaMenuManager menu) : base(menu, PaneStyle.Fast)
        {
            SetTitle( Localization.Get(LocString.MM_Bindings_Title) );
            Layout();
        }
        protected override void Layout()
        {
            // Panel width and height are taken from this texture, so changing the art resizes the
            // whole screen.
            _backgroundTex = new ArmadaData.DataTexture("ui/menus/keybinding_woodbg");

            Width = _backgroundTex.Width;
            Height = _backgroundTex.Height;

            Contents = new AnimatedGroup(Screen);
            // Starts horizontally centred but one full panel height above the top edge (y =
            // -Height); Show drops it into view and Hide lifts it back to this position.
            Contents.AnchoredRect = AnchoredRect.CreateFixed((Screen.Width - Width) / 2, -Height, Width, Height);
            AddChild(Contents);

            Contents.AddChild(new ArmadaImage(Screen, _backgroundTex.FilePath, true));


            _listView = new ListView(Screen);
            _listView.DisplayColumnHeaders = false;
            _listView.ShowFocusedHighlight = false;
            _listView.MergeColumns = true;
            _listView.Scrollbar.ScrollXOffset = -3;
            // The list's built-in headers are turned off, so the labels built below take their
            // place; they reuse the 370/200/200 column widths so each header lines up with its
            // column.
            _listView.AnchoredRect = AnchoredRect.CreateFull(38, 90, 38, 60);
            _listView.AddColumn(Localization.Get(LocString.Bindings_Action), Screen.Style.DefaultTextColor, 370, Anchor.Start);
            _listView.AddColumn(Localization.Get(LocString.Bindings_Keyboard), Screen.Style.DefaultTextColor, 200, Anchor.Center);
            _listView.AddColumn(Localization.Get(LocString.Bindings_Gamepad), Screen.Style.DefaultTextColor, 200, Anchor.Center);
            _listView.Style = Screen.Style.ListViewStyle;


            Label actionColText = new Label(Screen, Localization.Get(LocString.Bindings_Action), Anchor.Center);
            Label keyColText = new Label(Screen, Localization.Get(LocString.Bindings_Keyboard), Anchor.Center);
            Label padColText = new Label(Screen, Localization.Get(LocString.Bindings_Gamepad), Anchor.Center);

            actionColText.Font = Singleton<GUIManager>.Use.DefaultUIStyle.Fonts[31];
            keyColText.Font = Singleton<GUIManager>.Use.DefaultUIStyle.Fonts[31];
            padColText.Font = Singleton<GUIManager>.Use.DefaultUIStyle.Fonts[31];

            actionColText.AnchoredRect = AnchoredRect.CreateFixed(0, 30, 370, 40);
            keyColText.AnchoredRect = AnchoredRect.CreateFixed(0, 30, 200, 40);
            padColText.AnchoredRect = AnchoredRect.CreateFixed(0, 30, 200, 40);
            actionColText.UseEllipsis = false;
            keyColText.UseEllipsis = false;
            padColText.UseEllipsis = false;


            // Sits in the 90-pixel band above the list, which is the list's top margin.
            BoxGroup columnTitle = new BoxGroup(Screen, Orientation.Horizontal, 0, Anchor.Center);
            columnTitle.AnchoredRect = AnchoredRect.CreateTopAnchored(38,0,38,90);
            columnTitle.AddChild(actionColText);
            columnTitle.AddChild(keyColText);
            columnTitle.AddChild(padColText);

            Contents.AddChild(columnTitle);

            // Added after the column titles; Draw uses this child's position in the list to decide
            // when to paint the row highlight.
            _overlay = new ArmadaImage(Screen, "ui/menus/keybinding_woodbg_overlay", false);
            Contents.AddChild(_overlay);

            Contents.AddButtonHint(_backHint = new ButtonHint(Screen, Buttons.B, Localization.Get(LocString.MM_Back), GUIManager.ButtonHintTextColor, AudioManager.ButtonStyle.Back, Back));
            Contents.AddButtonHint(_resetHint = new ButtonHint(Screen, Buttons.X, Localization.Get(LocString.MM_OptionsRestoreDefaultsHint), GUIManager.ButtonHintTextColor, AudioManager.ButtonStyle.Normal, Reset));

            // Y hint: removes the selected action from all three dictionaries and then refreshes
            // only that row. Any exception, for example from a null SelectedRow, is caught and
            // ignored.
            Contents.AddButtonHint(_clearHint = new ButtonHint(Screen, Buttons.Y, Localization.Get(LocString.Bindings_Remove), GUIManager.ButtonHintTextColor, AudioManager.ButtonStyle.Normal,
                delegate(Button btn, int indx)
                {
                    try
                    {
                        Bindings.GameActions ga = GetGameActionFromRowTag(_listView.SelectedRow);
                        ArmadaData.OptionsData.Active.Bindings.Keyboard.Remove(ga);
                        ArmadaData.OptionsData.Active.Bindings.Gamepad.Remove(ga);
                        ArmadaData.OptionsData.Active.Bindings.Mouse.Remove(ga);
                        UpdateBindingRowCells(_listView.SelectedRow, ga);
                    }
                    catch
                    {
                    }

                }));


            Contents.AddChild(_listView);

            // Skips OBSERVER_CONTROLS and every action from OBSERVER_TOGGLE_ABILITY through
            // OBSERVER_MOVE_RIGHT inclusive, which relies on the enum's declared order.
            foreach (Bindings.GameActions ga in Enum.GetValues(typeof(Bindings.GameActions)))
            {
                if (ga != Bindings.GameActions.OBSERVER_CONTROLS && (ga < Bindings.GameActions.OBSERVER_TOGGLE_ABILITY || ga > Bindings.GameActions.OBSERVER_MOVE_RIGHT))
                {
                    // Three cells to match NUM_COLUMNS; UpdateBindingRowCells ignores rows with
                    // any other cell count. The text cell starts empty and the image cell starts
                    // on the unbound gamepad image until the call below fills them.
                    ListViewRow row = new ListViewRow(new ListViewCell[] {
                                    new ListViewTextCell(_listView, Localization.Get(ga)), 
                                    new ListViewTextCell(_listView, "" ),
                                    new ArmadaListViewImageCell(_listView, TextureManager.GetGamepadButtonImage(), 0)}, null);
                    row.Tag = ga;//We store the action type here so that we can do something with it later.

                    UpdateBindingRowCells(row, ga);
                    _listView.Rows.Add(row);
                }
            }


            // OnPadButtonPressed also calls this handler directly when A is pressed. Exceptions,
            // such as one caused by having no selected row, are ignored.
            _listView.ValidateHandler = delegate(ListView listView)
            {
                try
                {
                    Bindings.GameActions gameAction = GetGameActionFromRowTag(listView.SelectedRow);
                    OnBindingSelected(gameAction, _listView.SelectedRow);
                }
                catch
                {
                }
            };

            foreach (ListViewColumn column in _listView.Columns)
            {
                column.Label.UseEllipsis = false;
            }

        }
        /// <summary>
        /// Unboxes the enum that Layout stored in row.Tag. A null row throws when its Tag is read,
        /// which is why the Y hint and validate handlers wrap their calls in try/catch.
        /// </summary>
        static Bindings.GameActions GetGameActionFromRowTag(ListViewRow row)
        {
            return (Bindings.GameActions)Convert.ChangeType(row.Tag, typeof(Bindings.GameActions));
        }
        /// <summary>
        /// Keyboard and mouse share the text cell. The mouse binding is read second, so it wins if
        /// both exist, although the binding callback removes the other kind whenever it sets one.
        /// An unbound action gets empty text and the unbound gamepad image.
        /// </summary>
        void UpdateBindingRowCells(ListViewRow row, Bindings.GameActions gameAction)
        {
            if (row != null && row.Cells.Length == NUM_COLUMNS)
            {
                string text = "";
                Keys key;
                if (ArmadaData.OptionsData.Active.Bindings.Keyboard.TryGetValue(gameAction, out key))
                {
                    text = ArmadaData.Localization.Get(key);
                }
                ArmadaData.Bindings.MouseInput mouse;
                if (ArmadaData.OptionsData.Active.Bindings.Mouse.TryGetValue(gameAction, out mouse))
                {
                    text = ArmadaData.Localization.Get(mouse);
                }

                row.Cells[1].Text = text;

                Buttons buttons;
                if (ArmadaData.OptionsData.Active.Bindings.Gamepad.TryGetValue(gameAction, out buttons))
                {
                    (row.Cells[2] as ArmadaListViewImageCell).TextureRef = ArmadaData.TextureManager.GetGamepadButtonImage((Buttons?)buttons);
                }
                else
                {
                    (row.Cells[2] as ArmadaListViewImageCell).TextureRef = ArmadaData.TextureManager.GetGamepadButtonImage();
                }

            }
        }

        KeybindAction MakeKeybindDelegate(Bindings.GameActions ga, ListViewRow rowToUpdate)
        {
            return delegate(Keys key, Buttons? button, ArmadaData.Bindings.MouseInput mouse)
            {
                if (key != Keys.None)
                {
                    // ToList takes a snapshot of the matches first, because removing from the
                    // dictionary while enumerating it would throw.
                    List<KeyValuePair<Bindings.GameActions, Keys>> matchingKeys = ArmadaData.OptionsData.Active.Bindings.Keyboard.Where<KeyValuePair<Bindings.GameActions, Keys>>(x => x.Value == key).ToList();

                    foreach (KeyValuePair<Bindings.GameActions, Keys> kvp in matchingKeys)
                    {
                        // Another action loses this key only when both actions lie on the same
                        // side of NUM_ACTIONS; an action equal to NUM_ACTIONS counts as "not
                        // greater". For example, if both actions are below NUM_ACTIONS the old
                        // binding is removed, but if one is above and one below, both keep the
                        // key. The action being edited also matches if it already held the key,
                        // and it is removed and then set again.
                        if ((ga > Bindings.GameActions.NUM_ACTIONS) == (kvp.Key > Bindings.GameActions.NUM_ACTIONS))
                        {
                            ArmadaData.OptionsData.Active.Bindings.Keyboard.Remove(kvp.Key);
                        }
                    }

                    // Keyboard and mouse bindings for one action exclude each other because they
                    // share a cell; the mouse branch below does the reverse.
                    ArmadaData.OptionsData.Active.Bindings.Mouse.Remove(ga);

                    ArmadaData.OptionsData.Active.Bindings.Keyboard[ga] = key;
                }
                else if (button.HasValue)
                {
                    List<KeyValuePair<Bindings.GameActions, Buttons>> matchingButtons = ArmadaData.OptionsData.Active.Bindings.Gamepad.Where<KeyValuePair<Bindings.GameActions, Buttons>>(x => x.Value == button.Value).ToList();

                    foreach (KeyValuePair<Bindings.GameActions, Buttons> kvp in matchingButtons)
                    {
                        if ((ga > Bindings.GameActions.NUM_ACTIONS) == (kvp.Key > Bindings.GameActions.NUM_ACTIONS))
                        {
                            ArmadaData.OptionsData.Active.Bindings.Gamepad.Remove(kvp.Key);
                        }
                    }

                    // Gamepad bindings sit alongside the keyboard or mouse binding, so this branch
                    // leaves those untouched.
                    ArmadaData.OptionsData.Active.Bindings.Gamepad[ga] = button.Value;
                }
                else if (mouse != ArmadaData.Bindings.MouseInput.NumMouseInputs)
                {
                    List<KeyValuePair<Bindings.GameActions, ArmadaData.Bindings.MouseInput>> matchingMouse = ArmadaData.OptionsData.Active.Bindings.Mouse.Where<KeyValuePair<Bindings.GameActions, ArmadaData.Bindings.MouseInput>>(x => x.Value == mouse).ToList();

                    foreach (KeyValuePair<Bindings.GameActions, ArmadaData.Bindings.MouseInput> kvp in matchingMouse)
                    {
                        if ((ga > Bindings.GameActions.NUM_ACTIONS) == (kvp.Key > Bindings.GameActions.NUM_ACTIONS))
                        {
                            ArmadaData.OptionsData.Active.Bindings.Mouse.Remove(kvp.Key);
                        }
                    }

                    ArmadaData.OptionsData.Active.Bindings.Keyboard.Remove(ga);
                    ArmadaData.OptionsData.Active.Bindings.Mouse[ga] = mouse;
                }

                //Now we update the cells for all actions, in case our binding overwrote a pre-existing one.
                foreach (ListViewRow row in _listView.Rows)
                {
                    UpdateBindingRowCells(row, (Bindings.GameActions)row.Tag);
                }
            };
        }
        /// <summary>
        /// Stores the row so focus can return to it, then opens the binding dialog with a callback
        /// tied to this action.
        /// </summary>
        void OnBindingSelected(Bindings.GameActions gameAction, ListViewRow rowToUpdate)
        {
            _lastSelectedRow = rowToUpdate;


            Singleton<AudioManager>.Use.PlayCue("event:/ui/menu_nav_forward");
            Manager.Push(new ScreenBindingDialog(Manager , MakeKeybindDelegate(gameAction, rowToUpdate)));
        }
        /// <summary>
        /// Writes the options through SessionIO before the screen closes.
        /// </summary>
        void Back(Button origin, int gamepadIndex)
        {
            SessionIO.SaveOptions();
            Close();
        }
        /// <summary>
        /// Shows a Yes/No prompt. Yes runs RestoreDefaults and No does nothing, because its
        /// delegate is empty.
        /// </summary>
        public void Reset(Button origin, int gamepadIndex)
        {
            Manager.Push(new ScreenMessage<ArmadaMenuManager>(Manager, Localization.Get(LocString.Bindings_RestoreDefaultsPrompt), PaneStyle.Confirm, RestoreDefaults, delegate
            {
            }, Localization.Get(LocString.YES), Localization.Get(LocString.NO)));


        }
        public void RestoreDefaults()
        {
            // Replaces the whole Bindings object instead of editing it, so every custom binding is
            // dropped at once; every row is then redrawn from it.
            ArmadaData.OptionsData.Active.Bindings = new Bindings();

            // update all of the rows
            foreach (ListViewRow row in _listView.Rows)
            {
                UpdateBindingRowCells(row, GetGameActionFromRowTag(row));
            }
        }
        /// <summary>
        /// Only A from PlayerInCharge validates the selected row, and only while CancelInputs is
        /// false. Every other press goes to the base class.
        /// </summary>
        internal protected override bool OnPadButtonPressed(Buttons _button, int gamepadIndex)
        {
            if (!CancelInputs)
            {
                if (_button == Buttons.A && gamepadIndex == PlayerInCharge)
                {
                    _listView.ValidateHandler(_listView);
                    return true;
                }
            }

            return base.OnPadButtonPressed(_button, gamepadIndex);
        }

        override public Widget GetFirstFocusableDescendant(Direction _direction, int gamepadIndex)
        {
            if (_lastSelectedRow != null)
            {
                _listView.SelectedRow = _lastSelectedRow;
            }
            return _listView;
        }
        /// <summary>
        /// Slides Contents from its starting position above the screen to the centre in 0.25 s with
        /// a bounce ease.
        /// </summary>
        public override Tween Show()
        {
            Contents.AnimateTo((Screen.Width - _backgroundTex.Width) / 2,
                                          (Screen.Height - _backgroundTex.Height) / 2, 
                                          0.25f, 0).Ease( UIUtils.EaseBounce );
            ShowTitle( DEFAULT_TITLE_FADE_DURATION );
            return base.Show();
        }
        public override Tween Hide()
        {
            Contents.AnimateTo((Screen.Width - _backgroundTex.Width) / 2, -_backgroundTex.Height , 0.25f, 0).Ease(UIUtils.EaseInHard);
            HideTitle( DEFAULT_TITLE_FADE_DURATION );
            // Returns a 0.25 s tween on the popup itself, matching the slide-out, so anything
            // waiting on Hide waits for the panel to leave.
            return _popupTweener.Tween(this, null, 0.25f, 0);
        }
        public override void Update(float _fElapsedTime)
        {
            // The hints are visible only while this screen is the topmost popup, so they disappear
            // while the binding dialog or the reset prompt sits above it.
            _backHint.Visible = _resetHint.Visible = _clearHint.Visible = Manager.TopMostPopup == this;
            base.Update(_fElapsedTime);

        }
        public override void Draw()
        {
            if (!Visible)
                return;

            _titleShadow.Draw();


            MenuBackdrop.Draw();


            // Children are drawn in the order they were added. The highlight is painted
            // immediately before the overlay, so it lands above the background and column titles,
            // below the overlay, and below the list, which was added after the overlay.
            foreach (Widget child in Contents.mlChildren)
            {
                if (child == _overlay)
                {
                    _listView.DrawRowHighlight(_listView.SelectedRow, null);
                }
                child.Draw();
            }

        }



    }
}
