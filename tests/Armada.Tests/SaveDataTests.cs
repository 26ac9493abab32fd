/*
 * Checks that options and campaign progress are written to disk and read back. The options test
 * opens Options screens by reflection, toggles two check boxes and picks a flag through the widget
 * tree, closes each screen with Escape, reloads Options.xml and expects the toggled values and the
 * chosen flag. The campaign test points the user folder at a temporary one, saves progress,
 * changes it, reloads, then overwrites the save with cut-off XML and expects loading to throw and
 * wipe the progress. Both tests put the in-memory options or the environment back afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using ArmadaData;
using Microsoft.Xna.Framework.Input;
using NuclearWinter.GameFlow;
using NuclearWinter.UI;
using Xunit;

namespace Armada.Tests
{
    [Collection("Game")]
    public class SaveDataTests
    {
        private readonly GameWrapper _game;

        public SaveDataTests(GameFixture fixture)
        {
            _game = fixture.Game;
        }

        internal static IEnumerable<Widget> Descendants(Widget widget)
        {
            // Depth-first, pre-order: the widget itself, then each child's subtree in order; a
            // widget that is not a Group gives only itself.
            return new[] { widget }.Concat(((widget as Group)?.mlChildren ?? new List<Widget>()).SelectMany(Descendants));
        }

        /// <summary>
        /// A box ticked on Options → Graphics and on Options → Other, and a flag picked on
        /// Customization, are written to Options.xml as each screen closes, and read back from it.
        /// </summary>
        [Fact]
        public void GraphicsOtherAndFlagChoicesAreSavedToOptionsXmlAndReadBack()
        {
            IGameState state = _game.GameStateMgr.CurrentState;
            var shell = (GUIShell)state.GetType().GetProperty("GUIManager").GetValue(state);
            OptionsData original = OptionsData.Active;
            // The starting values are kept so the reloaded ones can be checked as their opposites.
            bool fog = original.Graphics.MapFogOfWarActive, blood = original.Other.Blood;
            // ScreenOptionsSelect is found by name in the assembly that defines GUIShell, then
            // built with the shell as its only constructor argument.
            Type selectType = typeof(GUIShell).Assembly.GetType("Armada.ScreenOptionsSelect");
            var select = (Panel)Activator.CreateInstance(selectType, shell);
            shell.Push(select);
            try
            {
                foreach ((string open, string box) in new[] { ("OpenGraphicsOptions", "MM_Minimap_FogOfWar"), ("OpenGameplayOptions", "MM_OtherOptions_Blood") })
                {
                    // Each open method is invoked with a single null argument.
                    selectType.GetMethod(open).Invoke(select, new object[] { null });
                    _game.WaitForInput(shell.TopMostPopup.GetType().Name);
                    // Single throws unless exactly one check box has that text; one OnClick flips
                    // the setting.
                    Descendants(shell.TopMostPopup).OfType<CheckBox>().Single(b => b.Text == box).OnClick();
                    _game.Press(Keys.Escape);
                    // The popup is expected to close and return to the select screen, where the
                    // setting is saved.
                    _game.RunFramesUntil(() => shell.TopMostPopup == select);
                    Assert.Same(select, shell.TopMostPopup);
                }
                var customization = new ScreenCustomization(shell, shell.GetWorld());
                shell.Push(customization);
                _game.WaitForInput(nameof(ScreenCustomization));
                // Calling Equals on the literal 1 compares against the boxed Tag and is simply
                // false for a null Tag.
                Button flag = Descendants(customization).OfType<Button>().Single(b => 1.Equals(b.Tag));
                flag.ClickHandler(flag);
                _game.Press(Keys.Escape);
                _game.RunFramesUntil(() => shell.TopMostPopup == select);
                Assert.Same(select, shell.TopMostPopup);

                // Loading replaces OptionsData.Active with a new object, which the NotSame check
                // that follows relies on.
                SessionIO.LoadOptions();
                Assert.NotSame(original, OptionsData.Active);
                Assert.Equal(!fog, OptionsData.Active.Graphics.MapFogOfWarActive);
                Assert.Equal(!blood, OptionsData.Active.Other.Blood);
                // The flag read back is expected to be the same FlagData instance that
                // GetFlagData(1) returns.
                Assert.Same(FlagData.GetFlagData(1), OptionsData.Active.Other.ActiveFlag.Data);
            }
            finally
            {
                shell.PopPopup(select);
                // Only the in-memory options are put back; this does not rewrite Options.xml.
                OptionsData.Active = original;
            }
        }

        [Fact]
        public void CampaignSurvivesSaveAndReloadAndACorruptFileStartsAfresh()
        {
            // The user data folder is pointed at a temporary one for the test.
            string oldConfig = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            string folder = Path.Combine(Path.GetTempPath(), "savedatatest-" + Guid.NewGuid().ToString("N"));
            // GetFolderPath gives "" for a folder that does not exist yet.
            Directory.CreateDirectory(folder);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", folder);
            try
            {
                FilesystemManager.Init();
                // The temporary folder is empty, so no existing save file should be found.
                SaveData.LoadSync();
                Assert.False(SaveData.SuccessfullyLoadedExistingSaveFile);

                SaveData.Unlock(SaveData.SaveDataKey.HR_m02_Complete);
                SaveData.SetActiveHub(SaveData.Hub.QUARTERMASTER);
                SaveData.SetCommanderPosition(new FPoint(3, 0, 4.5));
                SaveData.SetConversationStatus("intro", true);
                // Waiting on the task makes sure the file is on disk before anything changes or
                // reloads.
                SaveData.SaveAsync(true).Wait();
                // Changed after the save, so the reload must drop it.
                SaveData.Unlock(SaveData.SaveDataKey.BF_m01_Complete);
                SaveData.LoadSync();

                Assert.True(SaveData.SuccessfullyLoadedExistingSaveFile);
                Assert.True(SaveData.IsUnlocked(SaveData.SaveDataKey.HR_m02_Complete));
                Assert.False(SaveData.IsUnlocked(SaveData.SaveDataKey.BF_m01_Complete));
                Assert.False(SaveData.IsCampaignComplete());
                Assert.Equal(SaveData.Hub.QUARTERMASTER, SaveData.GetActiveHub());
                Assert.Equal(new FPoint(3, 0, 4.5), SaveData.GetCommanderWorldPosition());
                Assert.True(SaveData.GetConversationStatus("intro"));

                // The closing tags are missing, so the save file no longer parses as XML.
                File.WriteAllText(Path.Combine(FilesystemManager.CurrentFileystem.GetLocalSavePath(), SaveData.FILENAME), "<Campaign><Unlocked>");
                Assert.ThrowsAny<Exception>(() => SaveData.LoadSync());
                Assert.False(SaveData.SuccessfullyLoadedExistingSaveFile);
                // A failed load is expected to reset progress, not keep what the earlier load
                // read.
                Assert.False(SaveData.IsUnlocked(SaveData.SaveDataKey.HR_m02_Complete));
            }
            finally
            {
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", oldConfig);
                if (Directory.Exists(folder))
                {
                    Directory.Delete(folder, true);
                }
            }
        }
    }
}
