/*
 * Holds one faction's display data, deserialized from XML and fetched by name from the active data
 * set. GetData(FactionType) turns the enum into one of four fixed data names. LoadContent turns
 * the name back into the enum and replaces the display and commander name keys with localized
 * text.
 */
using ArmadaDebug;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using System.Xml.Serialization;

namespace ArmadaData.Entities
{
    public class FactionData : BaseData
    {
        /// <summary>
        /// Random is -1, so Commoners through Military take 0 to 3 and NumFactionTypes equals 4,
        /// the count of real factions.
        /// </summary>
        public enum FactionType
        {
            Random = -1,
            Commoners,
            Capitalists,
            Clergy,
            Military,
            NumFactionTypes,
        }

        /// <summary>
        /// Not read from XML; LoadContent derives it from the name the entry was loaded under.
        /// </summary>
        [XmlIgnore]
        public FactionType Faction;

        public DataTexture Portrait;
        public DataTexture MenuPortrait;
        public DataTexture LobbyPortrait;
        public DataTexture LobbyPortraitDim;
        public DataTexture WinPortrait;
        public DataTexture LosePortrait;
        public Point2 PortraitPivot;
        public DataTexture Pog;
        public RGBAColor Color;
        public RGBAColor SecondaryColor;

        public float HueShift;

        public string Commander;
        public string CommanderUnarmed;
        public string CommanderName;
        public string CommanderSubtitle;

        public string WarcryDescription;


        public static FactionData GetData(string dataName)
        {
            return DataSet.Active.GetData<FactionData>(dataName);
        }

        /// <summary>
        /// Random, NumFactionTypes and any other value fall through the switch and get the
        /// commoners data.
        /// </summary>
        public static FactionData GetData(FactionType type)
        {
            switch(type)
            {
                case FactionType.Commoners: return GetData("commoners");
                case FactionType.Capitalists: return GetData("capitalists");
                case FactionType.Clergy: return GetData("clergy");
                case FactionType.Military: return GetData("military");
            }

            return GetData("commoners");
        }

        public override void LoadContent(ContentManager content, GraphicsDevice graphicsDevice, string name, DataSet set)
        {
            base.LoadContent(content, graphicsDevice, name, set);

            Pog.LoadContent();

            Faction = StringNameToFactionType(name);
            // DisplayName and CommanderName hold localization keys until here and translated text
            // afterwards.
            DisplayName = Localization.Get(DisplayName);
            CommanderName = Localization.Get(CommanderName);
        }

        public override void LoadPostContent(ContentManager content)
        {

        }

        /// <summary>
        /// Inverse of GetData(FactionType). The string switch is case-sensitive, so a name outside
        /// the four exact ones, such as "Clergy", maps to Commoners.
        /// </summary>
        private FactionType StringNameToFactionType(string name)
        {
            switch (name)
            {
                case "commoners":
                    return FactionType.Commoners;
                case "capitalists":
                    return FactionType.Capitalists;
                case "clergy":
                    return FactionType.Clergy;
                case "military":
                    return FactionType.Military;
            }

            return FactionType.Commoners;
        }
    }
}
