/*
 * Reads sprite pivot overrides from each mod directory's XML file and applies them to the active
 * sprite data. It also writes the overridden pivots back out as one XML file under the content
 * root. Loading sets both Pivot and PivotOverride on each matched SpriteData. Saving selects
 * sprites by a non-null PivotOverride, so whatever a load applied is picked up by the next save.
 * Both methods use the same fixed file name.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using ArmadaData;

namespace Armada
{
    /// <summary>
    /// Loads dynamic pivots from the data directory as well as from the mods directory
    /// </summary>
    public class PivotManager : Singleton<PivotManager>
    {
        /// <summary>
        /// File name looked for in every mod directory on load, and written under
        /// Filesystem.CONTENT_ROOT on save.
        /// </summary>
        const string _pivotFileName = "pivotdata.xml";

        /// <summary>
        /// One serialized entry: a sprite's data name and its pivot. XmlSerializer requires the
        /// parameterless constructor to create instances.
        /// </summary>
        public class PivotData
        {
            public string DataName;
            public Point2 Pivot;

            public PivotData()
            {
            }
            public PivotData(string n, Point2 p)
            {
                DataName = n;
                Pivot = p;
            }
        }

        #region Static Methods

        /// <summary>
        /// Applies pivot overrides from every mod directory in list order, so a later mod wins for
        /// the same sprite. Loaded pivots count as overrides, so the next save keeps them.
        /// </summary>
        public void LoadPivotOverrides()
        {
            foreach (string directory in OptionsData.Active.Other.ModDirectories)
            {
                string fullPath = Path.Combine(directory, _pivotFileName);
                if (Directory.Exists(Path.GetDirectoryName(fullPath)))
                {
                    if (File.Exists(fullPath))
                    {
                        FileStream fs = new FileStream(fullPath, FileMode.Open);
                        if (fs != null)
                        {
                            XmlSerializer ser = new XmlSerializer(typeof(DataList<PivotData>));
                            XmlReaderSettings settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null };
                            DataList<PivotData> datas;
                            using (XmlReader reader = XmlReader.Create(fs, settings))
                            {
                                datas = ser.Deserialize(reader) as DataList<PivotData>;
                            }
                            foreach (PivotData data in datas)
                            {
                                // Entries whose name matches no sprite are skipped without error.
                                var databaseEntry = SpriteData.GetData(data.DataName);
                                if (databaseEntry != null)
                                {
                                    databaseEntry.Pivot = data.Pivot;
                                    databaseEntry.PivotOverride = data.Pivot;
                                }
                            }
                            fs.Close();
                        }
                    }
                }
            }
        }

        public void SavePivots()
        {
            System.Collections.Generic.List<PivotData> pivots = new System.Collections.Generic.List<PivotData>();
            // Only sprites with a non-null PivotOverride are written, and the value saved for each
            // is its current Pivot, not the override field.
            var data = DataSet.Active.GetAllData<SpriteData>().Where(s => s.PivotOverride != null);
            foreach (var d in data)
            {
                pivots.Add(new PivotData(d.GetName(), d.Pivot));
            }            
            //Save it to file
            try
            {
                // FileMode.Create replaces any existing file, so each save rewrites the whole
                // list. Any exception while writing is caught and discarded, so the caller gets no
                // sign of failure.
                FileStream fs = new FileStream(Path.Combine(Filesystem.CONTENT_ROOT, _pivotFileName), FileMode.Create);
                XmlSerializer ser = new XmlSerializer(typeof(System.Collections.Generic.List<PivotData>));
                ser.Serialize(fs, pivots);
                fs.Close();
            }
            catch (System.Exception) { }
        }

        #endregion
    }
}
