/*
 * Declares managed counterparts of the structures and operation codes used by a native
 * polygon-clipping library. Sequential layout keeps field order identical to the C structs. Each
 * IntPtr points to an unmanaged array whose length is given by the count field beside it.
 */
using System;
using System.Runtime.InteropServices;

namespace GpcWrapper
{
    public enum GpcOperation
    {
        Difference,
        Intersection,
        XOr,
        Union
    }

    /// <summary>
    /// The order matches GpcOperation, so casting one enum's value to the other keeps the same
    /// operation.
    /// </summary>
    enum gpc_op
    {
        GPC_DIFF,                 /* Difference                              */
        GPC_INT,                  /* Intersection                            */
        GPC_XOR,                  /* Exclusive or                            */
        GPC_UNION                 /* Union                                   */
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct gpc_vertex
    {
        public double x;              /* Vertex x component                      */
        public double y;              /* vertex y component                      */
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct gpc_vertex_list
    {
        public int num_vertices;      /* Number of vertices in list              */
        public IntPtr vertex;             /* Vertex array pointer                    */
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct gpc_polygon
    {
        public int num_contours;      /* Number of contours in polygon    */
        /// <summary>
        /// Points to one flag per contour, marking each as a hole or an outer contour.
        /// </summary>
        public IntPtr hole;               /* Hole / external contour flags     */
        /// <summary>
        /// Points to num_contours gpc_vertex_list records.
        /// </summary>
        public IntPtr contour;            /* Contour array pointer             */
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct gpc_tristrip
    {
        public int num_strips;  /* Number of tristrips                   */
        public IntPtr strip;        /* Tristrip array pointer                */
    }
}
