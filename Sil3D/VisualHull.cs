/*
 * Computes planar cross-sections of a visual hull, the solid left when each silhouette's region is
 * extruded along its viewing direction. ProjectSilhouetteOntoPlane turns one silhouette's
 * extrusion into a 2D polygon in the plane's own coordinates. IntersectWithPlane intersects those
 * polygons across all silhouettes to get the hull's slice. ProjectSegmentOntoPlane does the same
 * for a single silhouette edge, giving a flat quad.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelsaTor;
using Mesh = MelsaTor.Mesh;

namespace Sil3D
{
	public class VisualHull
	{
		public List<GenSilhouette> silhouettes;
		public Mesh.Material material;
		public Polygon insidePolygon;
		public Polygon surfacePolygon;
		public Part.Type type;

		public VisualHull(List<GenSilhouette> silhouettes)
		{
			this.silhouettes = silhouettes;
		}

		public Polygon ProjectSilhouetteOntoPlane(Plane plane, GenSilhouette sil)
		{
			Matrix4x4 projectionIntoPlaneSpace = plane.GenerateProjectionIntoPlaneSpace();

			Vector3 viewingDirection = projectionIntoPlaneSpace * sil.ViewingDirection;
			double epsilon = 0.00000001;

			// With a unit viewing direction, an in-plane length near 1 means the direction lies in
			// the plane. Solving the plane equation for depth would then divide by a near-zero
			// normal component, so this branch cuts the 2D polygon with a line instead.
			if (viewingDirection.Vector2.Length() > (1 - epsilon))
			{ //if the silhouette is parallel to the viewing direction, then intersect a line with it, and extrude vertically and horizontally.

				// The transpose carries the plane's origin and normal into the silhouette's own
				// frame, where the silhouette polygon lies at z = 0.
				Vector3 planeOriginProjected = sil.projection.Transpose * plane.Origin;
				Vector3 planeNormalProjected = sil.projection.Transpose * plane.n;
				// The plane's trace in the silhouette frame runs perpendicular to the normal's 2D
				// part and passes through the projected origin.
				Vector2 orthogonalDirection = planeNormalProjected.Vector2.NormalizedCopy().RotatedRight90DegreesCopy();

				Line2 line = new Line2(planeOriginProjected.Vector2, orthogonalDirection);
				List<LineSegment2> segments = GeometryFuncs.IntersectPolygonWithLine(sil.GeneratePolygon(), line);

				Polygon ret = new Polygon();
				foreach (LineSegment2 segment in segments)
				{
					Contour2 c = ret.CreateContour();
					// Each inside segment is extruded by ±10000000 in silhouette depth, making a
					// long strip that stands in for the unbounded extrusion.
					Vector3 a0 = projectionIntoPlaneSpace * sil.projection * new Vector3(segment.a, -10000000);
					Vector3 a1 = projectionIntoPlaneSpace * sil.projection * new Vector3(segment.a, 10000000);
					Vector3 b1 = projectionIntoPlaneSpace * sil.projection * new Vector3(segment.b, -10000000);
					Vector3 b0 = projectionIntoPlaneSpace * sil.projection * new Vector3(segment.b, 10000000);

					// The order is a at -z, a at +z, b at +z, b at -z, which walks around the
					// rectangle instead of crossing it.
					c.AddVertex(a0.Vector2);
					c.AddVertex(a1.Vector2);
					c.AddVertex(b0.Vector2);
					c.AddVertex(b1.Vector2);
				}

				return ret;
			}
			else
			{ //we have to extrude and then intersect the plane

				//Extrude polygon in viewing direction
				Polygon inPoly = sil.GeneratePolygon();

				//extrude the polygon. The *resulting* polygons are guaranteed to be coplanar, so we only have
				//to check in a single direction for intersection.
				Polygon intPoly = new Polygon();
				// The plane is re-expressed in silhouette coordinates, so each polygon vertex only
				// needs its depth solved.
				Plane projectedPlane = Plane.FromPointAndNormal(sil.projection.Transpose*plane.Origin, sil.projection.Transpose*plane.n);
				foreach (Contour2 c in inPoly.contours)
				{
					Contour2 c2 = intPoly.CreateContour();
					// Keeping the hole flag makes holes in the silhouette stay holes in the slice.
					c2.isHole = c.isHole;
					foreach (Vertex2 v in c.vertices)
					{
						// Intersect with plane - xn+yn+z=-d
						double at = (-projectedPlane.d - projectedPlane.n.X * v.pos.X - projectedPlane.n.Y * v.pos.Y) / projectedPlane.n.Z;
						Vector3 intersectedPoint = new Vector3(v.pos.X, v.pos.Y, at);
						// The point goes from silhouette space to world space and then to plane
						// space, where its 2D part is the position within the plane.
						intersectedPoint = projectionIntoPlaneSpace * sil.projection * intersectedPoint;
						c2.AddVertex(intersectedPoint.Vector2);
					}

				}
				return intPoly;
			}
		}

		


		public Polygon ProjectSegmentOntoPlane(Plane plane, SilhouetteSegment seg)
		{
			// The segment's endpoints, pushed ±100000 along the parent's viewing direction, form a
			// quad listed in loop order a-, a+, b+, b-.
			List<Vector3> verts3d = new Vector3[] {
				seg.a3D - seg.parent.ViewingDirection * 100000,
				seg.a3D + seg.parent.ViewingDirection * 100000,
				seg.b3D + seg.parent.ViewingDirection * 100000,
				seg.b3D - seg.parent.ViewingDirection * 100000
			}.ToList();


			Vector3 normal = (seg.parent.projection ) * new Vector3((seg.b - seg.a).RotatedRight90DegreesCopy(), 0);
			Matrix4x4 projectionIntoPlaneSpace = plane.GenerateProjectionIntoPlaneSpace();
			Polygon ret = new Polygon();
			Contour2 c = ret.CreateContour();
			c.isHole = false;
			// Each corner is projected onto the plane by taking the 2D part of its plane-space
			// coordinates.
			c.AddVertex((projectionIntoPlaneSpace * verts3d[0]).Vector2);
			c.AddVertex((projectionIntoPlaneSpace * verts3d[1]).Vector2);
			c.AddVertex((projectionIntoPlaneSpace * verts3d[2]).Vector2);
			c.AddVertex((projectionIntoPlaneSpace * verts3d[3]).Vector2);
			return ret;
		}

		public Polygon IntersectWithPlane(Plane plane)
		{
			// Starting from a huge square makes the first pass yield the first projection
			// unchanged. With no silhouettes, the huge square itself is returned.
			Polygon ret = Polygon.HugeSquare;
			foreach (GenSilhouette sil in silhouettes)
			{
				Polygon proj = ProjectSilhouetteOntoPlane(plane, sil);
				ret = Polygon.Intersection(ret, proj);
			}

			return ret;
		}
	}
}
