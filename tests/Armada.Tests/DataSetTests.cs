/*
 * Loads two small data folders, status effects and flags, from the data folder under the test's
 * base directory into a DataSet. It makes that set active and checks lookups by name, type and
 * index. The static GetData and GetFlagData lookups read the set made active by SetActive. The
 * last step shows that dumping a clone leaves the active set's objects in place.
 */
using System;
using System.IO;
using ArmadaData;
using Xunit;

namespace Armada.Tests
{
    public class DataSetTests
    {
        /// <summary>
        /// Loads each data folder the way the game does: every xml file read as the folder's type,
        /// then LoadContent under the file's sanitised name into the set.
        /// </summary>
        private static DataSet LoadFolder(string root, params (string folder, Type type)[] types)
        {
            DataSet set = new DataSet();
            foreach ((string folder, Type type) in types)
            {
                foreach (string file in Directory.GetFiles(Path.Combine(root, folder), "*.xml"))
                {
                    BaseData data = Filesystem.LoadXml<BaseData>(file, type);
                    data.LoadContent(null, null, BaseData.SanitizeName(file), set);
                }
            }
            return set;
        }

        [Fact]
        public void LoadsASmallDataFolderByNameAndType()
        {
            string root = Path.Combine(AppContext.BaseDirectory, "data");
            DataSet set = LoadFolder(root, ("statuseffects", typeof(StatusEffectData)), ("flags", typeof(FlagData)));
            DataSet.SetActive(set);

            StatusEffectData stim = StatusEffectData.GetData("status_stim");
            Assert.True(stim.CanStack);
            Assert.Equal("Stim", stim.DisplayName);
            Assert.Equal("status_daze", StatusEffectData.GetData("status_daze").DisplayName);
            Assert.Equal(2, set.GetAllData<StatusEffectData>().Count);
            // The set was filled under sanitised file names, and this lookup still finds stim when
            // given different case and the .xml extension.
            Assert.Same(stim, set.GetAnonData("Status_Stim.xml"));
            Assert.Null(set.GetAnonData("status_missing", false));

            FlagData flag = FlagData.GetFlagData(1);
            Assert.Equal("Hopper_m01", flag.Achievement);
            Assert.Equal(1, FlagData.GetIndex(flag));
            Assert.Null(FlagData.GetFlagData(0));

            DataSet copy = set.Clone() as DataSet;
            // DumpAllData on the clone must not empty the active set: the stim entry is still the
            // same object afterwards.
            copy.DumpAllData();
            Assert.Same(stim, StatusEffectData.GetData("status_stim"));
        }
    }
}
