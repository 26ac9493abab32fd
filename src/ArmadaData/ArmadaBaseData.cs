/*
 * Base for every record loaded from XML. LoadContent keeps the graphics device and stores a
 * lowercase file-stem name. It falls back to that name for an empty DisplayName and then registers
 * the record with the given DataSet. Subclasses call the base LoadContent first; LoadPostContent
 * is a separate later hook. GetDataHash hands the whole object to DataHashUtils.
 */
using System.ComponentModel;
using System.IO;
using System.Xml.Serialization;
using ArmadaData;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace ArmadaData
{
    /// <summary>
    /// Base class for all data types that can be loaded straight from xml directories.
    /// </summary>
    public class BaseData : IDataHash
    {
        protected string _name;
        public string DisplayName;
        public string EditorCategory;
        public bool HideInEditor;

        [XmlIgnore]
        protected GraphicsDevice _graphics;

        virtual public bool IsGridEntity()
        {
            return false;
        }

        virtual public bool IsSimulatedObject()
        {
            return true;
        }

        public string GetName()
        {
            return _name;
        }

        public override string ToString()
        {
            return DisplayName;
        }

        /// <summary>
        /// Drops any folder and extension and lowercases the rest, e.g. "Units/Tank.XML" becomes
        /// "tank".
        /// </summary>
        public static string SanitizeName(string filenameString)
        {
            return Path.GetFileNameWithoutExtension(filenameString).ToLowerInvariant();
        }

        public virtual void LoadContent(ContentManager content, GraphicsDevice graphicsDevice, string name, DataSet set)
        {
            _graphics = graphicsDevice;
            _name = SanitizeName(name);

            // Both null and empty count as unset.
            if (DisplayName == null || DisplayName == "")
            {
                DisplayName = _name;
            }

            // Runs last, so the set receives the record with its final name and display name.
            set.AddData(this);
        }

        public virtual void LoadPostContent(ContentManager content)
        {

        }

        public virtual DataTexture GetTexture()
        {
            return null;
        }

        public int GetDataHash()
        {
            return DataHashUtils.GetDataHash(this, false);
        }
    }
}
