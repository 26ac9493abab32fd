/*
 * Abstract base for behavior settings, read from XML attributes with defaults, plus a weapon
 * reference; its data hash covers its public fields and properties.
 */
using System.Xml.Serialization;

using Microsoft.Xna.Framework;

namespace ArmadaData
{
  public abstract class BehaviorData : IDataHash
  {
    [XmlAttribute]
    public bool AggroFromRally = true;

    [XmlAttribute]
    public float SpeedMultiplier = 1.0f;

    [XmlAttribute]
    public float DestinationTolerance = 0.2f;

    [XmlAttribute]
    public float Inertia = 1.0f;

    [XmlAttribute]
    public bool AlwaysActive;

    [XmlAttribute]
    public bool InactiveDuringRally;

    [XmlAttribute]
    public float SlowdownDistance;

    [XmlAttribute]
    public bool UseRawThrust;
    
    [XmlAttribute]
    public bool DisabledForCommander;

    [XmlAttribute]
    public bool IgnoreInertia;

    [XmlAttribute]
    public bool IgnoreInertiaForUnlikeRanges;

    [XmlAttribute]
    public bool ActiveDuringBuild;

    [XmlAttribute]
    public bool RallyDelay;

    /// <summary>
    /// Hashed through DataReference.GetDataHash, which uses only the name, so the weapon's contents
    /// don't affect this hash.
    /// </summary>
    public DataReference<WeaponData> Weapon;

    protected BehaviorData() { }

    /// <summary>
    /// Passing false keeps GetValueHash from calling this method again on the same object, which
    /// would recurse without end; fields and properties are hashed instead.
    /// </summary>
    public int GetDataHash()
    {
      return DataHashUtils.GetDataHash(this, false);
    }
  }
}
