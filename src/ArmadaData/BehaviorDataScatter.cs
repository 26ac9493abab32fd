/*
 * Scatter behavior settings; its leash length is an int element, not an attribute.
 */
using Microsoft.Xna.Framework;
using System.Xml.Serialization;

namespace ArmadaData
{
  public class BehaviorDataScatter : BehaviorData
  {
    public int LeashLength;
    public BehaviorDataScatter() { }
  }
}
