/*
 * Builds a vertical list of mission objective categories from a Script: primary objectives, heroic
 * (secondary) objectives and rules. Each category has a header and a row per item. The constructor
 * resolves the script, then calls CreateCategory for each non-empty list, adding each returned
 * height to a running y offset so every category sits below the previous one. If the session has a
 * mission hint, a button is placed at the final offset; pressing it hides the button and builds
 * one more category there holding the hint text. Each WidgetObjectiveItem re-reads its title every
 * frame, and objective items also restyle themselves when their state becomes completed or failed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Glide;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using NuclearWinter.UI;
using ArmadaData;
using ArmadaDebug;

namespace Armada
{
    /// <summary>
    /// Lists the objectives for the current mission.
    /// </summary>
    public class WidgetObjective : AnimatedGroup
    {
        /// <summary>
        /// A single objective with an icon to indicate if it's heroic.
        /// </summary>
        private class WidgetObjectiveItem : AnimatedGroup
        {
            /// <summary>
            /// The image for this objective item depends on its type.
            /// </summary>
            public enum PogType
            {
                Primary,
                Secondary,
                Timer,
                Pip,
                None,
            }

            /// <summary>
            /// The constructor's object argument is cast with 'as' into each of these three fields.
            /// Anything that is not an Objective, Rule or string leaves all three null, and
            /// GetTitle then gives an empty title.
            /// </summary>
            private Script.Objective _objective;
            private Script.Rule _rule;
            private string _hint;   // A simple string that serves as a hint, displayed as any other objective.
            private ArmadaImage _star;
            private Label _label;
            /// <summary>
            /// The same flag is read both in GetTitle and in Update, so the label keeps showing the
            /// same kind of title after it is built.
            /// </summary>
            private bool _showProgress;     // if false, show the requirement's regular title.
            private PogType _pogType;

            public WidgetObjectiveItem(Screen screen, object objective, bool showProgress, bool isComplete, PogType pogType, int width) : base(screen)
            {
                _objective = objective as Script.Objective;
                _rule = objective as Script.Rule;
                _hint = objective as string;
                _showProgress = showProgress;
                _pogType = pogType;

                _label        = new Label(Screen, GetTitle(), Anchor.Start);
                _label.Font   = Screen.Style.Fonts[(int)FontManager.GameFont.SnowstormRegular22];
                _label.WrapText = true;
                // Objective and rule rows use the menu text color, while hint text and untyped
                // items are drawn in gray dimmed to 75%.
                _label.Color  = _label.BaseColor = (_objective != null || _rule != null) ? GUIManager.MenuTextColor : GUIManager.GrayLabelColor * 0.75f;
                _label.Padding = new Box(0, 30, 0, 30);
                // Lays the label out at the item width before it is added, so its text wraps
                // against that width.
                _label.DoLayout(new Rectangle(5, 0, width, 500));
                AddChild(_label);

                // Primary and Secondary rows pick the same textures: objective_main when the
                // category is complete, objective_heroic_1 otherwise. The icon is drawn at a
                // quarter of its texture size and pulled up and left by (-17, -14); for example, a
                // 128x128 texture becomes a 32x32 icon. Pip rows use their image at full size, and
                // None rows get no icon.
                if (_pogType == PogType.Primary)
                {
                    if (isComplete)
                    {
                        _star = new ArmadaImage(Screen, new DataTexture("atlas", "ui", "objective_main"), true);
                    }
                    else
                    {
                        _star = new ArmadaImage(Screen, new DataTexture("atlas", "ui", "objective_heroic_1"), true);
                    }
                    _star.AnchoredRect = AnchoredRect.CreateTopLeftAnchored(-17, -14, _star.ContentWidth / 4, _star.ContentHeight / 4);
                    AddChild(_star);
                }
                else if (_pogType == PogType.Secondary)
                {
                    if (isComplete)
                    {
                        _star = new ArmadaImage(Screen, new DataTexture("atlas", "ui", "objective_main"), true);
                    }
                    else
                    {
                        _star = new ArmadaImage(Screen, new DataTexture("atlas", "ui", "objective_heroic_1"), true);
                    }
                    _star.AnchoredRect = AnchoredRect.CreateTopLeftAnchored(-17, -14, _star.ContentWidth / 4, _star.ContentHeight / 4);
                    AddChild(_star);
                }
                else if (_pogType == PogType.Pip)
                {
                    _star = new ArmadaImage(Screen, "ui/menus/armyselection_pip", false);
                    _star.AnchoredRect = AnchoredRect.CreateTopLeftAnchored(10, 3, _star.ContentWidth, _star.ContentHeight);
                    AddChild(_star);
                }
            }

            /// <summary>
            /// Checks the fields in the order objective, rule, hint, so the first non-null one
            /// supplies the text.
            /// </summary>
            private string GetTitle()
            {
                if (_objective != null)
                {
                    return _showProgress ? _objective.ProgressTitle : _objective.Title;
                }
                else if (_rule != null)
                {
                    return _showProgress ? _rule.ProgressTitle : _rule.Title;
                }
                else if (_hint != null)
                {
                    return _hint;
                }
                else
                {
                    return "";
                }
            }

            protected internal override void UpdateContentSize()
            {
                base.UpdateContentSize();
                // The row height is the wrapped label height plus 10 px of spacing. CreateCategory
                // adds this value to stack the rows.
                ContentHeight = _label.ContentHeight + 10;
            }

            /// <summary>
            /// Polls the underlying objective or rule each frame, because progress titles can
            /// change while the widget is open. The label is only reassigned when the text actually
            /// differs.
            /// </summary>
            public override void Update(float elapsedTime)
            {
                base.Update(elapsedTime);
                if (_objective != null)
                {
                    var newText = _showProgress ? _objective.ProgressTitle : _objective.Title;
                    if (newText != _label.Text)
                    {
                        _label.Text = newText;
                    }

                    // Only the Completed and Failed states change the look; any other state keeps
                    // whatever icon and color are already set. A failed objective gets the
                    // objective_heroic_2 icon and gray text at 50%.
                    if (_objective.State == Script.ObjectiveState.Completed)
                    {
                        _star.DataTex = new DataTexture("atlas", "ui", "objective_main");
                        _label.Color = _label.BaseColor = GUIManager.MenuTextColor;
                    }
                    else if (_objective.State == Script.ObjectiveState.Failed)
                    {
                        _star.DataTex = new DataTexture("atlas", "ui", "objective_heroic_2");
                        _label.Color = _label.BaseColor = GUIManager.GrayLabelColor * 0.5f;
                    }
                }
                else if (_rule != null)
                {
                    var newText = _showProgress ? _rule.ProgressTitle : _rule.Title;
                    if (newText != _label.Text)
                    {
                        _label.Text = newText;
                    }
                }
            }
        }

        private SessionDescription _sessionDescription;

        /// <summary>
        /// Created only when the session has a mission hint; ShowMissionHint hides it once it is
        /// pressed.
        /// </summary>
        private ButtonHint _missionHintButton;          // full-width button to show the hint.

        /// <summary>
        /// Constructor for the objective widget.
        /// </summary>
        /// <param name="screen"></param>
        /// <param name="sessionDescription"></param>
        /// <param name="showProgress">If true, show progress next to objectives. Otherwise, display the plain objective.</param>
        public WidgetObjective(Screen screen, SessionDescription sessionDescription, bool showProgress, bool isPrimaryComplete, bool isSecondaryComplete, Script script = null) : base(screen)
        {
            _sessionDescription = sessionDescription;

            if (script == null)
            {
                // create script instance since one wasn't provided in the constructor
                Assembly asm             = Assembly.GetExecutingAssembly();
                // GetType is called with throwOnError and ignoreCase both true, so an unknown
                // script name throws instead of returning null, and letter case does not matter.
                // The 'as' cast leaves script null if the type found is not a Script.
                Type     type            = asm.GetType("armada.scripts." + sessionDescription.Script, true, true);
                script                   = Activator.CreateInstance(type) as Script;
            }

            // Running top offset for the next category. Each CreateCategory call returns that
            // category's height plus 65 px of gap.
            int objectivesMaxY = 0;
            DebugTools.Assert(script != null, "'script' was not provided and could not be created with Activator.CreateInsance.");

            AnimatedGroup group;
            // Empty lists are skipped entirely, so no header is drawn for them. The typed lists
            // are copied into List<object> because CreateCategory takes mixed item types.
            if (script.ObjectivesPrimary.Count > 0)
            {
                objectivesMaxY += CreateCategory(Localization.Get(ArmadaData.LocString.HUD_Objective), script.ObjectivesPrimary.Cast<object>().ToList(), objectivesMaxY, showProgress, isPrimaryComplete, WidgetObjectiveItem.PogType.Primary, out group);
            }
            if (script.ObjectivesSecondary.Count > 0)
            {
                objectivesMaxY += CreateCategory(Localization.Get(ArmadaData.LocString.HUD_Heroic), script.ObjectivesSecondary.Cast<object>().ToList(), objectivesMaxY, showProgress, isSecondaryComplete, WidgetObjectiveItem.PogType.Secondary, out group);
            }
            if (script.Rules.Count > 0)
            {
                // Rules are never shown as complete; each rule gets a pip icon.
                objectivesMaxY += CreateCategory(Localization.Get(ArmadaData.LocString.HUD_Rules), script.Rules.Cast<object>().ToList(), objectivesMaxY, showProgress, false, WidgetObjectiveItem.PogType.Pip, out group);
            }
            if (_sessionDescription.MissionHint != null)
            {
                // note: getting these keys here means that they might not match any custom bindings...
                if (!OptionsData.Active.Bindings.Gamepad.TryGetValue(Bindings.GameActions.ShowMissionHint, out Buttons button))
                {
                    button = Buttons.Y;
                }
                if (!OptionsData.Active.Bindings.Keyboard.TryGetValue(Bindings.GameActions.ShowMissionHint, out Keys key))
                {
                    key = Keys.Tab;
                }

                // The lambda captures the objectivesMaxY variable itself. Because nothing changes
                // that variable after the button is placed, the hint category appears exactly
                // where the button was.
                ButtonHint hintButton = new ButtonHint(Screen, button, Localization.Get(ArmadaData.LocString.HUD_MissionHint), GUIManager.ButtonHintTextColor, AudioManager.ButtonStyle.None, (btn,idx) =>
                {
                    ShowMissionHint(objectivesMaxY);
                });
                _missionHintButton = (ButtonHint)AddButtonHint(hintButton, Anchor.Start, AnchoredRect.CreateTopAnchored(0, objectivesMaxY, 0, 20), Orientation.Horizontal);
                hintButton.SetAltKey(key);
            }

            // The width is fixed at 300, the same width every category and row uses.
            ContentHeight = objectivesMaxY;
            ContentWidth = 300;
        }

        /// <summary>
        /// Player pressed the show button for the hint. Hide the button and show the hint as its own category.
        /// </summary>
        /// <param name="yPos"></param>
        private void ShowMissionHint(int yPos)
        {
            // Hiding the button here stops the hint category from being created a second time from
            // the same button.
            _missionHintButton.Visible = false;
            Singleton<AudioManager>.Use.PlayCue("event:/ui/menu_hint_reveal");
            // The hint is localized and passed as a single string item. It therefore gets no icon
            // and the dimmed hint color, and progress display is off.
            CreateCategory(Localization.Get(ArmadaData.LocString.HUD_MissionHintCaps), new List<object>() { Localization.Get(_sessionDescription.MissionHint) }, yPos, false, false, WidgetObjectiveItem.PogType.None, out AnimatedGroup group);
            // Starts the new group fully transparent, then fades it in over half a second.
            group.Opacity = 0;
            group.FadeIn(0, 0.5f, 0);
        }

        /// <summary>
        /// Builds one category group at startingY inside this widget. The group holds a header with
        /// a dark backing strip, the item rows starting 50 px below the header, and a scaled
        /// background behind everything. It returns the total vertical space the category uses.
        /// </summary>
        private int CreateCategory(string title, List<object> items, int startingY, bool showProgress, bool isComplete, WidgetObjectiveItem.PogType pogType, out AnimatedGroup group)
        {
            int categoryHeight = 0;
            group = new AnimatedGroup(Screen);

            ArmadaImage categoryBlackBg = new ArmadaImage(Screen, new DataTexture("atlas", "ui", "blackbg_buttontip"), true);
            group.AddChild(categoryBlackBg);

            ArmadaImage categoryBg = new ArmadaImage(Screen, "ui/menus/buttonbg1_small", true);
            group.AddChild(categoryBg);

            Label categoryTitle  = new Label(Screen, title, Anchor.Start);
            categoryTitle.Font   = Screen.Style.Fonts[(int)FontManager.GameFont.SnowstormBold38];
            categoryTitle.Color  = categoryTitle.BaseColor = GUIManager.ButtonHoverLightColor;
            categoryTitle.Padding = new Box(10, 30, 10, 30);
            categoryTitle.AnchoredRect = AnchoredRect.CreateTopLeftAnchored(0, categoryHeight, 600, 30);
            group.AddChild(categoryTitle);
            // The dark strip is sized after the title so it matches the title's measured width. It
            // sits 5 px above the title and is 45 px tall.
            categoryBlackBg.AnchoredRect = AnchoredRect.CreateTopLeftAnchored(10, categoryHeight - 5, categoryTitle.ContentWidth, 45);

            foreach (var item in items)
            {
                var newItem            = new WidgetObjectiveItem(Screen, item, showProgress, isComplete, pogType, 300);
                // Each row is placed below the rows already added, offset 50 px so it clears the
                // header. categoryHeight then grows by the row's content height.
                newItem.AnchoredRect   = AnchoredRect.CreateTopLeftAnchored(0, categoryHeight + 50, 300, 500);
                group.AddChild(newItem);
                categoryHeight += newItem.ContentHeight;
            }
            // The background is stretched to 1.3 times (rows + 30) and shifted up by 18% of that
            // amount from y 35. For example, rows totalling 100 px give 130, so the top is 35 - 23
            // = 12 and the height is 169.
            categoryBg.AnchoredRect = AnchoredRect.CreateTopLeftAnchored(0, 35 - (int)((categoryHeight + 30) * 0.18f), 300, (int)((categoryHeight + 30) * 1.3f));

            group.AnchoredRect = AnchoredRect.CreateTopLeftAnchored(0, startingY, 300, categoryHeight);
            AddChild(group);
            // The group height equals the summed row height, so the caller advances by that amount
            // plus 65 px, which covers the header and the gap.
            return group.AnchoredRect.Height + 65;
        }
    }
}
