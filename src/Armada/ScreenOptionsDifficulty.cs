/*
 * Edits the story-mode difficulty multiplier with a slider from 2 to 18, where each integer step
 * is a tenth, so the range is 0.2 to 1.8. Layout rebuilds the box from the stored value. Slider
 * moves write the new multiplier straight into the active options and refresh a percentage label.
 * The X hint resets the value to 1.0. Leaving with any value other than 1.0 pushes a message about
 * leaderboards before the normal back handling runs.
 */
using ArmadaData;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

using NuclearWinter;
using NuclearWinter.UI;

namespace Armada
{
    class ScreenOptionsDifficulty : ScreenOptions
    {
        private Label _difficultyLabel;

        public ScreenOptionsDifficulty(ArmadaMenuManager menu) : base(menu)
        {
            Contents = new AnimatedGroup(Screen);
            // Centred horizontally, placed one texture height above the top edge, and 80 pixels
            // shorter than the background texture.
            Contents.AnchoredRect = AnchoredRect.CreateFixed(
                new Rectangle((Screen.Width - _backgroundTex.Width) / 2, -_backgroundTex.Height, _backgroundTex.Width, _backgroundTex.Height - 80));
            AddChild(Contents);

            BoxContents = new BoxGroup(Screen, Orientation.Vertical);
            BoxContents.AnchoredRect = AnchoredRect.CreateFull(40);
            Contents.AddChild(new ArmadaImage(Screen, this._backgroundTex.FilePath, true));
            Contents.AddButtonHint(new ButtonHint(Screen, Buttons.B, Localization.Get(LocString.MM_Back), GUIManager.ButtonHintTextColor, AudioManager.ButtonStyle.Back, Back));
            Contents.AddButtonHint(new ButtonHint(Screen, Buttons.X, Localization.Get(LocString.MM_OptionsRestoreDefaultsHint), GUIManager.ButtonHintTextColor, AudioManager.ButtonStyle.Normal, Reset));
            Contents.AddChild(BoxContents);
            Layout();
        }

        protected override void Layout()
        {
            this.BoxContents.Clear();
            // Forgetting the label makes the next UpdateDifficultyIndicator call rebuild both rows
            // in the just-cleared box.
            _difficultyLabel = null;
            // The initial position is the multiplier times ten cast to int, which truncates; a
            // multiplier of 1.0 gives 10.
            Slider storyDifficulty = new Slider(Screen, 2, 18, (int)(OptionsData.Active.Other.StoryModeDifficulty * 10.0f), 2);
            storyDifficulty.ChangeHandler = delegate(int x)
            {
                OnDifficultySliderChange(storyDifficulty);
            };
            UpdateDifficultyIndicator(storyDifficulty);
        }

        public override void RestoreDefaults()
        {
            OptionsData.Active.Other.StoryModeDifficulty = 1.0f;
            // Layout re-reads the stored value, so the slider comes back at 10 and the label at
            // 100%.
            Layout();
        }

        private void OnDifficultySliderChange(Slider s)
        {
            float newValue = s.Value / 10.0f;
            // An unchanged value returns early, so no sound plays and the label is not rewritten.
            if (newValue == OptionsData.Active.Other.StoryModeDifficulty)
            {
                return;
            }
            OptionsData.Active.Other.StoryModeDifficulty = newValue;
            Singleton<AudioManager>.Use.PlayCue("event:/ui/menu_nav_roll_mouse", 1f, 0f, 1f);
            UpdateDifficultyIndicator(s);
        }

        private void UpdateDifficultyIndicator(Slider s)
        {
            // The label and slider rows are created on the first call after Layout clears the
            // box; later calls just rewrite the text and re-anchor the label to its new width.
            if (_difficultyLabel == null)
            {
                // The label shows the multiplier times 100; for example, 1.5 is shown as 150%.
                _difficultyLabel = CreateLabelRow(Localization.Get(ArmadaData.LocString.LobbyView_SelectDifficulty) + ": "+ OptionsData.Active.Other.StoryModeDifficulty * 100.0f + "%");
                CreateWidgetRow(s);
            }
            else
            {
                _difficultyLabel.Text = Localization.Get(ArmadaData.LocString.LobbyView_SelectDifficulty) + ": " + OptionsData.Active.Other.StoryModeDifficulty * 100.0f + "%";
                // Re-anchoring to the new content width keeps the label sized to the changed text.
                _difficultyLabel.AnchoredRect = AnchoredRect.CreateLeftAnchored(0, 0, 0, _difficultyLabel.ContentWidth);
            }
        }


        protected override void Back(Button origin, int gamepadIndex)
        {
            // Compares the float exactly with 1.0, which both RestoreDefaults and slider position
            // 10 produce.
            if(OptionsData.Active.Other.StoryModeDifficulty != 1.0f)
            {
                // The message's callback closes this screen; base.Back still runs right after the
                // message is pushed.
                ScreenMessage<ArmadaMenuManager> sm = new ScreenMessage<ArmadaMenuManager>(this.Manager, Localization.Get(ArmadaData.LocString.PM_No_Leaderboards), PaneStyle.Confirm, delegate() { this.Close(); });
                Manager.Push(sm);
            }
            base.Back(origin, gamepadIndex);
        }
    }
}
