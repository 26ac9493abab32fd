/*
 * Builds the gamepad help screen: a controller-map image with localized action labels placed
 * around it at fixed pixel offsets. The constructor adds the image and copies its size into the
 * widget, then adds one container group that holds every label, so the labels can be rebuilt
 * without touching the image. The override of UpdateContentSize leaves that copied size alone.
 */
#region Using Statements
using NuclearWinter.UI;
using NuclearWinter;
using ArmadaData;
using ArmadaDebug;
using Armada.Graphics;
using Armada.GUI.Widgets;
using Armada.GUI;
using Armada.Network;

#endregion

namespace Armada
{
	/// <summary>
	/// The widget takes its size from the controller image, and all label positions are fixed
	/// offsets measured against that image.
	/// </summary>
	public class ControllerHelpWidget : AnimatedGroup
	{
		/// <summary>
		/// Holds only the labels and their box groups, so LayoutLabels can clear and refill it
		/// without removing the controller image.
		/// </summary>
		private Group _labelContainer;

		public ControllerHelpWidget(Screen screen)
			: base(screen)
		{
			ArmadaImage controllerImage = new ArmadaImage(this.Screen, "ui/menus/controlmap_gamepad", true);
			this.AddChild(controllerImage);
			// The content size is taken from the image right after it is added, so the widget is
			// as large as the artwork.
			this.ContentHeight = controllerImage.ContentHeight;
			this.ContentWidth = controllerImage.ContentWidth;

			_labelContainer = new Group(this.Screen);
			this.AddChild(_labelContainer);

			// The labels are created last, after the image and the container are in place.
			LayoutLabels();
		}

		/// <summary>
		/// An empty override keeps the width and height copied from the controller image in the
		/// constructor instead of recomputing them.
		/// </summary>
		protected internal override void UpdateContentSize()
		{
			// Do nothing
		}

		private void LayoutLabels()
		{
			// Clearing first means a second call replaces the labels instead of adding duplicates.
			_labelContainer.Clear();

			Microsoft.Xna.Framework.Color labelColor = GUIManager.CalloutTextColor;

			// Rally Army
			Label rallyArmyLabel = new Label(this.Screen, Localization.Get(ArmadaData.LocString.Help_RallyArmy, ""), Anchor.Center);
			// The three centered labels use fixed rectangles, and the negative Y places the two
			// rally labels above the widget's top edge.
			rallyArmyLabel.AnchoredRect = AnchoredRect.CreateFixed(425, -80, 250, 80);
			rallyArmyLabel.Font = this.Screen.Style.Fonts[(int)FontManager.GameFont.SnowstormBold34];
			rallyArmyLabel.Color = rallyArmyLabel.BaseColor = labelColor;
			// Ellipsis is turned off so localized text that is longer than the 250 or 140 pixel
			// box is not cut short.
			rallyArmyLabel.UseEllipsis = false;
			_labelContainer.AddChild(rallyArmyLabel);
			
			// Rally group
			Label rallyGroupLabel = new Label(this.Screen, Localization.Get(ArmadaData.LocString.Help_RallyGroup, ""), Anchor.Center);
			rallyGroupLabel.AnchoredRect = AnchoredRect.CreateFixed(65, -80, 250, 80);
			rallyGroupLabel.Font = this.Screen.Style.Fonts[(int)FontManager.GameFont.SnowstormBold34];
			rallyGroupLabel.Color = rallyGroupLabel.BaseColor = labelColor;
			rallyGroupLabel.UseEllipsis = false;
			_labelContainer.AddChild(rallyGroupLabel);

			// Move
			Label moveLabel = new Label(this.Screen, Localization.Get(ArmadaData.LocString.Help_Move, ""), Anchor.Center);
			moveLabel.AnchoredRect = AnchoredRect.CreateFixed(-65, 120, 140, 80);
			moveLabel.Font = this.Screen.Style.Fonts[(int)FontManager.GameFont.SnowstormBold34];
			moveLabel.Color = moveLabel.BaseColor = labelColor;
			moveLabel.UseEllipsis = false;
			_labelContainer.AddChild(moveLabel);

			// Sell Structure
			BoxGroup sellStructure = new BoxGroup(this.Screen, Orientation.Horizontal, -5, Anchor.Start);
			sellStructure.AnchoredRect = AnchoredRect.CreateFixed(700, 166, 400, 80);
			_labelContainer.AddChild(sellStructure);
			Label sellLabel = new Label(this.Screen, Localization.Get(ArmadaData.LocString.Help_Sell, ""), Anchor.Start);
			sellLabel.Font = this.Screen.Style.Fonts[(int)FontManager.GameFont.SnowstormBold34];
			sellLabel.Color = sellLabel.BaseColor = labelColor;
			sellStructure.AddChild(sellLabel);

			// Build Command Post
			BoxGroup buildWarren = new BoxGroup(this.Screen, Orientation.Horizontal, -5, Anchor.Start);
			buildWarren.AnchoredRect = AnchoredRect.CreateFixed(700, 213, 400, 80);
			_labelContainer.AddChild(buildWarren);
			Label buildLabel = new Label(this.Screen, Localization.Get(ArmadaData.LocString.Help_Build, ""), Anchor.Start);
			buildLabel.Font = this.Screen.Style.Fonts[(int)FontManager.GameFont.SnowstormBold34];
			buildLabel.Color = buildLabel.BaseColor = labelColor;
			buildWarren.AddChild(buildLabel);

			// Toggle Burrow
			BoxGroup toggleBurrow = new BoxGroup(this.Screen, Orientation.Horizontal, -5, Anchor.Start);
			toggleBurrow.AnchoredRect = AnchoredRect.CreateFixed(700, 250, 400, 80);
			_labelContainer.AddChild(toggleBurrow);
			Label burrowLabel = new Label(this.Screen, Localization.Get(ArmadaData.LocString.Help_Burrow, ""), Anchor.Start);
			// The burrow and cycle-structure labels use the 28 font rather than 34.
			burrowLabel.Font = this.Screen.Style.Fonts[(int)FontManager.GameFont.SnowstormBold28];
			burrowLabel.Color = burrowLabel.BaseColor = labelColor;
			toggleBurrow.AddChild(burrowLabel);

			// Cycle Structure
			BoxGroup cycleStructure = new BoxGroup(this.Screen, Orientation.Horizontal, -5, Anchor.Start);
			cycleStructure.AnchoredRect = AnchoredRect.CreateFixed(700, 378, 400, 80);
			_labelContainer.AddChild(cycleStructure);
			Label structureLabel = new Label(this.Screen, Localization.Get(ArmadaData.LocString.Help_SelectStructure, ""), Anchor.Start);
			structureLabel.Font = this.Screen.Style.Fonts[(int)FontManager.GameFont.SnowstormBold28];
			structureLabel.Color = structureLabel.BaseColor = labelColor;
			cycleStructure.AddChild(structureLabel);
		}
	}
}
