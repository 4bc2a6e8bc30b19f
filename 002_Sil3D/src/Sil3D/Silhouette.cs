using MelsaTor;

namespace Sil3D
{
	public class Silhouette
	{
		public Part part;
		public Matrix4x4 projection;
		public Spline spline;

		public bool mirrored;
	}
}
