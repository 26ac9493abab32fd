using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Xml.Serialization;
using ArmadaDebug;

namespace ArmadaData
{
    /// <summary>
    /// The story campaign's progress: the completed missions, the hub the player is in, where the
    /// commander stood in it and which conversations are done. It is kept as an XML file in the
    /// user folder the filesystem gives (GetLocalSavePath).
    /// </summary>
    public static class SaveData
    {
        public enum SaveDataKey
        {
            BF_m01_Complete, BF_m02_Complete, BF_m03_Complete, BF_m04_Complete, BF_m05_Complete, BF_m06_Complete,
            HR_m01_Complete, HR_m02_Complete, HR_m03_Complete, HR_m04_Complete, HR_m05_Complete, HR_m06_Complete,
            QM_m01_Complete, QM_m02_Complete, QM_m03_Complete, QM_m04_Complete, QM_m05_Complete, QM_m06_Complete,
            AM_m01_Complete, AM_m02_Complete, AM_m03_Complete, AM_m04_Complete, AM_m05_Complete, AM_m06_Complete,
            BF_m01_Heroic, BF_m02_Heroic, BF_m03_Heroic, BF_m04_Heroic, BF_m05_Heroic, BF_m06_Heroic,
            HR_m01_Heroic, HR_m02_Heroic, HR_m03_Heroic, HR_m04_Heroic, HR_m05_Heroic, HR_m06_Heroic,
            QM_m01_Heroic, QM_m02_Heroic, QM_m03_Heroic, QM_m04_Heroic, QM_m05_Heroic, QM_m06_Heroic,
            AM_m01_Heroic, AM_m02_Heroic, AM_m03_Heroic, AM_m04_Heroic, AM_m05_Heroic, AM_m06_Heroic
        }

        /// <summary>
        /// The campaign runs Bellafide, Hopper, Quartermaster, then Archimedes; the warp zone is a
        /// debug hub.
        /// </summary>
        public enum Hub
        {
            ARCHIMEDES,
            BELLAFIDE,
            HOPPER,
            QUARTERMASTER,
            WARP_ZONE
        }

        /// <summary>
        /// What the save file holds.
        /// </summary>
        public class Campaign
        {
            public List<SaveDataKey> Unlocked = new List<SaveDataKey>();
            public Hub ActiveHub = Hub.BELLAFIDE;
            /// <summary>
            /// FPoint.Zero means no position is saved.
            /// </summary>
            public FPoint CommanderPosition = FPoint.Zero;
            public List<string> CompletedConversations = new List<string>();
            /// <summary>
            /// Set by the door cheat: every door opens whatever has been completed.
            /// </summary>
            public bool AllDoorsUnlocked;
        }

        public const string FILENAME = "campaign.xml";

        /// <summary>
        /// True once LoadSync has read a save file that exists, or SaveAsync has written one.
        /// </summary>
        public static bool SuccessfullyLoadedExistingSaveFile { get; private set; }

        private static Campaign _campaign = new Campaign();
        private static readonly object _lock = new object();

        public static bool IsUnlocked(SaveDataKey key)
        {
            lock (_lock)
            {
                return _campaign.AllDoorsUnlocked || _campaign.Unlocked.Contains(key);
            }
        }

        public static void Unlock(SaveDataKey key)
        {
            lock (_lock)
            {
                if (!_campaign.Unlocked.Contains(key))
                {
                    _campaign.Unlocked.Add(key);
                }
            }
        }

        /// <summary>
        /// All four campaigns' last missions are done.
        /// </summary>
        public static bool IsCampaignComplete()
        {
            lock (_lock)
            {
                return _campaign.Unlocked.Contains(SaveDataKey.BF_m06_Complete) && _campaign.Unlocked.Contains(SaveDataKey.HR_m06_Complete)
                    && _campaign.Unlocked.Contains(SaveDataKey.QM_m06_Complete) && _campaign.Unlocked.Contains(SaveDataKey.AM_m06_Complete);
            }
        }

        public static void SetActiveHub(Hub hub)
        {
            _campaign.ActiveHub = hub;
        }

        public static Hub GetActiveHub()
        {
            return _campaign.ActiveHub;
        }

        /// <summary>
        /// The campaign world of each hub, as the hub scripts preload them.
        /// </summary>
        private static readonly Dictionary<Hub, string> HubFiles = new Dictionary<Hub, string>
        {
            { Hub.BELLAFIDE, "campaign_capitalists" },
            { Hub.HOPPER, "campaign_commoners" },
            { Hub.QUARTERMASTER, "campaign_military" },
            { Hub.ARCHIMEDES, "campaign_clergy" },
            { Hub.WARP_ZONE, "campaign_testing" }
        };

        /// <summary>
        /// The world file of a hub, found in the mod folders like the mission worlds.
        /// </summary>
        public static string GetHubFile(Hub hub)
        {
            return Filesystem.GetModFile("worlds/campaign/" + HubFiles[hub] + ".xml");
        }

        public static void SetCommanderPosition(FPoint position)
        {
            _campaign.CommanderPosition = position;
        }

        public static FPoint GetCommanderWorldPosition()
        {
            return _campaign.CommanderPosition;
        }

        public static void SetConversationStatus(string conversation, bool complete)
        {
            lock (_lock)
            {
                _campaign.CompletedConversations.Remove(conversation);
                if (complete)
                {
                    _campaign.CompletedConversations.Add(conversation);
                }
            }
        }

        public static bool GetConversationStatus(string conversation)
        {
            lock (_lock)
            {
                return _campaign.CompletedConversations.Contains(conversation);
            }
        }

        /// <summary>
        /// Flips the door cheat and gives its new state (true: all doors open).
        /// </summary>
        public static bool CheatFlipDoorLockState()
        {
            _campaign.AllDoorsUnlocked = !_campaign.AllDoorsUnlocked;
            return _campaign.AllDoorsUnlocked;
        }

        /// <summary>
        /// Forgets all progress, in memory and in the file.
        /// </summary>
        public static void StartNewCampaign()
        {
            lock (_lock)
            {
                _campaign = new Campaign();
            }
            SaveAsync(false);
        }

        /// <summary>
        /// Writes the progress on a worker thread. fromMission tells a save on leaving a campaign
        /// mission from one on leaving a hub; both write the same file.
        /// </summary>
        public static Task SaveAsync(bool fromMission)
        {
            DebugTools.Write("SaveData.SaveAsync(fromMission={0})", fromMission, DebugTools.Categories.None, DebugTools.Importance.VERBOSE);
            SuccessfullyLoadedExistingSaveFile = true;
            return Task.Run(() =>
            {
                lock (_lock)
                {
                    FilesystemManager.CurrentFileystem.SaveXMLUserData("", FILENAME, _campaign);
                }
            });
        }

        /// <summary>
        /// Reads the save file. With none, a new campaign starts. A file that cannot be read also
        /// leaves a new campaign, and the error is thrown on to the caller.
        /// </summary>
        public static void LoadSync()
        {
            lock (_lock)
            {
                SuccessfullyLoadedExistingSaveFile = false;
                _campaign = new Campaign();
                string path = Path.Combine(FilesystemManager.CurrentFileystem.GetLocalSavePath(), FILENAME);
                if (!File.Exists(path))
                {
                    return;
                }
                using (FileStream stream = File.OpenRead(path))
                {
                    _campaign = (Campaign)new XmlSerializer(typeof(Campaign)).Deserialize(stream);
                }
                SuccessfullyLoadedExistingSaveFile = true;
            }
        }
    }
}
