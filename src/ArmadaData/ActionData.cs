/*
 * Describes one action as XML attributes. XmlSerializer reads and writes the public float fields,
 * and the matching FInt properties convert those floats on each read. ToString uses reflection to
 * list only the public fields whose text differs from a default-constructed instance. GetDataHash
 * hands the whole object to DataHashUtils.
 */
using ArmadaData;
using System;
using System.Reflection;

using System.Xml;
using System.Xml.Serialization;

namespace ArmadaData
{
    public class ActionData : IDataHash
    {
        [XmlAttribute]
        public ActionType Type;

        [XmlAttribute]
        public bool InheritPosition = true;

        /// <summary>
        /// The backing fields stay public because XmlSerializer only handles public members. The
        /// XmlIgnore property beside each field converts the float to FInt again on every read.
        /// </summary>
        [XmlAttribute("Time")]
        public float _time;

        [XmlIgnore]
        public FInt Time { get { return _time; } }

        [XmlAttribute("Value")]
        public float _value;

        /// <summary>
        /// Unlike the other FInt properties, this one has a setter, which converts the value back
        /// and stores it as a float in _value.
        /// </summary>
        [XmlIgnore]
        public FInt Value { get { return _value; } set { _value = value; } }

        [XmlAttribute]
        public bool CanStack = true;

        [XmlAttribute("Attenuation")]
        public float _attenuation;

        [XmlIgnore]
        public FInt Attenuation { get { return _attenuation; } }

        [XmlAttribute("MuteForVisibility")]
        public bool _muteForVisibility;

        [XmlIgnore]
        public bool MuteForVisibility { get { return _muteForVisibility; } }

        [XmlAttribute("AdjustForVisibility")]
        public bool _adjustForVisibility;

        [XmlIgnore]
        public bool AdjustForVisibility { get { return _adjustForVisibility; } }

        [XmlAttribute("AdjustForSimulationSpeed")]
        public bool _adjustForSimulationSpeed;

        [XmlIgnore]
        public bool AdjustForSimulationSpeed { get { return _adjustForSimulationSpeed; } }
        
        [XmlAttribute]
        public float Lookahead = -1;

        [XmlAttribute("AngleOffset")]
        public float _angleOffset;

        [XmlIgnore]
        public FInt AngleOffset { get { return _angleOffset; } }

        [XmlAttribute]
        public bool OffsetCenter = true;

        /// <summary>
        /// Offset travels through this string property: writing it parses with FPoint.FromString,
        /// and reading it formats Offset. Because it is a property, the field scan in ToString
        /// never sees it and reports Offset instead.
        /// </summary>
        [XmlAttribute("Offset")]
        public string _offsetString { get { return Offset.ToString(); } set { Offset = FPoint.FromString(value); } }

        [XmlIgnore]
        public FPoint Offset;
        
        [XmlAttribute]
        public string Data;

        [XmlAttribute]
        public string Name;

        [XmlAttribute]
        public bool DisplayProgress;

        [XmlAttribute]
        public bool Attach;
                
        [XmlAttribute]
        public bool ReferenceTarget;

        [XmlAttribute]
        public bool IgnoreArmyId;

        [XmlAttribute]
        public bool WarpToGround;

        [XmlAttribute]
        public ScopeTargetType TargetOther;

        /// <summary>
        /// ToString compares against this baseline, which carries the field initializers (for
        /// example InheritPosition and CanStack true, Lookahead -1).
        /// </summary>
        static ActionData _default = new ActionData();
        public override string ToString()
        {
            string s = "";
            FieldInfo[] fields = GetType().GetFields(BindingFlags.Instance | BindingFlags.Public);
            foreach (FieldInfo fi in fields)
            {
                object data = fi.GetValue(this);
                object dataDefault = fi.GetValue(_default);

                // Null is compared as an empty string, so a null Data and an empty Data count as
                // equal.
                string dataString = data != null ? data.ToString() : "";
                string dataDefaultString = dataDefault != null ? dataDefault.ToString() : "";
                if (dataString != dataDefaultString)
                {
                    if (s != "")
                        s += ", ";
                    // An action with _time 2.5 and CanStack false gives "_time=2.5,
                    // CanStack=False", in the order reflection returns the fields.
                    s += fi.Name + "=" + fi.GetValue(this).ToString();
                }
            }
            return s;
        }
		
		public int GetDataHash()
		{
			return DataHashUtils.GetDataHash(this);
		}
	}
}
