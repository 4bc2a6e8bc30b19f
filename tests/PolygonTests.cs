/*
 * Checks Polygon's clipping (union, intersection, difference, xor), its nearest-point and segment
 * queries, contour resampling and three triangulations on a few fixed shapes: squares, a square
 * with a square hole, and an L with a notch. Shapes are written as flat x, y lists. AreaOf
 * requires every output polygon to be a triangle and sums their absolute areas, while Covers
 * probes a single point, so each triangulation is judged by its total area and by a point that
 * must stay uncovered.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelsaTor;
using Xunit;
using static Sil3D.Tests.Near;

namespace Sil3D.Tests
{
	// clipping and triangulation, through the GPC / trianglelib stand-in
	[Collection("Library")]
	public class PolygonTests
	{
		public static Polygon Poly(params double[] xy) { return AddContour(new Polygon(), false, xy); }

		/// <summary>
		/// Adds one contour from the x, y pairs to p and returns p itself; an odd count fails on
		/// the missing last y.
		/// </summary>
		static Polygon AddContour(Polygon p, bool hole, params double[] xy)
		{
			Contour2 c = p.CreateContour();
			c.isHole = hole;
			for (int i = 0; i < xy.Length; i += 2)
				c.AddVertex(P(xy[i], xy[i + 1]));
			return p;
		}

		public static Polygon Square(double x, double y, double s)
		{
			// Corners run (x, y), (x, y + s), (x + s, y + s), (x + s, y): clockwise with y
			// pointing up.
			return Poly(x, y, x, y + s, x + s, y + s, x + s, y);
		}

		// an L: the 10x10 square less its 5x5 corner at (5..10, 0..5); area 75
		public static readonly double[] L = { 0, 0, 0, 10, 10, 10, 10, 5, 5, 5, 5, 0 };

		/// <summary>
		/// The 10 × 10 square less a 4 × 4 hole from 3 to 7: area 100 − 16 = 84.
		/// </summary>
		static Polygon SquareWithHole() { return AddContour(Square(0, 0, 10), true, 3, 3, 7, 3, 7, 7, 3, 7); }

		static double AreaOf(List<Polygon> triangles)
		{
			Assert.All(triangles, t => Assert.Equal(3, t.vertices.Count));
			// Absolute areas, so triangles of either winding count the same.
			return triangles.Sum(t => Math.Abs(t.Area));
		}

		static bool Covers(List<Polygon> triangles, double x, double y)
		{
			return triangles.Any(t => GeometryFuncs.TriangleContainsPoint(t.vertices[0].pos, t.vertices[1].pos, t.vertices[2].pos, P(x, y)));
		}

		[Fact]
		public void ClippingOverlappingSquares()
		{
			Polygon a = Square(0, 0, 10), b = Square(5, 5, 10);
			// The squares overlap in 5 × 5 = 25: union 100 + 100 − 25 = 175, difference 100 − 25 =
			// 75.
			Assert.Equal(175, Math.Abs(Polygon.Union(a, b).Area), 6);
			Assert.Equal(25, Math.Abs(Polygon.Intersection(a, b).Area), 6);
			Assert.Equal(75, Math.Abs(Polygon.Difference(a, b).Area), 6);
			// Xor leaves two L-shaped pieces of 75 each, summed contour by contour.
			Assert.Equal(150, Polygon.Xor(a, b).contours.Sum(c => Math.Abs(c.Area)), 6);
		}

		[Fact]
		public void ClippingNestedAndMissingSquares()
		{
			// The large square contains the whole shape, so both contours survive the
			// intersection.
			Polygon r = Polygon.Intersection(SquareWithHole(), Square(-100, -100, 1000));
			Assert.Equal(2, r.contours.Count);
			Contour2 hole = r.contours.Single(c => c.isHole);
			Assert.Equal(16, Math.Abs(hole.Area), 6);
			Assert.Equal(84, Math.Abs(r.Area), 6); // the hole runs the other way round
			Assert.Empty(Polygon.Intersection(Square(0, 0, 10), Square(20, 20, 10)).contours);
			Polygon a = Square(0, 0, 10);
			// Clipping with an empty polygon returns the other operand itself, not a copy, for a
			// union and for a difference by an empty second operand.
			Assert.Same(a, Polygon.Union(new Polygon(), a));
			Assert.Same(a, Polygon.Difference(a, new Polygon()));
			Assert.Empty(Polygon.Intersection(new Polygon(), a).contours);
		}

		[Fact]
		public void NearestPointsAndSegmentsInsideASquare()
		{
			Polygon two = AddContour(Square(0, 0, 10), false, 20, 0, 20, 10, 30, 10, 30, 0);
			// (18, 3) is 8 from the first square's edge x = 10 and 2 from the second's x = 20, so
			// the nearer contour wins.
			Eq(P(20, 3), two.ClosestPointOnEdge(P(18, 3)));
			Polygon sq = Square(0, 0, 10);
			// Only the part of the segment inside the square is kept, entering at x = 0.
			LineSegment2 s = GeometryFuncs.IntersectPolygonWithLineSegment(sq, new LineSegment2(P(-5, 5), P(5, 5))).Single();
			Eq(P(0, 5), s.a); Eq(P(5, 5), s.b); // runs to the segment's end, 10 along
			s = GeometryFuncs.IntersectPolygonWithLineSegment(sq, new LineSegment2(P(2, 0), P(6, 0))).Single();
			Eq(P(2, 0), s.a); Eq(P(6, 0), s.b); // lying on an edge
		}

		[Fact]
		public void ContourResampling()
		{
			Polygon p = Square(0, 0, 10);
			p.contours[0].ResampleAccurate(8); // every 5 along, the closing edge too
			Assert.Equal(new[] { P(0, 0), P(0, 5), P(0, 10), P(5, 10), P(10, 10), P(10, 5), P(10, 0), P(5, 0) }, p.vertices.Select(v => v.pos));
			p.contours[0].ResampleSimple(4);
			// ResampleSimple with 4 points lands back on the corners.
			Assert.Equal(new[] { P(0, 0), P(0, 10), P(10, 10), P(10, 0) }, p.vertices.Select(v => v.pos));
		}

		[Fact]
		public void EarCuttingCoversAConcavePolygon()
		{
			Polygon l = Poly(L);
			l.Tesselate();
			// Six vertices make 6 − 2 = 4 ear triangles.
			Assert.Equal(4, l.tesselatedTriangles.Count);
			Assert.Equal(75, AreaOf(l.tesselatedTriangles), 6);
			// (7.5, 2.5) lies in the notch, which no triangle may cover.
			Assert.False(Covers(l.tesselatedTriangles, 7.5, 2.5));
			// the other winding is turned round first
			Polygon r = Poly(L.Reverse().ToArray());
			Assert.Equal(75, AreaOf(r.TriangulateEarCutting(false)), 6);
			// with the Delaunay flips the cover stays the same
			List<Polygon> d = l.TriangulateEarCutting(true);
			Assert.Equal(75, AreaOf(d), 6);
			Assert.False(Covers(d, 7.5, 2.5));
		}

		[Fact]
		public void GpcTristripsLeaveHolesEmpty()
		{
			Polygon p = SquareWithHole();
			p.TesselateFast();
			Assert.Equal(84, AreaOf(p.tesselatedTriangles), 6);
			// (5, 5) is the middle of the hole.
			Assert.False(Covers(p.tesselatedTriangles, 5, 5));
			Assert.Equal(75, AreaOf(Poly(L).TriangulateGPC(false)), 6);
		}

		[Fact]
		public void ShewchukTriangulationCoversAConcavePolygon()
		{
			List<Polygon> t = GeometryFuncs.TriangulateShewchuk(Poly(L));
			Assert.Equal(4, t.Count);
			Assert.Equal(75, AreaOf(t), 6);
			Assert.False(Covers(t, 7.5, 2.5));
			// Two points enclose nothing, so no triangle comes back.
			Assert.Empty(GeometryFuncs.TriangulateShewchuk(Poly(0, 0, 1, 1)));
		}
	}
}
