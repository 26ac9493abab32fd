/*
 * Builds the spectator overlay. It has a top strip with one army panel per active, non-neutral
 * faction, and a minimap with time-scale controls at the bottom left. It also adds a connection
 * warning icon, plus a chat log in sessions that are not replays. Show and Hide slide the strip
 * and minimap in and out with animations rather than toggling their visibility. Each Update
 * refreshes the time-scale controls.
 */
using ArmadaData;
using Armada.SessionUtil;
using Microsoft.Xna.Framework;
using Armada.Graphics;
using static ArmadaData.Localization;
using NuclearWinter.UI;
using Armada.Utils;
using Armada.Network;
using static NuclearWinter.UI.AnchoredRect;

namespace Armada
{
    public class ObserverHUD : AnimatedGroup
    {
        public WidgetTimeScaleControl Controls { get { return _controls; } }

        private SessionManager _sessionManager;
        private AnimatedGroup _factionInfoGroup;

        private WidgetMinimapMatchTimer _minimap;
        private WidgetTimeScaleControl _controls;

        protected Label _gameTimer;
        protected Button _timescaleButton;

        private WidgetConnectionIcon _connectionPoorIcon;

        const int CONTROLS_X = 10;
        const int CONTROLS_Y = 5;

        /// <summary>
        /// Durations passed to every show and hide animation.
        /// </summary>
        const float SHOW_TIME = 0.25f;
        const float HIDE_TIME = 0.2f;

        public ObserverHUD(Screen screen, SessionManager sessionManager, LobbyInterface netInterface) : base(screen)
        {
            _sessionManager = sessionManager;

            _factionInfoGroup = new AnimatedGroup(Screen);
            // Starts 205 pixels above the top, hidden, with a height equal to that offset;
            // ShowFactionInfo moves it down to y 25.
            _factionInfoGroup.AnchoredRect = AnchoredRect.CreateFixed(0, -205, screen.Width, 205);
            AddChild(_factionInfoGroup);

            BoxGroup factionInfoBox = new BoxGroup(screen, Orientation.Horizontal, 10, Anchor.Center);
            factionInfoBox.AnchoredRect = AnchoredRect.CreateFixed(0, 5, screen.Width, 177);
            _factionInfoGroup.AddChild(factionInfoBox);

            // Added to the screen root rather than this group, so Show and Hide don't move it. The
            // as-cast yields null when the manager isn't a SessionGameManager.
            _connectionPoorIcon = new WidgetConnectionIcon(screen, _sessionManager as SessionGameManager);
            _connectionPoorIcon.AnchoredRect = AnchoredRect.CreateTopLeftAnchored(50, 235, _connectionPoorIcon.ContentWidth, _connectionPoorIcon.ContentHeight);
            screen.Root.AddChild(_connectionPoorIcon);

            // The box lays the panels out horizontally and centred; inactive and neutral factions
            // get none.
            foreach (var factionKeyValue in _sessionManager.Session.World.Factions)
            {
                if(factionKeyValue.Value.Active && !factionKeyValue.Value.IsNeutral)
                {
                    WidgetArmyInfo infoWidget = new WidgetArmyInfo(Screen, _sessionManager.Session, factionKeyValue.Key);
                    infoWidget.AnchoredRect = AnchoredRect.CreateCentered(400, 200);
                    factionInfoBox.AddChild(infoWidget);
                }
            }

            _minimap = new WidgetMinimapMatchTimer(screen, _sessionManager);
            _controls = new WidgetTimeScaleControl(Screen, _sessionManager);
            // At x -396 only 31 of its 427 pixels are on screen; Show slides it to x 0 and Hide
            // back to -396.
            _minimap.AnchoredRect = AnchoredRect.CreateBottomLeftAnchored(-396, 0, 427, 296);
            AddChild(_minimap);
            _minimap.AddChild(_controls);

            // Replays get no chat log, so netInterface is used only outside replays.
            if (_sessionManager.Session.Rules.CurrentSessionUsage != GameRules.Usage.Replay)
            {
                WidgetChatLog chatLog = new WidgetChatLog(Screen, _sessionManager.Session, netInterface);
                chatLog.AnchoredRect = AnchoredRect.CreateLeftAnchored(0, 543, 776, 367);

                AddChild(chatLog);
            }
        }

        /// <summary>
        /// Sets Visible before animating; Hide never clears it and only slides the parts away.
        /// </summary>
        public void Show()
        {
            Visible = true;
            ShowFactionInfo();

            _minimap.AnimateTo(0, 0, SHOW_TIME, SHOW_TIME).Ease(UIUtils.EaseBounce);
        }

        public void Hide()
        {
            _minimap.AnimateTo(-396, 0, HIDE_TIME, 0).Ease(UIUtils.EaseInHard);

            HideFactionInfo();
        }

        public void HideFactionInfo()
        {
            _factionInfoGroup.AnimateTo(0, -205, HIDE_TIME, 0).Ease(UIUtils.EaseInHard);
        }

        public void ShowFactionInfo()
        {
            _factionInfoGroup.AnimateTo(0, 25, SHOW_TIME, SHOW_TIME).Ease(UIUtils.EaseBounce);
            Singleton<AudioManager>.Use.PlayCue("event:/ui/game_pane_playerinfo_in");
        }

        public override void Update(float elapsedTime)
        {
            base.Update(elapsedTime);

            UpdateTimescale();
        }

        protected void UpdateTimescale()
        {
            if(_controls != null)
                _controls.UpdateTimeScale();
        }

        /// <summary>
        /// Toggles the time scale: any scale above 1 returns to 1, and anything else, including
        /// values below 1, becomes 2.
        /// </summary>
        protected void OnTimescale(Button origin)
        {
            if (Screen.Game.TimeScale > 1)
            {
                Screen.Game.TimeScale = 1;
                return;
            }
            Screen.Game.TimeScale = 2;
        }

        public void SetTeam(int team)
        {
            _minimap.SetTeam(team);
        }
    }
}
