/*
 * Shows a popup banner naming a defeated enemy. The enemy's commander pog sits at the left edge,
 * partly over a name background, with a localized "enemy defeated" line on top. The constructor
 * builds the layout once, and SetFaction fills in the pog and name for each defeat. The public
 * timing constants give the banner's tween and hold durations.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

using Color = Microsoft.Xna.Framework.Color;

using NuclearWinter.UI;


using ArmadaData;

namespace Armada
{
    /// <summary>
    /// Widget for telling the player which enemy was defeated
    /// </summary>
    public class WidgetEnemyDefeated : AnimatedGroup
    {
        #region Fields

        CharacterIcon _commanderPog;
        ArmadaImage _mainBackground = null;

        Label _nameLabel;

        public const float TWEEN_IN_OUT_TIME = 0.25f;   //MATCH THIS UP WITH WidgetBackgroundTransition.TotalTime()
        public const float HOLD_TIME = 2.0f;

        #endregion

        #region Constructors

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="screen"></param>
        public WidgetEnemyDefeated(Screen screen) :
            base(screen)
        {
            UIFont wigglyWhite = Screen.Style.Fonts[(int)FontManager.GameFont.SnowstormRegular22];

            _mainBackground = new ArmadaImage(screen, "ui/menus/editarmy_armynamebg", true);
            // The background and name label are both inset 50 px from the left, and the group is
            // made 50 px wider than the background to keep that inset.
            _mainBackground.AnchoredRect = AnchoredRect.CreateFull(50, 0, 0, 0);

            Group mainGroup = new Group(Screen);
            mainGroup.AddChild(_mainBackground);
            mainGroup.AnchoredRect = AnchoredRect.CreateTopLeftAnchored(0, 0, _mainBackground.ContentWidth + 50, _mainBackground.ContentHeight);


            _commanderPog = new CharacterIcon(Screen, (StructureData)null, CharacterIcon.CharacterIconBackground.None, CharacterIcon.CharacterIconTab.NoTab);
            // A negative left offset places the pog 50 px outside the group's left edge, with a
            // height of 200.
            _commanderPog.AnchoredRect = AnchoredRect.CreateLeftAnchored(-50, 0, 0, 200);
            _commanderPog.Scale = 1.0f;
            mainGroup.AddChild(_commanderPog);

            _nameLabel = new Label(Screen, "", Anchor.Center);
            _nameLabel.Color = GUIManager.MenuTextColor;
            _nameLabel.BaseColor = _nameLabel.Color;
            _nameLabel.Font = wigglyWhite;
            _nameLabel.AnchoredRect = AnchoredRect.CreateFull(50, 0, 0, 0);
            mainGroup.AddChild(_nameLabel);

            AddChild(mainGroup);
            UpdateContentSize();
        }

        #endregion Constructors

        #region Methods

        /// <summary>
        /// Set the faction that was defeated.
        /// </summary>
        /// <param name="defeatedEnemy"></param>
        public void SetFaction(Faction defeatedEnemy)
        {
            // This dereferences defeatedEnemy and its Data, so both must be non-null.
            _commanderPog.SetIcon(defeatedEnemy.Data.Pog);
            // Without a commander, the label keeps the text from the previous call, or stays empty
            // if there was none.
            if (defeatedEnemy.Commander != null)
            {
                _nameLabel.Text = Localization.Format(LocString.POPUP_EnemyDefeated, defeatedEnemy.Commander.GetData().DisplayName);
            }
        }

        protected internal override void UpdateContentSize()
        {
            base.UpdateContentSize();
            ContentWidth = _mainBackground.ContentWidth + 50;
            // Height is the background's height less 20 px or the pog's height, whichever is
            // larger.
            ContentHeight = Math.Max(_mainBackground.ContentHeight - 20, _commanderPog.ContentHeight);
        }

        #endregion Methods
    }
}
