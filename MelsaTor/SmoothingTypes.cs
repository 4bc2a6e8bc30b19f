/*
 * Lists the smoothing styles a facet or vertex can take.
 */
namespace MelsaTor
{
    public enum FacetSmoothingType
    {
        Sharp,
        Smooth,
        Beveled
    }

    public enum VertexSmoothingType
    {
        Sharp,
        Smooth,
        Rim
    }
}
