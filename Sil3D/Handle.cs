/*
 * Plain data record for one point: its position and render position, constraint type, continuity
 * and smoothing choices for the point and its segment to the next point, and attached WPF shapes
 * and Edge2 list.
 */
using System.Collections.Generic;
using MelsaTor;
using System.Windows.Shapes;
namespace Sil3D
{
	public class Handle
	{
		public ContinuityType handleContinuityType = ContinuityType.Sharp;
		public ContinuityType segmentToNextHandleContinuityType = ContinuityType.Sharp;
		public ConstraintType type = ConstraintType.Silhouette;
		public Vector2 position;
		public FacetSmoothingType segmentToNextHandleSmoothingType;
		public Polyline polylineToNextSegment, dashedPolylineToNextSegment;
		public Vector2 renderPosition;
		public List<Edge2> associatedPolygonSegments = new List<Edge2>();
		public System.Windows.Shapes.Rectangle grabber;

	}
}
