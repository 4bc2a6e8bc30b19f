/*
 * Links vertices a and b, with the facets that use the edge and its polyhedron. SplitAtVertex
 * inserts a vertex into the edge. It patches contour vertex order, turns this edge into split–b,
 * gets an a–split edge from the polyhedron, merges with any existing duplicate of split–b, and
 * fixes facet normals.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Tao.OpenGl;
namespace MelsaTor
{
	public class Edge
	{
		public Vertex a, b;
		public List<Facet> parentFacets = new List<Facet>();
		public int refCount;
		
		public Polyhedron parentPolyhedron;
		public int touchInt;
		
		public bool HasVertices(Vertex a, Vertex b)
		{
			// Matches regardless of endpoint order.
			return (a == this.a && b == this.b) || (a == this.b && b == this.a);
		}//end HasVertices
		
		public bool HasVertex(Vertex a)
		{
			return a == this.a || a == b;
		}
		
		public bool ContainsPoint(Vector3 pos)
		{
			return LineSegment.ContainsPoint(pos);
		}//end ContainsPoint
		
		public Line Line
		{ get { return new Line(a.pos, b.pos - a.pos); } }
		
		public LineSegment LineSegment
		{ get { return new LineSegment(a.pos, b.pos); } }
		
		public double Length
		{ get { return a.pos.Distance(b.pos); } }
		
        public Edge SplitAtVertex(Vertex splitVertex)
        {
			// Splitting at an endpoint changes nothing and returns null.
			if(splitVertex == a || splitVertex == b)
				return null;
			
			List<Contour3> contours = new List<Contour3>();
			foreach(Facet f in parentFacets)
			{
				foreach(Contour3 c in f.contours)
				{
					for(int i = 0; i < c.Vertices.Count; i ++)
					{
						if(c.Vertices[i] == a)
						{
							// If b follows a, the split vertex goes between them. Otherwise the
							// loop runs b then a, so inserting at i places it before a, e.g. [b,
							// a, c] becomes [b, s, a, c]. Only the first occurrence of a in each
							// contour is handled.
							if(c.Vertices[(i+1) % c.Vertices.Count] == b)
							{
								c.Vertices.Insert((i+1) % c.Vertices.Count, splitVertex);
								contours.Add(c);
							}
							else
							{
								c.Vertices.Insert(i, splitVertex);
								contours.Add(c);
							}
							break;
						}
					}//end for each vertex
				}//end for each contours
			}//end for each facet
				
			
			// first must be obtained before a is reassigned, because afterwards a is already the
			// split vertex.
			Edge first = parentPolyhedron.FindOrGenerateEdge(a, splitVertex);
			a = splitVertex;
			Edge second = this;
			// If another edge already joins split and b, it replaces this one in the facets,
			// contours and polyhedron edge list.
			foreach(Edge e in parentPolyhedron.Edges)
			{
				if(e != this && e.HasVertices(a, b))
				{
					second = e;
					break;
				}
			}
			
			foreach(Facet f in parentFacets)
			{
				if(second != this)
				{
					f.Edges.Remove(this);
					if(!f.Edges.Contains(second))
					{
						f.Edges.Add(second);
						second.parentFacets.Add(f);
					}
				}
				
				f.Edges.Add(first);
				first.parentFacets.Add(f);
				f.Vertices.Add(splitVertex);
			}//end for each parent
			foreach(Contour3 c in contours)
			{
				if(second != this)
				{
					c.Edges.Remove(this);
					if(!c.Edges.Contains(second))
					{
						c.Edges.Add(second);
					}
				}
				
				c.Edges.Add(first);
			}//end for each parent
			
			if(second != this)
			{
				parentPolyhedron.Edges.Remove(this);
			}
			
			// Recomputing the normal may flip it; reversing the facet keeps its orientation
			// consistent with the old normal.
			foreach(Facet f in parentFacets)
			{
				Vector3 oldNormal = f.Normal;
				f.CalculateNormal();
				if(f.Normal.Dot(oldNormal) < 0)
				{
					f.Reverse();
				}
			}
			
			return first;
        }//end SplitAtVertex
	}//end class Edge
}
