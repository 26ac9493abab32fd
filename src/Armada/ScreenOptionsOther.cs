/*
 * Builds the miscellaneous options panel as a column of check boxes. Each box starts from a flag
 * in ArmadaData.OptionsData.Active.Other and writes its new checked state back to that flag on
 * every change. Layout clears BoxContents before adding rows, so RestoreDefaults can replace the
 * stored options with a fresh OtherOptions and rebuild the column to show the defaults without
 * duplicating rows.
 */
using NuclearWinter.UI;

namespace Armada
{
	class ScreenOptionsOther : ScreenOptions
	{
		public ScreenOptionsOther(ArmadaMenuManager menu)
			: base(menu, ArmadaData.Localization.Get(ArmadaData.LocString.MM_Options_HeadingOptions))
		{
			// The panel grows by 40 once, so a RestoreDefaults rebuild keeps its size.
			Contents.AnchoredRect.Height += 40;
			// This runs after the height is adjusted and fills BoxContents with the rows.
			Layout();
		}
		
		protected override void Layout()
		{
			BoxContents.Clear();

			// Each box maps Checked to true and any other state to false, so a state other than
			// Checked or Unchecked is stored as false.
			var controllerRumble = new CheckBox(Screen, ArmadaData.Localization.Get(ArmadaData.LocString.MM_OtherOptions_ControllerRumble), null)
			{
				CheckState = ArmadaData.OptionsData.Active.Other.ControllerRumble ? CheckBoxState.Checked : CheckBoxState.Unchecked,
				ChangeHandler = (Box, state) =>
				{
					ArmadaData.OptionsData.Active.Other.ControllerRumble = state == CheckBoxState.Checked;
				}
			};
			// Rows appear top to bottom in the order CreateWidgetRow is called.
			CreateWidgetRow(controllerRumble);

			var screenShake = new CheckBox(Screen, ArmadaData.Localization.Get(ArmadaData.LocString.MM_OtherOptions_ScreenShake), null)
			{
				CheckState = ArmadaData.OptionsData.Active.Other.ScreenShake ? CheckBoxState.Checked : CheckBoxState.Unchecked,
				ChangeHandler = (Box, state) =>
				{
					ArmadaData.OptionsData.Active.Other.ScreenShake = state == CheckBoxState.Checked;
				}
			};
			CreateWidgetRow(screenShake);

			var blood = new CheckBox(Screen, ArmadaData.Localization.Get(ArmadaData.LocString.MM_OtherOptions_Blood), null)
			{
				CheckState = ArmadaData.OptionsData.Active.Other.Blood ? CheckBoxState.Checked : CheckBoxState.Unchecked,
				ChangeHandler = (Box, state) =>
				{
					ArmadaData.OptionsData.Active.Other.Blood = state == CheckBoxState.Checked;
				}
			};
			CreateWidgetRow(blood);

			var subtitles = new CheckBox(Screen, ArmadaData.Localization.Get(ArmadaData.LocString.MM_OtherOptions_Subtitles), null)
			{
				CheckState = ArmadaData.OptionsData.Active.Other.Subtitles ? CheckBoxState.Checked : CheckBoxState.Unchecked,
				ChangeHandler = (Box, state) =>
				{
					ArmadaData.OptionsData.Active.Other.Subtitles = state == CheckBoxState.Checked;
				}
			};
			CreateWidgetRow(subtitles);

			var shareKeys = new CheckBox(Screen, ArmadaData.Localization.Get(ArmadaData.LocString.MM_OtherOptions_Controller1SharesKeyboard), null)
			{
				CheckState = ArmadaData.OptionsData.Active.Other.Controller1SharesKeyboard ? CheckBoxState.Checked : CheckBoxState.Unchecked,
				ChangeHandler = (Box, state) =>
				{
					// This is the only option here that flags a restart, and it does so on any
					// toggle, including one that returns to the value the screen opened with.
					RequiresRestart = true;
					ArmadaData.OptionsData.Active.Other.Controller1SharesKeyboard = state == CheckBoxState.Checked;
				}
			};
			CreateWidgetRow(shareKeys);

			var cheats = new CheckBox(Screen, ArmadaData.Localization.Get(ArmadaData.LocString.MM_OtherOptions_EnableCheats), null)
			{
				CheckState = ArmadaData.OptionsData.Active.Other.EnableCheats ? CheckBoxState.Checked : CheckBoxState.Unchecked,
				ChangeHandler = (Box, state) =>
				{
					ArmadaData.OptionsData.Active.Other.EnableCheats = state == CheckBoxState.Checked;
				}
			};
			CreateWidgetRow(cheats);

			var autoReplays = new CheckBox(Screen, ArmadaData.Localization.Get(ArmadaData.LocString.MM_OtherOptions_AutosaveReplays), null)
			{
				CheckState = ArmadaData.OptionsData.Active.Other.AutosaveReplays ? CheckBoxState.Checked : CheckBoxState.Unchecked,
				ChangeHandler = (box, state) =>
				{
					ArmadaData.OptionsData.Active.Other.AutosaveReplays = state == CheckBoxState.Checked;
				}
			};
			CreateWidgetRow(autoReplays);

			// Unlike the other rows, this label is looked up by a literal text key instead of a
			// LocString value.
			var streamerMode = new CheckBox(Screen, ArmadaData.Localization.Get("Streamer Mode"), null)
			{
				CheckState = ArmadaData.OptionsData.Active.Other.StreamerMode ? CheckBoxState.Checked : CheckBoxState.Unchecked,
				ChangeHandler = (box, state) =>
				{
					ArmadaData.OptionsData.Active.Other.StreamerMode = state == CheckBoxState.Checked;
				}
			};
			CreateWidgetRow(streamerMode);
		}

		public override void RestoreDefaults()
		{
			// Assigning a new OtherOptions discards every change made on this screen; Layout then
			// rereads each flag from it.
			ArmadaData.OptionsData.Active.Other = new ArmadaData.OptionsData.OtherOptions();
			Layout();
		}
	}
}
