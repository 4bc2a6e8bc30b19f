/*
 * A 2D vector of doubles. A struct with public X and Y, so it copies by value and XmlSerializer
 * saves it.
 */
using System;

namespace MelsaTor
{
	[Serializable]
	public struct Vector2
	{
		public double X, Y;

		public static readonly Vector2 ZERO = new Vector2(0, 0);
		public static readonly Vector2 UNIT_X = new Vector2(1, 0);

		public Vector2(double x, double y)
		{
			X = x;
			Y = y;
		}

		public double Length()
		{
			return Math.Sqrt(LengthSq());
		}

		public double LengthSq()
		{
			return X * X + Y * Y;
		}

		public double Distance(Vector2 r)
		{
			return (this - r).Length();
		}

		public double DistanceSq(Vector2 r)
		{
			return (this - r).LengthSq();
		}

		public double Dot(Vector2 r)
		{
			return X * r.X + Y * r.Y;
		}

		public void Normalize()
		{
			this = NormalizedCopy();
		}

		public Vector2 NormalizedCopy()
		{
			double length = Length();
			return length == 0 ? this : this / length;
		}

		/// <summary>
		/// (x, y) becomes (y, -x): a quarter turn clockwise with Y up, anticlockwise on a screen
		/// whose Y grows downwards.
		/// </summary>
		public Vector2 RotatedRight90DegreesCopy()
		{
			return new Vector2(Y, -X);
		}

		/// <summary>
		/// The 2D cross product: the Z of the 3D cross product of the two vectors.
		/// </summary>
		public double CrossProduct(Vector2 r)
		{
			return X * r.Y - Y * r.X;
		}

		public System.Drawing.Point DrawingPoint
		{
			get { return new System.Drawing.Point((int)Math.Round(X), (int)Math.Round(Y)); }
		}

		public Point2 Point2
		{
			get { return new Point2((int)Math.Round(X), (int)Math.Round(Y)); }
		}

		public static bool IsNan(Vector2 v)
		{
			return double.IsNaN(v.X) || double.IsNaN(v.Y);
		}

		public static Vector2 operator +(Vector2 a, Vector2 b)
		{
			return new Vector2(a.X + b.X, a.Y + b.Y);
		}

		public static Vector2 operator -(Vector2 a, Vector2 b)
		{
			return new Vector2(a.X - b.X, a.Y - b.Y);
		}

		public static Vector2 operator -(Vector2 a)
		{
			return new Vector2(-a.X, -a.Y);
		}

		public static Vector2 operator *(Vector2 a, double s)
		{
			return new Vector2(a.X * s, a.Y * s);
		}

		public static Vector2 operator *(double s, Vector2 a)
		{
			return a * s;
		}

		public static Vector2 operator /(Vector2 a, Vector2 b)
		{
			return new Vector2(a.X / b.X, a.Y / b.Y);
		}

		public static Vector2 operator /(Vector2 a, double s)
		{
			return new Vector2(a.X / s, a.Y / s);
		}

		public static bool operator ==(Vector2 a, Vector2 b)
		{
			return a.X == b.X && a.Y == b.Y;
		}

		public static bool operator !=(Vector2 a, Vector2 b)
		{
			return !(a == b);
		}

		public override bool Equals(object obj)
		{
			return obj is Vector2 && this == (Vector2)obj;
		}

		public override int GetHashCode()
		{
			return X.GetHashCode() ^ (Y.GetHashCode() * 397);
		}

		public override string ToString()
		{
			return "(" + X + ", " + Y + ")";
		}
	}
}
