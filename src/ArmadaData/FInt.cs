using System;
using System.Globalization;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace ArmadaData
{
    /// <summary>
    /// Deterministic fixed-point number the simulation runs on. The raw value is a long with 12
    /// fractional bits, so One is 4096 raw. All arithmetic is integer-only, so every machine in a
    /// lockstep game computes the same raw values, and GetHashCode depends on the raw value alone.
    /// In XML it is written as a single decimal text value.
    /// </summary>
    public struct FInt : IXmlSerializable, IComparable, IComparable<FInt>, IEquatable<FInt>
    {
        public const int SHIFT_AMOUNT = 12;
        private const long ONE_RAW = 1L << SHIFT_AMOUNT;

        public static readonly FInt Zero = FromRaw(0);
        public static readonly FInt One = FromRaw(ONE_RAW);

        /// <summary>
        /// sin(d degrees) * 4096 for d = 0..90, the lookup table behind Sin and Cos.
        /// </summary>
        private static readonly int[] SinTable =
        {
            0, 71, 143, 214, 286, 357, 428, 499, 570, 641, 711, 782, 852, 921, 991, 1060, 1129, 1198, 1266, 1334,
            1401, 1468, 1534, 1600, 1666, 1731, 1796, 1860, 1923, 1986, 2048, 2110, 2171, 2231, 2290, 2349, 2408,
            2465, 2522, 2578, 2633, 2687, 2741, 2793, 2845, 2896, 2946, 2996, 3044, 3091, 3138, 3183, 3228, 3271,
            3314, 3355, 3396, 3435, 3474, 3511, 3547, 3582, 3617, 3650, 3681, 3712, 3742, 3770, 3798, 3824, 3849,
            3873, 3896, 3917, 3937, 3956, 3974, 3991, 4006, 4021, 4034, 4046, 4056, 4065, 4074, 4080, 4086, 4090,
            4094, 4095, 4096
        };

        private long _rawValue;

        /// <summary>
        /// Takes a whole value, like CreateWithMultiple.
        /// </summary>
        public FInt(long value)
        {
            _rawValue = value << SHIFT_AMOUNT;
        }

        private static FInt FromRaw(long rawValue)
        {
            FInt result = new FInt();
            result._rawValue = rawValue;
            return result;
        }

        public long RawValue
        {
            get { return _rawValue; }
        }

        /// <summary>
        /// The whole part, rounded down.
        /// </summary>
        public int IntValue
        {
            get { return (int)(_rawValue >> SHIFT_AMOUNT); }
        }

        #region Factories
        /// <summary>
        /// Takes a raw value: Create(4096) is one.
        /// </summary>
        public static FInt Create(long rawValue)
        {
            return FromRaw(rawValue);
        }

        /// <summary>
        /// Takes a real value, rounded to the nearest raw step.
        /// </summary>
        public static FInt Create(double value)
        {
            return FromRaw((long)Math.Round(value * ONE_RAW));
        }

        /// <summary>
        /// Takes a whole value: CreateWithMultiple(1) is one.
        /// </summary>
        public static FInt CreateWithMultiple(long value)
        {
            return FromRaw(value << SHIFT_AMOUNT);
        }
        #endregion

        #region Conversions
        public int ToInt()
        {
            return IntValue;
        }

        public double ToDouble()
        {
            return (double)_rawValue / ONE_RAW;
        }

        public static implicit operator FInt(int value)
        {
            return CreateWithMultiple(value);
        }

        public static implicit operator FInt(float value)
        {
            return Create((double)value);
        }

        public static implicit operator FInt(double value)
        {
            return Create(value);
        }

        public static explicit operator FInt(long value)
        {
            return CreateWithMultiple(value);
        }

        public static implicit operator float(FInt value)
        {
            return (float)value.ToDouble();
        }

        public static explicit operator double(FInt value)
        {
            return value.ToDouble();
        }

        public static explicit operator int(FInt value)
        {
            return value.IntValue;
        }

        public static explicit operator long(FInt value)
        {
            return value._rawValue >> SHIFT_AMOUNT;
        }
        #endregion

        #region Operators
        public static FInt operator +(FInt a, FInt b)
        {
            return FromRaw(a._rawValue + b._rawValue);
        }

        public static FInt operator -(FInt a, FInt b)
        {
            return FromRaw(a._rawValue - b._rawValue);
        }

        public static FInt operator -(FInt a)
        {
            return FromRaw(-a._rawValue);
        }

        public static FInt operator *(FInt a, FInt b)
        {
            return FromRaw((a._rawValue * b._rawValue) >> SHIFT_AMOUNT);
        }

        public static FInt operator *(FInt a, int b)
        {
            return FromRaw(a._rawValue * b);
        }

        public static FInt operator *(int a, FInt b)
        {
            return FromRaw(a * b._rawValue);
        }

        public static FInt operator /(FInt a, FInt b)
        {
            return FromRaw((a._rawValue << SHIFT_AMOUNT) / b._rawValue);
        }

        public static FInt operator /(FInt a, int b)
        {
            return FromRaw(a._rawValue / b);
        }

        public static FInt operator %(FInt a, FInt b)
        {
            return FromRaw(a._rawValue % b._rawValue);
        }

        public static bool operator ==(FInt a, FInt b)
        {
            return a._rawValue == b._rawValue;
        }

        public static bool operator !=(FInt a, FInt b)
        {
            return a._rawValue != b._rawValue;
        }

        public static bool operator <(FInt a, FInt b)
        {
            return a._rawValue < b._rawValue;
        }

        public static bool operator <=(FInt a, FInt b)
        {
            return a._rawValue <= b._rawValue;
        }

        public static bool operator >(FInt a, FInt b)
        {
            return a._rawValue > b._rawValue;
        }

        public static bool operator >=(FInt a, FInt b)
        {
            return a._rawValue >= b._rawValue;
        }
        #endregion

        #region Math
        public static FInt Min(FInt a, FInt b)
        {
            return a < b ? a : b;
        }

        public static FInt Max(FInt a, FInt b)
        {
            return a > b ? a : b;
        }

        public static FInt Clamp(FInt value, FInt min, FInt max)
        {
            return Max(min, Min(max, value));
        }

        public static FInt Abs(FInt value)
        {
            return value._rawValue < 0 ? -value : value;
        }

        public static int Sign(FInt value)
        {
            return Math.Sign(value._rawValue);
        }

        public static int Floor(FInt value)
        {
            return (int)(value._rawValue >> SHIFT_AMOUNT);
        }

        public static int Ceiling(FInt value)
        {
            return -(int)(-value._rawValue >> SHIFT_AMOUNT);
        }

        /// <summary>
        /// Halves round up.
        /// </summary>
        public static int Round(FInt value)
        {
            return (int)((value._rawValue + ONE_RAW / 2) >> SHIFT_AMOUNT);
        }

        /// <summary>
        /// A negative exponent gives the reciprocal.
        /// </summary>
        public static FInt Pow(FInt value, int exponent)
        {
            FInt result = One;
            for (int i = Math.Abs(exponent); i > 0; i--)
            {
                result *= value;
            }
            return exponent < 0 ? One / result : result;
        }

        /// <summary>
        /// Integer square root of the raw value scaled up by one step. A negative value gives zero.
        /// </summary>
        public static FInt Sqrt(FInt value)
        {
            if (value._rawValue <= 0)
            {
                return Zero;
            }
            ulong n = (ulong)value._rawValue << SHIFT_AMOUNT;
            ulong x = (ulong)Math.Sqrt(n);
            // Math.Sqrt only seeds the guess; the integer steps below make the result exact.
            while (x * x > n)
            {
                x--;
            }
            while ((x + 1) * (x + 1) <= n)
            {
                x++;
            }
            return FromRaw((long)x);
        }

        /// <summary>
        /// Sine of an angle in radians: the angle is turned into whole degrees (k) and tenths of a
        /// degree (j) with FIntConst's table constants, then read from the 0-90 degree table.
        /// </summary>
        public static FInt Sin(FInt angle)
        {
            long i = angle._rawValue % FIntConst.sin_a._rawValue;
            if (i < 0)
            {
                i += FIntConst.sin_a._rawValue;
            }
            long k = i * FIntConst.sin_10._rawValue / FIntConst.sin_c._rawValue;
            long j = 0;
            if (i != 0 && i != FIntConst.sin_d._rawValue && i != FIntConst.sin_e._rawValue && i != FIntConst.sin_f._rawValue)
            {
                j = i * FIntConst.sin_g._rawValue / FIntConst.sin_h._rawValue - k * FIntConst.sin_10._rawValue;
            }
            long deg90 = FIntConst.sin_90._rawValue, deg180 = FIntConst.sin_180._rawValue;
            long deg270 = FIntConst.sin_270._rawValue, deg360 = FIntConst.sin_360._rawValue;
            if (k <= deg90)
            {
                return SinLookup(k, j);
            }
            if (k <= deg180)
            {
                return SinLookup(deg180 - k, -j);
            }
            if (k <= deg270)
            {
                return -SinLookup(k - deg180, j);
            }
            return -SinLookup(deg360 - k, -j);
        }

        /// <summary>
        /// Table value at whole degree k, moved by j tenths of a degree toward the next entry (a
        /// negative j moves toward the previous one).
        /// </summary>
        private static FInt SinLookup(long k, long j)
        {
            int degree = (int)Math.Clamp(k, 0, 90);
            long value = SinTable[degree];
            if (j > 0 && degree < 90)
            {
                value += (SinTable[degree + 1] - SinTable[degree]) * j / 10;
            }
            else if (j < 0 && degree > 0)
            {
                value += (SinTable[degree] - SinTable[degree - 1]) * j / 10;
            }
            return FromRaw(value);
        }

        public static FInt Cos(FInt angle)
        {
            return Sin(angle + FIntConst.PiOver2);
        }

        /// <summary>
        /// Angle of (x, y) in radians, in [-PI, PI]. The arctangent of the ratio is a rational
        /// approximation, good to about a tenth of a degree.
        /// </summary>
        public static FInt Atan2(FInt y, FInt x)
        {
            long ay = Math.Abs(y._rawValue), ax = Math.Abs(x._rawValue);
            if (ax == 0 && ay == 0)
            {
                return Zero;
            }
            bool steep = ay > ax;
            // z = min/max in [0, 1], raw.
            long z = steep ? (ax << SHIFT_AMOUNT) / ay : (ay << SHIFT_AMOUNT) / ax;
            // atan(z) ~ PI/4 z + z (1 - z)(0.2447 + 0.0663 z)
            long quarterPi = FIntConst.PI._rawValue / 4;
            long poly = 1002 + ((272 * z) >> SHIFT_AMOUNT);
            long angle = ((quarterPi * z) >> SHIFT_AMOUNT) + ((((z * (ONE_RAW - z)) >> SHIFT_AMOUNT) * poly) >> SHIFT_AMOUNT);
            if (steep)
            {
                angle = FIntConst.PiOver2._rawValue - angle;
            }
            if (x._rawValue < 0)
            {
                angle = FIntConst.PI._rawValue - angle;
            }
            return FromRaw(y._rawValue < 0 ? -angle : angle);
        }

        /// <summary>
        /// Brings an angle into (-PI, PI].
        /// </summary>
        public static FInt WrapAngle(FInt angle)
        {
            long twoPi = FIntConst.TwoPi._rawValue, pi = FIntConst.PI._rawValue;
            long a = angle._rawValue % twoPi;
            if (a > pi)
            {
                a -= twoPi;
            }
            else if (a <= -pi)
            {
                a += twoPi;
            }
            return FromRaw(a);
        }
        #endregion

        #region Object, hashing and XML
        public override bool Equals(object obj)
        {
            return obj is FInt && ((FInt)obj)._rawValue == _rawValue;
        }

        public bool Equals(FInt other)
        {
            return other._rawValue == _rawValue;
        }

        public override int GetHashCode()
        {
            return _rawValue.GetHashCode();
        }

        public int CompareTo(FInt other)
        {
            return _rawValue.CompareTo(other._rawValue);
        }

        public int CompareTo(object obj)
        {
            return CompareTo((FInt)obj);
        }

        /// <summary>
        /// Decimal text that FromString reads back to the same raw value.
        /// </summary>
        public override string ToString()
        {
            return ToDouble().ToString("R", CultureInfo.InvariantCulture);
        }

        public static FInt FromString(string text)
        {
            return Create(double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture));
        }

        public XmlSchema GetSchema()
        {
            return null;
        }

        public void ReadXml(XmlReader reader)
        {
            _rawValue = FromString(reader.ReadElementContentAsString())._rawValue;
        }

        public void WriteXml(XmlWriter writer)
        {
            writer.WriteString(ToString());
        }
        #endregion

        /// <summary>
        /// Reads and writes an FInt as its decimal text in the simple dictionaries.
        /// </summary>
        public class StringConverter : SimpleDictionaryConverter<FInt>
        {
            public override FInt ConvertFromString(string src)
            {
                return FromString(src);
            }

            public override string ConvertToString(FInt value)
            {
                return value.ToString();
            }
        }
    }
}
