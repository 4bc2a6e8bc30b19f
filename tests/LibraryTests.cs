/*
 * Tests MelsaTor's geometry and helper classes through their public behaviour: polyhedra and
 * facets, splines, OBJ meshes, logging, the registry, XML and clone helpers, list helpers, graphs,
 * a bin lattice and Delaunay triangulation. Each test builds its own input, with V and P from the
 * statically imported Near class making 3D and 2D vectors, and checks counts, areas and positions
 * worked out by hand. The tests share only process-wide state: the Logging.log instance, the
 * registry and the current culture, which the OBJ test puts back in its finally block.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using MelsaTor;
using Microsoft.Win32;
using Xunit;
using static Sil3D.Tests.Near;

namespace Sil3D.Tests
{
	// polyhedra, splines, meshes, logging and the rest
	[Collection("Library")]
	public class LibraryTests
	{
		[Fact]
		public void CubeTesselatesAndClones()
		{
			Polyhedron cube = new Polyhedron();
			cube.BuildCube();
			// Each of the 12 edges sits between exactly two of the 6 faces, so refCount must be 2.
			Assert.Equal(6, cube.Facets.Count); Assert.Equal(8, cube.Vertices.Count); Assert.Equal(12, cube.Edges.Count);
			Assert.All(cube.Edges, e => Assert.Equal(2, e.refCount));
			cube.Tesselate(false);
			Assert.Equal(8, cube.Vertices.Count); // the triangles reuse the cube's corners
			Assert.All(cube.Facets, f =>
			{
				Assert.Equal(2, f.tesselatedTriangles.Count);
				// Corners lie at ±10 on every axis, so each face is 20 × 20 = 400, split into two
				// triangles.
				Assert.Equal(400, f.tesselatedTriangles.Sum(t => t.Area), 6);
				Assert.All(f.tesselatedTriangles, t => Assert.True(t.Normal.Dot(f.Normal) > 0.99));
			});
			// The clone is moved 100 along X while the cube's corners stay at |x| = 10, so the two
			// must not share vertex objects.
			Polyhedron clone = new Polyhedron(cube);
			clone.ApplyTransformation(Matrix4x4.TranslationMatrix(V(100, 0, 0)));
			Assert.All(cube.Vertices, v => Assert.Equal(10, Math.Abs(v.pos.X)));
			Assert.Equal(6, clone.Facets.Count); Assert.Equal(12, clone.Edges.Count);
			// Every vertex, facet and triangle corner that the clone's facets and edges point to
			// must belong to the clone itself and not to the cube.
			var mine = new HashSet<object>(clone.Vertices.Concat<object>(clone.Facets));
			Assert.All(clone.Facets.SelectMany(f => f.Vertices.Concat(f.tesselatedTriangles.SelectMany(t => t.Vertices))), v => Assert.Contains(v, mine));
			Assert.All(clone.Edges, e => Assert.Subset(mine, new HashSet<object>(e.parentFacets.Concat<object>(new[] { e.a, e.b }))));
			Polyhedron holed = new Polyhedron(); // a facet with a hole clones with its hole
			// The bool list marks which contour is a hole: the outer triangle is not, the inner
			// one is.
			holed.AddFacet(new List<List<Vector3>> { new List<Vector3> { V(0, 0, 0), V(9, 0, 0), V(9, 9, 0) }, new List<Vector3> { V(5, 2, 0), V(7, 2, 0), V(7, 4, 0) } }, new List<bool> { false, true });
			Assert.Equal(new[] { false, true }, new Polyhedron(holed).Facets[0].contours.Select(c => c.isHole));
		}

		[Fact]
		public void FacetFromAPlanePolygonBreaksIntoTriangles()
		{
			Polyhedron p = new Polyhedron();
			Matrix4x4 m = Plane.FromPointAndNormal(V(5, 0, 0), V(1, 0, 0)).GenerateProjectionIntoPlaneSpace();
			// The duplicated first point is dropped, leaving 4 corners and 4 edges; the 2 × 2
			// square has area 4, and every corner lands in the plane x = 5.
			Facet sq = p.AddFacet(PolygonTests.Poly(0, 0, 0, 0, 0, 2, 2, 2, 2, 0), m, 5); // a repeated vertex
			Assert.Equal(4, sq.Vertices.Count); Assert.Equal(4, p.Edges.Count);
			Assert.Contains(p.Vertices, v => v.pos == V(5, 0, 2));
			Assert.All(p.Vertices, v => Assert.Equal(5, v.pos.X));
			Assert.Equal(4, sq.Area, 9);
			Assert.Equal(1, Math.Abs(sq.Normal.X), 9);
			Facet l = p.AddFacet(PolygonTests.Poly(PolygonTests.L), m, 5);
			List<Facet> tris = l.BreakIntoTriangles(true);
			Assert.Equal(4, tris.Count);
			Assert.Equal(75, tris.Sum(t => t.Area), 6);
			// The normal of this concave six-corner outline must still point the same way as the
			// square's.
			Assert.True(p.AddFacet(PolygonTests.Poly(10, 5, 5, 5, 5, 0, 0, 0, 0, 10, 10, 10), m, 5).Normal.Dot(sq.Normal) > 0.99); // starting at the reflex corner
			// A facet that is already a triangle comes back as itself, not as a copy.
			Assert.Same(tris[0], tris[0].BreakIntoTriangles(false).Single());
		}

		/// <summary>
		/// A sharp handle with a sharp outgoing segment puts the smooth polygon exactly on the
		/// corners of the 10 × 10 square.
		/// </summary>
		static Spline SquareSpline(bool sharp)
		{
			Spline s = new Spline { Closed = true };
			foreach (Vector2 c in new[] { P(0, 0), P(0, 10), P(10, 10), P(10, 0) })
			{
				Spline.Handle h = s.AddHandle(c);
				if (sharp) h.smoothingType = h.segmentToNextHandleSmoothingType = Spline.SmoothingType.Sharp;
			}
			s.GeneratePolygon();
			return s;
		}

		[Fact]
		public void SplineOutlines()
		{
			Spline sharp = SquareSpline(true);
			Assert.Equal(sharp.handles.Select(h => h.position), sharp.SmoothPolygon.vertices.Select(v => v.pos));
			Spline.Handle prev;
			// (5, 12) lies 2 above the top edge, which runs from handles[1] (0, 10) to handles[2]
			// (10, 10); prev is the handle that starts the nearest segment.
			Assert.Equal(2, sharp.Distance(P(5, 12), out prev), 9);
			Assert.Same(sharp.handles[1], prev);
			// The new handle goes after prev, so it becomes the third polygon vertex (index 2).
			Spline.Handle n = sharp.InsertHandle(P(5, 10), prev);
			n.smoothingType = n.segmentToNextHandleSmoothingType = Spline.SmoothingType.Sharp;
			sharp.GeneratePolygon();
			Assert.Equal(P(5, 10), sharp.SmoothPolygon.vertices[2].pos);
			// handles[3] is now the old corner (10, 10): moved by (1, 2) it is (11, 12), and
			// scaled by 2 it is (22, 24). The polygon vertex must follow the handle.
			sharp.ApplyTransformation(Matrix4x4.TranslationMatrix(V(1, 2, 0)));
			sharp.ApplyTransformation(new Matrix2x2(2, 0, 0, 2));
			Assert.Equal(P(22, 24), sharp.handles[3].position);
			Assert.Equal(P(22, 24), sharp.SmoothPolygon.vertices[3].pos);
			Spline smooth = SquareSpline(false);
			Assert.Equal(40, smooth.SmoothPolygon.vertices.Count);
			Assert.All(smooth.handles, h => Assert.True(smooth.SmoothPolygon.HasVertexPosition(h.position)));
			Assert.True(smooth.SmoothPolygon.vertices.Min(v => v.pos.X) < -1); // the sides bulge out
			Spline open = new Spline();
			foreach (Vector2 c in new[] { P(0, 0), P(4, 3), P(0, 6) }) open.AddHandle(c).smoothingType = Spline.SmoothingType.Sharp;
			// Mirroring negates x and walks back over the handles without the first, which sits on
			// the axis: (0, 6) and (4, 3) become (0, 6) and (-4, 3).
			Spline mirrored = open.GetMirroredSpline();
			Assert.True(mirrored.Closed);
			Assert.Equal(new[] { P(0, 0), P(4, 3), P(0, 6), P(0, 6), P(-4, 3) }, mirrored.handles.Select(h => h.position)); // the first is its own mirror
			// A spline that is already closed gives null.
			Assert.Null(sharp.GetMirroredSpline());
		}

		[Fact]
		public void ObjMeshSavesAndLoadsBack()
		{
			string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
			Directory.CreateDirectory(dir);
			CultureInfo culture = CultureInfo.CurrentCulture;
			// With German number rules, parsing or writing that depends on the current culture
			// would get the file's numbers wrong.
			CultureInfo.CurrentCulture = new CultureInfo("de-DE"); // reads 0.5 as 5 and writes 0,5
			try
			{
				File.WriteAllText(Path.Combine(dir, "a.mtl"), "newmtl red\nKd 1 0 0.5\nNs 500\n");
				File.WriteAllText(Path.Combine(dir, "a.obj"), "mtllib a.mtl\ng G\nusemtl red\nv 0 0 0\nv 1 0 0\nv 0 1 0\nvn 0 0 1\n" +
					"vt 0 0\nvt 0.5 0\nvt 0 0.5\nf 1/1/1 2/2/1 3/3/1\nf 1/1/1 3/3/1 2/2/1\n"); // the second runs backwards
				// The vector passed to LoadObj scales every position.
				Func<string, double, Mesh> load = (f, k) => Mesh.LoadObj(Path.Combine(dir, f), V(k, k, k));
				Mesh a = load("a.obj", 2);
				Assert.Equal(3, a.vertices.Count);
				// The material's Ns 500 must come back as a shininess of 128.
				Assert.Equal(128, a.submeshes[0].material.shininess);
				a.Save(Path.Combine(dir, "b.obj"));
				// a was loaded at scale 2 and saved, so b reads the already doubled positions at
				// scale 1 and both meshes must look the same.
				Mesh b = load("b.obj", 1);
				foreach (Mesh m in new[] { a, b })
				{
					Mesh.Submesh s = Assert.Single(m.submeshes);
					Assert.Equal(new MyColor(1, 0, 0.5, 1), s.material.diffuse);
					Assert.Equal(2, s.triangles.Count);
					Assert.All(s.triangles, t =>
					{
						Vector3 p0 = t.vertices[0].pos;
						// Both triangles must face their normal, so the loader has to turn the
						// second face round.
						Assert.True((t.vertices[1].pos - p0).CrossProduct(t.vertices[2].pos - p0).Dot(t.vertices[0].normal) > 0); // faces its normal
						// At scale 2 the texture coordinate 0.5 goes with position 2 = 0.5 × 4, so
						// the check multiplies by 4.
						for (int i = 0; i < 3; i++) Assert.Equal(t.vertices[i].pos, V(4, 4, 0) * new Vector3(t.texCoords[i], 0));
					});
				}
				Assert.Null(load("none.obj", 1));
				// One face comes before any group and one after it; after a save and a reload each
				// still makes its own one-triangle submesh.
				File.WriteAllText(Path.Combine(dir, "c.obj"), "v 0 0 0\nv 1 0 0\nv 0 1 0\nvn 0 0 1\nf 1 2 3\ng G\nf 1//1 3//1 2//1\n");
				load("c.obj", 1).Save(Path.Combine(dir, "d.obj")); // faces before a group, none with a material
				Assert.Equal(new[] { 1, 1 }, load("d.obj", 1).submeshes.Select(s => s.triangles.Count));
			}
			finally { CultureInfo.CurrentCulture = culture; Directory.Delete(dir, true); }
		}

		[Fact]
		public void LoggedMessagesReachMessageAdded()
		{
			var got = new List<Tuple<Color, string>>();
			MessageAddedDelegate d = (c, t) => got.Add(Tuple.Create(c, t));
			Logging.log.MessageAdded += d;
			Logging.LogMessage(Color.Blue, "hello");
			Logging.RecoverableError("bad");
			Logging.log.MessageAdded -= d;
			Logging.LogMessage(Color.Blue, "unheard");
			Assert.Equal(new[] { Tuple.Create(Color.Blue, "hello"), Tuple.Create(Color.Red, "bad") }, got);
			// "unheard" was logged after "bad", so "bad" is second from last even though no
			// handler saw the later message.
			Assert.Equal("bad", Logging.log.messages[Logging.log.messages.Count - 2]);
		}

		[Fact]
		public void RegistryValuesRoundTrip()
		{
			string key = @"Software\Sil3DTests" + Guid.NewGuid();
			RegistryHelper.WriteValue(key, "zoom", "2");
			// The first write creates the key under HKEY_CURRENT_USER; the second finds it already
			// there and overwrites it.
			RegistryHelper.WriteValue(key, "zoom", "3"); // the key is there now
			Assert.Equal("3", RegistryHelper.GetValue(key, "zoom"));
			// A key that does not exist gives null, not an exception.
			Assert.Null(RegistryHelper.GetValue(key + "x", "zoom"));
			Registry.CurrentUser.DeleteSubKeyTree(key);
		}

		/// <summary>
		/// The empty dictionary and the int that follows it check that reading a dictionary leaves
		/// the XML reader at the next element.
		/// </summary>
		public class Holder { public SerializableDictionary<string, int> Full = new SerializableDictionary<string, int>(), Empty = new SerializableDictionary<string, int>(); public int After; }

		[Fact]
		public void SerializableDictionaryRoundTrips()
		{
			Holder h = new Holder { After = 7 };
			h.Full["a"] = 1; h.Full["b"] = 2;
			XmlSerializer xs = new XmlSerializer(typeof(Holder));
			StringWriter w = new StringWriter();
			xs.Serialize(w, h);
			Holder back = (Holder)xs.Deserialize(new StringReader(w.ToString()));
			Assert.Equal(h.Full, back.Full);
			Assert.Empty(back.Empty);
			Assert.Equal(7, back.After); // the reader went on past both dictionaries
		}

		public class Item : ICloneable { public int v; public object Clone() { return new Item { v = v }; } }
		public class Thing : BaseCloneable { public int n; public string unset; public Item item = new Item(); public List<Item> list = new List<Item>(); public Dictionary<string, Item> dict = new Dictionary<string, Item>(); }

		[Fact]
		public void BaseCloneableClonesFieldsAndElements()
		{
			Thing t = new Thing { n = 3 };
			t.item.v = 1; t.list.Add(new Item { v = 2 }); t.list.Add(new Item { v = 5 }); t.dict["k"] = new Item { v = 4 }; t.dict["j"] = new Item { v = 6 };
			Item[] before = t.list.Concat(t.dict.Values).ToArray();
			// Clone must deep-copy the Item field, each list element and each dictionary value,
			// keep their order and leave the null string null.
			Thing c = (Thing)t.Clone();
			Assert.Equal(3, c.n);
			Assert.NotSame(t.item, c.item); Assert.Equal(1, c.item.v);
			Assert.Equal(new[] { 2, 5, 4, 6 }, c.list.Concat(c.dict.Values).Select(i => i.v));
			Assert.Empty(c.list.Concat(c.dict.Values).Intersect(before));
			Assert.Equal(before, t.list.Concat(t.dict.Values)); // the original keeps its own
		}

		[Fact]
		public void ListHelpers()
		{
			UniqueList<int> u = new UniqueList<int>();
			// Duplicates are dropped and the first occurrences keep their order: 1, 2, 3.
			u.AddRangeUnique(new[] { 1, 2, 2, 1, 3 });
			Assert.Equal(new[] { 1, 2, 3 }, u);
			List<string> l = new List<string> { "a", "bb", "ccc", "dd", "e" };
			Assert.Equal("ccc", l.ArgMax(s => s.Length));
			Assert.Equal("a", l.ArgMin(s => s.Length)); // ties keep the first
			Assert.Null(new string[0].ArgMax(s => 1));
			Assert.Null(l.ArgMinCutoff(s => s.Length, 1));
			// "bb" is at index 1; 1 − 3 = −2 wraps round to index 3 of 5, which is "dd".
			Assert.Equal("dd", l.GetCircularOffset("bb", -3));
			// The sorted lengths are 1, 1, 2, 2, 3, so the median is 2; the first two give (1 + 2)
			// / 2 = 1.5; an empty list gives −1.
			Assert.Equal(2, l.Median(s => s.Length));
			Assert.Equal(1.5, l.Take(2).Median(s => s.Length));
			Assert.Equal(-1, new string[0].Median(s => 1));
			// Repeat counts do not matter: both lists hold only 1 and 2.
			Assert.True(new List<int> { 1, 1, 2 }.SameElements(new List<int> { 1, 2, 2 }));
			Assert.False(l.AllSame(s => s.Length));
			Assert.Equal(P(2, 3), new[] { P(1, 2), P(3, 4) }.Average(v => v));
			Assert.True(new PairSame<int>(1, 2).HasElements(2, 1));
		}

		[Fact]
		public void GraphCycles()
		{
			Graph<string> g = new Graph<string>();
			var n = "abcd".Select(c => g.FindOrGenerateNode(c.ToString())).ToArray();
			Assert.Same(n[0], g.FindOrGenerateNode("a"));
			// The edges form the ring a-b-c-d plus the chord a-c; asking for b→a returns the
			// existing a-b edge, so the count stays at 5.
			for (int i = 0; i < 4; i++) g.FindOrGenerateEdge(n[i], n[(i + 1) % 4]);
			g.FindOrGenerateEdge(n[0], n[2]);
			Assert.Same(g.edges[0], g.FindOrGenerateEdge(n[1], n[0]));
			Assert.Equal(5, g.edges.Count);
			// The chord splits the square into triangles abc and acd; the outer square is the one
			// maximal cycle.
			Assert.Equal(3, g.FindAllUniqueCycles().Count); // two triangles and the square
			Assert.Equal(4, g.FindAllMaximalCycles().Single().nodes.Count);
		}

		[Fact]
		public void BinLatticeFindsNearbyPoints()
		{
			BinLattice<string> b = new BinLattice<string>(1);
			b.Insert(V(0.2, 0.2, 0.2), "a");
			Assert.Equal("a", b.FindClose(V(0.9, 0.2, 0.2)));
			Assert.Equal("a", b.FindClose(V(1.1, 0.2, 0.2))); // in the next bin
			Assert.Null(b.FindClose(V(20.2, 0.2, 0.2))); // the same bin after wrapping, but far
		}

		[Fact]
		public void DelaunayPicksTheShortDiagonal()
		{
			Assert.Empty(DelaunayTriangulation2.Triangulate(new List<Vector2> { P(0, 0), P(1, 1) }));
			// The diagonals of this rhombus are 10 long (horizontal) and 16 long (vertical); the
			// short one is used, giving two triangles of area 10 × 8 / 2 = 40 each.
			List<Polygon> t = DelaunayTriangulation2.Triangulate(new List<Vector2> { P(0, 0), P(10, 0), P(5, 8), P(5, -8) });
			Assert.Equal(2, t.Count);
			Assert.Equal(80, t.Sum(p => Math.Abs(p.Area)), 6);
			Assert.All(t, p => Assert.True(p.HasVertexPosition(P(0, 0)) && p.HasVertexPosition(P(10, 0))));
		}
	}
}
