/*
 * Axis-aligned rectangle on the X/Z plane, built from two FPoints, with containment, overlap and
 * size tests. Y is ignored, and the coordinate constructor sets it to zero.
 */
namespace ArmadaData.Core
{
	public struct FRect : IDataHash
	{
		public FPoint A;
		public FPoint B;

		public int GetDataHash()
		{
			// The two point hashes are added, so swapping A and B gives the same value.
			return A.GetHashCode() + B.GetHashCode();
		}

		public FRect(FPoint a, FPoint b)
		{
			this.A = a;
			this.B = b;
		}
		public FRect(FInt aX, FInt aZ, FInt bX, FInt bZ)
		{
			this.A = new FPoint(aX, (FInt)0, aZ);
			this.B = new FPoint(bX, (FInt)0, bZ);
		}
		public bool Contains(FPoint p)
		{
			// Bounds are inclusive, and A must hold the smaller X and Z with B the larger. If they
			// are swapped, point containment is false and Width and Height come out negative.
			return p.X >= this.A.X && p.X <= this.B.X && p.Z >= this.A.Z && p.Z <= this.B.Z;
		}
		public bool Contains(FRect p)
		{
			return p.A.X >= this.A.X && p.A.X <= this.B.X && p.A.Z >= this.A.Z && p.A.Z <= this.B.Z && p.B.X >= this.A.X && p.B.X <= this.B.X && p.B.Z >= this.A.Z && p.B.Z <= this.B.Z;
		}
		public bool Intersects(FRect p)
		{
			return p.A.X <= this.B.X && p.B.X >= this.A.X && p.A.Z <= this.B.Z && p.B.Z >= this.A.Z;
		}

		public FInt Width
		{
			get 
			{
				return this.B.X - this.A.X;
			}
		}
		public FInt Height
		{
			get
			{
				return this.B.Z - this.A.Z;
			}
		}
	}
}
