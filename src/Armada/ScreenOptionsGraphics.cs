/*
 * Builds the graphics options panel from the stored ArmadaData.OptionsData.Active.Graphics values:
 * drop-downs for window mode, resolution, graphics quality and video quality, and check boxes for
 * vsync and minimap fog of war. Each change handler writes straight into the stored options, and
 * several also assign RequiresRestart. Each assignment overwrites the last, so the most recent
 * such change decides the flag. Resolution entries come from the default adapter's supported modes
 * wrapped in ResolutionOption, with a fallback entry for Resolution.Mode, and window modes come
 * from the WindowMode enum. RestoreDefaults swaps in a fresh GraphicsOptions and calls Layout,
 * which clears and rebuilds every row.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework.Graphics;
using NuclearWinter.UI;

using NuclearWinter;
using ArmadaData;

namespace Armada
{
	class ScreenOptionsGraphics : ScreenOptions
	{
		public ScreenOptionsGraphics(ArmadaMenuManager menu)
			: base(menu, ArmadaData.Localization.Get(ArmadaData.LocString.MM_GraphicsOptions_Title))
		{
			// The panel grows by 100 once, so a RestoreDefaults rebuild keeps its size.
			Contents.AnchoredRect.Height += 100;
			Layout();
		}

		/// <summary>
		/// Holds either a DisplayMode or an explicit width and height; Width and Height read from
		/// the mode when one was given and from the stored pair otherwise.
		/// </summary>
		public class ResolutionOption
		{
			DisplayMode Mode;
			private int _width;
			private int _height;

			public int Width { get { return Mode == null ? _width : Mode.Width; } }
			public int Height { get { return Mode == null ? _height : Mode.Height; } }


			public ResolutionOption(DisplayMode displayMode)
			{
				Mode = displayMode;
			}

			public ResolutionOption(int width, int height)
			{
				_width = width;
				_height = height;
				Mode = null;
			}

			public static bool MatchesNative(ResolutionOption opt)
			{
				if (opt == null)
					return false;
				// Only width and height are compared against Resolution.Mode, so modes that differ
				// in other DisplayMode fields all match.
				return opt.Width == Resolution.Mode.Width && opt.Height == Resolution.Mode.Height;
			}

			public override string ToString()
			{
				return string.Format("{0}x{1}", Width, Height);
			}
		}

		protected override void Layout()
		{
			BoxContents.Clear();

			var windowModes = GetWindowModes();
			// Window mode items carry their enum value as Tag, so the stored Display is found by
			// comparing tags.
			var defaultWindowMode = windowModes.FindIndex(x => ((ArmadaData.OptionsData.GraphicsOptions.WindowMode)x.Tag) == ArmadaData.OptionsData.Active.Graphics.Display);
			var displayMode = new DropDownBox(Screen, windowModes, defaultWindowMode);

			// This value is captured once per Layout, so picking the original mode again clears
			// RequiresRestart, while any other pick sets it.
			var originalWindowMode = ArmadaData.OptionsData.Active.Graphics.Display;
			displayMode.ChangeHandler = (x) =>
				{
					RequiresRestart = (ArmadaData.OptionsData.GraphicsOptions.WindowMode)(x.SelectedItem.Tag) != originalWindowMode;
					OnWindowModeChanged((ArmadaData.OptionsData.GraphicsOptions.WindowMode)(x.SelectedItem.Tag));
				};

			CreateLabelRow(ArmadaData.Localization.Get(ArmadaData.LocString.MM_GraphicsOptions_DisplayMode));
			CreateWidgetRow(displayMode);

			var resolutions = GetResolutions();
			int defaultRes = resolutions.FindIndex(x => ResolutionOption.MatchesNative(x.Tag as ResolutionOption));
			DropDownBox resBox = new DropDownBox(Screen, resolutions, defaultRes);
			// A restart is flagged whenever the picked size differs from Resolution.Mode, for
			// example 1280x720 against a 1920x1080 mode.
			resBox.ChangeHandler = x => { RequiresRestart = !ResolutionOption.MatchesNative(x.SelectedItem.Tag as ResolutionOption); OnResolutionChanged(x.SelectedItem.Tag as ResolutionOption); };

			CreateLabelRow(ArmadaData.Localization.Get(ArmadaData.LocString.MM_GraphicsOptions_Resolution));
			CreateWidgetRow(resBox);

			List<DropDownItem> graphicsQualities = new List<NuclearWinter.UI.DropDownItem>();
			DropDownBox graphicsQualityBox = new DropDownBox(Screen, graphicsQualities, 0);
			graphicsQualityBox.ChangeHandler = (box) =>
			{
				ArmadaData.OptionsData.Active.Graphics.GraphicsQuality = (ArmadaData.OptionsData.GraphicsQualityTypes)box.SelectedItem.Tag;
			};
			// Values 0 to 3 of GraphicsQualityTypes become items in order, and the selection moves
			// to index i only when the stored quality equals that value.
			for (int i = 0; i < 4; i++)
			{
				graphicsQualities.Add(new DropDownItem(Screen, ArmadaData.Localization.Get((ArmadaData.OptionsData.GraphicsQualityTypes)i), (ArmadaData.OptionsData.GraphicsQualityTypes)i));
				if (ArmadaData.OptionsData.Active.Graphics.GraphicsQuality == (ArmadaData.OptionsData.GraphicsQualityTypes)i)
					graphicsQualityBox.SelectedItemIndex = i;
			}
			CreateLabelRow(ArmadaData.Localization.Get(ArmadaData.LocString.MM_GraphicsOptions_Quality));
			CreateWidgetRow(graphicsQualityBox);

			List<DropDownItem> cinematicQualities = new List<NuclearWinter.UI.DropDownItem>();
			DropDownBox cinematicQualityBox = new DropDownBox(Screen, cinematicQualities, 0);
			cinematicQualityBox.ChangeHandler = (box) =>
			{
				ArmadaData.OptionsData.Active.Graphics.CinematicQuality = (ArmadaData.OptionsData.GraphicsOptions.CinematicQualitySetting)box.SelectedItem.Tag;
			
				// Any video quality pick flags a restart, even one equal to the stored setting.
				RequiresRestart = true;
			};
			for (int i = 0; i < 2; i++)
			{
				cinematicQualities.Add(new DropDownItem(Screen, ArmadaData.Localization.Get((ArmadaData.OptionsData.GraphicsOptions.CinematicQualitySetting)i), (ArmadaData.OptionsData.GraphicsOptions.CinematicQualitySetting)i));
				if (ArmadaData.OptionsData.Active.Graphics.CinematicQuality == (ArmadaData.OptionsData.GraphicsOptions.CinematicQualitySetting)i)
					cinematicQualityBox.SelectedItemIndex = i;
			}
			CreateLabelRow(ArmadaData.Localization.Get(ArmadaData.LocString.MM_GraphicsOptions_VideoQuality));
			CreateWidgetRow(cinematicQualityBox);

			var vsync = new CheckBox(Screen, ArmadaData.Localization.Get(ArmadaData.LocString.MM_GraphicsOptions_VSync), null)
			{
				CheckState = ArmadaData.OptionsData.Active.Graphics.Vsync ? CheckBoxState.Checked : CheckBoxState.Unchecked,
				ChangeHandler = (Box, state) =>
				{
					// The comparison runs before the stored value is overwritten: with Vsync
					// stored as true, unchecking gives true != false, so a restart is flagged.
					RequiresRestart = ArmadaData.OptionsData.Active.Graphics.Vsync != (state == CheckBoxState.Checked);
					ArmadaData.OptionsData.Active.Graphics.Vsync = state == CheckBoxState.Checked;
				}
			};
			CreateWidgetRow(vsync);

			var mapFog = new CheckBox(Screen, ArmadaData.Localization.Get(ArmadaData.LocString.MM_Minimap_FogOfWar), null)
			{
				CheckState = ArmadaData.OptionsData.Active.Graphics.MapFogOfWarActive ? CheckBoxState.Checked : CheckBoxState.Unchecked,
				ChangeHandler = (Box, state) =>
				{
					ArmadaData.OptionsData.Active.Graphics.MapFogOfWarActive = state == CheckBoxState.Checked;
				}
			};
			CreateWidgetRow(mapFog);
		}

		public override void RestoreDefaults()
		{
			ArmadaData.OptionsData.Active.Graphics = new ArmadaData.OptionsData.GraphicsOptions();
			Layout();
		}

		protected void OnResolutionChanged(ResolutionOption res)
		{
			// The size is read through Width and Height, so the fallback option without a
			// DisplayMode is stored the same way.
			ArmadaData.OptionsData.Active.Graphics.ResolutionWidth = res.Width;
			ArmadaData.OptionsData.Active.Graphics.ResolutionHeight = res.Height;
		}

		protected List<DropDownItem> GetResolutions()
		{
			List<DropDownItem> resolutions = new List<DropDownItem>();
			bool nativeFound = false;
			foreach (var mode in GraphicsAdapter.DefaultAdapter.SupportedDisplayModes)
			{
				if (Resolution.IsValidDisplayMode(mode))
				{
					var opt = new ResolutionOption(mode);
					var item = new DropDownItem(Screen, opt.ToString(), opt);
					if (ResolutionOption.MatchesNative(opt))
						nativeFound = true;
					resolutions.Add(item);
				}
			}

			// If no valid adapter mode matched, a ResolutionOption for Resolution.Mode is
			// appended, so Layout's default lookup has a matching entry.
			if (!nativeFound)
			{
				var opt = new ResolutionOption(Resolution.Mode.Width, Resolution.Mode.Height);
				var item = new DropDownItem(Screen, opt.ToString(), opt);
				resolutions.Add(item);
			}

			return resolutions;

		}

		protected void OnWindowModeChanged(ArmadaData.OptionsData.GraphicsOptions.WindowMode windowMode)
		{
			ArmadaData.OptionsData.Active.Graphics.Display = windowMode;
		}

		protected List<DropDownItem> GetWindowModes()
		{
			List<DropDownItem> modes = new List<DropDownItem>();

			// This adds one item per WindowMode value in the enum's value order, each tagged with
			// that value.
			foreach (ArmadaData.OptionsData.GraphicsOptions.WindowMode t in Enum.GetValues(typeof(ArmadaData.OptionsData.GraphicsOptions.WindowMode)))
			{
				var item = new DropDownItem(Screen, ArmadaData.Localization.Get(t), t);
				modes.Add(item);
			}

			return modes;
		}
				
	}
}
