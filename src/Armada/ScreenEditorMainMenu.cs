/*
 * Shows the editor's entry menu, a button list with two entries: one pushes the new-world setup
 * screen and the other pushes the saved-world picker onto the same manager.
 */
using ArmadaData;
using Glide;
using Microsoft.Xna.Framework;
using NuclearWinter.UI;
using ArmadaData.Entities;
using Armada.GUI;
using Armada.GUI.Core;
using static ArmadaData.Entities.WorldGenData;

namespace Armada
{
	public class ScreenEditorMainMenu : ScreenButtonList<GUIShell>
	{
		const int _width = 300;
		const int _height = 500;
		const int _centerX = 810;
		const int _centerY = 290;

		/// <summary>
		/// The pane starts one pane height above its place and moves to y = 290.
		/// </summary>
		public ScreenEditorMainMenu(GUIShell menu) : 
			base(menu, PaneStyle.Normal, new Point2(0, -_height), new Point2(0, _centerY), true, Localization.Get(LocString.MM_Editor_Title))
		{
			Texture = null;

			Contents.AddButton(Localization.Get(LocString.MM_EditorNewWorld), AudioManager.ButtonStyle.Main, NewWorld);
			Contents.AddButton(Localization.Get(LocString.MM_EditorLoadWorld), AudioManager.ButtonStyle.Main, LoadWorld);

			CenterContentsOnScreen();
			// The contents start a full screen height above the top, and their target is raised by
			// 75, so they slide in from above.
			Contents.AnchoredRect = AnchoredRect.CreateTopCentered(-Screen.Height, Contents.ContentWidth, Contents.ContentHeight);
			Contents.AnimateToPos.Z -= 75;
		}

		void NewWorld(Button origin)
		{
			Manager.Push(new ScreenEditorNewWorld(Manager));
		}

		void QuitEditor(Button origin)
		{
			Close();
		}

		void LoadWorld(Button origin)
		{
			Manager.Push(new ScreenEditorWorldSelection(Manager));
		}

	}
}
