/*
 * A 3D vector of doubles. A struct with public X, Y and Z, so it copies by value and XmlSerializer
 * saves it. Vector2 is its X and Y.
 */
using System;

namespace MelsaTor
{
	[Serializable]
	public struct Vector3
	{
		public double X, Y, Z;

		public static readonly Vector3 ZERO = new Vector3(0, 0, 0);
		public static readonly Vector3 UNIT_X = new Vector3(1, 0, 0);
		public static readonly Vector3 UNIT_Y = new Vector3(0, 1, 0);
		public static readonly Vector3 UNIT_Z = new Vector3(0, 0, 1);

		public Vector3(double x, double y, double z)
		{
			X = x;
			Y = y;
			Z = z;
		}

		/// <summary>
		/// Lifts a 2D point into 3D at the given depth; the Vector2 property reverses this by
		/// dropping Z.
		/// </summary>
		public Vector3(Vector2 v, double z)
		{
			X = v.X;
			Y = v.Y;
			Z = z;
		}

		public Vector2 Vector2
		{
			get { return new Vector2(X, Y); }
		}

		public double Length()
		{
			return Math.Sqrt(LengthSq());
		}

		/// <summary>
		/// Skipping the square root still orders vectors correctly, so comparing squared lengths or
		/// DistanceSq values picks the same nearest point as comparing the real ones.
		/// </summary>
		public double LengthSq()
		{
			return X * X + Y * Y + Z * Z;
		}

		public double Distance(Vector3 r)
		{
			return (this - r).Length();
		}

		public double DistanceSq(Vector3 r)
		{
			return (this - r).LengthSq();
		}

		public double Dot(Vector3 r)
		{
			return X * r.X + Y * r.Y + Z * r.Z;
		}

		/// <summary>
		/// Each component pairs the other two axes: UNIT_X crossed with UNIT_Y gives (0·0 − 0·1,
		/// 0·0 − 1·0, 1·1 − 0·0), which is UNIT_Z.
		/// </summary>
		public Vector3 CrossProduct(Vector3 r)
		{
			return new Vector3(Y * r.Z - Z * r.Y, Z * r.X - X * r.Z, X * r.Y - Y * r.X);
		}

		/// <summary>
		/// Overwrites this vector in place with NormalizedCopy's result, so a zero vector stays
		/// zero.
		/// </summary>
		public void Normalize()
		{
			this = NormalizedCopy();
		}

		public Vector3 NormalizedCopy()
		{
			double length = Length();
			// A zero vector comes back unchanged rather than being divided by zero, which would
			// give NaN components; any other vector comes back with length 1.
			return length == 0 ? this : this / length;
		}

		public static Vector3 operator +(Vector3 a, Vector3 b)
		{
			return new Vector3(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
		}

		public static Vector3 operator -(Vector3 a, Vector3 b)
		{
			return new Vector3(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
		}

		public static Vector3 operator -(Vector3 a)
		{
			return new Vector3(-a.X, -a.Y, -a.Z);
		}

		public static Vector3 operator *(Vector3 a, double s)
		{
			return new Vector3(a.X * s, a.Y * s, a.Z * s);
		}

		public static Vector3 operator *(double s, Vector3 a)
		{
			return a * s;
		}

		/// <summary>
		/// A component-wise product, not a dot or cross product: (1,2,3) * (4,5,6) gives (4,10,18).
		/// </summary>
		public static Vector3 operator *(Vector3 a, Vector3 b)
		{
			return new Vector3(a.X * b.X, a.Y * b.Y, a.Z * b.Z);
		}

		public static Vector3 operator /(Vector3 a, double s)
		{
			return new Vector3(a.X / s, a.Y / s, a.Z / s);
		}

		/// <summary>
		/// Components are compared exactly with no tolerance, so values that differ only by
		/// rounding, such as 0.1+0.2 and 0.3, make vectors unequal.
		/// </summary>
		public static bool operator ==(Vector3 a, Vector3 b)
		{
			return a.X == b.X && a.Y == b.Y && a.Z == b.Z;
		}

		public static bool operator !=(Vector3 a, Vector3 b)
		{
			return !(a == b);
		}

		public override bool Equals(object obj)
		{
			return obj is Vector3 && this == (Vector3)obj;
		}

		public override int GetHashCode()
		{
			// Y and Z are multiplied by different constants before the XOR, so the three
			// components don't enter the hash alike.
			return X.GetHashCode() ^ (Y.GetHashCode() * 397) ^ (Z.GetHashCode() * 7919);
		}

		public override string ToString()
		{
			return "(" + X + ", " + Y + ", " + Z + ")";
		}
	}
}
