/*
 * Provides an abstract base for options pages: a wood panel that slides in, a title, and a
 * vertical stack of rows built by the Create*Row helpers. Subclasses fill the stack and supply
 * RestoreDefaults. Back always saves options, and it asks for confirmation first when
 * RequiresRestart is set. Reset asks a yes/no question before restoring defaults. The one-argument
 * constructor only picks the background texture and builds no widgets, so it leaves Contents and
 * BoxContents unset.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using NuclearWinter.UI;
using NuclearWinter;
using ArmadaData;
using Steamworks;

namespace Armada
{
    public abstract class ScreenOptions : FullscreenPopup<ArmadaMenuManager>
    {
        // ===============================================================================================================
        // Class-Members
        // ===============================================================================================================
        public const int COLUMNS = 2;
        public const int ROWS = 11;
        public const int SPACING = 0;
        public const int LABEL_WIDTH = 125;

        protected DataTexture _backgroundTex;

        /// <summary>
        /// Subclasses set this when a changed option needs a restart. Back then shows a prompt
        /// before closing.
        /// </summary>
        protected bool RequiresRestart = false;
        protected AnimatedGroup Contents;
        protected BoxGroup BoxContents;

        // ===============================================================================================================
        // Constructors
        // ===============================================================================================================
        public ScreenOptions(ArmadaMenuManager menu) : base(menu, PaneStyle.Fast)
        {
            _backgroundTex = new DataTexture("ui/menus/custommatch_woodbg_med");
        }

        public ScreenOptions(ArmadaMenuManager menu, string title, DataTexture backgroundTex = null) : base(menu, PaneStyle.Fast)
        {
            if (backgroundTex == null)
            {
                _backgroundTex = new DataTexture("ui/menus/custommatch_woodbg_med");
            }
            else
            {
                _backgroundTex = backgroundTex;
            }

            Contents = new AnimatedGroup(Screen);
            // Made 100 pixels taller than the background, starting fully above the screen.
            Contents.AnchoredRect = AnchoredRect.CreateFixed(new Rectangle((Screen.Width - _backgroundTex.Width) / 2, -_backgroundTex.Height, _backgroundTex.Width, _backgroundTex.Height + 100));
            AddChild(Contents);

            BoxContents = new BoxGroup(Screen, Orientation.Vertical, SPACING, Anchor.Center);
            // Row stack inset 40 pixels on every side of the panel. Rows appear in the order they
            // are added.
            BoxContents.AnchoredRect = AnchoredRect.CreateFull(40);

            SetTitle(title);

            Contents.AddChild(new ArmadaImage(Screen, _backgroundTex.FilePath, true));
            Contents.AddButtonHint(new ButtonHint(Screen, Buttons.B, Localization.Get(LocString.MM_Back), GUIManager.ButtonHintTextColor, AudioManager.ButtonStyle.Back, Back), Anchor.Start, orientation: Orientation.Horizontal);
            Contents.AddButtonHint(new ButtonHint(Screen, Buttons.X, Localization.Get(LocString.MM_OptionsRestoreDefaultsHint), GUIManager.ButtonHintTextColor, AudioManager.ButtonStyle.Normal, Reset), Anchor.Start, orientation: Orientation.Horizontal);

            Contents.AddChild(BoxContents);
        }

        /// <summary>
        /// B closes an open dropdown instead of leaving the screen. Focus moves to the popup and
        /// then back to the dropdown, and the press is consumed.
        /// </summary>
        protected internal override bool OnPadButtonPressed(Buttons _button, int gamepadIndex)
        {
            if (_button == Buttons.B)
            {
                foreach (Widget widget in BoxContents.mlChildren)
                {
                    var g = widget as Group;
                    if (g != null)
                    {
                        // Only the first child of each row is checked. That child is the widget
                        // for rows from CreateWidgetRow, but the label for rows from
                        // CreateLabelAndWidgetRow.
                        var child = g.GetChild(0);
                        var dds = child as DropDownBox;
                        if (dds != null && dds.IsOpen && dds.HasFocus)
                        {
                            Screen.Focus(this, gamepadIndex);
                            Screen.Focus(dds, -1);
                            return true;
                        }
                    }
                }
            }
            return base.OnPadButtonPressed(_button, gamepadIndex);
        }

        public abstract void RestoreDefaults();

        // ===============================================================================================================
        // Non-Public Methods
        // ===============================================================================================================
        public void CreateLabelAndWidgetRow(string labelText, Widget widget)
        {
            // Builds a 50-pixel row with the label in the left LABEL_WIDTH pixels and the widget
            // filling the rest.
            Group group = new Group(Screen);
            group.AnchoredRect = AnchoredRect.CreateTopAnchored(0, 0, 0, 50);
            Label label = new Label(Screen, labelText, Anchor.Center);
            label.AnchoredRect = AnchoredRect.CreateLeftAnchored(0, 0, 0, LABEL_WIDTH);
            widget.AnchoredRect = AnchoredRect.CreateFull(LABEL_WIDTH, 0, 0, 0);
            group.AddChild(label);
            group.AddChild(widget);
            BoxContents.AddChild(group);
        }

        public Label CreateLabelRow(string labelText)
        {
            Label label = new Label(Screen, labelText, Anchor.Center);
            // The row is exactly as wide as the label text.
            label.AnchoredRect = AnchoredRect.CreateLeftAnchored(0, 0, 0, label.ContentWidth);
            BoxContents.AddChild(label);
            return label;
        }

        public void CreateWidgetRow(Widget widget)
        {
            Group group = new Group(Screen);
            group.AnchoredRect = AnchoredRect.CreateTopAnchored(0, 0, 0, 50);
            group.AddChild(widget);
            BoxContents.AddChild(group);
        }

        public override Widget GetFirstFocusableDescendant(Direction _direction, int gamepadIndex)
        {
            return BoxContents.GetFirstFocusableDescendant(_direction, gamepadIndex);
        }

        // ===============================================================================================================
        // Event handlers
        // ===============================================================================================================
        protected virtual void Back(Button origin, int gamepadIndex)
        {
            // Saves before either branch, so options persist even when the restart prompt follows.
            SessionIO.SaveOptions();

            if (RequiresRestart)
            {
                // Closing happens only from the prompt's confirm action.
                ScreenMessage<ArmadaMenuManager> msg = new ScreenMessage<ArmadaMenuManager>(Manager, Localization.Get(LocString.MM_OptionsRestartPrompt), PaneStyle.Confirm, () => { Close(); });
                Manager.Push(msg);
                return;
            }
            else
            {
                Close();
                return;
            }

        }

        protected void Reset(Button origin, int gamepadIndex)
        {
            // Yes restores the defaults. No does nothing but close the prompt.
            Manager.Push(new ScreenMessage<ArmadaMenuManager>(Manager, Localization.Get(ArmadaData.LocString.Bindings_RestoreDefaultsPrompt), PaneStyle.Confirm, () => { RestoreDefaults(); }, () => { }, Localization.Get(LocString.YES), Localization.Get(LocString.NO)));
        }

        protected void OnDesyncIntervalSliderChange(Slider s)
        {
            OptionsData.Active.Other.DesyncCheckInterval = s.Value;
        }

        // ===============================================================================================================
        // Non-Public Methods
        // ===============================================================================================================
        public override Glide.Tween Show()
        {
            // Targets a spot a quarter of the background height above center. For example, a 1080
            // screen and 600 texture give (1080 - 900) / 2 = 90, against 240 when centered.
            Contents.AnimateTo((Screen.Width - _backgroundTex.Width) / 2, (Screen.Height - (int)(_backgroundTex.Height * 1.5)) / 2, 0.25f).Ease(UIUtils.EaseBounce);
            ShowTitle(DEFAULT_TITLE_FADE_DURATION);
            return base.Show();
        }

        public override Glide.Tween Hide()
        {
            // Slides out above the screen by ContentHeight over 0.25 s while the title fades. The
            // returned empty tween matches the slide's length.
            Contents.AnimateTo((Screen.Width - _backgroundTex.Width) / 2, -ContentHeight, 0.25f).Ease(UIUtils.EaseInHard);
            HideTitle(DEFAULT_TITLE_FADE_DURATION);
            return _popupTweener.Tween(this, null, 0.25f);
        }
    }
}
