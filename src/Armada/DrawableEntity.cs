/*
 * Base class for game entities that are drawn: it owns a list of animated sprites, split by
 * AddSprite into billboard and decal lists, plus persistent sound cues, and it reads its positions
 * from a PhysicsBody position component. OnCreate and OnCreateGhost build the sprite list from the
 * entity data. Sprites are kept only if they suit the current climate, and each random sprite
 * group contributes one member chosen by EntityId. After deserialization, PostLoad rebuilds the
 * unserialized lists and re-initializes every sprite. Update advances animations scaled by
 * SimSpeed and prunes finished cues. InitClass registers the static Event* handlers so data-driven
 * actions can shake the screen, rumble controllers, push entities, spawn particles and decals, or
 * play sounds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using ArmadaData;

namespace Armada
{
    // Our DrawableEntity. Added functions so basically this was in liu of making a
    // new class from scratch since we display entities in this class anyway

    // Every drawable thing in the game should inherit from this class
    public class DrawableEntity : Entity, Utils.IFQuadObject
    {
        public bool ShowHud = true;

        /// <summary>
        /// Builds an axis-aligned square on the X/Z ground plane, centred on WorldPosition, with
        /// half-width CollisionRadiusSoft. For example, X=10, Z=4 and radius 2 give (8, 2, 12, 6).
        /// The Bounds property below computes the same rectangle.
        /// </summary>
        public static ArmadaData.Core.FRect GetBounds(DrawableEntity e)
        {
            FInt radius = e.GetData().CollisionRadiusSoft;
            return new ArmadaData.Core.FRect(e.WorldPosition.X - radius, e.WorldPosition.Z - radius,
                e.WorldPosition.X + radius, e.WorldPosition.Z + radius);
        }

        /// <summary>
        /// Created as a PhysicsBody in the constructor; GridPosition, DrawPosition and
        /// WorldPosition all read through it, so it must be given the world (SetWorld) before those
        /// values are meaningful.
        /// </summary>
        protected IPositionComponent _positionComponent;
        /// <summary>
        /// Multiplies dt for sprite animation in Update, and is passed as the pitch/speed argument
        /// of sounds whose action sets AdjustForSimulationSpeed.
        /// </summary>
        public FInt SimSpeed = FIntConst.OneF;
        public FInt ColdSpeed = FIntConst.OneF;

        [XmlIgnore]
        public Graphics.EntityRenderers.Renderer Renderer;

        /// <summary>
        /// The only sprite list that is serialized; every sprite added through AddSprite also goes
        /// into exactly one of SpriteBillboards or SpriteDecals, which are XmlIgnore and are
        /// refilled in PostLoad.
        /// </summary>
        public List<Graphics.AnimatedSprite> Sprites = new List<Graphics.AnimatedSprite>();
        [XmlIgnore]
        public List<Graphics.AnimatedSprite> SpriteBillboards = new List<Graphics.AnimatedSprite>();
        [XmlIgnore]
        public List<Graphics.AnimatedSprite> SpriteDecals = new List<Graphics.AnimatedSprite>();
        [XmlIgnore]
        public List<AudioInstance> PersistentCues = new List<AudioInstance>();
        /// <summary>
        /// Private and set only in PostLoad; while false, Update skips UpdateAnimationState and
        /// sprite updates entirely.
        /// </summary>
        private bool _hasAnimations = false;


        public DrawableEntity() { _positionComponent = new PhysicsBody(this); }

        // Reload the data that specifies the entity
        public override void ReloadData()
        {
            // reload the type data
            base.ReloadData();

            // Load all sprites
            for (int i = 0; i < Sprites.Count; i++)
            {
                // Each sprite is re-initialized from its own current data, or, for a random group,
                // from the group member picked by EntityId. Sprites whose climate doesn't match
                // the current weather are left as they were.
                var spriteData = Sprites[i].SpriteData;


                // ClimateType.None means the sprite shows in every climate; any other climate
                // needs weather data to exist and match exactly.
                if (spriteData.Climate == ArmadaData.WeatherData.ClimateType.None || (World.Weather.Data != null && World.Weather.Data.Climate == spriteData.Climate))
                {
                    if (spriteData.SelectRandomGroup > -1)
                    {
                        var spriteGroup = GetData().Sprites.Where(a => a.SelectRandomGroup == spriteData.SelectRandomGroup).ToList();
 
                        // The group member is chosen by EntityId modulo the group size, so the
                        // same entity gets the same variant on every reload: EntityId 7 with 3
                        // members picks index 1.
                        spriteData = spriteGroup[EntityId % spriteGroup.Count];
                        Sprites[i].Init(spriteData, 0, this);

                    }
                    else
                    {
                        // Uses the sprite's own data, since Sprites need not line up one-to-one
                        // with GetData().Sprites.
                        Sprites[i].Init(spriteData, 0, this);
                    }
                }
                
                
            }

        }

        /// <summary>
        /// Runs after the entity has been deserialized; it repairs the sprite lists, which were
        /// only partly saved.
        /// </summary>
        public override void PostLoad()
        {
            base.PostLoad();
            // The position component is rebuilt by the constructor rather than saved, so it needs
            // the world handed to it again here.
            _positionComponent.SetWorld(_world);
            // Drops sprites whose data could not be resolved on load, so the loops below can
            // dereference SpriteData.
            Sprites.RemoveAll(s => s.SpriteData == null);

            // Get any missing sprites
            foreach (var spriteData in GetData().Sprites)
            {
                if (spriteData.Climate == ArmadaData.WeatherData.ClimateType.None || (World.Weather.Data != null && World.Weather.Data.Climate == spriteData.Climate))
                {
                    // The match is by SpriteData reference, so a loaded sprite counts as present
                    // only if it resolved to the same data object as the entity data's entry.
                    var existing = Sprites.Find(s => s.SpriteData == spriteData);
                    if (existing == null)
                    {
                        // Only ungrouped sprites are recreated here; a random group is represented
                        // by the one member already chosen, and the other members of that group
                        // stay absent.
                        if (spriteData.SelectRandomGroup == -1)
                        {
                            Graphics.AnimatedSprite newSprite = _world.Sprites.Create();
                            newSprite.Init(spriteData, 0, this);
                            AddSprite(newSprite);
                        }

                    }
                    else
                    {
                        if (existing.SpriteData.IsDecal)
                        {
                            // Existing sprites are re-registered in the decal or billboard list,
                            // and the Any check keeps a sprite from being added there twice.
                            if (!SpriteDecals.Any(s => s.SpriteData == spriteData))
                                SpriteDecals.Add(existing);
                        }
                        else
                        {
                            if (!SpriteBillboards.Any(s => s.SpriteData == spriteData))
                                SpriteBillboards.Add(existing);
                        }
                    }
                }
            }

            // Reload the data on all sprites
            foreach (var sprite in Sprites)
            {
                var spriteData = sprite.SpriteData;

                if (spriteData.Climate == ArmadaData.WeatherData.ClimateType.None || (World.Weather.Data != null && World.Weather.Data.Climate == spriteData.Climate))
                {
                    if (sprite.SpriteData.SelectRandomGroup != -1)
                    {
                        var spriteGroup = GetData().Sprites.Where(a => a.SelectRandomGroup == spriteData.SelectRandomGroup).ToList();

                        // Re-picks the group member by EntityId so a loaded sprite uses the same
                        // variant OnCreate would choose.
                        spriteData = spriteGroup[EntityId % spriteGroup.Count];

                    }
                    sprite.Init(spriteData, 0, this);
                    // When a sprite is idle or has no animation, a random progress is drawn and
                    // applied to every sprite's idle animation. Entities therefore don't animate
                    // in lockstep, and an entity's sprites stay in sync with each other; a later
                    // idle sprite overwrites the progress set by an earlier one.
                    if (sprite.Animation == "" || sprite.Animation == "idle")
                    {
                        var value = (FInt)GameUtils.RandomVizOnly.NextDouble();
                        foreach (var sprite2 in Sprites)
                            sprite2.PlayAnimationWithProgress("idle", value);
                    }

                    // Accumulates with OR, so a single sprite with animations is enough to make
                    // Update drive all sprites.
                    _hasAnimations |= spriteData.HasAnimations();
                }
            }


            // Reload the data on any other things
            if (!_hasAnimations)
                foreach (var sprite in Sprites)
                    sprite.Update(0);
        }

        /// <summary>
        /// Used to stop any ongoing persistent sounds that don't end on their own.
        /// </summary>
        public override void Dispose()
        {
            // Stops each persistent cue's emitter; emitter-less cues are skipped, and the list
            // itself is not cleared.
            base.Dispose();
            foreach (AudioInstance cue in PersistentCues)
                if (cue.Emitter != null)
                    cue.Emitter.Stop();
        }

        // When the entity is allocated new by the world, we can toss in some defaults
        public override void OnCreate(World world, ArmadaData.EntityData data)
        {
            // The position is reset and the component is given the world argument before
            // base.OnCreate runs; GetData() and _world are used only after the base call.
            WorldPosition = ArmadaData.FPoint.Zero;
            _positionComponent.SetWorld(world);
            
            base.OnCreate(world, data);

            // The SortedSet removes duplicate group numbers and orders them ascending. Data with
            // groups 2, 0, 2 yields one sprite for group 0 and then one for group 2, appended
            // after all ungrouped sprites.
            var spriteGroups = new SortedSet<int>();
            // Starts a fresh sprite list, discarding any sprites the entity held before.
            Sprites = new List<Graphics.AnimatedSprite>();
            foreach (var spriteData in GetData().Sprites)
            {
                if (spriteData.Climate == ArmadaData.WeatherData.ClimateType.None || (World.Weather.Data != null && World.Weather.Data.Climate == spriteData.Climate))
                {
                    if (spriteData.SelectRandomGroup == -1)
                    {
                        Graphics.AnimatedSprite existing = _world.Sprites.Create();
                        existing.Init(spriteData, 0, this);
                        AddSprite(existing);

                    }
                    else
                    {
                        spriteGroups.Add(spriteData.SelectRandomGroup);
                    }
                }
            }


            foreach (int spriteGroupNumber in spriteGroups)
            {
                var spriteGroup = GetData().Sprites.Where(a => a.SelectRandomGroup == spriteGroupNumber).ToList();
                // Same selection rule as ReloadData and PostLoad: EntityId 10 with a group of 4
                // gives index 2.
                int index = EntityId % spriteGroup.Count;
                Graphics.AnimatedSprite existing = _world.Sprites.Create();
                existing.Init(spriteGroup[index], 0, this);
                AddSprite(existing);
            }
            
            
        }

        /// <summary>
        /// Sets up a ghost without calling base.OnCreate by assigning world, data and the ghost
        /// flag directly. It then builds sprites with the same climate and group rules as OnCreate.
        /// </summary>
        public virtual void OnCreateGhost(World world, ArmadaData.EntityData data, DrawableEntity parent)
        {
            _world = world;
            _data = data;
            _isGhost = true;

            if (parent != null)
            {
                GhostParent = new EntityReference<GameplayEntity>(parent);
                // Copying the parent's EntityId makes EntityId % count pick the same group
                // variants, so the ghost looks like its parent.
                EntityId = parent.EntityId;
                Spawned = parent.Spawned;
            }
            else
            {
                // Without a parent, the id is one past the world's last id; the world's counter is
                // not advanced here.
                EntityId = _world.LastEntityId + 1;
            }

            var spriteGroups = new SortedSet<int>();
            Sprites = new List<Graphics.AnimatedSprite>();
            foreach (var spriteData in GetData().Sprites)
            {
                if (spriteData.Climate == ArmadaData.WeatherData.ClimateType.None || (World.Weather.Data != null && World.Weather.Data.Climate == spriteData.Climate))
                {
                    if (spriteData.SelectRandomGroup == -1)
                    {
                        Graphics.AnimatedSprite existing = _world.Sprites.Create();
                        existing.Init(spriteData, 0, this);
                        AddSprite(existing);

                    }
                    else
                    {
                        spriteGroups.Add(spriteData.SelectRandomGroup);
                    }

                }
            }


            foreach (int spriteGroupNumber in spriteGroups)
            {
                var spriteGroup = GetData().Sprites.Where(a => a.SelectRandomGroup == spriteGroupNumber).ToList();
                int index = EntityId % spriteGroup.Count;
                Graphics.AnimatedSprite existing = _world.Sprites.Create();
                existing.Init(spriteGroup[index], 0, this);
                AddSprite(existing);
            }


        }

        public override void Spawn()
        {
            base.Spawn();

            // Updating the animation state and then ticking each sprite with zero time poses the
            // sprites immediately, before the first real Update.
            UpdateAnimationState();
            foreach (var sprite in Sprites)
                sprite.Update(0);
        }

        public override void Remove()
        {
            base.Remove();

            // Sprites, persistent sound emitters and every particle emitter whose parent is this
            // entity are all released on removal.
            foreach (var sprite in Sprites)
                sprite.Remove();

            foreach (AudioInstance cue in PersistentCues)
                if (cue.Emitter != null)
                    cue.Emitter.Stop();

            RemoveAttachedParticles();
        }

        /// <summary>
        /// Only pauses or resumes persistent cue emitters; it does not call the base
        /// implementation.
        /// </summary>
        public override void SetPaused(bool p)
        {
            if (PersistentCues != null)
                foreach (AudioInstance cue in PersistentCues)
                    if (cue.Emitter != null)
                        cue.Emitter.SetPaused(p);
        }

        public void AddSprite(Graphics.AnimatedSprite sprite)
        {
            // Keeps the rule that every sprite in Sprites also appears in exactly one of
            // SpriteDecals or SpriteBillboards, chosen by its data's IsDecal.
            Sprites.Add(sprite);
            if (sprite.SpriteData.IsDecal)
                SpriteDecals.Add(sprite);
            else
                SpriteBillboards.Add(sprite);
        }

        /// <summary>
        /// Removes only this entity's emitters whose data's ParentData is the given system; a null
        /// argument removes nothing.
        /// </summary>
        public void RemoveAttachedParticles(ArmadaData.ParticleSystemData onlyThisOne)
        {
            if (onlyThisOne != null)
                World.Particles.RemoveEmitters(a => a.Parent == this && a.Data.ParentData == onlyThisOne);
        }

        public void RemoveAttachedParticles()
        {
            // Removes every particle emitter whose Parent is this entity.
            World.Particles.RemoveEmitters(a => a.Parent == this);
        }

        public virtual void OnGridPositionChanged()
        {
        }

        // Gets center of mass as a world space position
        public virtual FPoint GetCenterMass()
        {
            // Grab position and offset by half height since Y position is at the middle of an entity
            FPoint centerMass = WorldPosition;
            // Raises the point by half the first sprite's pivot height divided by 6, the same
            // factor GetPositionOffsetFromThis applies to Y: a pivot Z of 48 adds 48/2/6 = 4. An
            // entity with no sprites returns WorldPosition unchanged.
            if (Sprites.Count > 0)
                centerMass.Y += (FInt)Sprites.First().SpriteData.Pivot.Z / 2 / 6;
            return centerMass;
        }

        // Specify how to transform world position to draw position
        public FPoint GetPositionOffsetFromThis(FPoint pos)
        {
            // Projects the world-space difference to draw space. X comes from the (x−z) difference
            // times TileOffset.X, and both Y and Z come from the (x+z) difference times
            // TileOffset.Y.
            FInt XpZ = ((pos.X + pos.Z) - (WorldPosition.X + WorldPosition.Z)) * World.TileOffset.Y;
            FPoint projectedPosition = new FPoint(((pos.X - pos.Z) - (WorldPosition.X - WorldPosition.Z)) * World.TileOffset.X, XpZ, XpZ);
            // Height lowers the draw Z by 6 per unit of Y. With TileOffset (32,16), a point one
            // tile along +X and one unit higher gives (32, 16, 16−6 = 10).
            projectedPosition.Z -= (pos.Y - WorldPosition.Y) * 6;
            return projectedPosition;
        }

        // Color to tint the entity with
        public virtual Microsoft.Xna.Framework.Color GetColor()
        {
            return Microsoft.Xna.Framework.Color.White;
        }

        public virtual FInt GetRenderAngle()
        {
            return this.Angle;
        }

        // Type to create hud information that should be displayed above an entity
        // For example, drawing the health bar for a Buildable
        public virtual Microsoft.Xna.Framework.Vector3 GetHudPosition(Camera camera)
        {
            // A non-zero HealthBarYOffset in the data wins and the method returns early. Otherwise
            // the first sprite's pivot height is used, and with no sprites the raw screen position
            // is returned; both offsets are scaled by camera zoom.
            Microsoft.Xna.Framework.Vector3 pos = camera.GetScreenPosition(DrawPosition);
            if (GetData().HealthBarYOffset != 0)
            {
                pos.Z -= GetData().HealthBarYOffset * (float)camera.Zoom;
                return pos;
            }
            if (Sprites != null && Sprites.Count > 0)
                pos.Z -= Sprites.First().SpriteData.Pivot.Z * (float)camera.Zoom;
            return pos;
        }

        // Update the entity
        public override void Update(FInt dt)
        {
            // Animation work is skipped for entities without animations, but persistent cues are
            // pruned on every update either way.
            base.Update(dt);

            // Only call this if the entity has animations, so any 'idle' animation will still play out
            if (_hasAnimations)
            {
                // Update the animation state
                UpdateAnimationState();

                // Update all animations
                FInt scaledDt = dt * SimSpeed;

                foreach (var sprite in Sprites)
                    sprite.Update(scaledDt);
            }

            // Update all persistents
            for (int i = 0; i < PersistentCues.Count; i++)
            {
                var cue = PersistentCues[i];

                // A cue is dropped once it is flagged for removal, has no emitter, or its emitter
                // reports it has finished.
                if (cue.RemoveFlag || cue.Emitter == null || cue.Emitter.HasFinished())
                {
                    PersistentCues.RemoveAt(i);
                    // Stepping back after RemoveAt keeps the element that shifted into slot i from
                    // being skipped.
                    i--;
                }
            }
        }

        protected virtual void UpdateAnimationState()
        {
        }

        // Set the idle animation that the renderer should keep playing
        public void SetIdleAnimation(String anim)
        {
            foreach (var sprite in Sprites)
                sprite.IdleAnimation = anim;
        }

        // Set the animation that the renderer should play right now
        public virtual void PlayAnimation(String anim)
        {
            foreach (var sprite in Sprites)
                sprite.PlayAnimation(anim);
        }

        // Specify how an impulse affects the entity
        public virtual void ApplyImpulse(ArmadaData.FPoint vel)
        {
            // Adds to Velocity directly; subclasses may override to change how impulses apply.
            Velocity += vel;
        }

        // Check whether we should draw ourself, based on whether we're spawned or not
        public bool ShouldDraw()
        {
            // Unspawned entities are drawn only when the world's DrawUnspawned flag is set.
            return Spawned || _world.DrawUnspawned;
        }

        // Handle being acted upon by an Actor
        public virtual void Interact(Actor source)
        {
        }

        // How the entity affects an actors movement
        public virtual bool BlockMovement()
        {
            return false;
        }


        protected static void EventScreenShake(Entity e, ArmadaData.ActionData f, ArmadaData.FInt value, Entity target)
        {
            ScreenShake(e, f, value, target, false);
        }


        protected static void EventScreenShakeAdditive(Entity e, ArmadaData.ActionData f, ArmadaData.FInt value, Entity target)
        {
            ScreenShake(e, f, value, target, true);
        }

        protected static void ScreenShake(Entity e, ArmadaData.ActionData f, ArmadaData.FInt value, Entity target, bool additive)
        {
            // Non-additive shakes below 0.1 are ignored; additive shakes fire at any value.
            if (!additive && value < 0.1f) // Only screen shake for the maximum shake, if it's not an additive shake
                return;

            // ent is used without a null check for WorldPosition, so this handler expects e to be
            // a DrawableEntity.
            var ent = e as DrawableEntity;
            // Magnitude is the action's Value times the event value: Value 2 and value 0.5 give
            // magnitude 1.
            ArmadaData.FInt modValue = f.Value * (ArmadaData.FInt)(float)value;
            int pi = -1;
            // PlayerIndex stays -1 unless the source is a GameplayEntity and the action does not
            // set IgnoreArmyId.
            if (e is GameplayEntity && f.IgnoreArmyId == false)
                pi = (e as GameplayEntity).PlayerIndex;
            e.World.Events.ScreenShakeEvents.FireEvent(e, new WorldEvents.EventArgsScreenShake
            {
                WorldPosition = ent.WorldPosition,
                Attenuation = (float)f.Attenuation,
                Time = (float)f.Time,
                Magnitude = (float)modValue,
                PlayerIndex = pi,
                Additive = additive
            });
        }

        protected static void EventControllerRumble(Entity e, ArmadaData.ActionData f, ArmadaData.FInt value, Entity target)
        {
            ControllerRumble(e, f, value, target, false);
        }

        protected static void EventControllerRumbleAdditive(Entity e, ArmadaData.ActionData f, ArmadaData.FInt value, Entity target)
        {
            ControllerRumble(e, f, value, target, true);
        }

        protected static void ControllerRumble(Entity e, ArmadaData.ActionData f, ArmadaData.FInt value, Entity target, bool additive)
        {
            var ent = e as DrawableEntity;
            ArmadaData.FInt modValue = f.Value * (ArmadaData.FInt)(float)value;
            // Unlike ScreenShake, the player index here comes only from Buildable sources, and
            // IgnoreArmyId resets it to -1 afterwards.
            int pi = e is Buildable ? (e as Buildable).PlayerIndex : -1;
            if (f.IgnoreArmyId)
                pi = -1;

            // No rumble fires at all while any local player is an observer.
            if (PlayerGroup.Active.Players.Any(x => x.Local && x.Observer))
                return;

            e.World.Events.ControllerRumbleEvents.FireEvent(e, new WorldEvents.EventArgsControllerRumble
            {
                WorldPosition = ent.WorldPosition,
                Attenuation = (float)f.Attenuation,
                Time = (float)f.Time,
                Magnitude = (float)modValue,
                PlayerIndex = pi,
                Additive = additive
            });
        }

        protected static void EventImpulse(Entity e, ArmadaData.ActionData f, ArmadaData.FInt value, Entity target)
        {
            var ent = e as DrawableEntity;
            // Pushes e along the target's horizontal direction of travel. A target velocity of (3,
            // 5, 4) normalizes in XZ to (0.6, 0.8), and with Value 2 adds (1.2, 0, 1.6) to e's
            // velocity; the target must be a DrawableEntity.
            ArmadaData.FPoint tvel = (target as DrawableEntity).Velocity;
            tvel.NormalizeXZ();
            tvel.Y = 0;
            ent.Velocity += tvel * f.Value;
        }

        protected static void EventVerticalImpulse(Entity e, ArmadaData.ActionData f, ArmadaData.FInt value, Entity target)
        {
            var ent = e as DrawableEntity;
            ArmadaData.FPoint vel = ent.Velocity;
            // Replaces only the vertical component with the action's Value, keeping X and Z.
            vel.Y = f.Value;
            ent.Velocity = vel;
        }

        // Create a particle system at the given position
        protected static void EventCreateParticleSystem(Entity e, ArmadaData.ActionData f, ArmadaData.FInt value, Entity target)
        {
            var ent = e as DrawableEntity;
            ArmadaData.FPoint offset = f.Offset;
            // OffsetCenter raises the spawn offset to about mid-height: Buildables use
            // HealthBarYOffset/2/6, and other entities use the first sprite's pivot height/2/6.
            if (f.OffsetCenter)
            {
                if (e is Buildable)
                    offset.Y += (e as Buildable).GetData().HealthBarYOffset / 2 / 6;
                else if (ent.Sprites.Count > 0)
                    offset.Y += (ArmadaData.FInt)(ent.Sprites.First().SpriteData.Pivot.Z / 2.0f / 6.0f);
            }
            ArmadaData.ParticleSystemData data = ArmadaData.DataSet.Active.GetData<ArmadaData.ParticleSystemData>(f.Data);
            Microsoft.Xna.Framework.Color particleColor;
            // The tint comes from the target or from the source, cast to GameplayEntity, so
            // whichever one is chosen must be a GameplayEntity.
            if (f.ReferenceTarget)
                particleColor = (target as GameplayEntity).GetColor();
            else
                particleColor = (ent as GameplayEntity).GetColor();

            ArmadaData.FPoint position = ent.DrawPosition;
            // WarpToGround replaces the height with the visible ground elevation under the draw
            // position.
            if (f.WarpToGround)
            {
                position.Y = ent.World.GetVisibleElevation(ent.DrawPosition);
            }
            // f.Attach decides whether ent is passed as the system's parent; otherwise null is
            // passed.
            List<ParticleEmitter> emitters = ent.World.Particles.CreateSystem(data, position.ToVector3(), (float)ent.Angle, 0.0f, particleColor, offset.ToVector3(), f.Attach ? ent : null, f.InheritPosition, false);
        }

        // Remove all attached particles (or just the one with the given type data)
        protected static void EventRemoveAttachedParticles(Entity e, ArmadaData.ActionData f, ArmadaData.FInt value, Entity target)
        {
            var hitInst = e as DrawableEntity;
            // With no Data the handler removes all of the entity's attached particles, otherwise
            // only emitters of the named system.
            if (f.Data != null)
                hitInst.RemoveAttachedParticles(ArmadaData.ParticleSystemData.GetData(f.Data));
            else
                hitInst.RemoveAttachedParticles();
        }

        // Force a sprite to play a specific animation (including the idle animation)
        protected static void EventPlayAnimation(Entity e, ArmadaData.ActionData f, ArmadaData.FInt value, Entity target)
        {
            var ent = e as DrawableEntity;
            ent.PlayAnimation(f.Data);
        }

        protected static void EventPlaySound(Entity e, ArmadaData.ActionData f, ArmadaData.FInt value, Entity target)
        {
            var ent = e as DrawableEntity;
            // MuteForVisibility takes precedence over AdjustForVisibility; with neither set, no
            // visibility adjustment is applied.
            AudioManager.VisibilityAdjustment visAdjustment = f.MuteForVisibility ? AudioManager.VisibilityAdjustment.Mute :
                (f.AdjustForVisibility ? AudioManager.VisibilityAdjustment.Volume : AudioManager.VisibilityAdjustment.None);

            // With AdjustForSimulationSpeed the source's SimSpeed is passed to the cue, otherwise
            // 1; this requires e to be a GameplayEntity.
            float simSpeed = f.AdjustForSimulationSpeed ? (float)(e as GameplayEntity).SimSpeed : 1.0f;
            Singleton<AudioManager>.Use.PlayCue(f.Data, ent.WorldPosition, simSpeed, visAdjustment, (float)f.Attenuation);
        }

        protected static void EventPlayPersistentSound(Entity e, ArmadaData.ActionData f, ArmadaData.FInt value, Entity target)
        {
            var ent = e as DrawableEntity;
            AudioManager.VisibilityAdjustment visAdjustment = f.MuteForVisibility ? AudioManager.VisibilityAdjustment.Mute :
                (f.AdjustForVisibility ? AudioManager.VisibilityAdjustment.Volume : AudioManager.VisibilityAdjustment.None);
            float simSpeed = f.AdjustForSimulationSpeed ? (float)(e as GameplayEntity).SimSpeed : 1.0f;
            // The action's Value is truncated to an int priority, and the simulation speed is
            // passed as the pitch.
            ent.PlayPersistentSound(f.Data, visAdjustment, (int)f.Value, simSpeed, (float)f.Attenuation, f.Lookahead);
        }

        protected static void EventStopPersistentSound(Entity e, ArmadaData.ActionData f, ArmadaData.FInt value, Entity target)
        {
            var ent = e as DrawableEntity;
            // Unlike the other handlers, this one quietly returns on a null action or a source
            // that is not a DrawableEntity.
            if (f == null || ent == null)
                return;
            ent.StopPersistentSound(f.Data);
        }

        // Draw a decal at the given position
        protected static void EventCreateDecal(Entity e, ArmadaData.ActionData f, ArmadaData.FInt value, Entity target)
        {
            var ent = e as DrawableEntity;
            ArmadaData.FPoint position = ent.DrawPosition;
            // Decals are placed at the visible ground height beneath the entity, not at its own
            // height.
            position.Y = e.World.GetVisibleElevation(ent.DrawPosition);
            e.World.Decals.Create(ArmadaData.DecalData.GetData(f.Data), position);
        }

        // SHOULD this entity be muted by the visibility map?
        public bool MuteForVisibility()
        {
            // Never muted if any local team index is negative. Otherwise muted when no local team
            // can see GridPosition; for example, local teams {1} with team 1 blind there gives
            // true, and an empty LocalTeams also gives true.
            if (!World.LocalTeams.Any(t => t < 0)
                && !World.LocalTeams.Any(t => World.Teams[t].Visibility.GetVisible(GridPosition)))
                return true;
            return false;
        }

        // Play a persistent sound over the object. Doesn't do anything for sounds not declared as persistent.
        public void PlayPersistentSound(string name, AudioManager.VisibilityAdjustment visAdjustment, int priority, float pitch, float attenuation, float lookahead)
        {
            // Only a non-null cue is tracked; per the comment above, sounds not declared
            // persistent add nothing.
            AudioInstance cue = Singleton<AudioManager>.Use.PlayPersistentCue(name, this, pitch, visAdjustment, priority, attenuation, lookahead);
            if (cue != null)
                PersistentCues.Add(cue);
        }

        // Stop a specific persistent sound being played
        public void StopPersistentSound(string name)
        {
            if (PersistentCues == null || PersistentCues.Count == 0)
                return;

            // FindAll copies the matches first, so removing them from PersistentCues inside the
            // loop is allowed; every cue whose emitter plays the named event is stopped, not just
            // the first.
            var foundCues = PersistentCues.FindAll(a => a != null && a.Emitter != null && a.Emitter.Event == name);
            foreach (AudioInstance instance in foundCues)
            {
                if (instance.Emitter != null)
                    instance.Emitter.Stop();
                PersistentCues.Remove(instance);
            }
        }

        public event EventHandler BoundsChanged;

        /// <summary>
        /// Raises BoundsChanged with this entity as sender and null event arguments.
        /// </summary>
        protected void TriggerBoundsChanged()
        {
            BoundsChanged(this, null);
        }

        #region Synchronized properties

        [XmlIgnore]
        public virtual ArmadaData.Point2 GridPosition { get { return _positionComponent.GridPosition; } set { _positionComponent.GridPosition = value; } }
        [XmlIgnore]
        public virtual FPoint DrawPosition { get { return _positionComponent.DrawPosition; } set { } }
        public virtual FPoint WorldPosition { get { return _positionComponent.WorldPosition; } set { _positionComponent.WorldPosition = value; } }
        public virtual FPoint Velocity { get; set; }
        public virtual FInt Angle { get; set; }
        [XmlIgnore]
        public ArmadaData.Core.FRect Bounds { get { FInt radius = GetData().CollisionRadiusSoft; return new ArmadaData.Core.FRect(WorldPosition.X - radius, WorldPosition.Z - radius, WorldPosition.X + radius, WorldPosition.Z + radius); } }
        [XmlIgnore]
        public virtual FPoint ParticleAttachPoint { get { return DrawPosition; } }

        #endregion

        #region Static event handlers

        /// <summary>
        /// Entity.InitClass runs first so the base action handlers are registered, then each action
        /// type listed here is mapped to its static handler in this class.
        /// </summary>
        public static void InitClass(ActionRouter router)
        {
            Entity.InitClass(router);
            router.ActionHandlers.Add(ArmadaData.ActionType.PlaySound, EventPlaySound);
            router.ActionHandlers.Add(ArmadaData.ActionType.PlayPersistentSound, EventPlayPersistentSound);
            router.ActionHandlers.Add(ArmadaData.ActionType.StopPersistentSound, EventStopPersistentSound);
            router.ActionHandlers.Add(ArmadaData.ActionType.PlayAnimation, EventPlayAnimation);
            router.ActionHandlers.Add(ArmadaData.ActionType.ScreenShake, EventScreenShake);
            router.ActionHandlers.Add(ArmadaData.ActionType.ControllerRumble, EventControllerRumble);
            router.ActionHandlers.Add(ArmadaData.ActionType.ControllerRumbleAdditive, EventControllerRumbleAdditive);
            router.ActionHandlers.Add(ArmadaData.ActionType.ScreenShakeAdditive, EventScreenShakeAdditive);
            router.ActionHandlers.Add(ArmadaData.ActionType.CreateDecal, EventCreateDecal);
            router.ActionHandlers.Add(ArmadaData.ActionType.CreateParticleSystem, EventCreateParticleSystem);
            router.ActionHandlers.Add(ArmadaData.ActionType.RemoveAttachedParticles, EventRemoveAttachedParticles);
            router.ActionHandlers.Add(ArmadaData.ActionType.Impulse, EventImpulse);
            router.ActionHandlers.Add(ArmadaData.ActionType.VerticalImpulse, EventVerticalImpulse);
        }

        #endregion
    }
}
