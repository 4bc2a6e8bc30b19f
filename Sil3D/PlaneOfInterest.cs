/*
 * Pairs a plane with the outline segments and hulls touching it and, for each side of the plane,
 * inside, strictly inside and surface polygons, all starting empty.
 */
using System.Collections.Generic;
using MelsaTor;
namespace Sil3D
{
	public class PlaneOfInterest
	{
		public Plane plane;
		public List<SilhouetteSegment> touchingSegments = new List<SilhouetteSegment>();
		public UniqueList<VisualHull> touchingHulls = new UniqueList<VisualHull>();
		public Polygon positiveInsidePolygon = new Polygon();
		public Polygon positiveStrictlyInsidePolygon = new Polygon();
		public Polygon positiveSurfacePolygon = new Polygon();
		public Polygon negativeInsidePolygon = new Polygon();
		public Polygon negativeStrictlyInsidePolygon = new Polygon();
		public Polygon negativeSurfacePolygon = new Polygon();
	}
}
