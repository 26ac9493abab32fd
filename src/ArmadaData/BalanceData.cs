/*
 * Holds game-wide balance values as plain public fields with built-in defaults, and Clone copies
 * them all in one shallow step.
 */
using System;
using System.Xml.Serialization;

namespace ArmadaData
{
  public class BalanceData : ICloneable
  {
    public enum SpawnFarmLayouts { Plus = 0, X, L, RandomCross, RandomShape, Random };
    
    public int StartingFood = 0;
    /// <summary>
    /// Like the other four-entry tables here, index 0 is zero and indices 1 to 3 rise, e.g. build
    /// cost 60, 120, 180 and build time 10, 20, 40.
    /// </summary>
    public int[] BuildCost = new int[4] { 0, 60, 120, 180 };
    public int[] BuildTime = new int[4] { 0, 10, 20, 40 };
    public int[] ProductionCost = new int[4] { 0, 20, 60, 180 };
    public int[] ProductionTime = new int[4] { 0, 10, 20, 40 };
    public int[] WarrenHealth = new int[4] { 0, 50, 50, 50 };

    public FInt ClimbSpeed;
    public FInt Speed;
    public FInt Acceleration;
    public FInt Gravity;
    public FInt FlyingLift;
    public FInt FlyingLiftFriction;
    public FInt EstablishedTime;
    public FInt RicochetDamage;
    public bool RoundDamage = false;
    public bool CalculateWeightedTerritory;
    public int VisibilityRange;
    public FInt AggroRange;
    public FInt CollisionRadiusSoft;
    public FInt CollisionRadiusHard;
    public FInt StimBoost;
    /// <summary>
    /// The double literal goes through FInt's explicit conversion, so the stored value is whatever
    /// FInt makes of 0.6.
    /// </summary>
    public FInt MaxDazeBoost = (FInt)0.6;
    public int MaxBlindedRange = 2;
    public FInt DazeBoost;
    public FInt POISON_DamagePerSecond;
    public FInt HEAL_HEALPerSecond;
    public FInt Water_HealPerSecond;
    public FInt FIRE_DamagePerSecond_Actor;
    public FInt FIRE_DamagePerSecond_Structure;
    public FInt StarvationTime;
    public bool PoisonPreventsNaturalHealing = false;
    public int FocusFireRange;

    /// <summary>
    /// Four entries like the tables above, but every entry is 40, including index 0.
    /// </summary>
    public int[] MaxHeals = new int[] { 40, 40, 40, 40 };


    public FInt ForceBehaviorUpdateTime;

    public FInt BuildingHealthDamagePauseTime;

    public SpawnFarmLayouts SpawnFarmLayout = SpawnFarmLayouts.L;

    public void PostLoad()
    {
      
    }

    public void Init()
    {
      
    }

    public object Clone()
    {
      // MemberwiseClone is shallow: the clone shares the same array instances, so writing
      // BuildCost[1] on a clone also changes the original.
      return this.MemberwiseClone();
    }
  }
}
