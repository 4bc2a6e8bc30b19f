using System;
using System.Runtime.InteropServices;

namespace GpcWrapper
{
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct gpc_tristrip
    {
        public int num_strips;
        public System.IntPtr strip;
    } 
}
