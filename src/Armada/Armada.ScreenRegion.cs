/*
 * Offers a list of network regions. Picking one stores it in the active network options, closes
 * the list and saves the options. The base list is given a start point of Y -_height and a target
 * of _centerY, and each button carries its region as its Tag for the shared handler.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using NuclearWinter.UI;
using NuclearWinter;
using ArmadaData;

namespace Armada
{
    class ScreenRegion : ScreenButtonList<ArmadaMenuManager>
    {
        private const int _width		 = 300;
        private const int _height		 = 500;
        private const int _centerX		 = (1600 / 2) + 10;		// 10 is x border size
        /// <summary>
        /// Works out to 500 / 2 + 40 = 290.
        /// </summary>
        private const int _centerY		 = ((_height / 2) + 40);	// 40 is header (25) + more padding to account for necessary header offset
        public ScreenRegion(ArmadaMenuManager menu, bool allowCancel) :
            base(menu, PaneStyle.Small, new ArmadaData.Point2(0, -_height), new ArmadaData.Point2(0, _centerY), allowCancel, ArmadaData.Localization.Get(ArmadaData.LocString.MM_Region))
        {
            var button = Contents.AddButton(Localization.Get(ArmadaData.LocString.MM_Region_NorthAmerica), AudioManager.ButtonStyle.Normal, OnRegionSelected) as Button;
	        // OnRegionSelected reads the Tag back and casts it to Regions, so each button added
	        // here needs one.
	        button.Tag = ArmadaData.OptionsData.NetworkOptions.Regions.NorthAmerica;

	        button = Contents.AddButton(Localization.Get(ArmadaData.LocString.MM_Region_Europe), AudioManager.ButtonStyle.Normal, OnRegionSelected) as Button;
	        button.Tag = ArmadaData.OptionsData.NetworkOptions.Regions.Europe;

			button = Contents.AddButton(Localization.Get(ArmadaData.LocString.MM_Region_Asia), AudioManager.ButtonStyle.Normal, OnRegionSelected) as Button;
			button.Tag = ArmadaData.OptionsData.NetworkOptions.Regions.Asia;

			button = Contents.AddButton(Localization.Get(ArmadaData.LocString.MM_Region_SouthAmerica), AudioManager.ButtonStyle.Normal, OnRegionSelected) as Button;
			button.Tag = ArmadaData.OptionsData.NetworkOptions.Regions.SouthAmerica;

			button = Contents.AddButton(Localization.Get(ArmadaData.LocString.MM_Region_Oceania), AudioManager.ButtonStyle.Normal, OnRegionSelected) as Button;
			button.Tag = ArmadaData.OptionsData.NetworkOptions.Regions.Oceania;

			button = Contents.AddButton(Localization.Get(ArmadaData.LocString.MM_Region_Africa), AudioManager.ButtonStyle.Normal, OnRegionSelected) as Button;
			button.Tag = ArmadaData.OptionsData.NetworkOptions.Regions.Africa;

			CenterContentsOnScreen();
            // After centring, Contents is anchored a full screen height above the top edge.
            Contents.AnchoredRect = AnchoredRect.CreateTopCentered(-Screen.Height, Contents.ContentWidth, Contents.ContentHeight);
        }

	    private void OnRegionSelected(Button b)
	    {
		    ArmadaData.OptionsData.NetworkOptions.Regions regionTag = (ArmadaData.OptionsData.NetworkOptions.Regions) b.Tag;
		    ArmadaData.OptionsData.Active.Network.Region = regionTag;
			Close();
		    // Saving comes after the assignment, so the new region is already set when SaveOptions
		    // runs.
		    SessionIO.SaveOptions();
	    }
    }
}
