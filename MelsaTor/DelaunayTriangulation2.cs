/*
 * Builds a Delaunay triangulation of a point set by inserting points one at a time into an
 * enclosing super triangle. For each point, every triangle whose circumcircle test is positive is
 * removed. The removed triangles' edges that are not shared form the boundary of the cavity, and
 * each is joined to the new point. Triangles touching the super triangle are discarded at the end,
 * and edges are generated for the rest.
 */
using System;
using System.Collections.Generic;

namespace MelsaTor
{
	public class DelaunayTriangulation2
	{
		public static List<Polygon> Triangulate (List<Vector2> triangulationPoints)
        {
			// Fewer than three points cannot form a triangle, so an empty list is returned.
			if (triangulationPoints.Count < 3)
			{
				return new List<Polygon> ();
			}
			List<Polygon> ret = new List<Polygon> ();
			Polygon st = SuperTriangle (triangulationPoints);
			ret.Add (st);
			for (int pnt = 0; pnt < triangulationPoints.Count; pnt++)
			{
				List<Edge2> edges = new List<Edge2> ();
				// Walks backwards so RemoveAt does not shift triangles that are still to be
				// tested.
				for (int tri = ret.Count - 1; tri >= 0; tri--)
				{
					Polygon p = ret[tri];
					if (p.contours[0].TriContainsInCircumcircle (triangulationPoints[pnt]) > 0)
					{
						edges.Add (new Edge2 (p.contours[0].V0, p.contours[0].V1));
						edges.Add (new Edge2 (p.contours[0].V1, p.contours[0].V2));
						edges.Add (new Edge2 (p.contours[0].V2, p.contours[0].V0));
						ret.RemoveAt (tri);
					}
				}
				// An edge that appears twice lies between two removed triangles, so both copies
				// are dropped. The edges left outline the cavity.
				for (int edge = edges.Count - 2; edge >= 0; edge--)
				{
					for (int edge2 = edges.Count - 1; edge2 >= edge + 1; edge2--)
					{
						if (edges[edge].HasVertexPosition (edges[edge2].a.pos) && edges[edge].HasVertexPosition (edges[edge2].b.pos))
						{
							edges.RemoveAt (edge2);
							edges.RemoveAt (edge);
							edge2--;
						}
					}
				}
				for (int edge = 0; edge < edges.Count; edge++)
				{
					// Each boundary edge plus the new point makes one new triangle, fanning the
					// cavity around that point.
					ret.Add (new Polygon (edges[edge].a.pos, edges[edge].b.pos, triangulationPoints[pnt]));
				}
			}
			for (int tri = ret.Count - 1; tri >= 0; tri--)
			{
				// Removes triangles that share a vertex with the super triangle, since those
				// corners are not input points.
				if (ret[tri].contours[0].SharesVertexWith (st.contours[0]))
				{
					ret.RemoveAt (tri);
				}
			}
			foreach (Polygon p in ret)
			{
				p.GenerateEdges ();
			}
			return ret;
		}

		/// <summary>
		/// Scales the super triangle from the largest absolute coordinate. For points (3,-5) and
		/// (2,1) the maximum is 5, giving corners (50,0), (0,50) and (-50,-50).
		/// </summary>
		private static Polygon SuperTriangle (List<Vector2> triangulationPoints)
		{
			Vector2 pos0 = triangulationPoints[0];
			double maxSideLength = Math.Max (Math.Abs (pos0.X), Math.Abs (pos0.Y));
			for (int p = 1; p < triangulationPoints.Count; p++)
			{
				Vector2 pos = triangulationPoints[p];
				double x = Math.Abs (pos.X);
				double y = Math.Abs (triangulationPoints[p].Y);
				if (x > maxSideLength)
				{
					maxSideLength = x;
				}
				if (y > maxSideLength)
				{
					maxSideLength = y;
				}
			}
			
			Vector2 right = new Vector2 (10 * maxSideLength, 0);
			Vector2 top = new Vector2 (0, 10 * maxSideLength);
			Vector2 bottomLeft = new Vector2 (-10 * maxSideLength, -10 * maxSideLength);
			return new Polygon (right, top, bottomLeft);
		}
	}
}
