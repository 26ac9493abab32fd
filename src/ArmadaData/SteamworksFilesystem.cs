/*
 * Provides the filesystem operations for the Steam platform using in-memory buffers rather than
 * files under a save folder. Paths are combined from the relative parts alone. Saves serialize
 * into MemoryStreams and produce byte arrays, and loads read their bytes from GetBufferFor. Rename
 * and delete are not supported and throw.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Steamworks;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Collections;
using System.IO;

using System.Xml;
using System.Xml.Serialization;

using ArmadaData;

namespace ArmadaData
{
    /// <summary>
    /// Steamworks Filesystem.
    /// Provides access to functions that act appropriately when using steam's facilities.
    /// </summary>
    public class SteamworksFilesystem : Filesystem
    {
        public SteamworksFilesystem()
        {
        }

        public override IEnumerable<string> GetFilesInDirectory(string relativePath)
        {
            // Always returns a new empty list, whatever the path.
            List<string> toRet = new List<string>();
            return toRet;
        }

        public override void CreateDirectory(string path)
        {
            // The path is used as given, so unlike the offline version it resolves against the
            // process's current directory.
            if (!Directory.Exists(path))
                Directory.CreateDirectory(path);
        }

        public override bool RenameFile(string relativePath, string filename, string newName)
        {
            throw new NotSupportedException();
        }

        public override void DeleteFile(string relativePath, string filename)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Returns an empty root; the other methods combine only relativePath and filename and do
        /// not call this method.
        /// </summary>
        public override string GetLocalSavePath()
        {
            return "";
        }

        //-----------------------------------------------------------------------------


        public override string SaveXMLUserData<T>(string relativePath, string fileName, T obj, string dirPath = "")
        {
            // dirPath is not used; the returned value is relativePath joined with fileName.
            string path = Path.Combine(relativePath, fileName);

            MemoryStream ms = new MemoryStream();
            XmlSerializer serializer = new XmlSerializer(typeof(T));
            XmlTextWriter writer = new XmlTextWriter(ms, System.Text.Encoding.UTF8);
            writer.Formatting = Formatting.Indented;
            writer.Indentation = 2;
            serializer.Serialize(writer, obj);
            // BaseStream is the same MemoryStream that was passed to the writer, so ms holds the
            // indented UTF-8 document.
            ms = (MemoryStream)writer.BaseStream;

            
            byte[] arr = ms.ToArray();

            return path;
        }

        public override T LoadXMLUserData<T>(string relativePath, string filename)
        {
            T toRet = default(T);
            try
            {
                string path = Path.Combine(relativePath, filename);
                byte[] buffer = GetBufferFor(relativePath, filename);

                XmlSerializer serializer = new XmlSerializer(typeof(T));
                MemoryStream ms = new MemoryStream(buffer);
                // Errors from reading or deserializing propagate unchanged. The direct cast throws
                // on a mismatched type, where the offline version logs and returns null.
                toRet = (T)serializer.Deserialize(ms);
            }
            catch (Exception)
            {
                throw;
            }

            return toRet;
        }

        public override void SavePNGUserData(string relativePath, string filename, int[] data, Point2 dimensions)
        {
            string path = Path.Combine(relativePath, filename);

            MemoryStream ms = new MemoryStream();
            // Both the texture and the PNG are X by Z+2, so data must hold X*(Z+2) ints; for
            // example, X=4 and Z=3 takes 20.
            Texture2D tmp = new Texture2D(TextureManager.Graphics, dimensions.X, dimensions.Z + 2);
            tmp.SetData<int>(data);
            tmp.SaveAsPng(ms, dimensions.X, dimensions.Z + 2);
            byte[] arr = ms.ToArray();
        }

        public override void SavePNGUserData(string relativePath, string filename, Texture2D tex)
        {
            string path = Path.Combine(relativePath, filename);

            MemoryStream ms = new MemoryStream();
            tex.SaveAsPng(ms, tex.Width, tex.Height);
            byte[] arr = ms.ToArray();
        }

        public override int[] LoadPNGUserData(string relativePath, string filename)
        {
            string path = Path.Combine(relativePath, filename);
            byte[] buffer = GetBufferFor(relativePath, filename);


            // The bytes are reinterpreted as 32-bit ints, four bytes per element, so a 16-byte
            // buffer gives 4 ints.
            int[] data = new int[buffer.Length / 4];
            Buffer.BlockCopy(buffer, 0, data, 0, buffer.Length);
            return data;
        }

        private byte[] GetBufferFor(string relativePath, string filename)
        {
            string path = Path.Combine(relativePath, filename);

            int size = 0;
            byte[] buffer = new byte[size];
            return buffer;
        }
    }
}
