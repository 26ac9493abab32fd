/*
 * Defines the operations each platform's filesystem must supply for user data: listing, creating,
 * renaming and deleting files, and saving or loading PNG pixel data and XML objects under a
 * platform-chosen save location. Static helpers alongside these read game assets. LoadTexture
 * resolves its path through GetModFile, so a file in a mod folder takes precedence over the base
 * copy. LoadXml, LoadContent and the existence checks use the path they are given.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml.Serialization;

using ArmadaData;
using ArmadaDebug;

namespace ArmadaData
{
    /// <summary>
    /// Filesystem.
    /// This is a class to abstract away all file loading concerns (for example, whether we are local or on steam.)
    /// It provides a set of common functions regardless of the platform.
    /// </summary>
    public abstract class Filesystem
    {
        public static string CONTENT_ROOT { get { return "content"; } }
        protected const string WORLD_DIR = "worlds";
        protected const string TERRAIN_DIR = "terrain";
        protected const string ELEVATION_DIR = "elevation";
        public static string REPLAY_ROOT { get { return "replays"; } }
        public const string TEXTURE_ROOT = "textures";

        //-----------------------------------------------------------------------
        //	file enumeration
        //-----------------------------------------------------------------------
        public abstract IEnumerable<string> GetFilesInDirectory(string path);

        //-----------------------------------------------------------------------
        //	directory management
        //-----------------------------------------------------------------------	
        public abstract void CreateDirectory(string path);

        //-----------------------------------------------------------------------
        //	file management
        //-----------------------------------------------------------------------
        public abstract bool RenameFile(string relativePath, string filename, string newName);

        public abstract void DeleteFile(string relativePath, string filename);

        //-----------------------------------------------------------------------
        //	save/load files.
        //-----------------------------------------------------------------------

        //pass two ints with the x, and z dimensions of the thing to save.
        public abstract void SavePNGUserData(string relativePath, string filename, int[] data, Point2 dimensions);
        public abstract int[] LoadPNGUserData(string relativePath, string filename);

        /// <summary>
        /// Writes an existing texture at its own width and height, rather than building one from an
        /// int array.
        /// </summary>
        public abstract void SavePNGUserData(string relativePath, string filename, Texture2D tex);

        //XML
        public abstract string SaveXMLUserData<T>(string relativePath, string fileName, T obj, string dirPath = "") where T : class;

        /// <summary>
        /// Logs a warning and returns null when no copy of the file exists, so callers must handle
        /// null. A filename without an extension gets .png: "tank" becomes "tank.png", while
        /// "tank.dds" is left alone.
        /// </summary>
        public static Texture2D LoadTexture(GraphicsDevice device, string pathFromTextureRoot, string filename)
        {
            if (!Path.HasExtension(filename))
            {
                filename += ".png";
            }
            // GetModFile returns the plain relative path when no mod supplies the file, so that
            // path is tested for a file.
            var path = Filesystem.GetModFile(Path.Combine(TEXTURE_ROOT, pathFromTextureRoot, filename));
            if (!File.Exists(path))
            {
                DebugTools.Write("Warning: Texture file '{0}' does not exist.", Path.Combine(TEXTURE_ROOT, pathFromTextureRoot, filename), DebugTools.Categories.Initialization, DebugTools.Importance.WARNING);
                return null;
            }
            FileStream stream = null;
            Texture2D tex = null;
            DebugTools.Write("Loading texture '{0}'.", path, DebugTools.Categories.Initialization, DebugTools.Importance.VERBOSE);
            stream = File.OpenRead(path);
            tex = Texture2D.FromStream(device, stream);
            // The texture is named after the folder part passed in, not after the file name.
            tex.Name = pathFromTextureRoot;
            if (stream != null)
                stream.Close();
            return tex;
        }

        public static string GetModFile(string root, string relativePath, string filename)
        {
            return GetModFile(Path.Combine(root, relativePath, filename));
        }

        public static string GetModFile(string fn)
        {
            // The candidate roots are searched in this order: the active data set's mod path
            // first, when one is set and non-empty, then each entry of
            // OptionsData.Active.Other.ModDirectories as listed. OptionsData.Active is read
            // without a null check, so it must be set before any lookup.
            var dirs = DataSet.Active != null && DataSet.Active.GetModPath().Length >= 1 ? new List<string>() { DataSet.Active.GetModPath() } : new List<string>();
            foreach (string s in OptionsData.Active.Other.ModDirectories)
            {
                dirs.Add(s);
            }

            // The first root holding the file wins. For fn "textures/a.png" with mod path "m1" and
            // option directory "m2", m1/textures/a.png is checked first, then m2/textures/a.png.
            // If neither exists, the plain relative path is returned.
            foreach (string d in dirs)
            {
                string modPath = Path.Combine(d, fn);
                if (File.Exists(modPath))
                    return modPath;
            }

            return fn;
        }

        public abstract T LoadXMLUserData<T>(string relativePath, string filename) where T : class;

        public abstract string GetLocalSavePath();

        public static T LoadContent<T>(ContentManager content, string contentPath)
        {
            DebugTools.Write("Filesystem.LoadContent; contentPath={0}", contentPath, DebugTools.Categories.Initialization, DebugTools.Importance.VERBOSE);
            T data = content.Load<T>(contentPath);
            return data;
        }

        /// <summary>
        /// forceType lets the serializer build a type other than T, such as a subclass. The result
        /// is cast with as, so a type not assignable to T yields null instead of an exception.
        /// </summary>
        public static T LoadXml<T>(string filename, Type forceType = null) where T : class
        {
            DebugTools.Write("Filesystem.LoadXml; filename={0}, forceType={1}", filename, forceType, DebugTools.Categories.Initialization, DebugTools.Importance.VERBOSE);

            FileStream fs = null;
            try
            {
                T ret = default(T);
                fs = File.OpenRead(filename);
                XmlSerializer serializer = new XmlSerializer(forceType != null ? forceType : typeof(T));
                ret = serializer.Deserialize(fs) as T;
                return ret;
            }
            catch (InvalidOperationException ioe)
            {
                // XmlSerializer reports malformed XML as InvalidOperationException, which is
                // rewrapped here with the file name and the original kept as the inner exception.
                // Other errors, such as a missing file, pass through unchanged, and the finally
                // block closes the stream on every path.
                throw new InvalidOperationException("There was an error the XML document " + filename, ioe);
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                if (fs != null)
                    fs.Close();
            }
        }

        /// <summary>
        /// Both checks use the path as given, without a mod lookup.
        /// </summary>
        public static bool DirectoryExists(string inpath)
        {
            return Directory.Exists(inpath);
        }

        public static bool FileExists(string inpath)
        {
            return File.Exists(inpath);
        }
    }
}
