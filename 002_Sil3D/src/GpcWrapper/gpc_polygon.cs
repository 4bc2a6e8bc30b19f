using System.Runtime.InteropServices;

namespace GpcWrapper
{
    [StructLayout(LayoutKind.Sequential)]
    public struct gpc_polygon
    {
        public int num_contours;
        public System.IntPtr hole;
        public System.IntPtr contour;
    }
}
