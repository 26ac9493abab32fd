/*
 * Formation behavior settings with a TargetHome flag, and an attack variant that inherits them
 * unchanged.
 */
using System.Xml.Serialization;

namespace ArmadaData
{
  public class BehaviorDataFormation : BehaviorData
  {
    [XmlAttribute]
    public bool TargetHome;

    public BehaviorDataFormation() { }
  }

  public class BehaviorDataFormationAttack : BehaviorDataFormation
  {
    public BehaviorDataFormationAttack() { }
  }
}
