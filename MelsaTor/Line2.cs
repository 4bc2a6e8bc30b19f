/*
 * Models an infinite 2D line as a start point and a unit direction n. It answers membership,
 * collinearity, projection, reflection and side tests against it.
 */
using System.Collections.Generic;

namespace MelsaTor
{
    public class Line2
    {
        public Vector2 start;

        public Vector2 n;

        public static Line2 FromTwoPoints(Vector2 a, Vector2 b)
        {
            // The direction runs from a toward b, and the constructor normalizes it.
            return new Line2(a, b - a);
        }

        public Line2()
        {
        }

        public Line2(Vector2 start, Vector2 n)
        {
            this.start = start;
            // NearestPoint and the side tests depend on n having unit length.
            this.n = n.NormalizedCopy();
        }

        public bool ContainsPoint(Vector2 pos)
        {
            // The two points start and start + n fix the line, and points closer than 1E-05 to it
            // count as on it.
            return GeometryFuncs.LinePointDistance(start, start + n, pos) < 1E-05;
        }

        public bool Collinear(Line2 r)
        {
            // The directions must match within 1E-06, so lines that overlap but run opposite ways
            // are not collinear.
            return n.Distance(r.n) < 1E-06 && ContainsPoint(r.start);
        }

        public Vector2 NearestPoint(Vector2 pt)
        {
            // Projects onto the line. For start (0,0), n (1,0) and pt (3,4), the dot is 3 and the
            // result is (3,0).
            return start + (pt - start).Dot(n) * n;
        }

        /// <summary>
        /// Mirrors p across the line. With the line above, (3,4) maps to (3,-4).
        /// </summary>
        public Vector2 FlippedPoint(Vector2 p)
        {
            //get the closest point to p on the line
            Vector2 nearestPt = NearestPoint(p);
            //create a vector from p to the closest point
            Vector2 distance = nearestPt - p;
            //double the distance of that vector and add it to p
            return p + (2 * distance);
        }

        public Vector2 GetReflectedPoint(Vector2 p)
        {
            //get the closest point to p on the line
            Vector2 nearestPt = NearestPoint(p);
            //create a vector from p to the closest point
            Vector2 distance = nearestPt - p;
            //double the distance of that vector and add it to p
            return p + (2 * distance);
        }

        public bool AllOnOneSide(IEnumerable<Vector2> positions)
        {
            // Points exactly on the line are skipped, and no tolerance is applied. An empty
            // sequence returns true.
            Side curSide = Side.OnLine;
            // Rotating n right gives a perpendicular whose positive dot with the offset means the
            // right side.
            Vector2 perp = n.RotatedRight90DegreesCopy();
            foreach (Vector2 position in positions)
            {
                double dist = (position - start).Dot(perp);
                if (dist > 0)
                {
                    if (curSide == Line2.Side.Left)
                        return false;
                    curSide = Line2.Side.Right;
                }
                else if (dist < 0)
                {
                    if (curSide == Line2.Side.Right)
                        return false;
                    curSide = Line2.Side.Left;
                }
            }

            return true;
        }

        public enum Side
        {
            Right,
            Left,
            OnLine
        }

        public Side GetSide(Vector2 position)
        {
            Side retSide = Side.OnLine;
            Vector2 perp = n.RotatedRight90DegreesCopy();
            double dist = (position - start).Dot(perp);
            // A band of 0.0001 on each side of the line counts as OnLine.
            if (dist > 0.0001)
                retSide = Side.Right;
            else if (dist < -0.0001)
                retSide = Side.Left;

            return retSide;
        }
    }
}
