using System.Runtime.InteropServices;
using ArmadaData;

namespace Armada
{
    /// <summary>
    /// The commander's thrust as it travels inside Input: the raw fixed-point X and Z values in two
    /// shorts, so it stays blittable and small. Thrust is at most one unit long, well inside the
    /// range a short holds.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct ShortVector2
    {
        public short X;
        public short Z;

        public static readonly ShortVector2 Zero = new ShortVector2();

        public ShortVector2(FPoint vector)
        {
            X = Pack(vector.X);
            Z = Pack(vector.Z);
        }

        private static short Pack(FInt value)
        {
            long raw = value.RawValue;
            if (raw > short.MaxValue)
            {
                return short.MaxValue;
            }
            if (raw < short.MinValue)
            {
                return short.MinValue;
            }
            return (short)raw;
        }

        public FPoint ToVector()
        {
            return new FPoint(FInt.Create((long)X), FIntConst.Zero, FInt.Create((long)Z));
        }

        public bool Equals(ShortVector2 other)
        {
            return X == other.X && Z == other.Z;
        }
    }
}
