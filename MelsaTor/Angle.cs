/*
 * Represents a direction as the unit vector in data. The constructors build it from radians or
 * from any vector, and a zero vector falls back to (1, 0). Every conversion goes back through
 * Atan2. Rotation and the difference helpers work in radians and return new values, leaving this
 * Angle unchanged.
 */
using System;
namespace MelsaTor
{
	public class Angle
	{
		public Vector2 data;
		public static Angle ZERO = new Angle(0);
		public static Angle PI = new Angle(Math.PI);
		
		public Angle()
		{
			data = new Vector2(1, 0);
		}//end Angle
		
		public Angle(double f)
		{
			data.X = Math.Cos(f);
			data.Y = Math.Sin(f);
		}//end Angle
		
		public Angle(Vector2 v)
		{
			// A zero vector has no direction and cannot be normalized, so it maps to angle 0.
			if(v == new Vector2(0.0, 0.0))
			{
				data = new Vector2(1, 0);
				return;
			}
			
			data = new Vector2(v.X, v.Y);
			data.Normalize();
		}//end Angle
		
		public double ToRadians()
		{
			double rads = Math.Atan2(data.Y, data.X);
			// Atan2 yields a value in (-π, π]; adding 2π moves negatives into [0, 2π), so -π/2
			// becomes 3π/2.
			if(rads < 0)
				rads += Math.PI * 2;
			return rads;
		}//end ToRadians
		
		/// <summary>
		/// Returns the Atan2 value, which lies between -π and π.
		/// </summary>
		public double ToMinRadians()
		{
			double rads = Math.Atan2(data.Y, data.X);
			if(rads < -Math.PI)
				rads += Math.PI * 2;
			else if(rads > Math.PI)
				rads -= Math.PI * 2;
			return rads;
		}//end ToMinRadians
		
		public Vector2 ToVector()
		{
			return data;
		}
		
		public Angle Rotate(double angle)
		{
			return new Angle(ToRadians() + angle);
		}
		
		public Angle Rotate(Vector2 angle)
		{
			return new Angle(ToRadians() + new Angle(angle).ToRadians());
		}//end Rotate
		
		/// <summary>
		/// Takes B-to-A and A-to-B separations modulo 2π and returns the smaller magnitude. For
		/// A=0.1 and B=6.2: a = 0.1 + (2π − 6.2) ≈ 0.183, b = 6.1, so the result is 0.183. Equal
		/// angles give a = 2π and b = 0, so the result is 0.
		/// </summary>
		public static double AbsoluteDifference(Angle angleA, Angle angleB)
		{
			double a = angleA.ToRadians() + (Math.PI * 2 - angleB.ToRadians());
			if(a > Math.PI * 2)
				a -= Math.PI * 2;
			a = -a;
			
			double b = angleB.ToRadians() - angleA.ToRadians();
			if(b < 0)
				b += Math.PI * 2;
			
			if(Math.Abs(a) < Math.Abs(b))
				return Math.Abs(a);
			return Math.Abs(b);
		}//end AbsoluteDifference
		
		public static double AbsoluteDifference(double angleARadians, double angleBRadians)
		{
			double a = angleARadians + (Math.PI * 2 - angleBRadians);
			if(a > Math.PI * 2)
				a -= Math.PI * 2;
			a = -a;
			double b = angleBRadians - angleARadians;
			if(b < 0)
				b += Math.PI * 2;
			
			if(Math.Abs(a) < Math.Abs(b))
				return Math.Abs(a);
			return Math.Abs(b);
		}//end AbsoluteDifference
		
		
		/// <summary>
		/// Returns A − B wrapped so its magnitude is the shorter way round. The result is positive
		/// when A lies counterclockwise of B. For A=0.1 and B=6.2: a ≈ 0.183 and b = −6.1, so the
		/// result is 0.183. The &gt;= check makes equal angles give 0 rather than 2π.
		/// </summary>
		public static double SignedDifference(Angle angleA, Angle angleB)
		{
			double a = angleA.ToRadians() + (Math.PI * 2 - angleB.ToRadians());
			if(a >= Math.PI * 2)
				a -= Math.PI * 2;
			
			double b = angleB.ToRadians() - angleA.ToRadians();
			if(b < 0)
				b += Math.PI * 2;
			b = -b;
			
			if(Math.Abs(a) < Math.Abs(b))
				return a;
			return b;
		}//end SignedDifference
		
		public override string ToString()
		{
			return "(X: " + data.X + ", Y: " + data.Y + ") = " + ToRadians() + "r";
		}//end ToString
		
		/// <summary>
		/// Adds a quarter turn and renormalizes, so the result is in [0, 2π).
		/// </summary>
		public double RenderUpAngle()
		{
			return new Angle(ToRadians() + Math.PI/2).ToRadians();
		}//end RenderUpAngle
		
		/// <summary>
		/// Treats data as the new x axis and data turned 90° counterclockwise as the new y axis.
		/// For example, data (0, 1) maps vec (1, 0) to (0, 1).
		/// </summary>
		public Vector2 RotateVector(Vector2 vec)
		{
			Vector2 xAxis = data;
			Vector2 yAxis = new Vector2(-data.Y, data.X);
			
			return vec.X * xAxis + vec.Y * yAxis;
		}//end RotateVector
		
		/// <summary>
		/// Compares vectors exactly. If either side is null, == is false and != is true, including
		/// when both are null.
		/// </summary>
		public static bool operator == (Angle a, Angle b) 
		{ 
			return (object)a != null && (object)b != null && a.data == b.data;
		} 
		
		public static bool operator != (Angle a, Angle b) 
		{ 
			return (object)a == null || (object)b == null || a.data != b.data;
		}
		
		public override bool Equals(object obj)
		{
			return this == (Angle)obj;
		}//end Equals
	}
}
