/*
 * Shows a controls help screen: a gamepad or keyboard diagram, chosen by control mode, together
 * with a block of rally tips (attack-move and focus) built from stacked labels. The constructor
 * settles the control mode, calls Layout to put the diagram into _container, then measures and
 * places the rally labels and adds their group to the same container. Show and Hide slide the
 * diagram and tips in and out, and when asked they also raise or lower the manager's fade overlay.
 * The ShowHelp action dismisses the screen, and closing runs the optional onDismiss callback.
 */
using System;
using NuclearWinter.UI;
using ArmadaData;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace Armada
{
    public class ScreenHelp : FullscreenPopup<ArmadaMenuManager>
    {
        private ControllerHelpWidget _controller;
        private KeyboardHelpWidget _keyboard;
        private Group _container;
        private AnimatedGroup _rallyDetailsGroup;
        private Action _onDismiss;
        /// <summary>
        /// Holds the override, or the game's current mode when none was given; Layout reads .Value
        /// directly.
        /// </summary>
        private UIControlMode? _controlModeOverride;

        /// <summary>
        /// When true, Show and Hide also drive the manager's fade overlay.
        /// </summary>
        private bool _faded;

        /// <summary>
        /// Y target of the rally group in Show; its negation is where the group starts and where
        /// Hide sends it.
        /// </summary>
        private const int RALLY_HELP_Y = 200;
        /// <summary>
        /// Added to the diagrams' centred Y in Show, so they sit below the middle of the screen.
        /// </summary>
        private const int RALLY_GROUP_OFFSET_Y = 125;

        public ScreenHelp(ArmadaMenuManager gameManager, bool addFade, Action onDismiss = null, UIControlMode? controlModeOverride = null) :
            base(gameManager, PaneStyle.Large)
        {
            _faded = addFade;
            _onDismiss = onDismiss;
            // Must be set before Layout below, which branches on it.
            _controlModeOverride = controlModeOverride ?? Screen.Game.CurrentControlMode;

            _container = new Group(Screen);

            AddChild(_container);

            Layout();

            _rallyDetailsGroup = new AnimatedGroup(Screen);
            // Provisional size; it is replaced once every label has been measured.
            _rallyDetailsGroup.AnchoredRect = AnchoredRect.CreateBottomCentered(-RALLY_HELP_Y, 1000, 300);

            // Labels are stacked down by totalHeight. A title and its description share a row, the
            // description starting labelShift pixels right, at the title's measured width.
            // maxWidth tracks the widest label and sizes the group.
            int labelShift = 0;
            int totalHeight = 0;
            int maxWidth = 0;
            Label label = new Label(Screen, Localization.Get(LocString.HELP_RallyTitle), Anchor.Start, GUIManager.ScreenTitleColor);
            label.Font = Screen.Style.Fonts[(int)FontManager.GameFont.SnowstormBold28];
            label.AnchoredRect = AnchoredRect.CreateTopLeftAnchored(0, totalHeight, 1000, 60);
            // Lays the label out in a 1000x100 area so UpdateContentSize can give its real
            // ContentWidth and ContentHeight.
            label.DoLayout(new Rectangle(0, 0, 1000, 100));
            label.UpdateContentSize();
            maxWidth = Math.Max(maxWidth, label.ContentWidth);
            _rallyDetailsGroup.AddChild(label);
            // Subtracting 10 here (and 15 below) pulls the next row up to tighten the spacing.
            totalHeight += label.ContentHeight - 10;

            label = new Label(Screen, Localization.Get(LocString.HELP_AttackMoveTitle), Anchor.Start, GUIManager.CalloutTextColor);
            label.Font = Screen.Style.Fonts[(int)FontManager.GameFont.SnowstormBold38];
            label.AnchoredRect = AnchoredRect.CreateTopLeftAnchored(0, totalHeight, 1000, 60);
            label.DoLayout(new Rectangle(0, 0, 1000, 100));
            label.UpdateContentSize();
            labelShift = label.ContentWidth;
            maxWidth = Math.Max(maxWidth, label.ContentWidth);
            _rallyDetailsGroup.AddChild(label);
            label = new Label(Screen, Localization.Get(LocString.HELP_AttackMoveDescription), Anchor.Start, GUIManager.ScreenTitleColor);
            label.Font = Screen.Style.Fonts[(int)FontManager.GameFont.SnowstormRegular30];
            label.AnchoredRect = AnchoredRect.CreateTopLeftAnchored(labelShift, totalHeight, 1000, 60);
            label.DoLayout(new Rectangle(0, 0, 1000, 100));
            label.UpdateContentSize();
            maxWidth = Math.Max(maxWidth, label.ContentWidth);
            // Wrapping is turned on only after measuring, so maxWidth takes the unwrapped width.
            label.WrapText = true;
            _rallyDetailsGroup.AddChild(label);
            totalHeight += label.ContentHeight - 15;

            label = new Label(Screen, Localization.Get(LocString.HELP_FocusTitle), Anchor.Start, GUIManager.CalloutTextColor);
            label.Font = Screen.Style.Fonts[(int)FontManager.GameFont.SnowstormBold38];
            label.AnchoredRect = AnchoredRect.CreateTopLeftAnchored(0, totalHeight, 1000, 60);
            label.DoLayout(new Rectangle(0, 0, 1000, 100));
            label.UpdateContentSize();
            labelShift = label.ContentWidth;
            maxWidth = Math.Max(maxWidth, label.ContentWidth);
            _rallyDetailsGroup.AddChild(label);

            label = new Label(Screen, Localization.Get(LocString.HELP_FocusDescription), Anchor.Start, GUIManager.ScreenTitleColor);
            label.Font = Screen.Style.Fonts[(int)FontManager.GameFont.SnowstormRegular30];
            label.AnchoredRect = AnchoredRect.CreateTopLeftAnchored(labelShift, totalHeight, 1000, 60);
            label.DoLayout(new Rectangle(0, 0, 1000, 100));
            label.UpdateContentSize();
            maxWidth = Math.Max(maxWidth, label.ContentWidth);
            label.WrapText = true;
            _rallyDetailsGroup.AddChild(label);
            totalHeight += label.ContentHeight;

            // Group width is the widest label capped at 1000: 820 gives 820, 1200 gives 1000.
            _rallyDetailsGroup.AnchoredRect = AnchoredRect.CreateBottomCentered(-RALLY_HELP_Y, Math.Min(1000, maxWidth), totalHeight);
            _container.AddChild(_rallyDetailsGroup);

            SetTitle(Localization.Get(ArmadaData.LocString.Help_Help));

            ShowTitle(DEFAULT_TITLE_FADE_DURATION);

            AddButtonHint(new ButtonHint(Screen, Buttons.B, Localization.Get(LocString.MM_Back), GUIManager.ButtonHintTextColor, AudioManager.ButtonStyle.Back,
                (btn, gp) => { Dismiss(); }), Anchor.Start);

            // Gives this popup input focus.
            Screen.Focus(this);
        }

        public override void HandleInput(float _fElapsedTime)
        {
            base.HandleInput(_fElapsedTime);
            // Checked after the base class has handled input; the ShowHelp action for the player
            // in charge closes the screen.
            if (Singleton<GameInputManager>.Use.WasActionJustPressed(Bindings.GameActions.ShowHelp, (int)PlayerInCharge))
                Dismiss();
        }

        protected override void Layout()
        {
            // Removes the previous diagram before adding the one for the current mode.
            _container.Clear();

            // Any mode other than Gamepad gets the keyboard diagram.
            if (_controlModeOverride.Value == UIControlMode.Gamepad)
            {
                _controller = new ControllerHelpWidget(Screen);
                _controller.AnchoredRect = AnchoredRect.CreateBottomCentered((-_controller.ContentHeight), 705, 422);
                _container.AddChild(_controller);
            }
            else
            {
                _keyboard = new KeyboardHelpWidget(Screen);
                _keyboard.AnchoredRect = AnchoredRect.CreateBottomCentered((-_keyboard.ContentHeight), 1283, 354);
                _container.AddChild(_keyboard);
            }
        }

        public override Glide.Tween Show()
        {
            // A screen that has already been dismissed skips the entry animation and returns no
            // tween.
            if (_dismissed)
                return null;

            // Centres the diagram vertically, then moves it down by RALLY_GROUP_OFFSET_Y: on a
            // 1080-high screen with ContentHeight 422 that is 540 - 211 + 125 = 454. The keyboard
            // diagram below is raised a further 25.
            _controller?.AnimateTo(300, (Screen.Height / 2 - (_controller.ContentHeight / 2)) + RALLY_GROUP_OFFSET_Y, 0.45f, 0.0f).Ease(Glide.Ease.BounceOut);
            _keyboard?.AnimateTo(350, (Screen.Height / 2 - (_keyboard.ContentHeight / 2)) + RALLY_GROUP_OFFSET_Y - 25, 0.45f, 0.0f).Ease(Glide.Ease.BounceOut);
            _rallyDetailsGroup?.AnimateTo(_rallyDetailsGroup.X, RALLY_HELP_Y, 0.45f, 0.0f).Ease(Glide.Ease.BounceOut);

            if (_faded)
            {
                // GUIGame gets a fade of 0.75 and GUIShell its default fade; any other manager
                // gets none.
                if (Manager is GUIGame)
                    (Manager as GUIGame).ShowFade(0.75f);

                else if (Manager is GUIShell)
                    (Manager as GUIShell).ShowFade();
            }

            return base.Show();
        }

        public override Glide.Tween Hide()
        {
            // The diagrams leave off the top by their own height, and the gamepad one also moves
            // to x -600.
            _controller?.AnimateTo(-600, (-_controller.ContentHeight), DEFAULT_TITLE_FADE_DURATION, 0.0f).Ease(Glide.Ease.CubeIn);
            _keyboard?.AnimateTo(350, (-_keyboard.ContentHeight), DEFAULT_TITLE_FADE_DURATION, 0.0f).Ease(Glide.Ease.CubeIn);
            _rallyDetailsGroup?.AnimateTo(_rallyDetailsGroup.X, -RALLY_HELP_Y, DEFAULT_TITLE_FADE_DURATION, 0.0f).Ease(Glide.Ease.CubeIn);

            if (_faded)
            {
                if (Manager is GUIGame)
                    (Manager as GUIGame).HideFade();

                else if (Manager is GUIShell)
                    (Manager as GUIShell).HideFade();
            }

            // Returns a 0.25-second tween on the popup instead of base.Hide's result.
            return _popupTweener.Tween(this, null, 0.25f);
        }

        public override void Close()
        {
            base.Close();

            // The callback runs only after base.Close has returned.
            _onDismiss?.Invoke();
        }
    }
}
