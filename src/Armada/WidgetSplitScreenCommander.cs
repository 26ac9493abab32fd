/*
 * Shows one player's split-screen HUD panel: a commander portrait with an XP ring, the level,
 * gristmill and farm counts, food, and a minimap. The side is chosen from the rect passed in: a
 * rect with a Left value gets the left-side art and positions, and any other rect gets mirrored
 * right-side ones. The panel shows nothing until SetArmy supplies a faction. Update then polls
 * that faction every frame and plays a level-up banner animation whenever the commander's level
 * rises.
 */
using NuclearWinter.UI;
using ArmadaData;
using Microsoft.Xna.Framework;
using System;
using ArmadaDebug;
using System.Linq;
using Armada.GUI.Core;
using Armada.GUI.Widgets;

namespace Armada
{
    public class WidgetSplitScreenCommander : AnimatedGroup
    {
        private Session _session;
        private Faction _faction;

        private CharacterIcon _portrait;
        private Minimap _minimap;
        private ImageLabel _levelUpLabel;
        private ImageLabel _levelLabel;
        private ImageLabel _hqLabel;
        private ImageLabel _farmLabel;
        private Label _foodLabel;

        /// <summary>
        /// The level seen on the previous Update, starting at 0. If the commander is already above
        /// level 0 on the first update, the banner plays once.
        /// </summary>
        private int _lastLevelNumber = 0;
        private Color _textColor = GUIManager.GrayLabelColor;
        private Color _foodLabelColor = GUIManager.MenuTextColor;
        private Color _foodLabelColorRed = GUIManager.CalloutTextColor;

        public WidgetSplitScreenCommander(Screen screen, Session session, AnchoredRect rect)
            : base(screen)
        {
            _session = session;
            AnchoredRect = rect;
            // The side test relies only on whether the passed rect defines a Left offset.
            bool isTriggerLeft = rect.Left.HasValue;
            Image infoImage;
            if (isTriggerLeft)
            {
                infoImage = new ArmadaImage(Screen, new DataTexture("atlas", "ui", "splitscreen_infoanchor_left"), true);
            }
            else
            {
                infoImage = new ArmadaImage(Screen, new DataTexture("atlas", "ui", "splitscreen_infoanchor_right"), true);
            }
            AddChild(infoImage);

            _foodLabel = new Label(Screen, "", Anchor.Center);
            if (isTriggerLeft)
            {
                // On the left panel the food text is left-aligned inside its box; on the right
                // panel it is right-aligned, so the number hugs the outer art either way.
                _foodLabel.AnchoredRect = AnchoredRect.CreateFixed(490, 15, 190, 60);
                _foodLabel.Anchor = Anchor.Start;
            }
            else
            {
                _foodLabel.AnchoredRect = AnchoredRect.CreateFixed(30, 15, 190, 60);
                _foodLabel.Anchor = Anchor.End;

            }
            _foodLabel.Font = Screen.Style.Fonts[(int)FontManager.GameFont.eNumberSplitScreenFood];
            _foodLabel.BaseColor = GUIManager.GrayLabelColor;
            AddChild(_foodLabel);

            Image woodOverlayImage;
            if (isTriggerLeft)
            {
                woodOverlayImage = new ArmadaImage(Screen, new DataTexture("atlas", "ui", "splitscreen_infoanchor_left_woodoverlay"), true);
            }
            else
            {
                woodOverlayImage = new ArmadaImage(Screen, new DataTexture("atlas", "ui", "splitscreen_infoanchor_right_woodoverlay"), true);
            }
            AddChild(woodOverlayImage);

            // The level-up banner starts 200 px outside the panel edge, so it stays off-panel
            // until Update slides it in.
            _levelUpLabel = new ImageLabel(screen, new DataTexture("atlas", "ui", "blackbg_keymessage"), "Level Up! +10 health!", GUIManager.GameTextColor, Screen.Style.Fonts[(int)FontManager.GameFont.eHudChatFont], false);
            if (isTriggerLeft)
            {
                _levelUpLabel.AnchoredRect = AnchoredRect.CreateTopLeftAnchored(-200, 90, 200, 50);
            }
            else
            {
                _levelUpLabel.AnchoredRect = AnchoredRect.CreateTopRightAnchored(-200, 90, 200, 50);
            }
            _levelUpLabel.Image.Stretch = true;
            _levelUpLabel.Image.AnchoredRect = AnchoredRect.CreateFull(0, 0, 0, 0);
            AddChild(_levelUpLabel);

            // The portrait's timer ring is reused to show progress toward the next level. SetArmy
            // supplies the background image.
            _portrait = new CharacterIcon(screen, null, null, SpriteData.GetData("timer_circle"), Point.Zero);
            _portrait.TimerScale = 1f;
            if (isTriggerLeft)
            {
                _portrait.AnchoredRect = AnchoredRect.CreateFixed(230, 5, 100, 100);
            }
            else
            {
                _portrait.AnchoredRect = AnchoredRect.CreateFixed(385, 5, 100, 100);
            }
            AddChild(_portrait);

            _levelLabel = new ImageLabel(Screen, new DataTexture("atlas", "ui", "commander_levelbg"), "1", _textColor, Screen.Style.Fonts[(int)FontManager.GameFont.eNumberLevelFont]);
            if (isTriggerLeft)
            {
                _levelLabel.AnchoredRect = AnchoredRect.CreateFixed(252, 70, 57, 58);
            }
            else
            {
                _levelLabel.AnchoredRect = AnchoredRect.CreateFixed(408, 70, 57, 58);
            }

            AddChild(_levelLabel);

            _hqLabel = new ImageLabel(Screen, new DataTexture("atlas", "ui", "commander_hqbg"), "1", _textColor, Screen.Style.Fonts[(int)FontManager.GameFont.eNumberFarmFont]);
            if (isTriggerLeft)
            {
                _hqLabel.AnchoredRect = AnchoredRect.CreateFixed(330, 45, 51, 49);
            }
            else
            {
                // The right-side x positions put the gristmill and farm labels in swapped order
                // compared with the left layout.
                _hqLabel.AnchoredRect = AnchoredRect.CreateFixed(333, 45, 51, 49);
            }
            AddChild(_hqLabel);

            _farmLabel = new ImageLabel(Screen, new DataTexture("atlas", "ui", "commander_farmbg"), "1", _textColor, Screen.Style.Fonts[(int)FontManager.GameFont.eNumberFarmFont]);
            if (isTriggerLeft)
            {
                _farmLabel.AnchoredRect = AnchoredRect.CreateFixed(380, 45, 50, 49);
            }
            else
            {
                _farmLabel.AnchoredRect = AnchoredRect.CreateFixed(288, 45, 50, 49);
            }
            AddChild(_farmLabel);

            if (isTriggerLeft)
            {
                // The minimap pokes out 15 px and 10 px past the panel's outer corner on whichever
                // side is used.
                _minimap = new Minimap(Screen, 1, AnchoredRect.CreateTopLeftAnchored(-15, -10, 260, 173));
            }
            else
            {
                _minimap = new Minimap(Screen, 1, AnchoredRect.CreateTopRightAnchored(-15, -10, 260, 173));
            }
            _minimap.SetSession(_session);
            AddChild(_minimap);

            ContentWidth = infoImage.ContentWidth;
            ContentHeight = infoImage.ContentHeight;
        }

        /// <summary>
        /// Must be called before Update shows anything. It also points the portrait art and the
        /// minimap's team at this faction.
        /// </summary>
        public void SetArmy(Faction faction)
        {
            _faction = faction;
            _portrait.SetBackgroundTexture(faction.Data.Pog);
            _minimap.SetTeam(_faction.Team);
        }

        public override void Update(float _fElapsedTime)
        {
            base.Update(_fElapsedTime);
            // Skips all polling until a faction with a commander is present.
            if (_faction == null || _faction.Commander == null)
                return;

            // Levels are stored from 0, so a stored level of 0 is shown as "1".
            _levelLabel.Text = (_faction.Commander.Level + 1).ToString();
            if (_faction.Commander.Level > _lastLevelNumber)
            {
                // Slides the banner in to x 300 over 0.5 s with a bounce ease, then fades it out.
                // After that it moves it back to x -300 over 0.1 s and restores full opacity, so
                // the next level-up starts visible and off-panel.
                _levelUpLabel
                    .AnimateTo(300, _levelUpLabel.Y, 0.5f)
                    .OnComplete(() => 
                    {
                        _levelUpLabel.FadeOut(0.4f, 5f)
                                     .OnComplete(() => 
                                     { 
                                         _levelUpLabel.AnimateTo (-300, _levelUpLabel.Y, 0.1f).OnComplete(() => 
                                         { 
                                             _levelUpLabel.Opacity = 1f; 
                                         }).Ease(UIUtils.EaseOut); 
                                     });
                    })
                    .Ease(UIUtils.EaseBounce);
            }

            // Food is truncated to an int before display.
            UpdateFoodCount((int) _faction.Food);
            _hqLabel.Text = _faction.Gristmills.Count.ToString();
            _farmLabel.Text = _faction.Farms.Count.ToString();
            _portrait.TimerColor = GUIManager.GameTextColor;
            _portrait.SetTimer((float)_faction.Commander.GetLevelXPProgress());
            // Recorded last, so the level comparison above always uses the previous frame's value.
            _lastLevelNumber = _faction.Commander.Level;
        }

        /// <summary>
        /// Negative food turns the text to the callout color, and values are capped at 9999 for
        /// display. For example, 12000 shows "9999" and -5 shows "-5".
        /// </summary>
        public void UpdateFoodCount(int food)
        {
            if (food < 0)
                _foodLabel.Color = _foodLabelColorRed;
            else
                _foodLabel.Color = _foodLabelColor;

            _foodLabel.Text = Math.Min(9999, food).ToString();
        }
    }
}
