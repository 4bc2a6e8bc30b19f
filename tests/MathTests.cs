/*
 * Checks the maths types against hand-computed values: matrices and the editor view matrices,
 * vectors, angles and their wrap-around, orientations, planes and half-spaces, lines and segments
 * in 2D and 3D, and bounding boxes. Near supplies the short constructors P and V and the Eq
 * overloads, which compare vectors by distance within a tolerance rather than exactly, so results
 * of trigonometry can be checked.
 */
using System;
using MelsaTor;
using Xunit;
using static Sil3D.Tests.Near;

namespace Sil3D.Tests
{
	static class Near
	{
		public static Vector2 P(double x, double y) { return new Vector2(x, y); }
		public static Vector3 V(double x, double y, double z) { return new Vector3(x, y, z); }
		/// <summary>
		/// Passes when the two points lie closer than tol, 1e-9 by default; the message names both
		/// points for a failing case.
		/// </summary>
		public static void Eq(Vector2 e, Vector2 a, double tol = 1e-9) { Assert.True(e.Distance(a) < tol, "expected " + e + ", got " + a); }
		public static void Eq(Vector3 e, Vector3 a, double tol = 1e-9) { Assert.True(e.Distance(a) < tol, "expected " + e + ", got " + a); }
	}

	// vector, matrix and angle maths
	[Collection("Library")]
	public class MathTests
	{
		[Fact]
		public void MatrixInverseUndoesTransform()
		{
			Matrix4x4 m = Matrix4x4.TranslationMatrix(V(1, 2, 3)) * Matrix4x4.RotationMatrixZ(Math.PI / 2);
			Eq(V(1, 3, 3), m * V(1, 0, 0)); // rotate first, then translate
			Eq(V(1, 0, 0), m.Inverse * V(1, 3, 3));
			// RotationPart drops the translation: a quarter turn about Z takes (1, 0, 0) to (0, 1,
			// 0).
			Eq(V(0, 1, 0), m.RotationPart * V(1, 0, 0));
			// a zero first pivot: rows are swapped
			Matrix4x4 swap = new Matrix4x4(0, 1, 0, 0, 1, 0, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1) * m;
			Eq(V(4, 5, 6), swap.Inverse * (swap * V(4, 5, 6)));
			Matrix4x4 r = Matrix4x4.RotationMatrixX(0.3) * Matrix4x4.RotationMatrixY(0.5);
			// r is a pure rotation, so its transpose is its inverse.
			Eq(V(4, 5, 6), r.Transpose * (r * V(4, 5, 6)));
			// OpenGL's column-major order
			Eq(V(4, 5, 6), new Matrix4x4(new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 4, 5, 6, 1 }) * Vector3.ZERO);
		}

		[Fact]
		public void EditorViewsMapIntoTheWorld()
		{
			Eq(V(0, 3, 2), Matrix4x4.SIDE_VIEW * V(2, 3, 0)); // side editor: x runs along +Z, looks along X
			Eq(V(2, 0, -3), Matrix4x4.TOP_VIEW * V(2, 3, 0)); // top editor: y runs along -Z, looks along Y
		}

		[Fact]
		public void VectorOperations()
		{
			Eq(V(0, 0, 1), V(1, 0, 0).CrossProduct(V(0, 1, 0)));
			// 1·4 + 2·5 + 3·6 = 32; next, (3, 4, 0) has length 5.
			Assert.Equal(32, V(1, 2, 3).Dot(V(4, 5, 6)));
			Eq(V(0.6, 0.8, 0), V(3, 4, 0).NormalizedCopy());
			Eq(P(1, 0), P(0, 1).RotatedRight90DegreesCopy());
			// The 2D cross product is the scalar 1·1 − 0·0 = 1.
			Assert.Equal(1, P(1, 0).CrossProduct(P(0, 1)));
			// Row by row: (0·1 − 1·2, 1·1 + 0·2) = (−2, 1).
			Eq(P(-2, 1), new Matrix2x2(0, -1, 1, 0) * P(1, 2));
		}

		[Fact]
		public void Angles()
		{
			Assert.Equal(0.3, Angle.SignedDifference(new Angle(0.5), new Angle(0.2)), 9);
			// 0.1 − (2π − 0.1) comes out as 0.2 rather than 0.2 − 2π: the difference is taken the
			// short way across zero.
			Assert.Equal(0.2, Angle.SignedDifference(new Angle(0.1), new Angle(2 * Math.PI - 0.1)), 9);
			Assert.Equal(0.2, Angle.AbsoluteDifference(2 * Math.PI - 0.1, 0.1), 9);
			// (0, −2) points straight down and is reported as 1.5π rather than −0.5π; the zero
			// vector gives 0.
			Assert.Equal(1.5 * Math.PI, new Angle(P(0, -2)).ToRadians(), 9);
			Assert.Equal(0, new Angle(Vector2.ZERO).ToRadians());
			Eq(P(-2, 1), new Angle(Math.PI / 2).RotateVector(P(1, 2)));
			// Construction normalises: 7 lies past 2π, so 7 − 2π ≈ 0.717 is kept, and −1 becomes
			// 2π − 1.
			Assert.Equal(7 - 2 * Math.PI, new RadianAngle(7).ToRadians(), 9);
			Assert.Equal(2 * Math.PI - 1, new RadianAngle(-1).ToRadians(), 9);
			RadianAngle a = new RadianAngle(P(0, -1));
			// ToMinRadians gives the smallest-magnitude form, −0.5π, of the direction ToRadians
			// reports as 1.5π; rotating by π then wraps 2.5π back to 0.5π.
			Assert.Equal(-0.5 * Math.PI, a.ToMinRadians(), 9);
			a.Rotate(Math.PI);
			Assert.Equal(0.5 * Math.PI, a.ToRadians(), 9);
		}

		[Fact]
		public void Orientations()
		{
			// FromLine uses only the direction: (0, 0, 5) gives the unit Z axis as the second
			// axis.
			Assert.True(Orientation.FromLine(V(0, 0, 5)) == new Orientation(V(-1, 0, 0), V(0, 0, 1), V(0, 1, 0)));
			// along X another helper axis is needed
			Assert.True(Orientation.FromLine(V(1, 0, 0)) == new Orientation(V(0, 1, 0), V(1, 0, 0), V(0, 0, -1)));
			// The opposite direction along X flips the third axis from (0, 0, −1) to (0, 0, 1).
			Assert.True(Orientation.FromLine(V(-3, 0, 0)) == new Orientation(V(0, 1, 0), V(-1, 0, 0), V(0, 0, 1)));
			// Translation and a uniform scale of 3 are both stripped when an orientation is taken
			// from a matrix.
			Assert.True(new Orientation(Matrix4x4.TranslationMatrix(V(7, 8, 9)) * Matrix4x4.ScaleMatrix(3)) == Orientation.IDENTITY);
			// built as Z·X·Y, X negated
			Assert.True(new Orientation(0.3, 0.4, 0.5) == new Orientation(Matrix4x4.RotationMatrixZ(0.5) * Matrix4x4.RotationMatrixX(-0.3) * Matrix4x4.RotationMatrixY(0.4)));
			// RotationAngles gives the angles back, single axes and combined
			foreach (Vector3 a in new[] { V(0, 0, 0.5), V(-0.5, 0, 0), V(0, 2, 0), V(0.3, 0.4, 0.5), V(-1.2, -2.5, 3), V(1, 3, -2) })
				Eq(a, new Orientation(a.X, a.Y, a.Z).RotationAngles);
		}

		[Fact]
		public void PlanesAndHalfspaces()
		{
			Plane p = Plane.FromThreePoints(V(0, 0, 5), V(2, 0, 5), V(0, 3, 5));
			// The normal is the cross product of (2, 0, 0) and (0, 3, 0), left unnormalised as (0,
			// 0, 6); then d = −n·p = −6·5 = −30.
			Eq(V(0, 0, 6), p.n);
			Assert.Equal(-30, p.d);
			// The side follows the sign of n·p + d: 36 − 30 > 0, 24 − 30 < 0 and 30 − 30 = 0.
			Assert.Equal(Plane.Side.Positive, p.OnSide(V(7, 7, 6)));
			Assert.Equal(Plane.Side.Negative, p.OnSide(V(1, 1, 4)));
			Assert.Equal(Plane.Side.OnPlane, p.OnSide(V(9, 9, 5)));
			// n·p + d = 18 − 30 = −12, divided by |n|² = 36, gives −1/3; stepping back by that
			// multiple of n takes z from 3 to 5.
			Eq(V(1, 2, 5), p.ProjectPointOntoPlane(V(1, 2, 3))); // the normal's length is 6
			// Origin divides by |n|² too: −d·n / |n|² = 0.04 · (0.01, 0, 0) / 0.0001 = (4, 0, 0),
			// so a short normal still lands on the plane.
			Eq(V(4, 0, 0), Plane.FromThreePoints(V(4, 0, 0), V(4, 0.1, 0), V(4, 0, 0.1)).Origin); // normal (0.01, 0, 0)
			// With n·p + d = 0, d = −3 on the normal (0, 1, 0) puts the plane at y = 3.
			Eq(V(0, 3, 0), new Plane { n = V(0, 1, 0), d = -3 }.Origin);
			// plane x = 5: the normal lies along X, so the second helper axis is used
			Plane q = Plane.FromPointAndNormal(V(5, 0, 0), V(1, 0, 0));
			Matrix4x4 m = q.GenerateProjectionIntoPlaneSpace();
			// The map permutes (x, y, z) to (y, z, x): in-plane coordinates come first and x
			// becomes the depth; having no translation, it is undone by its transpose.
			Eq(V(2, 3, 5), m * V(5, 2, 3)); // points of the plane share one depth
			Eq(V(-1, 7, 5), m * V(5, -1, 7));
			Eq(V(5, 2, 3), m.Transpose * V(2, 3, 5));
			Halfspace h = Halfspace.FromPointAndOrientedNormal(V(0, 0, 5), V(0, 0, 1));
			// InSpace includes the boundary plane z = 5; StrictlyInSpace excludes it.
			Assert.True(h.InSpace(V(0, 0, 6)) && h.InSpace(V(3, 3, 5)) && !h.InSpace(V(0, 0, 4)));
			Assert.True(h.StrictlyInSpace(V(0, 0, 6)) && !h.StrictlyInSpace(V(3, 3, 5)));
			// A point outside is moved onto the boundary; one inside is returned unchanged.
			Eq(V(1, 2, 5), h.ProjectPointIntoHalfspace(V(1, 2, 3)));
			Eq(V(1, 2, 7), h.ProjectPointIntoHalfspace(V(1, 2, 7)));
		}

		[Fact]
		public void Lines()
		{
			// Line2 takes a point and a direction: the later line through (3, 7) with direction
			// (0, 1) meets the segment at x = 3.
			Line2 l = new Line2(Vector2.ZERO, P(2, 0));
			Eq(P(3, 0), l.NearestPoint(P(3, 4)));
			Eq(P(3, -4), l.FlippedPoint(P(3, 4)));
			// Walking along +X, points with positive y are on the left.
			Assert.Equal(Line2.Side.Left, l.GetSide(P(3, 4)));
			Assert.Equal(Line2.Side.Right, l.GetSide(P(3, -4)));
			// A point 0.00001 off the line still counts as on it.
			Assert.Equal(Line2.Side.OnLine, l.GetSide(P(9, 0.00001)));
			// (4, 0) lies on the line and does not break the one-side test.
			Assert.True(l.AllOnOneSide(new[] { P(1, 1), P(4, 0), P(2, 3) }));
			Assert.False(l.AllOnOneSide(new[] { P(1, 1), P(2, -3) }));
			// The same x axis, traversed the other way, does not count as collinear here.
			Assert.False(l.Collinear(new Line2(P(5, 0), P(-1, 0))));
			LineSegment2 s = new LineSegment2(Vector2.ZERO, P(4, 0));
			Assert.True(s.Intersects(new LineSegment2(P(2, -1), P(2, 1))));
			Assert.False(s.Intersects(new LineSegment2(P(5, -1), P(5, 1))));
			Vector2 at;
			Assert.True(s.Intersects(new Line2(P(3, 7), P(0, 1)), out at));
			Eq(P(3, 0), at);
			double d;
			// Past the segment's end the nearest point is clamped to (4, 0), at distance √(3² +
			// 4²) = 5.
			Eq(P(4, 0), s.NearestPointOnSegment(P(7, 4), out d));
			Assert.Equal(5, d, 9);
			Line line = new Line(V(1, 1, 0), V(0, 0, 2));
			// The direction (0, 0, 2) keeps x and y at 1 and takes z from the query point.
			Eq(V(1, 1, 5), line.NearestPointOnLine(V(3, 4, 5)));
			// The line is unbounded, so z = −8 lies on it; the segment stops at its endpoints.
			Assert.True(line.ContainsPoint(V(1, 1, -8)));
			LineSegment seg = new LineSegment(V(1, 1, 0), V(1, 1, 2));
			Assert.True(seg.ContainsPoint(V(1, 1, 1)) && !seg.ContainsPoint(V(1, 1, 3)));
		}

		[Fact]
		public void BoundingBoxes()
		{
			BoundingBox2 b = new BoundingBox2();
			b.AddPoint(P(4, 2)); b.AddPoint(P(1, 6));
			// The points span (1, 2) to (4, 6): centre (2.5, 4), area 3 × 4 = 12.
			Eq(P(2.5, 4), b.Center);
			Assert.Equal(12, b.Area);
			Assert.True(b.ContainsPoint(P(4, 6))); // inclusive
			// Intersects is strict: boxes sharing only the edge x = 4 do not intersect, while
			// ContainsPoint counts the boundary.
			Assert.False(b.Intersects(BoundingBox2.FromMinAndMax(P(4, 0), P(5, 9)))); // touching only
			Assert.True(b.Intersects(BoundingBox2.FromPointAndSize(3, 5, 9, 9)));
			BoundingBox3 c = new BoundingBox3();
			c.AddPoint(V(2, 3, 5)); c.AddPoint(Vector3.ZERO);
			// Area multiplies only the x and y extents, 2 × 3 = 6, not the volume of 30.
			Assert.Equal(6, c.Area);
			Eq(V(1, 1.5, 2.5), c.Center);
			// Corner 1 takes only the maximum z, corner 7 the maximum on every axis.
			Eq(V(0, 0, 5), c.Corners[1]); Eq(V(2, 3, 5), c.Corners[7]);
			Assert.True(c.ContainsPoint(V(2, 0, 5)) && !c.ContainsPoint(V(2, 0, 6)));
			BoundingBox3 e = new BoundingBox3(); e.AddPoint(V(2, 0, 0)); e.AddPoint(V(4, 4, 4));
			// e and c share only the face x = 2; adding (1, 1, 1) extends e to x = 1 and makes
			// them overlap.
			Assert.False(c.Intersects(e));
			e.AddPoint(V(1, 1, 1));
			Assert.True(c.Intersects(e));
		}
	}
}
