/*
 * Shared data for things that can be built or produced: costs, timings, postures, targeting,
 * weapons, behaviors and traits, read from XML. LoadContent loads each weapon under a derived
 * name. LoadPostContent then fills ProductionTime from BuildTime, post-loads the weapons, applies
 * traits and finally localizes DisplayName. GetAttackRange and GetBehavior read the loaded lists,
 * so they give full answers only after loading. Several field defaults read
 * DataSet.Active.BalanceData, so an active data set with balance data must exist before any
 * instance is constructed.
 */
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Xml.Serialization;
using ArmadaData;
using ArmadaData.Entities;

namespace ArmadaData
{
    public class BuildableData : EntityData
    {
        public int ProductionCost;

        public int ProductionGroupSize = 1;

        public FInt SellTime = 0f;

        public FInt BuildTime;

        /// <summary>
        /// -1 means unset; LoadPostContent replaces any negative value with BuildTime.
        /// </summary>
        public FInt ProductionTime = -1;

        public FInt BehaviorUpdateTime = 0.15f;

        public int MaxLevel;

        public bool CanStim = false;

        public FInt Damage;

        public bool Armored;

        public bool ImmuneToKnockback;

        public bool CanSell;

        public bool CanBuildAnywhere = false;

        public int MaxHeals = 40;

        public FInt HealthBonusPerLevel = 0;

        public FInt LevelUpXP = 60;

        public PostureData CloakData;

        public PostureData SiegeData;

        public PostureData FlyingData;

        public PostureData BurrowData;

        public PostureData BuriedData;
        
        public bool CanSupportConstruction = true;

        public bool CanTargetWhenBuilt = true;

        public bool Tall;

        public bool Connective;

        public bool Detector;

        public bool Amphibious = false;

        public int TerritoryRadius;

        public bool CanProxy;

        public bool LifeLinked;

        public bool IgnoreRally;

        /// <summary>
        /// Read from the active balance data each time an instance is constructed, before XML
        /// values override it.
        /// </summary>
        public FInt FlyingLift = DataSet.Active.BalanceData.FlyingLift;

        public FInt FlyingLiftFriction = DataSet.Active.BalanceData.FlyingLiftFriction;

        public SerializableDictionaryEnum<WeaponData.TargetType, bool> TargetType =
            new SerializableDictionaryEnum<WeaponData.TargetType, bool>();

        /// <summary>
        /// -1 marks an unset value; ActorData swaps Speed and Acceleration for balance defaults,
        /// and TurnSpeed values stay -1 here.
        /// </summary>
        public FInt Speed = -1;

        public FInt TurnSpeed = -1;

        public FInt TurnSpeedWhileRallying = -1;

        public FInt Acceleration = -1;

        public FInt DecayTime = 0;

        /// <summary>
        /// Taken from the balance data at construction, like the flying lift fields.
        /// </summary>
        public int VisibilityRange = DataSet.Active.BalanceData.VisibilityRange;

        // a 1x1 plate buildable should be size = 1. -1 means use default.
        public int PlateSize = -1;

        public int PortraitFrame;

        [XmlArrayItem("Weapon")]
        public DataList<WeaponData> Weapons = new DataList<WeaponData>();

        /// <summary>
        /// Each XML element name chooses the concrete behavior type to deserialize, e.g. a "Player"
        /// element becomes BehaviorDataCommander. Unlike the other lists, this one has no
        /// initializer.
        /// </summary>
        [XmlArrayItem(typeof(BehaviorDataAttack), ElementName = "Attack")]
        [XmlArrayItem(typeof(BehaviorDataDefend), ElementName = "Defend")]
        [XmlArrayItem(typeof(BehaviorDataFarm), ElementName = "Farm")]
        [XmlArrayItem(typeof(BehaviorDataFireOnCommander), ElementName = "FireOnCommander")]
        [XmlArrayItem(typeof(BehaviorDataFormation), ElementName = "Formation")]
        [XmlArrayItem(typeof(BehaviorDataFormationAttack), ElementName = "FormationAttack")]
        [XmlArrayItem(typeof(BehaviorDataHeal), ElementName = "Heal")]
        [XmlArrayItem(typeof(BehaviorDataIdle), ElementName = "Idle")]
        [XmlArrayItem(typeof(BehaviorDataIdleMenu), ElementName = "IdleMenu")]
        [XmlArrayItem(typeof(BehaviorDataCommander), ElementName = "Player")]
        [XmlArrayItem(typeof(BehaviorDataProduction), ElementName = "Production")]
        [XmlArrayItem(typeof(BehaviorDataRefinery), ElementName = "Refinery")]
        [XmlArrayItem(typeof(BehaviorDataScatter), ElementName = "Scatter")]
        [XmlArrayItem(typeof(BehaviorDataSteal), ElementName = "Steal")]
        [XmlArrayItem(typeof(BehaviorDataStim), ElementName = "Stim")]
        [XmlArrayItem(typeof(BehaviorDataSupportConstruction), ElementName = "SupportConstruction")]
        public DataList<BehaviorData> Behaviors;

        [XmlArrayItem("Trait")]
        public DataList<string> Traits = new DataList<string>();

        /// <summary>
        /// Filled during LoadPostContent from the names in Traits, in the same order.
        /// </summary>
        public DataList<TraitData> TraitDatas = new DataList<TraitData>();

        public T GetBehavior<T>() where T : BehaviorData
        {
            foreach (BehaviorData behavior in Behaviors)
            {
                // Matches the exact runtime type, so a subclass of T is not found; the first match
                // wins.
                if (behavior.GetType() == typeof(T))
                {
                    return behavior as T;
                }
            }
            return null;
        }

        public override void LoadContent(ContentManager content, GraphicsDevice graphicsDevice, string name, DataSet set)
        {
            base.LoadContent(content, graphicsDevice, name, set);
            for (int i = 0; i < Weapons.Count; i++)
            {
                // Each weapon gets a name such as "tank_weapon0", "tank_weapon1", which the base
                // load then sanitizes.
                Weapons[i].LoadContent(content, graphicsDevice, name + "_weapon" + i, set);
            }
        }

        public override void LoadPostContent(ContentManager content)
        {
            base.LoadPostContent(content);

            // Any negative value, including the -1 default, means the production time copies the
            // build time.
            if (ProductionTime < 0)
            {
                ProductionTime = BuildTime;
            }

            foreach (WeaponData weapon in Weapons)
            {
                weapon.LoadPostContent(content);
            }


            // Empty names and names that TraitData.GetData cannot resolve are skipped. Each found
            // trait is kept and applied to this record after the weapons are post-loaded, so it
            // may change values set above.
            foreach (string trait in Traits)
            {
                if (!String.IsNullOrEmpty(trait))
                {
                    TraitData traitData = TraitData.GetData(trait);
                    if (traitData != null)
                    {
                        TraitDatas.Add(traitData);
                        traitData.Apply(this);
                    }
                }
            }

            // The current display name is used as the localization key, so this runs after
            // everything that reads the unlocalized name.
            DisplayName = Localization.Get (DisplayName);
        }

        public int GetAttackRange()
        {
            // Starts at 0, so a buildable with no weapons and no production gives 0.
            int max = 0;
            foreach (WeaponData weapon in Weapons)
            {
                // Ranges are truncated to int before comparing; weapons of 4.7 and 3 give 4.
                max = Math.Max(max, (int)weapon.AttackRange);
            }

            // A producer also counts the weapons of the data it produces, so a factory reports its
            // unit's reach.
            var production = GetBehavior<BehaviorDataProduction>();
            if (production != null)
            {
                var spawnData = production.GetProductionData() as BuildableData;
                foreach (WeaponData weapon in spawnData.Weapons)
                {
                    max = Math.Max(max, (int)weapon.AttackRange);
                }
            }
            return max;
        }

        public int GetMaxHeals()
        {
            return this.MaxHeals;
        }
    }
}
