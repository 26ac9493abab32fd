/*
 * Shows a red-plug warning while the session manager reports players being waited on. An icon
 * fades in, and after one second a label counts down from 60 seconds. When the countdown runs out
 * it ends the match locally as a draw and switches the label to a connection-lost message. Layout
 * builds both children once, and the content size is measured from the longer of the two messages.
 * Update polls the session manager every frame and resets all timers as soon as nobody is being
 * waited on.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

using Color = Microsoft.Xna.Framework.Color;

using NuclearWinter.UI;

using Armada.SessionUtil;
using Armada.GameStates;
using Armada.Network;

using ArmadaData;

namespace Armada
{
    /// <summary>
    /// Widget for displaying connection icons
    /// </summary>
    internal class WidgetConnectionIcon : AnimatedGroup
    {
        #region Fields

        /// <summary>
        /// This is the source of the waiting-player list; when it is null, Update does nothing
        /// beyond the base update.
        /// </summary>
        SessionGameManager _sessionManager = null;

        ArmadaImage _connectionPoorIcon;
        DataTexture _redPlugIcon = new DataTexture("atlas", "ui", "connection_poor");

        Label _alertLabel;
        float _alertLabelFadeInTime = 0.0f;
        /// <summary>
        /// This counts unbroken red-plug time; any frame with no waiting players resets it to zero,
        /// so the label delay starts over.
        /// </summary>
        float _consecutiveTimeSpentRedPlugged = 0.0f;
        const int SPACING_BETWEEN_ICON_AND_TEXT = 10; //pixels
        const int WAIT_BEFORE_DISCONNECT_LABEL_APPEARS = 1; //seconds
        const float DISCONNECT_TIMER_TIME = 60.0f; //seconds
        float _disconnectTimer = DISCONNECT_TIMER_TIME;
        string _longestString = string.Empty;

        public const int POSITIONING_TOP = 235;

        /// <summary>
        /// Nothing in this class sets it back to false, so once it is set the local match end on
        /// timeout cannot run.
        /// </summary>
        bool _connectionLost = false; //Used because we stay in the lobby if we have a redplug

        #endregion

        #region Constructors

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="screen"></param>
        public WidgetConnectionIcon(Screen screen, SessionGameManager gameManager) :
            base(screen)
        {
            _sessionManager = gameManager;

            Layout();
            
            UpdateContentSize();
        }

        private void Layout()
        {
            _connectionPoorIcon = new Armada.ArmadaImage(Screen, _redPlugIcon, false);
            _connectionPoorIcon.Visible = false;
            _connectionPoorIcon.AnchoredRect = AnchoredRect.CreateTopLeftAnchored(0, 0, _redPlugIcon.Width, _redPlugIcon.Height);

            // The countdown text, formatted with the full timer value, is the first sizing
            // candidate.
            _longestString = Localization.Format(ArmadaData.LocString.RedPlug_Countdown, DISCONNECT_TIMER_TIME.ToString());
            string connectionLost = Localization.Get(ArmadaData.LocString.RedPlug_ConnectionLost, "");
            // The longer message is chosen by character count, not by measured width; the label
            // rect and the content size are both measured from it.
            if (connectionLost.Length > _longestString.Length)
            {
                _longestString = connectionLost;
            }

            _alertLabel = new Label(Screen, _longestString, Anchor.Center);
            _alertLabel.Font = Singleton<GUIManager>.Use.DefaultUIStyle.Fonts[(int)FontManager.GameFont.SnowstormRegular22];
            _alertLabel.BaseColor = _alertLabel.Color = GUIManager.CalloutTextColor;
            Vector2 textSize = _alertLabel.Font.MeasureString(_alertLabel.Text);
            // The label sits right of the icon after a 10 px gap and is centred vertically on the
            // icon's height.
            _alertLabel.AnchoredRect = AnchoredRect.CreateTopLeftAnchored(_redPlugIcon.Width + SPACING_BETWEEN_ICON_AND_TEXT, (_redPlugIcon.Height - (int)textSize.Y) / 2, (int)textSize.X + _alertLabel.Padding.Horizontal, (int)textSize.Y);
            _alertLabel.Visible = false;

            AddChild(_connectionPoorIcon);
            AddChild(_alertLabel);
        }

        #endregion Constructors

        #region Methods

        protected internal override void UpdateContentSize()
        {
            base.UpdateContentSize();

            Vector2 longestStringSize = _alertLabel.Font.MeasureString(_longestString);
            // Height is whichever is taller, the icon or the text; width is icon plus gap plus
            // text plus label padding.
            ContentHeight = Math.Max(_redPlugIcon.Height, (int)longestStringSize.Y);
            ContentWidth = (int)longestStringSize.X + _alertLabel.Padding.Horizontal + _redPlugIcon.Width + SPACING_BETWEEN_ICON_AND_TEXT;
        }

        public override void Update(float elapsedTime)
        {
            base.Update(elapsedTime);

            if (_sessionManager == null)
                return;

            var playersWaitingOn = _sessionManager.GetPlayersWaitingOn();

            bool isObserver = false;
            GameStateGame gameState = _sessionManager.Session.Game.GameStateMgr.CurrentState as GameStateGame;
            if (gameState != null)
            {
                var gameGUIManager = gameState.GUIManager as GUIObserver;
                if (gameGUIManager != null)
                    isObserver = true;
            }

            // The debug fake-red-plug option forces the warning whenever a lobby is active, even
            // with nobody to wait on.
            if (playersWaitingOn.Count > 0 || (OptionsData.Active.Debugging.FakeRedPlugs && Singleton<LobbyManager>.Use.ActiveLobby != null))
            {
                _connectionPoorIcon.Visible = true;

                _consecutiveTimeSpentRedPlugged += elapsedTime;
                // Alpha ramps up over about one second of red plug and then stays clamped at 1.
                _alertLabelFadeInTime = Math.Min(1.0f, _alertLabelFadeInTime + elapsedTime);
                _connectionPoorIcon.Color = Color.White * _alertLabelFadeInTime;

                // Without the platform service, the connection-lost text is set right away and the
                // flag is raised, which stops the timeout branch below from ending the match.
                if (!PlatformManager.Use.ServiceInUse)
                {
                    _alertLabel.Text = Localization.Get(ArmadaData.LocString.RedPlug_ConnectionLost, "");
                    _connectionLost = true;
                }

                // The label shows and the countdown runs only after one full second of unbroken
                // red plug; shorter blips keep the timer pinned at its full value.
                if (_consecutiveTimeSpentRedPlugged >= WAIT_BEFORE_DISCONNECT_LABEL_APPEARS)
                {
                    _alertLabel.Visible = true;
                    
                    //Red plug timer countdown
                    _disconnectTimer -= elapsedTime;
                    // This fires at most once: the flag set inside blocks re-entry on later frames
                    // while the timer stays negative.
                    if (_disconnectTimer < 0 && !_connectionLost)
                    {
                        //Determine when we time out, and tell the server that we timed out
                        GameResult.WinState winState = GameResult.WinState.DRAW;
                        Singleton<LobbyManager>.Use.CustomLobbyController.EndMatchLocally(winState);

                        _alertLabel.Text = Localization.Get(ArmadaData.LocString.RedPlug_ConnectionLost, "");
                        _connectionLost = true;
                    }
                    else if (_disconnectTimer >= 0)
                    {
                        // The timer is rounded to whole seconds, so 42.6 displays as 43, and
                        // Math.Max keeps the shown value from going below 0.
                        _alertLabel.Text = Localization.Format(ArmadaData.LocString.RedPlug_Countdown, ((int)Math.Round(Math.Max(0, _disconnectTimer))).ToString());
                    }
                    else
                    {
                        // This is reached when the timer is negative but the connection was
                        // already marked lost, either by the timeout or by the missing service.
                        _alertLabel.Text = Localization.Get(ArmadaData.LocString.RedPlug_ConnectionLost, "");
                    }
                }
                else //Hasn't been long enough in redplug to show the label yet
                {
                    _disconnectTimer = DISCONNECT_TIMER_TIME;
                }
            }
            else
            {
                _alertLabel.Visible = false;
                _connectionPoorIcon.Visible = false;
                _connectionPoorIcon.Color = Color.White;
                _alertLabelFadeInTime = -0.01f; //To avoid running the fade in code when the player is reconnecting
                _consecutiveTimeSpentRedPlugged = 0.0f;
                // A full reset means the next red plug starts a fresh one-second delay and a fresh
                // 60-second countdown.
                _disconnectTimer = DISCONNECT_TIMER_TIME;
            }
        }
        #endregion Methods
    }
}
