// Stand-in for the Steamworks API's workshop (user-generated content). Items live in the "ugc"
// folder under the game's user folder, one folder per item id: creating an item makes its
// folder, submitting an update copies the content folder into it and the preview beside it, and
// the subscribed, installed items are the folders found there.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Steamworks
{
    public static class SteamUGC
    {
        class ItemUpdate
        {
            public PublishedFileId_t Item;
            public string Content;
            public string Preview;
        }

        static readonly Dictionary<ulong, ItemUpdate> _updates = new Dictionary<ulong, ItemUpdate>();
        static ulong _lastUpdate;

        /// <summary>
        /// The game's user folder is what its data library's offline filesystem names; the
        /// library is found at run time because it builds on this one.
        /// </summary>
        static string Root()
        {
            string userFolder = null;
            Type offline = Type.GetType("ArmadaData.OfflineFilesystem, ArmadaData");
            if (offline != null)
                userFolder = (string)offline.GetMethod("GetLocalSavePath").Invoke(Activator.CreateInstance(offline), null);
            if (string.IsNullOrEmpty(userFolder))
                userFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), AppDomain.CurrentDomain.FriendlyName);
            return Path.Combine(userFolder, "ugc");
        }

        static string ItemFolder(PublishedFileId_t item)
        {
            return Path.Combine(Root(), item.m_PublishedFileId.ToString());
        }

        static List<ulong> Items()
        {
            var items = new List<ulong>();
            if (Directory.Exists(Root()))
            {
                foreach (string dir in Directory.GetDirectories(Root()))
                {
                    ulong id;
                    if (ulong.TryParse(Path.GetFileName(dir), out id) && id != 0)
                        items.Add(id);
                }
            }
            items.Sort();
            return items;
        }

        public static SteamAPICall_t CreateItem(AppId_t nConsumerAppId, EWorkshopFileType eFileType)
        {
            try
            {
                List<ulong> items = Items();
                // Steam's servers assign a new item's id; here it is the highest numbered folder
                // plus one, or 1 when there is none.
                var item = new PublishedFileId_t(items.Count == 0 ? 1 : items[items.Count - 1] + 1);
                Directory.CreateDirectory(ItemFolder(item));
                return SteamAPI.Complete(new CreateItemResult_t { m_nPublishedFileId = item });
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                return SteamAPI.Complete(new CreateItemResult_t(), true);
            }
        }

        public static UGCUpdateHandle_t StartItemUpdate(AppId_t nConsumerAppId, PublishedFileId_t nPublishedFileID)
        {
            lock (_updates)
            {
                _updates[++_lastUpdate] = new ItemUpdate { Item = nPublishedFileID };
                return new UGCUpdateHandle_t(_lastUpdate);
            }
        }

        static bool Change(UGCUpdateHandle_t handle, Action<ItemUpdate> change)
        {
            ItemUpdate update;
            lock (_updates)
            {
                if (!_updates.TryGetValue(handle.m_UGCUpdateHandle, out update))
                    return false;
            }
            change(update);
            return true;
        }

        public static bool SetItemTitle(UGCUpdateHandle_t handle, string pchTitle)
        {
            // The title is ignored here, while Steam's SetItemTitle sets the title that the update
            // submits; the result only says whether the handle is open.
            return Change(handle, u => { });
        }

        public static bool SetItemDescription(UGCUpdateHandle_t handle, string pchDescription)
        {
            // The description is ignored here, unlike Steam, which submits it with the update.
            return Change(handle, u => { });
        }

        public static bool SetItemTags(UGCUpdateHandle_t updateHandle, IList<string> pTags)
        {
            // The tags are ignored here, unlike Steam, which submits them with the update.
            return Change(updateHandle, u => { });
        }

        public static bool SetItemVisibility(UGCUpdateHandle_t handle, ERemoteStoragePublishedFileVisibility eVisibility)
        {
            // The visibility is ignored here, unlike Steam, which submits it with the update.
            return Change(handle, u => { });
        }

        public static bool SetItemContent(UGCUpdateHandle_t handle, string pszContentFolder)
        {
            return Change(handle, u => u.Content = pszContentFolder);
        }

        public static bool SetItemPreview(UGCUpdateHandle_t handle, string pszPreviewFile)
        {
            return Change(handle, u => u.Preview = pszPreviewFile);
        }

        /// <summary>Copies the content and preview into the item; a missing item or content folder fails the call.</summary>
        public static SteamAPICall_t SubmitItemUpdate(UGCUpdateHandle_t handle, string pchChangeNote)
        {
            ItemUpdate update;
            lock (_updates)
            {
                if (_updates.TryGetValue(handle.m_UGCUpdateHandle, out update))
                    _updates.Remove(handle.m_UGCUpdateHandle);
            }
            // The change note is never used here, while Steam attaches it to the submitted update.
            try
            {
                string folder = update == null ? null : ItemFolder(update.Item);
                if (folder == null || !Directory.Exists(folder) || (update.Content != null && !Directory.Exists(update.Content)))
                    return SteamAPI.Complete(new SubmitItemUpdateResult_t(), true);
                if (update.Content != null && Path.GetFullPath(update.Content) != Path.GetFullPath(folder))
                {
                    Directory.Delete(folder, true);
                    CopyFolder(update.Content, folder);
                }
                if (update.Preview != null)
                    File.Copy(update.Preview, folder + ".preview" + Path.GetExtension(update.Preview), true);
                return SteamAPI.Complete(new SubmitItemUpdateResult_t());
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                return SteamAPI.Complete(new SubmitItemUpdateResult_t(), true);
            }
        }

        static void CopyFolder(string source, string target)
        {
            Directory.CreateDirectory(target);
            foreach (string file in Directory.GetFiles(source))
                File.Copy(file, Path.Combine(target, Path.GetFileName(file)));
            foreach (string dir in Directory.GetDirectories(source))
                CopyFolder(dir, Path.Combine(target, Path.GetFileName(dir)));
        }

        public static uint GetNumSubscribedItems()
        {
            return (uint)Items().Count;
        }

        public static uint GetSubscribedItems(PublishedFileId_t[] pvecPublishedFileID, uint cMaxEntries)
        {
            List<ulong> items = Items();
            uint count = Math.Min(cMaxEntries, Math.Min((uint)items.Count, (uint)pvecPublishedFileID.Length));
            for (int i = 0; i < count; i++)
                pvecPublishedFileID[i] = new PublishedFileId_t(items[i]);
            return count;
        }

        public static uint GetItemState(PublishedFileId_t nPublishedFileID)
        {
            if (nPublishedFileID.m_PublishedFileId == 0 || !Directory.Exists(ItemFolder(nPublishedFileID)))
                return 0;
            // Any existing folder counts as subscribed and installed; Steam can also report states
            // such as downloading or needing an update.
            return (uint)(EItemState.k_EItemStateSubscribed | EItemState.k_EItemStateInstalled);
        }

        public static bool GetItemInstallInfo(PublishedFileId_t nPublishedFileID, out ulong punSizeOnDisk, out string pchFolder, uint cchFolderSize, out uint punTimeStamp)
        {
            punSizeOnDisk = 0;
            pchFolder = null;
            punTimeStamp = 0;
            if (GetItemState(nPublishedFileID) == 0)
                return false;
            pchFolder = ItemFolder(nPublishedFileID);
            var info = new DirectoryInfo(pchFolder);
            punSizeOnDisk = (ulong)info.EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length);
            punTimeStamp = (uint)new DateTimeOffset(info.LastWriteTimeUtc).ToUnixTimeSeconds();
            return true;
        }

        /// <summary>Every item here is installed already; an unknown item cannot be downloaded.</summary>
        public static bool DownloadItem(PublishedFileId_t nPublishedFileID, bool bHighPriority)
        {
            return GetItemState(nPublishedFileID) != 0;
        }
    }
}
