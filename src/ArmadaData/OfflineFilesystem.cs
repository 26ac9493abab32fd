/*
 * Implements the platform filesystem with direct System.IO calls, rooting every relative path
 * under a folder in the user's application-data directory that GetLocalSavePath creates on demand.
 * Writers create missing directories before writing. PNG data goes through a temporary XNA texture
 * on TextureManager.Graphics, and XML goes through XmlSerializer with indented UTF-8 output. Some
 * failures are logged through DebugTools instead of thrown: XML loads then return null and renames
 * return false.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using ArmadaData;
using ArmadaDebug;

namespace ArmadaData
{
    /// <summary>
    /// Offline Filesystem.
    /// Uses the tradtitional open/close, access functions built into the .net framework.
    /// </summary>
    public class OfflineFilesystem : Filesystem
    {
        public OfflineFilesystem()
        { 
        }

        public override IEnumerable<string> GetFilesInDirectory(string relativePath)
        {
            // A missing directory is created first, so an absent folder yields an empty listing
            // rather than an exception. Entries come back as full paths because the directory is
            // absolute.
            string directory = Path.Combine(GetLocalSavePath(), relativePath);
            if(!Directory.Exists(directory))
                Directory.CreateDirectory(directory);
            return Directory.EnumerateFiles(directory);
        }

        public override void CreateDirectory(string path)
        {
            path = Path.Combine(GetLocalSavePath(), path);
            if (!Directory.Exists(path))
                Directory.CreateDirectory(path);
        }

        /// <summary>
        /// The old and new names share one directory. Any exception from File.Move, such as a
        /// missing source or an existing target, turns into false.
        /// </summary>
        public override bool RenameFile(string relativePath, string filename, string newName)
        {
            var localSavePath = GetLocalSavePath();
            var fullPath = Path.Combine(localSavePath, relativePath);

            try
            {
                System.IO.File.Move( 
                    Path.Combine(fullPath, filename),
                    Path.Combine(fullPath, newName)
                    );
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        public override void DeleteFile(string relativePath, string filename)
        {
            string path = Path.Combine(GetLocalSavePath(), relativePath, filename);
            try
            {
                // A missing file is logged as an error rather than thrown, and I/O exceptions are
                // logged too, so callers get no return value or exception either way.
                if (System.IO.File.Exists(path))
                    System.IO.File.Delete(path);
                else DebugTools.Error(DebugTools.Categories.None)?.Emit("Path '{0}' does not exist, cannot delete file", path);
            }
            catch (Exception e)
            {            
                DebugTools.Error(path, e, DebugTools.Categories.None);
            }
        }

        public override void SavePNGUserData(string relativePath, string filename, int[] data, Point2 dimensions)
        {
            string tmpPath = Path.Combine(GetLocalSavePath(), relativePath);
            string path = Path.Combine(tmpPath, filename);
            if (!Directory.Exists(tmpPath))
                Directory.CreateDirectory(tmpPath);

            // FileMode.Create replaces any existing file of the same name.
            FileStream stream = new FileStream(path, FileMode.Create);
            // The texture has two more rows than dimensions.Z, and SetData takes its element count
            // from data, so data is laid out as X by Z+2. For example, X=4 and Z=3 means 20 ints,
            // while the PNG is written at X by Z.
            Texture2D tmp = new Texture2D(TextureManager.Graphics, dimensions.X, dimensions.Z + 2);
            tmp.SetData<int>(data);
            tmp.SaveAsPng(stream, dimensions.X, dimensions.Z);
            stream.Close();
        }

        public override void SavePNGUserData(string relativePath, string filename, Texture2D tex)
        {
            string tmpPath = Path.Combine(GetLocalSavePath(), relativePath);
            string path = Path.Combine(tmpPath, filename);
            if (!Directory.Exists(tmpPath))
                Directory.CreateDirectory(tmpPath);

            FileStream stream = new FileStream(path, FileMode.Create);
            tex.SaveAsPng(stream, tex.Width, tex.Height);
            stream.Close();
        }

        public override int[] LoadPNGUserData(string relativePath, string filename)
        {
            string tmpPath = Path.Combine(GetLocalSavePath(), relativePath);
            Texture2D tex = TextureManager.GetTexture(tmpPath + filename, true);
            // The buffer adds the same two spare rows used when saving; GetData is given the
            // texture's own element count, which must match the texture size.
            int[] data = new int[tex.Width * (tex.Height + 2)];
            tex.GetData<int>(data, 0, tex.Width * tex.Height);
            return data;
        }

        public override string SaveXMLUserData<T>(string relativePath, string fileName, T obj, string pathOverride = "")
        {
            // A non-empty override replaces the whole target directory, and relativePath is then
            // ignored. Otherwise the file lands in the save path plus relativePath. The full path
            // written is returned.
            if (string.IsNullOrEmpty(pathOverride))
                pathOverride = Path.Combine(GetLocalSavePath(), relativePath);
            string path = Path.Combine(pathOverride, fileName);

            if (!Directory.Exists(pathOverride))
                Directory.CreateDirectory(pathOverride);

            FileStream fs = null;
            try
            {
                // Exceptions are not caught here: the finally block releases the stream and the
                // caller receives the exception.
                fs = File.Create(path);
                XmlSerializer serializer = new XmlSerializer(typeof(T));
                XmlTextWriter writer = new XmlTextWriter(fs, System.Text.Encoding.UTF8);
                writer.Formatting = Formatting.Indented;
                writer.Indentation = 2;
                serializer.Serialize(writer, obj);
                fs.Dispose();
            }
            finally
            {
                if (fs != null)
                    fs.Dispose();
            }
            return path;
        }

        public override T LoadXMLUserData<T>(string relativePath, string filename)
        {
            Console.WriteLine("Info: OfflineFilesystem.LoadXMLUserData( relativePath={0}, filename={1} ) was called.", relativePath, filename);

            // Any failure, whether a missing file or bad XML, is logged and default(T) is
            // returned, which is null for these class types. A document of another type also gives
            // null through the as cast.
            string path = Path.Combine(GetLocalSavePath(), relativePath, filename);
            T t = default(T);
            FileStream fs = null;
            try
            {
                fs = File.OpenRead(path);
                XmlSerializer serializer = new XmlSerializer(typeof(T));
                t = serializer.Deserialize(fs) as T;
                fs.Dispose();
            }
            catch (Exception e)
            {
                DebugTools.Error(path, e, DebugTools.Categories.None);
            }
            finally
            {
                if (fs != null)
                    fs.Dispose();
            }
            return t;
        }

        public override string GetLocalSavePath()
        {
            // Recomputes the path and re-creates the folder if it is missing on every call, so the
            // other methods call it before each access.
            var path = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            path = Path.Combine(path, "ToothAndTail");
            if (!Directory.Exists(path))
                Directory.CreateDirectory(path);
            return path;
        }

        string GetAppSavePath()
        {
            // Follows the same pattern as GetLocalSavePath, but under the machine-wide common
            // application-data folder.
            var path = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            path = Path.Combine(path, "ToothAndTail");
            if (!Directory.Exists(path))
                Directory.CreateDirectory(path);
            return path;
        }
    }
}
