/*
 * Holds a drawn stroke as an ordered list of 3D points, and handles drawing it, geometric queries,
 * resampling and smoothing. Filling goes through one GLU tessellator shared by every stroke, with
 * static callbacks that forward to OpenGL. A closed stroke is filled as it is; an open stroke
 * first goes through FindLoop, which builds a Point/Edge graph of the polyline, reroutes crossing
 * segments and walks the one cycle that is left. GenSilhouette keeps a closed chain of silhouette
 * segments together with a projection matrix, and ControllableAttribute carries metadata
 * describing a UI control.
 */
using System;
using System.Drawing;
using MelsaTor;
using Tao.OpenGl;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace Sil3D
{
    /// <summary>
    /// Points are appended in drawing order; most queries index them directly and wrap the last
    /// index back to 0, so they treat the list as a loop whether or not Closed is set.
    /// </summary>
    public class Stroke{

        /// <summary>
        /// Graph node used only by FindLoop. index is its slot in the owning graph's list, and
        /// Graph.AddEdge relies on it to map a node onto the matching node of another graph.
        /// </summary>
        public class Point {
            public int index = 0;
            public Graph graph;
            public Vector2 pos;
            public List<Edge> edges = new List<Edge>();
        
            public Point(Vector2 pos) {
                this.pos = pos;
            }
        }

        /// <summary>
        /// The bounding box is filled from the endpoint positions at construction, so Intersects
        /// uses those positions even after Graph.AddEdge replaces a or b with a node at the same
        /// position.
        /// </summary>
        public class Edge {
            public Point a;
            public Point b;
            public BoundingBox2 boundingBox = new BoundingBox2();
        
            public Edge(Point a, Point b) {
                this.a = a;
                this.b = b;
                boundingBox.AddPoint(a.pos);
                boundingBox.AddPoint(b.pos);

            }

            /// <summary>
            /// Two segments sharing a Point object never count as crossing, so neighbouring
            /// segments of one polyline, which share their joint node, are never reported.
            /// </summary>
            public bool Intersects(Edge r) {
                if (a == r.a || a == r.b || b == r.a || b == r.b) {
                    return false;
                }
                if (boundingBox.Intersects(r.boundingBox)) {

                    // d1 and d2 give the side of r's line on which a and b lie; d3 and d4 give the
                    // side of this edge's line on which r's endpoints lie. The segments cross when
                    // both pairs straddle. A zero sign differs from ±1, so an endpoint lying on
                    // the other line counts, while two collinear segments (all zeros) do not.
                    double d1 = (a.pos - r.b.pos).CrossProduct(r.a.pos - r.b.pos);
                    double d2 = (b.pos - r.b.pos).CrossProduct(r.a.pos - r.b.pos);

                    double d3 = (r.a.pos - b.pos).CrossProduct(a.pos - b.pos);
                    double d4 = (r.b.pos - b.pos).CrossProduct(a.pos - b.pos);

                    bool test1 = Math.Sign(d1) != Math.Sign(d2);
                    bool test2 = Math.Sign(d3) != Math.Sign(d4);
                
                    return test1 && test2;
                } else {
                    return false;
                }
            }
        }

        /// <summary>
        /// Adjacency is stored twice, once in the graph's edge list and once in each endpoint's
        /// edges list, and AddEdge and RemoveEdge keep the two in step.
        /// </summary>
        public class Graph {
            public ManagedList<Point> points = new ManagedList<Point>();
            public List<Edge> edges = new List<Edge>();
        
            /// <summary>
            /// Indices follow insertion order, which lets a second graph filled in the same order
            /// map nodes one to one.
            /// </summary>
            public void AddPoint(Point p) {
                p.graph = this;
                p.index = points.Count;
                points.Add(p);
            }

            /// <summary>
            /// Only the node is removed; callers detach its edges first. Indices of the remaining
            /// nodes are not renumbered.
            /// </summary>
            public void RemovePoint(Point p) {
                points.Remove(p);
            }

            /// <summary>
            /// An endpoint owned by another graph is replaced by this graph's node at the same
            /// index. The edge object is changed in place, so an edge taken from another graph ends
            /// up pointing at this graph's nodes.
            /// </summary>
            public void AddEdge(Edge e) {
                if (e.a.graph != this) {
                    e.a = points[e.a.index];
                }
                if (e.b.graph != this) {
                    e.b = points[e.b.index];
                }
                e.a.edges.Add(e);
                e.b.edges.Add(e);
                edges.Add(e);
            }

            public void RemoveEdge(Edge e) {
                e.a.edges.Remove(e);
                e.b.edges.Remove(e);
                edges.Remove(e);
            }

        }

        /// <summary>
        /// Used by Smooth to remember a point's original position and its distance from a heavily
        /// smoothed copy.
        /// </summary>
        private class SmoothedPoint {
            public int index;
            public double smoothedAmount;
            public Vector3 originalPos;
        }

        /// <summary>
        /// Drawing order is significant: lengths, resampling, winding and filling all follow list
        /// order.
        /// </summary>
        public List<Vector3> points = new List<Vector3>();

        public MyColor color = Color.Black;
        public MyColor fillColor = Color.Transparent;
        
        public double Width = 5;
        public bool Closed = false;

        /// <summary>
        /// Set by FinalizeStroke and carried into copies.
        /// </summary>
        bool finished = false;

        // for tesselation
        static bool initialized = false;
        /// <summary>
        /// One tessellator and one abort flag serve every stroke, so a fill must finish before
        /// another begins.
        /// </summary>
        static Glu.GLUtesselator tess;
        static bool abortTessellation = false;

        /// <summary>
        /// Runs at most once per process. The callbacks forward tessellator output straight to
        /// immediate-mode OpenGL.
        /// </summary>
        public static void Initialize()
        {
            if (initialized) {
                return;
            }
            initialized = true;
            tess = Glu.gluNewTess();

            Glu.gluTessCallback(tess, Glu.GLU_TESS_VERTEX, new Glu.TessVertexCallback(Vertex));
            Glu.gluTessCallback(tess, Glu.GLU_TESS_BEGIN, new Glu.TessBeginCallback(Begin));
            Glu.gluTessCallback(tess, Glu.GLU_TESS_END, new Glu.TessEndCallback(End));
            Glu.gluTessCallback(tess, Glu.GLU_TESS_ERROR, new Glu.TessErrorCallback(Error));
        }

        public Stroke()
        {
            Initialize();
        }

        /// <summary>
        /// Copies points, color, finished and Closed; fillColor and Width keep their defaults in
        /// the copy.
        /// </summary>
        public Stroke(Stroke r)
        {
            Initialize();
            points.AddRange(r.points);
            this.color = r.color;
            this.finished = r.finished;
            this.Closed = r.Closed;
        }

        public int NumPoints {
            get {
                return points.Count;
            }
        }

        /// <summary>
        /// Sums the X of the first, middle and last points and scales by 1000. For X values 1.0,
        /// 2.5 and 3.25 that gives 6750. Convert.ToInt32 rounds to the nearest integer and throws
        /// OverflowException for sums outside the int range.
        /// </summary>
        public int HashNo {
            get {
                if (points.Count == 0) {
                    return 0;
                } else {
                    return Convert.ToInt32((points[0].X + points[NumPoints / 2].X + LastPoint.X) * 1000);
                }
            }
        }

        /// <summary>
        /// Plain average of the points; an empty stroke gives Vector3.ZERO.
        /// </summary>
        public Vector3 CenterOfMass {
            get {
                Vector3 final = Vector3.ZERO;

                foreach (Vector3 p in points) {
                    final += p;
                }

                if (NumPoints != 0) {
                    final /= NumPoints;
                }

                return final;
            }
        }

        /// <summary>
        /// Adds the signed turn between every pair of consecutive segments, including the two that
        /// wrap past the end, and returns true when the total is positive. Which turning direction
        /// is positive depends on Angle.SignedDifference. An empty stroke returns false.
        /// </summary>
        public bool Clockwise {
            get {
                int i;
                double total = 0;

                for (i = 0; i < NumPoints; i++) {
                    Vector2 v1 = points[i].Vector2;
                    Vector2 v2 = points[(i + 1) % NumPoints].Vector2;

                    // v3 is the same point as v2 and starts the second segment.
                    Vector2 v3 = points[(i + 1) % NumPoints].Vector2;
                    Vector2 v4 = points[(i + 2) % NumPoints].Vector2;

                    Angle a1 = new Angle(v2 - v1);
                    Angle a2 = new Angle(v4 - v3);

                    total += Angle.SignedDifference(a1, a2);
                }

                return total > 0;
            }
        }

        public void Render() {
            RenderGLLine();
        }
    
        /// <summary>
        /// The fill is drawn first, shifted along Z by the first point's Z less 0.0001, so the
        /// outline drawn afterwards sits in front of it. A loop built by FindLoop has every Z at 0,
        /// so that shift alone places it.
        /// </summary>
        public void RenderGLLine() {
            if (fillColor != Color.Transparent) {
                Gl.glPushMatrix();
                Gl.glTranslatef(0, 0, (float)points[0].Z - 0.0001f);
                try {
                    FloodFill();
                } catch (Exception) {
                    Logging.RecoverableError("Error caught while flood filling");
                }
                Gl.glPopMatrix();
            }
            sGl.glColor(color);
            Gl.glBegin(Gl.GL_LINE_STRIP);
            foreach (Vector3 p in points) {
                sGl.glVertex(p);
            }
            // Repeating the first vertex makes the line strip close the loop.
            if (Closed) {
                sGl.glVertex(points[0]);
            }
            Gl.glEnd();
        }

        public void AddPoint(Vector3 point) {
            points.Add(point);
        }

        public void FinalizeStroke() {
            this.finished = true;
        }

        /// <summary>
        /// Measures only to the vertices, not to the segments between them. An empty stroke returns
        /// double.MaxValue.
        /// </summary>
        public double DistanceTo(Vector2 pos) {
            // brute force for now...
            double final = double.MaxValue;
            foreach (Vector3 p in this.points) {
                if ((pos - p.Vector2).Length() < final) {
                    final = (pos - p.Vector2).Length();
                }
            }
            return final;
        }

        /// <summary>
        /// Checks every segment, including the one from the last point back to the first, and
        /// returns the nearest point on any of them. previousIndex is the start index of the
        /// winning segment. An empty stroke leaves -1, MaxValue and ZERO.
        /// </summary>
        public void FindClosestPoint(Vector2 pos, out Vector2 closestPoint, out double distance, out int previousIndex) {

            distance = double.MaxValue;
            closestPoint = Vector2.ZERO;
            previousIndex = -1;

            for (int i = 0; i < NumPoints; ++i) {
                Vector2 v1 = this.points[i].Vector2;
                Vector2 v2 = this.points[(i + 1) % NumPoints].Vector2;

                double dUsed = 0;
                Vector2 closest = GeometryFuncs.NearestPointOnLineSegment(v1, v2, pos, out dUsed);

                if (dUsed < distance) {
                    distance = dUsed;
                    closestPoint = closest;
                    previousIndex = i;
                }
            }
        }

        /// <summary>
        /// Compares only X and Y. The strict comparison keeps the earliest index on ties, and -1
        /// comes back when there are no points.
        /// </summary>
        public void FindClosestIndex(Vector2 pos, out double distance, out int closestIndex) {

            distance = double.MaxValue;
            closestIndex = -1;

            // linear search
            for (int i = 0; i < NumPoints; ++i) {
                Vector2 v1 = this.points[i].Vector2;
                if ((pos - v1).Length() < distance) {
                    distance = (pos - v1).Length();
                    closestIndex = i;
                }
            }
        }

        public int FindClosestIndex(Vector2 pos) {
            double temp;
            int ret;
            FindClosestIndex(pos, out temp, out ret);
            return ret;
        }

        public void FindClosestIndex(Vector3 pos, out double distance, out int closestIndex) {

            distance = double.MaxValue;
            closestIndex = -1;

            // linear search
            for (int i = 0; i < NumPoints; ++i) {
                Vector3 v1 = this.points[i];
                if ((pos - v1).Length() < distance) {
                    distance = (pos - v1).Length();
                    closestIndex = i;
                }
            }
        }

        public int FindClosestIndex(Vector3 pos) {
            double temp;
            int ret;
            FindClosestIndex(pos, out temp, out ret);
            return ret;
        }

        /// <summary>
        /// Adds the closing segment back to the first point only when Closed is set.
        /// </summary>
        public double Length() {
            double d = 0;

            for (int i = 1; i < points.Count; i++) {
                Vector3 p1 = points[i - 1];
                Vector3 p2 = points[i];
                d += (p2 - p1).Length();
            }

            if (Closed) {
                d += (points[0] - points[NumPoints - 1]).Length();
            }

            return d;
        }

        /// <summary>
        /// Arc length from point 0 to point index; index 0 gives 0.
        /// </summary>
        public double LengthAtIndex(int index) {
            double d = 0;

            for (int i = 1; i <= index; i++) {
                Vector3 p1 = points[i - 1];
                Vector3 p2 = points[i];
                d += (p2 - p1).Length();
            }

            return d;
        }

        /// <summary>
        /// Returns the first index whose arc length reaches the given length, capped at the last
        /// index. For points at x = 0, 1 and 3, a length of 1 gives index 1 and a length of 1.5
        /// gives index 2.
        /// </summary>
        public int IndexAtLength(double length) {
            int i = 0;

            for (double d = 0; d < length && i < NumPoints - 1; i++) {
                Vector3 p1 = points[i];
                Vector3 p2 = points[i + 1];
                d += (p2 - p1).Length();
            }

            return i;
        }

        /// <summary>
        /// Replaces the points with newNumPoints points spaced evenly along the path, keeping the
        /// first and last points.
        /// </summary>
        public void ResamplePoints(int newNumPoints) {
            if (points.Count == 0) {
                return;
            }
            
            // A closed stroke is resampled as an open copy that ends on a repeat of its first
            // point, using one extra sample. That last sample lands on the repeat and is dropped,
            // so the loop gets newNumPoints evenly spaced points.
            if (Closed) {
                Stroke n_copy = new Stroke(this);
                n_copy.Closed = false;
                n_copy.points.Add(n_copy.points[0]);
                n_copy.ResamplePoints(newNumPoints + 1);
                n_copy.points.RemoveAt(newNumPoints);
                points.Clear();
                points.AddRange(n_copy.points);
                return;
            }

            // Target spacing between samples. It needs at least two samples, since a spacing over
            // newNumPoints - 1 gaps is taken.
            double d = Length() / (newNumPoints - 1);

            List<Vector3> newPoints = new List<Vector3>();

            Vector3 cur = points[0];
            newPoints.Add(cur);

            int i = 0;
            // t is the distance from p1 along the current segment at which the next sample falls.
            double t = 0;
        
            // Example: points (0,0), (2,0), (3,0) with 4 samples give d = 1. The samples land at t
            // = 1 and 2 on the first segment, then t wraps to 1 on the second segment, giving
            // (1,0), (2,0) and (3,0).
            for (int j = 1; j < newNumPoints; j++) {
                if (i >= points.Count - 1) {
                    newPoints.Add(points[points.Count - 1]);
                    continue;
                }

                t += d;

                Vector3 p1 = points[i];
                Vector3 p2 = points[i + 1];
            
                // Moves to later segments until t falls inside one. Running off the end appends
                // the last point instead, which covers rounding left over on the final sample.
                while ((p2 - p1).Length() < t) {
                    t -= (p2 - p1).Length();

                    i++;
                    if (i >= points.Count - 1) {
                        newPoints.Add(points[points.Count - 1]);
                        break;
                    }
                    p1 = points[i];
                    p2 = points[i + 1];
                }

                // The last point was already appended inside the while loop, so no sample is
                // interpolated.
                if (i >= points.Count - 1) {
                    continue;
                }

                // compute length of the segment we're in
                double pL = (p2 - p1).Length();
                Vector3 newPoint;
                // A segment of zero length, from a repeated point, would divide by zero, so the
                // sample takes p1.
                if (pL != 0) {
                    newPoint = p1 + (p2 - p1) * (t / pL);
                } else {
                    newPoint = p1;
                }

                newPoints.Add(newPoint);
            }

            // The old list is emptied before it is swapped out, so anything still holding it sees
            // it empty.
            points.Clear();
            points = newPoints;
        }

        /// <summary>
        /// Treats the points as a loop, wrapping from the last point to the first. The strict
        /// comparisons skip horizontal segments and vertices lying exactly on y. Results come back
        /// in segment order, unsorted.
        /// </summary>
        public List<Vector2> FindIntersectionsAtY(double y) {
            List<Vector2> ret = new List<Vector2>();

            for (int i = 0; i < points.Count; i++) {
                Vector3 p1 = points[i];
                Vector3 p2;
                if (i < points.Count - 1) {
                    p2 = points[i + 1];
                } else {
                    p2 = points[0];
                }

                // Ordering each segment so that p1 is the lower end lets a single range test and
                // one interpolation formula handle both directions.
                if (p2.Y < p1.Y) {
                    Tools.Swap(ref p1, ref p2);
                }

                if (p1.Y < y && p2.Y > y) {
                    double t = (y - p1.Y) / (p2.Y - p1.Y);
                    double newX = p1.X + (p2.X - p1.X) * t;
                    ret.Add(new Vector2(newX, y));
                }
            }

            return ret;
        }

        /// <summary>
        /// Builds the reversed order in a temporary stroke, then copies it back so the same list
        /// object is kept.
        /// </summary>
        public void Reverse() {
            Stroke ret = new Stroke();
            for (int i = 0; i < NumPoints; i++) {
                ret.AddPoint(points[points.Count - 1 - i]);
            }
            for (int i = 0; i < NumPoints; i++) {
                points[i] = ret.points[i];
            }
        }

        /// <summary>
        /// Rotates about the Z axis through the origin. Only Closed and color are carried into the
        /// copy.
        /// </summary>
        public Stroke RotatedCopy(double angle) {
            Matrix4x4 rotMat = Matrix4x4.RotationMatrixZ(angle);
            Stroke ret = new Stroke();

            foreach (Vector3 p in points) {
                ret.AddPoint(rotMat * p);
            }
            ret.Closed = Closed;
            ret.color = color;

            return ret;
        }

        /// <summary>
        /// Each pass replaces every point with the mean of itself and its two neighbours, reading
        /// values from before the pass. A spike of 9 between two 0s becomes 3. Open strokes keep
        /// their end points; closed strokes with more than two points wrap at both ends.
        /// </summary>
        public void SimpleSmooth(int degree) {
            for (int i = 0; i < degree; i++) {
                int j, k;

                Stroke newCopy = new Stroke(this);

                if (Closed && NumPoints > 2) {
                    newCopy.points[0] = (LastPoint + points[1])
                     + newCopy.points[0];
                    newCopy.points[0] /= 3d;

                    newCopy.points[NumPoints - 1] = (points[0] + points[NumPoints - 2])
                     + newCopy.points[NumPoints - 1];
                    newCopy.points[NumPoints - 1] /= 3d;
                }

                for (j = 1; j < newCopy.NumPoints - 1; j++) {
                    newCopy.points[j] = (points[j - 1] + points[j + 1])
                     + newCopy.points[j];
                    newCopy.points[j] /= 3d;
                }

                for (k = 0; k < NumPoints; k++) {
                    points[k] = newCopy.points[k];
                }
            }
        }

        /// <summary>
        /// Evens out the spacing, then measures how far each point lies from a copy smoothed 20
        /// times. Inside each run of points farther than epsilon from that copy, the farthest point
        /// is kept. The stroke is then smoothed one pass at a time, and after every pass the point
        /// nearest each kept point is moved back to its original position, so the smoothing leaves
        /// those points in place.
        /// </summary>
        public void Smooth(int degree) {

            ResamplePoints(NumPoints);

            Stroke copy = new Stroke(this);
            copy.SimpleSmooth(20);

            List<SmoothedPoint> auxList = new List<SmoothedPoint>();

            int i;
            for (i = 0; i < points.Count; i++) {
                SmoothedPoint p = new SmoothedPoint();
                p.index = i;
                // Distance to the smoothed copy's vertices, used as a measure of how much
                // smoothing would move this point.
                p.smoothedAmount = copy.DistanceTo(points[i].Vector2);
                p.originalPos = points[i];
                auxList.Add(p);
            }

            List<SmoothedPoint> pointsToCare = new List<SmoothedPoint>();

            // A distance in the stroke's own coordinate units.
            double epsilon = 10;

            bool inBigGroup = false;
            SmoothedPoint contender = null;

            for (i = 0; i < points.Count; i++) {
                bool prevInBigGroup = inBigGroup;
                inBigGroup = auxList[i].smoothedAmount > epsilon;

                if (inBigGroup) {
                    if (contender == null || auxList[i].smoothedAmount > contender.smoothedAmount) {
                        contender = auxList[i];
                    }
                }

                // A run is recorded only when it ends. A run still open at the last point is not
                // recorded.
                if (prevInBigGroup && !inBigGroup) {
                    pointsToCare.Add(contender);
                    contender = null;
                }
            }

            for (int tIter = 0; tIter < degree; tIter++) {
                SimpleSmooth(1);

                foreach (SmoothedPoint p in pointsToCare) {
                
                    double d;
                    int iNear;
                    // Matching is by 2D distance against the current, already smoothed points.
                    FindClosestIndex(p.originalPos.Vector2, out d, out iNear);
                    points[iNear] = p.originalPos;
                }
            }
        }

        /// <summary>
        /// Moves only X and Y; Z is unchanged.
        /// </summary>
        public void AddOffset(Vector2 offset) {
            for (int i = 0; i < NumPoints; i++) {
                points[i] = points[i] + new Vector3(offset, 0);
            }
        }

        public void AddOffset(Vector3 offset) {
            for (int i = 0; i < NumPoints; i++) {
                points[i] = points[i] + offset;
            }
        }

        /// <summary>
        /// Throws ArgumentOutOfRangeException on an empty stroke.
        /// </summary>
        public Vector3 LastPoint {
            get {
                return points[NumPoints - 1];
            }
        }

        /// <summary>
        /// Returns the single closed loop formed by the stroke where it crosses itself, as an open
        /// stroke with Z = 0, or null when none is found. Loose tails are trimmed off the graph,
        /// and a graph whose remaining nodes are not all of degree 2 is rejected.
        /// </summary>
        public Stroke FindLoop() {
            if (points.Count == 0) {
                return null;
            }

            // build the graph.
            Graph g = new Graph();
            Point prev = null;
            for (int i = 0; i < points.Count; i++) {
                Point cur = new Point(points[i].Vector2);
                g.AddPoint(cur);
                if (prev != null) {
                    Edge e = new Edge(prev, cur);
                    g.AddEdge(e);
                }
                prev = cur;
            }

            // now let's add the intersections, trimming bits off edges as we do so...

            Graph g2 = new Graph();
            // g2 gets copies of the nodes in the same order, so AddEdge can map g's nodes onto
            // g2's by index.
            foreach (Point p in g.points) {
                g2.AddPoint(new Point(p.pos));
            }

            for (int i = 0; i < g.edges.Count; i++) {
                Edge cur = g.edges[i];
                bool isIntersecting = false;

                // Only later edges are tested, so each crossing pair is handled once, from its
                // earlier edge.
                for (int j = i + 1; j < g.edges.Count; j++) {
                    Edge other = g.edges[j];
                    if (cur.Intersects(other)) {
                        if (isIntersecting) {
                            Logging.LogMessage(Color.Red, "Warning: Possible error: Multiple intersections for one segment in flood-filling");
                        }
                        // The crossing edge is rerouted through the other edge's start node rather
                        // than through a computed crossing point, which joins the two parts of the
                        // path into a cycle.
                        Edge e1 = new Edge(cur.a, other.a);
                        Edge e2 = new Edge(other.a, cur.b);
                        g2.AddEdge(e1);
                        g2.AddEdge(e2);

                        // Pushes j past the end, so only the first crossing found is used.
                        j = g.edges.Count + 10;
                        isIntersecting = true;
                    }
                }

                if (!isIntersecting) {
                    // AddEdge rewrites this edge's endpoints onto g2's nodes.
                    g2.AddEdge(cur);
                }
            }

            g = g2;
        
            // now to trim out the extra bits
            bool trimmed = true;

            // Removing a node's only edge can leave its neighbour with one edge, so passes repeat
            // until nothing changes. This strips the tails before and after the loop.
            while (trimmed) {
                trimmed = false;
                // Iterates over a snapshot because nodes are removed during the pass.
                foreach (Point p in g.points.ToList()) {
                    if (p.edges.Count == 1) {
                        g.RemoveEdge(p.edges[0]);
                        g.RemovePoint(p);
                        trimmed = true;
                    } else if (p.edges.Count == 0) {
                        g.RemovePoint(p);
                        trimmed = true;
                    }
                }
            }

            if (g.points.Count == 0) {
                return null;
            }

            // After trimming, a single simple cycle has exactly two edges at every node; any other
            // count means more than one loop is tied together.
            foreach (Point p in g.points) {
                if (p.edges.Count != 2) {
                    Logging.RecoverableError("Unable to flood-fill - intersecting loops found");
                    return null;
                }
            }
        
            // now we have to implement a traversal across the graph but let's start off with just the points
            Graph final = new Graph();

            Point start = g.points[0]; // hack
            Point current = start;
            Point next = null;
            Point prev2 = null;

            // Walks the cycle, at each node taking the neighbour that is neither itself nor the
            // node just left, and stops on returning to start.
            while (current != null && next != start) {
                if (current.edges[0].a != current && current.edges[0].a != prev2) {
                    next = current.edges[0].a;
                } else if (current.edges[0].b != current && current.edges[0].b != prev2) {
                    next = current.edges[0].b;
                } else if (current.edges[1].a != current && current.edges[1].a != prev2) {
                    next = current.edges[1].a;
                } else if (current.edges[1].b != current && current.edges[1].b != prev2) {
                    next = current.edges[1].b;
                } else {
                    Logging.RecoverableError("Flood-filling error");
                    return null;
                }
            
                // Reuses the node added at the end of the previous step, so consecutive edges
                // share nodes and each position is added once.
                Point n1 = final.points.Count == 0 ? new Point(current.pos) : final.points[final.points.Count - 1];
                if (n1.graph == null)
                    final.AddPoint(n1);

                // Closing the walk links back to the first node instead of adding a duplicate.
                Point n2 = next == start ? final.points[0] : new Point(next.pos);
                if (n2.graph == null)
                    final.AddPoint(n2);

                final.AddEdge(new Edge(n1, n2));

                prev2 = current;
                current = next;
            }

            g = final;

            Stroke ret = new Stroke();

            foreach (Point p in g.points) {
                // Only X and Y survive the graph, so every point of the loop gets Z = 0.
                ret.AddPoint(new Vector3(p.pos, 0));
            }

            return ret;
        }

        /// <summary>
        /// Extends only X and Y, starting from whatever bounds a new BoundingBox2 holds.
        /// </summary>
        public BoundingBox2 FindBoundingBox() {
            BoundingBox2 box = new BoundingBox2();

            foreach (Vector3 p in points) {
                if (p.X < box.min.X) {
                    box.min.X = p.X;
                }
                if (p.X > box.max.X) {
                    box.max.X = p.X;
                }
                if (p.Y < box.min.Y) {
                    box.min.Y = p.Y;
                }
                if (p.Y > box.max.Y) {
                    box.max.Y = p.Y;
                }
            }

            return box;
        }

        public BoundingBox3 FindBoundingBox3D() {
            BoundingBox3 box = new BoundingBox3();

            foreach (Vector3 p in points) {
                box.AddPoint(p);
            }

            return box;
        }

        public void ApplyTransformation(Matrix4x4 transformation) {
            for (int i = 0; i < points.Count; i++) {
                points[i] = transformation * points[i];
            }
        }

        /// <summary>
        /// Finds the nearest segment, rotates its direction by 90 degrees to the right, and reports
        /// inside when the vector from pos to the nearest point runs along that normal. The result
        /// therefore depends on the winding of the points.
        /// </summary>
        public bool TestInside(Vector2 pos, out Vector2 closestPoint, out int previousIndex) {
            double distance;
            FindClosestPoint(pos, out closestPoint, out distance, out previousIndex);

            Vector2 v1 = points[previousIndex].Vector2;
            Vector2 v2 = points[(previousIndex + 1) % NumPoints].Vector2;

            Vector2 normal = (v2 - v1).RotatedRight90DegreesCopy();
            Vector2 toClosest = closestPoint - pos;

            return toClosest.Dot(normal) > 0;
        }

        // in place
        public void CyclePoints(int offset) {

            // New position i takes old position (i - offset) wrapped around, so offset 1 turns [A,
            // B, C] into [C, A, B]. The stroke's list is replaced by the new one.
            List<Vector3> n = new List<Vector3>();

            for (int i = 0; i < NumPoints; i++) {
                int j = (i - offset) % NumPoints;

                // C# remainder keeps the sign of the dividend, so negative results are brought
                // back into range.
                while (j < 0) {
                    j += NumPoints;
                }

                n.Add(points[j]);
            }

            points = n;
        }

        /// <summary>
        /// Largest Y wins and the earliest index is kept on ties; an empty stroke returns -1.
        /// </summary>
        public int FindNorthernmostPoint() {
            if (points.Count == 0) {
                return -1;
            }

            double maxY = points[0].Y;
            int maxIndex = 0;

            for (int i = 1; i < NumPoints; i++) {
                if (points[i].Y > maxY) {
                    maxY = points[i].Y;
                    maxIndex = i;
                }
            }

            return maxIndex;
        }

        /// <summary>
        /// Projects the points to 2D, dropping Z, and stores the count next to the array.
        /// </summary>
        public InteropStroke InteropStroke {
            get {
                InteropStroke ret = default(InteropStroke);
                ret.points = points.Select(p => p.Vector2).ToArray();
                ret.numPoints = ret.points.Length;
                return ret;
            }
        }

        public Vector2[] pointsArray2 {
            get {
                return points.Select(p => p.Vector2).ToArray();
            }
        }

        private static void Begin(int which) {
            Gl.glBegin(which);
        }

        private static void Combine1(double[] coordinates, double[] vertexData, float[] weight, double[] dataOut) {
            double[] retval = new double[6];
            retval[0] = coordinates[0];
            retval[1] = coordinates[1];
            retval[2] = coordinates[2];
            dataOut = retval;
        }

        private static void Combine(double[] coordinates, IntPtr[] vertexData, float[] weight, IntPtr[] outData) {

            outData = vertexData;

        }

        private static void End() {
            Gl.glEnd();
        }

        /// <summary>
        /// Receives the vertex-data pointer passed to gluTessVertex in FloodFill, which points into
        /// the pinned coordinate array.
        /// </summary>
        private static void Vertex(IntPtr v) {
            Gl.glVertex3dv(v);
        }

        private static void Vertex1(double[] v) {
            Gl.glVertex3dv(v);
        }

        /// <summary>
        /// Sets the flag that FloodFill's vertex loop checks, so the remaining vertices are not
        /// passed in.
        /// </summary>
        private static void Error(int errorCode) {
            Logging.RecoverableError("Tessellation error " + errorCode + "; removing floodfill");
            abortTessellation = true;
        }

        /// <summary>
        /// Fills the stroke's outline with fillColor using the shared tessellator, as a single
        /// contour.
        /// </summary>
        private void FloodFill() {
            Stroke loop = Closed ? this : FindLoop();
            if (loop == null) {
                return;
            }

            // the tessellator hands each vertex's data back to Vertex until gluTessEndPolygon,
            // so the coordinates stay pinned until then
            double[] coords = loop.points.SelectMany(p => new double[] { p.X, p.Y, p.Z }).ToArray();
            // Vertex i's data pointer is the address of element 3 * i, its X, Y and Z.
            GCHandle pinned = GCHandle.Alloc(coords, GCHandleType.Pinned);
            abortTessellation = false;
            sGl.glColor(fillColor);
            Glu.gluTessBeginPolygon(tess, IntPtr.Zero);
            Glu.gluTessBeginContour(tess);
            // After an error, the contour and polygon are still ended and the handle is freed.
            for (int i = 0; i < loop.NumPoints && !abortTessellation; i++) {
                Vector3 p = loop.points[i];
                Glu.gluTessVertex(tess, new double[] { p.X, p.Y, p.Z }, Marshal.UnsafeAddrOfPinnedArrayElement(coords, 3 * i));
            }
            Glu.gluTessEndContour(tess);
            Glu.gluTessEndPolygon(tess);
            pinned.Free();
        }

    }

    /// <summary>
    /// A closed chain of segments, each segment's end meeting the next one's start, together with
    /// the projection it belongs to.
    /// </summary>
    public class GenSilhouette {
        public List<SilhouetteSegment> segments = new List<SilhouetteSegment>();
    
        public Matrix4x4 projection;

        /// <summary>
        /// The projection's rotation applied to the Z axis, normalized.
        /// </summary>
        public Vector3 ViewingDirection {
            get {
                return (projection.RotationPart * Vector3.UNIT_Z).NormalizedCopy();
            }
        }

        public Vector3[] Positions3D {
            get {
                return segments.Select(s => s.a3D).ToArray();
            }
        }

        /// <summary>
        /// Each segment's start point, which covers the chain once.
        /// </summary>
        public Vector2[] Positions2D {
            get {
                return segments.Select(s => s.a).ToArray();
            }
        }

        /// <summary>
        /// Delegates to the first contour of a polygon built from the start points.
        /// </summary>
        public bool Clockwise {
            get {
                
                Polygon p = new Polygon(Positions2D);
                return p.contours[0].Clockwise;
            }
        }

        /// <summary>
        /// Negating Y mirrors the chain. Reversing the list and swapping each segment's ends keeps
        /// every segment starting where the previous one ends.
        /// </summary>
        public void FlipY() {
            foreach (SilhouetteSegment s in segments) {
                s.a.Y = -s.a.Y;
                s.b.Y = -s.b.Y;
            }
            segments.Reverse();
            foreach (SilhouetteSegment s in segments) {
                Tools.Swap(ref s.a, ref s.b);
            }
        }

        /// <summary>
        /// Swapping ends and reversing the order together keep the chain connected, now running the
        /// other way.
        /// </summary>
        public void Reverse() {
            foreach (SilhouetteSegment s in segments) {
                MelsaTor.Tools.Swap(ref s.a, ref s.b);
            }
            segments.Reverse();
        }

        /// <summary>
        /// Segment i runs from point i to point i + 1, and the last runs back to point 0, so the
        /// chain is closed. a3D is left unset.
        /// </summary>
        public static GenSilhouette FromPoints(Matrix4x4 projection, List<Vector2> points) {
            GenSilhouette ret = new GenSilhouette();
            ret.projection = projection;
            for (int i = 0; i < points.Count; i++) {
                SilhouetteSegment seg = new SilhouetteSegment();
                seg.a = points[i];
                seg.b = points[(i + 1) % points.Count];
                seg.parent = ret;
                ret.segments.Add(seg);
            }
            return ret;
        }

        /// <summary>
        /// A single contour made from each segment's start point, in chain order.
        /// </summary>
        public Polygon GeneratePolygon() {
            Polygon ret = new Polygon();
            Contour2 contour = ret.CreateContour();
            foreach (SilhouetteSegment s in segments) {
                contour.AddVertex(s.a);
            }
            return ret;
        }

    }

    /// <summary>
    /// Attribute carrying the settings for a UI control: caption, group, control type, a Min to Max
    /// range and the Integral flag.
    /// </summary>
    public class ControllableAttribute : Attribute {

	    public string Caption = "";
	    public string Group = "";

	    public ControllerType Type; 

	    // real value
	    public double Max; 
	    public double Min; 

	    public bool Integral;

	    public enum ControllerType {
		    Slider,
		    Textbox,
		    Checkbox,
		    RadioButton,
		    Button
	    }

	    public ControllableAttribute ()
	    {
	    }
    }

}
