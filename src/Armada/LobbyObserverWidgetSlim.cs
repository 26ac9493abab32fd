/*
 * Lists the lobby's human spectators on one line beside a spectator icon, and hides itself when
 * there are none. OnLobbyUpdate rebuilds the text and calls UpdateContentSize so the widget's
 * width follows it.
 */
using Armada.Network;
using ArmadaData;
using ArmadaData.Entities;
using Galaxy.Api;
using System;
using System.Linq;
using NuclearWinter.UI;

namespace Armada
{
    public class LobbyObserverWidgetSlim : AnimatedGroup
    {
        private CustomLobbyModel _model;
        private NuclearWinter.UI.Label _spectatorLabel;
        private int _pogWidth;

        public LobbyObserverWidgetSlim(Screen screen, CustomLobbyModel model) : base(screen)
        {
            _model = model;

            NuclearWinter.UI.Image bg = new ArmadaImage(Screen, "ui/menus/buttonhintbg", true);

            _spectatorLabel = new NuclearWinter.UI.Label(Screen, "", Anchor.Start);
            _spectatorLabel.AnchoredRect = AnchoredRect.CreateLeftAnchored(20, 0, 0, 500);
            _spectatorLabel.Font = Screen.Style.Fonts[(int)FontManager.GameFont.SnowstormRegular22];
            _spectatorLabel.Color = _spectatorLabel.BaseColor = GUIManager.MenuTextColor;
            _spectatorLabel.UseEllipsis = true;

            NuclearWinter.UI.Image specIcon = new ArmadaImage(Screen, "ui/menus/icon_specators", false);
            specIcon.AnchoredRect = AnchoredRect.CreateRightAnchored(0, 0, 0, specIcon.ContentWidth);

            AddChild(bg);
            AddChild(_spectatorLabel);
            AddChild(specIcon);

            _pogWidth = specIcon.ContentWidth;
        }

        public void OnLobbyUpdate()
        {
            // Bots are left out even when they are spectators.
            var spectators = _model.LobbyInfo.Players.FindAll(x => (x.PlayerType == PlayerType.Spectator) && (x.NetworkType != NetworkTypes.Bot));
            _spectatorLabel.Text = "";
            if (spectators.Count == 0)
            {
                Visible = false;
                return;
            }
            Visible = true;
            foreach (var spectator in spectators)
            {
                // A separator is added before every name but the first.
                if (_spectatorLabel.Text != "")
                {
                    _spectatorLabel.Text += ", ";
                }
                _spectatorLabel.Text += spectator.Id.Name;
            }
            // Measures the full list first, so HasEllipsis reflects whether it fits in the label's
            // rect.
            UpdateContentSize();
            // When the list is cut off, it is replaced by the first name and a count of the
            // others, so 4 spectators give the first name and "3". A single long name stays
            // ellipsized.
            if(_spectatorLabel.HasEllipsis && spectators.Count > 1)
            {
                _spectatorLabel.Text = Localization.Format(ArmadaData.LocString.LobbyView_SpectatorsList, new string[] { spectators.First().Id.Name, (spectators.Count-1).ToString() });
                UpdateContentSize();
            }
        }

        protected internal override void UpdateContentSize()
        {
            base.UpdateContentSize();
            // The check covers calls that arrive before the constructor has created the label.
            if(_spectatorLabel != null)
            {
                // Width is the label, the icon and a 20-pixel margin.
                ContentWidth = _spectatorLabel.ContentWidth + _pogWidth + 20;
            }
        }
    }
}
