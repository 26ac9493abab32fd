/*
 * A tile effect that occupies grid cells while it exists. On each update it raises a collision
 * event carrying its Damage against every Buildable at its own grid position. Spawn registers it
 * at GridPosition plus each collision-tile offset from its data, and OnActualRemoval unregisters
 * the same cells. GridPosition must therefore be set by OnCreate and must not change between spawn
 * and removal.
 */
using System.Xml.Serialization;
using ArmadaData;

namespace Armada
{
    public class TileEffect : GameplayEntity
    {
        public FInt Damage;
        public EntityReference<GameplayEntity> Origin;
        public bool RemoveOnCollision;

        [XmlAttribute]
        public override int PlayerIndex { get; set; } //the player controlling this entity

        public TileEffectData GetData()
        {
            return _data as TileEffectData;
        }

        #region Entity Actions
        private static ActionRouter _actions = new ActionRouter();
        public override ActionRouter Actions
        {
            get { return _actions; }
        }
        public static void InitClass()
        {
            InitClass(_actions);
        }
        #endregion

        public TileEffect() : base()
        {
            _positionComponent = new GridBody(this);
        }

        /// <summary>
        /// Stores the origin entity, grid position and damage after the base setup has run.
        /// </summary>
        public void OnCreate(World world, EntityData data, GameplayEntity origin, int faction, Point2 position, FInt damage)
        {
            base.OnCreate(world, data, faction);

            Origin.Set(origin);
            GridPosition = position;
            Damage = damage;
        }

        public override void Start()
        {
            base.Start();

            Renderer = new Graphics.EntityRenderers.TileEffectRenderer(this);
        }

        public override void Spawn()
        {
            base.Spawn();

            foreach (var point in GetData().CollisionTiles)
            {
                // Each offset is relative to GridPosition; e.g. offset (1,0) from (4,7) claims
                // cell (5,7).
                _world.SetEntityGridPosition(GridPosition + point, this);
            }
        }

        public override void Update(FInt dt)
        {
            base.Update(dt);
            // Copied to an array so collision handlers can change this cell's entities during the
            // loop. Only the base cell is scanned here, not the offset cells.
            var entities = _world.GetEntitiesAtGridPosition(GridPosition).ToArray();
            foreach (var entity in entities)
            {
                // Skips the effect itself and any entity that is not a Buildable.
                if (entity != this && entity is Buildable)
                {
                    ExecuteEvent(EventType.OnCollision, Damage, entity);
                }
            }
        }

        public override void OnActualRemoval()
        {
            base.OnActualRemoval();
            
            foreach (var point in GetData().CollisionTiles)
            {
                _world.RemoveEntityAtGridPosition(GridPosition + point, this);
            }
        }
    }
}
