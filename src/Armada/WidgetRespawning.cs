/*
 * Shows a respawn banner made of a background, the localized respawning text and a character pog.
 * The caller drives the pog's timer through UpdateRespawnTimer.
 */
using NuclearWinter.UI;
using ArmadaData;
using Microsoft.Xna.Framework;

namespace Armada
{
    public class WidgetRespawning : AnimatedGroup
    {
        private CharacterIcon _respawnPog;

        public WidgetRespawning(Screen screen)
            : base(screen)
        {
            var font = Screen.Style.Fonts[(int)FontManager.GameFont.eStarvationRetreatFont];

            Group form = new Group(Screen);
            AddChild(form);

            ArmadaImage mainBg = new ArmadaImage(screen, new DataTexture("atlas", "ui", "starvation_mainbg"), true);
            form.AddChild(mainBg);
            form.AnchoredRect = AnchoredRect.CreateTopLeftAnchored(0, 0, mainBg.ContentWidth, mainBg.ContentHeight);

            _respawnPog = new CharacterIcon(Screen, "blank_pog", null, null, new Point());
            // Places the pog 100 px to the left of the form, so it overhangs the background's left
            // edge.
            _respawnPog.AnchoredRect = AnchoredRect.CreateLeftAnchored(-100, 0, 0, 200);
            form.AddChild(_respawnPog);

            Label text = new Label(Screen, Localization.Get(ArmadaData.LocString.GameView_Respawning), Anchor.Center);
            text.Color = GUIManager.CalloutTextColor;
            text.BaseColor = text.Color;
            text.Font = font;
            form.AddChild(text);

            ContentWidth = mainBg.ContentWidth;
            // The reported height is 20 px shorter than the background image.
            ContentHeight = mainBg.ContentHeight - 20;
        }

        /// <summary>
        /// Only the remaining time reaches the pog; totalTime is accepted but not read.
        /// </summary>
        public void UpdateRespawnTimer(FInt timeLeft, FInt totalTime)
        {
            _respawnPog.SetTimer((float)timeLeft);
        }
    }
}
