/*
 * Lists saved custom worlds for the editor. It reuses the replay-selection screen's list, buttons
 * and current-file field, but reads, deletes and renames through SessionIO's world calls.
 * Selecting loads the chosen file for editor use and switches straight to the editor game state.
 * Rename and delete end by rebuilding the list.
 */
using System.Collections.Generic;
using ArmadaData;
using System;
using ArmadaData.Entities;
using System.IO;
using Armada.GUI;
using NuclearWinter.UI;
using Armada.Graphics;
using Microsoft.Xna.Framework;
using Armada.GameStates;

namespace Armada
{
	public class ScreenEditorWorldSelection : ScreenReplaySelection
	{
		List<SessionDescription> _worlds = new List<SessionDescription>();

		public ScreenEditorWorldSelection(GUIShell manager) : base(manager)
		{
			SetTitleText(Localization.Get(ArmadaData.LocString.WorldSelection_Title));
		}

		protected override void RefreshList()
		{
			// The world cache is keyed by place in the folder listing, so it is dropped for the
			// list to show a rename or a deletion at once.
			SessionIO.ClearWorldCache();
			// The custom worlds' first id is passed through to SessionIO.GetCustomWorlds as given.
			_worlds = SessionIO.GetCustomWorlds(SessionIO.WORLD_ID_CUSTOM_WORLDS);
			_fileList.ClearItems();

			// With nothing to act on, a no-entries label is shown and the select, rename and
			// delete buttons are hidden.
			if (_worlds.Count == 0)
			{
				var none = new Label(Screen, Localization.Get(LocString.MM_ReplaySelection_NoReplays));
				none.Font = Screen.Style.Fonts[(int)FontManager.GameFont.SnowstormRegular22];
				none.Color = none.BaseColor = GUIManager.MenuTextColor;
				none.AnchoredRect = AnchoredRect.CreateTopAnchored(20, 60, 20, 100);
				_group.AddChild(none);

				_select.Visible = _rename.Visible = _delete.Visible = false;
			}

			else
			{
				foreach (var file in _worlds)
				{
					_fileList.Add(file.Filename, Path.GetFileNameWithoutExtension(file.Filename), false);
				}
				// The first world becomes current so the buttons have a target right after a
				// refresh.
				_currentFile = _worlds[0].Filename;
			}
		}
		protected override void DeleteFile(Button origin, int gamepad)
		{
			// Saved worlds are deleted from their own folder; the inherited delete looks in
			// replays.
			string file = _currentFile;
			// The path is captured now, so the confirmed delete removes the file that was current
			// when delete was pressed.
			if (!string.IsNullOrEmpty(file))
			{
				Manager.Push(new ScreenMessage<ArmadaMenuManager>(Manager, Localization.Format(ArmadaData.LocString.RP_DeletePromptParam, Path.GetFileNameWithoutExtension(file)),
					PaneStyle.Confirm, () =>
					{
						SessionIO.DeleteFile(file);
						RefreshList();
					}, () => { },
					Localization.Get(LocString.YES), Localization.Get(LocString.NO), -1, ""));
			}
		}
		protected override void SelectWorld(Button origin, int gamepead)
		{
			var session = SessionIO.Load(_currentFile, GameRules.Usage.Editor, true);
			Manager.GameManager.GameStateMgr.SwitchState(new GameStateEditor(Manager.GameManager, session));
		}
		protected override void RenameFile(Button origin, int gamepad)
		{
			var textbox = ScreenTextEntry.CreateReplayNameTextbox(Manager, (confirmStr) =>
			{
				var existingFileName = _currentFile;
				var existingFileNameWithoutExt = Path.GetFileNameWithoutExtension(existingFileName) ?? string.Empty;

				// Typing the unchanged name ends the rename without touching the list.
				bool same = existingFileNameWithoutExt.Equals(confirmStr);

				if (same)
					return;

				// When the rename returns false, the entry popup is removed and an overwrite
				// prompt is shown. Yes deletes the same-named file in that folder and renames
				// again.
				bool renamed = SessionIO.RenameFile(existingFileName, confirmStr + ".xml");
				if (!renamed)
				{
					Manager.PopPopup(Manager.TopMostPopup);
					Manager.Push(new ScreenMessage<ArmadaMenuManager>(Manager, Localization.Get(ArmadaData.LocString.WorldSelection_OverwritePrompt), PaneStyle.Confirm,
						() =>
						{
							SessionIO.DeleteFile(Path.Combine(Path.GetDirectoryName(existingFileName), confirmStr + ".xml"));
							SessionIO.RenameFile(existingFileName, confirmStr + ".xml");
							RefreshList();
						},
						() => { }, Localization.Get(LocString.YES), Localization.Get(LocString.NO), -1, ""));
				}
				// This also runs while the overwrite prompt waits, so the list is rebuilt before
				// the answer comes.
				RefreshList();
			}, (invalidStr) => { Manager.Push(new ScreenMessage<ArmadaMenuManager>(Manager, Localization.Format(ArmadaData.LocString.WorldSelection_InvalidName, invalidStr), PaneStyle.Error)); },
				Path.GetFileNameWithoutExtension(_currentFile));

			Manager.Push(textbox);
		}
	}
}
