/*
 * Holds a 2D spline, the projection matrix that places it in 3D, and a mirror flag; XML
 * serialization skips the owning part.
 */
using MelsaTor;
using System.Xml.Serialization;

namespace Sil3D
{
	public class Silhouette
	{
		[XmlIgnore]
		public Part part;
		public Matrix4x4 projection;
		public Spline spline;

		public bool mirrored;
	}
}
