// Stand-in for the Steamworks API's user, friends, utils and apps interfaces. The local user's
// name is ARMADA_ONLINE_USER, else the login name, and its language the machine's. Other users'
// names are read from the shared place that ARMADA_ONLINE_DIR names (one file per user under
// steamusers/, written by SteamAPI.Init), as the Galaxy stand-in shares its users. Overlay calls
// show nothing; avatars are plain squares of a colour taken from the id.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace Steamworks
{
    public static class SteamUser
    {
        /// <summary>An individual account id, stable for this machine's user name.</summary>
        public static CSteamID GetSteamID()
        {
            uint hash = 2166136261;
            foreach (char c in SteamFriends.GetPersonaName())
                hash = (hash ^ c) * 16777619;
            return new CSteamID(76561197960265728UL + ((hash & 0x7FFFFFFFu) | 1u));
        }

        public static SteamAPICall_t RequestEncryptedAppTicket(byte[] pDataToInclude, int cbDataToInclude)
        {
            return SteamAPI.Complete(new EncryptedAppTicketResponse_t { m_eResult = EResult.k_EResultOK });
        }

        /// <summary>The ticket only names the local user; nothing here checks it.</summary>
        public static bool GetEncryptedAppTicket(byte[] pTicket, int cbMaxTicket, out uint pcbTicket)
        {
            byte[] ticket = BitConverter.GetBytes(GetSteamID().m_SteamID);
            pcbTicket = (uint)ticket.Length;
            if (cbMaxTicket < ticket.Length)
                return false;
            Array.Copy(ticket, pTicket, ticket.Length);
            return true;
        }
    }

    public static class SteamFriends
    {
        static readonly List<CSteamID> _avatars = new List<CSteamID>();

        public static string GetPersonaName()
        {
            string name = Environment.GetEnvironmentVariable("ARMADA_ONLINE_USER");
            if (string.IsNullOrEmpty(name))
                name = Environment.UserName;
            return string.IsNullOrEmpty(name) ? "Player" : name;
        }

        /// <summary>The file that holds a user's name in the shared place, or null without one.</summary>
        internal static string UserFile(CSteamID steamID)
        {
            string folder = Environment.GetEnvironmentVariable("ARMADA_ONLINE_DIR");
            return string.IsNullOrEmpty(folder) ? null : Path.Combine(folder, "steamusers", steamID.m_SteamID.ToString());
        }

        public static string GetFriendPersonaName(CSteamID steamIDFriend)
        {
            if (steamIDFriend.m_SteamID == SteamUser.GetSteamID().m_SteamID)
                return GetPersonaName();
            string file = UserFile(steamIDFriend);
            return file != null && File.Exists(file) ? File.ReadAllText(file) : "";
        }

        /// <summary>Returns false: everything known about a user is known at once, so no request is made.</summary>
        public static bool RequestUserInformation(CSteamID steamIDUser, bool bRequireNameOnly)
        {
            return false;
        }

        public static void SetPlayedWith(CSteamID steamIDUserPlayedWith)
        {
        }

        public static void ActivateGameOverlayToUser(string pchDialog, CSteamID steamID)
        {
        }

        public static void ActivateGameOverlayInviteDialog(CSteamID steamIDLobby)
        {
        }

        public static void ActivateGameOverlayToWebPage(string pchURL)
        {
        }

        /// <summary>A handle of an avatar image for the user, for SteamUtils to read.</summary>
        public static int GetMediumFriendAvatar(CSteamID steamIDFriend)
        {
            lock (_avatars)
            {
                int index = _avatars.IndexOf(steamIDFriend);
                if (index < 0)
                {
                    _avatars.Add(steamIDFriend);
                    index = _avatars.Count - 1;
                }
                return index + 1;
            }
        }

        internal static bool TryGetAvatarOwner(int iImage, out CSteamID owner)
        {
            lock (_avatars)
            {
                owner = iImage > 0 && iImage <= _avatars.Count ? _avatars[iImage - 1] : default(CSteamID);
                return owner.IsValid();
            }
        }
    }

    public static class SteamUtils
    {
        const uint AvatarSize = 64;

        public static uint GetServerRealTime()
        {
            return (uint)DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        }

        public static bool GetImageSize(int iImage, out uint pnWidth, out uint pnHeight)
        {
            CSteamID owner;
            bool known = SteamFriends.TryGetAvatarOwner(iImage, out owner);
            pnWidth = pnHeight = known ? AvatarSize : 0;
            return known;
        }

        /// <summary>Fills the image with one opaque colour taken from its owner's id.</summary>
        public static bool GetImageRGBA(int iImage, byte[] pubDest, int nDestBufferSize)
        {
            CSteamID owner;
            if (!SteamFriends.TryGetAvatarOwner(iImage, out owner) || nDestBufferSize < AvatarSize * AvatarSize * 4)
                return false;
            byte[] colour = BitConverter.GetBytes(owner.m_SteamID * 2654435761UL);
            for (int i = 0; i < AvatarSize * AvatarSize * 4; i += 4)
            {
                pubDest[i] = colour[0];
                pubDest[i + 1] = colour[1];
                pubDest[i + 2] = colour[2];
                pubDest[i + 3] = 255;
            }
            return true;
        }
    }

    public static class SteamApps
    {
        /// <summary>This machine's language as a lower-case English name, e.g. "english" or "german".</summary>
        public static string GetCurrentGameLanguage()
        {
            var culture = CultureInfo.CurrentUICulture;
            if (culture.TwoLetterISOLanguageName == "iv")
                return "english";
            return new CultureInfo(culture.TwoLetterISOLanguageName).EnglishName.ToLowerInvariant();
        }

        /// <summary>A local build has no store build id.</summary>
        public static int GetAppBuildId()
        {
            return 0;
        }
    }
}
