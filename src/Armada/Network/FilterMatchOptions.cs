/*
 * Holds the criteria used to filter lobbies during a match search: lobby type, play-or-spectate
 * preference, region, friends-only flag, version, password, the searcher's tier with a tier range,
 * and a minimum lobby age. ToString writes every field except Password as an indented, multi-line
 * block for logs.
 */
using System;

namespace Armada.Network
{
    public struct FilterMatchOptions
    {
        public enum RegionType : int
        {
            Default = 0,
            Near = 1,
            Far = 2,
            Worldwide = 3,
        }

        public enum FriendsOnlyType : int
        {
            No = 0,
            Yes = 1,
        }

        public enum PlayOrSpectateType : int
        {
            Both = 0,
            PlayOnly = 1,
            SpectateOnly = 2,
            /// <summary>
            /// NumPlayOrSpectate equals the count of the three values above it.
            /// </summary>
            NumPlayOrSpectate = 3
        }

        public LobbyType LobbyType;
        public PlayOrSpectateType PlayOrSpectate;
        public RegionType Region;
        public FriendsOnlyType FriendsOnly;
        public String Version;
        public String Password;
        public int MyTier;
        public int LowEndInclusive;
        public int HighEndInclusive;
        public int MinimumLobbyAge;

        /// <summary>
        /// AppendLine ends lines with Environment.NewLine, while the AppendFormat lines end with a
        /// bare "\n", so the output can mix line endings. The blank lines separate the field
        /// groups.
        /// </summary>
        public override string ToString()
        {
            System.Text.StringBuilder buf = new System.Text.StringBuilder();

            buf.AppendLine("FilterMatchOptions=");
            buf.AppendLine("{");
            buf.AppendFormat("   LobbyType          : {0}\n", LobbyType);
            buf.AppendLine();
            buf.AppendFormat("   PlayOrSpectate     : {0}\n", PlayOrSpectate);
            buf.AppendFormat("   Region             : {0}\n", Region);
            buf.AppendFormat("   FriendsOnly        : {0}\n", FriendsOnly);
            buf.AppendFormat("   Version            : {0}\n", Version);
            buf.AppendLine();
            buf.AppendFormat("   MyTier             : {0}\n", MyTier);
            buf.AppendFormat("   LowEndInclusive    : {0}\n", LowEndInclusive);
            buf.AppendFormat("   HighEndInclusive   : {0}\n", HighEndInclusive);
            buf.AppendFormat("   MinimumLobbyAge    : {0}\n", MinimumLobbyAge);
            buf.AppendLine("}");

            return buf.ToString();
        }
    }
}
