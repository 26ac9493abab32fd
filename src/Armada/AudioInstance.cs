using Microsoft.Xna.Framework;

namespace Armada
{
    /// <summary>
    /// A playing sound that AudioManager hands out from its pool: the FMOD emitter, the entity it
    /// follows or a fixed position, its priority and how visibility affects it. It returns to the
    /// pool once its emitter has finished.
    /// </summary>
    public class AudioInstance : PooledResourceItem
    {
        public FMODUnity.StudioEventEmitter Emitter;
        public DrawableEntity Entity;
        public int Priority;
        public bool UsePosition;
        public Vector3 Position;
        public AudioManager.VisibilityAdjustment VisibilityBehavior;

        /// <summary>
        /// Flags the instance for removal once its sound has finished, and keeps the "visible"
        /// parameter of a sound with Volume behaviour in step with its entity's visibility.
        /// </summary>
        public override void Update(ArmadaData.FInt dt)
        {
            if (Emitter == null || Emitter.HasFinished())
            {
                RemoveFlag = true;
                return;
            }
            if (Entity != null && VisibilityBehavior == AudioManager.VisibilityAdjustment.Volume)
            {
                AudioManager.Use.AdjustVolumeForVisibility(Emitter, Entity.GridPosition);
            }
        }

        /// <summary>
        /// Stops the sound; the pool then keeps the instance for reuse.
        /// </summary>
        public override void Remove()
        {
            if (Emitter != null)
            {
                Emitter.Stop();
            }
            Entity = null;
        }
    }
}
