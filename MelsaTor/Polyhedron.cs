/*
 * Stores a surface as shared Vertex objects, Edge objects shared between facets and counted by
 * refCount, and Facet objects made of contours. The AddFacet overloads weld incoming positions
 * onto existing vertices within a small tolerance, then create or reuse one edge per consecutive
 * vertex pair and register the facet on it. RemoveFacet reverses that bookkeeping. Tesselate fills
 * each facet's triangle list with triangles whose corners are this polyhedron's vertices, and
 * ClonePolyhedron rebuilds the whole graph by using touchInt as a temporary index.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Tao.OpenGl;
namespace MelsaTor
{
	public class Polyhedron
	{
		public List<Vertex> Vertices = new List<Vertex>();
		public List<Facet> Facets = new List<Facet>();
		private bool edgesDirty = false;
		public List<Edge> Edges = new List<Edge>();
		public bool useVertexNormals = false;
		
		public Polyhedron()
		{
		}
		
		public Polyhedron(Polyhedron r)
		{
			ClonePolyhedron(r);
		}
		
		
		public void AddVertex(Vertex v)
		{
			Vertices.Add(v);
		}//end AddVertex
		
		/// <summary>
		/// Linear search: the first vertex within DistanceSq 0.000001 is reused, so nearby
		/// positions merge into one vertex. Each call costs one pass over Vertices.
		/// </summary>
		public Vertex FindOrGenerateVertex(Vector3 pos)
		{
			foreach(Vertex v in Vertices)
			{
				if(v.pos.DistanceSq(pos) < 0.000001)
					return v;
			}//end for each vertex in vertices
			Vertex vert = new Vertex();
			vert.pos = pos;
			vert.parent = this;
			AddVertex(vert);
			return vert;
		}//end FindOrGenerateVertex
		
		public void InvalidateEdges()
		{
			edgesDirty = true;
		}
		
		/// <summary>
		/// A new edge starts with refCount untouched here; callers increment it once for each facet
		/// that uses it.
		/// </summary>
		public Edge FindOrGenerateEdge(Vertex a, Vertex b)
		{
			foreach(Edge e in Edges)
			{
				if(e.HasVertices(a, b))
					return e;
			}
			
			Edge edge = new Edge();
			edge.a = a;
			edge.b = b;
			Edges.Add(edge);
			edge.parentPolyhedron = this;
			return edge;
		}//end FindOrGenerateEdge	
		
		
		public Facet AddFacet(Polygon facetSpacePolygon, Matrix4x4 worldSpaceToFacetSpace, double facetDepth)
		{
			Facet facet = new Facet();
			facet.parent = this;
			// The transpose undoes worldSpaceToFacetSpace when that matrix is a pure rotation with
			// no translation.
			Matrix4x4 facetSpaceToWorldSpace = worldSpaceToFacetSpace.Transpose;
			
			foreach(Contour2 c in facetSpacePolygon.contours)
			{
				//maybe remove duplicate vertices in contour
				List<Vertex2> list = new List<Vertex2>();
				// Drops a vertex when the next one, wrapping to the first, lies within 0.000001,
				// so the later of two near-duplicates is kept. Example: A, A', B with A close to
				// A' keeps A' and B. If every vertex is at one point the list is empty and no
				// contour is made.
				for(int index = 0; index < c.vertices.Count; index ++)
				{
					Vertex2 v1 = c.vertices[index];
					Vertex2 v2 = c.vertices[(index + 1) % c.vertices.Count];
					if(v1.pos.Distance(v2.pos) > .000001)
						list.Add(v1);
				}//end for each
				
				//if there's a remaining valid contour
				if(list.Count > 0)
				{
					Contour3 contour = facet.CreateContour();
					contour.isHole = c.isHole;
					List<Vertex> vertexList = new List<Vertex>();
					foreach(Vertex2 v in list)
					{
						// The 2D position is lifted to facetDepth on the third axis before mapping
						// back to world space.
						Vector3 worldSpacePos = facetSpaceToWorldSpace * new Vector3(v.pos, facetDepth);
						Vertex vert = FindOrGenerateVertex(worldSpacePos);
						contour.AddVertex(vert);
					}
				}
			}
			
			facet.CalculateNormal();
			Facets.Add(facet);
			
			foreach(Contour3 contour in facet.contours)
			{
				if(contour.Vertices.Count > 1)
				{
					// Consecutive vertices, plus the pair from last back to first, each get an
					// edge; a one-vertex contour gets none. This overload also records edges on
					// the contour, which the other overloads do not.
					for(int index = 0; index < contour.Vertices.Count; index ++)
					{
						Vertex v1 = contour.Vertices[index];
						Vertex v2 = contour.Vertices[(index + 1) % contour.Vertices.Count];
						
						Edge e = FindOrGenerateEdge(v1, v2);
						facet.Edges.Add(e);
						contour.Edges.Add(e);
						e.parentFacets.Add(facet);
						e.refCount ++;
					}
				}//end if there are vertices to add
			}//end for each contour in facet
			return facet;
		}//end AddFacet
		
		/// <summary>
		/// Edges drop out of the list only when no facet uses them any more; vertices are never
		/// removed here.
		/// </summary>
		public void RemoveFacet(Facet f)
		{
			Facets.Remove(f);
			foreach(Edge e in f.Edges)
			{
				e.parentFacets.Remove(f);
				e.refCount --;
				if(e.refCount <= 0)
					Edges.Remove(e);
			}
		}//end RemoveFacet
		
		/// <summary>
		/// Flattens facets into indices into Vertices, with -1 after each facet and -2 at the end.
		/// Example: two triangles give 0, 1, 2, -1, 2, 1, 3, -1, -2.
		/// </summary>
		public int[] FacetData
		{
			get
			{
				List<int> f = new List<int>();
				foreach(Facet facet in Facets)
				{
					foreach(Vertex v in facet.Vertices)
					{
						f.Add(Vertices.IndexOf(v));
					}//end foreach vertex in facet
					f.Add(-1);  //end of facet
				}//end for each facet
				f.Add(-2);  //end of data
				
				return f.ToArray();
			}//end get
		}//end FacetData
		
		public void BuildCube()
		{
			Vector3 TLF = new Vector3(-10, 10, 10);
			Vector3 BLF = new Vector3(-10, -10, 10);
			Vector3 TRF = new Vector3(10, 10, 10);
			Vector3 BRF = new Vector3(10, -10, 10);
			
			Vector3 TLB = new Vector3(-10, 10, -10);
			Vector3 BLB = new Vector3(-10, -10, -10);
			Vector3 TRB = new Vector3(10, 10, -10);
			Vector3 BRB = new Vector3(10, -10, -10);
			
			List<Vector3> cube = new List<Vector3>( new Vector3[] {TLF, BLF, TRF, BRF, TLB, BLB, TRB, BRB});
			
			// Creating the corners first fixes their order in Vertices as TLF through BRB; the
			// facets below then weld onto these same vertices.
			for(int i = 0;i <  8;i ++)
				FindOrGenerateVertex(cube[i]);
			
			List<List<Vector3>> facets =
				new List<List<Vector3>>();
			facets.Add(new List<Vector3>{BRF, TRF, TLF, BLF  });
			facets.Add(new List<Vector3>{BRB, TRB, TRF, BRF});
			facets.Add(new List<Vector3>{BLB, TLB, TRB, BRB});
			facets.Add(new List<Vector3>{BLF, TLF, TLB, BLB});
			facets.Add(new List<Vector3>{TRF, TRB, TLB, TLF});
			facets.Add(new List<Vector3>{BRB, BRF, BLF, BLB});
			
			foreach(List<Vector3> facet in facets)
				AddFacet(new List<List<Vector3>>{facet}, new List<bool>(){false});
		}//end BuildCube
		
		/// <summary>
		/// Only positions move; facet and vertex normals stay as they were until CalculateNormals
		/// runs.
		/// </summary>
		public void ApplyTransformation(Matrix4x4 M)
		{
			foreach(Vertex v in Vertices)
				v.pos = M * v.pos;
		}//end ApplyTransformation
		
		public void BreakTrianglesWithTouchingPoint()
		{
		}//end BreakTrianglesWithTouchingPoint
		
		/// <summary>
		/// Reports true for a NaN facet area, or for two distinct facets with equal vertex counts
		/// where every vertex of one has a vertex of the other within 0.001. Every pair is
		/// compared, so the cost grows with the square of the facet count.
		/// </summary>
		public bool Malformed()
		{
			foreach(Facet f1 in Facets)
			{
				if(double.IsNaN(f1.Area))
					return true;
				foreach(Facet f2 in Facets)
					if(f1 != f2 && f1.Vertices.Count == f2.Vertices.Count && f1.Vertices.All(v1 => f2.Vertices.Any(v2 => (v1.pos.Distance(v2.pos)) < 1E-3)))
						return true;
			}//end for each facet
			return false;
		}//end Malformed
		
		public void SanityTest()
		{
		}//end SanityTest
		
		/// <summary>
		/// isHole is read by the same index as contours, so it needs at least as many entries.
		/// Vertices of every contour, holes included, also go into the facet's own vertex list.
		/// </summary>
		public Facet AddFacet(List<List<Vector3>> contours, List<bool> isHole)
		{
			Facet f = new Facet();
			f.parent = this;


			for(int index = 0; index < contours.Count; index ++)
			{
				List<Vector3> contour = contours[index];

				Contour3 c = f.CreateContour();
				c.isHole = isHole[index];
				
				foreach(Vector3 v3 in contour)
				{
					Vertex v = FindOrGenerateVertex(v3);
					
					c.Vertices.Add(v);
					f.Vertices.Add(v);
				}
			}//end foreach contour
			f.CalculateNormal();
			
			Facets.Add(f);
			
			foreach(Contour3 contour in f.contours)
			{
				if(contour.Vertices.Count > 1)
				{
					for(int index = 0; index < contour.Vertices.Count; index ++)
					{
						Vertex v1 = contour.Vertices[index];
						Vertex v2 = contour.Vertices[(index + 1) % contour.Vertices.Count];
						
						Edge e = FindOrGenerateEdge(v1, v2);
						f.Edges.Add(e);
						e.parentFacets.Add(f);
						e.refCount ++;
					}
				}//end if there are vertices to add
			}//end for each contour in facet
			return f;
		}//end AddFacet
		
		/// <summary>
		/// Rebuilds the facet by position in this polyhedron, welding onto existing vertices; only
		/// contours and isHole are taken from r, not material, flipNormal or its triangles.
		/// </summary>
		public Facet AddFacet(Facet r)
		{
			Facet re = new Facet();
			re.parent = this;
			
			foreach(Contour3 rc in r.contours)
			{				
				Contour3 c = re.CreateContour();
				c.isHole = rc.isHole;
				
				foreach(Vertex v3 in rc.Vertices)
				{
					Vertex v = FindOrGenerateVertex(v3.pos);
					
					c.Vertices.Add(v);
					re.Vertices.Add(v);
				}
			}//end foreach contour
			re.CalculateNormal();
			Facets.Add(re);
			
			foreach(Contour3 contour in re.contours)
			{
				if(contour.Vertices.Count > 1)
				{
					for(int index = 0; index < contour.Vertices.Count; index ++)
					{
						Vertex v1 = contour.Vertices[index];
						Vertex v2 = contour.Vertices[(index + 1) % contour.Vertices.Count];
						
						Edge e = FindOrGenerateEdge(v1, v2);
						re.Edges.Add(e);
						e.parentFacets.Add(re);
						e.refCount ++;
					}
				}//end if there are vertices to add
			}//end for each contour in facet
			return re;
		}//end AddFacet
		
		public void AddFacets(List<Facet> facets)
		{
			foreach(Facet f in facets)
				AddFacet(f);
		}//end AddFacets
			
		/// <summary>
		/// Walks backwards and removes a facet when any earlier facet is Identical to it, so the
		/// first occurrence survives. Example: A, B, A' removes A'. Removing the current index
		/// leaves all lower indices valid.
		/// </summary>
		public void RemoveDuplicateFacets()
		{
			List<Facet> list = new List<Facet>(Facets);
			for(int index = Facets.Count - 1; index >= 0 ; index --)
			{
				Facet f1 = Facets[index];
				
				bool removeF1 = false;
				
				for(int index2 = index - 1; index2 >= 0 && !removeF1; index2 --)
				{
					Facet f2 = Facets[index2];
					
					if(f1.Identical(f2))
					{
						removeF1 = true;
						break;
					}//end if identical
				}//end for each facet before f1
				
				if(removeF1)
					RemoveFacet(f1);
			}//end for each facet
		}//end RemoveDuplicateFacets
		
		public void Tesselate(bool anySmooth)
		{
			foreach(Facet facet in Facets)
			{
				// Facets with fewer than three vertices are skipped and keep whatever triangles
				// they had.
				if(facet.Vertices.Count < 3)
					continue;
				List<Facet> facets = facet.BreakIntoTriangles(anySmooth);
				List<Facet> triangles = new List<Facet>();
				foreach(Facet tri in facets)
				{
					for(int i = 0; i < tri.contours[0].Vertices.Count; i ++)
					{
						// Each triangle corner is first matched to an existing vertex within
						// DistanceSq 1E-10, then by FindOrGenerateVertex's looser 0.000001, and a
						// new vertex is added only if neither finds one.
						Vertex v = Vertices.FirstOrDefault(vv => vv.pos.DistanceSq(tri.contours[0].Vertices[i].pos) < 1E-10);
						if(v == null)
							v = FindOrGenerateVertex(tri.contours[0].Vertices[i].pos);
						tri.contours[0].Vertices[i] = v;
					}
					
					if(tri.contours[0].Vertices.All(v => v != null))
					{
						triangles.Add(tri);
						double area = tri.Area;
					}
				}
				facet.tesselatedTriangles = triangles;
				// flipNormal is reset only when the facet broke into more than one triangle.
				if(facet.tesselatedTriangles.Count > 1)
					facet.flipNormal = false;
				facet.CalculateNormal();
			}
		}
		
		/// <summary>
		/// Each vertex normal is the normalized sum of the normals of the facets that list it, with
		/// every facet counting equally whatever its area.
		/// </summary>
		public void CalculateNormals()
		{
			foreach(Vertex v in Vertices)
				v.Normal = Vector3.ZERO;
			foreach(Facet f in Facets)
			{
				f.CalculateNormal();
				foreach(Vertex v in f.Vertices)
					v.Normal += f.Normal;
			}
			foreach(Vertex v in Vertices)
				v.Normal.Normalize();
		}
		
		public void Clear()
		{
			Edges.Clear();
			Facets.Clear();
			Vertices.Clear();
		}

		/// <summary>
		/// Needs exact equality, unlike the tolerance in FindOrGenerateVertex, and returns null
		/// when nothing matches.
		/// </summary>
		public Vertex FindVertexByPosition(Vector3 pos)
		{
			foreach (Vertex V in Vertices)
			{
				if (V.pos == pos)
				{
					return V;
				}
			}

			return null;
		}

		/// <summary>
		/// Matches a and b in that order only, and First throws InvalidOperationException when no
		/// edge matches.
		/// </summary>
		public Edge FindEdgeByPositions(Vector3 a, Vector3 b)
		{
			return Edges.First(e => e.a.pos == a && e.b.pos == b);
		}

		/// <summary>
		/// Vertices are copied first, then their connection lists, then edges, then facets, because
		/// each later step looks up earlier copies by index.
		/// </summary>
		public void ClonePolyhedron(Polyhedron poly)
		{
			for(int index = 0;index<poly.Vertices.Count;index ++)
			{
				//clone vertices
				Vertex original = poly.Vertices[index];
				// touchInt on the source vertex is overwritten with its index so references
				// elsewhere in the source can be mapped to the copy.
				original.touchInt = index;
				Vertex V = new Vertex();
				V.parent = this;
				V.pos = original.pos;
				V.Normal = original.Normal;
				V.isRim = original.isRim;
				V.touchInt = original.touchInt;
				V.smoothingType = original.smoothingType;
				V.parentSharpFacet = original.parentSharpFacet;
				AddVertex(V);
			}
			//clone vertex connections
			foreach(Vertex original in poly.Vertices)
			{
				// Vertices[touchInt] finds the copy only if this polyhedron started empty, as it
				// does from the copy constructor.
				Vertex V = Vertices[original.touchInt];
				V.connectedVertices = original.connectedVertices.Select(rc => Vertices[rc.touchInt]).ToUniqueList();
				V.connectedVerticesX = original.connectedVerticesX.Select(rc => Vertices[rc.touchInt]).ToUniqueList();
				V.connectedVerticesY = original.connectedVerticesY.Select(rc => Vertices[rc.touchInt]).ToUniqueList();
				V.connectedVerticesZ = original.connectedVerticesZ.Select(rc => Vertices[rc.touchInt]).ToUniqueList();
				V.connectedSharpVertices = original.connectedSharpVertices.Select(rc => Vertices[rc.touchInt]).ToUniqueList();
			}
			for(int index = 0;index<poly.Edges.Count;index ++)
			{
				//clone edges and facets
				Edge original = poly.Edges[index];
				// The source edge's touchInt is overwritten too, so facets below can find their
				// edge copies by index.
				original.touchInt = index;
				Edge edge = new Edge();
				edge.parentPolyhedron = this;
				edge.refCount = original.refCount;
				edge.a = Vertices[original.a.touchInt];
				edge.b = Vertices[original.b.touchInt];
				Edges.Add(edge);
			}
			
			foreach(Facet original in poly.Facets)
			{
				Facet re = new Facet();
				re.parent = this;
				re.Normal = original.Normal;
				re.material = original.material;
				re.flipNormal = original.flipNormal;
				foreach(Vertex v in original.Vertices)
				{
					re.Vertices.Add(Vertices[v.touchInt]);
				}
				foreach(Contour3 contour in original.contours)
				{
					Contour3 ne = re.CreateContour();
					ne.isHole = contour.isHole;
					foreach(Vertex v in contour.Vertices)
						ne.Vertices.Add(Vertices[v.touchInt]);
				}
				
				// Triangles are rebuilt on the cloned vertices with their normals and flipNormal,
				// but no edges are made for them.
				foreach(Facet tri in original.tesselatedTriangles)
				{
					Facet newTri = new Facet();
					newTri.parent = this;
					newTri.Normal = tri.Normal;
					newTri.flipNormal = tri.flipNormal;
					Contour3 newContour = newTri.CreateContour();
					foreach(Vertex v in tri.contours[0].Vertices)
					{
						newContour.Vertices.Add(Vertices[v.touchInt]);
						newTri.Vertices.Add(Vertices[v.touchInt]);
					}
					re.tesselatedTriangles.Add(newTri);
				}
				//get edges and fix facet's and edges' references
				foreach(Edge edge in original.Edges)
				{
					Edge mine = Edges[edge.touchInt];
					re.Edges.Add(mine);
					// Edge copies get their parent facets here, while refCount was copied
					// unchanged above.
					mine.parentFacets.Add(re);
				}
				Facets.Add(re);
			}
		}
	}
}
