/*
 * Holds the tuning values for one actor, read from XML on top of the buildable data, such as
 * physics, friction, footsteps, spawn and commander settings. LoadContent first runs the base
 * load. It then replaces any Speed or Acceleration still at the -1 default with the active data
 * set's balance values, so balance data must already be loaded. GetProductionCost reads the
 * structure in ProductionFacility, which XML never fills and which is 0-cost when unset.
 */
using System.Xml.Serialization;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using ArmadaData;
using Microsoft.Xna.Framework.Graphics;

namespace ArmadaData
{
    public class ActorData : BuildableData
    {
        public bool UsePhysics = true;

        public bool CanFall = true;

        public bool DirectToThrust = false;

        public FInt Friction = 8;

        public FInt AirFriction = 8;

        public FInt AirFrictionThreshold = 0;

        public FInt SlowTileEntryDotProduct = 0.65f;

        public FInt Inertia = 1.0f;

        public bool IsCommander = false;

        public FInt SuppressionHealthPercentage = 0;

        public FInt ScatterTime = 0f;

        public FInt SlowingRadius = 0.5f;

        public FInt FootstepInterval = 0.4f;

        public string FootstepCue;

        public FInt SpawnInvincibleTime = 0;

		public FInt BattlecryCooldown = 5.0f;

        public int FormationPriority;

        public FInt DeathWarpHomeTime = 1.5f;

        /// <summary>
        /// Defaults to true, so actors can be stenciled unless the XML turns it off; decor defaults
        /// the other way.
        /// </summary>
        bool _canBeStenciled = true;

        /// <summary>
        /// Not serialized, so it stays null until code assigns the producing structure.
        /// </summary>
        [XmlIgnore]
        public StructureData ProductionFacility;

        private bool _obscuresOtherEntities = false;
        public override bool ObscuresOtherEntities
        {
            get { return _obscuresOtherEntities; }
            set { _obscuresOtherEntities = value; }
        }

        public override bool CanBeStenciled
        {
            get { return _canBeStenciled; }
            set { _canBeStenciled = value; }
        }

        public static ActorData GetData(string dataName)
        {
            return DataSet.Active.GetData<ActorData>(dataName);
        }

        public override void LoadContent(ContentManager content, GraphicsDevice graphicsDevice, string name, DataSet set)
        {
            base.LoadContent(content, graphicsDevice, name, set);

            // if the speed or acceleration has not been set, 
            // use the speed and acceleration from the balance data
            if (Speed == -1)
            {
                Speed = DataSet.Active.BalanceData.Speed;
            }
            if (Acceleration == -1)
            {
                Acceleration = DataSet.Active.BalanceData.Acceleration;
            }
        }

        public int GetProductionCost()
        {
            // No known producer means the actor is treated as free.
            if (ProductionFacility == null) return 0;
            // && binds tighter than ||, so a LifeLinked actor takes BuildCost even when the
            // facility has no production behavior; otherwise BuildCost applies only to a
            // production behavior with Summon set. GetBehavior is looked up twice here.
            if (ProductionFacility.GetBehavior<BehaviorDataProduction>() != null
                && ProductionFacility.GetBehavior<BehaviorDataProduction>().Summon || LifeLinked)
                return ProductionFacility.BuildCost;
            return ProductionFacility.ProductionCost;
        }
    }
}
