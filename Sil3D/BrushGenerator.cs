/*
 * These are data holders with public fields. Only IntersectionGroup has logic: it counts starts
 * and ends at one parameter t.
 */
using System.Collections.Generic;
using MelsaTor;
using Tao.OpenGl;
using Tao.DevIl;

namespace Sil3D
{
    public class VertexRimGroup
    {
        public Vector2 pos;
        public double t;
        public List<Vertex> vertices = new List<Vertex>();
    }

    public class RimLine
    {
        public Line line;
        public GenSilhouette sil;
    }

    public class Intersection
    {
        public double t;
        public Vector2 pos;
        public bool start;
        public bool old;
    }

    public class IntersectionGroup
    {
        public int numStarts;
        public int numEnds;
        public double t;
        /// <summary>
        /// A group is an end only when ends outnumber starts. A tie, such as 1 start and 1 end,
        /// therefore counts as a start.
        /// </summary>
        public bool IsEnd { get { return numEnds > numStarts; } }
        public bool IsStart { get { return !IsEnd; } }
        public bool old;
    }

    public class IntersectingSegment
    {
        public IntersectionGroup a;
        public IntersectionGroup b;
    }
}
