/*
 * Shows a small help popup with four buttons, each of which pushes another help screen onto the
 * same menu manager, plus a Back hint. When the `addFade` option is set, the constructor shows a
 * background fade through whichever of the two supported manager types is in use, and Close hides
 * it again. The optional callback runs after the base dismissal, whether that was triggered by the
 * Back hint or by pressing the help action again.
 */
using Armada.GUI;
using Armada.Network;
using ArmadaData;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using NuclearWinter.UI;

namespace Armada
{
    public class ScreenInGameHelp : ScreenButtonList<ArmadaMenuManager>
    {
        /// <summary>
        /// Runs after the base dismissal; when null, dismissing does nothing extra.
        /// </summary>
        System.Action _onDismiss;
        /// <summary>
        /// Records whether the constructor showed a fade, so Close hides only a fade this screen
        /// added.
        /// </summary>
        bool _faded;

        public ScreenInGameHelp(ArmadaMenuManager menuManager, Faction _faction, bool addFade = true, System.Action onDismiss = null)
            : base(menuManager, PaneStyle.Small, new Point2(300, -menuManager.PopupScreen.Height), new Point2(810, 400))
        {
            _faded = addFade;
            _onDismiss = onDismiss;
            AddButton(ArmadaData.Localization.Get(ArmadaData.LocString.MM_ButtonHowToPlay), AudioManager.ButtonStyle.Main, (b) =>
            {
                Manager.Push(new ScreenHowToPlay(Manager, false));
            });
            AddButton(ArmadaData.Localization.Get(ArmadaData.LocString.MM_ButtonKeyboardControls), AudioManager.ButtonStyle.Normal, (b) =>
            {
                Manager.Push(new ScreenHelp(Manager, false, () => { }, UIControlMode.KeyboardMouse));
            });
            AddButton(ArmadaData.Localization.Get(ArmadaData.LocString.MM_ButtonGamepadControls), AudioManager.ButtonStyle.Normal, (b) =>
            {
                Manager.Push(new ScreenHelp(Manager, false, () => { }, UIControlMode.Gamepad));
            });
            AddButton(ArmadaData.Localization.Get(ArmadaData.LocString.MM_ButtonUnitHelp), AudioManager.ButtonStyle.Normal, (b) =>
            {
                // With no faction, the unit help screen receives -1 instead of a faction index.
                Manager.Push(new ScreenWarrens(Manager, _faction != null ? (int)_faction.Data.Faction : -1));
            });

            // Contents is removed and added back after SetTitle, so it ends up after the title in
            // the child order.
            RemoveChild(Contents);
            SetTitle(ArmadaData.Localization.Get(ArmadaData.LocString.Help_Help));
            AddChild(Contents);

            AddButtonHint(new ButtonHint(Screen, Buttons.B, ArmadaData.Localization.Get(ArmadaData.LocString.MM_Back), GUIManager.ButtonHintTextColor, AudioManager.ButtonStyle.Back, (b, gp) =>
            {
                Dismiss();
            }), Anchor.Start, null, Orientation.Horizontal, 20);
            if (_faded)
            {
                // GUIGame gets an explicit 0.75 fade while GUIShell uses its default; any other
                // manager type gets no fade, and Close mirrors this check.
                if (Manager is GUIGame)
                    (Manager as GUIGame).ShowFade(.75f);
                else if (Manager is GUIShell)
                    (Manager as GUIShell).ShowFade();
            }
        }

        protected override void Dismiss()
        {
            base.Dismiss();
            if (_onDismiss != null)
                _onDismiss();
        }

        public override void HandleInput(float _fElapsedTime)
        {
            // The ShowHelp action also closes this screen. If no player is in charge, the check
            // falls back to the default PlayerIndex value.
            if (Singleton<GameInputManager>.Use.WasActionJustPressed(ArmadaData.Bindings.GameActions.ShowHelp, (int)Screen.Game.PlayerInCharge.GetValueOrDefault()))
            {
                Dismiss();
            }

            base.HandleInput(_fElapsedTime);
        }

        public override void Close()
        {
            base.Close();
            if (_faded)
            {
                if (Manager is GUIGame)
                    (Manager as GUIGame).HideFade();
                else if (Manager is GUIShell)
                    (Manager as GUIShell).HideFade();
            }
        }
    }
}
