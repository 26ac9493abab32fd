/*
 * Builds the main-menu shell on top of the menu manager. When a session manager is given, the
 * session's world is rendered as a live backdrop. A 75% black dimming overlay and the active
 * faction's commander portrait are layered over it. SetScene passes scene changes to the world's
 * MenuBackground script and ties the portrait to the Home scene, while _portraitShown stops
 * repeated show or hide calls from restarting the slide tweens. JoinCustomLobby writes the local
 * player's lobby data, then shows a waiting message bound to the lobby-entered event and starts
 * the join.
 */
using Armada.GUI.Core;
using Armada.Network;
using Armada.Scripts;
using ArmadaData;
using ArmadaData.Entities;
using Glide;
using Microsoft.Xna.Framework;
using NuclearWinter.UI;
using Steamworks;
using System;
using Microsoft.Xna.Framework.Content;
using Armada.GUI;

namespace Armada
{
    public class GUIShell : ArmadaMenuManager
    {
        public GUIShell(GameWrapper gameManager, ContentManager _content, 
            Armada.SessionUtil.SessionGameManager sessionManager, 
            Camera camera) : base(gameManager, GUIManager.Use.DefaultUIStyle, _content)
        {
            _sessionManager = sessionManager;
            _camera = camera;

            // The backdrop is only built when a session manager is given; without one,
            // IsFadingOut, IsFadingIn and ResetFade reach a null _background.
            if (_sessionManager != null && _background == null)
            {
                _background = new GameViewGame(MenuScreen, _sessionManager.Session);
                MenuScreen.Root.AddChild(_background);
                _background.AnchoredRect = AnchoredRect.CreateFixed(0, 0, MenuScreen.Width, MenuScreen.Height);
                _background.DoLayout(new Rectangle(0, 0, MenuScreen.Width, MenuScreen.Height));

                _background.SetCamera(camera);
            }
        
            // Dimming layer covering the whole screen, created transparent and invisible; only
            // ShowFade and HideFade change it afterwards.
            _fadeBackground = new AnimatedImage(MenuScreen, Color.Black * 0.75f,
                AnchoredRect.CreateFixed(0, 0, MenuScreen.Width, MenuScreen.Height));
            _fadeBackground.Opacity = 0;
            _fadeBackground.Visible = false;
            MenuScreen.Root.AddChild(_fadeBackground);

            // Commander Portrait on the right
            DataTexture texRef = DataSet.Active.Factions[OptionsData.Active.Player.ActiveFaction].MenuPortrait;
            // Scale is screen height over texture height, so the portrait fills the screen
            // vertically: a 1080 screen and a 1350 texture give 0.8.
            _characterPortrait = new AnimatedImage(MenuScreen, texRef,(float)MenuScreen.Height / texRef.Height);
            // Starts at the same horizontal offset HideCommanderPortrait slides to, while
            // _portraitShown is still false, so the first ShowCommanderPortrait slides it in to
            // offset 0.
            _characterPortrait.AnchoredRect = AnchoredRect.CreateBottomRightAnchored(-_characterPortrait.ContentWidth, 
                0, _characterPortrait.ContentWidth, _characterPortrait.ContentHeight);
            MenuScreen.Root.AddChild(_characterPortrait);

            ForceLayout();
        }

        public World GetWorld() 
        { 
            // Null when there is no session manager or no session.
            return _sessionManager?.Session?.World;
        }

        public override void Dispose()
        {
            base.Dispose();
            // The backdrop is disposed after the base, and only exists when a session manager was
            // given.
            _background?.Dispose();
        }

        public void Start()
        {
            // Clears the override, which starts as true, so SetScene calls from here on let the
            // script move the camera without warping.
            SetCameraShouldWarp(false);
        }

        public void Stop()
        {
            // Asks every custom lobby view on the popup stack to close itself.
            foreach(Panel panel in PopupStack)
            {
                if(panel is CustomLobbyView)
                {
                    (panel as CustomLobbyView).Close();
                }
            }
        }

        public override void Update(float _fElapsedTime)
        {
            base.Update(_fElapsedTime);
        }

        /// <summary>
        /// Without a backdrop this does nothing and onComplete is never called; the same holds for
        /// FadeIn.
        /// </summary>
        public void FadeOut(float time, Action onComplete = null)
        {
            if (_background != null)
            {
                _background.FadeOut(time, onComplete);
            }
        }

        public void FadeIn(float time, Action onComplete = null)
        {
            if (_background != null)
            {
                _background.FadeIn(time, onComplete);
            }
        }

        public bool IsFadingOut
        {
            get { return _background.IsFadingOut; }
        }

        public bool IsFadingIn
        {
            get { return _background.IsFadingIn; }
        }

        public void SetScene(MenuBackground.Scene scene, bool changeCommanderPortrait = true, bool immediate = false)
        {
            if (_sessionManager.Session != null)
            {
                var script = _sessionManager.Session.World.Script as MenuBackground;
                // The override starts as true, so the camera does not warp until Start clears it;
                // the script gets the inverse. An immediate change always warps.
                script.SetScene(scene, _camera, !_cameraTransitionOverride && !immediate);
                // Home shows the portrait and every other scene hides it; passing false leaves the
                // portrait as it is.
                if (changeCommanderPortrait)
                {
                    if (scene == MenuBackground.Scene.Home)
                    {
                        ShowCommanderPortrait();
                    }
                    else
                    {
                        HideCommanderPortrait();
                    }
                }
            }
        }

        public void SetCameraShouldWarp(bool cameraShouldWarp)
        {
            _cameraTransitionOverride = cameraShouldWarp;
        }

        /// <summary>
        /// A null faction falls back to the player's active faction. forceShow reapplies the
        /// texture and replays the tweens even when the portrait is already shown, such as when the
        /// faction changes. Returns the fade-in tween, or null when nothing was started.
        /// </summary>
        public Tween ShowCommanderPortrait(FactionData.FactionType? ft = null, bool forceShow = false)
        {
            if (!_portraitShown || forceShow)
            {
                int index = ft == null ? OptionsData.Active.Player.ActiveFaction : (int) ft;
                _portraitShown = true;
                _characterPortrait.DataTex = DataSet.Active.Factions[index].MenuPortrait;
                float posX = 0;
                // Slides back to offset 0 while fading in, both over 0.4 seconds.
                _characterPortrait.AnimateTo((int)posX,0, 0.4f).Ease(Ease.CubeOut);
                return _characterPortrait.FadeIn(0.4f).Ease(Ease.CubeOut);
            }
            return null;
        }

        public void ResetFade()
        {
            // Sets the backdrop's fade alpha straight to 0 with no tween.
            _background.SetFadeAlpha(0.0f);
        }

        public Tween HideCommanderPortrait()
        {
            if (_portraitShown)
            {
                // Reverse of the show: slides out to -ContentWidth and fades over 0.2 seconds.
                // Returns null when the portrait is already hidden.
                _characterPortrait.AnimateTo(-_characterPortrait.ContentWidth, 0, 0.2f).Ease(Ease.QuadIn);
                _portraitShown = false;
                return _characterPortrait.FadeOut(0.2f).Ease(Ease.CubeOut);
            }

            return null;
        }

        public DataTexture GetCurrentCommanderPortrait()
        {
            return _characterPortrait?.DataTex;
        }

        public void JoinCustomLobby(LobbyId lobbyId, LobbyInterface netInterface, bool spectator)
        {
            // The first party member is used as the local player whose data is written.
            PlayerId id = Party.Active.Members[0].Id;

            // Player type, faction, flag index and platform are all requested before JoinLobby is
            // called at the end.
            netInterface.RequestSetPlayerData(id, LobbyHashKeys.PLAYER_TYPE, spectator ? PlayerType.Spectator : PlayerType.Player);
            netInterface.RequestSetPlayerData(id, LobbyHashKeys.FACTION, OptionsData.Active.Player.ActiveFaction);
            netInterface.RequestSetPlayerData(id, LobbyHashKeys.FLAG, FlagData.GetIndex(OptionsData.Active.Other.ActiveFlag.Data));
			netInterface.RequestSetPlayerData(id, LobbyHashKeys.PLATFORM, Player.GetPlatform());

            bool hitCheck = true;
            // The waiting message is built with hitCheck false.
            hitCheck = false;

			// Declared before assignment so the callback below can capture screen and pop it.
			ScreenMessageEvent<GUIShell, EventArgsLobbyEntered> screen = null;
            screen = new ScreenMessageEvent<GUIShell, EventArgsLobbyEntered>(this,
                Localization.Get(LocString.MM_JoiningMatch), hitCheck, netInterface.EventLobbyEntered,
                (s, a) =>
                {
                    // On a failed join, an error with text replaces the waiting message with an
                    // error popup; otherwise the platform shows its own error. In both cases every
                    // lobby is left.
                    if (a.Error != 0)
                    {
                        if (!string.IsNullOrEmpty(a.ErrorString))
                        {
                            ScreenMessage<GUIShell> popup = new ScreenMessage<GUIShell>(this, 
	                            a.ErrorString, PaneStyle.Error);
                            Pop(screen);
                            Push(popup);
                        }
                        else
                        {
                            PlatformManager.Use.ShowErrorAsync(null, a.Error);
                        }
                        LobbyManager.Use.LeaveAllLobbies();
                    }
                }, () =>
		        {
                    // The second callback also leaves every lobby.
                    Network.LobbyManager.Use.LeaveAllLobbies();
                });
            // The join starts only after the waiting message has been given the lobby-entered
            // event.
            netInterface.JoinLobby(lobbyId);
		}

        public void OnGameStart(object sender, EventArgsGameStarted args)
        {

        }

        public void ShowFade()
        {
            _fadeBackground.FadeIn(0.4f).Ease(Ease.QuadOut);
            // Visible is set in the same call, so the 0.4 second fade starts from whatever opacity
            // HideFade left, which is 0.
            _fadeBackground.Visible = true;
        }

        public void HideFade()
        {
            // Completion resets opacity to 0 and hides the layer, so the next ShowFade starts from
            // transparent.
            _fadeBackground.FadeOut(0.2f, 0f, () =>
            {
                _fadeBackground.Opacity = 0;
                _fadeBackground.Visible = false;
            }).Ease(Ease.CubeOut);
        }

        /// <summary>
        /// These four overrides do nothing, so Hide and Show calls through the base type leave the
        /// shell on screen.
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

        /// <summary>
        /// True until Start calls SetCameraShouldWarp(false); SetScene passes its inverse to the
        /// script.
        /// </summary>
        private bool _cameraTransitionOverride = true;

        private Armada.GUI.Core.GameViewGame _background;

        private SessionUtil.SessionGameManager _sessionManager;

        private AnimatedImage _characterPortrait;

        private bool _portraitShown;

        private Camera _camera;

        private AnimatedImage _fadeBackground;

    } // End GUIShell class
} // End Armada namespace
