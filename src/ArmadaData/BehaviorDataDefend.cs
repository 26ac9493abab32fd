/*
 * Defend behavior settings, adding a leash length read from an XML attribute.
 */
using System.Xml.Serialization;

namespace ArmadaData
{
  public class BehaviorDataDefend : BehaviorData
  {

    [XmlAttribute]
    public float LeashLength;

    public BehaviorDataDefend() { }
  }
}
