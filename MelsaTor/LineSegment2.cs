using System.Linq;

namespace MelsaTor
{
    /// <summary>
    /// A representation of a 2D line segment, i.e. a finite line between two points.
    /// </summary>
    public class LineSegment2
    {
        /// <summary>
        /// The first endpoint.
        /// </summary>
        public Vector2 a; //one endpoint
        /// <summary>
        /// The second endpoint.
        /// </summary>
        public Vector2 b; //other endpoint

        /// <summary>
        /// The direction vector.
        /// </summary>
        public Vector2 Direction { get { return (b - a).NormalizedCopy(); } }

        /// <summary>
        /// The center of the line segment.
        /// </summary>
        public Vector2 Center { get { return (a + b) * 0.5; } }

        /// <summary>
        /// The length of the line segment.
        /// </summary>
        public double Length { get { return a.Distance(b); } }

        /// <summary>
        /// Constructs a line segment from its endpoints.
        /// </summary>
        /// <param name="a">The first endpoint.</param>
        /// <param name="b">The second endpoint.</param>
        public LineSegment2(Vector2 a, Vector2 b)
        {
            this.a = a;
            this.b = b;
        }

        /// <summary>
        /// Returns true if this line segment intersects the other specified line
        /// segment, false otherwise.
        /// </summary>
        public bool Intersects(LineSegment2 r)
        {
            Vector2 pos;
            return GeometryFuncs.LineSegLineSegIntersect(a, b, r.a, r.b, out pos);
        }

        /// <summary>
        /// Returns true if this line segment intersects the specified line, false
        /// otherwise, and gives the intersection point.
        /// </summary>
        public bool Intersects(Line2 r, out Vector2 pos)
        {
            return GeometryFuncs.LineLineSegIntersect(r, this, out pos);
        }
        
        /// <summary>
        /// Returns true if this line segment intersects the specified line, false
        /// otherwise.
        /// </summary>
        public bool Intersects(Line2 r)
        {
            Vector2 pos;
            return GeometryFuncs.LineLineSegIntersect(r, this, out pos);
        }
        
        /// <summary>
        /// Returns true if the line segment contains the specified point, false otherwise.
        /// </summary>
        public bool ContainsPoint(Vector2 pt)
        {
            double f;
            return GeometryFuncs.LineSegContainsPoint(a, b, pt, out f);
        }

        /// <summary>
        /// Returns true if the specified point is one of the endpoints of this line segment.
        /// </summary>
        public bool HasEndpoint(Vector2 pt)
        {
            return a == pt || b == pt;
        }

        /// <summary>
        /// Intended for cases where it is known that this line segment contains the
        /// specified point, and returns the fraction of the distance down the line
        /// segment that the specified point is.
        /// </summary>
        public double GetFraction(Vector2 pt)
        {
            return a.Distance(pt) / a.Distance(b);
        }

        /// <summary>
        /// Calculates the nearest point on this line segment to the specified point.
        /// </summary>
        public Vector2 NearestPointOnSegment(Vector2 point, out double distance)
        {
            return GeometryFuncs.NearestPointOnLineSegment(a, b, point, out distance);
        }

        /// <summary>
        /// Calculates the nearest point on this line segment to the specified point.
        /// </summary>
        public Vector2 NearestPointOnSegment(Vector2 point)
        {
            double t;
            return GeometryFuncs.NearestPointOnLineSegment(a, b, point, out t);
        }
    }
}
