/*
 * Builds one player's food HUD: a wood background, the food count drawn with a number overlay, a
 * minimap, and a "farm queued" bar with a farm pog. The constructor picks one of five layouts from
 * size and left, changing textures, anchors and fonts for each. SetPlayer chooses which faction to
 * show, tints the pog and sets the minimap team. Update then reads that faction's food and build
 * queue every frame. The widget's size is fixed at construction from the chosen background.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

using Color = Microsoft.Xna.Framework.Color;

using NuclearWinter.UI;

using ArmadaData;

using Anchor = NuclearWinter.UI.Anchor;

namespace Armada
{
    /// <summary>
    /// Widget for displaying food information
    /// </summary>
    public class WidgetFoodCounter : AnimatedGroup
    {
        #region Fields

        public const int FOOD_COUNTER_WIDTH = 188;

        Armada.GUI.Core.Minimap _minimap = null;
        Session _session = null;
        Label _foodLabel = null;
        int _playerIndex = 0;

        AnimatedGroup _queuedGroup = null;
        CharacterIcon _farmPog = null;
        /// <summary>
        /// The faction is looked up on every access, so it follows the current _playerIndex; the
        /// index must be a key in the world's Factions.
        /// </summary>
        Faction _faction { get { return _session.World.Factions[_playerIndex]; } }

        Color _foodLabelColor = GUIManager.MenuTextColor;
        /// <summary>
        /// This color is used when food is negative.
        /// </summary>
        Color _foodLabelColorRed = GUIManager.CalloutTextColor;

        #endregion

        #region Constructors

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="screen"></param>
        public WidgetFoodCounter(Screen screen, Session session, int size, bool left) :
            base(screen)
        {
            _session = session;

            //base for all sizes - initial values needed to make sure we don't get empty stuff
            ArmadaImage background = new ArmadaImage(screen);
            AddChild(background);
            // These are provisional; the final size is set from the chosen background at the end
            // of the constructor.
            ContentWidth = background.ContentWidth;
            ContentHeight = background.ContentHeight;
            _foodLabel = new Label(Screen, "", Anchor.Start);
            _foodLabel.Color = _foodLabelColor;
            _foodLabel.BaseColor = _foodLabel.Color;
            AddChild(_foodLabel);
            ArmadaImage bgOverlay = new ArmadaImage(screen);
            AddChild(bgOverlay);

            //Farm queued horizontal bar
            _queuedGroup = new AnimatedGroup(Screen);
            AddChild(_queuedGroup);
            _queuedGroup.Visible = false;

            ArmadaImage queuedBG = new ArmadaImage(screen, "ui/menus/buttonhint_woodbg", true);
            // The queued background is stretched to 1.3 times its texture width and starts 30 px
            // right, so the 60 px farm pog at the origin overlaps its left end.
            queuedBG.AnchoredRect = AnchoredRect.CreateFixed(30, 0, (int)(queuedBG.ContentWidth * 1.3f), queuedBG.ContentHeight);
            _queuedGroup.AddChild(queuedBG);
            Label queuedLabel = new Label(screen, Localization.Get(ArmadaData.LocString.GameView_FarmQueued, ""), Anchor.Center, GUIManager.MenuTextColor);
            queuedLabel.AnchoredRect = AnchoredRect.CreateTopAnchored(10, 20, 0, 20);
            _queuedGroup.AddChild(queuedLabel);
            _farmPog = new CharacterIcon(screen, "unitbar_circlebg", null, SpriteData.GetData("timer_circle"), Point.Zero);
            _farmPog.Scale = 0.5f;
            _farmPog.TimerScale = 1.0f;
            _farmPog.AnchoredRect = AnchoredRect.CreateFixed(0, 0, 60, 60);
            // The pog always shows the farm structure; SetPlayer later tints it with the faction
            // color.
            _farmPog.SetStructure(DataSet.Active.FarmData, true, false);
            _queuedGroup.AddChild(_farmPog);

            // A size of 2 uses the foodmap textures and adds a food caption label. A size of 1
            // uses the splitscreen textures, and any other value uses the splitscreen4 textures
            // with the observer number font.
            if (size == 2)
            {
                background.DataTex = new DataTexture("atlas", "ui", "foodmap_woodbg");
                background.AnchoredRect = AnchoredRect.CreateBottomLeftAnchored(0, 0, background.ContentWidth, background.ContentHeight);

                Label foodFromLabel = new Label(Screen, Localization.Get(ArmadaData.LocString.HUD_Food, ""), Anchor.Center);
                foodFromLabel.AnchoredRect = AnchoredRect.CreateBottomLeftAnchored(260, 13, 150, 20);
                foodFromLabel.BaseColor = foodFromLabel.Color = GUIManager.CalloutTextColor * 0.85f; 
                foodFromLabel.Font = Screen.Style.Fonts[(int)FontManager.GameFont.eTinyFont];
                AddChild(foodFromLabel);

                bgOverlay.DataTex = new DataTexture("atlas", "ui", "foodmap_numberoverlay");
                bgOverlay.AnchoredRect = AnchoredRect.CreateFixed(365, 86, 215, 75);
                _foodLabel.AnchoredRect = AnchoredRect.CreateFixed(365, 100, 300, 75);
                _foodLabel.Font = Screen.Style.Fonts[(int)FontManager.GameFont.eNumberFoodFont];
                _queuedGroup.AnchoredRect = AnchoredRect.CreateBottomLeftAnchored(400, 80, 231, 73);
                // Every branch creates the minimap, so _minimap is non-null once the constructor
                // finishes.
                _minimap = new Armada.GUI.Core.Minimap(Screen, 3, AnchoredRect.CreateBottomLeftAnchored(-30, -10, 450, 300));
            
            }
            else if(size == 1)
            {
                if (left)
                {
                    background.DataTex = new DataTexture("atlas", "ui", "splitscreen_infoanchor_left");
                    background.AnchoredRect = AnchoredRect.CreateTopLeftAnchored(0, 0, background.ContentWidth, background.ContentHeight);
                    bgOverlay.DataTex = new DataTexture("atlas", "ui", "splitscreen_infoanchor_left_woodoverlay");
                    bgOverlay.AnchoredRect = AnchoredRect.CreateTopLeftAnchored(0, 0, bgOverlay.ContentWidth, bgOverlay.ContentHeight);
                    _foodLabel.AnchoredRect = AnchoredRect.CreateTopLeftAnchored(295, 0, 300, 95);
                    _foodLabel.Font = Screen.Style.Fonts[(int)FontManager.GameFont.eNumberSplitScreenFood];
                    _queuedGroup.AnchoredRect = AnchoredRect.CreateTopLeftAnchored(270, 80, 231, 73);
                    _minimap = new Armada.GUI.Core.Minimap(Screen, 3, AnchoredRect.CreateTopLeftAnchored(-15, -5, 300, 180));
                }
                else
                {
                    background.DataTex = new DataTexture("atlas", "ui", "splitscreen_infoanchor_right");
                    background.AnchoredRect = AnchoredRect.CreateTopRightAnchored(0, 0, background.ContentWidth, background.ContentHeight);
                    bgOverlay.DataTex = new DataTexture("atlas", "ui", "splitscreen_infoanchor_right_woodoverlay");
                    bgOverlay.AnchoredRect = AnchoredRect.CreateTopRightAnchored(0, 0, bgOverlay.ContentWidth, bgOverlay.ContentHeight);
                    // Right-side layouts right-align the number so its digits stay against the
                    // right anchor as the count changes length.
                    _foodLabel.Anchor = Anchor.End;
                    _foodLabel.AnchoredRect = AnchoredRect.CreateTopRightAnchored(295, 0, 300, 95);
                    _foodLabel.Font = Screen.Style.Fonts[(int)FontManager.GameFont.eNumberSplitScreenFood];
                    _queuedGroup.AnchoredRect = AnchoredRect.CreateTopRightAnchored(240, 80, 231, 73);
                    _minimap = new Armada.GUI.Core.Minimap(Screen, 3, AnchoredRect.CreateTopRightAnchored(-15, -5, 300, 180));
                }
            }
            else
            {
                if (left)
                {
                    background.DataTex = new DataTexture("atlas", "ui", "splitscreen4_infoanchor_left");
                    background.AnchoredRect = AnchoredRect.CreateTopLeftAnchored(0, 0, background.ContentWidth, background.ContentHeight);
                    bgOverlay.DataTex = new DataTexture("atlas", "ui", "splitscreen4_infoanchor_left_woodoverlay");
                    bgOverlay.AnchoredRect = AnchoredRect.CreateTopLeftAnchored(0, 0, bgOverlay.ContentWidth, bgOverlay.ContentHeight);
                    _foodLabel.AnchoredRect = AnchoredRect.CreateTopLeftAnchored(245, 0, 300, 75);
                    _foodLabel.Font = Screen.Style.Fonts[(int)FontManager.GameFont.eNumberObserverFood];
                    _queuedGroup.AnchoredRect = AnchoredRect.CreateTopLeftAnchored(205, 65, 231, 73);
                    _minimap = new Armada.GUI.Core.Minimap(Screen, 3, AnchoredRect.CreateTopLeftAnchored(-20, -10, 245, 160));
                }
                else
                {
                    background.DataTex = new DataTexture("atlas", "ui", "splitscreen4_infoanchor_right");
                    background.AnchoredRect = AnchoredRect.CreateTopRightAnchored(0, 0, background.ContentWidth, background.ContentHeight);
                    bgOverlay.DataTex = new DataTexture("atlas", "ui", "splitscreen4_infoanchor_right_woodoverlay");
                    bgOverlay.AnchoredRect = AnchoredRect.CreateTopRightAnchored(0, 0, bgOverlay.ContentWidth, bgOverlay.ContentHeight);
                    _foodLabel.Anchor = Anchor.End;
                    _foodLabel.AnchoredRect = AnchoredRect.CreateTopRightAnchored(245, 0, 300, 75);
                    _foodLabel.Font = Screen.Style.Fonts[(int)FontManager.GameFont.eNumberObserverFood];
                    _queuedGroup.AnchoredRect = AnchoredRect.CreateTopRightAnchored(165, 65, 231, 73);
                    _minimap = new Armada.GUI.Core.Minimap(Screen, 3, AnchoredRect.CreateTopRightAnchored(-20, -10, 245, 160));
                }
            }

            // The minimap gets the session here; its team is set only when SetPlayer runs.
            _minimap.SetSession(session);
            AddChild(_minimap);

            // The final size is the chosen background's size; the overlay, minimap and queued bar
            // do not change it.
            ContentWidth = background.ContentWidth;
            ContentHeight = background.ContentHeight;
        }

        #endregion Constructors

        #region Methods

        /// <summary>
        /// The empty body skips the base calculation, so the size set from the background in the
        /// constructor is kept.
        /// </summary>
        protected internal override void UpdateContentSize()
        {
        }

        public override void Update(float elapsedTime)
        {
            base.Update(elapsedTime);

            if (_session.World != null && _faction != null)
            {
                int foodDisplay = (int)_faction.Food;
                // Negative food is shown as its absolute value in the callout color, so the color
                // alone marks a deficit. Both branches cap the number at 9999; for example, -20
                // shows a red 20 and 12345 shows 9999.
                if (foodDisplay < 0)
                {
                    _foodLabel.Color = _foodLabelColorRed;
                    _foodLabel.Text = Math.Min(9999,Math.Abs(foodDisplay)).ToString();
                }
                else
                {
                    _foodLabel.Color = _foodLabelColor;
                    _foodLabel.Text = Math.Min(9999,foodDisplay).ToString();
                }
                // The bar shows while the faction's army has anything in its build queue.
                _queuedGroup.Visible = _session.World.Factions[_playerIndex].Army.BuildQueue.Count > 0;
            }
        }

        /// <summary>
        /// Call this to show any player other than index 0; it reads _faction straight away, so the
        /// index must already exist in the session's factions.
        /// </summary>
        public void SetPlayer(int playerIndex)
        {
            _playerIndex = playerIndex;
            _farmPog.TintColor = _faction.Color;
            if (_minimap != null)
            {
                _minimap.SetTeam(_faction.Team);
            }
        }

        #endregion Methods
    }
}
