/*
 * Integer 3D point with a shared ZERO value, printed as (X: 1, Y: 2, Z: 3).
 */
namespace MelsaTor
{
	public struct Point3
	{
		public int X;
		public int Y;
		public int Z;
		public static Point3 ZERO = new Point3(0, 0, 0);
		public Point3 (int x, int y, int z)
		{
			X = x;
			Y = y;
			Z = z;
		}
		public override string ToString ()
		{
			return "(X: " + X + ", Y: " + Y + ", Z: " + Z + ")";
		}
	}
}
