using System.Runtime.InteropServices;

namespace GpcWrapper
{
    [StructLayout(LayoutKind.Sequential)]
    public struct gpc_vertex_list
    {
        public int num_vertices;
        public System.IntPtr vertex;
    }
}
