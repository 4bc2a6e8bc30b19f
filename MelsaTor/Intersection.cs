/*
 * Records one crossing: its parameter t, 2D position, start flag and old flag.
 */
namespace MelsaTor
{
	public class Intersection
	{
		public double t;
		public Vector2 pos;
		public bool start;
		public bool old;
	}
}
