/*
 * Holds one ordered ring or open chain of Vertex2 points that belongs to a parent Polygon, and
 * keeps the polygon's own vertex list in step whenever vertices are added or rebuilt. Length,
 * signed area, distances, nearest point and bounding box walk the vertex list directly, while
 * ContainsPoint relies on the parent's tessellated triangles. The triangle helpers need exactly
 * three vertices and throw otherwise. LaplacianSmooth moves positions in place, the two Resample
 * methods rebuild the vertex list, and Closed decides whether the last vertex links back to the
 * first.
 */
using System;
using System.Collections.Generic;
using System.Linq; 
using System.Xml.Serialization;
using System.Windows.Forms;
using System.Xml.Linq;
using System.Drawing.Imaging;
using System.Media;

namespace MelsaTor
{
    public class Contour2
    {
        public object cachedData = null;
        public Vertex2 V0 { get { return vertices[0]; } }
        public Vertex2 V1 { get { return vertices[1]; } }
        public Vertex2 V2 { get { return vertices[2]; } }
        public bool IsTriangle { get { return vertices.Count == 3; } }
        /// <summary>
        /// Returns the incircle determinant of the triangle with every vertex shifted so that point
        /// is the origin. Its sign depends on vertex order: with V0, V1, V2 counterclockwise in
        /// y-up axes, a positive value means point lies inside the circumcircle. Example: triangle
        /// (0,0), (1,0), (0,1) with point (0.25,0.25) gives 0.125*0.5 + 0.625*0.25 + 0.625*0.25 =
        /// 0.375.
        /// </summary>
        public double TriContainsInCircumcircle(Vector2 point)
        {
            if (vertices.Count != 3)
                throw new Exception("Tried to use a triangle function on a contour that is not a triangle");
            double ax = V0.pos.X - point.X;
            double ay = V0.pos.Y - point.Y;
            double bx = V1.pos.X - point.X;
            double by = V1.pos.Y - point.Y;
            double cx = V2.pos.X - point.X;
            double cy = V2.pos.Y - point.Y;
            double det = ax * by - bx * ay;
            double det2 = bx * cy - cx * by;
            double det3 = cx * ay - ax * cy;
            double a2 = ax * ax + ay * ay;
            double b2 = bx * bx + by * by;
            double c2 = cx * cx + cy * cy;

            return a2 * det2 + b2 * det3 + c2 * det;
        }
        public bool isHole = false;
        public Polygon parent;

        public Contour2(Polygon parent)
        {
            this.parent = parent;
        }

        /// <summary>
        /// Compares positions with exact equality through HasVertexPosition, so vertices that are
        /// only very close do not count, and every vertex of this contour is checked against every
        /// vertex of r.
        /// </summary>
        public bool SharesVertexWith(Contour2 r)
        {
            return vertices.Any((v1) => { return r.HasVertexPosition(v1.pos); });
        }
        public List<Vertex2> vertices = new List<Vertex2>();
        public List<Edge2> edges = new List<Edge2>();
        public bool Closed = true;

        /// <summary>
        /// Each new vertex goes into this contour's list and the parent polygon's list, so parent
        /// must not be null. The Resample methods rebuild through here to keep both lists matching.
        /// </summary>
        public Vertex2 AddVertex(Vector2 pos)
        {
            Vertex2 v = new Vertex2(parent, pos);
            vertices.Add(v);
            parent.vertices.Add(v);
            return v;
        }

        /// <summary>
        /// An empty contour reports double.MaxValue, so any real distance compares smaller.
        /// </summary>
        public double VertexDistance(Vector2 pos)
        {
            if (vertices.Count == 0)
                return double.MaxValue;
            return vertices.Min((v) => { return v.pos.Distance(pos); });

        }

        public bool TriContainsPoint(Vector2 pos)
        {
            if (vertices.Count != 3)
                throw new Exception("Tried to use a triangle function on a contour that is not a triangle");
            return GeometryFuncs.TriangleContainsPoint(V0.pos, V1.pos, V2.pos, pos);     
        }

        /// <summary>
        /// The weights come back in V0, V1, V2 order and sum to 1; for a point inside the triangle
        /// all three lie between 0 and 1.
        /// </summary>
        public Vector3 TriToBarycentricCoordinates(Vector2 pos)
        {
            if (vertices.Count != 3)
                throw new Exception("Tried to use a triangle function on a contour that is not a triangle");
            Vector3 A = new Vector3(V0.pos, 0);
            Vector3 B = new Vector3(V1.pos, 0);
            Vector3 C = new Vector3(V2.pos, 0);
            Vector3 P = new Vector3(pos, 0);

            Vector3 cNorm;
            double areaABC, areaPBC, areaPCA;
            double a, b, c;
            // Both the sub-areas and the full area are dotted with the same unit normal, so the
            // winding of the triangle cancels out of each ratio.
            cNorm = ((B - A).CrossProduct(C - A)).NormalizedCopy();
            areaABC = cNorm.Dot((B - A).CrossProduct(C - A));
            areaPBC = cNorm.Dot((B - P).CrossProduct(C - P));
            a = areaPBC / areaABC;
            areaPCA = cNorm.Dot((C - P).CrossProduct(A - P));
            b = areaPCA / areaABC;
            // Only two areas are computed; the third weight is taken from the sum. Example:
            // triangle (0,0), (1,0), (0,1) with pos at (0,0) gives a = 1, b = 0, c = 0.
            c = 1 - a - b;
            return new Vector3(a, b, c);
        }

        /// <summary>
        /// Each iteration measures a curvature at every vertex, blurs those curvatures along the
        /// chain for 50 passes, then moves each unlocked vertex halfway toward the neighbour
        /// average plus the blurred curvature along its normal. An open contour with no vertices
        /// throws at the locking step.
        /// </summary>
        public void LaplacianSmooth(int numIterations)
        {
            for (int vertexCount = 0; vertexCount < vertices.Count; vertexCount++)
            {
                //create connected vertices
                Vertex2 v1 = vertices.PreviousWrapping(vertexCount);
                Vertex2 v_cur = vertices[vertexCount];
                Vertex2 v2 = vertices.NextWrapping(vertexCount);
                v_cur.connectedVertices.Clear();
                // An open chain gives its first vertex no previous neighbour and its last no next
                // neighbour. Locked neighbours are left out of the list, and the vertex always
                // counts itself, so the average is never over an empty list.
                if (vertexCount > 0 || Closed)
                {
                    if (!v1.locked)
                        v_cur.connectedVertices.Add(v1);
                }             
                v_cur.connectedVertices.Add(v_cur);
                if (vertexCount < vertices.Count - 1 || Closed)
                {
                    if (!v2.locked)
                        v_cur.connectedVertices.Add(v2);
                }
            }
            // Ends are locked only after the neighbour lists are built, so in this call they still
            // appear in their neighbours' lists unless they were already locked.
            if (!Closed)
            {
                vertices[0].locked = true;
                vertices[vertices.Count - 1].locked = true;
            }
            for (int iteration = 0; iteration < numIterations; iteration++)
            {
                foreach (Vertex2 vertex in vertices)
                {
                    vertex.laplacian = Vector2.ZERO;
                    foreach (Vertex2 convert in vertex.connectedVertices)
                    {
                        vertex.laplacian -= convert.pos;
                    }
                    vertex.laplacian /= vertex.connectedVertices.Count;
                    // The result is pos minus the mean of the neighbour list, which includes the
                    // vertex itself.
                    vertex.laplacian += vertex.pos;

                    Vector2 n = vertex.Normal;
                    if (Vector2.IsNan(n))
                        n = Vector2.ZERO;
                    double averageEdgeLength = Math.Pow(vertex.AverageEdgeLength, 0.5);
                    // The dot product keeps only the normal part of the Laplacian, and dividing by
                    // the square root of the average edge length scales it. A NaN result, for
                    // example from a zero edge length, is replaced by 0 on the next lines.
                    vertex.curvature = (vertex.laplacian.Dot(vertex.Normal) / averageEdgeLength);
                    vertex.targetCurvature = vertex.curvature;
                    if (double.IsNaN(vertex.targetCurvature))
                    {
                        vertex.curvature = vertex.targetCurvature = 0;
                    }
                    vertex.oldPos = vertex.pos;
                }
                // Every pass first writes all averages into touchDouble and only then copies them
                // to targetCurvature, so within a pass each vertex reads its neighbours' values
                // from the previous pass.
                for (int curveCount = 0; curveCount < 50; curveCount++)
                {
                    foreach (Vertex2 vertex in vertices)
                    {
                        vertex.touchDouble = 0;
                        foreach (Vertex2 convert in vertex.connectedVertices)
                        {
                            vertex.touchDouble += convert.targetCurvature;
                        }
                        vertex.touchDouble /= vertex.connectedVertices.Count;
                    }
                    foreach (Vertex2 vertex in vertices)
                    {
                        vertex.targetCurvature = vertex.touchDouble;
                    }
                }
                //smooth out the curvature relative to the target

                foreach (Vertex2 vertex in vertices)
                {
                    double averageEdgeLength = Math.Pow(vertex.AverageEdgeLength, 0.5);
                    
                    // Multiplying back by the same square-root factor undoes the earlier division.
                    // If the blurred curvature equals the measured one, targetLaplacian is the
                    // normal part of the Laplacian, and touchVector2 becomes pos with its sideways
                    // offset from the neighbour mean removed.
                    vertex.targetLaplacian = vertex.Normal * vertex.targetCurvature * averageEdgeLength;
                    
                    Vector2 vector = Vector2.ZERO;
                    foreach (Vertex2 convert in vertex.connectedVertices)
                    {
                        vector += convert.pos;
                    }
                    vector /= vertex.connectedVertices.Count;
                    vertex.touchVector2 = vector + vertex.targetLaplacian;
                }
                // Positions change only in this separate loop, so every touchVector2 above was
                // built from unmoved positions.
                foreach (Vertex2 vertex in vertices)
                {
                    Vector2 newPos = (vertex.pos + vertex.touchVector2) / 2.0;
                    if (!vertex.locked)
                        vertex.pos = newPos;
                }

            }
        }
        /// <summary>
        /// Places points at equal arc-length steps of Length / newNumVertices, starting at the
        /// first vertex. A closed contour ends with newNumVertices points; an open one gets the
        /// last vertex added too. Example: open line (0,0) to (10,0) with 5 gives x = 0, 2, 4, 6, 8
        /// and 10. With newNumVertices 0 or less the loop does not run.
        /// </summary>
        public void ResampleAccurate(int newNumVertices)
        {
            if (vertices.Count == 0)
                return;
            double step = Length / newNumVertices;
            List<Vector2> newPositions = new List<Vector2>();
            newPositions.Add(vertices[0].pos);
            int segment = 0;
            // A closed contour has one more segment, from the last vertex back to the first,
            // reached by the modulo below.
            int numSegments = Closed ? vertices.Count : vertices.Count - 1;
            double remaining = 0;
            for (int count = 1; count < newNumVertices; count++)
            {
                if (segment >= numSegments)
                {
                    newPositions.Add(vertices[vertices.Count - 1].pos);
                    continue;
                }
                // remaining holds the distance from the start of the current segment, so leftover
                // length carries over when the walk crosses into later segments.
                remaining += step;
                Vector2 start = vertices[segment].pos;
                Vector2 end = vertices[(segment + 1) % vertices.Count].pos;
                while ((end - start).Length() < remaining)
                {
                    remaining -= (end - start).Length();
                    segment++;
                    // Rounding can carry the walk past the final segment; the last vertex is added
                    // and the loop stops trying to place this point.
                    if (segment >= numSegments)
                    {
                        newPositions.Add(vertices[vertices.Count - 1].pos);
                        break;
                    }
                    start = vertices[segment].pos;
                    end = vertices[(segment + 1) % vertices.Count].pos;
                }
                if (segment < numSegments)
                {
                    double segmentLength = (end - start).Length();
                    Vector2 newPos;
                    // A zero-length segment would divide by zero, so its start point is used.
                    if (segmentLength != 0)
                        newPos = start + (end - start) * (remaining / segmentLength);
                    else
                        newPos = start;
                    newPositions.Add(newPos);
                }
            }
            if (!Closed)
                newPositions.Add(vertices[vertices.Count - 1].pos);
            foreach (Vertex2 v in vertices)
                parent.vertices.Remove(v);
            vertices.Clear();
            edges.Clear();
            // The parent polygon's whole edge list is cleared, not only edges of this contour, and
            // no edges are rebuilt here.
            parent.edges.Clear();
            foreach (Vector2 pos in newPositions)
                AddVertex(pos);
        }
        /// <summary>
        /// Keeps a subset of existing vertices, taking the next one whose fraction along the list
        /// reaches the next kept fraction. Example: 10 vertices to 4 keeps indices 0, 3, 5 and 8.
        /// It never adds points, so asking for more than exist keeps them all.
        /// </summary>
        public void ResampleSimple(int newNumVertices)
        {
            List<Vector2> newPositions = new List<Vector2>();
            for (int count = 0; count < vertices.Count; count++)
            {
                double oldFraction = (double)count / (double)vertices.Count;
                double newFraction = (double)newPositions.Count / (double)newNumVertices;
                if (oldFraction >= newFraction)
                    newPositions.Add(vertices[count].pos);
            }
            foreach (Vertex2 v in vertices)
                parent.vertices.Remove(v);
            vertices.Clear();
            edges.Clear();
            parent.edges.Clear();
            foreach (Vector2 pos in newPositions)
                AddVertex(pos);
        }
        public int NumVertices
        {
            get
            {
                return vertices.Count;
            }
        }
        public Vertex2 this[int index]
        {
            get 
            {
                return vertices[index];
            }
        }
        public Vertex2 LastVertex
        {
            get { return vertices[vertices.Count - 1]; }
        }
        public double Length
        {
            get
            {
                double d = 0;
                for (int count = 1; count < vertices.Count; count++)
                    d += vertices[count].pos.Distance(vertices[count - 1].pos);
                // The closing segment counts only for a closed contour with at least two vertices.
                if (Closed && vertices.Count > 1)
                    d += LastVertex.pos.Distance(vertices[0].pos);
                return d;
            }
        }
        public Vector2 CenterOfMass
        {
            get
            {
                // This is the plain mean of the vertex positions, not the area centroid, so
                // densely sampled stretches pull it toward themselves.
                Vector2 c = Vector2.ZERO;
                foreach (Vertex2 v in vertices)
                    c += v.pos;
                c /= vertices.Count;
                return c;
            }
        }
        public double Area
        {
            get
            {
                double area = 0.0;
                int vertexCount = vertices.Count;
                int j;
                for (int i = 0; i < vertexCount; i++)
                {
                    j = (i + 1) % vertexCount;
                    area += vertices[i].pos.X * vertices[j].pos.Y;
                    area -= vertices[i].pos.Y * vertices[j].pos.X;
                }
                // The shoelace sum is negated. Example: square (0,0), (1,0), (1,1), (0,1),
                // counterclockwise in y-up axes, sums to 2 and gives -1, so Clockwise is false for
                // it. An empty contour returns 0.
                return -area / 2.0;
            }
        }
        public bool Clockwise
        {
            get
            {
                return Area > 0.0;
            }
        }
        public BoundingBox2 FindBoundingBox()
        {
            BoundingBox2 r = new BoundingBox2();
            foreach (Vertex2 v1 in vertices)
                r.AddPoint(v1.pos);
            return r;
        }


        /// <summary>
        /// Only the vertex order changes; the edges list is left as it was.
        /// </summary>
        public void Reverse()
        {
            vertices.Reverse();
        }

        /// <summary>
        /// Copies only positions, rotated so vertex offset comes first, into a contour of a new
        /// polygon; isHole and Closed keep their defaults. offset must not be negative, since a
        /// negative modulo result would be an invalid index.
        /// </summary>
        public Contour2 GenerateShiftedContour(int offset)
        {
            Polygon poly = new Polygon();
            Contour2 r = poly.CreateContour();
            for (int count = 0; count < NumVertices; count++)
            {
                Vertex2 v1 = vertices[(count + offset) % NumVertices];
                r.AddVertex(v1.pos);
            }
            return r;
        }

        public bool HasVertexPosition(Vector2 pos)
        {
            return vertices.Any((v) => { return v.pos == pos; });
        }

        public Vertex2 FindOrGenerateVertex(Vector2 pos)
        {
            // Matches within DistanceSq below 0.01, unlike the overload below, which needs exact
            // equality.
            Vertex2 r = vertices.FirstOrDefault((vCheck) => { return vCheck.pos.DistanceSq(pos) < 0.01; });
            if (r == null)
                r = AddVertex(pos);
            return r;
        }

        public Vertex2 FindOrGenerateVertex(Vector2 pos, out bool isNew)
        {
            Vertex2 r = vertices.FirstOrDefault((vCheck) => { return vCheck.pos == pos; });
            if (r == null)
            {
                isNew = true;
                r = AddVertex(pos);
            }
            else
                isNew = false;
            return r;
        }

        /// <summary>
        /// Every segment, including the one from the last vertex back to the first, is tested
        /// whether or not the contour is Closed. previousVertex is the start of the nearest
        /// segment; on a tie the earlier segment wins. An empty contour returns double.MaxValue
        /// with previousVertex null.
        /// </summary>
        public double Distance(Vector2 point, out Vertex2 previousVertex)
        {
            double minDist = double.MaxValue;
            Vector2 v = new Vector2(point.X, point.Y);
            previousVertex = null;
            for(int count = 0; count < vertices.Count; count ++)
            {
                Vertex2 v1 = vertices[count];
                Vertex2 v2 = vertices[(count + 1) % vertices.Count];
                double d = GeometryFuncs.LineSegPointDistance(v1.pos, v2.pos, v);
                if(d < minDist)
                {
                    minDist = d;
                    previousVertex = v1;
                }
            }
            return minDist;
        }

        public double Distance(Vector2 point)
        {
            Vertex2 vertexNotUsed;
            return Distance(point, out vertexNotUsed);
        }

        /// <summary>
        /// Walks the same segments as Distance and returns the nearest point on any of them; an
        /// empty contour returns Vector2.ZERO.
        /// </summary>
        public Vector2 ClosestPointOnEdge(Vector2 point)
        {
            double minDist = double.MaxValue;
            Vector2 closestPoint = Vector2.ZERO;
            for (int count = 0; count < vertices.Count; count++)
            {
                Vertex2 v1 = vertices[count];
                Vertex2 v2 = vertices[(count + 1) % vertices.Count];
                double dist;
                Vector2 closestPointForEdge = GeometryFuncs.NearestPointOnLineSegment(v1.pos, v2.pos, point, out dist);
                if (dist < minDist)
                {
                    minDist = dist;
                    closestPoint = closestPointForEdge;
                }
            }
            return closestPoint;
        }

        /// <summary>
        /// Tessellates the parent on first use and tests its triangles, so the answer concerns the
        /// whole parent polygon, not this contour alone.
        /// </summary>
        public bool ContainsPoint(Vector2 point)
        {
            if (parent.tesselatedTriangles.Count == 0)
                parent.Tesselate();
            return parent.tesselatedTriangles.Any((t) => { return t.contours[0].TriContainsPoint(point); });
        }
    }
}
