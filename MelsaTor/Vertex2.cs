/*
 * Represents a polygon vertex with its position, links to neighbouring vertices and edges, and
 * scratch fields for smoothing. It also derives convexity, a normal and the mean edge length.
 */
using System;
using System.Linq;
using System.Collections.Generic;

namespace MelsaTor {
	public class Vertex2 {
		public Vector2 pos;
		private Polygon parentPoly;
		public int index;
		public bool smoothed;
		public Vector2 laplacian;
		public Vector2 targetLaplacian;
		public double curvature;
		public double targetCurvature;
		public Vector2 oldPos;
		public double touchDouble;
		public Vector2 touchVector2;
		public int touchInt;
		public bool locked;
		public UniqueList<Vertex2> connectedVertices = new UniqueList<Vertex2>();
		public List<Edge2> connectedEdges = new List<Edge2>();

		public Vertex2() { }

		public Vertex2(Polygon parentPoly, Vector2 pos) {
			this.parentPoly = parentPoly;
			// The index is the parent's current vertex count, so it matches the vertex's slot only
			// if the vertex is appended right after construction.
			index = parentPoly.vertices.Count;
			this.pos = pos;
		}
		public bool Convex {
			get {
				// Neighbours wrap around the polygon; for example, index 0 of 5 vertices has
				// previous (0-1+5)%5 = 4. This needs a parent polygon, which the parameterless
				// constructor leaves unset.
				Vertex2 V1 = parentPoly.vertices[(index - 1 + parentPoly.vertices.Count) % parentPoly.vertices.Count];
				Vertex2 V2 = parentPoly.vertices[(index + 1) % parentPoly.vertices.Count];
				Vector2 thisToRight = V2.pos - this.pos;
				// A dot product of at least -0.00001 counts as convex, so collinear corners are
				// convex too.
				return thisToRight.Dot((this.pos - V1.pos).RotatedRight90DegreesCopy()) >= -0.00001;
			}
		}
		/// <summary>
		/// Returns the normalized sum of all connected edges normals
		/// </summary>
		public Vector2 Normal {
			get {
				Vector2 ret = Vector2.ZERO;
				foreach (Edge2 e in connectedEdges) {
					ret += e.Normal;
				}
				// Edge normals that cancel out leave a near-zero sum, which is returned without
				// normalizing.
				if (ret.Length() > 1e-3) {
					ret.Normalize();
				}
				return ret;
			}
		}
		public double AverageEdgeLength {
			get {
				// Returns 0 for an isolated vertex, since Average throws on an empty sequence.
				if (connectedEdges.Count == 0) {
					return 0;
				}
				return connectedEdges.Average(e => e.Length);
			}
		}
		public override string ToString() {
			return pos.ToString();
		}

	}
}
