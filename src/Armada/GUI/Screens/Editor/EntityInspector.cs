/*
 * Builds an editor panel that shows and edits one gameplay entity. SetEntity clears the panel and
 * fills a vertical BoxGroup with common rows (name, group, faction, dialogs, interaction range),
 * then adds the rows for structures or minerals. Most widget handlers write straight into the
 * entity held in _entity, which every handler reads. The dialog and reflection editors instead
 * open fullscreen popups pushed onto the view. Their Done, Save and Delete buttons close the popup
 * and call SetEntity(_entity) again, so the panel is rebuilt from the entity's new state.
 */
using Armada.Graphics;
using ArmadaData;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using NuclearWinter.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml.Serialization;

namespace Armada.GUI.Screens.Editor
{
    /// <summary>
    /// UI Widget for inspecting and modifying properties of a GameplayEntity
    /// </summary>
    public class EntityInspector
        : Panel
    {
        /// <summary>
        /// Only stores the collaborators and sets the translucent, clipped, scrolling look; no rows
        /// exist until SetEntity is called.
        /// </summary>
        public EntityInspector(Screen screen, EditorView view, EditorController controller)
            : base(screen, ArmadaData.TextureManager.SimpleTexture)
        {
            Texture = ArmadaData.TextureManager.SimpleTexture;
            Color = Color.Gray * 0.75f;
            DoClipping = true;
            EnableScrolling = true;

            _controller = controller;
            _view = view;
        }

        /// <summary>
        /// Set an entity to take properties from
        /// </summary>
        /// <param name="entity"></param>
        public void SetEntity(GameplayEntity entity)
        {
            // The entity is stored before Clear so that handlers and popups opened later act on
            // this entity. A null entity leaves the panel empty.
            _entity = entity;
            Clear();

            if (entity == null)
            {
                return;
            }

            // Lay out common properties
            BoxGroup flow = new BoxGroup(Screen, Orientation.Vertical, 5, Anchor.Start);
            AddChild(flow);

            // Starts empty and gets its text at the end of SetEntity, once the layout is built.
            Label nameLabel = new Label(Screen, "", Anchor.Center);
            flow.AddChild(nameLabel);

            // The getter turns a null Group into "", so such an entity shows "Group: ". The setter
            // runs when the text-entry popup is confirmed.
            Button groupButton = CreateEditButton("Group", 
                delegate { return entity.Group != null ? entity.Group : ""; },
                delegate(string t) { entity.Group = t; });
            flow.AddChild(groupButton);

            // Only Buildable entities get a faction selector.
            if (entity is Buildable)
            {
                // Player index
                List<Button> factionOptions = new List<Button>();
                // One button per faction key. The Tag keeps the player index as an int, and
                // OnFactionChanged reads it back.
                foreach (int playerIndex in _controller.Session.World.Factions.Keys)
                {
                    // Get player index name
                    string factionName = playerIndex.ToString();

                    Button button = new Button(Screen, factionName, null, Anchor.Center);
                    button.Tag = playerIndex;
                    factionOptions.Add(button);
                }
                // Index 0 is only a placeholder. The real selection is set just below, once the
                // buttons exist.
                RadioButtonSet factionSet = new RadioButtonSet(Screen, factionOptions, 0, false);
                factionSet.Style = GUIManager.Use.SimpleRadioButtonStyle;
                factionSet.ClickHandler = OnFactionChanged;

                flow.AddChild(factionSet);

                // Find and set current faction for set
                factionSet.SelectedButtonIndex = factionSet.Buttons.IndexOf(factionSet.Buttons.Where(x => (int)x.Tag == entity.PlayerIndex).First());
            }

            flow.AddChild(new Label(Screen, "Dialog", Anchor.Start));
            // The "Dialog" heading is always added, but the existing dialogs are listed only when
            // CanDisplayDialog is true.
            if (_entity.CanDisplayDialog)
            {
                // Add each dialog on the entity
                foreach (Dialog dialog in entity.DialogComponent.NPCDialog)
                {
                    // The button label joins the name, at most the first 32 characters of the
                    // text, and " - event" when an event is set. For example, name "Guard", a
                    // 50-character text and event "Open" give "Guard" + 32 characters + " - Open".
                    // The name and text have no separator between them.
                    string labelStr = "";
                    if (dialog.Name != null && dialog.Name != "")
                    {
                        labelStr += dialog.Name;
                    }
                    labelStr += dialog.DialogString.Substring(0, Math.Min(32, dialog.DialogString.Length));
                    if (dialog.OnCompleteEventName != null && dialog.OnCompleteEventName != "")
                    {
                        labelStr += " - " + dialog.OnCompleteEventName;
                    }

                    // The dialog object is handed to the button, and OnEditDialog(Button) reads it
                    // back through Tag.
                    Button button = new Button(Screen, GUIManager.Use.SimpleButtonStyle, labelStr, null, Anchor.Start, dialog.DialogString, dialog);

                    button.ClickHandler += OnEditDialog;
                    flow.AddChild(button);
                }
            }

            Button addDialogButton = new Button(Screen, GUIManager.Use.SimpleButtonStyle, "+Dialog", null, Anchor.Start);
            // Creates the DialogComponent on first use and registers it in World.EntityDialog. A
            // blank dialog with Speaker -1 is appended, and its editor opens at once. The list
            // redraws only after that popup's Done or Delete.
            addDialogButton.ClickHandler = delegate(Button b)
            {
                if (_entity.DialogComponent == null)
                {
                    _entity.DialogComponent = new DialogComponent(_entity);
                    _entity.World.EntityDialog.Add(_entity.DialogComponent);
                }

                Dialog dialog = new Dialog()
                {
                    DialogString = "",
                    NextDialog = "",
                    DialogType = DialogType.PersistentTalk,
                    DialogRead = false,
                    UseDisplayTimer = false,
                    Speaker = -1
                };
                _entity.DialogComponent.NPCDialog.Add(dialog);
                OnEditDialog(dialog);
            };
            flow.AddChild(addDialogButton);

            // Interaction range
            List<Button> options = new List<Button>();
            // Builds five range buttons, 0 through 4 inclusive, each tagged with its int value.
            for (int i = 0; i <= 4; i++)
            {
                string text = i.ToString();
                Button button = new Button(Screen, text, null, Anchor.Center);
                button.Tag = i;
                options.Add(button);
            }
            // Only show dialog range for those entities that actually have dialog properties
            if (_entity.DialogComponent != null)
            {
                // FindIndex gives -1 when the current range is outside 0..4, and Math.Max turns
                // that into 0. For example, a range of 7 preselects the "0" button without
                // changing the stored range.
                RadioButtonSet set = new RadioButtonSet(Screen, options, Math.Max(0, options.FindIndex(x => (int)x.Tag == _entity.DialogComponent.InteractionRange)), false);
                set.Style = GUIManager.Use.SimpleRadioButtonStyle;
                set.ClickHandler = OnRangeChanged;

                flow.AddChild(set);
            }

            // Lay out custom properties
            if (_entity is Structure)
            {
                LayoutForStructure(flow);
            }
            else if (_entity is Actor)
            {
                LayoutForActor();
            }
            else if (_entity is Mineral)
            {
                LayoutForMineral(flow);
            }

            // Shows the data display name followed by the entity id in parentheses.
            nameLabel.Text = string.Format("{0} ({1})", entity.GetData().DisplayName, entity.EntityId);
        }

        /// <summary>
        /// Resolves the dialog from the button's Tag. The `as` cast gives null when the Tag is not
        /// a Dialog.
        /// </summary>
        private void OnEditDialog(Button button)
        {
            OnEditDialog(button.Tag as Dialog);
        }

        /// <summary>
        /// Builds a fixed-position form, one row every 45 pixels starting at y = 20. Labels sit in
        /// the left 150 pixels and inputs start at x = 155. The text fields are copied into the
        /// dialog only on Done. The Type dropdown writes into the dialog as soon as it changes.
        /// </summary>
        private void OnEditDialog(Dialog dialog)
        {
            FullscreenPopup<EditorView> popup = new FullscreenPopup<EditorView>(_view, PaneStyle.Normal);
            popup.Texture = ArmadaData.TextureManager.SimpleTexture;
            popup.Color = Color.Black * 0.75f;
            popup.AnchoredRect = AnchoredRect.CreateCentered(800, 800);
            popup.DoClipping = true;
            popup.EnableScrolling = true;

            _view.PushPopup(popup);

            int y = 20;

            // Dialog Name
            Label label = new Label(popup.Screen, "Name", Anchor.End);
            label.AnchoredRect = AnchoredRect.CreateFixed(0, y, 150, 25);
            popup.AddChild(label);

            EditBox name = new EditBox(popup.Screen, dialog.Name);
            name.EnableScrolling = false;
            name.TextColor = Color.White;
            name.AnchoredRect = AnchoredRect.CreateTopAnchored(155, y, 5, 40);
            popup.AddChild(name);
            y += 45;

            // Dialog String
            label = new Label(popup.Screen, "Text", Anchor.End);
            label.AnchoredRect = AnchoredRect.CreateFixed(0, y, 150, 25);
            popup.AddChild(label);

            EditBox text = new EditBox(popup.Screen, dialog.DialogString);
            text.EnableScrolling = false;
            text.TextColor = Color.White;
            text.AnchoredRect = AnchoredRect.CreateTopAnchored(155, y, 5, 40);
            popup.AddChild(text);
            y += 45;

            // Next Dialog
            label = new Label(popup.Screen, "Next Dialog", Anchor.End);
            label.AnchoredRect = AnchoredRect.CreateFixed(0, y, 150, 25);
            popup.AddChild(label);

            // A null NextDialog is shown as empty. After Done it is stored as "".
            EditBox next = new EditBox(popup.Screen, dialog.NextDialog == null ? "" : dialog.NextDialog);
            next.EnableScrolling = false;
            next.TextColor = Color.White;
            next.AnchoredRect = AnchoredRect.CreateTopAnchored(155, y, 5, 40);
            popup.AddChild(next);
            y += 45;

            // Is response
            label = new Label(popup.Screen, "Is Response", Anchor.End);
            label.AnchoredRect = AnchoredRect.CreateFixed(0, y, 150, 25);
            popup.AddChild(label);

            CheckBox responseCheckbox = new CheckBox(popup.Screen, "");
            // Speaker -2 marks a response and shows as checked. Any other value shows unchecked,
            // and on Done becomes -1 unless the box is checked.
            responseCheckbox.CheckState = dialog.Speaker == -2 ? CheckBoxState.Checked : CheckBoxState.Unchecked;
            responseCheckbox.AnchoredRect = AnchoredRect.CreateTopAnchored(155, y, 5, 40);
            popup.AddChild(responseCheckbox);
            y += 45;

            // On Complete Event
            label = new Label(popup.Screen, "Event", Anchor.End);
            label.AnchoredRect = AnchoredRect.CreateFixed(0, y, 150, 25);
            popup.AddChild(label);

            EditBox onCompleteText = new EditBox(popup.Screen, dialog.OnCompleteEventName != null ? dialog.OnCompleteEventName : "");
            onCompleteText.EnableScrolling = false;
            onCompleteText.TextColor = Color.White;
            onCompleteText.AnchoredRect = AnchoredRect.CreateTopAnchored(155, y, 5, 40);
            popup.AddChild(onCompleteText);
            y += 45;

            // DialogType
            label = new Label(popup.Screen, "Type", Anchor.End);
            label.AnchoredRect = AnchoredRect.CreateFixed(0, y, 150, 25);
            popup.AddChild(label);

            // "Lock" carries the same PersistentTalk value as "Chatter". FindIndex returns the
            // first match, so a PersistentTalk dialog always opens with "Chatter" selected.
            List<DropDownItem> dialogTypeList = new List<DropDownItem>() 
            { new DropDownItem(Screen, "Quest", DialogType.PersistentQuest), 
              new DropDownItem(Screen, "Warp", DialogType.PersistentWarp), 
              new DropDownItem(Screen, "Chatter", DialogType.PersistentTalk),
              new DropDownItem(Screen, "Lock", DialogType.PersistentTalk),
            };
            DropDownBox typeList = new DropDownBox(popup.Screen, dialogTypeList, dialogTypeList.FindIndex(i => (DialogType)i.Tag == dialog.DialogType));
            typeList.AnchoredRect = AnchoredRect.CreateFixed(155, y, 300, 40);
            // The chosen type is written at once, separately from the other fields that wait for
            // Done.
            typeList.ChangeHandler = delegate(DropDownBox b)
            {
                dialog.DialogType = (DialogType)b.SelectedItem.Tag;
            };
            popup.AddChild(typeList);
            y += 45;

            // Apply
            Button apply = new Button(popup.Screen, "Done");
            apply.AnchoredRect = AnchoredRect.CreateFixed(205, y, 200, 40);
            apply.ClickHandler = delegate(Button b)
            {
                // Empty edit boxes store "" rather than null in every copied field.
                dialog.DialogString = text.Text;
                dialog.NextDialog = next.Text;
                dialog.Name = name.Text;
                dialog.OnCompleteEventName = onCompleteText.Text;
                dialog.Speaker = responseCheckbox.CheckState == CheckBoxState.Checked ? -2 : -1;

                // The popup is closed before SetEntity rebuilds the panel, so the rebuilt list
                // shows the new label text.
                popup.Close();

                // Rebuild UI
                SetEntity(_entity);
            };
            popup.AddChild(apply);

            // Delete
            Button delete = new Button(popup.Screen, "Delete");
            delete.AnchoredRect = AnchoredRect.CreateFixed(410, y, 100, 40);
            delete.ClickHandler = delegate(Button deleteButton)
            {
                // Removing the last dialog also unregisters the component from the world and nulls
                // it. After the rebuild the range selector disappears, and the next "+Dialog"
                // creates a fresh component.
                _entity.DialogComponent.NPCDialog.Remove(dialog);

                // Clear component if none remaining
                if (_entity.DialogComponent.NPCDialog.Count == 0)
                {
                    _entity.World.EntityDialog.Remove(_entity.DialogComponent);
                    _entity.DialogComponent = null;
                }


                popup.Close();

                // Rebuild UI
                SetEntity(_entity);
            };
            popup.AddChild(delete);
        }

        /// <summary>
        /// Generic reflection editor for any object. It lists public instance properties, then
        /// public fields, skipping names in ignoreFields and members marked XmlIgnore. Each row is
        /// 30 pixels below the previous one, under the button row. Save applies every collected
        /// setter, Cancel discards the edits, and Delete calls onDeleteFunc; Save and Delete then
        /// rebuild the inspector.
        /// </summary>
        private void EditFields(object o, List<string> ignoreFields, Action onDeleteFunc)
        {
            if (o == null)
            {
                return;
            }

            // Filled by the loops below, after the Save closure has captured it. By the time Save
            // can be clicked, the list holds one entry per listed member.
            List<WidgetValueSetter> setters = new List<WidgetValueSetter>();

            FullscreenPopup<EditorView> popup = new FullscreenPopup<EditorView>(_view, PaneStyle.Normal);
            popup.Texture = ArmadaData.TextureManager.SimpleTexture;
            popup.Color = Color.Gray * 0.75f;
            popup.AnchoredRect = AnchoredRect.CreateCentered(800, 800);
            popup.DoClipping = true;
            popup.EnableScrolling = true;

            _view.PushPopup(popup);

            int y = 20;

            // Apply
            Button apply = new Button(popup.Screen, "Save");
            apply.AnchoredRect = AnchoredRect.CreateFixed(105, y, 200, 40);
            apply.ClickHandler = delegate(Button b)
            {
                // The popup closes first. The setters then read from widgets that are still held
                // by their closures.
                popup.Close();

                // Set values
                foreach (WidgetValueSetter setter in setters)
                    if (setter != null) setter();

                // Rebuild UI
                SetEntity(_entity);
            };
            popup.AddChild(apply);

            // Cancel
            Button cancel = new Button(popup.Screen, "Cancel");
            cancel.AnchoredRect = AnchoredRect.CreateFixed(310, y, 200, 40);
            cancel.ClickHandler = delegate(Button b)
            {
                popup.Close();
            };
            popup.AddChild(cancel);

            // Delete
            Button delete = new Button(popup.Screen, "Delete");
            delete.AnchoredRect = AnchoredRect.CreateFixed(515, y, 100, 40);
            delete.ClickHandler = delegate(Button deleteButton)
            {
                onDeleteFunc();

                popup.Close();

                // Rebuild UI
                SetEntity(_entity);
            };
            popup.AddChild(delete);

            // Write
            y += 45;

            // Public getters/setters
            foreach (PropertyInfo prop in o.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                // ignoreFields may be null, meaning nothing is skipped by name.
                if (ignoreFields != null && ignoreFields.Contains(prop.Name))
                    continue;

                if (prop.GetCustomAttributes(false).Any(a => a is XmlIgnoreAttribute))
                    continue;

                // The value is read once when the popup opens. Save writes every handled member
                // back, including those left unchanged.
                object value = prop.GetValue(o, null);
                WidgetValueSetter setter = CreateEditField(popup, y, prop.Name, prop.PropertyType, value, delegate(object v) { prop.SetValue(o, v, null); });
                setters.Add(setter);
                y += 30;
            }

            // Public fields
            foreach (FieldInfo f in o.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                if (ignoreFields != null && ignoreFields.Contains(f.Name))
                    continue;

                if (f.GetCustomAttributes(false).Any(a => a is XmlIgnoreAttribute))
                    continue;

                object value = f.GetValue(o);

                WidgetValueSetter setter = CreateEditField(popup, y, f.Name, f.FieldType, value, delegate(object v) { f.SetValue(o, v); });
                setters.Add(setter);
                y += 30;
            }
        }

        /// <summary>
        /// Returns null for any type not handled here, yet still adds the name label; the caller
        /// keeps that null in its setter list and skips it on Save.
        /// </summary>
        private WidgetValueSetter CreateEditField(Panel popup, int y, string name, Type type, object value, Action<object> setter)
        {
            WidgetValueSetter result = null;

            Label nameLabel = new Label(popup.Screen, name, Anchor.End);
            nameLabel.AnchoredRect = AnchoredRect.CreateFixed(0, y, 200, 25);
            popup.AddChild(nameLabel);

            // A null string is shown as an empty box and saved as "".
            if (type == typeof(string))
            {
                string stringValue = value as string;
                EditBox valueEdit = new EditBox(popup.Screen, stringValue != null ? stringValue : "");
                valueEdit.EnableScrolling = false;
                valueEdit.TextColor = Color.White;
                valueEdit.AnchoredRect = AnchoredRect.CreateFixed(205, y, 300, 25);
                popup.AddChild(valueEdit);

                result = delegate()
                {
                    setter(valueEdit.Text);
                };
            }
            else if (type == typeof(int) || type == typeof(float) || type == typeof(FInt))
            {
                EditBox valueEdit = new EditBox(popup.Screen, (value == null) ? "" : value.ToString());
                valueEdit.EnableScrolling = false;
                valueEdit.TextColor = Color.White;
                valueEdit.AnchoredRect = AnchoredRect.CreateFixed(205, y, 300, 25);
                popup.AddChild(valueEdit);

                result = delegate()
                {
                    setter(Convert.ChangeType(valueEdit.Text, type));
                };
            }
            else if (type == typeof(bool))
            {
                List<DropDownItem> items = new List<DropDownItem>() { new DropDownItem(Screen, "true", true), new DropDownItem(Screen, "false", false) };
                // "true" is item 0 and "false" is item 1. The current value is unboxed as bool, so
                // it must be a non-null bool.
                DropDownBox dropDown = new DropDownBox(popup.Screen, items, (bool)value ? 0 : 1);
                dropDown.AnchoredRect = AnchoredRect.CreateFixed(205, y, 300, 25);
                popup.AddChild(dropDown);

                result = delegate()
                {
                    setter(Convert.ChangeType(dropDown.SelectedItem.Tag, type));
                };
            }
            else if (type.BaseType.Name == "Enum")
            {
                List<DropDownItem> items = new List<DropDownItem>();
                int index = 0;
                foreach (object enumValue in Enum.GetValues(type))
                {
                    items.Add(new DropDownItem(Screen, enumValue.ToString(), enumValue));
                }

                // Items are sorted by display text, so the order is alphabetical rather than
                // declaration order. The current value's index is looked up after sorting, and a
                // value not in the list gives -1.
                items.Sort(delegate(DropDownItem a, DropDownItem b) { return a.Text.CompareTo(b.Text); });
                DropDownItem item = items.Find(e => e.Tag.Equals(value));
                index = items.IndexOf(item);

                DropDownBox dropDown = new DropDownBox(popup.Screen, items, index);
                dropDown.AnchoredRect = AnchoredRect.CreateFixed(205, y, 300, 25);
                popup.AddChild(dropDown);

                result = delegate()
                {
                    setter(Convert.ChangeType(dropDown.SelectedItem.Tag, type));
                };
            }

            return result;
        }

        // Dynamic Layout for structure update-in-place

        private void LayoutForStructure(BoxGroup parent)
        {
            // Each row below appears only when the structure's data enables it.
            Structure structure = _entity as Structure;

            // Build progress
            if (structure.GetData().BuildTime > 0)
            {
                Label buildProgressLabel = new Label(Screen, "Starting Build Progress: ", Anchor.Center);
                parent.AddChild(buildProgressLabel);

                Slider progressSlider = new Slider(Screen, 0, (int)structure.GetData().BuildTime, (int)structure.BuildProgress);
                progressSlider.ChangeHandler = OnBuildProgressChanged;
                progressSlider.AnchoredRect = AnchoredRect.CreateCentered(500, 20);
                parent.AddChild(progressSlider);
            }

            // Production progress
            ArmadaData.BehaviorDataProduction behavior = structure.GetData().GetBehavior<ArmadaData.BehaviorDataProduction>();
            // Needs both a production behavior in the data and a positive ProductionTime. The
            // slider shows the current progress of the Production behavior.
            if (behavior != null && structure.GetData().ProductionTime > 0)
            {
                Label prodProgressLabel = new Label(Screen, "Starting Production Progress: ", Anchor.Center);
                parent.AddChild(prodProgressLabel);

                Slider progressSlider = new Slider(Screen, 0, (int)structure.GetData().ProductionTime, (int)structure.GetBehavior<Armada.Behaviors.Production>().ProductionProgress);
                progressSlider.AnchoredRect = AnchoredRect.CreateCentered(500, 20);
                parent.AddChild(progressSlider);
            }
            
            // Signpost
            if (structure.GetData().Signpost)
            {
                // The signpost message is kept in step with every insertion and removal through
                // the two handlers below.
                TextArea messageEdit = new TextArea(Screen, structure.Message);
                messageEdit.AnchoredRect = AnchoredRect.CreateCentered(500, 80);
                messageEdit.TextInsertedHandler = OnSignpostTextInserted;
                messageEdit.TextRemovedHandler = OnSignpostTextRemoved;
                parent.AddChild(messageEdit);
            }
        }

        private void OnBuildProgressChanged(int value)
        {
            Structure structure = _entity as Structure;
            // The slider's int is converted to FInt, so build progress set here is always a whole
            // number.
            structure.BuildProgress = (FInt)value;
        }

        private bool OnSignpostTextInserted(TextArea area, int indx, string str)
        {
            Structure structure = _entity as Structure;
            // The handler receives the text before the edit, so the new message is rebuilt by
            // inserting str at indx. Returning true lets the edit go through.
            structure.Message = area.Text.Insert(indx, str);
            return true;
        }

        private bool OnSignpostTextRemoved(TextArea area, int startIndex, int endIndex)
        {
            Structure structure = _entity as Structure;
            // endIndex is exclusive. For example, start 2 and end 5 remove three characters.
            structure.Message = area.Text.Remove(startIndex, endIndex - startIndex);
            return true;
        }

        private void LayoutForActor()
        {
            Actor actor = _entity as Actor;
            
            // At the moment nothing custom to actors that isn't part of the common widget layout at the top.
        }

        private void LayoutForMineral(BoxGroup parent)
        {
            Mineral mineral = _entity as Mineral;
            
            Label mineralsLabel = new Label(Screen, "Starting minerals: ", Anchor.Center);
            parent.AddChild(mineralsLabel);

            // Shows the current mineral count. The handlers below keep the count in step with the
            // text.
            TextArea mineralsEdit = new TextArea(Screen, mineral.Minerals.ToString());
            mineralsEdit.EnableScrolling = false;
            mineralsEdit.TextInsertedHandler = OnMineralTextInserted;
            mineralsEdit.TextRemovedHandler = OnMineralTextRemoved;
            mineralsEdit.AnchoredRect = AnchoredRect.CreateCentered(200, 60);            
            parent.AddChild(mineralsEdit);
        }

        private bool OnMineralTextInserted(TextArea ta, int caret, string str)
        {
            // The candidate text is built first and must parse as an int. For example, typing "a"
            // after "12" gives "12a", which fails, so false is returned and the minerals stay
            // unchanged.
            string text = ta.Text.Insert(caret, str);
            int temp;

            if (!int.TryParse(text, out temp))
                return false;

            Mineral mineral = _entity as Mineral;
            mineral.Minerals = (FInt)temp;

            return true;
        }

        private bool OnMineralTextRemoved(TextArea ta, int start, int end)
        {
            // Deleting the last digit leaves "", which does not parse, so false is returned and
            // the count is kept.
            string text = ta.Text.Remove(start, end - start);
            int temp;

            if (!int.TryParse(text, out temp))
                return false;

            Mineral mineral = _entity as Mineral;
            mineral.Minerals = (FInt)temp;

            return true;
        }

        /// <summary>
        /// The button reads "label: value". getTextFunc is called when the button is built and
        /// again on each click, so the popup is prefilled with the current value.
        /// </summary>
        private Button CreateEditButton(string label, GetButtonText getTextFunc, System.Action<string> onChange)
        {
            Button button = new Button(Screen, GUIManager.Use.SimpleButtonStyle, label + ": " + getTextFunc(), null, Anchor.Start);

            button.ClickHandler = delegate (Button b)
            {
                // The 800 by 400 entry popup is centred. For example, on a 1920-wide screen its
                // left edge is (1920 - 800) / 2 = 560.
                int width = 800;
                int height = 400;

                ScreenTextEntry popup = new ScreenTextEntry(
                    _view,
                    label,
                    new Rectangle((Screen.Width - width) / 2, (Screen.Height - height) / 2, width, height),
                    new Point2((Screen.Width - width) / 2, (Screen.Height - height) / 2),
                    delegate (string t)
                    {
                        // On confirm, the value is written through onChange and the button text is
                        // refreshed in place, without rebuilding the panel.
                        onChange(t);
                        button.Text = label + ": " + t;
                    },
                    null,
                    PaneStyle.Normal,
                    getTextFunc(),
                    null);

                _view.Push(popup);
            };

            return button;
        }

        private bool OnGroupNameTextAdded(TextArea ta, int caret, string str)
        {
            // A lone newline is rejected, so the group name stays on one line.
            if (str == "\n")
                return false;

            _entity.Group = ta.Text.Insert(caret, str);
            return true;
        }

        private bool OnGroupNameTextRemoved(TextArea ta, int startIndex, int endIndex)
        {
            _entity.Group = ta.Text.Remove(startIndex, endIndex - startIndex);
            return true;
        }

        private void OnFactionChanged(RadioButtonSet set, int index)
        {
            // The chosen button's Tag holds the player index set when the faction buttons were
            // built.
            _entity.SetPlayerIndex((int)set.Buttons[index].Tag);
        }

        private void OnRangeChanged(RadioButtonSet set, int index)
        {
            // The Tag is the range value 0..4. This handler is attached only while a
            // DialogComponent exists.
            _entity.DialogComponent.InteractionRange = (int)set.Buttons[index].Tag;
        }

        private void OnGroupTextAdded(EditBox area, int index, string added)
        {
            _entity.Group = area.Text.Insert(index, added);
        }

        private void OnGroupTextRemoved(EditBox area, int startIndex, int endIndex)
        {
            // Out-of-range removals, where the end is before the start or past the text length,
            // are ignored and leave Group unchanged.
            if (endIndex < startIndex || endIndex > area.Text.Length)
                return;

            _entity.Group = area.Text.Remove(startIndex, endIndex - startIndex);
        }

        private void OnWaitToSpawnChanged(CheckBox box, CheckBoxState state)
        {
            _entity.WaitToSpawn = state == CheckBoxState.Checked;
        }

        private void OnInvincibleChanged(CheckBox box, CheckBoxState state)
        {
            // ShowHud is derived from the new Invincible value, so an invincible entity never
            // keeps its hud from this handler.
            _entity.Invincible = state == CheckBoxState.Checked;

            // Hide the hud for invincoble entities.
            _entity.ShowHud = !_entity.Invincible;
        }

        private void OnBlindChanged(CheckBox box, CheckBoxState state)
        {
            Buildable buildable = _entity as Buildable;
            // Checked sets the visibility range to -1. Unchecking restores the range from the
            // entity's data, not the value it had before.
            buildable.VisibilityRange = state == CheckBoxState.Checked ? -1 : buildable.GetData().VisibilityRange;
        }

        private void OnIgnoreRallyChanged(CheckBox box, CheckBoxState state)
        {
            Buildable buildable = _entity as Buildable;
            buildable.IgnoreRally = state == CheckBoxState.Checked;
        }

        private void OnShowHudChanged(CheckBox box, CheckBoxState state)
        {
            _entity.ShowHud = state == CheckBoxState.Checked;
        }

        /// <summary>
        /// Supplies a button's current text each time it is needed, so the text follows later
        /// edits.
        /// </summary>
        private delegate string GetButtonText();
        /// <summary>
        /// Closure with no arguments that writes one captured widget's value into its member. A
        /// list of these is run on Save.
        /// </summary>
        private delegate void WidgetValueSetter();

        /// <summary>
        /// Gives access to the session's world, whose faction keys fill the faction selector.
        /// </summary>
        private EditorController _controller;

        /// <summary>
        /// Host for the popups: the fullscreen editors are pushed with PushPopup and the text entry
        /// with Push.
        /// </summary>
        private EditorView _view;

        /// <summary>
        /// The entity being shown, replaced on each SetEntity and null when nothing is selected.
        /// Handlers that cast it to Structure, Mineral or Buildable rely on being attached only for
        /// that type.
        /// </summary>
        private GameplayEntity _entity;
    }
}
