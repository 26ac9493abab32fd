/*
 * Shows a popup with a one-column list of items of any type and hands the chosen item back through
 * a callback. The constructor turns each item into a row: getTextFunc supplies the text and the
 * row's Tag holds the item itself, which SelectItem later casts back to T. Validating a row closes
 * the popup and then calls the callback. The B button hint closes the popup without calling
 * anything.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using System.Collections.Generic;
using NuclearWinter.UI;
using ArmadaData;

namespace Armada
{
    public class ScreenListSelection<T> : Popup<IMenuManager>
    {
        public delegate string GetText(T item);
        public delegate void SelectItemFunction(T selected);

        private SelectItemFunction _function;
        private ListView _listView;
        /// <summary>
        /// The validate handler is attached once per row, so with three rows one validation calls
        /// SelectItem three times; this flag lets only the first call close the popup and report
        /// the item.
        /// </summary>
        private bool _closing = false;

        public ScreenListSelection(IMenuManager manager, List<T> items, GetText getTextFunc, SelectItemFunction func)
            : base(manager)
        {
            Texture = TextureManager.GetTexture("ui/menus/custommatch_woodbg_med", true);
            HideBackground = true;

            _function = func;

            BoxGroup wrapper = new BoxGroup(Screen, NuclearWinter.UI.Orientation.Vertical, 0, NuclearWinter.UI.Anchor.Center);
            wrapper.AnchoredRect = AnchoredRect.CreateCentered(600, 500);
            AddChild(wrapper);

            _listView = new ListView(Screen);
            _listView.AddColumn("", GUIManager.MenuTextColor, 580);
            _listView.DisplayColumnHeaders = false;
            _listView.TextColor = Color.Black;
            _listView.Style.RowFont = Singleton<GUIManager>.Use.DefaultUIStyle.ParagraphFont;
            _listView.AnchoredRect = AnchoredRect.CreateFixed(0, 0, 600, 365);
            wrapper.AddChild(_listView);

            foreach (T item in items)
            {
                var cells = new ListViewCell[] { new ListViewTextCell(_listView, getTextFunc(item)) };
                _listView.Rows.Add(new ListViewRow(cells, item));
                // With an empty list this line never runs, so validation does nothing and only the
                // Back hint can close the popup.
                _listView.ValidateHandler += SelectItem;
            }

            // The first row is focused and selected when there is one, so pressing validate right
            // away picks the first item.
            if (_listView.Rows.Count > 0)
            {
                _listView.FocusedRow = _listView.Rows[0];
                _listView.SelectedRow = _listView.Rows[0];
            }

            Screen.Focus(_listView);

            AddButtonHint(
                new ButtonHint(
                    Screen,
                    Buttons.B,
                    Localization.Get(LocString.MM_Back),
                    GUIManager.ButtonHintTextColor,
                    AudioManager.ButtonStyle.Back,
                    Back
                ), NuclearWinter.UI.Anchor.End);
        }

        void Back(NuclearWinter.UI.Button origin, int gamepadIndex)
        {
            Close();
            Singleton<AudioManager>.Use.PlayCue("event:/ui/menu_nav_click_back", 1f, 0f, 1f);
        }

        void SelectItem(ListView origin)
        {
            if (_closing) return;
            // The popup is closed before the callback runs, and the sound plays after it.
            _closing = true;
            Close();
            _function((T)origin.SelectedRow.Tag);
            Singleton<AudioManager>.Use.PlayCue("event:/ui/menu_nav_subclick_on", 1f, 0f, 1f);
        }

        private class ItemButton : Button
        {
            public T Item;

            public ItemButton(Screen screen, T item, string name, SelectItemFunction onSelect)
                : base(screen, name)
            {
                Item = item;
            }
        }
    }
}
