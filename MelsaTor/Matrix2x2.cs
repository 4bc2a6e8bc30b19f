/*
 * A 2x2 matrix that transforms 2D vectors, indexed [row, column].
 */
namespace MelsaTor
{
	public struct Matrix2x2
	{
		public double M00, M01, M10, M11;

		public Matrix2x2(double m00, double m01, double m10, double m11)
		{
			M00 = m00;
			M01 = m01;
			M10 = m10;
			M11 = m11;
		}

		public static Vector2 operator *(Matrix2x2 m, Vector2 v)
		{
			return new Vector2(m.M00 * v.X + m.M01 * v.Y, m.M10 * v.X + m.M11 * v.Y);
		}
	}
}
