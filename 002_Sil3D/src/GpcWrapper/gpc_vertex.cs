using System.Runtime.InteropServices;
using System.Security;

namespace GpcWrapper
{
    [StructLayout(LayoutKind.Sequential)]
    public struct gpc_vertex
    {
        public double x;
        public double y;
    }
}
