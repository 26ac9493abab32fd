namespace Armada.Utils
{
    public static class Bitwise
    {
        /// <summary>
        /// True when value has no bit set outside mask, e.g. a build response made only of allowed
        /// flags.
        /// </summary>
        public static bool HasOnly(this int value, Army.BuildResponse mask)
        {
            return (value & ~(int)mask) == 0;
        }
    }
}
