using ArmadaData;
using ArmadaDebug;

using System.Xml.Serialization;

using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;

namespace ArmadaData
{
    /// <summary>
    /// Filesystem Manager.
    /// This provides access to the filesystem class, as well as initializing it.
    /// </summary>
    public class FilesystemManager
    {
        /// <summary>
        /// Null until Init runs; callers must not use it before then.
        /// </summary>
        public static Filesystem CurrentFileystem {get; private set;}

        public static void Init()
        {
            DetectFilesystem();
        }

        /// <summary>
        /// Always picks the offline implementation; SteamworksFilesystem is never chosen here.
        /// </summary>
        private static void DetectFilesystem()
        {
            CurrentFileystem = new OfflineFilesystem();
        }
    }
}
