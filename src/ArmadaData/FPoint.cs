using System;
using Microsoft.Xna.Framework;

namespace ArmadaData
{
    /// <summary>
    /// A position or direction in fixed point. Y is height; most of the game works on the ground
    /// plane, hence the XZ helpers. In XML each coordinate is its own element.
    /// </summary>
    public struct FPoint
    {
        public FInt X;
        public FInt Y;
        public FInt Z;

        public static readonly FPoint Zero = new FPoint(0, 0, 0);

        public FPoint(FInt x, FInt y, FInt z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public FPoint(Vector3 v)
            : this(v.X, v.Y, v.Z)
        {
        }

        public static FPoint Create(FInt x, FInt y, FInt z)
        {
            return new FPoint(x, y, z);
        }

        public Vector3 ToVector3()
        {
            return new Vector3(X, Y, Z);
        }

        public static FInt Dot(FPoint a, FPoint b)
        {
            return a.X * b.X + a.Y * b.Y + a.Z * b.Z;
        }

        public static FInt DotXZ(FPoint a, FPoint b)
        {
            return a.X * b.X + a.Z * b.Z;
        }

        public FInt LengthSquared()
        {
            return Dot(this, this);
        }

        public FInt LengthSquaredXZ()
        {
            return DotXZ(this, this);
        }

        public FInt Length()
        {
            return FInt.Sqrt(LengthSquared());
        }

        public FInt LengthXZ()
        {
            return FInt.Sqrt(LengthSquaredXZ());
        }

        /// <summary>
        /// Scales X and Z in place to length one on the ground plane; Y is left as it is. A zero
        /// length leaves the point unchanged.
        /// </summary>
        public void NormalizeXZ()
        {
            FInt length = LengthXZ();
            if (length != FInt.Zero)
            {
                X /= length;
                Z /= length;
            }
        }

        /// <summary>
        /// Scales the point in place to length one. A zero length leaves it unchanged.
        /// </summary>
        public void Normalize()
        {
            FInt length = Length();
            if (length != FInt.Zero)
            {
                X /= length;
                Y /= length;
                Z /= length;
            }
        }

        public static FPoint operator +(FPoint a, FPoint b)
        {
            return new FPoint(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        }

        public static FPoint operator -(FPoint a, FPoint b)
        {
            return new FPoint(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        }

        public static FPoint operator -(FPoint a)
        {
            return new FPoint(-a.X, -a.Y, -a.Z);
        }

        public static FPoint operator *(FPoint a, FInt b)
        {
            return new FPoint(a.X * b, a.Y * b, a.Z * b);
        }

        public static FPoint operator *(FInt a, FPoint b)
        {
            return b * a;
        }

        public static FPoint operator /(FPoint a, FInt b)
        {
            return new FPoint(a.X / b, a.Y / b, a.Z / b);
        }

        public static bool operator ==(FPoint a, FPoint b)
        {
            return a.X == b.X && a.Y == b.Y && a.Z == b.Z;
        }

        public static bool operator !=(FPoint a, FPoint b)
        {
            return !(a == b);
        }

        public override bool Equals(object obj)
        {
            return obj is FPoint && this == (FPoint)obj;
        }

        /// <summary>
        /// Built from the raw values alone, so it is the same on every machine (desync hashes use
        /// it).
        /// </summary>
        public override int GetHashCode()
        {
            return unchecked((X.GetHashCode() * 397 ^ Y.GetHashCode()) * 397 ^ Z.GetHashCode());
        }

        /// <summary>
        /// "x,y,z" in invariant decimal text; FromString reads it back to the same point.
        /// </summary>
        public override string ToString()
        {
            return X + "," + Y + "," + Z;
        }

        public static FPoint FromString(string text)
        {
            string[] parts = text.Split(',');
            return new FPoint(FInt.FromString(parts[0]), FInt.FromString(parts[1]), FInt.FromString(parts[2]));
        }
    }
}
