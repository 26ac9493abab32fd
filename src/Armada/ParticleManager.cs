/*
 * Runs the game's particle effects: it moves emitters, spawns and simulates particles, and caches
 * each particle's draw data for the renderers. Emitters and particles live in PooledResource
 * pools, with one particle pool per render type. Update runs one frame on a background task. That
 * task snapshots the world's screen rectangles, advances emitters (which queue new particles with
 * CreatePending), calls Cleanup on the emitter pool, then simulates particles and calls Cleanup on
 * each particle pool. Drawing can run while an update is in progress, so every pass holds the
 * pool's read lock and a Monitor lock on each particle. Removal is always deferred through
 * RemoveFlag.
 */
#region Using Statements

using ArmadaData;
using ArmadaDebug;
using Armada.Graphics;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;
#endregion

namespace Armada
{
    /// <summary>
    /// A class that manages particle engine effects
    /// </summary>
    public class ParticleManager
    {
        /// <summary>
        /// Degrees-to-radians factor (2π/360). For example, an emit angle of 90 becomes about
        /// 1.5708 radians.
        /// </summary>
        public const float TwoPiOver360 = 0.017453292f;
        const int DEFAULT_CAPACITY = 1000;
        /// <summary>
        /// One Random instance shared by every manager and used inside the update task for spread,
        /// bursts and spawn positions.
        /// </summary>
        static Random _random = new Random();

        public World World;
        /// <summary>
        /// The task started by the last Update call, kept so the next call can wait on it before
        /// starting another.
        /// </summary>
        private Task _updateTask;
        /// <summary>
        /// Set by Dispose after the pools are cleared.
        /// </summary>
        bool _disposed;
        private List<Camera> _cameras;

        /// <summary>Particle emitters that have been added</summary>
        PooledResource<ParticleEmitter> _emitters = new PooledResource<ParticleEmitter>();

        /// <summary>Several lists containing particles by render type.  4 in total </summary>
        PooledResource<Particle>[] _particles = new PooledResource<Particle>[(int)ParticleData.ParticleRenderType.NUM_PARTICLE_RENDER_TYPES];
        /// <summary>
        /// Copy of World.GetScreenRects taken at the start of each update. Screen particles use it
        /// to choose spawn points.
        /// </summary>
        private List<Rectangle> _screenWorldRects = new List<Rectangle>();
        /// <summary>
        /// Maps a team index to that team's screen rectangles. Its keys decide which _culled slots
        /// ParticleUpdate fills.
        /// </summary>
        Dictionary<int, List<Rectangle>> _teamScreenRects = new Dictionary<int, List<Rectangle>>();

        /// <summary>
        /// Initialize the particle manager
        /// </summary>
        /// <param name="world">The world around which to wrap this engine</param>
        public ParticleManager(World world)
        {
            this.World = world;
            // Creates one particle pool per render type, indexed by the enum cast to int, so every
            // render type has a non-null pool before Update or Draw runs.
            for (int i = 0; i < (int)ParticleData.ParticleRenderType.NUM_PARTICLE_RENDER_TYPES; i++)
            {
                _particles[i] = new PooledResource<Particle>();
            }
        }
        /// <summary>
        /// Stores the camera list that UpdateEmitters passes to IsInFog.
        /// </summary>
        public void Start(List<Camera> cameras)
        {
            _cameras = cameras;

        }

        /// <summary>
        /// Empties every emitter and particle pool, then marks the manager disposed.
        /// </summary>
        public void Dispose()
        {
            Clear();
            _disposed = true;
        }

        /// <summary>
        /// Update all particles in the engine
        /// </summary>
        public void Update(float dt)
        {
            // Waits on the previous update's task first, so two updates never advance the same
            // pools at once.
            if (_updateTask != null)
                _updateTask.WaitAndTrap("_updateTask");
            // Update returns without waiting for this task. The order inside matters:
            // UpdateEmitters queues particles that ParticleUpdate then takes in and simulates in
            // the same frame, and Cleanup runs only after each pool's pass has set its
            // RemoveFlags.
            _updateTask = Task.Factory.StartNew(() =>
            {
                _screenWorldRects = new List<Rectangle>(World.GetScreenRects());
                _teamScreenRects = World.GetTeamScreenRects();
                UpdateEmitters(dt);
                _emitters.Cleanup();
                ParticleUpdate((FInt)dt);
                for (int i = 0; i < (int)ParticleData.ParticleRenderType.NUM_PARTICLE_RENDER_TYPES; i++)
                {
                    _particles[i].Cleanup();
                }
            });
        }

        /// <summary>
        /// Draw effects that need to be under everything
        /// </summary>
        /// <param name="spriteBatch">The sprite batch with which to draw</param>
        public void PreDraw(int spriteBatch, Team team, List<Rectangle> screenRects, Dictionary<int, List<Rectangle>> teamScreenRects)
        {
            // Draws emitter-level effects for the given team through the emitter pool's Draw,
            // using the team rectangles captured by the last update.
            _emitters.Draw(spriteBatch, team, false, screenRects, _teamScreenRects);
        }

        /// <summary>
        /// Draw effects that need to be above everything
        /// </summary>
        /// <param name="spriteBatch">The sprite batch with which to draw</param>
        public void Draw(int spriteBatch, Team team, ParticleData.ParticleRenderType renderType, bool flip)
        {
            // Callers choose the render type and whether this is the reflection pass. Each call
            // draws one particle pool.
            DrawParticles(spriteBatch, renderType, team, flip);
        }

        /// <summary>
        /// Draw all particles of one render type
        /// </summary>
        /// <param name="spriteBatch">The sprite batch with which to draw</param>
        void DrawParticles(int spriteBatch, ParticleData.ParticleRenderType renderType, Team cameraTeam, bool flip)
        {
            // A missing team becomes -1, and the shift below turns it into slot 0. This matches
            // ParticleUpdate, which writes _culled[teamIndex+1]. For example, a camera team with
            // TeamIndex 2 reads _culled[3].
            int teamIndex = cameraTeam != null ? cameraTeam.TeamIndex : -1;
            teamIndex += 1;
            ReaderWriterLockSlim readLock;
            List<Particle> particles;
            // Holds the pool's read lock for the whole loop so the used list is not changed during
            // drawing. The finally block always releases it.
            readLock = _particles[(int)renderType].TryGetUsedAndReadLock(out particles);
            try
            {
                foreach (Particle particle in particles)
                {
                    // Takes the same per-particle lock as ParticleUpdate so a particle's cached
                    // fields are never read halfway through an update. A timeout is treated as
                    // fatal.
                    if (Monitor.TryEnter(particle, GameWrapper.LockTimeout))
                        try
                        {
                            // Culling is decided per team by ParticleUpdate, so the same particle
                            // can be hidden for one camera and drawn for another.
                            if (particle._culled[teamIndex])
                                continue;
                            // Skips particles that ParticleUpdate has never found in view, because
                            // their cached rectangles, colour and depth are not filled in yet.
                            if (!particle._cacheDataInitialized)
                                continue;
                            // In the reflection pass, only particles whose data asks for a
                            // reflection and that sit above height 0 are drawn.
                            if (flip)
                            {
                                if (!particle.Data.DrawReflection || particle.Position.Y <= 0)
                                    continue;
                            }
                            // Sprite-backed particles draw at the cached pixel position with a
                            // uniform scale. Plain texture particles use the cached destination
                            // rectangle instead.
                            if (particle.Sprite != null)
                            {
                                particle.Sprite.Draw(spriteBatch, particle._cacheScreenRect, 0f, particle._cacheColor, new Vector2(particle._cacheScale, particle._cacheScale), particle._effect, particle._cacheDepth);
                            }
                            else
                            {
                                RectTexture texture = particle.Data.Texture.Get(true);
                                if (flip)
                                {
                                    // XOR toggles the vertical-flip bit, so the reflection is
                                    // mirrored relative to however the particle itself is flipped.
                                    SpriteRenderer.Use.Draw(spriteBatch, texture.Texture, particle._cacheReflectionRect, texture.SrcRect, particle._cacheColor, particle._cacheAngle, particle.Data.Pivot, particle._effect ^ SpriteEffects.FlipVertically, particle._cacheDepth);
                                }
                                else
                                {
                                    SpriteRenderer.Use.Draw(spriteBatch, texture.Texture, particle._cacheDestRect, texture.SrcRect, particle._cacheColor, particle._cacheAngle, particle.Data.Pivot, particle._effect, particle._cacheDepth);
                                }
                            }
                        }
                        finally
                        {
                            Monitor.Exit(particle);

                        }
                    else
                        DebugTools.Fatal("Unable to acquire lock on 'particle' in ParticleManager.DrawParticles");
                }
            }
            finally
            {
                readLock.ExitReadLock();
            }
        }
        /// <summary>
        /// Advances every live emitter by deltat: visibility, burst timing, movement or following
        /// its parent, then emitting particles and checking lifetime. Emitters and systems created
        /// during this loop go through CreatePending, so they join the used list on the next
        /// update.
        /// </summary>
        void UpdateEmitters(float deltat)
        {
            Vector3 pos = default(Vector3);
            Vector3 emitPixelPosition;
            float angle, zAngle;
            ReaderWriterLockSlim readLock;
            List<ParticleEmitter> emitters;

            // Brings emitters created since the last frame into the used list before it is locked
            // and walked.
            _emitters.CopyPendingToUsedAndClear();
            readLock = _emitters.TryGetUsedAndReadLock(out emitters);
            try
            {
                foreach (ParticleEmitter emitter in emitters)
                {
                    // Emitters already marked for removal are not advanced and emit nothing more.
                    if (emitter.RemoveFlag)
                        continue;
                    // Recomputed every frame, so an emitter with DisableInFogOfWar turns back on
                    // when its position becomes visible again.
                    if (emitter.Data.DisableInFogOfWar)
                        emitter.Disabled = IsInFog(emitter, _cameras);
                    // Hides emitters on a cloaked, living Buildable from any local camera on a
                    // different team.
                    if (!emitter.Disabled && emitter.Parent != null)
                    {
                        foreach (Camera camera in World.Cameras)
                        {
                            Buildable b = emitter.Parent as Buildable;
                            if (b != null && b.Alive && b.IsPostureActive(PostureType.CLOAK) && camera.Faction != null && (camera.Faction.IsLocal) && b.Team != camera.Team)
                            {
                                emitter.Disabled = true;
                            }
                        }
                    }
    
                    float dt = (float)deltat;
                    // Continuous emitters do not age and, below, do not count emitted particles.
                    // So neither the lifetime check nor TotalParticles ever ends them.
                    if (!emitter.Continuous)
                        emitter._lifeTimer += dt;
                    emitter._timeTillEmit -= dt;

                    // Burst cycle. When the burst timer runs out, a pause (PauseTime plus a random
                    // share of PauseVariation) is drawn. The timer is then refilled with the burst
                    // length plus that pause, and emission is pushed back by the pause. For
                    // example, with BurstTime 1, pause 0.5 and no variation, the timer gains 1.5
                    // and nothing is emitted for the first 0.5 of that span.
                    if (emitter.Data.EmitBurstTime > 0f || emitter.Data.EmitBurstVariation > 0f)
                    {
                        emitter._burstTimer -= dt;
                        if (emitter._burstTimer <= 0f)
                        {
                            float pause = emitter.Data.EmitBurstPauseTime + ((float)_random.NextDouble() * emitter.Data.EmitBurstPauseVariation);
                            emitter._burstTimer += emitter.Data.EmitBurstTime + (((float)_random.NextDouble() * emitter.Data.EmitBurstVariation) + pause);
                            emitter._timeTillEmit += pause;
                        }
                    }
                    if (emitter.Parent != null)
                    {
                        // Attached emitters follow their parent's attach point plus their offset,
                        // and take its render angle as yaw, matching the placement CreateEmitter
                        // makes.
                        if (emitter.InheritPosition)
                        {
                            emitter.Position = emitter.Parent.ParticleAttachPoint.ToVector3() + emitter.Offset;
                            emitter.Yaw = (float)emitter.Parent.GetRenderAngle();
                        }
                        // A parent being removed ends the emitter and starts its OnRemoveSystem at
                        // the emitter's last position.
                        if (emitter.Parent.IsRemoving())
                        {
                            emitter.RemoveFlag = true;
                            if (emitter.Data.OnRemoveSystem != null)
                                CreateSystem(emitter.Data.OnRemoveSystem.Name, emitter.Position, 0, 0, Color.White, Vector3.Zero);
                        }
                    }
                    else
                    {
                        // Emitters without a parent move on their own. They are clamped to the
                        // terrain when falling onto it and are then treated as grounded for this
                        // frame.
                        bool onGround = false;
                        if (emitter.Data.CollideWithTerrain)
                        {
                            float elevation = World.GetElevation((int)emitter.Position.X, (int)emitter.Position.Z);
                            if (emitter.Position.Y <= elevation)
                            {
                                if (emitter.Velocity.Y <= 0)
                                {
                                    emitter.Velocity.Y = 0;
                                    emitter.Velocity *= 1 - (dt * emitter.Data.GroundFriction);
                                    onGround = true;
                                }
                                emitter.Position.Y = elevation;
                            }
                        }
                        // Grounded emitters may be destroyed on contact. Airborne ones instead
                        // feel gravity and air friction. Friction scales velocity by 1 - dt*f, so
                        // dt 0.016 and f 5 keep 92% of the speed.
                        if (onGround)
                        {
                            emitter.Velocity *= 1 - (dt * emitter.Data.GroundFriction);
                            if (emitter.Data.DestroyOnTerrainCollision)
                            {
                                emitter.RemoveFlag = true;
                                emitter.Velocity = Vector3.Zero;
                                if (emitter.Data.OnRemoveSystem != null)
                                    CreateSystem(emitter.Data.OnRemoveSystem.Name, emitter.Position, 0, 0, Color.White, Vector3.Zero);
                            }
                        }
                        else
                        {
                            if (emitter.Data.Gravity != 0)
                            {
                                emitter.Velocity.Y -= dt * emitter.Data.Gravity;
                            }
                            if (emitter.Data.AirFriction > 0)
                            {
                                emitter.Velocity *= 1 - (dt * emitter.Data.AirFriction);
                            }
                        }
                        // Simple Euler step using the velocity after this frame's forces.
                        emitter.Position += emitter.Velocity * dt;
                    }
                    // Emits as many particles as time owed. Each emission adds _emitRate back, so
                    // a long frame catches up. For example, with rate 0.1 and a timer of -0.25,
                    // three particles are emitted and the timer ends at 0.05. A TotalParticles of
                    // zero or less means no cap.
                    while (emitter._timeTillEmit <= 0f && (emitter._particlesEmitted < emitter.Data.TotalParticles || emitter.Data.TotalParticles <= 0))
                    {
                        emitter._timeTillEmit += emitter._emitRate;
                        if (!emitter.Continuous)
                            emitter._particlesEmitted++;
                        // A disabled emitter still spends the time and the count, so particles
                        // skipped while disabled are dropped, not delayed.
                        if (emitter.Disabled)
                            continue;

                        // Starting velocity before the emit direction is added: the weather wind
                        // scaled by EmitWindEffect, plus the parent's velocity when
                        // InheritVelocity is set.
                        Vector3 extraVelocity = Vector3.Zero;
                        if (emitter.Data.EmitWindEffect != 0)
                            extraVelocity += ((FInt)emitter.Data.EmitWindEffect * World.Weather.Wind).ToVector3();
                        if (emitter.Parent != null && emitter.Data.InheritVelocity)
                            extraVelocity += emitter.Parent.Velocity.ToVector3();

                        // A uniform random angle within EmitAngle ± EmitAngleRange degrees,
                        // converted to radians and added to the emitter's yaw. For example, 90 ±
                        // 10 gives 80 to 100 degrees, about 1.396 to 1.745 radians before yaw.
                        // zAngle does the same for the vertical spread and pitch.
                        angle = (float)(_random.NextDouble() * (emitter.Data.EmitAngleRange * 2) - emitter.Data.EmitAngleRange + emitter.Data.EmitAngle) * TwoPiOver360 + emitter.Yaw;
                        zAngle = (float)(_random.NextDouble() * (emitter.Data.EmitVerticalAngleRange * 2) - emitter.Data.EmitVerticalAngleRange + emitter.Data.EmitVerticalAngle) * TwoPiOver360 + emitter.Pitch;
                        float emitSpeed = emitter.Data.EmitSpeed;
                        if (emitter.Data.EmitSpeedVariation > 0)
                        {
                            emitSpeed += emitter.Data.EmitSpeedVariation * (float)_random.NextDouble();
                        }
                        // Builds a unit direction from the two angles, with horizontal parts on X
                        // and Z and sin(zAngle) on Y. With both angles 0 it points along +X at
                        // emitSpeed. A speed of zero or less adds nothing.
                        if (emitSpeed > 0)
                        {
                            double cosZ = Math.Cos(zAngle);
                            extraVelocity += new Vector3((float)(Math.Cos(angle) * cosZ), (float)Math.Sin(zAngle), (float)(Math.Sin(angle) * cosZ)) * emitSpeed;
                        }


                        Particle particle;

                        // Screen particles spawn somewhere in view, not at the emitter. The
                        // emitter's Y is then used as a height above the ground at that spot.
                        if (emitter.Data.ScreenParticle)
                        {
                            // With a single view, a random pixel in it is mapped back into the
                            // world. The elevation falls back to 0 when that point lies outside
                            // the world.
                            if (_screenWorldRects.Count == 1)
                            {
                                Rectangle rect = _screenWorldRects[0];
                                Point2 p = new Point2(rect.X + (int)(_random.NextDouble() * rect.Width), rect.Y + (int)(_random.NextDouble() * rect.Height));
                                pos = World.ScreenPixelToWorldSpaceVec3(p);
                                float elevation = 0f;
                                if (World.IsInWorld(new Point2((int)pos.X, (int)pos.Z)))
                                {
                                    elevation = World.GetElevation((int)pos.X, (int)pos.Z);
                                }
                                pos.Y = elevation;
                                pos.Y += emitter.Position.Y;
                            }
                            else
                            {
                                // With several views, random world points at least one unit inside
                                // the edges are tried up to 5 times until one lands in some screen
                                // rectangle. If none does, the fifth point is used anyway.
                                int attempts = 0;
                                do
                                {
                                    pos.X = (float)((_random.NextDouble() * (World.Dimensions.X - 2)) + 1);
                                    pos.Z = (float)((_random.NextDouble() * (World.Dimensions.Z - 2)) + 1);
                                    pos.Y = World.GetElevation((int)pos.X, (int)pos.Z);
                                    emitPixelPosition = World.GetWorldPixelPosition(pos);
                                    attempts++;
                                } while (!_screenWorldRects.Any(r => r.Contains((int)emitPixelPosition.X, (int)emitPixelPosition.Z)) && attempts < 5);
                                pos.Y += emitter.Position.Y;
                                // The offset built here always has length exactly _emitRange
                                // (cos²·cos² + sin² + sin²·cos² = 1), so particles land on a
                                // sphere around the chosen point.
                                if (emitter._emitRange > 0)
                                {
                                    float zangle = (float)(_random.NextDouble() * Math.PI * 2);
                                    float angle2 = (float)(_random.NextDouble() * Math.PI * 2);
                                    pos += new Vector3((float)(Math.Cos(zangle) * Math.Cos(angle2)), (float)Math.Sin(angle2), (float)(Math.Sin(zangle) * Math.Cos(angle2))) * emitter._emitRange;
                                }
                            }
                        }
                        else
                        {
                            // Ordinary emitters spawn at their own position, pushed out to
                            // _emitRange in a random direction in the same way as above.
                            pos = emitter.Position;
                            if (emitter._emitRange > 0)
                            {
                                float zangle = (float)(_random.NextDouble() * Math.PI * 2);
                                float angle2 = (float)(_random.NextDouble() * Math.PI * 2);
                                pos += new Vector3((float)(Math.Cos(zangle) * Math.Cos(angle2)), (float)Math.Sin(angle2), (float)(Math.Sin(zangle) * Math.Cos(angle2))) * emitter._emitRange;
                            }
                            // Snaps to the tile the point lies in, then picks a random spot inside
                            // it. For example, an X of 12.7 becomes a value between 12 and 13.
                            if (emitter.Data.EmitInTile)
                            {
                                pos.X = (int)pos.X;
                                pos.Z = (int)pos.Z;
                                pos.X += (float)_random.NextDouble();
                                pos.Z += (float)_random.NextDouble();
                            }
                        }
                        // The new particle goes into the pending list of its render type's pool.
                        // ParticleUpdate brings it in later in this same update.
                        particle = CreateParticle(emitter.Data.Particle.RenderType);
                        particle.Init(World, emitter.Data.Particle, pos, extraVelocity, emitter.TintMultiply);
                    }
                    // A negative lifetime means the emitter lives until removed. Otherwise it
                    // ends, and spawns its OnRemoveSystem, once the accumulated time reaches the
                    // limit.
                    if (emitter._lifetime >= 0f && emitter._lifeTimer >= emitter._lifetime)
                    {
                        emitter.RemoveFlag = true;
                        if (emitter.Data.OnRemoveSystem != null)
                            CreateSystem(emitter.Data.OnRemoveSystem.Name, emitter.Position, 0, 0, Color.White, Vector3.Zero);
                    }
                }
            }
            finally
            {
                readLock.ExitReadLock();
            }
        }
        /// <summary>
        /// Takes a particle from the pending side of the pool for its render type. The caller must
        /// Init it.
        /// </summary>
        Particle CreateParticle(ParticleData.ParticleRenderType renderType)
        {

            Particle particle = _particles[(int)renderType].CreatePending();
            return particle;
        }

        /// <summary>
        /// Simulates each render type's pool in turn. It ages, moves and collides every used
        /// particle, then refreshes its cached screen rectangle, scale, per-team culling, colour,
        /// angle and depth for the draw methods.
        /// </summary>
        void ParticleUpdate(FInt deltat)
        {
            float dt = (float)deltat;
            // Snapshot of the team keys, so every particle in this pass is culled against the same
            // set of teams.
            List<int> teams = _teamScreenRects.Keys.ToList();
            for(int i = 0; i < (int)ParticleData.ParticleRenderType.NUM_PARTICLE_RENDER_TYPES;i++)
            {
                PooledResource<Particle> particles = _particles[i];
                // Brings in particles emitted by UpdateEmitters this frame so they are simulated
                // and cached before they are first drawn.
                particles.CopyPendingToUsedAndClear();
                List<Particle> usedPart;
                ReaderWriterLockSlim readLock = particles.TryGetUsedAndReadLock(out usedPart);
                try
                {
                    foreach (Particle particle in usedPart)
                    {
                        if (Monitor.TryEnter(particle, GameWrapper.LockTimeout))
                            try
                            {
                                // When a particle's age reaches its total lifetime, it dies and
                                // skips the rest of the update.
                                particle._lifeTimer += dt;
                                if (particle._lifeTimer >= particle._lifeTimeTotal)
                                {
                                    ParticleDie(particle);
                                    continue;
                                }

                                // A grounded particle only slows down. It gets no gravity or wind
                                // and stays grounded, because nothing in this method clears
                                // _onGround.
                                if (particle._onGround)
                                {
                                    particle.Velocity *= 1 - (dt * particle.Data.GroundFriction);
                                }
                                else
                                {
                                    if (particle._gravity != 0)
                                    {
                                        particle.Velocity.Y -= dt * particle._gravity;
                                    }
                                    if (particle.Data.Wind != 0)
                                    {
                                        // Wind pulls the velocity toward the wind vector at rate
                                        // _windFriction. For example, with v 0, wind 10, rate 2
                                        // and dt 0.1, v becomes 2. Plain Friction applies only
                                        // when Wind is zero.
                                        particle.Velocity += (particle._world.Weather.Wind.ToVector3() - particle.Velocity) * particle._windFriction * dt;
                                    }
                                    else if (particle.Data.Friction > 0)
                                    {
                                        particle.Velocity *= 1 - (dt * particle.Data.Friction);
                                    }
                                }
                                particle.Position += particle.Velocity * dt;
                                if (particle.Data.CollideWithTerrain)
                                {
                                    // Outside the world the ground counts as height 0.
                                    int elevation = 0;
                                    if (World.IsInWorld(new Point2((int)particle.Position.X, (int)particle.Position.Z)))
                                    {
                                        elevation = particle._world.GetElevation((int)particle.Position.X, (int)particle.Position.Z);
                                    }
                                    if (particle.Position.Y <= elevation)
                                    {
                                        particle.Position.Y = elevation;
                                        if (particle.Velocity.Y <= 0)
                                        {
                                            particle.Velocity *= 1 - (dt * particle.Data.GroundFriction);
                                            // Bounce reflects and scales the vertical speed: -4
                                            // with Bounce 0.5 becomes 2. Without bounce, the
                                            // particle stops vertically and stays grounded.
                                            if (particle.Data.Bounce > 0)
                                            {
                                                particle.Velocity.Y = -particle.Data.Bounce * particle.Velocity.Y;
                                            }
                                            else
                                            {
                                                particle.Velocity.Y = 0;
                                                particle._onGround = true;
                                            }
                                        }
                                        // Dies on any contact at or below the terrain, whether it
                                        // was falling or not.
                                        if (particle.Data.DieOnGround)
                                        {
                                            ParticleDie(particle);
                                            continue;
                                        }
                                    }
                                }
                                KeyList.Key key1;
                                KeyList.Key key2;
                                if (particle.Sprite != null)
                                    particle.Sprite.Update((FInt)dt);
                                // Pixel position for this frame. Its X and Z serve as the screen x
                                // and y of the rectangles below.
                                particle._cacheScreenRect = particle._world.GetWorldPixelPosition(particle.Position);
                                // Finds the two keyframes around the particle's age. Scale and
                                // colour are interpolated between them, and scale is then
                                // multiplied by the particle's own scale.
                                particle.Data.Keys.Get(particle._lifeTimer, particle._lifeTimeTotal, out key1, out key2);
                                particle._cacheScale = KeyList.GetScale(particle._lifeTimer, particle._lifeTimeTotal, key1, key2);
                                particle._cacheScale *= particle._scale;
                                if (particle.Sprite == null)
                                {
                                    RectTexture ret = particle.Data.Texture.Get(true);
                                    Texture2D texture = ret.Texture;
                                    // Size is the source rectangle scaled and truncated. For
                                    // example, 32×16 at scale 1.5 gives 48×24.
                                    particle._cacheSize = new Point((int)(ret.SrcRect.Width * particle._cacheScale), (int)(ret.SrcRect.Height * particle._cacheScale));
                                    particle._cacheDestRect = new Rectangle((int)particle._cacheScreenRect.X, (int)particle._cacheScreenRect.Z, particle._cacheSize.X, particle._cacheSize.Y);
                                    // The reflection sits below the particle by its own height
                                    // plus 12 pixels per unit of height. For example, at Y 2 with
                                    // a destination top of 100 and height 24, the reflection's top
                                    // is 148.
                                    int reflectionOffset = (int)(particle.Position.Y * 2 * 6);
                                    particle._cacheReflectionRect = new Rectangle(particle._cacheDestRect.X, particle._cacheDestRect.Y + particle._cacheSize.Y + reflectionOffset, particle._cacheSize.X, particle._cacheSize.Y);
                                }

                                // Each team starts culled. A team shows the particle only if the
                                // particle's tile is visible to it (unless DrawNonVisible is set)
                                // and its destination rectangle, or its reflection when one is
                                // drawn, meets one of that team's screen rectangles.
                                bool inView = false;
                                foreach (int teamIndex in teams)
                                {
                                    particle._culled[teamIndex+1] = true;
                                    if (!particle.Data.DrawNonVisible)
                                    {
                                        Point2 pt = new Point2((int)particle.Position.X, (int)particle.Position.Z);
                                        if (!particle._world.IsInWorld(pt) || !particle._world.GetVisible(teamIndex, pt))
                                            continue;
                                    }
                                    foreach (Rectangle bound in _teamScreenRects[teamIndex])
                                    {
                                        if (bound.Intersects(particle._cacheDestRect) || (particle.Data.DrawReflection && bound.Intersects(particle._cacheReflectionRect)))
                                        {
                                            particle._culled[teamIndex+1] = false;
                                            inView = true;
                                            break;
                                        }
                                    }
                                }
                                // A particle no team can see keeps its old colour, angle and
                                // depth. Draw skips it anyway, since every team slot is culled.
                                if (!inView)
                                {
                                    continue;
                                }

                                particle._cacheDataInitialized = true;
                                if (particle.Data.AlignToForwardMovement)
                                {
                                    // Points the particle along its velocity as it appears on
                                    // screen: the horizontal axis is X - Z, and the vertical axis
                                    // mixes the ground parts with the height. For example, a
                                    // velocity of (1,0,0) gives atan2(2/3, 1), about 0.588
                                    // radians.
                                    particle._cacheAngle = (float)Math.Atan2((-particle.Velocity.Y + ((particle.Velocity.X + particle.Velocity.Z) * 2)) / 3d, particle.Velocity.X - particle.Velocity.Z);
                                }
                                particle._cacheColor = KeyList.GetColor(particle._lifeTimer, particle._lifeTimeTotal, key1, key2);
                                // Each channel is the product of two bytes divided by 255², giving
                                // the 0 to 1 float that Color expects. For example, 255 × 128 /
                                // 65025 ≈ 0.502.
                                if (particle._tintMultiply != null)
                                    particle._cacheColor = new Color(particle._cacheColor.R * particle._tintMultiply.Value.R / 65025f, particle._cacheColor.G * particle._tintMultiply.Value.G / 65025f, particle._cacheColor.B * particle._tintMultiply.Value.B / 65025f, particle._cacheColor.A * particle._tintMultiply.Value.A / 65025f);
                                particle._cacheDepth = particle._world.GetWorldDepth(new FPoint(particle.Position));
                            }
                            finally
                            {
                                Monitor.Exit(particle);
                            }
                        else
                            DebugTools.Fatal("Couldn't acquire lock on particle. ParticleManager.ParticleUpdate");
                    }
                }
                finally
                {
                    readLock.ExitReadLock();
                }
            }
        }

        /// <summary>
        /// Marks the particle for removal and, if its data names a death effect, starts that system
        /// at the particle's position with the particle's tint and no parent.
        /// </summary>
        void ParticleDie(Particle particle)
        {
            particle.RemoveFlag = true;
            if (particle.Data.ParticleOnDeath != null)
                particle._world.Particles.CreateSystem(particle.Data.ParticleOnDeath.Data, particle.Position, 0, 0, particle._tintMultiply, Vector3.Zero, null);
        }
        /// <summary>
        /// Looks up the system data by name in the active data set. If no data is found, the other
        /// overload returns an empty list.
        /// </summary>
        public List<ParticleEmitter> CreateSystem(string dataName, Vector3 pos, float yaw, float pitch, Color? tintMultiply, Vector3 offset, DrawableEntity parent = null, bool inheritPosition = true, bool continuous = false)
        {
            ParticleSystemData d = DataSet.Active.GetData<ParticleSystemData>(dataName);
            return CreateSystem(d, pos, yaw, pitch, tintMultiply, offset, parent, inheritPosition, continuous);
        }
        /// <summary>
        /// Creates one emitter per emitter entry in the system data and returns those actually
        /// created, which may be fewer or none.
        /// </summary>
        public List<ParticleEmitter> CreateSystem(ParticleSystemData data, Vector3 pos, float yaw, float pitch, Color? tintMultiply, Vector3 offset, DrawableEntity parent = null, bool inheritPosition = true, bool continuous = false)
        {
            List<ParticleEmitter> particleEmitters = new List<ParticleEmitter>();
            if (data == null)
                return particleEmitters;
            TerrainData terrainData = null;
            foreach (ParticleEmitterData emitterData in data.Emitters)
            {
                // Emitters with a particle class other than None spawn only on terrain of the matching
                // particle class. The terrain is looked up once, lazily, for the whole system.
                if (data != null && emitterData.ParticleClass != TerrainData.ParticleClasses.None)
                {
                    if (terrainData == null)
                        terrainData = World.GetTerrainData((int)pos.X, (int)pos.Z);
                    if (terrainData == null || terrainData.ParticleClass != emitterData.ParticleClass)
                        continue;
                }
                // Faction tint is passed on only to emitters whose data asks for it. A null result
                // (see CreateEmitter) is left out of the list.
                ParticleEmitter emitter = CreateEmitter(emitterData, pos, yaw, pitch, emitterData.UseFactionColor ? tintMultiply : null, parent, inheritPosition, continuous, offset);
                if (emitter != null)
                    particleEmitters.Add(emitter);
            }
            return particleEmitters;
        }

        /// <summary>
        /// Returns null for missing data or when the parent hides the effect. Otherwise it sets up
        /// a pending emitter that UpdateEmitters picks up on its next pass.
        /// </summary>
        ParticleEmitter CreateEmitter(ParticleEmitterData data, Vector3 pos, float yaw, float pitch, Color? tintMultiply, DrawableEntity parent, bool inheritPosition, bool continuous, Vector3 offset)
        {
            if (data == null)
                return null;
            ParticleEmitter pm;

            if (parent != null && parent is Buildable)
            {
                Buildable b = parent as Buildable;
                // A living, cloaked Buildable whose visibility team is not local gets no emitter
                // at all.
                if (!b.World.IsTeamLocal(b.VisibilityTeam) && b.Alive && b.IsPostureActive(PostureType.CLOAK))
                {
                    return null;
                }
            }

            pm = _emitters.CreatePending();
            pm.Init(this, data);
            pm.Position = pos;
            pm.Yaw = yaw;
            pm.Pitch = pitch;
            pm.Parent = parent;
            pm.TintMultiply = tintMultiply;
            pm.InheritPosition = inheritPosition;
            pm.Continuous = continuous;
            pm.Disabled = false;
            pm.Offset = offset;
            // Without a parent, or without inheritance, the offset is added once to the given
            // position. An inheriting emitter ignores pos and starts at the parent's attach point
            // plus offset, as UpdateEmitters keeps it each frame.
            if (parent == null || !inheritPosition)
                pm.Position += offset;
            else
            {
                pm.Position = parent.ParticleAttachPoint.ToVector3() + pm.Offset;
                pm.Yaw = (float)parent.GetRenderAngle();
            }
            return pm;
        }
        /// <summary>
        /// Removal is deferred: these methods only set RemoveFlag, which UpdateEmitters honours by
        /// skipping the emitter.
        /// </summary>
        public void RemoveEmitters(Func<ParticleEmitter, bool> shouldRemove)
        {
            _emitters.ForEach_ReadOnly(e => { if (shouldRemove(e)) e.RemoveFlag = true; });
        }
        public void RemoveEmitters(List<ParticleEmitter> ps)
        {
            foreach (ParticleEmitter p in ps)
                p.RemoveFlag = true;
        }
        public void RemoveEmitter(ParticleEmitter p)
        {
            p.RemoveFlag = true;
        }
        /// <summary>
        /// Asks each emitter to reload its data, through the pool's modifying iteration.
        /// </summary>
        public void ReloadData()
        {
            _emitters.ForEach_Modify(e => e.ReloadData());
        }
        /// <summary>
        /// Empties all particle pools and the emitter pool at once, with no death or removal
        /// effects.
        /// </summary>
        public void Clear()
        {
            foreach (PooledResource<Particle> ps in _particles)
                ps.Clear();
            _emitters.Clear();
        }
        #region Generics

        /// <summary>
        /// A point outside the world counts as fogged. Otherwise the emitter is out of fog as soon
        /// as any active camera's team can see its tile.
        /// </summary>
        bool IsInFog(ParticleEmitter p, List<Camera> cameras)
        {
            Point2 pt = new Point2((int)p.Position.X, (int)p.Position.Z);
            if (!World.IsInWorld(pt))
                return true;
            foreach (Camera c in World.Cameras)
            {
                if (c != null && c.Active && c.World.GetVisible(c.Team, pt))
                    return false;
            }
            return true;
        }
        #endregion
    }
}
