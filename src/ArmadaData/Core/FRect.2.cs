/*
 * Axis-aligned rectangle on the X/Z plane, held as two fixed-point corners, with containment and
 * overlap tests that count touching edges as inside.
 */
namespace ArmadaData.Core
{
    public struct FRect : IDataHash
    {
		public FPoint A;
		public FPoint B;


        /// <summary>
        /// Sums the two corners' hashes, so swapping A and B gives the same value.
        /// </summary>
        public int GetDataHash()
        {
            return A.GetHashCode() + B.GetHashCode();
        }


        public FRect(FPoint a, FPoint b)
		{ 
			A = a;
			B = b;
		}
		
		public FRect(FInt aX, FInt aZ, FInt bX, FInt bZ)
		{ 
			A = new FPoint(aX, 0, aZ);
			B = new FPoint(bX, 0, bZ);
		}


		/// <summary>
		/// Expects A to be the minimum corner and B the maximum; with the corners swapped, no point
		/// passes.
		/// </summary>
		public bool Contains(FPoint p)
		{
			return p.X >= A.X && p.X <= B.X && p.Z >= A.Z && p.Z <= B.Z;
		}

		public bool Contains(FRect p)
		{
			return p.A.X >= A.X && p.A.X <= B.X && p.A.Z >= A.Z && p.A.Z <= B.Z && p.B.X >= A.X && p.B.X <= B.X && p.B.Z >= A.Z && p.B.Z <= B.Z;
		}


		public bool Intersects(FRect p)
		{
			return !(p.A.X > B.X || p.B.X < A.X || p.A.Z > B.Z || p.B.Z < A.Z);				
		}
		

		public FInt Width
		{
			get { return (B.X - A.X); }
		}

		public FInt Height
		{
			get { return (B.Z - A.Z); }
		}
    }
}
