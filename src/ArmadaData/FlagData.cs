using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using System.Collections.Generic;
using System.Linq;

namespace ArmadaData
{
    public class FlagData : BaseData
    {
        public DataTexture Icon;
        /// <summary>
        /// The name of the AchievementsManager.AchievementType that unlocks the flag; "Invalid"
        /// means none. A name, because that enum lives in the game assembly, which this one
        /// cannot see; the XML text is the same.
        /// </summary>
        public string Achievement = "Invalid";

        /// <summary>
        /// Index 0 means no flag; index n maps to the (n-1)th flag, so 3 returns flags[2]. Out of
        /// range gives null.
        /// </summary>
        public static FlagData GetFlagData(int index)
        {
            if (index == 0)
                return null;

            index--;
            List<FlagData> flags = DataSet.Active.GetAllData<FlagData>();
            if (index >= 0 && index < flags.Count)
                return flags[index];
            else
                return null;
        }

        /// <summary>
        /// Inverse of GetFlagData: null gives 0, and a flag not in the set gives -1 + 1 = 0 as
        /// well.
        /// </summary>
        public static int GetIndex(FlagData data)
        {
            if (data == null) return 0;

            return DataSet.Active.GetAllData<FlagData>().IndexOf(data) + 1;
        }

        public override DataTexture GetTexture()
        {
            return Icon;
        }

        public override void LoadContent(ContentManager content, GraphicsDevice graphicsDevice, string name, DataSet set)
        {
            base.LoadContent(content, graphicsDevice, name, set);

            Icon.LoadContent();
        }
    }
}
