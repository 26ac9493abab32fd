/*
 * Defines one emitter in a particle system. It sets the emission rate, speed, burst timing, angles
 * and range, the physics of emitted particles, and the ParticleData it spawns. LoadContent loads
 * the optional sprite under the emitter's own name and the particle under that name plus
 * "_particle". The owning ParticleSystemData sets ParentData after this load returns.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using System.Xml.Serialization;

namespace ArmadaData
{
    public class ParticleEmitterData : BaseData
    {
        /// <summary>
        /// This back-reference to the owning system is null until ParticleSystemData.LoadContent
        /// has loaded this emitter.
        /// </summary>
        public ParticleSystemData ParentData;
        public ParticleData Particle;
        public int TotalParticles;
        public bool DisableInFogOfWar = true;
        public bool ScreenParticle;
        public float EmitRate;
        public float EmitRateVariation;
        public float EmitSpeed;
        public float EmitSpeedVariation;
        public float EmitBurstTime;
        public float EmitBurstVariation;
        public float EmitBurstPauseTime;
        public float EmitBurstPauseVariation;
        public float EmitVerticalAngle;
        public float EmitVerticalAngleRange;
        public float EmitRange;
        public float EmitRangeVariation;
        public float EmitAngle;
        public float EmitAngleRange = 360f;
        public float EmitWindEffect;
        public float Lifetime;
        public float LifetimeVariation;
        public TerrainData.ParticleClasses ParticleClass;
        public float Speed;
        public float SpeedVariation;
        public float VerticalAngle;
        public float VerticalAngleRange;
        public float AngleRange = 360f;
        public float AirFriction;
        public float GroundFriction;
        public float Gravity;
        public bool CollideWithTerrain;
        public bool DestroyOnTerrainCollision;
        public bool InheritVelocity = true;
        public SpriteData Sprite;
        public DataReference<ParticleSystemData> OnRemoveSystem;
        public bool EmitInTile;
        public bool UseFactionColor;

        public static ParticleEmitterData GetData(string dataName)
        {
            return DataSet.Active.GetData<ParticleEmitterData>(dataName);
        }

        public override void LoadContent(ContentManager content, GraphicsDevice graphicsDevice, string name, DataSet set)
        {
            base.LoadContent(content, graphicsDevice, name, set);

            // The sprite is loaded under the emitter's name unchanged, while the particle gets the
            // "_particle" suffix, so the two content names never match.
            if(Sprite != null)
                Sprite.LoadContent(content, graphicsDevice, name, set);

            // Particle is not null-checked the way Sprite is, so every emitter must define a
            // particle before loading.
            Particle.LoadContent(content, graphicsDevice, name + "_particle", set);
        }
    }
}
