/*
 * Shows a one-line summary of the lobby's game mode and map on a small button background, with a
 * map icon at its right edge, and sizes itself to the text. The label is set only in the
 * constructor and in OnLobbyUpdate, so OnLobbyUpdate must be called again whenever the lobby
 * description changes.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using NuclearWinter;
using NuclearWinter.UI;
using System;
using System.Linq;
using Steamworks;
using Armada.Network;
using ArmadaData;
using ArmadaData.Entities;
using Galaxy.Api;
using Armada.GUI.Core;
using static ArmadaData.Bindings;

namespace Armada
{
    public class LobbyMapWidgetSlim : AnimatedGroup
    {
        private CustomLobbyModel _model;
        private NuclearWinter.UI.Label _mapLabel;

        public LobbyMapWidgetSlim(Screen screen, CustomLobbyModel model) : base(screen)
        {
            _model = model;

            ArmadaImage bg = new ArmadaImage(Screen, "ui/menus/buttonbg3_small", true);
            ArmadaImage overlay = new ArmadaImage(Screen, "ui/menus/buttonbg3_small_overlay", true);

            AddChild(bg);

            _mapLabel = new NuclearWinter.UI.Label(Screen, "", Anchor.Start);
            _mapLabel.AnchoredRect = AnchoredRect.CreateLeftAnchored(25, 0, 0, 300);
            _mapLabel.Font = Screen.Style.Fonts[(int)FontManager.GameFont.SnowstormRegular22];
            _mapLabel.Color = _mapLabel.BaseColor = GUIManager.MenuTextColor;
            AddChild(_mapLabel);

            AddChild(overlay);

            ArmadaImage locIcon = new ArmadaImage(Screen, "ui/menus/icon_map", false);
            locIcon.AnchoredRect = AnchoredRect.CreateRightAnchored(0, 0, 0, locIcon.ContentWidth);
            AddChild(locIcon);

            OnLobbyUpdate();
        }

        /// <summary>
        /// Builds the text as "mode - name". A random map shows its seed when the lobby allows the
        /// map to be shown, and a localized random-map string otherwise.
        /// </summary>
        public void OnLobbyUpdate()
        {
            string modeString = Localization.Get(_model.LobbyInfo.WorldDescription.TeamConfig, "");
            string nameString;
            if (_model.LobbyInfo.WorldDescription.Source == SessionDescription.SessionSource.Random)
            {
                if (_model.LobbyInfo.ShowMapInUi)
                {
                    nameString = _model.LobbyInfo.WorldRandomSeed;
                }
                else
                {
                    nameString = Localization.Get(ArmadaData.LocString.LobbyView_MapRandom);
                }
            }
            else
            {
                nameString = _model.LobbyInfo.WorldDescription.Name;
            }
            _mapLabel.Text = modeString + " - " + nameString;
        }

        public override void DoLayout(Microsoft.Xna.Framework.Rectangle _rect)
        {
            base.DoLayout(_rect);
            // Width is the label width, capped at the label's rect width, plus 10 percent and 88
            // pixels. With a 300-pixel rect, a 200-pixel label gives 220 + 88 = 308, and a
            // 400-pixel one gives 330 + 88 = 418.
            ContentWidth = (int)(Math.Min(_mapLabel.ContentWidth, _mapLabel.AnchoredRect.Width) * 1.1f) + 88;
            AnchoredRect.Width = ContentWidth;
        }
    }
}
