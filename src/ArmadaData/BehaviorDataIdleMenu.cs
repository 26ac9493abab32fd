/*
 * Idle-menu behavior settings; the constructor turns IgnoreInertia on by default.
 */
using Microsoft.Xna.Framework;
using System.Xml.Serialization;

namespace ArmadaData
{
  public class BehaviorDataIdleMenu : BehaviorData
  {
    public BehaviorDataIdleMenu()
    {
      IgnoreInertia = true;
    }
  }
}
