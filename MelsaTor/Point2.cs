/*
 * A 2D point of whole numbers: image sizes and screen positions.
 */
namespace MelsaTor
{
	public struct Point2
	{
		public int X, Y;

		public static readonly Point2 ZERO = new Point2(0, 0);

		public Point2(int x, int y)
		{
			X = x;
			Y = y;
		}

		public Vector2 Vector2
		{
			get { return new Vector2(X, Y); }
		}

		public System.Drawing.Point Point
		{
			get { return new System.Drawing.Point(X, Y); }
		}

		public static Point2 operator -(Point2 a, Point2 b)
		{
			return new Point2(a.X - b.X, a.Y - b.Y);
		}
	}
}
