/*
 * Builds the sound options panel: two sliders on a 0 to 10 scale mirror the stored music and
 * effects volumes. Moving a slider writes the new volume into ArmadaData.OptionsData.Active.Sound
 * and pushes it to the AudioManager at once. The panel is placed once in the constructor, while
 * Layout rebuilds only the rows, so RestoreDefaults can replace the stored sound options and call
 * Layout to show the fresh values.
 */
using NuclearWinter.UI;

namespace Armada
{
	class ScreenOptionsAudio : ScreenOptions
	{
		public ScreenOptionsAudio(ArmadaMenuManager menu)
			: base(menu)
		{
			SetTitle(ArmadaData.Localization.Get(ArmadaData.LocString.MM_SoundOptions_Title));

			Contents = new AnimatedGroup(Screen);
			// The panel is centred horizontally from the background texture's width, and its top
			// sits at minus the texture height, so it starts above the visible area; it is 80
			// shorter than the texture.
			Contents.AnchoredRect = AnchoredRect.CreateFixed(new Microsoft.Xna.Framework.Rectangle((Screen.Width - _backgroundTex.Width) / 2, -_backgroundTex.Height, _backgroundTex.Width, _backgroundTex.Height - 80));
			AddChild(Contents);

			BoxContents = new BoxGroup(Screen, Orientation.Vertical);
			BoxContents.AnchoredRect = AnchoredRect.CreateFull(40);

			Contents.AddChild(new ArmadaImage(Screen, _backgroundTex.FilePath, true));

			Contents.AddButtonHint(new ButtonHint(Screen, Microsoft.Xna.Framework.Input.Buttons.B, ArmadaData.Localization.Get(ArmadaData.LocString.MM_Back), GUIManager.ButtonHintTextColor, AudioManager.ButtonStyle.Back, Back), Anchor.Start, orientation: Orientation.Horizontal, spacing: 20);
			Contents.AddButtonHint(new ButtonHint(Screen, Microsoft.Xna.Framework.Input.Buttons.X, ArmadaData.Localization.Get(ArmadaData.LocString.MM_OptionsRestoreDefaultsHint), GUIManager.ButtonHintTextColor, AudioManager.ButtonStyle.Normal, Reset), Anchor.Start, orientation: Orientation.Horizontal, spacing: 20);

			Contents.AddChild(BoxContents);

			Layout();
		}

		protected override void Layout()
		{
			BoxContents.Clear();

			// The stored volume is scaled by 10 and truncated, so 0.75 shows as 7; the handler
			// divides by 10, so touching the slider then stores 0.7.
			Slider sfxVolume = new Slider(Screen, 0, 10, (int)(ArmadaData.OptionsData.Active.Sound.VolumeSound * 10f));
			sfxVolume.ChangeHandler = (int x) => OnSfxSliderChange(sfxVolume);

			Slider musicVolume = new Slider(Screen, 0, 10, (int)(ArmadaData.OptionsData.Active.Sound.VolumeMusic * 10f));
			musicVolume.ChangeHandler = (int x) => OnMusicSliderChange(musicVolume);

			CreateLabelRow(ArmadaData.Localization.Get(ArmadaData.LocString.MM_SoundOptions_MusicVolume));
			CreateWidgetRow(musicVolume);
			CreateLabelRow(ArmadaData.Localization.Get(ArmadaData.LocString.MM_SoundOptions_EffectsVolume));
			CreateWidgetRow(sfxVolume);
		}

		public override void RestoreDefaults()
		{
			ArmadaData.OptionsData.Active.Sound = new ArmadaData.OptionsData.SoundOptions();
			Singleton<AudioManager>.Use.SetCategoryVolume(AudioManager.AudioCategory.SFX, ArmadaData.OptionsData.Active.Sound.VolumeSound );
			Singleton<AudioManager>.Use.SetCategoryVolume(AudioManager.AudioCategory.MUSIC, ArmadaData.OptionsData.Active.Sound.VolumeMusic );
			Layout();
		}

		private void OnSfxSliderChange(Slider s)
		{
			float val = (float)s.Value / 10f;
			// An equal value returns early, so nothing is reapplied and the cue does not replay
			// when the step has not changed.
			if (val == ArmadaData.OptionsData.Active.Sound.VolumeSound)
				return;
			ArmadaData.OptionsData.Active.Sound.VolumeSound = val;
			Singleton<AudioManager>.Use.SetCategoryVolume(AudioManager.AudioCategory.SFX, ArmadaData.OptionsData.Active.Sound.VolumeSound);
			// The effects slider also drives the VO category.
			Singleton<AudioManager>.Use.SetCategoryVolume(AudioManager.AudioCategory.VO, ArmadaData.OptionsData.Active.Sound.VolumeSound);
			Singleton<AudioManager>.Use.PlayCue("event:/ui/menu_nav_roll_mouse", 1f, 0f, 1f);
		}

		private void OnMusicSliderChange(Slider s)
		{
			float val = (float)s.Value / 10f;
			if (val == ArmadaData.OptionsData.Active.Sound.VolumeMusic)
				return;
			ArmadaData.OptionsData.Active.Sound.VolumeMusic = val;
			Singleton<AudioManager>.Use.SetCategoryVolume(AudioManager.AudioCategory.MUSIC, ArmadaData.OptionsData.Active.Sound.VolumeMusic);
		}

	}
}
