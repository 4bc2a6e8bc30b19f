/*
 * Static 2D and 3D geometry helpers: intersections between lines, segments, planes, triangles and
 * polygons, point distances, containment tests, and triangulation of a polygon's first contour
 * through a native library. Most public overloads turn Line, Plane and segment objects into point
 * pairs and pass them to a few point-based routines, which do the actual math. These are a
 * closest-points solver for 3D lines, an implicit-equation solver for 2D lines, and
 * projection-based distance functions. The two polygon clipping methods collect edge crossings
 * tagged as entering or leaving, group them by position along the line, sort them, and pair
 * entries with exits to get the inside pieces. None of the methods reads or writes shared state.
 */
using System;
using System.Windows;
using System.Runtime.InteropServices;
using System.Linq;
using System.Collections.Generic;
using System.Windows.Media.Media3D;
using Tao.OpenGl;

namespace MelsaTor
{
	/// <summary>
	/// Apart from the empty constructor, every member is static, so instances carry no data.
	/// </summary>
	public class GeometryFuncs
	{
		public GeometryFuncs ()
		{
		}

        /// <summary>
        /// The native routine reads numVertices pairs of doubles (x, y) from vertices and writes a
        /// triangle count and a pointer to int index triples. TriangulateShewchuk frees that
        /// pointer with Marshal.FreeCoTaskMem, so the native side is expected to allocate it with
        /// the COM task allocator. The int result is not read by the caller.
        /// </summary>
        [DllImport("trianglelib.dll", EntryPoint = "Triangulate")]
        public static extern int Triangulate([In]int numVertices,
            [In]IntPtr vertices,
            [In, Out]ref int numTriangles,
            [In, Out]ref IntPtr triangles);

		/// <summary>
		/// Returns null when the normals are parallel within PlanePlaneParallel's tolerance.
		/// Otherwise it returns a line through a point on both planes, with unit direction along
		/// a.n crossed with b.n.
		/// </summary>
		public static Line PlanePlaneIntersection (Plane a, Plane b)
		{
			Vector3 p;
			Vector3 d;
			if (!PlanePlaneIntersection(a.Origin, a.n, b.Origin, b.n, out p, out d)) {
				return null;
			}
			return new Line(p, d);
		}

		/// <summary>
		/// Each Line becomes the two points start and start+n. The result is true only when the
		/// closest points of the two infinite lines lie within squared distance 0.00001. For skew
		/// lines pos still holds the closest point on a.
		/// </summary>
		public static bool LineLineIntersect(Line a, Line b, out Vector3 pos)
		{
			return LineLineIntersect (a.start, a.start + a.n, b.start, b.start + b.n, out pos);
		}

		/// <summary>
		/// Here a is unbounded and b is bounded by its endpoints. pos is ZERO when the result is
		/// false.
		/// </summary>
		public static bool LineLineSegIntersect (Line2 a, LineSegment2 b, out Vector2 pos)
		{
			return LineLineSegIntersect (a.start, a.start + a.n, b.a, b.b, out pos);
		}

		/// <summary>
		/// The lines must meet within LineLineIntersect's tolerance, and the meeting point must lie
		/// within 0.0000001 of segment b.
		/// </summary>
		public static bool LineLineSegIntersect (Line a, LineSegment b, out Vector3 pos)
		{
			return LineLineSegIntersect (a.start, a.start + a.n, b.a, b.b, out pos);
		}

        /// <summary>
        /// Only contours[0] is triangulated, so any further contours are not passed to the native
        /// routine. With fewer than 3 vertices the result is an empty list. Each triangle becomes
        /// its own Polygon with one three-vertex contour, in the index order the native call
        /// returned.
        /// </summary>
        public static List<Polygon> TriangulateShewchuk(Polygon poly)
        {
            int numVertices = poly.contours[0].vertices.Count;
            if (numVertices < 3)
                return new List<Polygon>();
            IntPtr vertsPtr, trianglesPtr;
            int numTriangles = 0;
            int[] outTriangles;
            // Marshal.SizeOf(5.0) is the size of a double (8 bytes). For example, 4 vertices need
            // 4 * 2 * 8 = 64 bytes.
            vertsPtr = Marshal.AllocCoTaskMem(numVertices * 2 * Marshal.SizeOf(5.0));
            // The layout is interleaved: vertex i is stored at 2i (X) and 2i+1 (Y).
            double[] doubleVertArray = new double[numVertices * 2];
            for(int i = 0;i < numVertices; i++)
            {
                doubleVertArray[i * 2] = poly.contours[0].vertices[i].pos.X;
                doubleVertArray[i * 2 + 1] = poly.contours[0].vertices[i].pos.Y;
            }
            Marshal.Copy(doubleVertArray, 0, vertsPtr, numVertices * 2);
            trianglesPtr = new IntPtr();
            // numTriangles and trianglesPtr are read afterwards exactly as the native code left
            // them.
            Triangulate(numVertices, vertsPtr, ref numTriangles, ref trianglesPtr);
            outTriangles = new int[numTriangles * 3];
            // Three ints are copied per triangle, e.g. 2 triangles give 6 indices.
            Marshal.Copy(trianglesPtr, outTriangles, 0, numTriangles * 3);
            List<Polygon> polys = new List<Polygon>();
            for (int i = 0; i < numTriangles; i++)
            {
                // A triangle with any index at or beyond the input vertex count cannot be mapped
                // back to an input position, so it is skipped. With 4 inputs, a triple containing
                // 4 is dropped.
                if (outTriangles[i * 3] >= poly.contours[0].vertices.Count || outTriangles[i * 3 + 1] >= poly.contours[0].vertices.Count || outTriangles[i * 3 + 2] >= poly.contours[0].vertices.Count)
                    continue;
                Polygon p = new Polygon();
                polys.Add(p);
                Contour2 c = p.CreateContour();
                var v = outTriangles.ToList();
                v.Sort();
                c.AddVertex(poly.contours[0].vertices[outTriangles[i * 3]].pos);
                c.AddVertex(poly.contours[0].vertices[outTriangles[i * 3 + 1]].pos);
                c.AddVertex(poly.contours[0].vertices[outTriangles[i * 3 + 2]].pos);
            }
            // Both buffers are released only after their contents are copied into managed arrays.
            Marshal.FreeCoTaskMem(vertsPtr);
            Marshal.FreeCoTaskMem(trianglesPtr);
            return polys;
        }

		/// <summary>
		/// Clips a segment to a halfspace, as judged by InSpace. If both endpoints are inside, the
		/// same instance is returned. If both are outside, the result is null. If they straddle the
		/// boundary, the outside endpoint is replaced by the point where the segment's line meets
		/// the boundary plane.
		/// </summary>
		public static LineSegment LimitLineSegmentByHalfspace (LineSegment seg, Halfspace hs)
		{
            if (hs.InSpace(seg.a) && hs.InSpace(seg.b))
            {
                return seg;
            }
            else if (!hs.InSpace(seg.a) && !hs.InSpace(seg.b))
            {
                return null;
            }
            else
            {
                Vector3 planePos;
                // The line through seg.a along seg.N is intersected with the boundary plane.
                // Because the endpoints lie on opposite sides, that point falls between them. The
                // bool result is not checked.
                PlaneLineIntersection(hs.Origin, hs.n, seg.a, seg.N, out planePos);
                LineSegment newLine;
                if (!hs.InSpace(seg.a))
                {
                    newLine = new LineSegment(planePos, seg.b);
                }
                else
                {
                    newLine = new LineSegment(seg.a, planePos);
                }
                return newLine;
            }
		}

		/// <summary>
		/// Clips the segment to the region bounded by one plane per triangle edge; each plane
		/// contains the edge and direction d. This is the triangle swept along d. The input is
		/// copied first, so the caller's seg instance is never returned, even when nothing gets
		/// clipped.
		/// </summary>
		public static LineSegment LimitLineSegmentByTriangle (LineSegment seg, Facet tri, Vector3 d)
		{
            LineSegment limitResult = new LineSegment(seg.a, seg.b);
            foreach (Edge e in tri.Edges)
            {
                // Crossing the edge direction with d gives a normal perpendicular to both, so the
                // plane contains the edge and runs parallel to d. The sign -(n x d) is tried
                // first.
                Halfspace limitingHalfspace = Halfspace.FromPointAndOrientedNormal(e.a.pos, -e.Line.n.CrossProduct(d));
                // If any triangle vertex falls outside, the normal is flipped. This puts the
                // triangle on the kept side of every edge plane.
                if (tri.Vertices.Any(v => !limitingHalfspace.InSpace(v.pos)))
                {
                    limitingHalfspace = Halfspace.FromPointAndOrientedNormal(e.a.pos, e.Line.n.CrossProduct(d));
                }
                limitResult = LimitLineSegmentByHalfspace(limitResult, limitingHalfspace);
                // A null result means nothing is left. It must not be passed back into
                // LimitLineSegmentByHalfspace, which reads seg.a.
                if (limitResult == null)
                    break;
            }
            return limitResult;
		}

        /// <summary>
        /// Returns the pieces of segment l that lie inside polygon p. Positions along l are
        /// measured as t = (pos - l.a) . Direction and compared with l.Length, so they work as
        /// distances only when Direction has unit length. Edges collinear with l add an entry and
        /// exit pair covering the overlap. Other edges add one crossing each.
        /// </summary>
        public static List<LineSegment2> IntersectPolygonWithLineSegment(Polygon p, LineSegment2 l)
        {
            // p.edges is read below, so the edges are generated first.
            p.GenerateEdges();
            Vector2 d = l.Direction;
            List<Intersection> intersections = new List<Intersection>();
            foreach (var edge in p.edges)
            {
                var edgeDir = (edge.b.pos - edge.a.pos);
                Vector2 edgeDirN = edgeDir.NormalizedCopy();
                double epsilon = 1e-08;
                // An edge counts as parallel when |cos| of its angle to l exceeds 1 - 1e-8. A
                // parallel edge that does not lie on l's line adds nothing.
                if (Math.Abs(edgeDirN.Dot(d)) > 1.0 - epsilon)
                {
                    // Collinearity is judged by the distance from l.a to the infinite line through
                    // the edge.
                    if (LinePointDistance(edge.a.pos, edge.b.pos, l.a) < epsilon)
                    {
                        Vector2 start = edge.a.pos;
                        Vector2 end = edge.b.pos;
                        var dir = edge.Direction;
                        // The overlap is oriented so that start is the earlier point along d.
                        if (dir.Dot(d) < 0)
                        {
                            Tools.Swap(ref start, ref end);
                        }
                        var startDiff = start - l.a;
                        double startT = startDiff.Dot(d);
                        var endDiff = end - l.a;
                        double endT = endDiff.Dot(d);
                        double finalStart;
                        // The overlap is clamped to [0, l.Length]. Example: l runs from (0,0) to
                        // (10,0) and the edge runs from (12,0) to (4,0). After swapping, startT =
                        // 4 and endT = 12, which is clamped to 10, so the overlap is [4, 10].
                        if (startT < 0)
                            finalStart = 0;
                        else
                            finalStart = startT;
                        double finalEnd;
                        if (endT > l.Length)
                            finalEnd = l.Length;
                        else
                            finalEnd = endT;
                        // An overlap lying wholly before or after l leaves finalEnd <= finalStart
                        // and adds nothing.
                        if (finalEnd > finalStart)
                        {
                            Intersection i1 = new Intersection();
                            i1.pos = l.a + d * finalStart;
                            i1.start = true;
                            Intersection i2 = new Intersection();
                            i2.pos = l.a + d * finalEnd;
                            i2.start = false;
                            intersections.Add(i1);
                            intersections.Add(i2);
                        }
                    }
                }
                else
                {
                    Vector2 intersectionPoint;
                    // A segment-segment test is used, so only crossings inside both l and the edge
                    // are counted.
                    if (LineSegLineSegIntersect(l.a, l.b, edge.a.pos, edge.b.pos, out intersectionPoint))
                    {
                        Intersection i = new Intersection();
                        i.pos = intersectionPoint;
                        // A crossing is marked as a start when d has a positive component along
                        // the edge direction rotated right by 90 degrees. The pairing below treats
                        // starts as entries, so this relies on the polygon's winding matching that
                        // convention.
                        i.start = d.Dot(edgeDirN.RotatedRight90DegreesCopy()) > 0;
                        intersections.Add(i);
                    }
                }
            }
            foreach (var i in intersections)
            {
                // Rounding to 3 decimals merges hits that differ only by float noise. For example,
                // 4.99996 and 5.00002, as at a vertex shared by two edges, both become 5.0 and
                // fall into one group.
                i.t = Math.Round((i.pos - l.a).Dot(d), 3);
            }
            List<IntersectionGroup> groups = new List<IntersectionGroup>();
            foreach (Intersection i in intersections)
            {
                // Each group gathers all starts and ends found at the same rounded t.
                if (groups.Any(g => g.t == i.t))
                {
                    var g = groups.First(g2 => g2.t == i.t);
                    if (i.start)
                        g.numStarts++;
                    else
                        g.numEnds++;
                }
                else {
                    IntersectionGroup g = new IntersectionGroup();
                    g.t = i.t;
                    if (i.start)
                        g.numStarts++;
                    else
                        g.numEnds++;
                    groups.Add(g);
                }
            }
            // Groups are sorted by ascending t so the pairing loop can walk along l from l.a to
            // l.b.
            groups.Sort((a, b) => (a.t < b.t) ? -1 : 1);
            bool startsInside = false, endsInside = false;
            // With no crossings at all, the whole segment is taken as inside.
            if (groups.Count == 0)
            {
                startsInside = endsInside = true;
            } else if (groups.Count > 0)
            {
                // If the first group is an end, l.a lies inside, so a synthetic start is added at
                // t = 0. In the same way, a final start gets a synthetic end at l.Length.
                if (groups[0].IsEnd)
                    startsInside = true;
                if (groups[groups.Count - 1].IsStart)
                    endsInside = true;
            }
            if (startsInside)
            {
                IntersectionGroup g = new IntersectionGroup();
                g.t = 0;
                g.numStarts = 1;
                groups.Insert(0, g);
            }
            if (endsInside)
            {
                IntersectionGroup g = new IntersectionGroup();
                g.t = l.Length;
                g.numEnds = 1;
                groups.Add(g);
            }
            List<LineSegment2> segments = new List<LineSegment2>();
            // Pairing works as follows: leading end groups are dropped, the first remaining group
            // gives a piece's start, and non-end groups are skipped until an end group gives its
            // end. That end group is removed on the next pass. Example: [S 0, E 3, S 5, E 8]
            // yields pieces [0,3] and [5,8]. A start with no later end yields nothing.
            while (groups.Count > 0)
            {
                while (groups.Count > 0 && groups[0].IsEnd)
                {
                    groups.Remove(groups[0]);
                }
                if (groups.Count > 0)
                {
                    var start = l.a + d * groups[0].t;
                    while (groups.Count > 0 && !groups[0].IsEnd)
                    {
                        groups.Remove(groups[0]);
                    }
                    if (groups.Count > 0)
                    {
                        var end = l.a + d * groups[0].t;
                        segments.Add(new LineSegment2(start, end));
                    }
                }
            }
            return segments;
        }

        /// <summary>
        /// The infinite-line version of IntersectPolygonWithLineSegment. It has no clamping and no
        /// synthetic groups, and it uses fixed tolerances: 0.999 for parallel edges, 0.00001 for
        /// collinearity and 0.0000001 for grouping t. Here t is the projection onto l.n measured
        /// from l.start, and it may be negative.
        /// </summary>
        public static List<LineSegment2> IntersectPolygonWithLine(Polygon p, Line2 l)
        {
            p.GenerateEdges();
            List<Intersection> intersections = new List<Intersection>();
            foreach (var edge in p.edges)
            {
                var edgeDir = (edge.b.pos - edge.a.pos);
                Vector2 edgeDirN = edgeDir.NormalizedCopy();
                if (Math.Abs(edgeDirN.Dot(l.n)) > 0.999)
                {
                    if (LinePointDistance(edge.a.pos, edge.b.pos, l.start) < 0.00001)
                    {
                        Vector2 start = edge.a.pos;
                        Vector2 end = edge.b.pos;
                        var dir = edge.Direction;
                        if (dir.Dot(l.n) < 0)
                        {
                            Tools.Swap(ref start, ref end);
                        }

                        Intersection i1 = new Intersection();
                        i1.pos = start;
                        i1.start = true;
                        Intersection i2 = new Intersection();
                        i2.pos = end;
                        i2.start = false;
                        intersections.Add(i1);
                        intersections.Add(i2);
                    }
                }
                else
                {
                    Vector2 intersectionPoint;
                    // The second point only fixes the direction. LineLineSegIntersect treats p1 to
                    // p2 as an unbounded line, so the factor 1000 does not limit the reach.
                    if (LineLineSegIntersect(l.start, l.start + l.n * 1000, edge.a.pos, edge.b.pos, out intersectionPoint))
                    {
                        Intersection i = new Intersection();
                        i.pos = intersectionPoint;
                        i.start = l.n.Dot(edgeDirN.RotatedRight90DegreesCopy()) > 0;
                        intersections.Add(i);
                    }
                }
            }
            foreach (var i in intersections)
            {
                i.t = (i.pos - l.start).Dot(l.n);
            }
            List<IntersectionGroup> groups = new List<IntersectionGroup>();
            foreach (Intersection i in intersections)
            {
                // A crossing joins the first existing group within 0.0000001 of its t instead of
                // being rounded.
                if (groups.Any(g => Math.Abs(g.t - i.t) < 0.0000001))
                {
                    var g = groups.First(g2 => Math.Abs(g2.t - i.t) < 0.0000001);
                    if (i.start)
                        g.numStarts++;
                    else
                        g.numEnds++;
                }
                else {
                    IntersectionGroup g = new IntersectionGroup();
                    g.t = i.t;
                    if (i.start)
                        g.numStarts++;
                    else
                        g.numEnds++;
                    groups.Add(g);
                }
            }
            groups.Sort((a, b) => (a.t < b.t) ? -1 : 1);
            List<LineSegment2> segments = new List<LineSegment2>();
            while (groups.Count > 0)
            {
                while (groups.Count > 0 && groups[0].IsEnd)
                {
                    groups.Remove(groups[0]);
                }
                if (groups.Count > 0)
                {
                    var start = l.start + l.n * groups[0].t;
                    while (groups.Count > 0 && !groups[0].IsEnd)
                    {
                        groups.Remove(groups[0]);
                    }
                    if (groups.Count > 0)
                    {
                        var end = l.start + l.n * groups[0].t;
                        segments.Add(new LineSegment2(start, end));
                    }
                }
            }
            return segments;
        }

        static int didit = 0;
        /// <summary>
        /// Returns true when no vertex other than the three, with Convex false, lies inside or on
        /// the triangle v0, v1, v2. Convex vertices are not tested. The 2D containment test counts
        /// boundary points as inside.
        /// </summary>
        protected static bool IsEar(Polygon poly, Vertex2 v0, Vertex2 v1, Vertex2 v2)
        {
            // if any points are in the ear, quit
            return !poly.vertices.Any(v =>
                {
                    return
                v != v0 &&
                v != v1 &&
                v != v2 &&
                !v.Convex &&
                    TriangleContainsPoint(v0.pos, v1.pos, v2.pos, v.pos);
                });
        }
        /// <summary>
        /// Among convex vertices whose triangle with both neighbours passes IsEar, picks the one
        /// whose smallest interior angle is largest, and returns its index, or -1 if none
        /// qualifies. Neighbours wrap around the vertex list, e.g. vertex 0 uses the last vertex as
        /// v0. Example: an equilateral ear (min angle about 1.047 rad) beats a sliver with min
        /// angle 0.1.
        /// </summary>
        protected static int FindEar(Polygon poly)
        {
            double bestScore = Double.MinValue;
            int bestEar = -1;
            for (int i = 0; i < poly.vertices.Count; i++)
            {
                if (poly.vertices[i].Convex)
                {
                    var v0 = poly.vertices[(i - 1 + poly.vertices.Count) % poly.vertices.Count];
                    var v1 = poly.vertices[i];
                    var v2 = poly.vertices[(i + 1) % poly.vertices.Count];
                    if (IsEar(poly, v0, v1, v2))
                    {
                        // These lines apply the law of cosines: a is the angle at v2, b the angle
                        // at v1 and c the angle at v0. A zero-length side gives NaN, and NaN >
                        // bestScore is false, so such an ear is never chosen.
                        double a = Math.Acos((Math.Pow(v0.pos.Distance(v2.pos), 2.0) + Math.Pow(v1.pos.Distance(v2.pos), 2.0) - Math.Pow(v0.pos.Distance(v1.pos), 2.0)) / (2.0 * v0.pos.Distance(v2.pos) * v1.pos.Distance(v2.pos)));
                        double b = Math.Acos((Math.Pow(v0.pos.Distance(v1.pos), 2.0) + Math.Pow(v1.pos.Distance(v2.pos), 2.0) - Math.Pow(v0.pos.Distance(v2.pos), 2.0)) / (2.0 * v0.pos.Distance(v1.pos) * v1.pos.Distance(v2.pos)));
                        double c = Math.Acos((Math.Pow(v0.pos.Distance(v1.pos), 2.0) + Math.Pow(v0.pos.Distance(v2.pos), 2.0) - Math.Pow(v1.pos.Distance(v2.pos), 2.0)) / (2.0 * v0.pos.Distance(v1.pos) * v0.pos.Distance(v2.pos)));
                        double score = Math.Min(a, Math.Min(b, c));
                        if (score > bestScore)
                        {
                            bestScore = score;
                            bestEar = i;
                        }
                    }
                }
            }
            return bestEar;
        }

		/// <summary>
		/// Returns the closest point on the first line and true only when the closest points of
		/// both lines lie within squared distance 0.00001 (about 0.0032 apart). Degenerate or
		/// parallel input gives ZERO and false.
		/// </summary>
		public static bool LineLineIntersect(Vector3 p1, Vector3 p2, Vector3 p3, Vector3 p4, out Vector3 intersectionPoint)
		{
			Vector3 a;
			Vector3 b;
			if (!LineLineIntersect(p1, p2, p3, p4, out a, out b)) {
				intersectionPoint = Vector3.ZERO;
				return false;
			}
			intersectionPoint = a;
			return (a - b).LengthSq() < 0.00001;
		}

		/// <summary>
		/// Finds the closest points pa = p1 + mua(p2 - p1) and pb = p3 + mub(p4 - p3) on two
		/// infinite 3D lines by setting the derivative of their squared distance to zero. The
		/// result is false when either pair of points coincides or the lines are parallel.
		/// double.Epsilon is the smallest positive double, so those checks pass only for exact
		/// zeros.
		/// </summary>
		public static bool LineLineIntersect(Vector3 p1, Vector3 p2, Vector3 p3, Vector3 p4, out Vector3 pa, out Vector3 pb)
		{
			Vector3 p13 = Vector3.ZERO;
			Vector3 p43 = Vector3.ZERO;
			Vector3 p21 = Vector3.ZERO;
			pa = Vector3.ZERO;
			pb = Vector3.ZERO;
			p13.X = p1.X - p3.X;
			p13.Y = p1.Y - p3.Y;
			p13.Z = p1.Z - p3.Z;

			p43.X = p4.X - p3.X;
			p43.Y = p4.Y - p3.Y;
			p43.Z = p4.Z - p3.Z;
			if (Math.Abs(p43.X) < double.Epsilon && Math.Abs(p43.Y) < double.Epsilon && Math.Abs(p43.Z) < double.Epsilon)
				return false;

			p21.X = p2.X - p1.X;
			p21.Y = p2.Y - p1.Y;
			p21.Z = p2.Z - p1.Z;
			if (Math.Abs(p21.X) < double.Epsilon && Math.Abs(p21.Y) < double.Epsilon && Math.Abs(p21.Z) < double.Epsilon)
				return false;

			double d1343 = p13.X * p43.X + p13.Y * p43.Y + p13.Z * p43.Z;
			double d4321 = p43.X * p21.X + p43.Y * p21.Y + p43.Z * p21.Z;
			double d1321 = p13.X * p21.X + p13.Y * p21.Y + p13.Z * p21.Z;
			double d4343 = p43.X * p43.X + p43.Y * p43.Y + p43.Z * p43.Z;
			double d2121 = p21.X * p21.X + p21.Y * p21.Y + p21.Z * p21.Z;

			// denom equals |p21|^2|p43|^2 - (p21.p43)^2, which is the squared length of their
			// cross product. It is zero exactly when the directions are parallel.
			double denom = d2121 * d4343 - d4321 * d4321;
			if (Math.Abs(denom) < double.Epsilon)
				return false;
			double numer = d1343 * d4321 - d1321 * d4343;

			// Example: p1 = (0,0,0), p2 = (1,0,0), p3 = (0,1,1), p4 = (0,2,1). Then numer = 0, so
			// mua = 0, and mub = (-1 + 0)/1 = -1. This gives pa = (0,0,0) and pb = (0,0,1), which
			// are 1 apart.
			double mua = numer / denom;
			double mub = (d1343 + d4321 * mua) / d4343;

			pa.X = p1.X + mua * p21.X;
			pa.Y = p1.Y + mua * p21.Y;
			pa.Z = p1.Z + mua * p21.Z;
			pb.X = p3.X + mub * p43.X;
			pb.Y = p3.Y + mub * p43.Y;
			pb.Z = p3.Z + mub * p43.Z;

			return true;
		}

		/// <summary>
		/// The point must lie within 0.0000001 of the segment, measured to the clamped projection.
		/// </summary>
		public static bool LineSegContainsPoint(Vector3 p1, Vector3 p2, Vector3 p)
		{
			return LineSegPointDistance(p1, p2, p) < 0.0000001;
		}

		/// <summary>
		/// Converts the line through two points to the implicit form a x + b y + c = 0. Example:
		/// (0,0) and (1,1) give a = 1, b = -1, c = 0, i.e. x - y = 0. Equal points have no
		/// direction, so an exception is thrown.
		/// </summary>
		private static void line_exp2imp_2d(double x1, double y1, double x2, double y2, out double a, out double b, out double c)
		{
			if (x1 == x2 && y1 == y2) {
				throw new Exception("Geometry function exception");
			}
			a = y2 - y1;
			b = x1 - x2;
			c = x2 * y1 - x1 * y2;
		}

		public static bool LineLineIntersect(Line2 a, Line2 b, out Vector2 intersectionPoint)
		{
			return LineLineIntersect(a.start, a.start + a.n, b.start, b.start + b.n, out intersectionPoint);
		}
		
		public static bool LineLineIntersect(Vector2 p1, Vector2 p2, Vector2 p3, Vector2 p4, out Vector2 intersectionPoint)
		{
			double a;
			double b;
			double c;
			double d;
			double e;
			double f;
			bool is_degen1;
			bool is_degen2;
			int ival = 0;
			double xint = 0.0;
			double yint = 0.0;
			if (p1.X == p2.X && p1.Y == p2.Y) {
				is_degen1 = true;
			} else {
				is_degen1 = false;
			}
			if (p3.X == p4.X && p3.Y == p4.Y) {
				is_degen2 = true;
			} else {
				is_degen2 = false;
			}
			a = b = c = d = e = f = 0.0;
			if (!is_degen1) {
				line_exp2imp_2d(p1.X, p1.Y, p2.X, p2.Y, out a, out c, out e);
			}
			if (!is_degen2) {
				line_exp2imp_2d(p3.X, p3.Y, p4.X, p4.Y, out b, out d, out f);
			}
			if (is_degen1 && is_degen2) {
				if (p1.X == p3.X && p1.Y == p3.Y) {
					ival = 1;
					xint = p1.X;
					yint = p1.Y;
				}
			} else if (is_degen1) {
				if (b * p1.X + d * p1.Y == -f) {
					ival = 1;
					xint = p1.X;
					yint = p1.Y;
				}
			} else if (is_degen2) {	
				if (a * p3.X + c * p3.Y == -e) {
					ival = 1;
					xint = p3.X;
					yint = p3.Y;
				}
			} else {
				lines_imp_int_2d(a, c, e, b, d, f, out ival, out xint, out yint);
			}
			if (ival == 0 || ival == 2) {
				intersectionPoint = Vector2.ZERO;
				return false;
			} else {
				intersectionPoint = new Vector2(xint, yint);
				return true;
			}
		}

		/// <summary>
		/// Solves [a1 b1; a2 b2][x y] = -[c1 c2] with the inverse matrix. ival is set as follows: 1
		/// for a unique solution; 0 for parallel distinct lines; 2 when both equations describe the
		/// same line; -1 or -2 when a line's a and b are both zero.
		/// </summary>
		private static void lines_imp_int_2d(double a1, double b1, double c1, double a2, double b2, double c2, out int ival, out double x, out double y)
		{
			double[,] a = new double[2, 2];
			double[,] b;
			x = 0.0;
			y = 0.0;
			if (a1 == 0.0 && b1 == 0.0) {
				ival = -1;
				return;
			} else if (a2 == 0.0 && b2 == 0.0) {
				ival = -2;
				return;
			}
			a[0, 0] = a1;
			a[0, 1] = b1;
			a[1, 0] = a2;
			a[1, 1] = b2;
			// A null inverse means the determinant is exactly zero, i.e. the lines are parallel.
			b = dmat_inverse_2d(a);
			if (b != null) {
				ival = 1;
				x = -b[0, 0] * c1 - b[0, 1] * c2;
				y = -b[1, 0] * c1 - b[1, 1] * c2;
			} else {
				ival = 0;
				// This checks whether the c values scale by the same factor as the a values, or as
				// the b values when a1 is 0. Example: x + y + 1 = 0 and 2x + 2y + 2 = 0 give 2*1
				// == 2*1, so ival = 2.
				if (a1 == 0.0) {
					if (b2 * c1 == c2 * b1) {
						ival = 2;
					}
				} else if (a2 * c1 == c2 * a1) {
					ival = 2;
				}
			}
		}

		/// <summary>
		/// The inverse is the adjugate divided by the determinant, and the result is null only when
		/// det is exactly 0. Example: [[1,2],[3,4]] has det -2 and inverse [[-2,1],[1.5,-0.5]].
		/// </summary>
		private static double[,] dmat_inverse_2d(double[,] a)
		{
			double[,] b = new double[2, 2];
			double det = a[0, 0] * a[1, 1] - a[0, 1] * a[1, 0];
			if (det == 0.0) {
				return null;
			}
			b = new double[2, 2];
			b[0, 0] = a[1, 1] / det;
			b[0, 1] = -a[0, 1] / det;
			b[1, 0] = -a[1, 0] / det;
			b[1, 1] = a[0, 0] / det;
			return b;
		}

		public static bool LineLineIntersect_PointAndNormal(Vector3 p1, Vector3 n1, Vector3 p2, Vector3 n2, 
			out Vector3 i1, out Vector3 i2)
		{
			return LineLineIntersect(p1, p1 + n1, p2, p2 + n2, out i1, out i2);
		}

		/// <summary>
		/// The infinite lines must cross at a single point, and that point must then lie on both
		/// segments. LineSegContainsPoint has some slack, so endpoints count. Collinear overlapping
		/// segments give false because LineLineIntersect rejects coincident lines.
		/// </summary>
		public static bool LineSegLineSegIntersect(Vector2 p1, Vector2 p2, Vector2 p3, Vector2 p4, out Vector2 intersectionPoint)
		{
			bool hit = LineLineIntersect(p1, p2, p3, p4, out intersectionPoint);
			if (!hit)
				return false;

			// test if points are on the lines' boundary.
			double t;
			if (!LineSegContainsPoint(p1, p2, intersectionPoint, out t)) {
				intersectionPoint = Vector2.ZERO;
				return false;
			}

			if (!LineSegContainsPoint(p3, p4, intersectionPoint, out t)) {
				intersectionPoint = Vector2.ZERO;
				return false;
			}
			return true;
		}

		/// <summary>
		/// Only the second pair of points, p3 to p4, is bounded.
		/// </summary>
		public static bool LineLineSegIntersect(Vector2 p1, Vector2 p2, Vector2 p3, Vector2 p4, out Vector2 intersectionPoint)
		{
			bool hit = LineLineIntersect(p1, p2, p3, p4, out intersectionPoint);
			if (!hit)
				return false;
			double t;
			// test if points are on the lines' boundary.
			if (!LineSegContainsPoint(p3, p4, intersectionPoint, out t)) {
				intersectionPoint = Vector2.ZERO;
				return false;
			}
			return true;
		}

		public static bool LineLineSegIntersect(Vector3 l1, Vector3 l2, Vector3 s1, Vector3 s2, out Vector3 intersectionPoint)
		{
			if (!LineLineIntersect(l1, l2, s1, s2, out intersectionPoint))
				return false;
			return LineSegContainsPoint(s1, s2, intersectionPoint);
		}

		/// <summary>
		/// True when p lies within 0.00001 of the infinite line through s along d and its
		/// projection is not behind s. s itself counts as contained.
		/// </summary>
		public static bool HalflineContainsPoint(Vector3 s, Vector3 d, Vector3 p)
		{
			Vector3 closest;
			var dist = LinePointDistance(s, s + d, p, out closest);
			if (dist > 0.00001)
				return false;
			if ((closest - s).Dot(d) < 0)
				return false;
			return true;
		}

		public static double LinePointDistance(Vector3 p1, Vector3 p2, Vector3 p)
		{
			Vector3 closest;
			return LinePointDistance(p1, p2, p, out closest);
		}

		/// <summary>
		/// The projection parameter U is not clamped, so the result is the distance to the infinite
		/// line. Example: p1 = (0,0,0), p2 = (2,0,0), p = (5,3,0) gives U = 10/4 = 2.5, closest
		/// point (5,0,0) and distance 3. If p1 equals p2, the distance is measured to p1.
		/// </summary>
		public static double LinePointDistance(Vector3 p1, Vector3 p2, Vector3 p, out Vector3 closestPoint)
		{
			double LineMag;
			double U, dist;
			Vector3 line = p2 - p1;
			LineMag = line.LengthSq();
			if (LineMag == 0) {
                // divide by zero errors!
                closestPoint = p1;
            } else {
            
                U = (((p.X - p1.X) * (p2.X - p1.X)) +
                    ((p.Y - p1.Y) * (p2.Y - p1.Y)) +
                    ((p.Z - p1.Z) * (p2.Z - p1.Z))) / LineMag;

                closestPoint = p1 + U * (p2 - p1);
            }
			dist = (closestPoint - p).Length();

			return dist;
		}

		/// <summary>
		/// Same projection as LinePointDistance, but u is clamped to [0,1]. For the same example,
		/// the closest point is (2,0,0) and the distance is sqrt(18), about 4.24.
		/// </summary>
		public static double LineSegPointDistance(Vector3 p1, Vector3 p2, Vector3 p)
		{
			Vector3 line = p2 - p1;
			double LineMag = line.LengthSq();
			Vector3 point;
			if (LineMag == 0) {
				point = p1;
			} else {
				var u = (((p.X - p1.X) * (p2.X - p1.X)) +
					((p.Y - p1.Y) * (p2.Y - p1.Y)) +
					((p.Z - p1.Z) * (p2.Z - p1.Z))) / LineMag;
				if (u < 0) u = 0;
				if (u > 1) u = 1;

				point = new Vector3(
					p1.X + u * (p2.X - p1.X),
					p1.Y + u * (p2.Y - p1.Y),
					p1.Z + u * (p2.Z - p1.Z)
				);
			}
			var dist = (point - p).Length();
			return dist;
		}

		/// <summary>
		/// t is the projection parameter, 0 at p1 and 1 at p2. dist is the perpendicular distance
		/// divided by the segment length, so the 0.001 tolerance grows with length. For example, a
		/// segment of length 100 accepts a point 0.05 off the line. A zero-length segment sets t to
		/// 0.5 and matches only the exact point.
		/// </summary>
		public static bool LineSegContainsPoint(Vector2 p1, Vector2 p2, Vector2 point, out double t)
		{
			double sx;
			double sy;
			double LineMag = Math.Sqrt((p2.X - p1.X) * (p2.X - p1.X) + (p2.Y - p1.Y) * (p2.Y - p1.Y));
            double dist;

            if(LineMag == 0)
            {
                if(point.X == p1.X && point.Y == p1.Y)
                {
                    t = 0.5;
                    dist = 0;
                }
                else
                {
                    t = 0.5;
                    dist = Double.MaxValue;
                }
            }
            else
            {
            
                t = (((point.X - p1.X) * (p2.X - p1.X)) +
                     ((point.Y - p1.Y) * (p2.Y - p1.Y))) / (LineMag * LineMag);
                // (sx, sy) is point minus (p1 + t(p2 - p1)), the offset from the projected point.
                sx = (t - 1) * p1.X
                     - t * p2.X + point.X;
                sy = (t - 1) * p1.Y
                     - t * p2.Y + point.Y;

                dist = Math.Sqrt(sx * sx + sy * sy) / LineMag;
            }

			return t >= -0.000001 && t <= 1.000001 && dist < 0.001;
		}

		/// <summary>
		/// Tests whether the ray from orig along dir hits the triangle from either side. The sign
		/// of det picks one of two mirrored branches. In each, u and v are compared with det before
		/// any division, and the hit must satisfy t &gt;= 0. Only the bool is returned; the scaled
		/// u and v are not passed out.
		/// </summary>
		public static bool RayTriangleIntersect( Vector3 orig, Vector3 dir,
							Vector3 vert0, Vector3 vert1, Vector3 vert2) 
		{
		    Vector3 edge1 = vert1 - vert0;
			Vector3 edge2 = vert2 - vert0;
		    Vector3 tvec;
			Vector3 qvec;
		    Vector3 pvec = dir.CrossProduct(edge2);
		    double t, u, v;
		    double det = edge1.Dot(pvec);
		    // invDet is infinite when det is 0, but that case returns before invDet is used.
		    double invDet = 1/det;

		    /* calculate distance from vert0 to ray origin */
		    tvec = orig - vert0;

		    if (det > double.Epsilon) 
			{
				/* calculate U parameter and test bound */
				u = tvec.Dot(pvec);
				if (u < 0.0 || u > det)
				     return false;
			
				/* prepare to test V parameter */
				qvec = tvec.CrossProduct(edge1);   
			
				/* calculate V parameter and test bound */
				v = dir.Dot(qvec);
				if (v < 0.0 || u + v > det)
				     return false;
			}
		    else if(det < -double.Epsilon) 
		    {
		       /* calculate U parameter and test bound */
		       u = tvec.Dot(pvec);
		       if (u > 0.0 || u < det)
		            return false;

		       /* prepare to test V parameter */
		       qvec = tvec.CrossProduct(edge1);


		       /* calculate V parameter and test bound */
		       v = dir.Dot(qvec) ;
		       if (v > 0.0 || u + v < det)
		            return false;

		   }
		   else {
			return false;  /* ray is parallell to the plane of the triangle */
		    }

		    // t is measured in multiples of dir, so a negative t means the triangle lies behind
		    // orig.
		    t = edge2.Dot(qvec) * invDet;
		    if(t < 0)
		        return false;
		    u = u * invDet;
		    v = v * invDet;
		    return true;
		}

		public static Vector3 NearestPointOnPlane(Vector3 pt, Plane plane)
		{
			// d is the signed distance only when plane.n has unit length, so the result lies on
			// the plane only under that condition.
			double d = plane.n.Dot(pt - plane.Origin);
			return pt - plane.n * d;
		}
	
		/// <summary>
		/// t is the parameter of p's projection, clamped to [0,1]. The distance to the resulting
		/// point is written to distance. Example: p0 = (0,0), p1 = (4,0), p = (6,2) gives t = 24/16
		/// = 1.5, clamped to 1, so the result is (4,0) at distance sqrt(8), about 2.83. If p0
		/// equals p1, the result is p0.
		/// </summary>
		public static Vector2 NearestPointOnLineSegment(Vector2 p0, Vector2 p1, Vector2 p, out double distance)
		{
		    double norm_Ssq;

			double p0x = p0.X;
			double p1x = p1.X;
			double p0y = p0.Y;
			double p1y = p1.Y;
			double px = p.X;
			double py = p.Y;
			double resx, resy;
			double t;
		    
		    if(p0x == p1x && p0y == p1y) {
		        t = 0;
				resx = p0x;
				resy = p0y;
		    } else { 
		        norm_Ssq = enormsq0_2d(p0x, p0y , p1x, p1y);
		        t = ((p0x - px) * (p0x - p1x) + (p0y - py) * (p0y - p1y)) / norm_Ssq;

		        if(t < 0.0) {
		            t = 0.0;
		            resx = p0x;
		            resy = p0y;
		        }
		        else if(1.0 < t) {
		            t = 1.0;
		            resx = p1x;
		            resy = p1y;
		        }
		        else {
		            resx = p0x + t * (p1x - p0x);
		            resy = p0y + t * (p1y - p0y);
		        }
		    }
		    
		    //   return the distance between P and S
		    distance = enorm0_2d(px, py, resx, resy);
		    return new Vector2(resx, resy);
		}

		public static double LinePointDistance(Vector2 p1, Vector2 p2, Vector2 p)
		{
			// The 2D points are lifted to z = 0 so the 3D infinite-line distance can be reused.
			return LinePointDistance(new Vector3(p1, 0.0), new Vector3(p2, 0.0), new Vector3(p, 0.0));
		}

		public static double LineSegPointDistance(Vector2 p0, Vector2 p1, Vector2 p)
		{
			double dist;
			var np = NearestPointOnLineSegment(p0, p1, p, out dist);
			return dist;
		}

		public static double TrianglePointDistance(Vector2 t0, Vector2 t1, Vector2 t2, Vector2 p)
		{
			// Returns the distance to the nearest of the three edges. A point inside the triangle
			// gets its distance to the boundary, not 0.
			return Math.Min(Math.Min(LineSegPointDistance(t0, t1, p), LineSegPointDistance(t1, t2, p)), LineSegPointDistance(t2, t0, p));
		}

		protected static double enormsq0_2d(double x0, double y0, double x1, double y1)
		{
			double value = (x1 - x0) * (x1 - x0) + (y1 - y0) * (y1 - y0);
			return value;
		}
		protected static double enorm0_2d(double x0, double y0, double x1, double y1)
		{
			double value = Math.Sqrt((x1 - x0) * (x1 - x0) + (y1 - y0) * (y1 - y0));
			return value;
		}
		public static bool PlanePlaneParallel(Vector3 n1, Vector3 n2)
		{
			// For unit normals the squared cross length is sin^2 of the angle between them. The
			// limit 1e-5 therefore means about 0.18 degrees or less.
			return n1.CrossProduct(n2).LengthSq() <= (0.00001);
		}

		public static double PlanePointDistance(Vector3 s, Vector3 n, Vector3 p)
		{
			// This is |n.p - n.s| / |n|, so n need not be unit length.
			double d = -n.Dot(s);
			return Math.Abs(n.Dot(p) + d) / n.Length();
		}

        /// <summary>
        /// Intersects the plane through pp with normal pn and the line through lp along ln. The
        /// parallel test compares the dot product with 0.00001 times both lengths, i.e. |cos| &lt;
        /// 1e-5. A parallel line returns true with lp only if lp satisfies the plane equation
        /// exactly; otherwise it returns false.
        /// </summary>
        public static bool PlaneLineIntersection(Vector3 pp, Vector3 pn, Vector3 lp, Vector3 ln, out Vector3 intersectionPoint)
        {
            double d1, d2, a, t;
            const double Accuracy = 0.00001;
            var vpt = -pn.Dot(pp);
            d2 = Math.Sqrt(pn.X * pn.X + pn.Y * pn.Y + pn.Z * pn.Z);
            d1 = Math.Sqrt(ln.X * ln.X + ln.Y * ln.Y + ln.Z * ln.Z);
            a = pn.X * ln.X + pn.Y * ln.Y + pn.Z * ln.Z;
            if (Math.Abs(a) < Accuracy * d2 * d1)
            {
                if (pn.X * lp.X + pn.Y * lp.Y + pn.Z * lp.Z + vpt == 0)
                {

                    intersectionPoint = new Vector3(lp.X, lp.Y, lp.Z);
                    return true;
                }
                else
                {
                    intersectionPoint = new Vector3(0, 0, 0);
                    return false;
                }
            }

            // Example: plane z = 2 (pp = (0,0,2), pn = (0,0,1)) and a line from (1,1,0) along
            // (0,0,2). Then vpt = -2, a = 2 and t = 2/2 = 1, giving (1,1,2). t is in units of ln.
            t = -(pn.X * lp.X + pn.Y * lp.Y + pn.Z * lp.Z + vpt) / (a);

            intersectionPoint = lp + t * ln;
            return true;
        }

        public static bool PlanePlaneIntersection(Vector3 p1, Vector3 n1, Vector3 p2, Vector3 n2, out Vector3 i, out Vector3 n)
        {
			if (PlanePlaneParallel(n1, n2))
            {
				
				i = Vector3.ZERO;
				n = Vector3.ZERO;
				return false;
			}

			

			// i is the point A1 n1 + A2 n2 that satisfies n1.i = c_1 and n2.i = c_2. Example: n1 =
			// (0,0,1) through (0,0,2) and n2 = (1,0,0) through (3,0,0) give denom = 1, A1 = 2 and
			// A2 = 3, so i = (3,0,2).
			double c_1 = n1.Dot(p1);
			double c_2 = n2.Dot(p2);
			double denom = n1.Dot(n1) * n2.Dot(n2) - Math.Pow(n1.Dot(n2), 2.0);
			double A1 = (c_1 * n2.Dot(n2) - c_2 * n1.Dot(n2)) / denom;
			double A2 = (c_2 * n1.Dot(n1) - c_1 * n1.Dot(n2)) / denom;
			i = A1 * n1 + A2 * n2;
			n = n1.CrossProduct(n2).NormalizedCopy();
			return true;
        }

        /// <summary>
        /// p1 and p2 are on the same side of line ab when their cross products with b - a point the
        /// same way. A zero product counts as the same side, so points on the line pass.
        /// </summary>
        private static bool SameSide(Vector3 p1, Vector3 p2, Vector3 a, Vector3 b)
        {
            Vector3 cp1, cp2;
            {
                cp1 = (b - a).CrossProduct(p1 - a);
                cp2 = (b - a).CrossProduct(p2 - a);
            }
            return cp1.Dot(cp2) >= 0;
        }
        
        public static bool TriangleContainsPoint(Vector3 v0, Vector3 v1, Vector3 v2, Vector3 point)
        {
			var plane = Plane.FromThreePoints(v0, v1, v2);
			// The point must lie on the triangle's plane, as judged by Plane.ContainsPoint. For
			// each edge it must also be on the same side as the opposite vertex, and edges count
			// as inside.
			return plane.ContainsPoint(point) && SameSide(point, v0, v1, v2) && SameSide(point, v1, v0, v2) && SameSide(point, v2, v0, v1);
        }

		/// <summary>
		/// Computes barycentric weights u for t3 and v for t2, both relative to t1. Example: t1 =
		/// (0,0), t2 = (2,0), t3 = (0,2), pt = (0.5,0.5) gives u = v = 0.25, so the point is
		/// inside. Boundary points pass. For a degenerate triangle invDenom becomes infinite.
		/// </summary>
		public static bool TriangleContainsPoint(Vector2 t1, Vector2 t2, Vector2 t3, Vector2 pt)
		{
			var v0 = t3 - t1;
			var v1 = t2 - t1;
			var v2 = pt - t1;

			double dot00 = v0.Dot(v0);
			double dot01 = v0.Dot(v1);
			double dot02 = v0.Dot(v2);
			double dot11 = v1.Dot(v1);
			double dot12 = v1.Dot(v2);

			double invDenom = 1 / (dot00 * dot11 - dot01 * dot01);
			double u = (dot11 * dot02 - dot01 * dot12) * invDenom;
			double v = (dot00 * dot12 - dot01 * dot02) * invDenom;

			return u >= 0 && v >= 0 && u + v <= 1;
		}

      public static double Angle(Vector2 pPrev, Vector2 pMid, Vector2 pNext)
      {
          // The type name is fully qualified because the simple name Angle inside this method
          // refers to the method group.
          return MelsaTor.Angle.AbsoluteDifference(new Angle(pMid - pPrev), new Angle(pMid - pNext));
      }

        public static bool LineIntersectsTriangle(Line line, Vector3 t0, Vector3 t1, Vector3 t2) 
        {
            Plane trianglePlane = Plane.FromThreePoints(t0, t1, t2);
            Vector3 triLineIntersect;
            // A line parallel to the plane and off it returns false here. A line lying in the
            // plane yields line.start, which is then tested for containment.
            if (!GeometryFuncs.PlaneLineIntersection(trianglePlane.Origin, trianglePlane.n, line.start, line.n, out triLineIntersect))
            {
                return false;
            }
            return GeometryFuncs.TriangleContainsPoint(t0, t1, t2, triLineIntersect);
        }

		/*
		 * gets the 'difference' angle between two vectors
		 * */
		public static double AngleBetweenVectors(Vector2 a, Vector2 b)
		{
			// Rounding can push the dot product of two unit vectors slightly past 1 or -1, where
			// Acos returns NaN. Clamping keeps the result in [0, pi].
			double angle = a.NormalizedCopy().Dot(b.NormalizedCopy());
			if (angle < -1) angle = -1;
			else if (angle > 1) angle = 1;
			return Math.Acos(angle);
		}
    }
}
