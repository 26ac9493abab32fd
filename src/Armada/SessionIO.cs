/*
 * Loads, caches and saves game worlds, mods, replays, decks and options, both from local folders
 * and through Steam Workshop, and collects per-player statistics for a running session. The static
 * Worlds dictionary is the shared world cache: GetWorlds, GetCustomWorlds and Load add
 * descriptions to it, and the lookup methods read from it. Session and mod XML is read through
 * LoadFromXml, which runs one load at a time behind a single lock. Init has to run first, because
 * Load with initialization and LoadMod both use the stored GameWrapper. SessionStats is separate
 * from the I/O code and keeps time series of army value and income for each non-neutral faction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using Microsoft.Xna.Framework;
using ArmadaDebug;
using static ArmadaDebug.DebugTools;
using System.IO;
using System.Xml.Serialization;
using System.Xml;
using ArmadaData;
using Armada.Network;
using Armada.Graphics;
using Glide;

namespace Armada
{  
    /// <summary>
    /// Verifies and moderates communications between the clients and the hosted GameLogic.
    /// </summary>
    [Serializable]
    public class SessionIO
    {
        /// <summary>
        /// Set only by Init; stays null until then, and Load (with initializeSession) and LoadMod
        /// pass it on or call into it.
        /// </summary>
        static GameWrapper _gameWrapper = null;

        /// <summary> Sets a reference to the GameWrapper and performs static initialization.</summary>
        public static void Init( GameWrapper gameWrapper )
        {
            _gameWrapper = gameWrapper;
        }

        /// <summary>
        /// Shared world cache keyed by world id. Ids come from the id ranges passed to the listing
        /// methods, from the loaded file itself, or, for worlds added by Load, from the cache's
        /// size at that moment.
        /// </summary>
        public static Dictionary<ulong, SessionDescription> Worlds = new Dictionary<ulong, SessionDescription>();

        /// <summary>Returns the world with that name if its already loaded, null otherwise.</summary>
        public static SessionDescription GetWorldByFilename( string name )
        {
            // Both null and "" are rejected here, so callers must pass a real name.
            if ( string.IsNullOrEmpty( name ) )
                throw new ArgumentNullException( nameof( name ) );

            // Only the bare name is compared, so "worlds/Map1.xml" and "Map1" match the same
            // cached world.
            name = Path.GetFileNameWithoutExtension( name );

            // Cached filenames are also reduced to their stem, and the first match in dictionary
            // order wins if two folders hold a file with the same name.
            return Worlds.Values.ToList().Find( a => Path.GetFileNameWithoutExtension( a.Filename ) == name );
        }

        /// <summary>Returns the world with that id if its already loaded, null otherwise.</summary>
        public static SessionDescription GetWorldById( ulong id )
        {
            // A miss does not return null: callers get a new default SessionDescription, so
            // checking the result for null cannot detect an unknown id.
            if ( Worlds.ContainsKey( id ) )
                return Worlds[ id ];
            return new SessionDescription();
        }

        /// <summary>
        /// After this, GetWorlds and GetCustomWorlds read the files again on their next call
        /// instead of reusing cached descriptions.
        /// </summary>
        public static void ClearWorldCache()
        {
            Worlds.Clear();
        }

        /// <summary>
        /// Lists the world files found in the folder d under every active mod directory. Files
        /// already in the cache are reused, and new ones are either parsed in full or recorded only
        /// by filename, depending on loadDescriptions.
        /// </summary>
        public static List<SessionDescription> GetWorlds( string d, ulong startId = 0, bool loadDescriptions = false, bool overwriteWorldID = false )
        {
            List<SessionDescription> sessions = new List<SessionDescription>();

            foreach ( string mod in ArmadaData.OptionsData.Active.Other.ModDirectories )
            {
                // Plain string concatenation, so d must start with a separator, as the
                // "/worlds/..." callers do.
                string dir = mod + d;
                if ( Directory.Exists( dir ) )
                {
                    var files = Directory.GetFiles( dir );

                    // The counter restarts at startId for each mod directory. For example, with
                    // startId 100 the first new file in every mod folder is offered id 100, and a
                    // later world with an id already present is returned but not cached.
                    ulong newId = startId;

                    foreach ( var file in files )
                    {
                        // The cache match compares full paths without regard to case.
                        SessionDescription description = Worlds.Values.FirstOrDefault( w2 => w2.Filename.ToLower() == file.ToLower() );

                        if ( description != null )
                        {
                            sessions.Add( description );
                        }
                        else
                        {
                            if ( loadDescriptions )
                            {
                                // Loaded without PostLoad, since only the description is needed
                                // for the listing.
                                Session session = Load( file, GameRules.Usage.Game, false );
                                if ( session != null )
                                {
                                    description = session.Description;
                                    // Without overwriteWorldID the id stored in the file is kept.
                                    // newId only advances for files that loaded, so a file that
                                    // fails to parse does not use up an id.
                                    if ( overwriteWorldID )
                                        description.Id = newId++;
                                }
                            }
                            else
                                description = new SessionDescription { Filename = file, Id = newId++ };

                            if ( description != null )
                            {
                                sessions.Add( description );
                                // The description is still returned when its id is already taken;
                                // only the cache insert is skipped.
                                if ( !Worlds.ContainsKey( description.Id ) )
                                    Worlds.Add( description.Id, description );
                            }
                            else
                            {
                                DebugTools.Warn( Categories.Initialization )?.Emit( "World file '{0}' could not be parsed, not adding to world cache.", file );
                            }
                        }
                    }
                }
            }

            return sessions;           
        }

        /// <summary>
        /// Builds the mod list from the subfolders of dir, always placing the built-in mod
        /// (ModInfo(true)) first. Each subfolder is read through its mod.xml, or gets a default
        /// ModInfo when that file is missing.
        /// </summary>
        public static List<ModInfo> GetOfflineMods( string dir, ulong startId = 1 )
        {
            List<ModInfo> mods = new List<ModInfo>();
            if ( !Directory.Exists( dir ) )
            {
                return mods;
            }

            var files = Directory.GetDirectories( dir );

            ulong newId = startId;

            ModInfo vanillaMod = new ModInfo( true );

            // Contains relies on ModInfo's own equality, which decides what counts as a duplicate
            // mod here.
            if ( !mods.Contains( vanillaMod ) )
            {
                mods.Add( vanillaMod );
            }

            foreach ( var file in files )
            {
                XmlSerializer serialize = new XmlSerializer(typeof(ModInfo));

                string modfilepath = file + "/mod.xml";

                ModInfo modInfo = File.Exists( modfilepath ) ? LoadFromXml<ModInfo>( modfilepath, serialize ) : new ModInfo();

                // ModPath is set after loading, so the folder the mod was found in overrides any
                // path stored in mod.xml.
                modInfo.ModPath = file;

                if ( !mods.Contains( modInfo ) )
                {
                    mods.Add( modInfo );
                }

                ++newId;
            }

            return mods;
        }

        /// <summary>
        /// Gives world files ids by their position in the folder: the n-th file gets startId + n.
        /// An id already present in the cache is reused as is, without reading the file again.
        /// </summary>
        public static List<SessionDescription> GetCustomWorlds( string dir, ulong startId )
        {
            List<SessionDescription> sessions = new List<SessionDescription>();

            if ( !Directory.Exists( dir ) )
            {
                return sessions;
            }

            var files = Directory.GetFiles( dir );

            ulong newId = startId;

            foreach ( var file in files )
            {
                SessionDescription description;
                // Because the lookup is by id and not by filename, a cached world at this id is
                // returned even if the folder's contents have changed since it was cached.
                if ( !Worlds.TryGetValue( newId, out description ) )
                {
                    Session session = Load( file, GameRules.Usage.Game, false );
                    if ( session == null )
                    {
                        DebugTools.Warn( Categories.Initialization )?.Emit( "World file '{0}' could not be parsed, not adding to world cache.", file );
                        // A file that fails to parse still uses up its id, so the files after it
                        // keep their positional ids.
                        ++newId;
                        continue;
                    }

                    // The description is cloned so the cached copy is separate from the temporary
                    // session, and its id and source are set on the clone.
                    description = ( SessionDescription )session.Description.Clone();
                    description.Id = newId;
                    description.Source = SessionDescription.SessionSource.Editor;

                    Worlds.Add( description.Id, description );
                }

                ++newId;

                sessions.Add( description );
            }

            return sessions;
        }

        /// <summary>
        /// Hub worlds get ids upwards from WORLD_ID_HUBS, e.g. the third hub file in a mod folder
        /// is given 102, replacing the id in its file.
        /// </summary>
        public static List<SessionDescription> GetCampaignHubWorlds()
        {
            string d = "/worlds/campaign";
            return GetWorlds( d, WORLD_ID_HUBS, loadDescriptions: true, overwriteWorldID: true );
        }

        /// <summary>
        /// Mission worlds are numbered from WORLD_ID_MISSIONS the same way, so hub and mission ids
        /// stay apart unless a folder holds 900 or more hub files.
        /// </summary>
        public static List<SessionDescription> GetCampaignMissionWorlds()
        {
            string d = "/worlds/missions";
            return GetWorlds( d, WORLD_ID_MISSIONS, loadDescriptions: true, overwriteWorldID: true );
        }

        /// <summary>
        /// Reads user-made worlds from a "worlds" folder under an application subfolder of the
        /// user's roaming application data directory, with ids starting at WORLD_ID_CUSTOM_WORLDS.
        /// </summary>
        public static List<SessionDescription> GetCustomWorlds( ulong startid = WORLD_ID_CUSTOM_WORLDS )
        {
            List<SessionDescription> sessions = new List<SessionDescription>();

            string dir = Environment.GetFolderPath( Environment.SpecialFolder.ApplicationData );
            dir = Path.Combine( dir, "ToothAndTail" );
            string dir2 = Path.Combine( dir, "worlds" );

            if ( !Directory.Exists( dir2 ) )
            {
                return sessions;
            }

            return GetCustomWorlds( dir2, startid );
        }

        //Loads session description data from files
        public static Dictionary<string, Session> GetBlocks( string d )
        {
            // Maps each file's name without extension to its session, loaded without PostLoad. A
            // file that fails to parse is stored with a null value, and Dictionary.Add throws if
            // two mod folders contain files with the same name.
            Dictionary<string, Session> sessions = new Dictionary<string, Session>();

            foreach ( string mod in ArmadaData.OptionsData.Active.Other.ModDirectories )
            {
                string dir = mod + d;
                if ( Directory.Exists( dir ) )
                {
                    if ( !Directory.Exists( dir ) )
                        return sessions;
                    List<string> files = Directory.GetFiles( dir ).ToList();
                    foreach ( var item in files )
                        sessions.Add( Path.GetFileNameWithoutExtension( item ), Load( item, GameRules.Usage.Game, false ) );
                }

            }
            return sessions;
        }

        /// <summary>
        /// Writes the session as "&lt;filename&gt;.xml" under relativePath and returns what
        /// SaveXMLUserData returns.
        /// </summary>
        public static string SaveSession(Session session, string relativePath, string filename = null)
        {
            // Campaign missions are served via a relative path, we need to strip off these names.
            if( filename == null )
                filename = Path.GetFileNameWithoutExtension( session.Description.Filename );
            // The description is changed before saving, so the saved file and the session in
            // memory both carry the bare name and the published id.
            session.Description.Filename = filename;
            session.Description.MapId = session.PublishedId;

            string filenamee = filename + ".xml";
            return FilesystemManager.CurrentFileystem.SaveXMLUserData( relativePath, filenamee, session );
        }

        /// <summary>
        /// Starting ids for the three ranges of world ids used by the listing methods above.
        /// </summary>
        public const int WORLD_ID_HUBS = 100;
        public const int WORLD_ID_MISSIONS = 1000;
        public const int WORLD_ID_CUSTOM_WORLDS = 2000;

        /// <summary>
        /// The file name has minute resolution, so two desyncs saved in the same minute get the
        /// same name.
        /// </summary>
        public static void SaveDesync( Session session )
        {
            string relativeDir = "desyncs";
            string filename = "desync" + DateTime.Now.ToString( "MMddHHmm" ) + ".xml";
            FilesystemManager.CurrentFileystem.SaveXMLUserData( relativeDir, filename, session );
        }

        /// <summary>Creates and saves the terrain and elevation images.</summary>
        public static void SaveWorldImages( World world, string filename )
        {
             //Generate Our Images
            int[] pngDataTerrain = WorldImageGen.GenerateImageTerrain( world );
            // Both images use the same file name, kept apart by the "terrain" and "elevation"
            // subfolders.
            int[] pngDataElevation = WorldImageGen.GenerateImageElevation( world );

            string terrainSubDir = "terrain";
            string elevationSubDir = "elevation";
            filename += ".png";

            FilesystemManager.CurrentFileystem.SavePNGUserData( terrainSubDir, filename, pngDataTerrain, world.Dimensions );
            FilesystemManager.CurrentFileystem.SavePNGUserData( elevationSubDir, filename, pngDataElevation, world.Dimensions );
        }

        /// <summary>Assigns suitable meta images based on a session's world.</summary>
        public static int[] LoadWorldImage(Session session, string filename )
        {
            // Returns null when the image file is missing, so callers must handle having no height
            // data.
            if ( !ArmadaData.Filesystem.DirectoryExists( Path.GetDirectoryName( filename ) ) 
                || !ArmadaData.Filesystem.FileExists( filename + ".png" ) )
                return null;

            String file = filename + ".png";
            Microsoft.Xna.Framework.Graphics.Texture2D tex = TextureManager.GetTexture( file, true );

            // The image is read as X by (Z + 2) pixels: the first X*Z pixels cover the map, and
            // the last two rows hold a colour key for elevations.
            int[] texData = new int[ session.World.Dimensions.X * ( session.World.Dimensions.Z + 2 ) ];
            tex.GetData<int>( texData );

            // Walks backwards from the last pixel until a pixel whose top eight bits are zero.
            // Each colour's distance from the end becomes its elevation, e.g. with X=4 and Z=3 the
            // buffer holds 20 pixels, so pixel 19 means 0 and pixel 18 means 1.
            int j = session.World.Dimensions.X * ( session.World.Dimensions.Z + 2 ) - 1;
            Dictionary<int, int> elevations = new Dictionary<int, int>();
            while ( true )
            {

                if ( j < 0 || ( texData[ j ] & 0xFF000000 ) == 0 )
                    break;

                // If a colour repeats in the key, the occurrence nearest the end sets its
                // elevation.
                if ( !elevations.ContainsKey( texData[ j ] ) )
                    elevations.Add( texData[ j ], session.World.Dimensions.X * ( session.World.Dimensions.Z + 2 ) - 1 - j );

                j--;
            }
            int[] tempHeights = new int[ session.World.Dimensions.X * session.World.Dimensions.Z ];
            for ( int k = 0; k < session.World.Dimensions.X * session.World.Dimensions.Z; k++ )
            {
                int index;
                // A map colour missing from the key leaves index at 0, so that cell gets elevation
                // 0.
                elevations.TryGetValue( texData[ k ], out index );
                tempHeights[ k ] = index;
            }
            return tempHeights;
        }

        /// <summary>Returns a collection of paths to replays.</summary>
        public static IEnumerable<string> GetReplays()
        {
            // Lists what is in the user-data "replays" folder, as returned by the filesystem
            // layer.
            var files = FilesystemManager.CurrentFileystem.GetFilesInDirectory( "replays" );
            return files;
        }

        /// <summary> Downloads a world/mod from Steam Workshop.</summary>
        public static bool DownloadWorkshop( ulong id )
        {
            // Passing true asks Steam to give this download high priority.
            return Steamworks.SteamUGC.DownloadItem( new Steamworks.PublishedFileId_t( id ), true );
        }

        /// <summary>Attempts to download and load a Steam workshop world.</summary>
        public static Session LoadWorkshop( ulong id, GameRules.Usage usage, bool sleepWhileDownloading = true )
        {
            // Returns null when the item cannot be fetched or installed, or when the install
            // folder contains no .xml file.
            Steamworks.PublishedFileId_t fileId = new Steamworks.PublishedFileId_t( id );

            if ( !GetWorkshopItemById( id, fileId, usage, sleepWhileDownloading ) )
            {
                return null;
            }

            // This buffer-based string is only a starting value; GetItemInstallInfo overwrites
            // path through its out parameter.
            char[] buffer = new char[256];
            string path = new string( buffer );
            ulong sizeOnDisk;
            uint timeStamp;

            if ( Steamworks.SteamUGC.GetItemInstallInfo( fileId, out sizeOnDisk, out path, 256u, out timeStamp ) )
            {

                var files = Directory.GetFiles( path );

                // Steam Workshop files are actually named separately from their usual filename when saved.
                // This means they don't have a proper map name, so we need to check the xml directly to find the map name.
                foreach ( string workshopFilePath in files )
                {
                    // The first .xml file found is loaded, so a workshop item is expected to
                    // contain a single world file.
                    if ( Path.GetExtension( workshopFilePath ) == ".xml" )
                    {
                        // Loaded without PostLoad; the caller's usage argument is not passed on
                        // here.
                        Session session = Load( workshopFilePath, GameRules.Usage.Game, false );

                        session.Description.Source = SessionDescription.SessionSource.Worskhop;

                        return session;
                    }
                }
            }

            return null; // We couldn't find the Workshop file.
        }

        /// <summary>
        /// Every failure path returns the built-in ModInfo(true), so callers always receive a
        /// usable mod description.
        /// </summary>
        public static ModInfo LoadWorkshopModInfo( ulong id, GameRules.Usage usage, bool sleepWhileDownloading )
        {
            Steamworks.PublishedFileId_t fileId = new Steamworks.PublishedFileId_t( id );

            if ( !GetWorkshopItemById( id, fileId, usage, sleepWhileDownloading ) )
            {
                DebugTools.Write( "Failed to get Workshop item " + id.ToString() + "! - Using unmodded data.", DebugTools.Categories.CustomLobbyEvents, DebugTools.Importance.WARNING );
                return new ModInfo( true );
            }

            char[] buffer = new char[ 256 ];
            string path = new string( buffer );
            UInt64 sizeOnDisk;
            uint timeStamp;

            if ( Steamworks.SteamUGC.GetItemInstallInfo( fileId, out sizeOnDisk, out path, 256u, out timeStamp ) )
            {
                var files = Directory.GetFiles( path );

                foreach ( string file in files )
                {
                    // The match is case-sensitive, so a file named "Mod.xml" is not found here.
                    if ( System.IO.Path.GetFileName( file ).Equals( "mod.xml" ) )
                    {
                        ModInfo workshopModInfo = LoadModInfo( path );
                            DebugTools.Write( "Mod \"" + workshopModInfo.ModName + "\" has been found.", DebugTools.Categories.CustomLobbyEvents, DebugTools.Importance.VERBOSE );
                        return workshopModInfo;
                    }
                }
            }

            return new ModInfo( true );
        }

        /// <summary>Fetches a workshop item by ID, and if it's not available, attempts to download it and wait for it.</summary>
        public static bool GetWorkshopItemById( ulong id, Steamworks.PublishedFileId_t fileId, GameRules.Usage usage, bool sleepWhileDownloading )
        {
            // Steam item-state flags: 16 means downloading.
            uint itemState = Steamworks.SteamUGC.GetItemState( fileId );

            // Items that are already installed return true at once, with no download started.
            if ( ( itemState & ( uint )Steamworks.EItemState.k_EItemStateInstalled ) == 0u ) // If it's not installed...
            {
                if ( ( itemState & 16u ) == 0u ) // and not currently downloading...
                {
                    if ( !DownloadWorkshop( id ) )
                    {
                        return false;
                    }
                }

                // When sleepWhileDownloading is false, true is returned while the download may
                // still be running, so the item may not be on disk yet.
                if ( sleepWhileDownloading ) // If true, halt the thread until the file is downloaded.
                {
                    // Polls Steam every millisecond and blocks the calling thread until the
                    // installed flag is set.
                    while ( ( itemState & ( uint )Steamworks.EItemState.k_EItemStateInstalled ) == 0u ) // Wait until the item is downloaded.
                    {
                        System.Threading.Thread.Sleep( 1 ); // Do nothing while the file's downloading
                        itemState = Steamworks.SteamUGC.GetItemState( fileId );
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Does nothing except log when mods are turned off in the options; otherwise activates the
        /// mod and then refreshes the lobby's deck options, if a view was given.
        /// </summary>
        public static void LoadMod( string modString, CustomLobbyView view = null )
        {
            if ( OptionsData.Active.Other.UseMods )
            {
                _gameWrapper.ActivateMultiplayerMod( modString );
                if ( view != null )
                    view.UpdateDeckOptions();
            }
            else
            {
                DebugTools.Write( "Mods deactivated: No Mod is being loaded.", DebugTools.Categories.CustomLobbyEvents, DebugTools.Importance.VERBOSE );
            }
        }

        /// <summary>Saves a mod to a specified filepath.</summary>
        public static string SaveModInfo( string relativePath, ModInfo modInfo )
        {
            // The full path of mod.xml is passed as the file name argument, next to the relative
            // folder.
            string full = Path.GetFullPath( relativePath );
            string modPath = Path.Combine( full, "mod.xml" );

            return ArmadaData.FilesystemManager.CurrentFileystem.SaveXMLUserData( relativePath, modPath, modInfo );
        }

        public static ModInfo LoadModInfo( string modPath )
        {
            string filename = Path.Combine( modPath, "mod.xml" );
            XmlSerializer serialize = new XmlSerializer(typeof(ModInfo));

            ModInfo modInfo = File.Exists( filename ) ? LoadFromXml<ModInfo>( filename, serialize ) : new ModInfo();
            // ModFailedToLoad is true only when modPath is non-empty and has no mod.xml; an empty
            // path gives a default ModInfo that counts as loaded.
            modInfo.ModFailedToLoad = File.Exists( filename ) || modPath.Length == 0 ? false : true;
            modInfo.ModPath = modPath; // Store the Mod path

            if ( modPath.Length > 0 )
                DebugTools.Write( modPath + " contains Mod \"" + modInfo.ModName + "\"", DebugTools.Categories.CustomLobbyEvents, DebugTools.Importance.VERBOSE );

            return modInfo;
        }

        /// <summary>
        /// Resolves the id through the cache, so the world must have been listed or loaded earlier.
        /// </summary>
        public static Session Load( ulong id, GameRules.Usage usage, bool initializeSession = true )
        {
            string file = GetWorldById( id ).Filename;
            Session session = Load( file, usage, initializeSession );

            return session;
        }

        public static Session Load( string filename, GameRules.Usage usage, bool initializeSession = true, bool search = false )
        {
            // With search, a name that is not a file, such as the bare name SaveSession keeps, is
            // looked up in the saved worlds folder.
            if ( search && !File.Exists( filename ) )
                filename = Path.Combine( FilesystemManager.CurrentFileystem.GetLocalSavePath(), "worlds", Path.GetFileNameWithoutExtension( filename ) + ".xml" );
            // Returns null when the file is missing or, for Session, when the XML cannot be
            // deserialized.
            DebugTools.Write( "SessionIO::Load( filename= {0} )", filename );
            XmlSerializer serialize = new XmlSerializer(typeof(Session));
            Session session = LoadFromXml<Session>( filename, serialize );
            
            if ( session == null )
                DebugTools.Write( "SessionIO::Load( filename= {0} ) seems to have failed, returning a null session.", filename, DebugTools.Categories.None, DebugTools.Importance.ERROR );

            if ( session != null )
            {
                // Filename is replaced with the path that was actually read, so the cached
                // description points at the file on disk.
                session.Description.Filename = filename;

                if ( initializeSession )
                {
                    // Workshop worlds take their map id from the session's published id, and only
                    // when the session is being initialized.
                    if ( session.Description.Source == SessionDescription.SessionSource.Worskhop )
                        session.Description.MapId = session.PublishedId;

                    session.PostLoad( _gameWrapper, usage );
                }

                if ( GetWorldByFilename( filename ) == null )
                {
                    // The new key is the cache's current size, e.g. the first world loaded into an
                    // empty cache gets key 0.
                    Worlds.Add( ( ulong )Worlds.Count, session.Description );
                }
            }


            return session;
        }

        public static void SaveReplay( string filename, EventHistory history )
        {
            // Set the mod data to our current mod
            history.Description.Mod = ArmadaData.DataSet.Active.GetModInfo();

            FilesystemManager.CurrentFileystem.CreateDirectory( Path.GetDirectoryName( filename ) );
            // Creating the directory first lets the save succeed when the replay folder does not
            // exist yet.
            FilesystemManager.CurrentFileystem.SaveXMLUserData( Path.GetDirectoryName( filename ), Path.GetFileName( filename ), history );
        }

        public static void DeleteFile(string filename)
        {
            // A name without an extension is taken to be an XML file.
            if (!Path.HasExtension(filename))
                filename += ".xml";
            FilesystemManager.CurrentFileystem.DeleteFile( Path.GetDirectoryName( filename ), Path.GetFileName( filename ) );
        }

        public static void DeleteReplay( string filename )
        {
            // The folder part of filename is ignored: replays are always deleted from "replays".
            FilesystemManager.CurrentFileystem.DeleteFile( "replays", Path.GetFileName( filename ) );
        }

        public static bool RenameFile( string filename, string newName )
        {
            return FilesystemManager.CurrentFileystem.RenameFile( Path.GetDirectoryName( filename ), Path.GetFileName( filename ), newName );
        }

        public static EventHistory LoadReplay( string filename )
        {
            return FilesystemManager.CurrentFileystem.LoadXMLUserData<EventHistory>( Path.GetDirectoryName( filename ), Path.GetFileName( filename ) );
        }

        /// <summary>
        /// Options file name, relative to the root of the user-data folder.
        /// </summary>
        const string _filename = "Options.xml";
        public static void LoadOptions()
        {
            try
            {

                OptionsData options = FilesystemManager.CurrentFileystem.LoadXMLUserData<OptionsData>( "", _filename );
                options.PostLoad();

                // Files with a version below 8 are replaced by fresh defaults instead of being
                // used.
                if ( options.OptionsFileVersion == -1 || options.OptionsFileVersion < 8 )
                {
                    ClearOptions();
                }
                else
                {
                    OptionsData.Active = options;
                }
            }
            catch ( Exception ex )
            {
                Console.WriteLine( "Error: exception occured trying to LoadOptions()" );
                Console.WriteLine( ex.GetType() );
                Console.WriteLine( ex.Message );
                Console.WriteLine( ex.StackTrace );
                Console.WriteLine();
                // A file that throws while loading is deleted, so the next start does not run into
                // it again.
                FilesystemManager.CurrentFileystem.DeleteFile("", _filename); // Delete the old settings that are bogus.
                ClearOptions();
            }

            // Only turns categories on; categories enabled earlier are not cleared by a later
            // load.
            foreach ( DebugTools.Categories category in OptionsData.Active.Debugging.LogCategories )
                DebugTools.ActiveCategories[ ( int )category ] = true;
        }

        public static void SaveOptions()
        {
            // The false/true pair brackets the save: the loading event is raised with false now
            // and with true in the completion callback, after the queued write has finished.
            GameWrapper.FireLoadingEvent( null, Localization.Get( LocString.LOAD_Saving ), false );
            AsyncOperationManager.Use.AddPending( delegate
            {
                FilesystemManager.CurrentFileystem.SaveXMLUserData( "", _filename, OptionsData.Active );
            },
            delegate ( GenericResult res )
            {
                GameWrapper.FireLoadingEvent( null, Localization.Get( LocString.LOAD_Saving ), true );
            } );
        }

        public static void ClearOptions()
        {
            OptionsData options = new OptionsData();
            options.Init();
            options.PostLoad();
            OptionsData.Active = options;
        }

        /// <summary>
        /// Reads every file in path as a DeckData, whatever its extension, and names each deck
        /// after its file name without extension.
        /// </summary>
        public static List<DeckData> LoadDecks( string path )
        {
            DebugTools.Write( "SessionIO::LoadDecks( path= {0} )", path, DebugTools.Categories.Initialization, DebugTools.Importance.VERBOSE );

            List<DeckData> decks = new List<DeckData>();
            XmlSerializer serializer = new XmlSerializer(typeof(DeckData));
            if ( !Directory.Exists(path) )
            {
                DebugTools.Write("Warning: LoadDecks(); path={0} does not exist.", path, DebugTools.Categories.Initialization, DebugTools.Importance.WARNING);
                return decks;
            }
            string[] files = Directory.GetFiles(path);
            foreach (var file in files)
            {
                FileStream reader = File.OpenRead(file);
                // DTDs are prohibited and no resolver is set, so the reader does not follow
                // external references.
                DeckData deckData = serializer.Deserialize( XmlReader.Create( reader, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null } ) ) as DeckData;
                deckData.DisplayName = Path.GetFileNameWithoutExtension( file );
                reader.Close();
                decks.Add(deckData);
            }
            return decks;
        }

        /// <summary>
        /// One lock for all types, so loads of different kinds also wait for each other.
        /// </summary>
        static readonly object _threadLock = new object();

        

        #region XML File data
        /// <summary>
        /// Deserializes filename as T and returns null when the file does not exist. A file that
        /// fails to parse also returns null for Session, but for any other T it throws an
        /// InvalidOperationException that names the file.
        /// </summary>
        public static T LoadFromXml<T>( string filename, XmlSerializer xmlSerializer ) where T : class
        {
            DebugTools.Write("SessionIO::LoadFromXml( filename= {0} )", filename, DebugTools.Categories.Initialization, DebugTools.Importance.VERBOSE);

            lock (_threadLock) // Loading must never execute simultaneously, so we lock.
            {
                if (!Filesystem.FileExists(filename))
                {
                    DebugTools.Write("Warning: LoadFromXml(); filename={0} does not exist.", filename, DebugTools.Categories.Initialization, DebugTools.Importance.WARNING);
                    return default(T);
                }

                FileStream reader = File.OpenRead(filename);
                T result = null;

                try
                {
                    result = xmlSerializer.Deserialize(XmlReader.Create(reader, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null })) as T;
                }
                catch (InvalidOperationException ex)
                {
                    // The stream is closed on the error path before returning or rethrowing,
                    // because the close after the try block is skipped.
                    reader.Close();

                    if (typeof(T) == typeof(Session))
                        return result;

                    throw new InvalidOperationException("There was an error the XML document " + filename, ex);
                }

                reader.Close();
                return result;
            }

        }
        #endregion
    }

    /// <summary>
    /// Per-player statistics for a session: Stats maps a faction key to an array of lists, indexed
    /// by StatTypes, each list holding time/value samples.
    /// </summary>
    public class SessionStats
    {
        Session _session;
        /// <summary>
        /// Reads through to the session's current world, so it always reflects the world the
        /// session holds now.
        /// </summary>
        public Script Script{ get { return _session.World.Script; } }
        public enum StatTypes
        {
            ArmyValue,
            Income,
            /// <summary>
            /// Not a real statistic: it is the count used to size each player's array of lists.
            /// </summary>
            NumStatTypes,
        }
        /// <summary>
        /// Localization.Get runs once, when the class is first used, so these titles keep the
        /// language active at that time.
        /// </summary>
        public static Dictionary<StatTypes, string> StatTitle = new Dictionary<StatTypes, string>()
        {
            { StatTypes.ArmyValue, Localization.Get( ArmadaData.LocString.OB_StatChart_ArmyValue ) },
            { StatTypes.Income, Localization.Get( ArmadaData.LocString.OB_StatChart_Income ) },
        };
        public struct StatMoment
        {
            public int Time;
            public float Value; // Wealth balance for economical graphs.
        }

        public Dictionary<int, List<StatMoment>[]> Stats = new Dictionary<int, List<StatMoment>[]>();
        /// <summary>
        /// Captured once in the constructor; factions added to the world later are not listed here.
        /// </summary>
        public Dictionary<int,Faction> Factions = new Dictionary<int, Faction>();

        public SessionStats( Session session )
        {
            _session = session;

            foreach ( var player in _session.World.Factions )
            {
                if ( !player.Value.IsNeutral )
                    Factions.Add( player.Key, player.Value );
            }
        }

        public void Add( int playerIndex, StatTypes type, int time, float value )
        {
            List<StatMoment>[] moments;
            // A player's lists are created on first use, one per statistic, so Add works for any
            // player index.
            if ( !Stats.TryGetValue( playerIndex, out moments ) )
            {
                moments = new List<StatMoment>[ ( int )StatTypes.NumStatTypes ];
                for ( int i = 0; i < ( int )StatTypes.NumStatTypes; ++i )
                    moments[ i ] = new List<StatMoment>();
                Stats.Add( playerIndex, moments );
            }

            moments[ ( int )type ].Add( new StatMoment { Time = time, Value = value } );
        }

        public void Update()
        {
            foreach ( var player in _session.World.Factions )
            {
                if ( player.Value.Active && !player.Value.IsNeutral )
                {
                    // Every sample is recorded with time 0, and a dead faction records 0 for both
                    // income and army value.
                    Add( player.Key, StatTypes.Income, 0, player.Value.Alive ? player.Value.EconValue : 0 );
                    Add( player.Key, StatTypes.ArmyValue, 0, player.Value.Alive ? player.Value.ArmyValue : 0 );
                }
            }
        }
    }
}
