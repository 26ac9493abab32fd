using ArmadaData;
using System.Xml.Serialization;

namespace ArmadaData
{
    /// <summary>
    /// A computer opponent's valuation of one unit type, found by Name.
    /// </summary>
    public class UnitPreference
    {
        /// <summary>
        /// NumCounterTypes is a count marker, not a real class.
        /// </summary>
        public enum CounterClass { Ground, Sniper, Crowd, Structure, Mobile, LowHP, NumCounterTypes };

        [XmlAttribute]
        public string Name;
        /// <summary>
        /// OffenseValue and SupportValue default to 10 when the attributes are missing.
        /// </summary>
        [XmlAttribute]
        public float OffenseValue = 10;
        [XmlAttribute]
        public float SupportValue = 10;

        //Counters structure--in preference if against these classes
        public DataList<CounterClass> CounterClasses = new DataList<CounterClass>();
        //Counters structure--in preference if against these classes (and pay the bounty)
        public SerializableDictionarySimple<CounterClass, FInt, EnumConverter<CounterClass>, FInt.StringConverter> Counters = new SerializableDictionarySimple<CounterClass, FInt, EnumConverter<CounterClass>, FInt.StringConverter>();
    }
}
