namespace Armada.Graphics
{
    /// <summary>
    /// The values of one bloom look; the world's weather supplies them (see
    /// WorldRenderer.UpdateBloom).
    /// </summary>
    public class BloomSettings
    {
        public readonly string Name;
        /// <summary>
        /// Brightness (0 to 1) a pixel needs before it blooms.
        /// </summary>
        public readonly float BloomThreshold;
        /// <summary>
        /// The blur's amount; the bloom blur's sigma is its radius divided by this.
        /// </summary>
        public readonly float BlurAmount;
        public readonly float BloomIntensity;
        public readonly float BaseIntensity;
        public readonly float BloomSaturation;
        public readonly float BaseSaturation;

        public BloomSettings(string name, float bloomThreshold, float blurAmount, float bloomIntensity, float baseIntensity, float bloomSaturation, float baseSaturation)
        {
            Name = name;
            BloomThreshold = bloomThreshold;
            BlurAmount = blurAmount;
            BloomIntensity = bloomIntensity;
            BaseIntensity = baseIntensity;
            BloomSaturation = bloomSaturation;
            BaseSaturation = baseSaturation;
        }
    }
}
