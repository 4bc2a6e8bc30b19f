/*
 * Represents a plane as a normal n and offset d, where the points p on it satisfy n·p + d = 0.
 * Planes are built from a point and a normal or from three points. Most queries measure against
 * Origin, a point on the plane derived from n and d, using small fixed tolerances.
 */
using System;
using System.Collections.Generic;

namespace MelsaTor
{
    public class Plane
    {
        public Vector3 n = Vector3.ZERO;
        public double d;

        public Vector3 Origin
        {
            get
            {
                // The code intersects the plane with the first axis whose normal component is
                // large enough against the normal's length; for n = (0, 1, 0) and d = -3 the
                // result is (0, 3, 0).
                if (Math.Abs(n.Y) > 0.1 * n.Length())
                {
                    return new Vector3(0, -d / n.Y, 0);
                }
                if (Math.Abs(n.X) > 0.1 * n.Length())
                {
                    return new Vector3(-d / n.X, 0, 0);
                }
                return new Vector3(0, 0, -d / n.Z);
            }
        }

        public static Plane FromPointAndNormal(Vector3 p, Vector3 n)
        {
            return new Plane { n = n, d = -n.Dot(p) };
        }

        public static Plane FromThreePoints(Vector3 p0, Vector3 p1, Vector3 p2)
        {
            // The cross product of the two edges is used as the normal without normalizing, so its
            // length depends on the triangle's size.
            return FromPointAndNormal(p0, (p1 - p0).CrossProduct(p2 - p0));
        }

        public bool ContainsPoint(Vector3 point)
        {
            if (Origin.Distance(point) < 0.00001)
                return true;
            var point2 = point - Origin;
            // Normalizing the offset from Origin turns this into an angle check, so the tolerance
            // does not grow with distance; points right at Origin are handled first because they
            // have no direction.
            return Math.Abs((point2.NormalizedCopy()).Dot(n)) < 0.00001;
        }

        public bool ContainsPoint2(Vector3 point)
        {
            if (Origin.Distance(point) < 0.0001 * 10)
                return true;
            var point2 = point - Origin;
            return Math.Abs((point2.NormalizedCopy()).Dot(n)) < 0.0001 * 10;
        }

        public enum Side
        {
            Positive,
            Negative,
            OnPlane
        }

        public Side OnSide(Vector3 position)
        {
            var position2 = position - Origin;
            var d = position2.NormalizedCopy().Dot(n);
            if (Math.Abs(d) < 0.00001)
            {
                return Side.OnPlane;
            }
            return d > 0 ? Side.Positive : Side.Negative;
        }

        public bool AllOnOneSide(IEnumerable<Vector3> positions, out Side side)
        {
            side = Side.OnPlane;
            foreach (var position in positions)
            {
                var currentSide = OnSide(position);
                if (currentSide != Side.OnPlane)
                {
                    // Points on the plane are skipped, the first off-plane point fixes the side,
                    // and a later point on the other side fails. If every point lies on the plane,
                    // side stays OnPlane and the result is true.
                    if (side == Side.OnPlane)
                        side = currentSide;
                    else if (currentSide != side)
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        public void GenerateAxes(out Vector3 x, out Vector3 y, out Vector3 z)
        {
            z = n;
            y = z.CrossProduct(Vector3.UNIT_X);
            // When n is nearly parallel to the X axis the first cross product is near zero, so the
            // Y axis is used instead.
            if (y.LengthSq() < 0.001)
            {
                y = z.CrossProduct(Vector3.UNIT_Y);
            }
            y = y.NormalizedCopy();
            x = y.CrossProduct(z).NormalizedCopy();
        }

        public Matrix4x4 GenerateProjectionIntoPlaneSpace()
        {
            Vector3 up, right, forward;
            GenerateAxes(out up, out right, out forward);
            return new Matrix4x4(up, right, forward).Transpose;
        }

        public bool Coplanar(Plane r)
        {
            // Normals must match almost exactly, so planes with opposite normals are not treated
            // as coplanar.
            return n.Distance(r.n) < 0.00000001 && ContainsPoint(r.Origin);
        }

        public Vector3 ProjectPointOntoPlane(Vector3 pos)
        {
            return pos + (Origin - pos).Dot(n)/n.LengthSq()*n;
        }

        public bool IntersectLine(Line line, out Vector3 intersectionPoint)
        {
            return GeometryFuncs.PlaneLineIntersection(Origin, n, line.start, line.n, out intersectionPoint);
        }
    }
}
