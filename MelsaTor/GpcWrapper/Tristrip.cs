/*
 * Holds triangle-strip results as a strip count and an array of vertex lists.
 */
namespace GpcWrapper
{
    public class Tristrip
    {
        public int NofStrips;
        public VertexList[] Strip;
    };
}
