/*
 * Places a component inside its parent through a transformation, identity by default.
 */
using MelsaTor;

namespace Sil3D
{
    public class ComponentReference
    {
        public Matrix4x4 transformation = Matrix4x4.IDENTITY;
        public bool hidden = false;
        public Component Component;
    }
}
