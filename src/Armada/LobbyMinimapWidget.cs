/*
 * Shows a lobby map preview panel with mode and map labels, and acts as a single clickable button.
 * Layout stacks the live minimap, the _fakeMinimap image and a generating icon in one slot.
 * OnModelUpdated refreshes the labels and picks between the live minimap and _fakeMinimap
 * according to whether the lobby shows its map. SetSession feeds a session to the minimap. Clicks
 * anywhere in the hit box are taken by the widget itself and reported through OnClick.
 */
using Microsoft.Xna.Framework;
using Armada.Network;
using ArmadaData;
using ArmadaData.Entities;
using Galaxy.Api;
using Armada.GUI.Core;
using Microsoft.Xna.Framework.Graphics;
using System;
using NuclearWinter;
using NuclearWinter.UI;

namespace Armada
{
    public class LobbyMinimapWidget : AnimatedGroup
    {
        private Minimap _minimap;
        private ArmadaImage _fakeMinimap = null;
        private ArmadaImage _generatingIcon;
        private NuclearWinter.UI.Label _mode;
        private NuclearWinter.UI.Label _mapName;
        private CustomLobbyModel _model;
        /// <summary>
        /// Invoked on a mouse release inside the hit box; it may be left null.
        /// </summary>
        public Action OnClick;

        public LobbyMinimapWidget(Screen screen, CustomLobbyModel model) : base(screen)
        {
            _model = model;
            Layout();
        }

        public void SetSession(Session s)
        {
            _minimap.SetSession(s);
        }

        private void Layout()
        {
            // Clear lets Layout rebuild from scratch without leaving old children behind.
            Clear();

            ArmadaImage bg = new ArmadaImage(Screen, "ui/menus/buttonbg3_big", true);
            // The background is stretched to 1.2 times its image width, so it spans behind the
            // labels and the map.
            bg.AnchoredRect = AnchoredRect.CreateTopLeftAnchored(0, 10, (int)(bg.ContentWidth * 1.2f), bg.ContentHeight);
            AddChild(bg);

            // The live minimap, _fakeMinimap and _generatingIcon share the same 260 by 173
            // top-right rect, so visibility decides which one shows; the generating icon starts
            // hidden.
            _minimap = new Minimap(Screen, 1, AnchoredRect.CreateTopRightAnchored(0, 0, 260, 173), (float)Math.PI / 4);
            AddChild(_minimap);

            _fakeMinimap = new ArmadaImage(Screen, "ui/menus/random_minimap", false);
            _fakeMinimap.AnchoredRect = AnchoredRect.CreateTopRightAnchored(0, 0, 260, 173);
            AddChild(_fakeMinimap);

            _generatingIcon = new ArmadaImage(Screen, "ui/menus/random_minimap_wait", false);
            _generatingIcon.AnchoredRect = AnchoredRect.CreateTopRightAnchored(0, 0, 260, 173);
            AddChild(_generatingIcon);
            _generatingIcon.Visible = false;
            var labelColor = GUIManager.MenuTextColor;
            var grayColor = GUIManager.GrayLabelColor;

            var modeLabel = new NuclearWinter.UI.Label(Screen, Localization.Get(ArmadaData.LocString.CL_Mode), Anchor.Start);
            modeLabel.Font = Screen.Style.Fonts[(int)FontManager.GameFont.SnowstormRegular22];
            modeLabel.Color = modeLabel.BaseColor = grayColor;
            modeLabel.AnchoredRect = AnchoredRect.CreateTopLeftAnchored(25, 25, modeLabel.ContentWidth, modeLabel.ContentHeight);
            AddChild(modeLabel);

            _mode = new NuclearWinter.UI.Label(Screen, "", Anchor.Start);
            _mode.Font = Screen.Style.Fonts[(int)FontManager.GameFont.SnowstormRegular22];
            _mode.Color = _mode.BaseColor = labelColor;
            // Value labels sit to the right of their captions and keep fixed widths of 115 and 135
            // pixels.
            _mode.AnchoredRect = AnchoredRect.CreateTopLeftAnchored(85, 12, 115, 70);
            AddChild(_mode);

            var locLabel = new NuclearWinter.UI.Label(Screen, Localization.Get(ArmadaData.LocString.CL_Map), Anchor.Start);
            locLabel.Font = Screen.Style.Fonts[(int)FontManager.GameFont.SnowstormRegular22];
            locLabel.Color = locLabel.BaseColor = grayColor;
            locLabel.AnchoredRect = AnchoredRect.CreateTopLeftAnchored(160, 25, locLabel.ContentWidth, locLabel.ContentHeight);
            AddChild(locLabel);

            _mapName = new NuclearWinter.UI.Label(Screen, "", Anchor.Start);
            _mapName.Font = Screen.Style.Fonts[(int)FontManager.GameFont.SnowstormRegular22];
            _mapName.Color = _mapName.BaseColor = labelColor;
            _mapName.AnchoredRect = AnchoredRect.CreateTopLeftAnchored(210, 12, 135, 70);
            AddChild(_mapName);

            // The widget reports the minimap's size, not the wider background's.
            ContentWidth = _minimap.ContentWidth;
            ContentHeight = _minimap.ContentHeight;
        }

        private void OnMapUpdated(object sender, Session newSession)
        {
            // A null session leaves the current map as it is.
            if (newSession == null) return;
            _minimap.SetSession(newSession);
            _minimap.Visible = true;
        }

        public override void Update(float elapsedTime)
        {
            base.Update(elapsedTime);
        }

        /// <summary>
        /// Returns itself for any point inside its hit box, so children never receive the click and
        /// the whole panel behaves as one button; points outside fall back to the base search.
        /// </summary>
        public override NuclearWinter.UI.Widget HitTest(Point _point)
        {
            if (!Visible)
            {
                return null;
            }
            if (HitBox.Contains(_point))
            {
                return this;
            }
            return base.HitTest(_point);
        }

        /// <summary>
        /// OnClick fires only if the button is released inside the hit box.
        /// </summary>
        protected internal override void OnMouseUp(Point _hitPoint, int _iButton)
        {
            if (HitBox.Contains(_hitPoint))
            {
                if(OnClick != null)
                {
                    OnClick();
                }
            }
            base.OnMouseUp(_hitPoint, _iButton);
        }

        public void OnModelUpdated()
        {
            _mode.Text = Localization.Get(_model.LobbyInfo.WorldDescription.TeamConfig, "");
            // Any map whose name contains "Random" is shown with the localized random-map text
            // instead of its name.
            if(_model.LobbyInfo.WorldDescription.Name.Contains("Random"))
            {
                _mapName.Text = Localization.Get(ArmadaData.LocString.LobbyView_MapRandom);
            }
            else
            {
                _mapName.Text = _model.LobbyInfo.WorldDescription.Name;
            }
            // The real map shows only when the lobby allows it; otherwise _fakeMinimap covers the
            // slot.
            if (_model.LobbyInfo.ShowMapInUi)
            {
                _fakeMinimap.Visible = false;
                _minimap.Visible = true;
            }
            else
            {
                _fakeMinimap.Visible = true;
                _minimap.Visible = false;
            }
        }

    }
}
