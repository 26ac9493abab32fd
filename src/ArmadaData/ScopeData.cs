/*
 * Holds targeting settings read from XML as attributes: Target and territory flags, radii, segment
 * and cone sizes, a MaxAffected count, and a list of ActionData children. Float attributes back
 * FInt properties the same way they do in ActionData. ToString summarizes only the fields that
 * differ from a default instance.
 */
using ArmadaData;
using System;
using System.Reflection;

using System.Xml;
using System.Xml.Serialization;

namespace ArmadaData
{
    public class ScopeData : IDataHash
    {
        public ScopeData()
        {
        }

        [XmlAttribute]
        public ScopeTargetType Target;

        [XmlAttribute]
        public string Group;

        [XmlAttribute]
        public int CrossRadius;

        [XmlAttribute("SegmentLength")]
        public float _segmentLength;

        [XmlIgnore]
        public FInt SegmentLength { get { return _segmentLength; } }

        [XmlAttribute("SegmentWidth")]
        public float _segmentWidth;

        [XmlIgnore]
        public FInt SegmentWidth { get { return _segmentWidth; } }

        [XmlAttribute("ConeAngle")]
        public float _coneAngle;

        [XmlIgnore]
        public FInt ConeAngle { get { return _coneAngle; } }

        [XmlAttribute]
        public int ConeLength;

        [XmlAttribute]
        public bool SameFaction;

        [XmlAttribute]
        public bool LocalFaction;

        [XmlAttribute]
        public bool LocalFactionOrObserver;

        [XmlAttribute]
        public bool TargetSameFlyingState;

        [XmlAttribute]
        public int MaxAffected;

		[XmlAttribute]
		public bool TargetFurthest;

        [XmlAttribute]
        public bool LocalTeamOnly;

        /// <summary>
        /// Both radii start at -1 rather than 0, and the TileRadius setter stores its value back
        /// into the float field.
        /// </summary>
        [XmlAttribute("TileRadius")]
        public float _tileRadius = -1f;

        [XmlIgnore]
        public FInt TileRadius { get { return _tileRadius; } set { _tileRadius = value; } }

        [XmlAttribute]
        public int GroundTileRadius = -1;

        [XmlAttribute]
        public bool InTerritory;

        [XmlAttribute]
        public bool OutsideTerritory;

        [XmlAttribute]
        public bool InCollisionTiles;

        [XmlAttribute]
        public bool TargetWithinAggroRange;

        [XmlAttribute]
        public bool FlatGroundOnly;

        /// <summary>
        /// These flags default to true, so XML needs attributes only for the ones turned off, and
        /// ToString lists just those, for example TargetAir=False.
        /// </summary>
        [XmlAttribute]
        public bool TargetCommander = true;

        [XmlAttribute]
        public bool TargetMachinery = true;

        [XmlAttribute]
        public bool TargetNonCommander = true;

        [XmlAttribute]
        public bool TargetFriendly = true;

        [XmlAttribute]
        public bool TargetEnemy = true;

        [XmlAttribute]
        public bool TargetNeutral = true;

        [XmlAttribute]
        public bool TargetGround = true;

        [XmlAttribute]
        public bool TargetAir = true;

        [XmlAttribute]
        public bool TargetCloaked = true;

        [XmlAttribute]
        public bool TargetNonAttackers = true;

        [XmlAttribute]
        public bool TargetStructures = true;

        [XmlAttribute]
        public bool TargetActors = true;

        [XmlAttribute]
        public bool TargetSelf = true;

        [XmlAttribute]
        public bool TargetDead = true;

        [XmlAttribute]
        public bool TargetNonSimulated = true;

        [XmlAttribute]
        public bool TargetRemovableDecor;

        /// <summary>
        /// The list is created here, so Actions is non-null on every new instance, and XmlElement
        /// names each serialized entry Action.
        /// </summary>
        [XmlElement("Action")]
        public DataList<ActionData> Actions = new DataList<ActionData>();

        /// <summary>
        /// ToString compares against this default instance, which carries the true flags and the -1
        /// radii.
        /// </summary>
        static ScopeData _default = new ScopeData();
        public override string ToString()
        {
			string s = "";
			FieldInfo[] fields = GetType().GetFields(BindingFlags.Instance | BindingFlags.Public);
			foreach (FieldInfo fi in fields)
			{
				// The action list is left out, so child actions never appear in this summary.
				if (fi.Name == "Actions")
					continue;

				object data = fi.GetValue(this);
				object dataDefault = fi.GetValue(_default);

                // Null and empty strings compare equal, as they do in ActionData.
                string dataString = data != null ? data.ToString() : "";
				string dataDefaultString = dataDefault != null ? dataDefault.ToString() : "";
				if (dataString != dataDefaultString)
				{
					if (s != "")
						s += ", ";
					// Properties are not scanned, so backing float fields are reported under their
					// underscored names, for example _coneAngle=45.
					s += fi.Name + "=" + fi.GetValue(this).ToString();
				}
			}
			return s;
        }

		/// <summary>
		/// Hashes the whole object through DataHashUtils, the same call ActionData uses.
		/// </summary>
		public int GetDataHash()
		{
			return DataHashUtils.GetDataHash(this);
		}
	}
}
