using System.Xml.Serialization;

namespace ArmadaData
{
  /// <summary>
  /// Adds no settings of its own; the type alone selects the behaviour (weapon and rally settings
  /// are on BehaviorData).
  /// </summary>
  public class BehaviorDataAttack : BehaviorData
  {
    public BehaviorDataAttack() {}
  }
}
