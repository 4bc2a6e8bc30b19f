/*
 * Models a line as a start point and a unit direction n; each query measures against the two
 * points start and start + n through GeometryFuncs.
 */
using System;

namespace MelsaTor
{
	public class Line
	{
		public Vector3 start;
		public Vector3 n;

		public Line()
		{
		}

		public Line(Vector3 start, Vector3 n)
		{
			this.start = start;
			this.n = n.NormalizedCopy();
		}

		public bool ContainsPoint(Vector3 pos)
		{
			return GeometryFuncs.LinePointDistance(start, start + n, pos) < 1e-06;
		}

		public bool Collinear(Line r)
		{
			// The absolute dot product ignores sign, so opposite directions still count.
			return Math.Abs(n.Dot(r.n)) > .99999 && ContainsPoint(r.start);
		}

		public Vector3 NearestPointOnLine(Vector3 p)
		{
			Vector3 projected;
			GeometryFuncs.LinePointDistance(start, start + n, p, out projected);
			return projected;
		}
	}
}
