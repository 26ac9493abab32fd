// Stand-in for the Glide tweening library: easing curves (see Tweener.cs). Each maps progress
// 0..1 to eased progress, 0 at the start and 1 at the end.
using System;

namespace Glide
{
    public static class Ease
    {
        public static float QuadIn(float t)
        {
            return t * t;
        }

        public static float QuadOut(float t)
        {
            return 1f - (1f - t) * (1f - t);
        }

        public static float CubeIn(float t)
        {
            return t * t * t;
        }

        public static float CubeOut(float t)
        {
            float u = 1f - t;
            return 1f - u * u * u;
        }

        public static float ExpoOut(float t)
        {
            return t >= 1f ? 1f : 1f - (float)Math.Pow(2, -10 * t);
        }

        /// <summary>
        /// Falls to 1 and bounces three times, each bounce lower.
        /// </summary>
        public static float BounceOut(float t)
        {
            const float n = 7.5625f;
            const float d = 2.75f;
            if (t < 1f / d)
                return n * t * t;
            if (t < 2f / d)
                return n * (t -= 1.5f / d) * t + 0.75f;
            if (t < 2.5f / d)
                return n * (t -= 2.25f / d) * t + 0.9375f;
            return n * (t -= 2.625f / d) * t + 0.984375f;
        }
    }
}
