/*
 * Holds one face of a polyhedron as vertices, edges and contours, with a stored normal that
 * CalculateNormal must set before Plane is used. To measure area or triangulate, the face is
 * projected into its own plane as a 2D Polygon. For triangulation, each resulting triangle is
 * lifted back to 3D with the same matrix and depth. The flipNormal flag persists an inversion so
 * that recalculating the normal keeps the chosen side, and TriangleContainsPoint combines the
 * plane test with three edge-side tests.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelsaTor
{
	public class Facet
	{
		public Polyhedron parent;
		public List<Contour3> contours = new List<Contour3>();
		public List<Vertex> Vertices = new List<Vertex>();
		public List<Edge> Edges = new List<Edge>();
		public bool flipNormal = false;
		public FacetSmoothingType smoothingType;
		public List<Facet> tesselatedTriangles = new List<Facet>();
		public List<Facet> remeshedFacets = new List<Facet>();

		public bool touchBool;
		
		public Vector3 Normal;

		public Mesh.Material material;

		#region Geometric Properties

		/// <summary>
		/// Get a matrix that takes facet vertices into the coordinate space of the plane
		/// (such that the z coordinates would be the same)
		/// </summary>
		/// <returns></returns>
		public Matrix4x4 GenerateProjectionIntoFacetSpace()
		{
			return Plane.GenerateProjectionIntoPlaneSpace();
		}
		
		
		/// <summary>
		/// Create an unrooted Polygon from the facet coordinates.
		/// </summary>
		/// <returns></returns>
		public Polygon GenerateFacetSpacePolygon(out Matrix4x4 worldSpaceToFacetSpace, out double facetDepth)
		{			
			worldSpaceToFacetSpace = GenerateProjectionIntoFacetSpace();
			
			// For a planar face every projected vertex shares this Z value, which
			// BreakIntoTriangles passes back when lifting triangles out of the plane; Vertices
			// must not be empty.
			facetDepth = (worldSpaceToFacetSpace*Vertices[0].pos).Z;
			
			Polygon temp = new Polygon();
			
			foreach(Contour3 c in contours)
			{
				Contour2 newCon = temp.CreateContour();
				
				foreach(Vertex v in c.Vertices)
				{
					Vector3 point = worldSpaceToFacetSpace*v.pos;
					newCon.AddVertex(point.Vector2);
					// Each contour keeps its hole flag, so the 2D polygon has the same holes as
					// the facet.
					newCon.isHole = c.isHole;
				}
			}
			
			return temp;
		}
		
		
		/// <summary>
		/// Create an unrooted Polygon from the facet coordinates.
		/// </summary>
		/// <returns></returns>
		public Polygon GenerateFacetSpacePolygon()
		{
			Matrix4x4 worldSpaceToFacetSpace; double depth;
			return GenerateFacetSpacePolygon(out worldSpaceToFacetSpace,out depth);
		}

		/// <summary>
		/// Find the plane that this facet maps to. 
		/// This is not the smallest-error plane, but simply the plane defined by 
		/// the first vertex and the normal vector of this facet. 
		/// </summary>
		public Plane Plane
		{
			get
			{
				// Uses whatever is stored in Normal, so it is only meaningful after
				// CalculateNormal.
				return Plane.FromPointAndNormal(Vertices[0].pos, Normal); ;
			}
		}

		/// <summary>
		/// Gets the center of this facet (as defined by its vertices)
		/// </summary>
		public Vector3 CenterOfMass
		{
			get
			{
				Vector3 center = Vector3.ZERO;
				foreach(Vertex v in Vertices)
					center = center + v.pos;
				
				center = center / (double) Vertices.Count;
				
				return center;
			}
		}
		#endregion

		/// <summary>
		/// 
		/// Create a new contour on this facet. 
		/// 
		/// Used when making a 3d facet in 3d space
		/// 
		/// </summary>
		/// <returns></returns>
		public Contour3 CreateContour()
		{
			Contour3 c = new Contour3(this);
			contours.Add(c);
			return c;
		}

		#region Constructors

		/// <summary>
		/// Manually calculate the normal of this Facet if it has three vertices.
		/// </summary>
		public void CalculateNormalTri()
		{
			//calculate the normal:
			if(Vertices.Count != 3)
			{
				Normal = Vector3.ZERO;
				return;
			}
			
			// Reads positions from the first contour rather than from Vertices, and the order
			// (v2−v0)×(v1−v0) decides which winding faces outward.
			Vector3 U = contours[0].Vertices[2].pos - contours[0].Vertices[0].pos;
			Vector3 V = contours[0].Vertices[1].pos - contours[0].Vertices[0].pos;
			
			
			Vector3 nor = U.CrossProduct(V).NormalizedCopy();
			
			// A normalized cross product containing NaN falls back to +Z rather than leaving NaN
			// in Normal.
			if(Double.IsNaN(nor.X) || Double.IsNaN(nor.Y) || Double.IsNaN(nor.Z))
				Normal = new Vector3(0,0,1);
			else
				Normal = nor;
			
			
			// The flip is applied after computing, so a flipped facet keeps pointing the other way
			// each time its normal is recomputed.
			if(flipNormal)
				Normal = -Normal;
		}
		
		/// <summary>
		/// Either manually calculate the normal, or if the mesh is smoothed, 
		/// average the normals of the polyhedrons (that were generated by 
		/// the tesselation routine)
		/// </summary>
		public void CalculateNormal()
		{
			//calculate the normal:

			if(Vertices.Count < 3)
			{
				Normal = Vector3.ZERO;
				return;
			}

			if(Vertices.Count == 3)
			{
				CalculateNormalTri();
				return;
			}
			
			//if nothing has already been created, compute the normal based on single calculations
			if(this.tesselatedTriangles.Count == 0)
			{
				//calculate the actual normals
				Vector3 normal = Vector3.ZERO;
				
				Vector3 third = CenterOfMass;
				
				// Adds the cross products of the triangles that each contour's edges make with the
				// center, over all edges, so reflex corners count against the rest and the sum is
				// the area's normal. For the square (0,0,0), (1,0,0), (1,1,0), (0,1,0) it points
				// along (0,0,−1).
				foreach(Contour3 c in contours)
					for(int i=0;i<c.Vertices.Count;i++)
					{
						Vector3 first = c.Vertices[i].pos;
						Vector3 second = c.Vertices[(i+1)%c.Vertices.Count].pos;
						
						normal += (second-third).CrossProduct(first-third);
					}
				
				Normal = normal.NormalizedCopy();
				
			}
			else
			{
				//we must collect up all of the subsequent triangles
				
				Normal = Vector3.ZERO;
				// Each tessellated triangle's normal is recomputed, including its own flip, and
				// the unit normals are summed and normalized, so large and small triangles weigh
				// equally.
				foreach(Facet f in this.tesselatedTriangles)
				{
					f.CalculateNormalTri();//approximately normal - it is just a triangle
					
					Normal = Normal + f.Normal;
				}
				
				Normal.Normalize();
			}
			
			if(flipNormal)
				Normal = -Normal;
		}
		
		#endregion
		
		#region Editing Functions

		/// <summary>
		/// Area of this Facet 
		/// </summary>
		public double Area
		{
			get
			{				
				 // The absolute value makes the result non-negative whatever the winding of the
				 // projected polygon.
				 return Math.Abs(GenerateFacetSpacePolygon().Area);
			}
		}
		
		/// <summary>
		/// Positions of all of the vertices in this mesh
		/// </summary>
		public Vector3[] Positions
		{
			get
			{
				return (from v in Vertices select v.pos).ToArray();
			}
		}
		
		/// <summary>
		/// Break this mesh's aggregated triangles into a group of distinct vertices
		/// and facets.
		/// </summary>
		/// <param name="delaunay"></param>
		/// <returns></returns>
		public List<Facet> BreakIntoTriangles(bool delaunay)
		{
			// Triangles and smaller faces are returned unchanged in a one-item list.
			if(Vertices.Count <= 3)
				return (new Facet[]{this}).ToList();

			// StartTimer and StopTimer use the same label and must stay paired.
			Timing.StartTimer("Breaking into triangles");
			Matrix4x4 transform; double depth;
			Polygon p = GenerateFacetSpacePolygon(out transform, out depth);
			
			List<Polygon> triangles;
			if(delaunay)
				triangles = p.TriangulateEarCutting(true);
			else
				triangles = p.TriangulateGPC(false);
			
			
			Polyhedron temp = new Polyhedron();
			
			List<Facet> newFacets = new List<Facet>();
			foreach(Polygon tri in triangles)
			{
				// Each 2D triangle is lifted back to 3D with the same transform and depth that
				// produced the polygon.
				Facet f = temp.AddFacet(tri, transform, depth);
				
				// Triangles with holes, with other than three vertices, or with all vertices on
				// one edge are dropped; the rest are turned to face the same side as this facet.
				if(f.contours.Count == 1 && f.contours[0].Vertices.Count == 3 && !f.Malformed())
				{
					if(f.Normal.Dot(Normal) < 0)
						f.Reverse();
					newFacets.Add(f);
				}
			}
			
			Timing.StopTimer("Breaking into triangles");
			return newFacets;
		}

		/// <summary>
		/// Invert the normal of the facet
		/// </summary>
		public void Reverse()
		{
			// Toggling flipNormal as well as negating Normal makes the inversion survive a later
			// CalculateNormal.
			Normal = -Normal;
			flipNormal = !flipNormal;
		}
		#endregion

		/// <summary>
		/// Check is this Facet contains the passed in edge
		/// </summary>
		/// <param name="e"></param>
		/// <returns></returns>
		public bool HasEdge(Edge e)
		{
			return Edges.Any(delegate(Edge e2) {return e2 == e;});
		}

		/// <summary>
		/// Check if this facet is degenerate (one of its edges contains all of its vertices)
		/// </summary>
		/// <returns>True if the facet has an edge that contains every vertex of the facet</returns>
		public bool Malformed()
		{
			// A facet with no edges is never reported as malformed.
			if(Edges.Any(delegate(Edge e) {return Vertices.All(delegate(Vertex v) {return e.ContainsPoint(v.pos);});}))
					return true;
			
			return false;
		}

		public void SanityTest()
		{
		}

		/// <summary>
		/// p1 and p2 are on the same side of line ab when their cross products with ab point the
		/// same way; the −0.00001 tolerance lets a point on the line count as on the same side.
		/// </summary>
		private bool SameSide(Vector3 p1, Vector3 p2, Vector3 a, Vector3 b)
		{
			Vector3 line = b-a;
			Vector3 cp1 = line.CrossProduct(p1-a);
			Vector3 cp2 = (b-a).CrossProduct(p2-a);
			
			return cp1.Dot(cp2) >= -0.00001;
		}

		/// <summary>
		/// Does this triangle contain this point? Only works for triangles (and only makes sense for triangles)
		/// </summary>
		/// <param name="point"></param>
		/// <returns></returns>
		public bool TriangleContainsPoint(Vector3 point)
		{
			if( Vertices.Count != 3)
				throw new Exception("Invalid call of triangle testing function on a facet that is not a triangle");
				
			// Each SameSide call checks that the point lies on the same side of one edge as the
			// opposite vertex, so the point must be on the plane and within all three edges;
			// points on an edge count as inside.
			return Plane.ContainsPoint(point) && SameSide(point,Vertices[0].pos,Vertices[1].pos,Vertices[2].pos) 
				&& SameSide(point, Vertices[1].pos,Vertices[0].pos,Vertices[2].pos) && SameSide(point, Vertices[2].pos, Vertices[0].pos,Vertices[1].pos);
		}

		/// <summary>
		/// Check if this facet consists of the same vertices as the facets provided
		/// </summary>
		/// <param name="f2"></param>
		/// <returns></returns>
		public bool Identical(Facet f2)
		{
			// Vertex order is ignored and matching uses List.Contains, so the same vertices in
			// another winding count as identical.
			return (Vertices.Count == f2.Vertices.Count && Vertices.All(delegate(Vertex v) {return f2.Vertices.Contains(v);}));
		}
	}
}
