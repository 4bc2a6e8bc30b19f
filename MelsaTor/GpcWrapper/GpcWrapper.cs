/*
 * The native polygon clipper's functions, and the plain 2D vertex and vertex-list holders; vertices print as (X,Y).
 */
using System.Runtime.InteropServices;

namespace GpcWrapper
{
	/// <summary>
	/// The native polygon clipper's functions (libgpc.so, built from stubs/gpc).
	/// </summary>
	public class GpcWrapper
	{
		[DllImport("gpc")]
		public static extern void gpc_polygon_clip(GpcOperation op, ref gpc_polygon subject, ref gpc_polygon clip, ref gpc_polygon result);
		[DllImport("gpc")]
		public static extern void gpc_polygon_to_tristrip(ref gpc_polygon polygon, ref gpc_tristrip tristrip);
		[DllImport("gpc")]
		public static extern void gpc_free_polygon(ref gpc_polygon polygon);
		[DllImport("gpc")]
		public static extern void gpc_free_tristrip(ref gpc_tristrip tristrip);
	}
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
	public class VertexList
	{
		public int NofVertices;
		public Vertex[] Vertex;
	}
}
