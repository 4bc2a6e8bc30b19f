/*
 * Builds solids from silhouettes and checks the results: Part3D.GenerateFromVisualHulls turns each
 * VisualHull's silhouettes into the polyhedron vh, alongside the derived remeshedVh and
 * smoothedVh. The helpers draw squares or a circle in the first two Part.transformations views,
 * set every segment sharp or smooth, and measure vertex bounds and tessellated area. That way the
 * cube case can be checked against 6 × 100² = 60000, and the hole case against areas worked out by
 * hand.
 */
using System.Collections.Generic;
using System.Linq;
using MelsaTor;
using Xunit;

namespace Sil3D.Tests
{
	public class Part3DTests
	{
		static GenSilhouette Sil(Matrix4x4 view, IEnumerable<Vector2> points, bool smooth)
		{
			GenSilhouette s = GenSilhouette.FromPoints(view, points.ToList());
			// Every segment gets the same smoothing type, so a whole outline is either sharp or
			// smooth.
			foreach(SilhouetteSegment seg in s.segments)
				seg.smoothingType = smooth ? FacetSmoothingType.Smooth : FacetSmoothingType.Sharp;
			return s;
		}

		static Vector2[] Square(double r)
		{
			return new[] { new Vector2(-r, -r), new Vector2(r, -r), new Vector2(r, r), new Vector2(-r, r) };
		}

		static Part3D Build(params VisualHull[] hulls)
		{
			Part3D p = new Part3D();
			p.GenerateFromVisualHulls(hulls.ToList(), 0);
			return p;
		}

		static VisualHull Box(bool smooth)
		{
			// Squares of half-size 50 in the first two views intersect to the cube from −50 to 50
			// on every axis.
			return new VisualHull(new List<GenSilhouette> { Sil(Part.transformations[0], Square(50), smooth), Sil(Part.transformations[1], Square(50), smooth) });
		}

		static BoundingBox3 Bounds(Polyhedron p)
		{
			BoundingBox3 bb = new BoundingBox3();
			foreach(Vertex v in p.Vertices)
				bb.AddPoint(v.pos);
			return bb;
		}

		static double Area(Polyhedron p)
		{
			return p.Facets.Sum(f => f.tesselatedTriangles.Sum(t => t.Area));
		}

		[Fact]
		public void TwoSquaresGiveTheCube()
		{
			Part3D p = Build(Box(false));
			Assert.Equal(6, p.vh.Facets.Count);
			BoundingBox3 bb = Bounds(p.vh);
			Assert.True(bb.min.Distance(new Vector3(-50, -50, -50)) < 1e-6 && bb.max.Distance(new Vector3(50, 50, 50)) < 1e-6);
			Assert.Equal(60000, Area(p.vh), 3);
			Assert.Equal(60000, Area(p.remeshedVh), 3);
			// Remeshing keeps the surface area but splits it into more than 100 vertices, each
			// joined to at least three others.
			Assert.True(p.remeshedVh.Vertices.Count > 100 && p.remeshedVh.Vertices.All(v => v.connectedVertices.Count >= 3));
			Assert.True(p.remeshedVh.Vertices.Any(v => v.isRim));
			Assert.Equal(p.remeshedVh.Vertices.Count, p.smoothedVh.Vertices.Count);
		}

		[Fact]
		public void RoundOutlineGivesARoundSolid()
		{
			var circle = Enumerable.Range(0, 32).Select(i => new Vector2(50 * System.Math.Cos(i * System.Math.PI / 16), 50 * System.Math.Sin(i * System.Math.PI / 16)));
			Part3D p = Build(new VisualHull(new List<GenSilhouette> { Sil(Part.transformations[0], circle, false), Sil(Part.transformations[1], Square(50), false) }));
			// The 32 sides from the circle and the two end faces make at least 34 facets.
			Assert.True(p.vh.Facets.Count >= 34);
			Vector3 diagonal = new Vector3(1, 1, 0).NormalizedCopy();
			// i = 4 puts a circle point at 45°, exactly 50 along the diagonal; the rest of the
			// inscribed 32-gon lies within, hence the range 49 to 50.01.
			Assert.InRange(p.vh.Vertices.Max(v => v.pos.Dot(diagonal)), 49, 50.01);
			Assert.Equal(50, Bounds(p.vh).max.Z, 6);
		}

		[Fact]
		public void SubtractionCutsASquareHole()
		{
			VisualHull hole = new VisualHull(new List<GenSilhouette> { Sil(Part.transformations[0], Square(20), false) });
			hole.type = Part.Type.Subtraction;
			Part3D p = Build(Box(false), hole);
			// The hole's walls are the facets lying wholly within |x|, |y| ≤ 20; their normals
			// point toward the axis, away from the material.
			List<Facet> walls = p.vh.Facets.Where(f => f.Vertices.All(v => System.Math.Abs(v.pos.X) < 20.001 && System.Math.Abs(v.pos.Y) < 20.001)).ToList();
			Assert.Equal(4, walls.Count);
			Assert.True(walls.All(f => f.Normal.Dot(f.CenterOfMass) < 0));
			// Two 40 × 40 openings of 1600 are cut from front and back, and four walls 40 wide and
			// 100 deep, 4000 each, are added.
			Assert.Equal(60000 - 2 * 1600 + 4 * 4000, Area(p.vh), 3);
			// The pierced front and back faces each keep a second contour for the opening.
			Assert.Equal(2, p.vh.Facets.Count(f => f.contours.Count == 2));
		}

		[Fact]
		public void SmoothingMovesOnlyFreeVertices()
		{
			Part3D p = Build(Box(true));
			List<Vector3> start = p.smoothedVh.Vertices.Select(v => v.pos).ToList();
			// With no smoothing, 0 is returned and no vertex moves.
			Assert.Equal(0, p.LaplacianSmooth(PartSmoothingType.noSmoothing, 10));
			Assert.True(p.smoothedVh.Vertices.Select(v => v.pos).SequenceEqual(start));

			Assert.True(p.LaplacianSmooth(PartSmoothingType.fullSmoothing, 10) > 0);
			// Rim vertices stay pinned, while at least one free vertex moves by more than 1.
			for(int i = 0; i < start.Count; i++)
				if(p.smoothedVh.Vertices[i].isRim)
					Assert.Equal(start[i], p.smoothedVh.Vertices[i].pos);
			Assert.Contains(p.smoothedVh.Vertices, v => v.pos.Distance(start[p.smoothedVh.Vertices.IndexOf(v)]) > 1);

			p.ApplyTransformation(Matrix4x4.TranslationMatrix(new Vector3(10, 0, 0)));
			// The asserted 60 is the box's extent of 50 plus the translation's 10.
			Assert.Equal(60, Bounds(p.smoothedVh).max.X, 6);
		}
	}
}
