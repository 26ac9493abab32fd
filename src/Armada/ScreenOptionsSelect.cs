/*
 * Presents the options menu as a button list in which each button pushes a new options screen onto
 * the menu manager, so every visit builds its panel afresh from the stored options.
 */
using NuclearWinter.UI;
using ArmadaData;
using NuclearWinter;

namespace Armada
{
	class ScreenOptionsSelect : ScreenButtonList<ArmadaMenuManager>
	{
		const int _width = 300;
		const int _height = 500;
		const int _centerX = 810;
		const int _centerY = 290;

		public ScreenOptionsSelect(ArmadaMenuManager menu)
			: base(menu, PaneStyle.Small, new ArmadaData.Point2(0, -500), new ArmadaData.Point2(0, _centerY), true, ArmadaData.Localization.Get(ArmadaData.LocString.MM_Options_HeadingOptions))
		{

			Contents.AddButton(ArmadaData.Localization.Get(ArmadaData.LocString.MM_OptionsSelect_Graphics), AudioManager.ButtonStyle.Normal, OpenGraphicsOptions);
			Contents.AddButton(ArmadaData.Localization.Get(ArmadaData.LocString.MM_OptionsSelect_Sound), AudioManager.ButtonStyle.Normal, OpenSoundOptions);
			Contents.AddButton(ArmadaData.Localization.Get(ArmadaData.LocString.MM_OptionsSelect_Bindings), AudioManager.ButtonStyle.Normal, OpenBindingsOptions);
			Contents.AddButton(ArmadaData.Localization.Get(ArmadaData.LocString.MM_Region), AudioManager.ButtonStyle.Normal, OpenRegionOptions);
			Contents.AddButton(ArmadaData.Localization.Get(ArmadaData.LocString.MM_OptionsSelect_Other), AudioManager.ButtonStyle.Normal, OpenGameplayOptions);


			CenterContentsOnScreen();
			// After centring, the anchored rect is replaced by one sized to the buttons and
			// top-centred at minus the screen height, which places the list above the visible
			// area.
			Contents.AnchoredRect = AnchoredRect.CreateTopCentered(-Screen.Height, Contents.ContentWidth, Contents.ContentHeight);
		}

		public void OpenGraphicsOptions(Button button)
		{
			// A new ScreenOptionsGraphics is made for each press, so its restart checks compare
			// against the stored values at that moment.
			Manager.Push(new ScreenOptionsGraphics(Manager));
		}

		public void OpenSoundOptions(Button button)
		{
			Manager.Push(new ScreenOptionsAudio(Manager));
		}


		public void OpenGameplayOptions(Button button)
		{
			Manager.Push(new ScreenOptionsOther(Manager));
		}

		public void OpenRegionOptions(Button button)
		{
			Manager.Push(new ScreenRegion(Manager, true));
		}

		public void OpenBindingsOptions(Button button)
		{
			Manager.Push(new ScreenBindings(Manager));
		}
	}
}
