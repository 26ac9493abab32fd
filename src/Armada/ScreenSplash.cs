/*
 * Runs the title screen: it fades in two logos in turn, then bounces up a "press start" panel and
 * acts on the first confirm from keyboard, mouse or gamepad. That press fixes the player in charge
 * and hides the screen. Once hiding completes, save data is loaded through the async operation
 * manager, and its result callback pushes the main menu. If an invite was accepted, the menu opens
 * on the custom lobby list and the game joins that lobby. The callback then pushes a region prompt
 * when the region is still Default, and a corrupt-save error if loading failed.
 */
using Armada.GameStates;
using Armada.GUI;
using Armada.GUI.Widgets;
using Armada.Network;
using Armada.Scripts;
using ArmadaData;
using Glide;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using NuclearWinter.UI;
using System;
using System.Collections.Generic;

namespace Armada
{
    public class ScreenSplash : FullscreenPopup<GUIShell>
    {
        private AnimatedGroup _mainGroup;
        private ImageLabel _pressStartImg;
        /// <summary>
        /// One-shot latch: SetActivePlayer clears it, so a second confirm does nothing. It is set
        /// true in the constructor and again when the last logo finishes fading in.
        /// </summary>
        private bool _acceptInput;

        private AnimatedGroup _healthWarnings;

        /// <summary>
        /// When false, the key, mouse-up and pad handlers ignore input.
        /// </summary>
        private bool _allowSkip = true;

        /// <summary>
        /// The order of this list decides timing: logo i starts fading in (splashHoldTime + 1) * i
        /// seconds after the initial delay.
        /// </summary>
        private List<AnimatedImage> _logos = new List<AnimatedImage>();

        public ScreenSplash(GUIShell menu)
            : base(menu, PaneStyle.None)
        {
            _mainGroup = new AnimatedGroup(Screen);
            _mainGroup.AnchoredRect = AnchoredRect.CreateFull();
            this.AddChild(_mainGroup);

            AnimatedImage img = new AnimatedImage(Screen, new DataTexture("ui/leadtofire/pwg"), 0.9f);
            img.Opacity = 0;
            img.AnchoredRect = AnchoredRect.CreateCentered(img.ContentWidth, img.ContentHeight);
            _mainGroup.AddChild(img);
            _logos.Add(img);

            img = new AnimatedImage(Screen, TextureManager.GetLocalizedLogo(), 0.9f);
            img.Opacity = 0;
            // The second logo is centred horizontally, 35 pixels from the top; the first is
            // centred on the screen.
            img.AnchoredRect = AnchoredRect.CreateTopLeftAnchored((Screen.Width - img.ContentWidth) / 2, 35, img.ContentWidth, img.ContentHeight);
            _mainGroup.AddChild(img);
            _logos.Add(img);

            var str = Localization.Get(LocString.MM_TitleScreenPressStart);
            _pressStartImg = new ImageLabel(Screen, new DataTexture("ui/menus/pressstart_woodbg"), str, GUIManager.MenuTextColor, Screen.Style.Fonts[(int)FontManager.GameFont.eStarvationRetreatFont], true);
            // The width is measured with "WW" appended to pad the text, and the larger of that and
            // the background's width is used. The height is the text height plus 40.
            var measure = _pressStartImg.Label.Font.MeasureString(str + "WW");
            var textWidth = Math.Max((int)(measure.X), _pressStartImg.ContentWidth);
            _pressStartImg.Overlay = new DataTexture("ui/menus/pressstart_woodbg_overlay");
            _pressStartImg.AnchoredRect = AnchoredRect.CreateBottomCentered(-1000, textWidth, (int)measure.Y + 40);
            AddChild(_pressStartImg);

            ForceLayout();

            _acceptInput = true;
            AllowInput();
        }

        private void SetActivePlayer(int index)
        {
            // Only the first call gets past this point.
            if (!_acceptInput) return;
            _acceptInput = false;

            Proceed(index);
        }

        private void Proceed(int playerInCharge)
        {
            Singleton<AudioManager>.Use.PlayCue("event:/ui/menu_nav_firstpress");

            Hide().OnComplete(delegate
            {
                // The player in charge is set only after the hide animation completes.
                var member = (Screen.Game as GameWrapper).SetPlayerInCharge((PlayerIndex)playerInCharge);

                // The first action runs SaveData.LoadSync. The second receives its result, so
                // every menu below is pushed only after loading has reported back.
                Armada.Network.AsyncOperationManager.Use.AddPending(
                    new Action(() =>
                    {
                        SaveData.LoadSync();
                    }), new Action<GenericResult>((res) =>
                    {
                        ScreenMessage<ArmadaMenuManager> corruptionMessage = null;

                        if (res.Failed)
                        {
                            corruptionMessage = new ScreenMessage<ArmadaMenuManager>(
                                Manager,
                                Localization.Get(LocString.MM_SaveDataCorrupt),
                                PaneStyle.Error);
                        }

                        // The invite id stays Nil unless the current game state is a
                        // GameStateShell that holds an accepted invite.
                        LobbyId acceptedInviteId = LobbyId.Nil;

                        var currGameState = Screen.Game.GameStateMgr.CurrentState;

                        var shell = currGameState as GameStateShell;
                        if (shell != null)
                        {
                            acceptedInviteId = shell.GetAcceptedInviteId();
                        }

                        if (acceptedInviteId.NotNull())
                        {
                            // For an accepted invite, the online lobby interface is set up, the
                            // main menu opens at the custom lobby list, and then the lobby is
                            // joined.
                            var netInterface = Manager.GameManager.StateShell.SetNetInterface(LobbyInterfaceTypes.Online, false);

                            var mainMenu = new ScreenMainMenu(Manager);
                            mainMenu.NavigateTo(ScreenMainMenu.Menu.CustomLobbyList);
                            Manager.Push(mainMenu);
                            Manager.JoinCustomLobby(acceptedInviteId, netInterface, false); 
                        }
                        else
                        {
                            Console.WriteLine("ScreenSplash.Proceed is about to push ScreenMainMenu");
                            var mainMenu = new ScreenMainMenu(Manager);
                            Manager.Push(mainMenu);
                        }

                        // While the network region is still Default, a prompt is pushed whose
                        // confirm opens the region screen.
                        if (ArmadaData.OptionsData.Active.Network.Region == ArmadaData.OptionsData.NetworkOptions.Regions.Default)
                        {
                            Manager.Push(new ScreenMessage<GUIShell>(
                                Manager,
                                Localization.Get("MM_RegionMessage"),
                                PaneStyle.Confirm,
                                () =>
                                {
                                    Manager.Push(new ScreenRegion(Manager, false));
                                }));
                        }

                        // Pushed after the menu and the region prompt.
                        if (corruptionMessage != null)
                        {
                            Manager.Push(corruptionMessage); 
                        }
                    }));
            });
        }

        public override Tween Show()
        {
            float splashHoldTime = 1, splashFadeTime = 0.5f;
            float delay = splashFadeTime;
            Manager.SetScene(MenuBackground.Scene.Battle, immediate: true);

            // With a health-warning group present, the logo delay grows from 0.5 s to 7 s. The
            // warnings fade in after 0.5 s and fade out 6.5 s after that, setting _allowSkip once
            // the fade-out completes.
            if(_healthWarnings != null)
            {
                delay = 7f;
                _healthWarnings.FadeIn(0.5f, 0.5f).Ease(Ease.CubeOut).OnComplete(delegate
                {
                    _healthWarnings.FadeOut(0.5f, 6.5f).OnComplete(delegate
                    {
                        _allowSkip = true;
                    });
                });
            }

            // With two logos and no warnings, the panel starts at 0.5 + 2 × 1 = 2.5 s, together
            // with the last logo. It rises to y 195 and plays a cue as it begins.
            _pressStartImg.FadeAndAnimateTo(1.0f, _pressStartImg.X, 195, 0.5f, delay + (splashHoldTime + 1) * (_logos.Count - 1)).Ease(UIUtils.EaseBounce).OnBegin(delegate
            {
                Singleton<AudioManager>.Use.PlayCue("event:/ui/pane_small_in");
            });

            for (int i = 0; i < _logos.Count; i++)
            {
                AnimatedImage logo = _logos[i];
                bool isLast = i == _logos.Count - 1;
                // Logo 0 fades in from 0.5 s to 1.0 s and fades out from 2.0 s to 2.5 s, just as
                // logo 1 begins at 2.5 s.
                logo.FadeIn(0.5f, delay + (splashHoldTime + 1) * i).Ease(Ease.CubeOut).OnComplete(delegate
                {
                    // The last logo stays on screen and re-opens input.
                    if (isLast)
                    {
                        _acceptInput = true;
                        return;
                    }

                    logo.FadeOut(0.5f, splashHoldTime);
                });
            }

            return _popupTweener.Tween(this, null, 0.5f);
        }

        /// <summary>
        /// Warnings vanish at once, the logos fade over 0.25 s, and the panel slides up by its own
        /// height while fading to 0.
        /// </summary>
        public override Tween Hide()
        {
            if (_healthWarnings != null)
            {
                _healthWarnings.Opacity = 0;
            }

            foreach (AnimatedImage logo in _logos)
            {
                logo.FadeOut(0.25f, 0).Ease(Ease.CubeOut);
            }

            _pressStartImg.FadeAndAnimateTo(0, 0, -_pressStartImg.ContentHeight, 0.25f, 0f).Ease(UIUtils.EaseInHard);

            return _popupTweener.Tween(this, null, 0.5f);
        }

        protected internal override bool OnKeyPress(Keys _key)
        {
            if (!_allowSkip)
                return false;

            if (_key == Keys.Space || _key == Keys.Enter)
            {
                // Uses the keyboard player index, or 0 when it has none.
                this.SetActivePlayer((int)Screen.Game.InputMgr.KeyboardPlayerIndex.GetValueOrDefault());
                Manager.SwitchControlMode(UIControlMode.KeyboardMouse);
                return true;
            }

            return base.OnKeyPress(_key);
        }

        protected internal override void OnMouseUp(Microsoft.Xna.Framework.Point _hitPoint, int _iButton)
        {
            if (!_allowSkip)
                return;

            base.OnMouseUp(_hitPoint, _iButton);

            // Any mouse button release counts as a confirm.
            this.SetActivePlayer((int)Screen.Game.InputMgr.KeyboardPlayerIndex.GetValueOrDefault());
            Manager.SwitchControlMode(UIControlMode.KeyboardMouse);
        }

        protected internal override bool OnPadButtonPressed(Buttons button, int gamepadIndex)
        {
            if (!_allowSkip)
                return false;

            // A, Start or BigButton choose the pressing gamepad as the player in charge.
            if (button == Buttons.A || button == Buttons.Start || button == Buttons.BigButton)
            {
                Manager.SwitchControlMode(UIControlMode.Gamepad);
                SetActivePlayer(gamepadIndex);
                return true;
            }

            return base.OnPadButtonPressed(button, gamepadIndex);
        }
    }
}
