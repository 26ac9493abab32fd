/*
 * Idle behavior settings that add nothing to the BehaviorData base fields.
 */
using System.Xml.Serialization;

namespace ArmadaData
{
  public class BehaviorDataIdle : BehaviorData
  {

    public BehaviorDataIdle() { }
  }
}
