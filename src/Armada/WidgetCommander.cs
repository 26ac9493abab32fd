/*
 * Shows a player's commander in the top-right of the HUD: a portrait pog, the faction name on a
 * wood strip, and a "Starving!" callout. The constructor builds a placeholder layout. SetFaction
 * binds a session and player index, loads the pog and name, and resizes the strip to fit the name.
 * Update then polls the world script each frame. Near the end of starvation it shows the callout
 * and drives the portrait's timer ring.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

using Color = Microsoft.Xna.Framework.Color;

using NuclearWinter.UI;

using Armada.Network;

using ArmadaData;

using Anchor = NuclearWinter.UI.Anchor;
using ImageLabel = Armada.GUI.Widgets.ImageLabel;

namespace Armada
{
    /// <summary>
    /// Widget for displaying commander information
    /// </summary>
    public class WidgetCommander : AnimatedGroup
    {

        #region Fields

        /// <summary>
        /// SetFaction assigns this before _faction, so a non-null _faction in Update implies a
        /// non-null _session.
        /// </summary>
        Session _session = null;
        int _playerIndex = 0;
        Faction _faction = null;
        CharacterIcon _portrait = null;
        Image _woodBG = null;
        Label _name = null;
        ImageLabel _starving = null;

        Color _textColor = GUIManager.GrayLabelColor;

        #endregion

        #region Constructors

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="screen"></param>
        public WidgetCommander(Screen screen) :
            base(screen)
        {
            UIFont cargoFont = Screen.Style.Fonts[(int)FontManager.GameFont.eLargeFont];

            //background
            _woodBG = new Armada.ArmadaImage(screen, new DataTexture("atlas", "ui", "commander_bg"), true);
            // The starting width of 310 is the same cap SetFaction applies once the name is known.
            _woodBG.AnchoredRect = AnchoredRect.CreateTopRightAnchored(80, 25, 310, 74);
            AddChild(_woodBG);

            //Portrait Pog
            _portrait = new CharacterIcon(screen, null, null, SpriteData.GetData("timer_circle"), Point.Zero);
            _portrait.Scale = 0.85f;
            _portrait.AnchoredRect = AnchoredRect.CreateTopRightAnchored(0, 0, 116, 116);
            AddChild(_portrait);

            //Name label
            _name = new Label(screen, "", Anchor.End);
            _name.Font = cargoFont;
            _name.AnchoredRect = AnchoredRect.CreateTopRightAnchored(100, 25, 280, 74);
            AddChild(_name);

            //Starvation label
            _starving = new ImageLabel(screen, new DataTexture("atlas", "ui", "commander_bg"), "Starving!", GUIManager.CalloutTextColor, cargoFont, true);
            _starving.AnchoredRect = AnchoredRect.CreateTopRightAnchored(100, 0, 280, 74);
            AddChild(_starving);

            // The widget's size is taken from the wood strip as first laid out.
            ContentWidth = _woodBG.ContentWidth;
            ContentHeight = _woodBG.ContentHeight;

        }

        #endregion Constructors

        #region Methods

        public void SetFaction(Session session, int playerIndex)
        {
            // On invalid input every field stays unchanged, so the widget keeps showing the
            // faction it had before.
            if (session == null ||
                !session.World.Factions.ContainsKey(playerIndex))
            {
                return;
            }

            _session = session;
            _playerIndex = playerIndex;

            _faction = session.World.Factions[playerIndex];
            // A null entry still records the session and index but leaves _faction null, which
            // makes Update skip its starvation check.
            if (_faction == null)
            {
                return;
            }

            if (_faction.Data != null)
            {
                _portrait.SetBackgroundTexture(_faction.Data.Pog);
            }
            _name.Text = _faction.Identity.Name;

            // The strip shrinks to fit the name plus 30 px of padding and is never wider than 310;
            // for example, a 150 px name gives a 180 px strip.
            _woodBG.AnchoredRect = AnchoredRect.CreateTopRightAnchored(80, 25, Math.Min(_name.ContentWidth + 30, 310), 74);
            // The callout sits just left of the strip, at a right offset of 80 plus the strip
            // width plus a 5 px gap, so the 180 px example lands at 265. Its width is the callout
            // text measured in the name font plus 30, capped at 310.
            _starving.AnchoredRect = AnchoredRect.CreateTopRightAnchored(80 + _woodBG.AnchoredRect.Width + 5, 25, Math.Min((int)_name.Font.MeasureString(_starving.Text).X + 30, 310), 74);
        }

        public override void Update(float _fElapsedTime)
        {
            base.Update(_fElapsedTime);

            if (_faction == null || _faction.Commander == null || _session.World == null)
            {
                return;
            }

			// This is the length of the warning window at the end of starvation, in the same units
			// as StarvationTime and starvation progress.
			FInt warningFlickerStartingTime = (FInt)10;
            // The callout appears only inside the last 10 units; for example, with a
            // StarvationTime of 60, progress must exceed 50.
            var starvingNow = _session.World.Script.IsStarving(_playerIndex) && _session.World.Script.Starvation[_playerIndex].Progress > DataSet.Active.BalanceData.StarvationTime - warningFlickerStartingTime;
            _starving.Visible = starvingNow;

            if (starvingNow)
            {
                // This maps progress through the warning window to 0..1 for the portrait ring; in
                // the 60 example, progress 55 gives (55 - 50) / 10 = 0.5.
                _portrait.SetTimer((float)((_session.World.Script.Starvation[_playerIndex].Progress - (DataSet.Active.BalanceData.StarvationTime - warningFlickerStartingTime)) / warningFlickerStartingTime));
            }

        }

        #endregion Methods
    }
}
