using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using System.Xml.Serialization;

namespace ArmadaData.Entities
{
    /// <summary>
    /// Overrides applied to a BuildableData by Apply. A value of -1 for Visibility, Speed or
    /// Acceleration, a null posture, or a false flag leaves the entity's own value alone. Flags can
    /// only be turned on here, never off.
    /// </summary>
    public class TraitData : BaseData
    {
        public string Description = "";
        /// <summary>
        /// This is added after the Visibility override, and is added even when Visibility is -1.
        /// Visibility 6 with bonus 2 gives a range of 8.
        /// </summary>
        public int VisibilityBonus;
        public DataReference<WeaponData> Weapon = new DataReference<WeaponData>();
        /// <summary>
        /// -1 keeps the entity's range; 0 is a real override.
        /// </summary>
        public int Visibility = -1;
        /// <summary>
        /// Apply clears the entity's target types first, so an empty list leaves the entity with
        /// none.
        /// </summary>
        [XmlArrayItem("TargetType")]
        public DataList<WeaponData.TargetType> TargetTypes = new DataList<WeaponData.TargetType>();
        public bool Tall;
        public bool Proxy;
        public bool LifeLinked;
        public bool Connective;
        public FInt Speed = (FInt)(-1.0);
        public FInt Acceleration = (FInt)(-1.0);
        public bool Summon;
        public bool RemoveOnProduce;
        public bool Detector;
        public bool Amphibious;
        public PostureData Flying;
        public PostureData Buried;
        public PostureData Cloak;
        [XmlArrayItem( typeof(BehaviorDataAttack), ElementName = "Attack" )]
        [XmlArrayItem( typeof(BehaviorDataDefend), ElementName = "Defend" )]
        [XmlArrayItem( typeof(BehaviorDataFarm), ElementName = "Farm" )]
        [XmlArrayItem( typeof(BehaviorDataFireOnCommander), ElementName = "FireOnCommander" )]
        [XmlArrayItem( typeof(BehaviorDataFormation), ElementName = "Formation" )]
        [XmlArrayItem( typeof(BehaviorDataFormationAttack), ElementName = "FormationAttack" )]
        [XmlArrayItem( typeof(BehaviorDataHeal), ElementName = "Heal" )]
        [XmlArrayItem( typeof(BehaviorDataIdle), ElementName = "Idle" )]
        [XmlArrayItem( typeof(BehaviorDataIdleMenu), ElementName = "IdleMenu" )]
        [XmlArrayItem( typeof(BehaviorDataCommander), ElementName = "Player" )]
        [XmlArrayItem( typeof(BehaviorDataProduction), ElementName = "Production" )]
        [XmlArrayItem( typeof(BehaviorDataRefinery), ElementName = "Refinery" )]
        [XmlArrayItem( typeof(BehaviorDataScatter), ElementName = "Scatter" )]
        [XmlArrayItem( typeof(BehaviorDataSteal), ElementName = "Steal" )]
        [XmlArrayItem( typeof(BehaviorDataStim), ElementName = "Stim" )]
        [XmlArrayItem( typeof(BehaviorDataSupportConstruction), ElementName = "SupportConstruction" )]
        public DataList<BehaviorData> Behaviors;

        /// <summary>
        /// Looks up the name in whichever DataSet is active at the time of the call.
        /// </summary>
        public static TraitData GetData(string dataName)
        {
            return DataSet.Active.GetData<TraitData>(dataName);
        }

        public override void LoadContent(ContentManager content, GraphicsDevice graphicsDevice, string name, DataSet set)
        {
            base.LoadContent(content, graphicsDevice, name, set);
        }

        // for some reason i don't know about (i dont know of any other restrictions and i looked everywhere i swear) the structures need to have their weapons set a certain way
        // _after_ they're added to the data manager.  so we'll do that here.
        private BehaviorData AddAttackBehavior(EntityData e, WeaponData weapon)
        {
            ( e as BuildableData ).Weapons.Add(weapon);

            // Callers must pass a BuildableData, since both casts in this method are dereferenced
            // directly.
            BehaviorData behavior = null;

            // A weapon that allows movement gets the formation attack for any entity kind. A
            // frozen weapon is split by kind: actors stop attacking during rally, while others
            // stay off while being built.
            if (!weapon.FreezeMovement)
            {
                behavior = new BehaviorDataFormationAttack
                {
                    Weapon = new DataReference<WeaponData>(weapon),
                    InactiveDuringRally = false,
                    RallyDelay = true
                };
            }
            else if (e is ActorData)
            {
                behavior = new BehaviorDataAttack
                {
                    Weapon = new DataReference<WeaponData>(weapon),
                    InactiveDuringRally = true,
                    RallyDelay = true
                };
            }
            else
            {
                behavior = new BehaviorDataAttack
                {
                    Weapon = new DataReference<WeaponData>(weapon),
                    ActiveDuringBuild = false,
                    RallyDelay = true
                };
            }

            // attack should be earlier in the behaviors than anything else, just in case something else (stim, scatter, etc) clears the behavior
            if (behavior != null)
            {
                ( e as BuildableData ).Behaviors.Insert(0, behavior);
            }

            return behavior;
        }

        // first, you should apply the target type trait to all entities wishing to have the trait.
        // this function takes care of the rest of the application of the trait
        public void Apply(BuildableData entity)
        {
            // first weapon overrides
            if (Weapon.Data != null)
            {
                // This runs before the Behaviors loop below, which also inserts at index 0. The
                // trait's own behaviors therefore end up ahead of this attack behavior: with a
                // weapon and Behaviors [X, Y], the entity gets [Y, X, Attack, D].
                AddAttackBehavior(entity, Weapon.Data);
            }

            if (Visibility >= 0) entity.VisibilityRange = Visibility;
            entity.VisibilityRange += VisibilityBonus;
            if (Tall) entity.Tall = Tall;
            if (Connective) entity.Connective = Connective;
            if (Detector) entity.Detector = Detector;
            if (Amphibious) entity.Amphibious = Amphibious;
            if (Proxy)
            {
                // a structure is just clearly the best proxy.  hack here as well as in data manager
                if (entity is StructureData)
                {
                    entity.CanProxy = Proxy;
                }
                else
                {
                    // hack, propagate to producers as well-- any structure that can produce this entity can supply a proxy unit
                    foreach (StructureData producer in DataSet.Active.GetAllData<StructureData>().FindAll(a => a.Behaviors.Exists(
                        b => ( b is BehaviorDataProduction ) && ( (BehaviorDataProduction)b ).GetProductionData() == entity ) ) )
                    {
                        producer.CanProxy = Proxy;
                    }
                }
            }
            if (LifeLinked)
            {
                entity.LifeLinked = LifeLinked;
                // hack, propagate to producers as well
                foreach (StructureData producer in DataSet.Active.GetAllData<StructureData>().FindAll(a => a.Behaviors.Exists(
                    b => ( b is BehaviorDataProduction ) && ( (BehaviorDataProduction)b ).GetProductionData() == entity ) ) )
                {
                    producer.LifeLinked = LifeLinked;
                }
            }

            if (Speed >= 0) entity.Speed = Speed;
            if (Acceleration >= 0) entity.Acceleration = Acceleration;
            if (Flying != null) entity.FlyingData = Flying;
            if (Cloak != null) entity.CloakData = Cloak;
            if (Buried != null) entity.BuriedData = Buried;

            // set the target type flags, replacing the entity's default targets
            entity.TargetType.Clear();
            foreach (WeaponData.TargetType target in TargetTypes)
            {
                entity.TargetType.Add(target, true);
            }

            // copy any behaviors
            // insert, since default behavior states are expected to come after any custom ones.
            // add weapons as well
            foreach (BehaviorData behavior in Behaviors)
            {
                if (behavior.Weapon != null)
                {
                    entity.Weapons.Add(behavior.Weapon.Data);
                }
                // Each behavior is inserted at index 0, which reverses the list. Behaviors [X, Y]
                // on an entity holding [D] give [Y, X, D]. The same instances go to every entity
                // given this trait.
                entity.Behaviors.Insert(0, behavior);
            }

            // hack, summon units via self-production-- only relevant to structures
            if (Summon)
            {
                StructureData structure = entity as StructureData;
                if (structure != null)
                {
                    structure.ProductionCost = 0;
                    structure.ProductionTime = (FInt)0;
                    // The structure needs a production behavior whose product is a BuildableData.
                    // The summoning structure costs nothing, builds instantly and takes that
                    // product's health.
                    structure.Health = ( structure.GetBehavior<BehaviorDataProduction>().GetProductionData() as BuildableData ).Health;
                    structure.GetBehavior<BehaviorDataProduction>().Summon = true;
                }
                else
                {
                    // hack, also supply a proxy production function for it
                    foreach (StructureData producer in DataSet.Active.GetAllData<StructureData>().FindAll(a => a.Behaviors.Exists(
                        b => ( b is BehaviorDataProduction ) && ( (BehaviorDataProduction)b ).GetProductionData() == entity ) ) )
                    {
                        producer.ProductionCost = 0;
                        producer.ProductionTime = (FInt)0;
                        // Every producer of this entity becomes free and instant to build, and
                        // takes the entity's health.
                        producer.Health = entity.Health;
                        producer.GetBehavior<BehaviorDataProduction>().Summon = true;
                    }
                }
            }
            if (RemoveOnProduce)
            {
                // hack, if it's not a structure, it must be supplied by a structure
                foreach (StructureData producer in DataSet.Active.GetAllData<StructureData>().FindAll(a =>
                    a == entity || a.Behaviors.Exists(
                        b => ( b is BehaviorDataProduction ) && ( (BehaviorDataProduction)b ).GetProductionData() == entity ) ) )
                {
                    producer.GetBehavior<BehaviorDataProduction>().RemoveOnProduce = RemoveOnProduce;
                }
            }

            // done
        }
    }
}
