/*
 * Represents a piece of scenery on the world grid. It covers one or more tiles, keeps its position
 * in a physics body, draws through a DecorRenderer and may play an ambient scatter sound. OnCreate
 * places it, and PostLoad adds it to the world's decor list and marks its tiles. Start builds the
 * renderer and starts the sound, and OnActualRemoval undoes each of these steps. The WorldPosition
 * setter and UpdateDrawInfo check for a null renderer, because the renderer only exists after
 * Start.
 */
using System.Collections.Generic;
using ArmadaData;
using Armada.Graphics;
using System.Xml.Serialization;
using Armada.Audio;
using Armada.Graphics.EntityRenderers;

namespace Armada
{
    public class Decor : GameplayEntity
    {
        public Decor()
            : base()
        {
            _positionComponent = new PhysicsBody(this);
        }

        public override Entity Clone(World newWorld)
        {
            Decor newEntity = new Decor();
            // The clone is created with faction -1 whatever this entity's PlayerIndex is, and it
            // is placed at the same grid position in the new world.
            newEntity.OnCreate(newWorld, this.GetData(), -1, GridPosition);
            return newEntity;
        }

        public ArmadaData.DecorData GetData() { return _data as ArmadaData.DecorData; }
        #region Fields
        private AmbienceManager.ScatterSound _scatterSound = null;
        /// <summary>
        /// Shared by every Decor instance and filled once by InitClass.
        /// </summary>
        private static Entity.ActionRouter _actions = new Entity.ActionRouter();

        public FInt Scale = 1;
        #endregion

        #region XML Definitions
        [XmlAttribute()]
        public override int PlayerIndex { get; set; }
        #endregion

        #region Accessors
        [XmlIgnore()]
        public override Point2 GridPosition
        {
            get { return base.GridPosition; }
            // With no world attached, the assignment is dropped entirely, because the world is
            // needed to convert grid coordinates to world coordinates.
            set { if (_world != null) { base.GridPosition = value; WorldPosition = _world.GetWorldPosition(GridPosition); } }
        }
        public override FPoint WorldPosition
        {
            get { return _positionComponent.WorldPosition; }
            set
            {
                // Returning early on an unchanged position avoids a needless renderer refresh.
                if (value == _positionComponent.WorldPosition)
                        return;
                
                _positionComponent.WorldPosition = value;

                if (Renderer != null)
                    (Renderer as DecorRenderer).UpdateDrawInfo();
            }
        }
        public override FInt Angle
        {
            get
            {
                return base.Angle;
            }
            set
            {
                base.Angle = value;

                // Every sprite gets the new angle converted to an int.
                foreach(AnimatedSprite item in Sprites)
                    item.SetAngle((int)value);
            }
        }
        public override Entity.ActionRouter Actions { get { return _actions; } } 
        #endregion

        public static void InitClass()
        {
            GameplayEntity.InitClass(Decor._actions);
        }

        public void OnCreate(World world, DecorData data, 
            int faction, Point2 gridPos)
        {
            base.OnCreate(world, data, faction);

            // The world position comes from the gridPos argument. UpdateDrawInfo does nothing here
            // if Start has not yet created a renderer.
            WorldPosition = _world.GetWorldPosition(gridPos);
            UpdateDrawInfo();
            this.PlayerIndex = faction;
        }

        public override void OnCreateGhost(World world, ArmadaData.EntityData data, DrawableEntity parent)
        {
            base.OnCreateGhost(world, data, parent);
        }
        
        public override void PostLoad()
        {
            base.PostLoad();

            // Ghosts stay out of the decor list but still mark their tiles below.
            if (!IsGhost)
                this.World.EntityDecor.Add(this);
            _positionComponent.SetTiles(GetData().Tiles);
            // Tiles are offsets from GridPosition: a GridPosition of (3,4) with a tile of (1,0)
            // marks (4,4).
            foreach (Point2 tile in GetData().Tiles)
                _world.SetEntityGridPosition(this.GridPosition + tile, this);
        }

        public override void Start()
        {
            base.Start();

            this.Renderer = new DecorRenderer(this);
            (this.Renderer as DecorRenderer).Init();

            // The null check on _scatterSound stops a repeated Start from starting a second sound.
            if (GetData().AmbientSFX != null && _scatterSound == null)
                _scatterSound = this.World.Ambience.PlayScatterSound(GetData().AmbientSFX, WorldPosition);
        }

        public override bool BlockMovement()
        {
            return GetData().BlockMovement;
        }

        public override void OnActualRemoval()
        {
            base.OnActualRemoval();
            if (Renderer != null) (Renderer as DecorRenderer).Remove();

            // These are the same offset tiles marked in PostLoad, so Tiles and GridPosition must
            // not change in between, or stale tiles are left behind.
            foreach (Point2 tile in GetData().Tiles)
                _world.RemoveEntityAtGridPosition(this.GridPosition + tile, this);

            if (_scatterSound != null)
                this.World.Ambience.StopScatterSound(_scatterSound);

            this.World.EntityDecor.Remove(this);
        }

        public void Wiggle(bool playAudio, float magnitude = 1)
        {
            // Audio and motion are decided separately. Magnitude only reaches the renderer.
            if (playAudio && GetData().WiggleAudio != null)
                Singleton<AudioManager>.Use.PlayCue(GetData().WiggleAudio, this, AudioManager.VisibilityAdjustment.Volume, 0f, 1f);

            if (GetData().WiggleInWind)
                (Renderer as DecorRenderer).Wiggle(magnitude);
        }

        public override void Update(FInt dt)
        {
            base.Update(dt);
        }

        #region Misc
        public void UpdateDrawInfo()
        {
            // Skipped while the entity is being removed.
            if (Renderer != null && !IsRemoving())
                (Renderer as DecorRenderer).UpdateDrawInfo();
        } 
        #endregion
    }
}
