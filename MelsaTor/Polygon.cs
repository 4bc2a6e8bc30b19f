/*
 * Represents a 2D shape as one or more contours over a flat vertex list and a deduplicated edge
 * list, plus a cached list of triangles. Triangulation works in two ways. Ear cutting works on a
 * deep copy, cutting the widest-angled ear each step, and can then flip edges toward Delaunay. The
 * other way converts to GPC triangle strips. Boolean operations marshal both operands into
 * CoTaskMem for the native GPC clipper, copy the result back, and free every buffer in a finally
 * block. The serialization properties rebuild contours from position arrays. SerializationData
 * must be assigned before SerializationData2, because the closed flags index contours that
 * SerializationData creates.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Tao.OpenGl;
using System.Linq;

namespace MelsaTor
{
	[Serializable]
	public class Polygon
	{
		#region Closed Polygon code
		/// <summary>
		/// Additional info for closed polygons
		/// </summary>
		[XmlIgnore]
		public List<Vertex2> vertices = new List<Vertex2>();
		/// <summary>
		/// Shared across contours; FindOrGenerateEdge keeps each Edge2.index equal to its position
		/// here.
		/// </summary>
		[XmlIgnore]
		public List<Edge2> edges = new List<Edge2>();
		[XmlIgnore]
		public List<Contour2> contours = new List<Contour2>();

		/// <summary>
		/// Recomputed on every read from the flat vertex list; nothing is cached.
		/// </summary>
		public BoundingBox2 BoundingBox
		{
			get
			{
				BoundingBox2 bb = new BoundingBox2();
				foreach (Vertex2 v in vertices)
				{
					bb.AddPoint(v.pos);
				}
				return bb;
			}
		}

		/// <summary>
		/// The getter emits one position array per contour. The setter appends new contours and
		/// does not remove existing ones.
		/// </summary>
		public Vector2[][] SerializationData
		{
			get
			{
				return contours.Select (c => c.vertices.Select (v => v.pos).ToArray ()).ToArray ();
			}
			set
			{
				foreach (Vector2[] vertPositions in value)
				{
					Contour2 c = CreateContour ();
					foreach (Vector2 v in vertPositions)
					{
						c.AddVertex (v);
					}
				}
			}
		}
		/// <summary>
		/// Parallel to SerializationData. The setter writes contours[i], so at least value.Length
		/// contours must already exist.
		/// </summary>
		public bool[] SerializationData2
		{
			get
			{
				return contours.Select (c => c.Closed).ToArray ();
			}
			set
			{
				for (int i = 0; i < value.Length; i++)
				{
					contours[i].Closed = value[i];
				}
			}
		}
		/// <summary>
		/// Whether edges have been generated.  Setting it to true generates them
		/// </summary>
		public bool SerializationEdgesGenerated
		{
			get
			{
				return edges.Count > 0;
			}
			// Assigning false does nothing; existing edges are kept.
			set
			{
				if (value)
				{
					GenerateEdges ();
				}
			}
		}
		/// <summary>
		/// Each read builds a new square of side 2,000,000 centred on the origin, as one contour.
		/// </summary>
		public static Polygon HugeSquare
		{
			get
			{
				Polygon p = new Polygon ();
				Contour2 c = p.CreateContour ();
				c.AddVertex (new Vector2 (-1E+6, -1E+6));
				c.AddVertex (new Vector2 (-1E+6,  1E+6));
				c.AddVertex (new Vector2 ( 1E+6,  1E+6));
				c.AddVertex (new Vector2 ( 1E+6, -1E+6));
				return p;
			}
		}

		/// <summary>
		/// Gets the area taken up by the polygon.
		/// </summary>
		/// <value>The area.</value>
		public double Area
		{
			get
			{
				// Sums the areas the contours report.
				return contours.Sum (c => c.Area);
			}
		}

		/// <summary>
		/// Rebuilds all edge links from scratch, clearing polygon, contour and vertex edge lists
		/// first. An open contour of n vertices gets n-1 edges. A closed one gets n: with 4
		/// vertices, j=3 wraps j1 from 4 to 0.
		/// </summary>
		public void GenerateEdges ()
		{
			edges.Clear ();
			foreach (Contour2 c in contours)
			{
				c.edges.Clear ();
				foreach (Vertex2 v in c.vertices)
					v.connectedEdges.Clear ();
				int maxVertIndex = c.vertices.Count - 1;
				if (c.Closed)
				{
					maxVertIndex++;
				}
				for (int j = 0; j < maxVertIndex; j++)
				{
					int j1 = j + 1;
					if (j1 >= c.vertices.Count)
					{
						j1 = 0;
					}
					Vertex2 v = c.vertices[j];
					Vertex2 v1 = c.vertices[j1];
					// Edges with the same endpoints are reused, so two contours touching at an
					// edge share one Edge2.
					Edge2 e = FindOrGenerateEdge (v, v1);
					c.edges.Add (e);
					v.connectedEdges.Add (e);
					v1.connectedEdges.Add (e);
				}
			}
		}

		/// <summary>
		/// The contour is registered in contours before it is returned.
		/// </summary>
		public Contour2 CreateContour ()
		{
			Contour2 c = new Contour2 (this);
			contours.Add (c);
			return c;
		}
		/// <summary>
		/// Appends to the flat list only; no contour receives the vertex here.
		/// </summary>
		protected Vertex2 AddVertex (Vector2 pos)
		{
			Vertex2 v = new Vertex2 (this, pos);
			vertices.Add (v);
			return v;
		}

		/// <summary>
		/// Inserts into the flat list only; contour vertex lists are not touched.
		/// </summary>
		public Vertex2 InsertVertex (int index, Vector2 pos)
		{
			Vertex2 v = new Vertex2 (this, pos);
			vertices.Insert (index, v);
			return v;
		}

		/// <summary>
		/// Linear search over all edges. A new edge's index is the count before adding, which keeps
		/// index equal to list position.
		/// </summary>
		public Edge2 FindOrGenerateEdge (Vertex2 a, Vertex2 b)
		{
			Edge2 e = edges.FirstOrDefault(eCheck => eCheck.HasVertices(a, b));
			if (e == null)
			{
				e = new Edge2 ();
				e.a = a;
				e.b = b;
				e.index = edges.Count;
				edges.Add (e);
			}
			return e;
		}

		public void Clear ()
		{
			vertices.Clear ();
			edges.Clear ();
			contours.Clear ();
		}

		/// <summary>
		/// Copies positions in flat-list order, spanning all contours.
		/// </summary>
		public Vector2[] Positions
		{
			get
			{
				Vector2[] ret = new Vector2[vertices.Count];
				for (int i = 0; i < vertices.Count; i++)
				{
					ret[i] = vertices[i].pos;
				}
				return ret;
			}
		}

		/// <summary>
		/// Mirrors indexes around the new order. With 5 vertices, index 0 becomes 4. This assumes
		/// each index equalled its position before the reversal. Edge endpoints are swapped so each
		/// edge runs in the new direction.
		/// </summary>
		public void Reverse ()
		{
			vertices.Reverse ();
			foreach (Vertex2 v in vertices)
			{
				v.index = (vertices.Count - 1) - v.index;
			}
			foreach (Contour2 c in contours)
			{
				c.vertices.Reverse ();
			}
			edges.Reverse ();
			foreach (Edge2 e in edges)
			{
				e.index = (edges.Count - 1) - e.index;
				Tools.Swap (ref e.a, ref e.b);
			}
		}
		/// <summary>
		/// Keeps a vertex only when the next one, cyclically, has a different position. For A,A,B,
		/// the first A is dropped and the second A and B are kept. If all positions are equal, the
		/// contour becomes empty. Only contour lists change; the flat list and edges stay as they
		/// were.
		/// </summary>
		public void DeleteRepeatedVertices ()
		{
			foreach (Contour2 c in contours)
			{
				if (c.vertices.Count >= 2)
				{
					List<Vertex2> newVertices = new List<Vertex2> ();
					for (int i = 0; i < c.vertices.Count; i++)
					{
						Vertex2 vert = c.vertices[i];
						Vertex2 nextVert = c.vertices[(i + 1) % c.vertices.Count];
						if (nextVert.pos != vert.pos)
						{
							newVertices.Add (vert);
						}
					}
					c.vertices = newVertices;
				}
			}
		}

		/// <summary>
		/// Exact equality, with no tolerance.
		/// </summary>
		public bool HasVertexPosition (Vector2 pos)
		{
			return vertices.Any(vertex => vertex.pos == pos);
		}
		#endregion
		#region Triangle-soup-based polygon code
		/// <summary>
		/// Triangles produced by tesselation
		/// </summary>
		[XmlIgnore]
		public List<Polygon> tesselatedTriangles = new List<Polygon> ();
		#endregion

		public Polygon ()
		{
		}
		/// <summary>
		/// Deep copy. Triangles are copied recursively, and contours are rebuilt from positions
		/// with their Closed and isHole flags.
		/// </summary>
		public Polygon (Polygon r)
		{
			foreach (Polygon t in r.tesselatedTriangles)
			{
				Polygon nt = new Polygon (t);
				tesselatedTriangles.Add (nt);
			}
			foreach (Contour2 c in r.contours)
			{
				Contour2 nc = CreateContour ();
				nc.Closed = c.Closed;
				nc.isHole = c.isHole;
				foreach (Vertex2 v in c.vertices)
				{
					nc.AddVertex (v.pos);
				}
			}
			foreach (Edge2 e in r.edges)
			{
				Edge2 ne = new Edge2 ();
				// Looks up endpoints by the source vertex's index. This requires the rebuilt
				// vertices to appear in the same order as the source's flat list.
				ne.a = vertices[e.a.index];
				ne.b = vertices[e.b.index];
				ne.index = edges.Count;
				edges.Add (ne);
			}
		}
		/// <summary>
		/// Builds one contour; Closed keeps its default.
		/// </summary>
		public Polygon (IEnumerable<Vector2> points)
		{
			Contour2 c = CreateContour ();
			foreach (Vector2 v in points)
			{
				c.AddVertex (v);
			}
		}
		/// <summary>
		/// Copies positions only; the given Vertex2 objects are not shared.
		/// </summary>
		public Polygon (Vertex2 v0, Vertex2 v1, Vertex2 v2)
		{
			Contour2 c = CreateContour ();
			c.AddVertex (v0.pos);
			c.AddVertex (v1.pos);
			c.AddVertex (v2.pos);
		}
		public Polygon (Vector2 v0, Vector2 v1, Vector2 v2)
		{
			Contour2 c = CreateContour ();
			c.AddVertex (v0);
			c.AddVertex (v1);
			c.AddVertex (v2);
		}

		/// <summary>
		/// Translates the polygon
		/// </summary>
		/// <param name="offset">Amount to translate</param>
		public void Translate (Vector2 offset)
		{
			foreach (Vertex2 v in vertices)
			{
				v.pos += offset;
			}
			// Triangle vertices are separate objects, so they are moved separately.
			foreach (Polygon t in tesselatedTriangles)
				foreach (Vertex2 v in t.vertices)
				{
					v.pos += offset;
				}
		}

		/// <summary>
		/// Take in a 2x2 matrix and apply it to all points
		/// </summary>
		/// <param name="M"></param>
		public void ApplyTransformation (Matrix2x2 M)
		{
			foreach (Vertex2 v in vertices)
			{
				v.pos = M * v.pos;
			}
			foreach (Polygon t in tesselatedTriangles)
				foreach (Vertex2 v in t.vertices)
				{
					v.pos = M * v.pos;
				}
		}

		/// <summary>
		/// Take in a 4x4 matrix and apply it to all points
		/// </summary>
		/// <param name="M"></param>
		public void ApplyTransformation (Matrix4x4 M)
		{
			foreach (Vertex2 v in vertices)
			{
				// Lifts each point to 3D with z=0, multiplies, and keeps the 2D part of the
				// result.
				v.pos = (M * (new Vector3 (v.pos, 0))).Vector2;
			}
			foreach (Polygon t in tesselatedTriangles)
				foreach (Vertex2 v in t.vertices)
				{
					v.pos = (M * (new Vector3 (v.pos, 0))).Vector2;
				}
		}

		public void Tesselate ()
		{
			// Clearing empties the old list object before it is replaced, so any holder of that
			// list sees it empty.
			tesselatedTriangles.Clear ();
			tesselatedTriangles = TriangulateEarCutting (false);
		}
		public void TesselateFast ()
		{
			tesselatedTriangles.Clear ();
			// Uses GPC triangle strips instead of ear cutting.
			tesselatedTriangles = TriangulateGPC (false);
		}
		/// <summary>
		/// Order-sensitive exact comparison. The same contour starting at a different vertex
		/// compares unequal.
		/// </summary>
		public bool SamePoints (Polygon b)
		{
			if (contours.Count != b.contours.Count)
			{
				return false;
			}
			for (int i = 0; i < contours.Count; i++)
			{
				if (contours[i].NumVertices != b.contours[i].NumVertices)
				{
					return false;
				}
				for (int j = 0; j < contours[i].NumVertices; j++)
				{
					if (contours[i].vertices[j].pos != b.contours[i].vertices[j].pos)
					{
						return false;
					}
				}
			}
			return true;
		}

		public Contour2 AddCircle (Vector2 pos, double radius)
		{
			Contour2 c = CreateContour ();
			// Adds a vertex every π/10 radians, from angle 0 upward.
			for (double theta = 0; theta < 2 * Math.PI; theta += Math.PI / 10)
			{
				c.AddVertex (pos + new Vector2 (Math.Cos (theta), Math.Sin (theta)) * radius);
			}
			return c;
		}

		/// <summary>
		/// Vertices are compared by reference. Vertices flagged Convex are skipped, so only
		/// non-convex ones can block an ear.
		/// </summary>
		protected static bool IsEar (Contour2 c, Vertex2 v0, Vertex2 v1, Vertex2 v2)
		{
			return c.vertices.All(v => v == v0 || v == v1 || v == v2 || v.Convex || !GeometryFuncs.TriangleContainsPoint(v0.pos, v1.pos, v2.pos, v.pos));
		}

		/// <summary>
		/// Among convex ear tips, picks the one whose triangle has the largest smallest angle,
		/// using the law of cosines. Clamping keeps Acos inside its domain despite rounding. For an
		/// equilateral triangle each r is 0.5, so every angle is π/3. Returns -1 when no ear
		/// exists.
		/// </summary>
		protected static int FindEar (Contour2 c)
		{
			double maxMinAngle = Double.MinValue;
			int maxEarIndex = -1;

			for (int i = 0; i < c.vertices.Count; i++)
			{
				if (c.vertices[i].Convex)
				{
					Vertex2 vm1 = c.vertices[(i - 1 + c.vertices.Count) % c.vertices.Count];
					Vertex2 v0 = c.vertices[i];
					Vertex2 vp1 = c.vertices[(i + 1) % c.vertices.Count];
					if (IsEar (c, vm1, v0, vp1))
					{
						double d1 = vm1.pos.Distance (v0.pos);
						double d2 = vm1.pos.Distance (vp1.pos);
						double d3 = v0.pos.Distance (vp1.pos);
						double r = Tools.Clamp((Math.Pow (d2, 2) + Math.Pow (d3, 2) - Math.Pow (d1, 2)) / (2 * d2 * d3), -1, 1);
						double a1 = Math.Acos (r);
						r = Tools.Clamp((Math.Pow (d1, 2) + Math.Pow (d3, 2) - Math.Pow (d2, 2)) / (2 * d1 * d3), -1, 1);
						double a2 = Math.Acos (r);
						r = Tools.Clamp((Math.Pow (d1, 2) + Math.Pow (d2, 2) - Math.Pow (d3, 2)) / (2 * d1 * d2), -1, 1);
						double a3 = Math.Acos (r);
						double minAngle = Math.Min (a1, Math.Min (a2, a3));
						if (minAngle > maxMinAngle)
						{
							maxMinAngle = minAngle;
							maxEarIndex = i;
						}
					}
				}
			}
			return maxEarIndex;
		}

		public List<Polygon> TriangulateEarCutting (bool delaunay)
		{
			// An empty polygon returns an empty list instead of failing on index access.
			if (contours.Count == 0 || vertices.Count == 0)
			{
				return new List<Polygon> ();
			}
			// Works on a deep copy so reversing contours leaves this polygon unchanged. isHole is
			// not consulted; each contour is triangulated on its own.
			Polygon source = new Polygon (this);
			List<Polygon> ret = new List<Polygon> ();
			foreach (Contour2 c in source.contours)
			{
				if (!c.Clockwise)
				{
					c.Reverse ();
				}
				if (c.vertices.Count >= 3)
				{
					#region No Triangulation Required
					if (c.vertices.Count == 3)
					{
						Polygon poly = new Polygon ();
						Contour2 nc = poly.CreateContour ();
						nc.AddVertex (c.vertices[0].pos);
						nc.AddVertex (c.vertices[1].pos);
						nc.AddVertex (c.vertices[2].pos);
						ret.Add (poly);
						continue;
					}
					#endregion
					Polygon cPoly = new Polygon ();
					Contour2 cContour = cPoly.CreateContour ();
					foreach (Vertex2 v in c.vertices)
					{
						cContour.AddVertex (v.pos);
					}
					// Each pass emits the chosen ear, then builds a new contour without its tip.
					// Vertex flags are therefore recomputed on fresh objects.
					while (cContour.vertices.Count > 3)
					{
						int maxEarIndex = FindEar (cContour);
						if (maxEarIndex == -1)
						{
							break;
						}
						Polygon nPoly = new Polygon ();
						Contour2 nc = nPoly.CreateContour ();
						int i1 = (maxEarIndex - 1 + cContour.vertices.Count) % cContour.vertices.Count;
						int i2 = maxEarIndex;
						int i3 = (maxEarIndex + 1) % cContour.vertices.Count;
						nc.AddVertex (cContour.vertices[i1].pos);
						nc.AddVertex (cContour.vertices[i2].pos);
						nc.AddVertex (cContour.vertices[i3].pos);
						ret.Add (nPoly);
						Polygon newCPoly = new Polygon ();
						Contour2 newCContour = newCPoly.CreateContour ();
						for (int cvc = 0; cvc < cContour.vertices.Count; cvc++)
						{
							if (cvc != maxEarIndex)
							{
								newCContour.AddVertex (cContour.vertices[cvc].pos);
							}
						}
						cPoly = newCPoly;
						cContour = cPoly.contours[0];
					}
					// The remainder is kept only when exactly three vertices are left. If the loop
					// stopped because no ear was found, the larger remainder is dropped.
					if (cPoly.contours[0].vertices.Count == 3)
					{
						ret.Add (cPoly);
					}
				}
			}

			if (delaunay)
			{
				MakeDelaunay (source, ref ret);
			}

			//Record the index of the matching original vertex for each triangle vertex
			foreach (Polygon p in ret)
			{
				foreach (Vertex2 v in p.vertices)
				{
					// Stores the index of the exactly matching vertex in this polygon's flat list,
					// or -1 if there is none.
					v.touchInt = vertices.FindIndex(vCheck => vCheck.pos == v.pos);
				}
			}

			return ret;
		}

		public double Distance (Vector2 point)
		{
			// Enumerable.Min throws on a polygon with no contours.
			return contours.Min (c => c.Distance (point));
		}
		public Vector2 ClosestPointOnEdge (Vector2 point)
		{
			return contours.Select (c => c.ClosestPointOnEdge (point)).ArgMin (p => p.Distance (point));
		}
		public Vertex2 FindClosestVertex (Vector2 point)
		{
			double distance;
			return FindClosestVertex (point, out distance);
		}
		/// <summary>
		/// Linear scan where only a strictly smaller distance replaces the current vertex, so the
		/// first of equal candidates wins. With no vertices it returns null and leaves distance at
		/// Double.MaxValue.
		/// </summary>
		public Vertex2 FindClosestVertex (Vector2 point, out double distance)
		{
			distance = Double.MaxValue;
			Vertex2 ret = null;
			foreach (Vertex2 v in vertices)
			{
				if (v.pos.Distance (point) < distance)
				{
					distance = v.pos.Distance (point);
					ret = v;
				}
			}
			return ret;
		}

		/// <summary>
		/// Copies a native GPC polygon into managed contours, stepping pointers by each marshalled
		/// struct's size. It does not free the native memory; the caller owns it.
		/// </summary>
		public Polygon (GpcWrapper.gpc_polygon poly)
		{
			if (poly.num_contours == 0)
			{
				return;
			}
			int[] hole = new int[poly.num_contours];
			System.Runtime.InteropServices.Marshal.Copy (poly.hole, hole, 0, poly.num_contours);
			IntPtr pContour = poly.contour;
			for (int loop = 0; loop < poly.num_contours; loop++)
			{
				Contour2 contour = CreateContour ();
				contour.isHole = hole[loop] != 0;
				GpcWrapper.gpc_vertex_list contourList = (GpcWrapper.gpc_vertex_list) System.Runtime.InteropServices.Marshal.PtrToStructure(pContour, typeof(GpcWrapper.gpc_vertex_list));
				IntPtr pointer = contourList.vertex;
				for (int vloop = 0; vloop < contourList.num_vertices; vloop++)
				{
					GpcWrapper.gpc_vertex v = (GpcWrapper.gpc_vertex) System.Runtime.InteropServices.Marshal.PtrToStructure(pointer, typeof(GpcWrapper.gpc_vertex));
					contour.AddVertex (new Vector2 (v.x, v.y));
					pointer = (IntPtr)((long)pointer + System.Runtime.InteropServices.Marshal.SizeOf(v));
				}
				pContour = (IntPtr)((long)pContour + System.Runtime.InteropServices.Marshal.SizeOf(contourList));
			}
		}
		/// <summary>
		/// Allocates CoTaskMem for the hole flags, the contour array and each vertex array. The
		/// caller must release them with FreeGpcPolygon. With zero contours nothing is allocated.
		/// </summary>
		protected GpcWrapper.gpc_polygon GpcPolygon
		{
			get
			{
				GpcWrapper.gpc_polygon ret = new GpcWrapper.gpc_polygon();
				ret.num_contours = contours.Count;
				if (contours.Count == 0)
				{
					return ret;
				}
				int[] holes = new int[contours.Count];
				int loop;
				for (loop = 0; loop < contours.Count; loop++)
				{
					holes[loop] = contours[loop].isHole ? 1 : 0;
				}
				ret.hole = System.Runtime.InteropServices.Marshal.AllocCoTaskMem(contours.Count * System.Runtime.InteropServices.Marshal.SizeOf(holes[0]));
				System.Runtime.InteropServices.Marshal.Copy (holes, 0, ret.hole, contours.Count);

				ret.contour = System.Runtime.InteropServices.Marshal.AllocCoTaskMem(contours.Count * System.Runtime.InteropServices.Marshal.SizeOf (new GpcWrapper.gpc_vertex_list()));
				IntPtr pointer = ret.contour;
				for (int cloop = 0; cloop < contours.Count; cloop++)
				{
					GpcWrapper.gpc_vertex_list vertexList = new GpcWrapper.gpc_vertex_list();
					vertexList.num_vertices = contours[cloop].vertices.Count;
					//Allocate memory;
					vertexList.vertex = System.Runtime.InteropServices.Marshal.AllocCoTaskMem (contours[cloop].vertices.Count * System.Runtime.InteropServices.Marshal.SizeOf (new GpcWrapper.gpc_vertex()));
					//Loop around, copying vertices.
					IntPtr p = vertexList.vertex;
					for (int vloop = 0; vloop < contours[cloop].vertices.Count; vloop++)
					{
						GpcWrapper.gpc_vertex vertex = new GpcWrapper.gpc_vertex();
						vertex.x = contours[cloop].vertices[vloop].pos.X;
						vertex.y = contours[cloop].vertices[vloop].pos.Y;
						System.Runtime.InteropServices.Marshal.StructureToPtr(vertex, p, false);
						//advance to next position;
						p = (IntPtr)((long)p + System.Runtime.InteropServices.Marshal.SizeOf (vertex));
					}
					System.Runtime.InteropServices.Marshal.StructureToPtr(vertexList, pointer, false);
					pointer = (IntPtr)((long)pointer + System.Runtime.InteropServices.Marshal.SizeOf (vertexList));
				}

				return ret;
			}
		}
		/// <summary>
		/// Snaps each vertex of b onto any vertex of a closer than 1E-5 (a squared distance under
		/// 1E-10). This changes b itself. When several vertices of a qualify, the last match wins.
		/// </summary>
		protected static Polygon Clip (GpcWrapper.GpcOperation op, Polygon a, Polygon b)
		{
			//GPC has issues with floating point precision
			foreach (Vertex2 bv in b.vertices)
			{
				foreach (Vertex2 av in a.vertices)
				{
					if (av.pos.DistanceSq (bv.pos) < 1E-10)
					{
						bv.pos = av.pos;
					}
				}
			}

			GpcWrapper.gpc_polygon result = new GpcWrapper.gpc_polygon();
			GpcWrapper.gpc_polygon poly1 = a.GpcPolygon;
			GpcWrapper.gpc_polygon poly2 = b.GpcPolygon;
			try
			{
				GpcWrapper.GpcWrapper.gpc_polygon_clip (op, ref poly1, ref poly2, ref result);
				// The managed copy is built before the finally block frees result.
				return new Polygon (result);
			}
			catch (System.Exception e)
			{
				Logging.RecoverableError ("Polygon clipping failed: " + e.Message);
				return new Polygon ();
			}
			finally
			{
				FreeGpcPolygon (poly1);
				FreeGpcPolygon (poly2);
				// result was filled by GPC, so GPC's own free releases it. The operands were
				// allocated here and go through FreeGpcPolygon.
				GpcWrapper.GpcWrapper.gpc_free_polygon (ref result);
			}
		}

		/// <summary>
		/// Frees what GpcPolygon allocated.
		/// </summary>
		static void FreeGpcPolygon (GpcWrapper.gpc_polygon poly)
		{
			// Each contour's vertex array is freed before the contour array that holds its
			// pointer.
			IntPtr pointer = poly.contour;
			for (int loop = 0; loop < poly.num_contours; loop++)
			{
				GpcWrapper.gpc_vertex_list contourList = (GpcWrapper.gpc_vertex_list) System.Runtime.InteropServices.Marshal.PtrToStructure(pointer, typeof(GpcWrapper.gpc_vertex_list));
				System.Runtime.InteropServices.Marshal.FreeCoTaskMem (contourList.vertex);
				pointer = (IntPtr)((long)pointer + System.Runtime.InteropServices.Marshal.SizeOf(contourList));
			}
			System.Runtime.InteropServices.Marshal.FreeCoTaskMem (poly.hole);
			System.Runtime.InteropServices.Marshal.FreeCoTaskMem (poly.contour);
		}

		protected List<Polygon> GetUnoptimizedTriangles()
		{
			// The input is freed once the strip exists, and the strip is freed once it has been
			// copied to managed triangles.
			GpcWrapper.gpc_polygon thisGPC = GpcPolygon;
			GpcWrapper.gpc_tristrip strip = new GpcWrapper.gpc_tristrip();
			GpcWrapper.GpcWrapper.gpc_polygon_to_tristrip (ref thisGPC, ref strip);
			FreeGpcPolygon (thisGPC);
			List<Polygon> triangles = gpc_tristrip_ToPolygons (strip);
			GpcWrapper.GpcWrapper.gpc_free_tristrip (ref strip);
			return triangles;
		}
		private static List<Polygon> gpc_tristrip_ToPolygons(GpcWrapper.gpc_tristrip gpc_strip)
		{
			List<Polygon> triangles = new List<Polygon>();
			IntPtr pStrip = gpc_strip.strip;
			for (int i = 0; i < gpc_strip.num_strips; i++)
			{
				GpcWrapper.gpc_vertex_list lstrip = (GpcWrapper.gpc_vertex_list) System.Runtime.InteropServices.Marshal.PtrToStructure (pStrip, typeof(GpcWrapper.gpc_vertex_list));
				IntPtr pVertex = lstrip.vertex;
				List<Vector2> stripVertices = new List<Vector2>();
				for (int j = 0; j < lstrip.num_vertices; j++)
				{
					GpcWrapper.gpc_vertex v = (GpcWrapper.gpc_vertex) System.Runtime.InteropServices.Marshal.PtrToStructure (pVertex, typeof(GpcWrapper.gpc_vertex));
					stripVertices.Add (new Vector2 (v.x, v.y));
					pVertex = (IntPtr)((long)pVertex + System.Runtime.InteropServices.Marshal.SizeOf (v));
				}
				// A strip of n vertices gives n-2 triangles from consecutive triples: A,B,C,D
				// yields ABC and BCD.
				for (int j = 2; j < stripVertices.Count; j++)
				{
					Polygon poly = new Polygon ();
					Contour2 c = poly.CreateContour ();
					c.AddVertex (stripVertices[j - 2]);
					c.AddVertex (stripVertices[j - 1]);
					c.AddVertex (stripVertices[j]);
					triangles.Add (poly);
				}
				pStrip = (IntPtr)((long)pStrip + System.Runtime.InteropServices.Marshal.SizeOf (lstrip));
			}
			return triangles;
		}

		public static Polygon Intersection (Polygon a, Polygon b)
		{
			if (a.contours.Count == 0 || b.contours.Count == 0)
			{
				return new Polygon();
			}
			return Clip (GpcWrapper.GpcOperation.Intersection, a, b);
		}
		public static Polygon Union (Polygon a, Polygon b)
		{
			// Returns the other operand itself, not a copy.
			if (a.contours.Count == 0)
			{
				return b;
			}
			if (b.contours.Count == 0)
			{
				return a;
			}
			return Clip (GpcWrapper.GpcOperation.Union, a, b);
		}
		public static Polygon Difference (Polygon a, Polygon b)
		{
			// Returns a itself when either operand is empty.
			if (a.contours.Count == 0 || b.contours.Count == 0)
			{
				return a;
			}
			return Clip (GpcWrapper.GpcOperation.Difference, a, b);
		}
		public static Polygon Xor (Polygon a, Polygon b)
		{
			// Has no empty-operand check and always goes through Clip.
			return Clip (GpcWrapper.GpcOperation.XOr, a, b);
		}
		
		public List<Polygon> TriangulateGPC (bool delaunay)
		{
			List<Polygon> unoptimized = GetUnoptimizedTriangles();
			return unoptimized;
		}

		/// <summary>
		/// Builds an adjacency graph of triangle positions and finds the first shared edge whose
		/// two opposite angles sum to more than π plus 1E-4. It flips that edge and rebuilds the
		/// graph. Opposite angles of 100° and 100° sum to 200°, which exceeds 180°, so that edge
		/// flips. The loop ends after a pass with no flip.
		/// </summary>
		protected static void MakeDelaunay(Polygon poly, ref List<Polygon> triangles)
		{
			bool finished = false;
			while (!finished)
			{
				finished = true;
				Graph<Vector2> graph = new Graph<Vector2>();
				foreach (Polygon p in triangles)
				{
					Node<Vector2> v0 = graph.FindOrGenerateNode(p.vertices[0].pos);
					Node<Vector2> v1 = graph.FindOrGenerateNode(p.vertices[1].pos);
					Node<Vector2> v2 = graph.FindOrGenerateNode(p.vertices[2].pos);
					graph.FindOrGenerateEdge(v0, v1);
					graph.FindOrGenerateEdge(v1, v2);
					graph.FindOrGenerateEdge(v2, v0);
				}
				for (int e = 0; e < graph.edges.Count; e++)
				{
					GraphEdge<Vector2> edge = graph.edges[e];
					Polygon tri1 = null;
					Polygon tri2 = null;
					foreach (Polygon tri in triangles)
					{
						// Stops at the second triangle found, so an edge shared by more triangles
						// uses only the first two.
						if (tri.Positions.Contains(edge.a.data) && tri.Positions.Contains(edge.b.data))
						{
							if (tri1 == null) tri1 = tri;
							else { tri2 = tri; break; }
						}
					}
					if (tri2 != null)
					{
						Vector2[] tri1P = tri1.Positions;
						// Moves the vertex not on the shared edge to index 0. For (A,P,B) with
						// edge AB, this becomes (P,A,B).
						if (tri1P[1] != edge.a.data && tri1P[1] != edge.b.data)
						{
							Tools.Swap (ref tri1P[0], ref tri1P[1]);
						}
						else if (tri1P[2] != edge.a.data && tri1P[2] != edge.b.data)
						{
							Tools.Swap (ref tri1P[0], ref tri1P[2]);
						}
						Vector2[] tri2P = tri2.Positions;
						if (tri2P[1] != edge.a.data && tri2P[1] != edge.b.data)
						{
							Tools.Swap (ref tri2P[0], ref tri2P[1]);
						}
						else if (tri2P[2] != edge.a.data && tri2P[2] != edge.b.data)
						{
							Tools.Swap (ref tri2P[0], ref tri2P[2]);
						}
						// Uses the angle GeometryFuncs.Angle returns with the opposite vertex as
						// the middle argument.
						double a1 = GeometryFuncs.Angle(tri1P[1], tri1P[0], tri1P[2]);
						double a2 = GeometryFuncs.Angle(tri2P[1], tri2P[0], tri2P[2]);
						if (a1 + a2 > Math.PI + 1E-4)
						{
							finished = false;
							// Replaces the shared edge with the diagonal joining the two opposite
							// vertices. Only the flat vertex lists change here.
							tri1.vertices.Clear();
							tri1.AddVertex(tri1P[0]);
							tri1.AddVertex(tri1P[1]);
							tri1.AddVertex(tri2P[0]);
							tri2.vertices.Clear();
							tri2.AddVertex(tri2P[0]);
							tri2.AddVertex(tri1P[2]);
							tri2.AddVertex(tri1P[0]);
							// Triangles changed, so the pass restarts from a fresh graph.
							break;
						}
					}
				}
			}
			foreach (Polygon p in triangles)
			{
				for (int i = 0; i < 3; i++)
				{
					// Copies the flat-list vertex objects into the contour so both lists hold the
					// same flipped triangle. This requires three vertices in each list.
					p.contours[0].vertices[i] = p.vertices[i];
				}
			}
		}
	}
}
