/*
 * Represents one polygon edge between two vertices. Its segment, direction, normal and length are
 * all computed on demand from the vertices' current positions, so they stay correct when a vertex
 * moves.
 */
namespace MelsaTor
{
    public class Edge2
    {
        public Vertex2 a;
        public Vertex2 b;
        public int index;

        /// <summary>
        /// Opaque slot for outline algorithms; this class never reads it.
        /// </summary>
        public object cachedData = null;

        public LineSegment2 LineSegment2
        {
            get
            {
                return new LineSegment2(a.pos, b.pos);
            }
        }

        public Edge2()
        {
        }

        public Edge2(Vertex2 a, Vertex2 b)
        {
            this.a = a;
            this.b = b;
        }

        public bool HasVertices(Vertex2 A, Vertex2 B)
        {
            // Order-insensitive: (A,B) and (B,A) both match.
            return a == A && b == B || a == B && b == A;
        }

        public bool HasVertexPosition(Vector2 pos)
        {
            return a.pos == pos || b.pos == pos;
        }

        public Vector2 Direction
        {
            get
            {
                // Near-zero edges yield ZERO instead of normalizing a vanishing vector.
                if (Length < 0.0001)
                    return Vector2.ZERO;
                return (b.pos - a.pos).NormalizedCopy();
            }
        }

        public Vector2 Normal
        {
            get
            {
                if (Length < 0.0001)
                    return Vector2.ZERO;
                Vector2 delta = b.pos - a.pos;
                // Negates the right-rotated delta, then scales it to unit length.
                return -delta.RotatedRight90DegreesCopy().NormalizedCopy();
            }
        }

        public double Length
        {
            get
            {
                return (b.pos - a.pos).Length();
            }
        }
    }
}
