/*
 * Plain 2D vertex and triangle-strip holders; vertices print as (X,Y).
 */
namespace GpcWrapper
{
	public struct Vertex
	{
		public double X, Y;
		public Vertex(double x,double y)
		{
			X=x;
			Y=y;
		}
		public override string ToString()
		{
			return"("+X+","+Y+")";
		}
	}
	public class Tristrip
	{
		public int NofStrips;
		public VertexList[] Strip;
	}
}
