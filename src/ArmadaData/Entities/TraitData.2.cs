/*
 * Describes a trait that modifies buildable entity data, read from XML and applied to a
 * BuildableData through Apply. Most settings are copied only when the trait sets them: -1, false
 * or null leave the entity alone, so a trait can turn a flag on but never off. Weapons and
 * behaviors go to the front of the entity's behavior list. Proxy, LifeLinked, Summon and
 * RemoveOnProduce also edit StructureData entries in the active data set whose production behavior
 * yields the entity, so Apply changes shared data beyond the entity it is given.
 */
using System;
using System.Xml.Serialization;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using ArmadaData.Core;

namespace ArmadaData.Entities
{
    public class TraitData : ArmadaData.BaseData
    {
        /// <summary>
        /// Looks the trait up by name in the currently active data set.
        /// </summary>
        public static TraitData GetData(string dataName)
        {
            return ArmadaData.DataSet.Active.GetData<TraitData>(dataName);
        }

        public string Description = "";

        public DataReference<WeaponData> Weapon = new DataReference<WeaponData>();

        /// <summary>
        /// -1 keeps the entity's own visibility range; a value of 0 or more replaces it before
        /// VisibilityBonus is added.
        /// </summary>
        public int Visibility = -1;
        public int VisibilityBonus = 0;

        [XmlArrayItem("TargetType")]
        public DataList<WeaponData.TargetType> TargetTypes = new DataList<WeaponData.TargetType>();

        public bool Tall = false;
        
        /// <summary>
        /// Speed and Acceleration use -1 to mean unchanged; Apply copies them only when they are 0
        /// or more.
        /// </summary>
        public FInt Speed = -1;
        public FInt Acceleration = -1;

        public bool Proxy = false;
        public bool LifeLinked = false;
        public bool Connective = false;
        public bool Summon = false;
        public bool RemoveOnProduce = false;
        public bool Detector = false;
        public bool Amphibious = false;

        public PostureData Flying;
        public PostureData Buried;
        public PostureData Cloak;

        /// <summary>
        /// The XML element name picks the concrete BehaviorData subclass to create, e.g. an element
        /// named Player produces a BehaviorDataCommander.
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

        public override void LoadContent(ContentManager content, GraphicsDevice graphicsDevice, string name, DataSet set)
        {
            base.LoadContent(content, graphicsDevice, name, set);
        }


		//
		// - Creates a new BehaviorDataAttack or BehaviorDataFormationAttack based on the weapon
		// - Place behavior first in priority list
		private BehaviorData AddAttackBehavior(EntityData e, WeaponData weapon)
		{
			(e as BuildableData).Weapons.Add(weapon);

			// A weapon that does not freeze movement gets a formation attack that stays active
			// during rally; otherwise actors get a plain attack that is inactive during rally, and
			// other buildables get one that is inactive while being built.
			BehaviorData behaviorData = null;
			if (!weapon.FreezeMovement)
			{
				behaviorData = new BehaviorDataFormationAttack()
				{
					Weapon = new DataReference<WeaponData>(weapon),
					InactiveDuringRally = false,
					RallyDelay = true
				};
			}
			else if (e is ActorData)
			{
				behaviorData = new BehaviorDataAttack()
				{
					Weapon = new DataReference<WeaponData>(weapon),
					InactiveDuringRally = true,
					RallyDelay = true
				};
			}
			else
			{
				behaviorData = new BehaviorDataAttack()
				{
					Weapon = new DataReference<WeaponData>(weapon),
					ActiveDuringBuild = false,
					RallyDelay = true
				};
			}
            // Inserting at index 0 puts the attack ahead of existing behaviors, though behaviors
            // inserted later in Apply push it back.
            if (null != behaviorData)
			    (e as BuildableData).Behaviors.Insert(0, behaviorData);

			return behaviorData;
		}


        /// <summary>
        /// Each call adds the weapon and behaviors again and adds VisibilityBonus again, so
        /// applying the same trait twice to one entity doubles these effects.
        /// </summary>
        public void Apply(BuildableData entity)
		{
            // The trait's own weapon becomes an attack behavior before the listed behaviors are
            // inserted, so those listed behaviors end up ahead of it.
            if (Weapon.Data != null)
				AddAttackBehavior(entity, Weapon.Data);	


            // Visibility

            if (Visibility >= 0)
                entity.VisibilityRange = Visibility;

            // The bonus applies even when Visibility is -1: Visibility 8 with bonus 2 gives 10,
            // while Visibility -1 on an entity with range 6 and bonus 2 gives 8.
            entity.VisibilityRange += VisibilityBonus;


            // Tall
            if (Tall)
                entity.Tall = Tall;


            // Connective
            if (Connective)
                entity.Connective = Connective;


            // Detector
            if (Detector)
                entity.Detector = Detector;


            // Amphibious
            if (Amphibious)
                entity.Amphibious = Amphibious;


            // Proxy
            //
            // - For structures simply set CanProxy to true
            // - Otherwise set CanProxy on all structures which produce this entity

            if (Proxy)
            {
                // A structure proxies itself; for any other entity, the flag goes to the
                // structures that produce it.
                if (entity is StructureData)
                    entity.CanProxy = true;
                else
                {
                    // Producers are found by scanning every StructureData for a production
                    // behavior whose output is this exact entity object; the LifeLinked and Summon
                    // branches repeat the same search.
                    var factorys = ArmadaData.DataSet.Active.GetAllData<StructureData>().FindAll(a => a.Behaviors.Exists(b => b is BehaviorDataProduction && (b as BehaviorDataProduction).GetProductionData() == entity));
                    foreach (StructureData target in factorys)
                        target.CanProxy = true;
                }
            }


            // Life Linked

            if (LifeLinked)
            {
                entity.LifeLinked = LifeLinked;

                var factorys = ArmadaData.DataSet.Active.GetAllData<StructureData>().FindAll(a => a.Behaviors.Exists(b => b is BehaviorDataProduction && (b as BehaviorDataProduction).GetProductionData() == entity));
                foreach (StructureData target in factorys)
                    target.LifeLinked = LifeLinked;
            }


            // Speed

            if (Speed >= 0)
                entity.Speed = Speed;


            // Acceleration

            if (Acceleration >= 0)
                entity.Acceleration = Acceleration;


            // Flying

            if (Flying != null)
                entity.FlyingData = Flying;


            // Cloak

            if (Cloak != null)
                entity.CloakData = Cloak;


            // Buried

            if (Buried != null)
                entity.BuriedData = Buried;


            // Target Type

            entity.TargetType.Clear();
            // The trait's list replaces the entity's target types entirely, so an empty list
            // leaves the entity with none.
            foreach (WeaponData.TargetType target in TargetTypes)
                entity.TargetType.Add(target, true);


            // Behaviors

            foreach (BehaviorData behavior in Behaviors)
            {
                // A weapon carried by a listed behavior is also registered in the entity's weapon
                // list.
                if (behavior.Weapon != null)
                    entity.Weapons.Add(behavior.Weapon.Data);

                // Each listed behavior is inserted at index 0, so the list lands reversed at the
                // front: [Idle, Heal] gives Heal, Idle, then the attack behavior, then the
                // entity's earlier behaviors.
                entity.Behaviors.Insert(0, behavior);
            }


			// Pods

			if (Summon)
			{
                // Summoning makes the producing structure free and instant to build.
                StructureData structure = entity as StructureData;
                if (null != structure)
                {
                    structure.ProductionCost = 0;
                    structure.ProductionTime = 0;
                    // The structure takes the health of the buildable that its production behavior
                    // yields.
                    structure.Health = (structure.GetBehavior<BehaviorDataProduction>().GetProductionData() as BuildableData).Health;

                    structure.GetBehavior<BehaviorDataProduction>().Summon = true;
                }
                else
                {
                    // For a unit, every structure producing it is made free and instant, takes the
                    // unit's health and is marked to summon.
                    var factorys = ArmadaData.DataSet.Active.GetAllData<StructureData>().FindAll(a => a.Behaviors.Exists(b => b is BehaviorDataProduction && (b as BehaviorDataProduction).GetProductionData() == entity));
                    foreach (StructureData target in factorys)
                    {
                        target.ProductionCost = 0;
                        target.ProductionTime = 0;
                        target.Health = entity.Health;

                        target.GetBehavior<BehaviorDataProduction>().Summon = true;
                    }                        
                }                
			}

            // Remove on produce

            if (RemoveOnProduce)
            {
                // Unlike the other searches, this one also matches the entity itself, so a
                // structure carrying the trait flags its own production behavior.
                var factorys = ArmadaData.DataSet.Active.GetAllData<StructureData>().FindAll(a => a == entity || a.Behaviors.Exists(b => b is BehaviorDataProduction && (b as BehaviorDataProduction).GetProductionData() == entity));
                foreach (StructureData target in factorys)
                {
                    target.GetBehavior<BehaviorDataProduction>().RemoveOnProduce = true;
                }
            }
        }
    }
}
