using System;
using System.IO;
using ArmadaData;
using Xunit;

namespace Armada.Tests
{
    [Collection("Game")]
    public class SaveDataTests
    {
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
                SaveData.LoadSync();
                Assert.False(SaveData.SuccessfullyLoadedExistingSaveFile);

                SaveData.Unlock(SaveData.SaveDataKey.HR_m02_Complete);
                SaveData.SetActiveHub(SaveData.Hub.QUARTERMASTER);
                SaveData.SetCommanderPosition(new FPoint(3, 0, 4.5));
                SaveData.SetConversationStatus("intro", true);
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

                File.WriteAllText(Path.Combine(FilesystemManager.CurrentFileystem.GetLocalSavePath(), SaveData.FILENAME), "<Campaign><Unlocked>");
                Assert.ThrowsAny<Exception>(() => SaveData.LoadSync());
                Assert.False(SaveData.SuccessfullyLoadedExistingSaveFile);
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
