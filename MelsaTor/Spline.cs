/*
 * Keeps an editable 2D curve as an ordered list of handles and turns it into a polygon. Sharp
 * segments become one straight edge, and other segments become ten edges whose inner vertices are
 * relaxed toward an even curvature. GeneratePolygon caches that polygon in SmoothPolygon, and
 * Distance and CalculateCenterOfBoundingBox read it, so it must be generated first. Each handle
 * records the polygon edges built for its outgoing segment, and these are rebuilt on every
 * generation. Transformations and Reverse change the handles and the cached polygon together, so
 * neither needs regenerating.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using System.Windows.Forms;
using Tao.OpenGl;

namespace MelsaTor
{
	public class Spline
	{
		#region Data Members

		public List<Handle> handles = new List<Handle>();
		protected bool closed = false;
		/// <summary>
		/// Not serialized, so after XML deserialization GeneratePolygon must be called before
		/// anything reads the polygon.
		/// </summary>
		[XmlIgnore]
		public Polygon SmoothPolygon;
		public MirroringType mirroring = MirroringType.None;

		#endregion

		#region Enums

		public enum MirroringType { None, X, Y }
		public enum SmoothingType { Sharp, Smooth }

		#endregion

		#region Public Methods and Properties

		public Spline() { }

		public Spline(Spline r)
		{
			Closed = r.Closed;
			mirroring = r.mirroring;

			if (r.SmoothPolygon != null)
			{
				SmoothPolygon = new Polygon(r.SmoothPolygon);
			}

			foreach (var h in r.handles)
			{
				var newH = new Handle();

				newH.position = h.position;
				newH.smoothingType = h.smoothingType;
				newH.segmentToNextHandleSmoothingType = h.segmentToNextHandleSmoothingType;
				newH.segmentToNextHandleSurfaceType = h.segmentToNextHandleSurfaceType;

				handles.Add(newH);

				// Edges are remapped by index into the copied polygon, so r.SmoothPolygon must be
				// non-null whenever any source handle has associated edges.
				newH.associatedSmoothedEdges = h.associatedSmoothedEdges.Select(e => SmoothPolygon.edges[e.index]).ToList();
			}
		}

		public bool Closed
		{
			get { return closed; }
			set
			{
				if (value != closed)
				{
					closed = value;
				}
			}
		}

		public void GeneratePolygon()
		{
			SmoothPolygon = ReturnGeneratedPolygon();
		}

		public Vector2 CalculateCenterOfBoundingBox()
		{
			// With one handle no bounding box is needed; otherwise SmoothPolygon must already be
			// generated.
			if (handles.Count == 1)
			{
				return handles[0].position;
			}

			return SmoothPolygon.BoundingBox.Center;
		}

		/// <summary>
		/// Measures the distance to the first contour and takes its nearest vertex. It then steps
		/// backward by vertex index, wrapping from -1 to Count-1, until a vertex lies exactly on a
		/// handle position. That handle starts the segment containing the point and can be passed
		/// to InsertHandle.
		/// </summary>
		public double Distance(Vector2 pos, out Handle previousHandle)
		{
			double distance;
			Vertex2 nearestVertex;
			distance = SmoothPolygon.contours[0].Distance(pos, out nearestVertex);
			var nearestIndex = SmoothPolygon.vertices.IndexOf(nearestVertex);

			int previousIndex = -1;
			Handle nearestHandle;
			do
			{
			    if (nearestIndex < 0)
			    {
			        nearestIndex += SmoothPolygon.vertices.Count;
			    }
				nearestHandle = handles.FirstOrDefault(v => v.position == SmoothPolygon.vertices[nearestIndex].pos);
				if (nearestHandle != null)
				{
					previousIndex = handles.IndexOf(nearestHandle);
					break;
				}
				nearestIndex--;
			} while (true);

			previousHandle = handles[previousIndex];

			return distance;
		}

		protected Polygon ReturnGeneratedPolygon()
		{
			var newPolygon = new Polygon();
			Contour2 c = newPolygon.CreateContour();

			var newCPolygon = new Polygon();
			Contour2 cc = newCPolygon.CreateContour();

			cc.Closed = Closed;

			// No handles gives null, and one handle gives a single vertex with no edges.
			if (handles.Count == 0)
			{
				return null;
			}
			else if (handles.Count == 1)
			{
				c.AddVertex(handles[0].position);
				cc.AddVertex(handles[0].position);
				foreach (var h in handles)
				{
				    h.associatedSmoothedEdges.Clear();
				}
				return newCPolygon;
			}

			// An open spline has Count-1 segments. A closed one adds a last segment that wraps, by
			// modulo, from the final handle back to handle 0.
			int numSegments = handles.Count - 1;

			if (Closed)
			{
				numSegments++;
			}

		    UniqueList<Vertex2> curvedVertices = new UniqueList<Vertex2>();
			// create neighbors
			foreach (var h in handles)
			{
			    h.associatedSmoothedEdges.Clear();
			}
			for (int i = 0; i < numSegments; i++)
			{
				var h0 = handles[i];
				var h1 = handles[(i + 1) % handles.Count];

				var h0pos = h0.position;
				var h1pos = h1.position;
				var h0_h1 = h1pos - h0pos;
				// A segment stays straight if it is itself Sharp or both of its end handles are
				// Sharp.
				if (h0.segmentToNextHandleSmoothingType == SmoothingType.Sharp || (h0.smoothingType == SmoothingType.Sharp && h1.smoothingType == SmoothingType.Sharp))
				{
					newPolygon.FindOrGenerateEdge(c.FindOrGenerateVertex(h0.position), c.FindOrGenerateVertex(h1.position));
					Edge2 newEdge = newCPolygon.FindOrGenerateEdge(cc.FindOrGenerateVertex(h0.position),
					                                               cc.FindOrGenerateVertex(h1.position));
			        h0.associatedSmoothedEdges.Add(newEdge);
				}
				else
				{
			        newPolygon.FindOrGenerateEdge(c.FindOrGenerateVertex(h0.position), c.FindOrGenerateVertex(h1.position));
				    // Example for h0 (0,0) and h1 (10,0): vertices at x = 0, 1, …, 10. Only x =
				    // 1..9 join curvedVertices and are always marked smoothed. The end vertices
				    // are smoothed only if their handle is Smooth, and since they never move they
				    // stay on the handle positions.
				    int numForCurving = 10;
					for (int j = 0; j < numForCurving; j++)
					{
						double t = (double)j/numForCurving;
						double t1 = ((double)j + 1f)/numForCurving;
						var curvedH0 = h0pos + h0_h1 * t;
						var curvedH1 = h0pos + h0_h1 * t1;
						Vertex2 curvedV0 = cc.FindOrGenerateVertex(curvedH0);
						Vertex2 curvedV1 = cc.FindOrGenerateVertex(curvedH1);
						h0.associatedSmoothedEdges.Add(newCPolygon.FindOrGenerateEdge(curvedV0, curvedV1));
						if (j > 0)
						{
							curvedVertices.AddUnique(curvedV0);
							curvedV0.smoothed = true;
						}
						else
						{
							curvedV0.smoothed = h0.smoothingType == SmoothingType.Smooth;
						}
						if (j < numForCurving - 1)
						{
							curvedVertices.AddUnique(curvedV1);
							curvedV1.smoothed = true;
						}
						else
						{
							curvedV1.smoothed = h1.smoothingType == SmoothingType.Smooth;
						}
					}
				}
			}

			// Each vertex lists itself among its neighbours, so the means below include the vertex
			// itself. A middle vertex has three entries: itself, previous and next.
			foreach (var v in newCPolygon.vertices)
			{
				v.connectedVertices.Add(v);
			}

			foreach (Edge2 e in newCPolygon.edges)
			{
				e.a.connectedEdges.Add(e);
				e.b.connectedEdges.Add(e);

				e.a.connectedVertices.AddUnique(e.b);
				e.b.connectedVertices.AddUnique(e.a);
			}

			// smooth
			if (curvedVertices.Count == 0)
			{
				newCPolygon.contours[0].Closed = Closed;
				return newCPolygon;
			}

			// Each outer iteration first measures curvature at the current positions. Example: a
			// vertex at (0,1) with neighbours (-1,0) and (1,0) has mean (0,1/3) and laplacian
			// (0,2/3). That laplacian is projected on the normal and divided by the square root of
			// the average edge length.
			for (int iteration = 0; iteration < 50; iteration++)
			{
				foreach (var v in newCPolygon.vertices)
				{
					v.laplacian = Vector2.ZERO;
					foreach (Vertex2 connVert in v.connectedVertices)
					{
						v.laplacian -= connVert.pos;
					}
					v.laplacian /= v.connectedVertices.Count;
					v.laplacian = (v.laplacian + v.pos);
					double length = Math.Pow(v.AverageEdgeLength, 0.5);
					v.curvature = v.laplacian.Dot(v.Normal) / length;
					v.targetCurvature = v.curvature;
					// When the division yields NaN, such as 0/0, curvature is set to zero.
					if (double.IsNaN(v.targetCurvature))
					{
						v.curvature = v.targetCurvature = 0f;
					}
					v.oldPos = v.pos;

					// For an end vertex (itself plus one neighbour), index 1 is that neighbour.
					// The laplacian is taken from the neighbour to the horizontal line through the
					// vertex, keeping a mirrored end level.
					if (mirroring == MirroringType.X && v.connectedVertices.Count == 2)
					{
						var l = new Line2(v.pos, Vector2.UNIT_X);
						var nearestPoint = l.NearestPoint(v.connectedVertices[1].pos);
						v.laplacian = (nearestPoint - v.connectedVertices[1].pos);
						v.curvature = v.laplacian.Y * Math.Sign(v.Normal.Y) / length;
						v.targetCurvature = v.curvature;
					}
				}

			    int numCurveSmoothingRounds = 50;

				// Spreads target curvature over 50 rounds. Each vertex takes the mean over its
				// smoothed neighbours, but only curved vertices adopt it. A curved vertex counts
				// itself, so its divisor is at least one.
				for (int smoothingRound = 0; smoothingRound < numCurveSmoothingRounds; smoothingRound++)
				{
				    foreach (Vertex2 v in newCPolygon.vertices)
				    {
				        v.touchDouble = 0f;
				        int touches = 0;

				        foreach (Vertex2 vConn in v.connectedVertices)
				        {
				            if (vConn.smoothed)
				            {
				                v.touchDouble += vConn.targetCurvature;
				                touches++;
				            }
				        }

				        v.touchDouble /= touches;
				    }

				    foreach (Vertex2 v in curvedVertices)
				    {
				        v.targetCurvature = v.touchDouble;
				    }
				}

			    // Reverses the curvature measure: target position is the neighbour mean plus the
			    // normal times target curvature times the square root of the average edge length.
			    foreach (Vertex2 v in curvedVertices)
				{
					var length = Math.Pow(v.AverageEdgeLength, 0.5);
					v.targetLaplacian = (v.Normal * v.targetCurvature * length);
					var targetSum = Vector2.ZERO;
					foreach (Vertex2 connected in v.connectedVertices)
					{
						targetSum += connected.pos;
					}
					targetSum /= v.connectedVertices.Count;
					v.touchVector2 = targetSum + v.targetLaplacian;

				}

				// All targets are computed before any vertex moves, so each update uses old
				// neighbour positions. Each vertex then moves halfway toward its target.
				foreach (Vertex2 v in curvedVertices)
				{
					var touchNext = (v.pos + v.touchVector2) / 2f;
					v.pos = touchNext;
				}
			}
			newCPolygon.contours[0].Closed = Closed;

			return newCPolygon;
		}

		public Handle ClosestHandle(Vector2 pos)
		{
			// Squared distance gives the same ordering as distance without a square root.
			return (handles.ArgMin(h => h.position.DistanceSq(pos)));
		}

		public Handle AddHandle(Vector2 pos)
		{
			Handle newHandle = new Handle();
			newHandle.position = pos;
			handles.Add(newHandle);
			return newHandle;
		}

		public void RemoveHandle(Handle h)
		{
			handles.Remove(h);
		}

		public Handle InsertHandle(Vector2 pos, Handle previousHandle)
		{
			Handle newHandle = new Handle();
			newHandle.position = pos;
			// If previousHandle is not in the list, IndexOf returns -1 and the new handle goes to
			// the front.
			handles.Insert(handles.IndexOf(previousHandle) + 1, newHandle);
			return newHandle;
		}

		/// <summary>
		/// Handles, polygon vertices and tessellated triangles are all changed in place, so the
		/// cached polygon stays matched to the handles.
		/// </summary>
		public void ApplyTransformation(Matrix2x2 transformation)
		{
			foreach (var h in handles)
			{
				h.position = transformation * h.position;
			}

			if (SmoothPolygon != null)
			{
                foreach (Vertex2 v in SmoothPolygon.vertices)
                {
                    v.pos = transformation * v.pos;
                }

                foreach (Polygon tri in SmoothPolygon.tesselatedTriangles)
                {
                    foreach (var v in tri.vertices)
                    {
                        v.pos = transformation * v.pos;
                    }
                }
			}
		}

        /// <summary>
        /// Each point is lifted to z = 0, transformed, and only its X and Y are kept.
        /// </summary>
        public void ApplyTransformation(Matrix4x4 transformation)
        {
			foreach (var h in handles)
			{
				h.position = (transformation * new Vector3(h.position, 0f)).Vector2;
			}

			if (SmoothPolygon != null)
			{
				foreach (Vertex2 v in SmoothPolygon.vertices)
				{
					v.pos = (transformation * new Vector3(v.pos, 0f)).Vector2;
				}

				foreach (Polygon tri in SmoothPolygon.tesselatedTriangles)
				{
					foreach (var v in tri.vertices)
					{
						v.pos = (transformation * new Vector3(v.pos, 0f)).Vector2;
					}
				}
			}
		}

		public void Reverse()
		{
			handles.Reverse();
			if (SmoothPolygon != null)
			{
				SmoothPolygon.Reverse();
			}

		    // Each handle's edge list is reversed too, so its edges run in the new direction.
		    foreach (Handle h in handles)
		    {
		        h.associatedSmoothedEdges.Reverse();
		    }
		}

		/// <summary>
		/// Reflects an open spline across the vertical line through the first handle's X and joins
		/// both halves into one closed spline. Example: handle X values 0, 2, 5 give 0, 2, 5, -5,
		/// -2. The first handle is not repeated.
		/// </summary>
		public Spline GetMirroredSpline()
		{
			if (Closed)
			{
				return null;
			}

			Spline newSpline = new Spline();
			double minX = handles[0].position.X;
			// the rest of the handles must be more than x, so we don't need to take into account more


			foreach (Handle h in handles)
			{
				Handle newHandle = newSpline.AddHandle(h.position);
				newHandle.segmentToNextHandleSmoothingType = h.segmentToNextHandleSmoothingType;
				newHandle.segmentToNextHandleSurfaceType = h.segmentToNextHandleSurfaceType;
				newHandle.smoothingType = h.smoothingType;
			}

			foreach (Handle h in handles.ReversedCopy().Take(handles.Count - 1)) // the first handle is its own mirror
			{
				Handle newHandle = newSpline.AddHandle(new Vector2(2f*minX - h.position.X, h.position.Y));
				newHandle.segmentToNextHandleSmoothingType = h.segmentToNextHandleSmoothingType;
				newHandle.segmentToNextHandleSurfaceType = h.segmentToNextHandleSurfaceType;
				newHandle.smoothingType = h.smoothingType;
			}

			newSpline.Closed = true;
			newSpline.GeneratePolygon();

			return newSpline;
		}

		/// <summary>
		/// A single pass in list order. A segment becomes Sharp when both its ends are Sharp. The
		/// next handle becomes Sharp when both its incoming and its outgoing segments are Sharp.
		/// Changes made earlier affect later checks.
		/// </summary>
		public void UpdateHandleTypes()
		{
			foreach (Handle currentHandle in handles)
			{
				Handle nextHandle = handles.GetCircularOffset(currentHandle, 1);

				if (currentHandle.smoothingType == SmoothingType.Sharp && nextHandle.smoothingType == SmoothingType.Sharp)
				{
					currentHandle.segmentToNextHandleSmoothingType = SmoothingType.Sharp;
				}

				if (currentHandle.segmentToNextHandleSmoothingType == SmoothingType.Sharp && nextHandle.segmentToNextHandleSmoothingType == SmoothingType.Sharp)
				{
					nextHandle.smoothingType = SmoothingType.Sharp;
				}
			}
		}

		#endregion

		#region Protected Methods and Properties

		/// <summary>
		/// Shoelace sum over the handles, wrapping the last to the first, then negated. Example:
		/// (0,0), (1,0), (0,1) sums to 1, giving -0.5, so Clockwise is false for that order.
		/// </summary>
		protected double Area
		{
			get
			{
				double areaSum = 0.0f;

				int count = handles.Count;
				for (int i = 0; i < handles.Count;i ++)
				{
					int next = (i + 1) % count;
					areaSum += handles[i].position.X * handles[next].position.Y;
					areaSum -= handles[i].position.Y * handles[next].position.X;
				}

				return -areaSum / 2f;
			}
		}

		public bool Clockwise
		{
			get { return Area > 0.0f; }
		}

		#endregion

		#region Nested Classes

		/// <summary>
		/// The segmentToNextHandle fields describe the segment from this handle to the following
		/// one. The edge list is not serialized and is rebuilt by polygon generation.
		/// </summary>
		public class Handle
		{
			public SmoothingType smoothingType = SmoothingType.Smooth;
			public SmoothingType segmentToNextHandleSmoothingType = SmoothingType.Smooth;
			public FacetSmoothingType segmentToNextHandleSurfaceType;
			public Vector2 position;
			[XmlIgnore]
			public List<Edge2> associatedSmoothedEdges = new List<Edge2>();
		}

		#endregion
	}
}
