/*
 * Heal behavior settings: a heal distance and two target filters that both default to true.
 */
using System.Xml.Serialization;

namespace ArmadaData
{
  public class BehaviorDataHeal : BehaviorData
  {
    [XmlAttribute]
    public float HealDistance;
    
    [XmlAttribute]
    public bool TargetStructures = true;

    [XmlAttribute]
    public bool TargetActors = true;

    public BehaviorDataHeal() { }
  }
}
