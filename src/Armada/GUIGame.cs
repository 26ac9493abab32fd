/*
 * Runs the in-match screen: it builds one split-screen PlayerHUD per local human player, plus a
 * shared match timer, an objective box, a connection icon and a full-screen dimming overlay. The
 * constructor subscribes to session and world events, and Dispose removes those same
 * subscriptions. Each frame, Update advances a private tweener, refreshes the timer and pushes the
 * results screen once when the session reports results. HandleInput polls gamepad slots for pause
 * and help. The fade methods use the tweener only as a timer that runs a completion callback after
 * the HUD fades finish.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;

using NuclearWinter.UI;
using Glide;

using ArmadaDebug;
using ArmadaData;
using Armada;
using Armada.SessionUtil;
using Armada.GUI.Widgets;
using Armada.GUI;
using Armada.Utils;
using Armada.Network;

namespace Armada
{
    public class GUIGame : ArmadaMenuManager
    {
        /// <summary>
        /// Set once in the constructor. Dispose still checks it for null before unsubscribing.
        /// </summary>
        private SessionGameManager     _sessionManager       = null;

        private ScreenResults          _screenResults        = null;

        private Group                  _hudGroup             = null;
        /// <summary>
        /// Holds one entry per local human player, in the same order as the constructor's player
        /// list. Entry 0 is the view kept after the session ends and the one retargeted when the
        /// player's faction switches.
        /// </summary>
        private PlayerHUD[]            _gameViews            = {};
        private BoxGroup               _objectiveBox         = null;

        private WidgetConnectionIcon   _connectionPoorIcon   = null;
        private ImageLabel             _gameTimer            = null;

        /// <summary>
        /// Latches true the first frame Update sees session results, so the results screen is
        /// pushed only once.
        /// </summary>
        public bool                    _isComplete           = false;

        /// <summary>
        /// Tweens no properties. It only delays the Fade/FadeIn completion callbacks, and it
        /// advances only from Update.
        /// </summary>
        private Tweener                _fadeTweener          = new Tweener();

        /// <summary>
        /// Always equals _gameViews.Length once the constructor has run.
        /// </summary>
        private int                    _numPlayers           = 0;

        /// <summary>
        /// Full-screen black overlay driven by ShowFade/HideFade. It starts transparent and hidden.
        /// </summary>
        private AnimatedImage         _fadeBackground       = null;
        
        /// <summary>
        /// Computed once from the lobby interface, so later code never needs a reference to it.
        /// </summary>
        public bool IsOnlineLobby { get; private set; }
        /// <summary>
        /// This reads only the first view, and reports false if no local human player was found and
        /// the array is empty.
        /// </summary>
        public bool IsFading { get { return _gameViews.Length > 0 && _gameViews[0].IsFading; } }

        /// <summary>
        /// Order matters here. The HUD rects and the timer are anchored, then ForceLayout runs, and
        /// only then are cameras attached and pog scales set. The fade background is added to the
        /// root after every other child. Event subscriptions come last, once every widget a handler
        /// touches exists.
        /// </summary>
        public GUIGame(GameWrapper gameManager,
                       ContentManager _content,
                       SessionGameManager sessionManager,
                       LobbyInterface netInterface) :
            base(gameManager, Singleton<GUIManager>.Use.DefaultUIStyle, _content)
        {
            DebugTools.Assert(gameManager != null,                        "gameManager == null");
            DebugTools.Assert(_content != null,                           "_content == null");
            DebugTools.Assert(sessionManager != null,                     "sessionManager == null");
            DebugTools.Assert(sessionManager.Session != null,             "sessionManager.Session == null");
            DebugTools.Assert(sessionManager.Session.World != null,       "World == null");

            _sessionManager = sessionManager;
            _sessionManager.Session.SessionEndedEvent.Listen(OnSessionEndedEvent);

            // A null interface, as in a purely local session, counts as not online.
            IsOnlineLobby = (netInterface != null) ? netInterface.IsOnlineGame : false;   // Due to how the LobbyInterface gets reinstantiated, NEVER store copies of it here in GUIGame

            _sessionManager.Session.World.DrawUnspawned = false;

            // setup our player's HUD
            List<Player> localHumanPlayers = PlayerGroup.Active.Players.Where(x => x.Local && !x.IsBot && !x.IsObserver(_sessionManager.Session)).ToList();
            // Only counts 1 through 4 receive a layout in the branches below.
            _numPlayers = localHumanPlayers.Count();
            _gameViews = new PlayerHUD[_numPlayers];

            // create the HUD for each local human player
            for (int ii = 0; ii < _numPlayers; ii++)
            {
                _gameViews[ii] = new PlayerHUD(MenuScreen, Content, _sessionManager, netInterface, _numPlayers, ii);
                MenuScreen.Root.AddChild(_gameViews[ii]);
            }

            // default connection icon
            _connectionPoorIcon = new WidgetConnectionIcon(MenuScreen, _sessionManager);
            // Anchored 50 pixels in from the top-left corner at its own content size, on top of
            // whatever HUD is there.
            _connectionPoorIcon.AnchoredRect = AnchoredRect.CreateTopLeftAnchored(50, 50, _connectionPoorIcon.ContentWidth, _connectionPoorIcon.ContentHeight);
            MenuScreen.Root.AddChild(_connectionPoorIcon);

            // set the dimensions for each HUD so they don't overlap
            if (_numPlayers == 1)
            {
                _gameViews[0].AnchoredRect = AnchoredRect.CreateTopLeftAnchored(0,
                                                                                0,
                                                                                MenuScreen.Width,
                                                                                MenuScreen.Height);
            }
            else if (_numPlayers == 2)
            {
                // Two players split vertically. Each view is one pixel narrower than half the
                // screen, and the second starts one pixel past the midpoint. At width 1280: view 0
                // covers x 0..638, view 1 starts at x 641, leaving a 2-pixel seam.
                _gameViews[0].AnchoredRect = AnchoredRect.CreateTopLeftAnchored(0, 
                                                                                0,
                                                                                (MenuScreen.Width / _numPlayers) - 1,
                                                                                MenuScreen.Height);

                _gameViews[1].AnchoredRect = AnchoredRect.CreateTopLeftAnchored((MenuScreen.Width / _numPlayers) + 1,
                                                                                0,
                                                                                (MenuScreen.Width / _numPlayers) - 1,
                                                                                MenuScreen.Height);
            }
            else if (_numPlayers == 3)
            {
                // Three players take three quadrants, each shrunk by one pixel in both directions,
                // and the bottom-right quadrant stays empty. At 1920x1080 each view is 959x539.
                _gameViews[0].AnchoredRect = AnchoredRect.CreateTopLeftAnchored(0, 
                                                                                0,
                                                                                (MenuScreen.Width / 2) - 1,
                                                                                (MenuScreen.Height / 2) - 1);

                _gameViews[1].AnchoredRect = AnchoredRect.CreateBottomLeftAnchored(0,
                                                                                   0,
                                                                                   (MenuScreen.Width / 2) - 1,
                                                                                   (MenuScreen.Height / 2) - 1);

                _gameViews[2].AnchoredRect = AnchoredRect.CreateTopRightAnchored(0,
                                                                                 0,
                                                                                 (MenuScreen.Width / 2) - 1,
                                                                                 (MenuScreen.Height / 2) - 1);
            }
            else if (_numPlayers == 4)
            {
                // Four players fill every quadrant in index order: top-left, bottom-left,
                // top-right, bottom-right.
                _gameViews[0].AnchoredRect = AnchoredRect.CreateTopLeftAnchored(0,
                                                                                0,
                                                                                (MenuScreen.Width / 2) - 1,
                                                                                (MenuScreen.Height / 2) - 1);

                _gameViews[1].AnchoredRect = AnchoredRect.CreateBottomLeftAnchored(0,
                                                                                   0,
                                                                                   (MenuScreen.Width / 2) - 1,
                                                                                   (MenuScreen.Height / 2) - 1);

                _gameViews[2].AnchoredRect = AnchoredRect.CreateTopRightAnchored(0,
                                                                                 0,
                                                                                 (MenuScreen.Width / 2) - 1,
                                                                                 (MenuScreen.Height / 2) - 1);

                _gameViews[3].AnchoredRect = AnchoredRect.CreateBottomRightAnchored(0,
                                                                                    0,
                                                                                    (MenuScreen.Width / 2) - 1,
                                                                                    (MenuScreen.Height / 2) - 1);
            }
            
            // HUD group stays fixed in middle
            _hudGroup = new Group(MenuScreen);
            MenuScreen.Root.AddChild(_hudGroup);
            
            _gameTimer = new ImageLabel(MenuScreen,
                                        new DataTexture("atlas", "ui", "match_timer_bg"),
                                        "0:00",
                                        GUIManager.MenuTextColor,
                                        MenuScreen.Style.Fonts[(int)FontManager.GameFont.SnowstormRegular24],
                                        false);
            // Starts transparent. Show or ShowFast fades it in.
            _gameTimer.Opacity = 0.0f;

            _hudGroup.AddChild(_gameTimer);
            
            // A lone player gets the timer at the bottom-left corner. In split screen it is
            // centred along the bottom edge, which lands on the shared seam rather than inside one
            // player's view.
            if (_numPlayers == 1)
            {
                _gameTimer.AnchoredRect = AnchoredRect.CreateBottomLeftAnchored(0, 10, 100, 30);
            }
            else
            {
                _gameTimer.AnchoredRect = AnchoredRect.CreateBottomCentered(10, 100, 30);
            }

            // objective box w/ stuff in it
            _objectiveBox = new BoxGroup(MenuScreen, Orientation.Vertical, 0, Anchor.Start);
            // Update clears this box every frame, and nothing here adds children to it.
            _hudGroup.AddChild(_objectiveBox);

            // Lays out the anchored rects set above before cameras are attached below.
            ForceLayout();

            // set up each player's camera
            for (int ii = 0; ii < _numPlayers; ii++)
            {
                // Index ii pairs each local player with the HUD built for it in the first loop.
                Faction faction = localHumanPlayers[ii].GetFaction(_sessionManager.Session);
                DebugTools.Assert(faction != null, "faction == null");

                _gameViews[ii].SetCamera(faction.Camera);
                _gameViews[ii].SetPlayer(_sessionManager.Session, localHumanPlayers[ii].ArmyIndex, false);

                // Three or four players use pog scale 0.5 and two players use 0.75. A single
                // player keeps the camera's existing scale.
                if (_numPlayers > 2)
                {
                    faction.Camera.SetPogScale(0.5f);
                }
                else if (_numPlayers == 2)
                {
                    faction.Camera.SetPogScale(0.75f);
                }
            }

            // Defaults to 75% black. ShowFade replaces the colour with its own opacity.
            _fadeBackground = new AnimatedImage(MenuScreen,
                                                Color.Black * 0.75f,
                                                AnchoredRect.CreateFixed(0, 0, MenuScreen.Width, MenuScreen.Height),
                                                1.0f);
            _fadeBackground.Opacity = 0.0f;
            _fadeBackground.Visible = false;
            MenuScreen.Root.AddChild(_fadeBackground);

            // Each Listen here has a matching StopListening in Dispose. Keep the two lists in
            // step.
            _sessionManager.Session.World.Events.SwitchPlayerFaction.Listen(OnPlayerFactionChanged);
            _sessionManager.Session.World.Events.FadeEvent.Listen(OnFadeEvent);
            _sessionManager.Session.CreditsEvent.Listen(OnCreditsEvent);
        }

        /// <summary>
        /// Unsubscribes from all four events, then disposes every HUD. This includes the views that
        /// OnSessionEndedEvent detached from the root.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();

            if (_sessionManager != null)
            {
                _sessionManager.Session.SessionEndedEvent.StopListening(OnSessionEndedEvent);
                _sessionManager.Session.World.Events.SwitchPlayerFaction.StopListening(OnPlayerFactionChanged);
                _sessionManager.Session.World.Events.FadeEvent.StopListening(OnFadeEvent);
                _sessionManager.Session.CreditsEvent.StopListening(OnCreditsEvent);
            }

            foreach (var gv in _gameViews)
            {
                gv.Dispose();
            }
        }

        /// <summary>
        /// Every non-null view fades in over one second and calls its own Show when done. The timer
        /// fade is only started from inside the loop, so with zero views the timer stays
        /// transparent.
        /// </summary>
        public override void Show()
        {
            for (int ii = 0; ii < _gameViews.Length; ii++)
            {
                if (_gameViews[ii] != null)
                {
                    _gameViews[ii].FadeIn(1.0f, _gameViews[ii].Show);
                    _gameTimer.FadeIn(0.0f, 1.0f, 1.0f);
                }
            }
        }

        /// <summary>
        /// Hides every view directly, then starts the timer's fade-out.
        /// </summary>
        public override void Hide()
        {
            for (int ii = 0; ii < _gameViews.Length; ii++)
            {
                if (_gameViews[ii] != null)
                {
                    _gameViews[ii].Hide();
                }
            }
            _gameTimer.FadeOut(0.5f, 0.0f);
        }

        /// <summary>
        /// Shows every view without its fade-in, then starts the timer's fade-in.
        /// </summary>
        public override void ShowFast()
        {
            for (int ii = 0; ii < _gameViews.Length; ii++)
            {
                if (_gameViews[ii] != null)
                {
                    _gameViews[ii].ShowFast();
                }
            }
            _gameTimer.FadeIn(0.0f, 1.0f, 0.0f);
        }

        /// <summary>
        /// Mirrors ShowFast and shares Hide's timer fade-out.
        /// </summary>
        public override void HideFast()
        {
            for (int ii = 0; ii < _gameViews.Length; ii++)
            {
                if (_gameViews[ii] != null)
                {
                    _gameViews[ii].HideFast();
                }
            }
            _gameTimer.FadeOut(0.5f, 0.0f);
        }
        
        /// <summary>
        /// With no session or world, the cursor is freed and nothing else is checked. Otherwise,
        /// while this screen is active, gamepad slots 0 to 3 are polled in order, and the first
        /// pause or help action found is handled and ends the method.
        /// </summary>
        public override void HandleInput(float _fElapsedTime)
        {
            base.HandleInput(_fElapsedTime);

            if (_sessionManager.Session == null || _sessionManager.Session.World == null)
            {
                GameManager.IsMouseVisible = true;
                GameManager.ConstrainCursor = false;
                return;
            }

            if (MenuScreen.IsActive)
            {
                for (int ii = 0; ii < 4; ii++)
                {
                    Player potential = PlayerGroup.Active.FindByGamepad(ii);
                    if (potential != null)
                    {
                        // Pause is ignored while view 0 is fading, so a screen push cannot
                        // interrupt a transition.
                        if (Singleton<GameInputManager>.Use.WasActionJustReleased(Bindings.GameActions.Pause, ii) && !IsFading)
                        {
                            Faction faction = potential.GetFaction(_sessionManager.Session);
                            // In a local match a player with no faction cannot pause. The break
                            // stops scanning the remaining gamepads for this frame entirely.
                            if (_sessionManager.Session.IsLocalMatch && faction == null)
                                break;
                            
                            Push(new ScreenPause(this, _sessionManager, (PlayerIndex)ii, faction));
                            Singleton<AudioManager>.Use.PlayCue("event:/ui/game_pause", 1f, 0f, 1f);
                            return;
                        }
                        else if (Singleton<GameInputManager>.Use.WasActionJustPressed(Bindings.GameActions.ShowHelp, ii))
                        {
                            // Input is blocked while help is open. The session is paused only when
                            // not in an online lobby.
                            _sessionManager.Session.SetAcceptInput(false);

                            if (!IsOnlineLobby)
                            {
                                _sessionManager.Session.SetPaused(true);
                            }

                            HideFast();
                            // The close callback re-enables input, unpauses and reshows the HUD.
                            // It unpauses even in the online case, where nothing was paused.
                            Push(new ScreenInGameHelp(this, potential.GetFaction(_sessionManager.Session), true, delegate()
                            {
                                _sessionManager.Session.SetAcceptInput(true);
                                _sessionManager.Session.SetPaused(false);
                                ShowFast();
                            }));

                            Singleton<AudioManager>.Use.PlayCue("event:/ui/game_pause", 1f, 0f, 1f);
                            return;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The opacity scales black, so the default 0.75 matches the constructor's colour. The
        /// overlay fades in over 0.4 s with quad easing.
        /// </summary>
        public void ShowFade(float opacity = 0.75f)
        {
            _fadeBackground.Color = Color.Black * opacity;
            _fadeBackground.FadeIn(0.4f, 0.0f, null).Ease(Glide.Ease.QuadOut);
            _fadeBackground.Visible = true;
        }

        /// <summary>
        /// Visibility and opacity are reset only in the completion callback, so the 0.2 s fade-out
        /// is still drawn.
        /// </summary>
        public void HideFade()
        {
            _fadeBackground.FadeOut(0.2f, 0.0f, delegate()
            {
                _fadeBackground.Opacity = 0.0f;
                _fadeBackground.Visible = false;
            }).Ease(Glide.Ease.CubeOut);
        }

        /// <summary>
        /// Fade and FadeIn callbacks fire only because _fadeTweener is advanced here. If Update
        /// stops running, those callbacks never run.
        /// </summary>
        public override void Update(float elapsedTime)
        {
            base.Update(elapsedTime);

            _fadeTweener.Update(elapsedTime);
            
            // The world script toggles only the timer. The HideHud rule further down hides the
            // whole group that contains it.
            _gameTimer.Visible = _sessionManager.Session.World.Script.ShowHud;

            _objectiveBox.Clear();

            // On the first frame results exist, the HUD is hidden and a results screen is pushed.
            // _isComplete keeps this from repeating on later frames.
            if (_sessionManager.Session.Results != null && !_isComplete)
            {
                _isComplete = true;
                
                HideFast();
                _screenResults = new ScreenResults(this, _sessionManager, IsOnlineLobby, false);
                Push(_screenResults);
            }

            _gameTimer.Text = _sessionManager.GetGameTime().ToString("m:ss");

            // HideHud hides the timer group and the objective box every frame, regardless of what
            // the script set above.
            _hudGroup.Visible = !_sessionManager.Session.Rules.HideHud;
            _objectiveBox.Visible = !_sessionManager.Session.Rules.HideHud;
        }
        
        /// <summary>
        /// Sets up the player of index on playerView
        /// </summary>
        /// <param name="index">index of PlayerView to change</param>
        /// <param name="playerIndex">army index of the player to assign</param>
        public void SetPlayer(int index, int playerIndex)
        {
            // index is not range-checked here, so it must be below the number of local human
            // players.
            _gameViews[index].SetPlayer(_sessionManager.Session, playerIndex, true);
        }

        /// <summary>
        /// Resolves the hub in order: the argument, then the active hub from save data. The debug
        /// warp-zone option overrides both. The hub file is loaded only after a 0.5 s fade. If
        /// loading fails, or the session has no description, the game switches to the shell state
        /// with a corrupt-save message.
        /// </summary>
        public void ReturnToHub(SaveData.Hub? hub = null)
        {
            if (!hub.HasValue)
            {
                hub = SaveData.GetActiveHub();
            }

            if (OptionsData.Active.Debugging.UseWarpZone)
            {
                hub = SaveData.Hub.WARP_ZONE;
            }
            
            Fade(0.5f, delegate()
            {
                // Runs in the fade's completion callback, so it happens only after Update has
                // advanced the tweener by 0.5 s.
                Session session = SessionIO.Load(SaveData.GetHubFile(hub.Value), GameRules.Usage.Game, false);

                if (session != null && session.Description != null)
                {
                    SessionDescription description = session.Description;
                    // Only the loaded description is forwarded; the loaded Session object itself
                    // goes no further.
                    _sessionManager.Session.World.Events.EnterPortalEvent.FireEvent(this, new WorldEvents.EventArgsEnterPortal() { Session = description });
                }
                else
                {
                    GameManager.StateShell.TransitionToErrorMessage(LocString.MM_SaveDataCorrupt);
                    GameManager.GameStateMgr.SwitchState(GameManager.StateShell);
                }
            });
        }

        /// <summary>
        /// Fires the portal event at once, with no fade, passing both seeds along with the
        /// description.
        /// </summary>
        public void StartMission(SessionDescription desc, string worldSeed, int sessionSeed)
        {
            _sessionManager.Session.World.Events.EnterPortalEvent.FireEvent(this, new WorldEvents.EventArgsEnterPortal() { Session = desc, WorldSeed = worldSeed, SessionSeed = sessionSeed });
        }

        /// <summary>
        /// Hides the HUD, starts each view's fade-out, then tweens nothing on this object for time
        /// seconds so onComplete runs as the fades end.
        /// </summary>
        public void Fade(float time, Action onComplete)
        {
            HideFast();

            foreach(var gv in _gameViews)
            {
                gv.FadeOut(time);
            }

            _fadeTweener.Tween(this, null, time, 0f).OnComplete(onComplete);
        }

        /// <summary>
        /// Mirror of Fade. Each view gets an empty callback, so only onComplete reports completion.
        /// </summary>
        public void FadeIn(float time, Action onComplete)
        {
            ShowFast();

            foreach(var gv in _gameViews)
            {
                gv.FadeIn(time, delegate() { });
            }

            _fadeTweener.Tween(this, null, time, 0f).OnComplete(onComplete);
        }

        /// <summary>
        /// Collapses split screen to view 0 for the post-match view. Every view is hidden, views 1
        /// and up are removed from the root (they stay in _gameViews), and view 0 is made
        /// full-screen and instantly faded in. The layout pass then runs, and view 0's own camera
        /// is set again against the new rect.
        /// </summary>
        private void OnSessionEndedEvent(object sender, GameResult results)
        {
            // let's hide ALL HUD except for player 1's screen for the post-mortem
            if (_gameViews.Count() > 0)
            {
                foreach (PlayerHUD hud in _gameViews)
                {
                    hud.Visible = false;
                }

                for (int ii = 1; ii < _numPlayers; ii++)
                {
                    MenuScreen.Root.RemoveChild(_gameViews[ii]);
                }

                _gameViews[0].Visible = true;
                _gameViews[0].AnchoredRect = AnchoredRect.CreateFixed(0, 0, MenuScreen.Width, MenuScreen.Height);
                _gameViews[0].FadeIn(0.0f, _gameViews[0].Show);

                ForceLayout();
                
                _gameViews[0].SetCamera(_gameViews[0].Camera);
            }
        }

        /// <summary>
        /// A faction switch always retargets view 0, whatever the number of split-screen views.
        /// </summary>
        private void OnPlayerFactionChanged(object sender, Player newPlayer)
        {
            SetPlayer(0, newPlayer.ArmyIndex);
        }

        /// <summary>
        /// Direction 1 fades in. Any other value fades out.
        /// </summary>
        private void OnFadeEvent(object sender, WorldEvents.EventArgsFade e)
        {
            if (e.Direction == 1)
                FadeIn(e.Time, e.OnComplete);
            else
                Fade(e.Time, e.OnComplete);
        }

        /// <summary>
        /// Hides the HUD before the credits screen is pushed. The credits screen receives the
        /// event's scene-change callback.
        /// </summary>
        private void OnCreditsEvent(object sender, Session.CreditsEventArgs e)
        {
            HideFast();
            Push(new ScreenCredits(this, true, e.OnSceneChange));
        }
    }
}
