/*
 * Refinery behavior settings: adjacency flag, harvest count and harvest time, all XML attributes.
 */
using System.Xml.Serialization;

namespace ArmadaData
{
  public class BehaviorDataRefinery : BehaviorData
  {
    [XmlAttribute]
    public bool Adjacent;

    [XmlAttribute]
    public int HarvestCount;

    [XmlAttribute]
    public float HarvestTime;

    public BehaviorDataRefinery() { }
  }
}
