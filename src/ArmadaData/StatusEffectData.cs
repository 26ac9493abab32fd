/*
 * Defines a status effect: its icon and how long the icon takes to fade in, a particle system
 * reference, and flags for stacking and for dividing time by target cost. LoadContent only runs
 * the base loading, so Icon is not loaded here. LoadPostContent is empty, so the base post-load
 * step is skipped.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace ArmadaData
{
    public class StatusEffectData : BaseData
    {
        public DataTexture Icon;
        public float IconFadeInTime = 0.4f;
        public DataReference<ParticleSystemData> Particles;
        public bool CanStack;
        public bool DivideTimeByTargetCost;

        public static StatusEffectData GetData(string dataName)
        {
            return DataSet.Active.GetData<StatusEffectData>(dataName);
        }

        public override void LoadContent(ContentManager content, GraphicsDevice graphicsDevice, string name, DataSet set)
        {
            base.LoadContent(content, graphicsDevice, name, set);
        }

        public override void LoadPostContent(ContentManager content)
        {
        }
    }
}
