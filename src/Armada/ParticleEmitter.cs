/*
 * Holds a pooled particle emitter. Init takes the manager and emitter data, picks a random launch
 * direction around Yaw and Pitch, and scales it by a random speed. It also draws a random
 * lifetime, emission interval and emit range, and resets the timers and counters. Yaw and Pitch
 * should therefore be set before Init. ReloadData fetches fresh data by name from the active data
 * set and runs Init again. Draw queues the optional sprite at the emitter's pixel position.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using ArmadaData;
using Armada.Graphics;

namespace Armada
{
	public class ParticleEmitter : PooledResourceItem
	{
        #region Variables

        /// <summary>
        /// One generator shared by all emitters.
        /// </summary>
        private static Random _random = new Random();
        public bool InheritPosition = true;

        public DrawableEntity Parent;

        public ParticleEmitterData Data;

        public Vector3 Position;
        public Vector3 Velocity;
        public Vector3 Offset;
        public float Yaw;
        public float Pitch;
        public Color? TintMultiply;

        public AnimatedSprite Sprite;
        public bool Disabled;
        public bool Continuous;

        private ParticleManager _particleManager;

        public float _lifeTimer;
        public float _lifetime;
        public float _timeTillEmit;
        public int _particlesEmitted;

        public float _emitRate;        // used for emit rate
        public float _emitRange;

        public float _burstTimer;

        #endregion
        #region Private Methods

        /// <summary>
        /// Init stores the manager that ReloadData and Draw use later, so it must run before either
        /// of them.
        /// </summary>
        public void Init(ParticleManager m, ParticleEmitterData data)
        {
            Data = data;
            _particleManager = m;

            _lifeTimer = 0;
            _timeTillEmit = 0;
            _particlesEmitted = 0;

            _burstTimer = 0;

            Sprite = null;

            // Set Emit Direction
            float angle = (float)(_random.NextDouble() * (Data.AngleRange * 2.0f) - Data.AngleRange) * MathHelper.ToRadians(1.0f) + Yaw;
            
            // The vertical offset is ±VerticalAngleRange degrees around VerticalAngle, converted
            // to radians and added to Pitch; for example, a range of 10 around 45 gives 35 to 55
            // degrees. The horizontal angle above is built the same way around Yaw.
            float verticalAngle = (float)(_random.NextDouble() * (Data.VerticalAngleRange * 2.0f) - Data.VerticalAngleRange + Data.VerticalAngle) * MathHelper.ToRadians(1.0f) + Pitch;            
            
            Velocity = Vector3.Zero;
            double cospitch = Math.Cos(verticalAngle);
            // This is a unit direction with Y up: X = cos(yaw)·cos(pitch), Y = sin(pitch), Z =
            // sin(yaw)·cos(pitch). Yaw 0 with pitch 0 gives (1, 0, 0).
            Velocity = new Vector3((float)(Math.Cos(angle) * (cospitch)), (float)(Math.Sin(verticalAngle)), (float)(Math.Sin(angle) * cospitch));
            // The speed falls in [Speed, Speed + SpeedVariation).
            Velocity *= Data.Speed + Data.SpeedVariation * (float)_random.NextDouble();

            _lifetime = (float)(Data.Lifetime + _random.NextDouble() * Data.LifetimeVariation);            

            // _emitRate holds seconds between emissions, not a rate. With no EmitRate,
            // TotalParticles are spread over the lifetime: a lifetime of 2 with 10 particles gives
            // 0.2.
            if (Data.EmitRate <= 0.0f)
            {
                _emitRate = _lifetime / Data.TotalParticles;
                
            }
            else
            {
                // Otherwise the interval is the reciprocal of the randomized rate; a rate of 20
                // gives 0.05 seconds.
                _emitRate = 1.0f / (Data.EmitRate + (float)_random.NextDouble() * Data.EmitRateVariation);
            }

            _emitRange = Data.EmitRange + (float)_random.NextDouble() * Data.EmitRangeVariation;
        }

        public override void Remove()
        {
            if (Sprite != null)
                Sprite.RemoveFlag = true;
        }

        /// <summary>
        /// Only the life timer restarts; the emission count, emit timer and burst timer keep their
        /// values.
        /// </summary>
        public void ResetTime()
        {
            _lifeTimer = 0;
        }

        // Reload the particles to get any changes
        public void ReloadData()
        {
            // Running Init again re-randomizes direction, lifetime and interval, and also resets
            // all timers and counters.
            ParticleEmitterData data = DataSet.Active.GetAllData()[Data.GetName()] as ParticleEmitterData;
            Init(_particleManager, data);
        }

        public override void Draw(int spriteBatch, Team cameraTeam, bool flip, List<Rectangle> screenRects, Dictionary<int, List<Rectangle>> teamScreenRects)
        {
            base.Draw(spriteBatch, cameraTeam, flip, screenRects, teamScreenRects);

            if (Sprite != null)
            {
                Vector3 screenPosition = _particleManager.World.GetWorldPixelPosition(Position);

                // Screen X and Z form the 2D position, and the sprite is drawn at its unscaled
                // frame size.
                Rectangle destRect = new Rectangle((int)screenPosition.X, (int)screenPosition.Z, Sprite.SpriteData.FrameWidth, Sprite.SpriteData.FrameHeight);

                // The camera index falls back to 0 without a team. The sort depth is screen Y
                // times 6, minus the frame height, plus the pivot's Y.
                EntitySpriteBatcher.Use.QueueSprite(
                        EntitySpriteBatcher.SpriteType.Simple,
                        cameraTeam == null ? 0 : cameraTeam.CameraIndex,
                        Sprite.SpriteData.Texture,
                        new DataTexture(),
                        destRect,
                        Sprite.SpriteData.GetFrameRect(0),
                        Color.White,
                        Color.White,
                        0,
                        Sprite.SpriteData.Pivot.ToVector(),
                        SpriteEffects.None,
                        Sprite.SpriteData.DrawElevation,
                        (int)((screenPosition.Y * 6) - Sprite.SpriteData.FrameHeight + Sprite.SpriteData.Pivot.ToVector().Y),
                        0,        // outline width
                        true,        // disable culling since position might change in a max of one frame
                        null,    // stencils
                        false
                        );
            }
        }

        #endregion

	}

}
