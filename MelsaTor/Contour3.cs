/*
 * One boundary loop of a facet, with isHole marking holes. AddVertex appends to both this loop and
 * the parent facet's vertex list, so parent must be set first.
 */
using System.Collections.Generic;
namespace MelsaTor
{
	public class Contour3
	{
		public bool isHole = false;
		public Facet parent;
		public List<Vertex> Vertices = new List<Vertex>();
		public ManagedList<Edge> Edges = new ManagedList<Edge>();
		public Contour3(Facet parent)
		{
			this.parent = parent;
		}
		public void AddVertex(Vertex v)
		{
			Vertices.Add(v);
			parent.Vertices.Add(v);
		}
	}
}
