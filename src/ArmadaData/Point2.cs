/*
 * Stores an integer grid coordinate on the X and Z axes, with operators, distance helpers and
 * hashing. It serializes to XML as the text "X,Z" instead of as child elements.
 */
using System.Xml.Serialization;
using System.Xml;
using System;
using System.Globalization;
using System.Xml.Schema;



namespace ArmadaData
{
	public struct Point2 : IXmlSerializable, IComparable, IDataHash
	{
        [XmlIgnore]
        public int X;

        [XmlIgnore]
        public int Z;
		
	    /// <summary>
	    /// Equal points give equal data hashes because this reuses GetHashCode.
	    /// </summary>
	    public int GetDataHash()
        {
            return GetHashCode();
        }

         /// <summary>
         /// Orders points by X, then by Z, so (1,9) comes before (2,0). The argument must be a
         /// boxed Point2, or the cast throws.
         /// </summary>
         public int CompareTo(object o) {
                 Point2 pos = (Point2)o;
                 if( X != pos.X ) return X.CompareTo(pos.X);
                 return Z.CompareTo(pos.Z);
        }
        
        public static Point2 Invalid = new Point2(-9999,-9999);
        public static Point2 Zero = new Point2(0,0);

		public void ReadXml(XmlReader reader)
        {
            bool isEmpty = reader.IsEmptyElement;
            // do not advance the reader 
            if(isEmpty)
                return;

            // ReadElementString reads the text and moves past the element. For example, "3,4"
            // gives X=3 and Z=4. Any other number of parts leaves X and Z unchanged.
            string value = reader.ReadElementString();
            string[] components = value.Split(',');
                
            if( components.Length == 2 )
            {
                X = Int32.Parse( components[0] );
                Z = Int32.Parse( components[1] );
            }
        }

        public void WriteXml(XmlWriter writer)
        {
            // Uses the invariant culture, so the output always matches the comma-split format that
            // ReadXml parses.
            writer.WriteRaw( X.ToString(CultureInfo.InvariantCulture) + "," + Z.ToString(CultureInfo.InvariantCulture) );
        }

        public XmlSchema GetSchema()
        {
            return null;
        }

		public Point2(int x, int z)
		{
			this.X = x;
			this.Z = z;
		}
		/// <summary>
		/// Each coordinate goes through FPoint's explicit conversion to int.
		/// </summary>
		public Point2(FPoint pos)
		{
			this.X = (int)pos.X;
			this.Z = (int)pos.Z;
		}

		public static Point2 operator*(Point2 F1, int multi)
		{
			Point2 R;
			R.X = F1.X * multi;
			R.Z = F1.Z * multi;
			return R;
		}

		/// <summary>
		/// Integer division truncates toward zero, so (-3,5)/2 gives (-1,2). A divisor of 0 throws
		/// DivideByZeroException.
		/// </summary>
		public static Point2 operator/(Point2 F1, int multi)
		{
			Point2 R;
			R.X = F1.X / multi;
			R.Z = F1.Z / multi;
			return R;
		}

		public static Point2 operator+(Point2 one, Point2 other)
		{
			Point2 R;
			R.X = one.X + other.X;
			R.Z = one.Z + other.Z;
			return R;
		}
		public static Point2 operator-(Point2 one, Point2 other)
		{
			Point2 R;
			R.X = one.X - other.X;
			R.Z = one.Z - other.Z;
			return R;
		}

		public static bool operator==(Point2 one, Point2 other)
		{
			return one.X == other.X && one.Z == other.Z;
		}

		public static bool operator!=(Point2 one, Point2 other)
		{
			return one.X != other.X || one.Z != other.Z;
		}

        public override bool Equals(object obj)
        {
            return (obj is Point2 && ((Point2)obj).X == X && ((Point2)obj).Z == Z);
        }

		public Microsoft.Xna.Framework.Vector2 ToVector()
		{
			// Z becomes the vector's Y component.
			return new Microsoft.Xna.Framework.Vector2(X, Z);
		}

		public int LengthSquared()
		{
			return X * X + Z * Z;
		}
		public FInt Length()
		{
            return FInt.Sqrt((FInt)(X * X + Z * Z));
		}
		/// <summary>
		/// Returns the larger axis difference, so (1,5) and (4,3) give max(3,2) = 3.
		/// </summary>
		public static int MaxDiff(Point2 p1, Point2 p2)
		{
            return Math.Max(Math.Abs(p1.X - p2.X), Math.Abs(p1.Z - p2.Z));
		}
		/// <summary>
		/// Returns the straight-line distance, so (0,0) and (3,4) give the square root of 25, which
		/// is 5.
		/// </summary>
		public static FInt TileDistance(Point2 p1, Point2 p2)
		{
			return (p1-p2).Length();
		}

		public static int TileDistanceSquared(Point2 p1, Point2 p2)
		{
			return (p1-p2).LengthSquared();
		}

		public void Set(int x, int z)
		{
			X = x;
			Z = z;
		}
		
		public override string ToString()
		{
            return (X + ", " + Z);
		}
		
		public override int GetHashCode()
		{
			unchecked // Overflow is fine, just wrap
			{
				// Computes 23 ^ (31*X) ^ Z. For (1,2) this is 23^31 = 8, then 8^2 = 10.
				int hash = 23;
				hash = hash ^ ((31)*(X.GetHashCode()));
				hash = hash ^ ((Z.GetHashCode()));
				return hash;
			}
		}
	}
}
