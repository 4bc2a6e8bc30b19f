/*
 * A silhouette edge between two 2D points, lifted into 3D through the parent silhouette's
 * projection at z=0.
 */
using System.Collections.Generic;
using MelsaTor;

namespace Sil3D
{
	public class SilhouetteSegment
	{
		public Vector2 a,b;
		public GenSilhouette parent;
		public FacetSmoothingType smoothingType;
		public Vector3 a3D{get{return parent.projection*new Vector3(a,0);}}
		public Vector3 b3D{get{return parent.projection*new Vector3(b,0);}}
		public LineSegment2 LineSegment2{get{return new LineSegment2(a,b);}}
		public Plane Plane
		{
			get
			{
				// The edge direction is turned left and rotated without translation, then
				// normalized; the plane passes through a3D.
				Vector3 n=(parent.projection.RotationPart*new Vector3(-(b-a).RotatedRight90DegreesCopy(),0)).NormalizedCopy();
				return Plane.FromPointAndNormal(a3D,n);
			}
		}
		public List<Facet> generatedFacets=new List<Facet>();
	}
}
