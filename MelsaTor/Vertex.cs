/*
 * Mesh vertex holding its position, normal, neighbour lists and many per-algorithm scratch fields.
 * Neighbour lists are UniqueLists, so each vertex appears in them at most once when added through
 * AddUnique.
 */
using System.Collections.Generic;
using System.Linq;
using Tao.OpenGl;
namespace MelsaTor
{
	public class Vertex
	{
		public Vector3 pos;
		public Vector3 newPos;
		public Vector3 Normal;
		public int touchInt;
		public double touchDouble;
		public Vector3 touchVector3;
		public Point2 touchPoint2 = Point2.ZERO;
		public bool isRim = false;
		public UniqueList<Vertex> connectedVertices = new UniqueList<Vertex>();
		public UniqueList<Vertex> connectedVerticesX = new UniqueList<Vertex>();
		public UniqueList<Vertex> connectedVerticesY = new UniqueList<Vertex>();
		public UniqueList<Vertex> connectedVerticesZ = new UniqueList<Vertex>();
		public UniqueList<Vertex> connectedSharpVertices = new UniqueList<Vertex>();
		
		public Polyhedron parent;
		/// <summary>
		/// Scans the whole parent edge list on every access and builds a new list, so parent must
		/// be set.
		/// </summary>
		public List<Edge> Edges
		{ get
			{ return parent.Edges.Where(e => e.HasVertex(this)).ToList(); }
		}
		
		/// <summary>
		/// Mean distance to connected vertices. With no neighbours it computes 0/0, which gives
		/// NaN.
		/// </summary>
		public double AverageEdgeLength
		{
			get
			{
				double total = 0;
				foreach(Vertex v in connectedVertices)
					total += pos.Distance(v.pos);
				return total/connectedVertices.Count;
			}//end get
		}//end AverageEdgeLength
		
		public Vector3 laplacian;
		public Vector3 targetLaplacian;
		
		public double curvature;
		public double targetCurvature;
		
		public Vector3 oldPos;
		public Vector3 fixedNormal;
		public double fixedAverageEdgeLength;
		public VertexSmoothingType smoothingType;
		public Facet parentSharpFacet;
		
		public Vertex()
		{}
		public override string ToString ()
		{
			return pos.ToString();
		}//end ToString
	}
}
