/*
 * The 3D model of a root part. vh is the surface of its visual hull (each silhouette extruded
 * along its view, the extrusions intersected), joined with the hulls of its union parts and less
 * those of its subtraction parts, built plane by plane: one facet for each plane that silhouette
 * segments lie on. remeshedVh is the same surface as a finer triangle mesh whose vertices know
 * their neighbours and whether they lie on a silhouette's rim; smoothedVh starts as its copy and
 * LaplacianSmooth rounds it step by step, the rims and the sharp facets staying where they are.
 * A hull drawn in one view only is given a depth as deep as the silhouette is large.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using MelsaTor;

namespace Sil3D
{
	public class Part3D
	{
		[XmlIgnore]
		public Polyhedron vh;
		[XmlIgnore]
		public Polyhedron remeshedVh;
		[XmlIgnore]
		public Polyhedron smoothedVh;

		// fixedNumberOfSmoothingSteps stops after this many steps
		const int FixedSmoothingSteps = 30;
		const int CurvatureDiffusionRounds = 20;
		const int TargetTriangles = 2000;
		const double Far = 10000000;

		class HullInfo
		{
			public VisualHull hull;
			public int index;
			public bool positive;
			public List<GenSilhouette> silhouettes = new List<GenSilhouette>();
			public Dictionary<PlaneOfInterest, Polygon> sections = new Dictionary<PlaneOfInterest, Polygon>();
			public Dictionary<PlaneOfInterest, Polygon> facets = new Dictionary<PlaneOfInterest, Polygon>();
		}

		class FacetInfo
		{
			public Facet facet;
			public Polygon region;
			public Matrix4x4 toPlane;
			public double depth;
			public Vector3 normal;
			public HullInfo hull;
			public PlaneOfInterest plane;
			public List<List<Vertex>> loops = new List<List<Vertex>>();
			public List<List<bool>> corners = new List<List<bool>>();
			public List<bool> holes = new List<bool>();
			public List<Vector2> rims = new List<Vector2>();
		}

		// working state of GenerateFromVisualHulls
		List<HullInfo> hullInfos;
		List<PlaneOfInterest> planes;
		Dictionary<GenSilhouette, HullInfo> hullOf;
		HashSet<GenSilhouette> synthetic;
		Dictionary<long, List<Vertex>> weldGrid;
		Dictionary<long, List<Vertex>> edgePoints;
		double scale, tol, h;

		// what the smoothing keeps inside of, and the state of the smoothing under way
		List<Pair<Matrix4x4, List<Vector2>>> clampSilhouettes = new List<Pair<Matrix4x4, List<Vector2>>>();
		Matrix4x4 movedBy = Matrix4x4.IDENTITY;
		Polyhedron smoothingOf;
		int stepsTaken;
		int[][] tris;
		int[][] neighbours;
		bool[] free;

		public void GenerateFromVisualHulls(List<VisualHull> hulls, int beveling)
		{
			// Part.Beveling is never above 0, so facets are not bevelled.
			vh = new Polyhedron();
			remeshedVh = new Polyhedron();
			smoothedVh = new Polyhedron();
			clampSilhouettes.Clear();
			movedBy = Matrix4x4.IDENTITY;
			smoothingOf = null;
			if(hulls == null || hulls.Count == 0)
				return;

			Prepare(hulls);
			if(scale > 0)
			{
				CollectPlanes();
				List<FacetInfo> facets = BuildFacets();
				vh.Tesselate(false);
				Remesh(facets);
				CalculateVertexNormals(remeshedVh);
				smoothedVh.ClonePolyhedron(remeshedVh);
			}
			hullInfos = null;
			planes = null;
			hullOf = null;
			synthetic = null;
			weldGrid = null;
			edgePoints = null;
		}

		#region Planes and facets

		void Prepare(List<VisualHull> hulls)
		{
			hullInfos = new List<HullInfo>();
			hullOf = new Dictionary<GenSilhouette, HullInfo>();
			synthetic = new HashSet<GenSilhouette>();
			BoundingBox3 box = new BoundingBox3();
			for(int i = 0; i < hulls.Count; i++)
			{
				HullInfo hi = new HullInfo();
				hi.hull = hulls[i];
				hi.index = i;
				hi.positive = i == 0 || hulls[i].type != Part.Type.Subtraction;
				foreach(GenSilhouette sil in hulls[i].silhouettes)
				{
					if(sil.segments.Count < 3)
						continue;
					if(!sil.Clockwise)
						sil.Reverse();
					hi.silhouettes.Add(sil);
					hullOf[sil] = hi;
					if(hi.positive)
						foreach(Vector3 p in sil.Positions3D)
							box.AddPoint(p);
				}
				if(hi.positive && hi.silhouettes.Count > 0)
				{
					Vector3 view = hi.silhouettes[0].ViewingDirection;
					if(hi.silhouettes.All(s => s.ViewingDirection.CrossProduct(view).Length() < 1e-6))
					{
						GenSilhouette depth = DepthSilhouette(hi.silhouettes);
						hi.silhouettes.Add(depth);
						hullOf[depth] = hi;
						synthetic.Add(depth);
					}
				}
				hullInfos.Add(hi);
			}
			scale = box.min.X > box.max.X ? 0 : Math.Max(box.Side.X, Math.Max(box.Side.Y, box.Side.Z));
			tol = scale * 1e-7;

			// The smoothing keeps the model inside the silhouettes it was drawn with.
			if(hullInfos.Count(hi => hi.positive) == 1)
				foreach(GenSilhouette sil in hullInfos[0].silhouettes.Where(s => !synthetic.Contains(s)))
					clampSilhouettes.Add(new Pair<Matrix4x4, List<Vector2>>(sil.projection, sil.Positions2D.ToList()));
		}

		// A rectangle seen across the view of a hull drawn in one view only, as deep as the
		// silhouettes are large, centred on their plane.
		GenSilhouette DepthSilhouette(List<GenSilhouette> sils)
		{
			Vector3 d = sils[0].ViewingDirection;
			Vector3 e = Math.Abs(d.X) < 0.6 ? Vector3.UNIT_X : Vector3.UNIT_Y;
			Vector3 view = (e - d * e.Dot(d)).NormalizedCopy();
			Vector3 across = view.CrossProduct(d);
			double size = 0, centre = 0, low = double.MaxValue, high = double.MinValue;
			int count = 0;
			foreach(GenSilhouette sil in sils)
			{
				BoundingBox2 bb = new Polygon(sil.Positions2D).BoundingBox;
				size = Math.Max(size, Math.Max(bb.max.X - bb.min.X, bb.max.Y - bb.min.Y));
				foreach(Vector3 p in sil.Positions3D)
				{
					centre += p.Dot(d);
					low = Math.Min(low, p.Dot(across));
					high = Math.Max(high, p.Dot(across));
					count++;
				}
			}
			centre /= count;
			List<Vector2> corners = new List<Vector2>() {
				new Vector2(centre - size / 2, low - size), new Vector2(centre - size / 2, high + size),
				new Vector2(centre + size / 2, high + size), new Vector2(centre + size / 2, low - size)
			};
			GenSilhouette ret = GenSilhouette.FromPoints(new Matrix4x4(d, across, view), corners);
			bool sharp = sils.All(s => s.segments.All(seg => seg.smoothingType == FacetSmoothingType.Sharp));
			foreach(SilhouetteSegment seg in ret.segments)
				seg.smoothingType = sharp ? FacetSmoothingType.Sharp : FacetSmoothingType.Smooth;
			if(!ret.Clockwise)
				ret.Reverse();
			return ret;
		}

		static double Determinant(Matrix4x4 m)
		{
			return m.M00 * (m.M11 * m.M22 - m.M12 * m.M21) - m.M01 * (m.M10 * m.M22 - m.M12 * m.M20) + m.M02 * (m.M10 * m.M21 - m.M11 * m.M20);
		}

		void CollectPlanes()
		{
			planes = new List<PlaneOfInterest>();
			foreach(HullInfo hi in hullInfos)
				foreach(GenSilhouette sil in hi.silhouettes)
				{
					bool mirrored = Determinant(sil.projection) < 0;
					foreach(SilhouetteSegment seg in sil.segments)
					{
						if((seg.b - seg.a).Length() < tol)
							continue;
						// The plane's normal points out of the hull.
						Plane plane = seg.Plane;
						if(mirrored)
							plane = Plane.FromPointAndNormal(seg.a3D, -plane.n);
						PlaneOfInterest poi = FindPlane(plane.n, plane.d, true);
						poi.touchingSegments.Add(seg);
						poi.touchingHulls.AddUnique(hi.hull);
					}
				}
		}

		PlaneOfInterest FindPlane(Vector3 n, double d, bool create)
		{
			foreach(PlaneOfInterest poi in planes)
				if(poi.plane.n.Dot(n) > 1 - 1e-9 && Math.Abs(poi.plane.d - d) < scale * 1e-6)
					return poi;
			if(!create)
				return null;
			PlaneOfInterest ret = new PlaneOfInterest();
			ret.plane = new Plane { n = n, d = d };
			planes.Add(ret);
			return ret;
		}

		// The strips of a silhouette's segments lying on the plane, in plane space
		Polygon Strips(HullInfo hi, GenSilhouette sil, PlaneOfInterest poi)
		{
			Polygon ret = new Polygon();
			foreach(SilhouetteSegment seg in poi.touchingSegments)
				if(seg.parent == sil)
					ret = Polygon.Union(ret, hi.hull.ProjectSegmentOntoPlane(poi.plane, seg));
			return ret;
		}

		// Where the plane meets a silhouette's closed extrusion, in plane space
		Polygon SilhouetteSection(HullInfo hi, GenSilhouette sil, PlaneOfInterest poi)
		{
			if(Math.Abs(sil.ViewingDirection.Dot(poi.plane.n)) > 1e-8)
				return hi.hull.ProjectSilhouetteOntoPlane(poi.plane, sil);

			// The view lies in the plane: the section is a strip along the view over each
			// stretch of the plane's trace inside the closed silhouette, and the strips of the
			// segments on the plane (VisualHull's line cut loses the stretches along an edge).
			Matrix4x4 toPlane = poi.plane.GenerateProjectionIntoPlaneSpace();
			Matrix4x4 back = sil.projection.Transpose;
			Vector2 origin = (back * poi.plane.Origin).Vector2;
			Vector2 along = (back.RotationPart * poi.plane.n).Vector2.NormalizedCopy().RotatedRight90DegreesCopy();
			Polygon cut = new Polygon();
			List<List<Vector2>> loops = new List<List<Vector2>>() { sil.Positions2D.ToList() };
			foreach(double[] stretch in LineIntervals(loops, origin, along, tol))
			{
				if(stretch[1] - stretch[0] < tol)
					continue;
				Contour2 c = cut.CreateContour();
				Vector2 a = origin + along * stretch[0], b = origin + along * stretch[1];
				c.AddVertex((toPlane * (sil.projection * new Vector3(a, -Far))).Vector2);
				c.AddVertex((toPlane * (sil.projection * new Vector3(a, Far))).Vector2);
				c.AddVertex((toPlane * (sil.projection * new Vector3(b, Far))).Vector2);
				c.AddVertex((toPlane * (sil.projection * new Vector3(b, -Far))).Vector2);
			}
			return Polygon.Union(cut, Strips(hi, sil, poi));
		}

		// Where the plane meets the closed hull, in plane space
		Polygon Section(HullInfo hi, PlaneOfInterest poi)
		{
			Polygon ret;
			if(hi.sections.TryGetValue(poi, out ret))
				return ret;
			ret = null;
			foreach(GenSilhouette sil in hi.silhouettes)
			{
				Polygon s = SilhouetteSection(hi, sil, poi);
				ret = ret == null ? s : Polygon.Intersection(ret, s);
				if(ret.contours.Count == 0)
					break;
			}
			ret = ret ?? new Polygon();
			hi.sections[poi] = ret;
			return ret;
		}

		// The hull's own surface on the plane: its segments' strips inside the hull
		Polygon FacetRegion(HullInfo hi, PlaneOfInterest poi)
		{
			Polygon ret;
			if(poi == null)
				return new Polygon();
			if(hi.facets.TryGetValue(poi, out ret))
				return ret;
			ret = new Polygon();
			if(poi.touchingHulls.Contains(hi.hull))
			{
				foreach(GenSilhouette sil in hi.silhouettes)
					ret = Polygon.Union(ret, Strips(hi, sil, poi));
				ret = Polygon.Intersection(ret, Section(hi, poi));
			}
			hi.facets[poi] = ret;
			return ret;
		}

		// The hull's surface on the plane facing the other way, in this plane's space
		Polygon FacetRegionOn(HullInfo hi, PlaneOfInterest opposite, PlaneOfInterest poi)
		{
			Polygon ret = new Polygon();
			if(opposite == null)
				return ret;
			Matrix4x4 m = poi.plane.GenerateProjectionIntoPlaneSpace() * opposite.plane.GenerateProjectionIntoPlaneSpace().Transpose;
			foreach(Contour2 c in FacetRegion(hi, opposite).contours)
			{
				Contour2 nc = ret.CreateContour();
				nc.isHole = c.isHole;
				foreach(Vertex2 v in c.vertices)
					nc.AddVertex((m * new Vector3(v.pos, -opposite.plane.d)).Vector2);
			}
			return ret;
		}

		List<FacetInfo> BuildFacets()
		{
			List<FacetInfo> ret = new List<FacetInfo>();
			foreach(PlaneOfInterest poi in planes.ToList())
			{
				PlaneOfInterest opposite = FindPlane(-poi.plane.n, -poi.plane.d, false);
				foreach(HullInfo hi in hullInfos)
				{
					Polygon region = FacetRegion(hi, poi);
					if(region.contours.Count == 0)
						continue;
					if(hi.positive)
					{
						foreach(HullInfo other in hullInfos)
						{
							if(other == hi || region.contours.Count == 0)
								continue;
							Polygon own = other.positive ? FacetRegion(other, poi) : FacetRegionOn(other, opposite, poi);
							// What the other hull fills, less its surface facing the same way
							// (or, for a subtraction, facing this facet)
							region = Polygon.Difference(region, Polygon.Difference(Section(other, poi), own));
							if(other.positive && other.index < hi.index)
								region = Polygon.Difference(region, own);
						}
						AddFacet(ret, region, poi, hi, poi.plane.n);
					}
					else
					{
						// The walls of the hole: inside the solid, less where the solid's own
						// surface lies, turned to face into the hole
						Polygon solid = new Polygon();
						foreach(HullInfo other in hullInfos.Where(o => o.positive))
							solid = Polygon.Union(solid, Section(other, poi));
						region = Polygon.Intersection(region, solid);
						foreach(HullInfo other in hullInfos)
						{
							if(other == hi || region.contours.Count == 0)
								continue;
							Polygon own = FacetRegion(other, poi);
							if(other.positive)
							{
								region = Polygon.Difference(region, own);
								region = Polygon.Difference(region, FacetRegionOn(other, opposite, poi));
							}
							else
							{
								region = Polygon.Difference(region, Polygon.Difference(Section(other, poi), own));
								if(other.index < hi.index)
									region = Polygon.Difference(region, own);
							}
						}
						AddFacet(ret, region, poi, hi, -poi.plane.n);
					}
				}
			}
			return ret;
		}

		void AddFacet(List<FacetInfo> facets, Polygon region, PlaneOfInterest poi, HullInfo hi, Vector3 normal)
		{
			region = Clean(region);
			if(region.contours.Count == 0)
				return;
			FacetInfo fi = new FacetInfo();
			fi.region = region;
			fi.toPlane = poi.plane.GenerateProjectionIntoPlaneSpace();
			fi.depth = -poi.plane.d;
			fi.normal = normal;
			fi.hull = hi;
			fi.plane = poi;
			fi.facet = vh.AddFacet(region, fi.toPlane, fi.depth);
			fi.facet.material = hi.hull.material ?? hullInfos[0].hull.material ?? new Mesh.Material { diffuse = System.Drawing.Color.LightGray };
			fi.facet.flipNormal = false;
			fi.facet.CalculateNormal();
			fi.facet.flipNormal = fi.facet.Normal.Dot(normal) < 0;
			fi.facet.Normal = normal;
			List<SilhouetteSegment> segs = poi.touchingSegments.Where(s => hullOf[s.parent] == hi).ToList();
			fi.facet.smoothingType = segs.All(s => s.smoothingType == FacetSmoothingType.Sharp) ? FacetSmoothingType.Sharp : FacetSmoothingType.Smooth;
			foreach(SilhouetteSegment seg in segs)
				seg.generatedFacets.Add(fi.facet);
			facets.Add(fi);
		}

		// Drops slivers and contours of fewer than three distinct points.
		Polygon Clean(Polygon p)
		{
			Polygon ret = new Polygon();
			foreach(Contour2 c in p.contours)
			{
				List<Vector2> pts = new List<Vector2>();
				foreach(Vertex2 v in c.vertices)
					if(pts.Count == 0 || pts[pts.Count - 1].Distance(v.pos) > tol)
						pts.Add(v.pos);
				while(pts.Count > 1 && pts[0].Distance(pts[pts.Count - 1]) <= tol)
					pts.RemoveAt(pts.Count - 1);
				if(pts.Count < 3)
					continue;
				double area = 0, length = 0;
				for(int i = 0; i < pts.Count; i++)
				{
					area += pts[i].CrossProduct(pts[(i + 1) % pts.Count]);
					length += pts[i].Distance(pts[(i + 1) % pts.Count]);
				}
				if(Math.Abs(area) / length < scale * 1e-5)
					continue;
				Contour2 nc = ret.CreateContour();
				nc.isHole = c.isHole;
				foreach(Vector2 v in pts)
					nc.AddVertex(v);
			}
			return ret;
		}

		// The closed stretches [t0, t1] of the line origin + t * dir inside the loops (even-odd)
		static List<double[]> LineIntervals(List<List<Vector2>> loops, Vector2 origin, Vector2 dir, double eps)
		{
			Vector2 side = dir.RotatedRight90DegreesCopy();
			List<double[]> all = new List<double[]>();
			// Points on the line count once as on one side and once as on the other, so that
			// stretches along an edge and through a vertex are kept.
			for(int rule = 0; rule < 2; rule++)
			{
				List<double> ts = new List<double>();
				foreach(List<Vector2> loop in loops)
					for(int i = 0; i < loop.Count; i++)
					{
						Vector2 p = loop[i], q = loop[(i + 1) % loop.Count];
						double sp = (p - origin).Dot(side), sq = (q - origin).Dot(side);
						if(Math.Abs(sp) < eps)
							sp = 0;
						if(Math.Abs(sq) < eps)
							sq = 0;
						bool inP = sp > 0 || (sp == 0 && rule == 0), inQ = sq > 0 || (sq == 0 && rule == 0);
						if(inP == inQ)
							continue;
						Vector2 x = sp == 0 ? p : (sq == 0 ? q : p + (q - p) * (sp / (sp - sq)));
						ts.Add((x - origin).Dot(dir));
					}
				ts.Sort();
				for(int i = 0; i + 1 < ts.Count; i += 2)
					all.Add(new double[] { ts[i], ts[i + 1] });
			}
			all.Sort((a, b) => a[0].CompareTo(b[0]));
			List<double[]> ret = new List<double[]>();
			foreach(double[] s in all)
			{
				if(ret.Count > 0 && s[0] <= ret[ret.Count - 1][1] + eps)
					ret[ret.Count - 1][1] = Math.Max(ret[ret.Count - 1][1], s[1]);
				else
					ret.Add(new double[] { s[0], s[1] });
			}
			return ret;
		}

		#endregion

		#region Remeshing

		void Remesh(List<FacetInfo> facets)
		{
			double area = 0;
			foreach(FacetInfo fi in facets)
				foreach(Contour2 c in fi.region.contours)
					area += Math.Abs(c.Area) * (c.isHole ? -1 : 1);
			h = Math.Max(Math.Sqrt(Math.Abs(area) / TargetTriangles * 4 / Math.Sqrt(3)), scale / 100);
			weldGrid = new Dictionary<long, List<Vertex>>();
			edgePoints = new Dictionary<long, List<Vertex>>();

			foreach(FacetInfo fi in facets)
			{
				Matrix4x4 toWorld = fi.toPlane.Transpose;
				foreach(Contour2 c in fi.region.contours)
				{
					List<Vertex> loop = new List<Vertex>();
					foreach(Vertex2 v in c.vertices)
					{
						Vertex w = Weld(toWorld * new Vector3(v.pos, fi.depth));
						if(loop.Count == 0 || (loop[loop.Count - 1] != w && loop[0] != w))
							loop.Add(w);
					}
					if(loop.Count < 3)
						continue;
					fi.loops.Add(loop);
					fi.holes.Add(c.isHole);
				}
				FindRims(fi);
			}

			// Every corner and rim point lying on a facet's edge becomes a point of that edge too,
			// so that neighbouring facets share their boundary points.
			List<Vertex> corners = new List<Vertex>(remeshedVh.Vertices);
			foreach(FacetInfo fi in facets)
				for(int l = 0; l < fi.loops.Count; l++)
				{
					List<Vertex> loop = fi.loops[l], split = new List<Vertex>();
					List<bool> isCorner = new List<bool>();
					for(int i = 0; i < loop.Count; i++)
					{
						Vertex a = loop[i], b = loop[(i + 1) % loop.Count];
						Vector3 ab = b.pos - a.pos;
						double len2 = ab.LengthSq();
						List<Pair<double, Vertex>> on = new List<Pair<double, Vertex>>();
						foreach(Vertex c in corners)
						{
							if(c == a || c == b)
								continue;
							double t = (c.pos - a.pos).Dot(ab) / len2;
							if(t > 0 && t < 1 && (a.pos + ab * t).Distance(c.pos) < scale * 1e-6)
								on.Add(new Pair<double, Vertex>(t, c));
						}
						on.Sort((x, y) => x.a.CompareTo(y.a));
						List<Vertex> chain = new List<Vertex>() { a };
						chain.AddRange(on.Select(x => x.b));
						chain.Add(b);
						for(int j = 0; j + 1 < chain.Count; j++)
						{
							split.Add(chain[j]);
							isCorner.Add(j == 0);
							foreach(Vertex v in EdgePoints(chain[j], chain[j + 1]))
							{
								split.Add(v);
								isCorner.Add(false);
							}
						}
					}
					fi.loops[l] = split;
					fi.corners.Add(isCorner);
				}

			foreach(FacetInfo fi in facets)
				MeshFacet(fi);
			foreach(Vertex v in remeshedVh.Vertices)
				if(v.isRim && v.smoothingType != VertexSmoothingType.Sharp)
					v.smoothingType = VertexSmoothingType.Rim;
		}

		Vertex Weld(Vector3 p)
		{
			double cell = scale * 1e-4, weld = scale * 1e-6;
			long x = (long)Math.Floor(p.X / cell), y = (long)Math.Floor(p.Y / cell), z = (long)Math.Floor(p.Z / cell);
			List<Vertex> list;
			for(long dx = -1; dx <= 1; dx++)
				for(long dy = -1; dy <= 1; dy++)
					for(long dz = -1; dz <= 1; dz++)
						if(weldGrid.TryGetValue(CellKey(x + dx, y + dy, z + dz), out list))
							foreach(Vertex v in list)
								if(v.pos.DistanceSq(p) < weld * weld)
									return v;
			Vertex ret = NewVertex(p);
			long key = CellKey(x, y, z);
			if(!weldGrid.TryGetValue(key, out list))
				weldGrid[key] = list = new List<Vertex>();
			list.Add(ret);
			return ret;
		}

		static long CellKey(long x, long y, long z)
		{
			return (x * 73856093) ^ (y * 19349663) ^ (z * 83492791);
		}

		Vertex NewVertex(Vector3 p)
		{
			Vertex v = new Vertex();
			v.pos = p;
			v.parent = remeshedVh;
			v.touchInt = remeshedVh.Vertices.Count;
			v.smoothingType = VertexSmoothingType.Smooth;
			remeshedVh.AddVertex(v);
			return v;
		}

		// The points between a and b at most h apart, the same for both facets along the edge
		List<Vertex> EdgePoints(Vertex a, Vertex b)
		{
			bool reversed = a.touchInt > b.touchInt;
			if(reversed)
				Tools.Swap(ref a, ref b);
			long key = ((long)a.touchInt << 32) | (uint)b.touchInt;
			List<Vertex> ret;
			if(!edgePoints.TryGetValue(key, out ret))
			{
				ret = new List<Vertex>();
				int k = Math.Max(1, (int)Math.Ceiling(a.pos.Distance(b.pos) / h - 1e-6));
				for(int i = 1; i < k; i++)
					ret.Add(NewVertex(a.pos + (b.pos - a.pos) * ((double)i / k)));
				edgePoints[key] = ret;
			}
			if(!reversed)
				return ret;
			List<Vertex> r = new List<Vertex>(ret);
			r.Reverse();
			return r;
		}

		// The rim of a segment is where its lines of sight touch the surface: the middle of each
		// line's stretch across the facet. Points on the facet's edge become rim vertices at once.
		void FindRims(FacetInfo fi)
		{
			List<List<Vector2>> loops = fi.region.contours.Select(c => c.vertices.Select(v => v.pos).ToList()).ToList();
			Matrix4x4 toWorld = fi.toPlane.Transpose;
			foreach(SilhouetteSegment seg in fi.plane.touchingSegments)
			{
				if(hullOf[seg.parent] != fi.hull || synthetic.Contains(seg.parent))
					continue;
				Vector2 a = (fi.toPlane * seg.a3D).Vector2, b = (fi.toPlane * seg.b3D).Vector2;
				Vector2 d = (fi.toPlane.RotationPart * seg.parent.ViewingDirection).Vector2.NormalizedCopy();
				int k = Math.Max(1, (int)Math.Ceiling(a.Distance(b) / h));
				for(int i = 0; i <= k; i++)
				{
					Vector2 q = a + (b - a) * ((double)i / k);
					List<double[]> stretches = LineIntervals(loops, q, d, tol);
					if(stretches.Count == 0)
						continue;
					double mid = (stretches[0][0] + stretches[stretches.Count - 1][1]) / 2;
					if(!stretches.Any(s => mid >= s[0] - tol && mid <= s[1] + tol))
						continue;
					Vector2 p = q + d * mid;
					if(DistanceToLoops(loops, p) < scale * 1e-6)
						Weld(toWorld * new Vector3(p, fi.depth)).isRim = true;
					else
						fi.rims.Add(p);
				}
			}
		}

		static double DistanceToLoops(List<List<Vector2>> loops, Vector2 p)
		{
			double ret = double.MaxValue;
			foreach(List<Vector2> loop in loops)
				for(int i = 0; i < loop.Count; i++)
					ret = Math.Min(ret, GeometryFuncs.LineSegPointDistance(loop[i], loop[(i + 1) % loop.Count], p));
			return ret;
		}

		static bool Inside(List<List<Vector2>> loops, Vector2 p)
		{
			bool inside = false;
			foreach(List<Vector2> loop in loops)
				for(int i = 0, j = loop.Count - 1; i < loop.Count; j = i++)
					if((loop[i].Y > p.Y) != (loop[j].Y > p.Y) && p.X < loop[j].X + (loop[i].X - loop[j].X) * (p.Y - loop[j].Y) / (loop[i].Y - loop[j].Y))
						inside = !inside;
			return inside;
		}

		// Triangulates a facet: its corners first, then the points along its edges, its rim
		// points and a grid of points h apart inside, keeping the triangles Delaunay.
		void MeshFacet(FacetInfo fi)
		{
			Mesh2 mesh = new Mesh2(scale * 1e-9);
			List<Vertex> ofPoint = new List<Vertex>();
			Dictionary<Vertex, int> pointOf = new Dictionary<Vertex, int>();
			Polygon outline = new Polygon();
			List<List<Vector2>> loops2 = new List<List<Vector2>>();
			for(int l = 0; l < fi.loops.Count; l++)
			{
				Contour2 c = outline.CreateContour();
				List<Vector2> loop2 = new List<Vector2>();
				for(int i = 0; i < fi.loops[l].Count; i++)
				{
					Vertex v = fi.loops[l][i];
					Vector2 p = (fi.toPlane * v.pos).Vector2;
					loop2.Add(p);
					if(fi.corners[l][i])
						c.AddVertex(p);
					if(!pointOf.ContainsKey(v))
					{
						pointOf[v] = mesh.AddPoint(p);
						ofPoint.Add(v);
					}
				}
				loops2.Add(loop2);
			}
			foreach(Polygon tri in outline.TriangulateGPC(false))
			{
				int[] t = new int[3];
				for(int i = 0; i < 3; i++)
				{
					Vector2 p = tri.vertices[i].pos;
					t[i] = mesh.Nearest(p);
					if(mesh.points[t[i]].Distance(p) > scale * 1e-6)
						t[i] = mesh.AddPoint(p);
				}
				mesh.AddTriangle(t[0], t[1], t[2]);
			}
			mesh.LegalizeAll();

			// the points along the edges, each splitting the boundary edge it lies on
			for(int l = 0; l < fi.loops.Count; l++)
			{
				List<Vertex> loop = fi.loops[l];
				List<int> cornerAt = Enumerable.Range(0, loop.Count).Where(i => fi.corners[l][i]).ToList();
				for(int k = 0; k < cornerAt.Count; k++)
				{
					int from = pointOf[loop[cornerAt[k]]], to = pointOf[loop[cornerAt[(k + 1) % cornerAt.Count]]];
					int end = k + 1 < cornerAt.Count ? cornerAt[k + 1] : cornerAt[0] + loop.Count;
					for(int j = cornerAt[k] + 1; j < end; j++)
					{
						int p = pointOf[loop[j % loop.Count]];
						if(mesh.SplitEdge(from, to, p))
							from = p;
					}
				}
			}

			HashSet<int> rimPoints = new HashSet<int>();
			foreach(Vector2 p in fi.rims)
			{
				int i = mesh.Insert(p);
				if(i >= 0)
					rimPoints.Add(i);
			}
			double rowHeight = h * Math.Sqrt(3) / 2;
			BoundingBox2 bb = new Polygon(loops2.SelectMany(l => l)).BoundingBox;
			for(int row = 0; bb.min.Y + (row + 0.5) * rowHeight < bb.max.Y; row++)
				for(int col = 0; bb.min.X + (col + 0.5 * (row % 2)) * h < bb.max.X; col++)
				{
					Vector2 p = new Vector2(bb.min.X + (col + 0.5 * (row % 2)) * h, bb.min.Y + (row + 0.5) * rowHeight);
					if(!Inside(loops2, p) || DistanceToLoops(loops2, p) < 0.6 * h || fi.rims.Any(r => r.Distance(p) < 0.6 * h))
						continue;
					mesh.Insert(p);
				}

			Matrix4x4 toWorld = fi.toPlane.Transpose;
			for(int i = ofPoint.Count; i < mesh.points.Count; i++)
				ofPoint.Add(NewVertex(toWorld * new Vector3(mesh.points[i], fi.depth)));
			foreach(int i in rimPoints)
				ofPoint[i].isRim = true;

			Facet f = new Facet();
			f.parent = remeshedVh;
			f.material = fi.facet.material;
			f.smoothingType = fi.facet.smoothingType;
			f.Normal = fi.normal;
			for(int l = 0; l < fi.loops.Count; l++)
			{
				Contour3 c = f.CreateContour();
				c.isHole = fi.holes[l];
				foreach(Vertex v in fi.loops[l])
					c.AddVertex(v);
				for(int i = 0; i < fi.loops[l].Count; i++)
				{
					Edge e = remeshedVh.FindOrGenerateEdge(fi.loops[l][i], fi.loops[l][(i + 1) % fi.loops[l].Count]);
					f.Edges.Add(e);
					c.Edges.Add(e);
					e.parentFacets.Add(f);
					e.refCount++;
				}
			}
			bool sharp = f.smoothingType == FacetSmoothingType.Sharp;
			foreach(int[] t in mesh.triangles)
			{
				Facet tri = new Facet();
				tri.parent = remeshedVh;
				tri.material = f.material;
				tri.smoothingType = f.smoothingType;
				Contour3 c = tri.CreateContour();
				foreach(int i in t)
					c.AddVertex(ofPoint[i]);
				tri.CalculateNormalTri();
				if(tri.Normal.Dot(fi.normal) < 0)
				{
					c.Vertices.Reverse();
					tri.Vertices.Reverse();
					tri.CalculateNormalTri();
				}
				f.tesselatedTriangles.Add(tri);
				foreach(int i in t)
				{
					foreach(int j in t)
						if(j != i)
							Connect(ofPoint[i], ofPoint[j]);
					if(sharp)
					{
						ofPoint[i].smoothingType = VertexSmoothingType.Sharp;
						ofPoint[i].parentSharpFacet = f;
					}
				}
			}
			remeshedVh.Facets.Add(f);
		}

		// connectedVerticesX (Y, Z) are the neighbours not straight along X (Y, Z): those that
		// tell where the surface goes across that axis.
		static void Connect(Vertex v, Vertex w)
		{
			v.connectedVertices.AddUnique(w);
			Vector3 d = (w.pos - v.pos).NormalizedCopy();
			if(Math.Abs(d.X) < 0.99)
				v.connectedVerticesX.AddUnique(w);
			if(Math.Abs(d.Y) < 0.99)
				v.connectedVerticesY.AddUnique(w);
			if(Math.Abs(d.Z) < 0.99)
				v.connectedVerticesZ.AddUnique(w);
		}

		// A triangulation in a facet's plane, its triangles anticlockwise and kept Delaunay by
		// flips; an edge with a triangle on one side only is the facet's edge and never flips.
		class Mesh2
		{
			public List<Vector2> points = new List<Vector2>();
			public List<int[]> triangles = new List<int[]>();
			Dictionary<long, int> ofEdge = new Dictionary<long, int>();
			double eps;

			public Mesh2(double eps)
			{
				this.eps = eps;
			}

			static long Key(int a, int b)
			{
				return ((long)a << 32) | (uint)b;
			}

			public int AddPoint(Vector2 p)
			{
				points.Add(p);
				return points.Count - 1;
			}

			public int Nearest(Vector2 p)
			{
				int ret = 0;
				for(int i = 1; i < points.Count; i++)
					if(points[i].DistanceSq(p) < points[ret].DistanceSq(p))
						ret = i;
				return ret;
			}

			static double Orient(Vector2 a, Vector2 b, Vector2 c)
			{
				return (b - a).CrossProduct(c - a);
			}

			public void AddTriangle(int a, int b, int c)
			{
				if(a == b || b == c || c == a)
					return;
				double o = Orient(points[a], points[b], points[c]);
				if(Math.Abs(o) <= eps * (points[b] - points[a]).Length())
					return;
				if(o < 0)
					Tools.Swap(ref b, ref c);
				triangles.Add(null);
				Set(triangles.Count - 1, a, b, c);
			}

			void Set(int t, int a, int b, int c)
			{
				int[] old = triangles[t];
				int at;
				if(old != null)
					for(int i = 0; i < 3; i++)
						if(ofEdge.TryGetValue(Key(old[i], old[(i + 1) % 3]), out at) && at == t)
							ofEdge.Remove(Key(old[i], old[(i + 1) % 3]));
				triangles[t] = new int[] { a, b, c };
				ofEdge[Key(a, b)] = t;
				ofEdge[Key(b, c)] = t;
				ofEdge[Key(c, a)] = t;
			}

			int Add(int a, int b, int c)
			{
				triangles.Add(null);
				Set(triangles.Count - 1, a, b, c);
				return triangles.Count - 1;
			}

			static int Third(int[] t, int a, int b)
			{
				return t.First(i => i != a && i != b);
			}

			bool InCircle(Vector2 a, Vector2 b, Vector2 c, Vector2 d)
			{
				double adx = a.X - d.X, ady = a.Y - d.Y, bdx = b.X - d.X, bdy = b.Y - d.Y, cdx = c.X - d.X, cdy = c.Y - d.Y;
				double ad = adx * adx + ady * ady, bd = bdx * bdx + bdy * bdy, cd = cdx * cdx + cdy * cdy;
				double det = ad * (bdx * cdy - cdx * bdy) + bd * (cdx * ady - adx * cdy) + cd * (adx * bdy - bdx * ady);
				double size = Math.Max(ad, Math.Max(bd, cd));
				return det > 1e-10 * size * size;
			}

			// Flips the edge a-b if the point across it lies in the circle through its triangle.
			bool Flip(int a, int b)
			{
				int t, u;
				if(!ofEdge.TryGetValue(Key(a, b), out t) || !ofEdge.TryGetValue(Key(b, a), out u))
					return false;
				int c = Third(triangles[t], a, b), d = Third(triangles[u], b, a);
				if(!InCircle(points[a], points[b], points[c], points[d]))
					return false;
				if(Orient(points[a], points[d], points[c]) <= 0 || Orient(points[d], points[b], points[c]) <= 0)
					return false;
				Set(t, a, d, c);
				Set(u, d, b, c);
				return true;
			}

			// After a point went in: the edge a-b faces it; flipping brings two new edges to check.
			void Legalize(int a, int b, int depth)
			{
				int u;
				if(depth > 200 || !ofEdge.TryGetValue(Key(b, a), out u))
					return;
				int d = Third(triangles[u], b, a);
				if(Flip(a, b))
				{
					Legalize(a, d, depth + 1);
					Legalize(d, b, depth + 1);
				}
			}

			public void LegalizeAll()
			{
				for(int pass = 0; pass < 100; pass++)
				{
					bool flipped = false;
					for(int t = 0; t < triangles.Count; t++)
						for(int i = 0; i < 3; i++)
						{
							int a = triangles[t][i], b = triangles[t][(i + 1) % 3];
							if(a < b && Flip(a, b))
								flipped = true;
						}
					if(!flipped)
						break;
				}
			}

			// Puts point n, lying on the edge between a and b, into the triangles on either side.
			public bool SplitEdge(int a, int b, int n)
			{
				int t, u;
				bool ab = ofEdge.TryGetValue(Key(a, b), out t), ba = ofEdge.TryGetValue(Key(b, a), out u);
				if(!ab && !ba)
					return false;
				if(!ab)
				{
					Tools.Swap(ref a, ref b);
					t = u;
					ab = true;
					ba = false;
				}
				int c = Third(triangles[t], a, b);
				Set(t, a, n, c);
				Add(n, b, c);
				if(ba)
				{
					int d = Third(triangles[u], b, a);
					Set(u, b, n, d);
					Add(n, a, d);
					Legalize(d, b, 0);
					Legalize(a, d, 0);
				}
				Legalize(c, a, 0);
				Legalize(b, c, 0);
				return true;
			}

			// Puts a point inside the triangulation in; returns its index, or that of a point
			// already there, or -1 if it lies outside or on the outer edge.
			public int Insert(Vector2 p)
			{
				for(int i = 0; i < points.Count; i++)
					if(points[i].Distance(p) < eps * 1000)
						return i;
				for(int t = 0; t < triangles.Count; t++)
				{
					int[] tri = triangles[t];
					double[] dist = new double[3];
					for(int i = 0; i < 3; i++)
					{
						Vector2 a = points[tri[i]], b = points[tri[(i + 1) % 3]];
						dist[i] = Orient(a, b, p) / a.Distance(b);
					}
					if(dist.Min() < -eps)
						continue;
					for(int i = 0; i < 3; i++)
						if(dist[i] <= eps)
						{
							int a = tri[i], b = tri[(i + 1) % 3];
							if(!ofEdge.ContainsKey(Key(b, a)))
								return -1;
							int m = AddPoint(p);
							SplitEdge(a, b, m);
							return m;
						}
					int n = AddPoint(p);
					int x = tri[0], y = tri[1], z = tri[2];
					Set(t, x, y, n);
					Add(y, z, n);
					Add(z, x, n);
					Legalize(x, y, 0);
					Legalize(y, z, 0);
					Legalize(z, x, 0);
					return n;
				}
				return -1;
			}
		}

		#endregion

		#region Smoothing

		static void CalculateVertexNormals(Polyhedron p)
		{
			foreach(Vertex v in p.Vertices)
				v.Normal = Vector3.ZERO;
			foreach(Facet f in p.Facets)
				foreach(Facet t in f.tesselatedTriangles)
				{
					List<Vertex> c = t.contours[0].Vertices;
					Vector3 n = (c[2].pos - c[0].pos).CrossProduct(c[1].pos - c[0].pos);
					foreach(Vertex v in c)
						v.Normal += n;
				}
			foreach(Vertex v in p.Vertices)
				if(v.Normal.LengthSq() > 0)
					v.Normal.Normalize();
		}

		public double LaplacianSmooth(PartSmoothingType type, int steps)
		{
			if(smoothedVh == null || type == PartSmoothingType.noSmoothing)
				return 0;
			if(smoothedVh != smoothingOf)
				PrepareSmoothing();
			List<Vertex> vs = smoothedVh.Vertices;
			Vector3[] start = vs.Select(v => v.pos).ToArray();
			for(int s = 0; s < steps; s++)
			{
				if(type == PartSmoothingType.fixedNumberOfSmoothingSteps && stepsTaken >= FixedSmoothingSteps)
					break;
				SmoothingStep(type);
				stepsTaken++;
			}
			CalculateVertexNormals(smoothedVh);
			smoothedVh.useVertexNormals = true;
			double moved = 0;
			for(int i = 0; i < vs.Count; i++)
				moved = Math.Max(moved, vs[i].pos.Distance(start[i]));
			return moved;
		}

		void PrepareSmoothing()
		{
			smoothingOf = smoothedVh;
			stepsTaken = 0;
			List<Vertex> vs = smoothedVh.Vertices;
			for(int i = 0; i < vs.Count; i++)
				vs[i].touchInt = i;
			tris = smoothedVh.Facets.SelectMany(f => f.tesselatedTriangles)
				.Where(t => t.contours.Count > 0 && t.contours[0].Vertices.Count == 3)
				.Select(t => t.contours[0].Vertices.Select(v => v.touchInt).ToArray()).ToArray();
			neighbours = vs.Select(v => v.connectedVertices.Select(w => w.touchInt).ToArray()).ToArray();
			free = vs.Select(v => !v.isRim && v.smoothingType != VertexSmoothingType.Sharp && v.connectedVertices.Count > 0).ToArray();
		}

		// One step: each free vertex goes half way to where the average of its neighbours,
		// raised along its normal by a curvature smoothed over the surface, would put it (so that
		// the surface rounds out rather than shrinks). The axis types move a vertex along their
		// axis only, by as much of that move across the surface as the axis can give.
		void SmoothingStep(PartSmoothingType type)
		{
			int which = type == PartSmoothingType.smoothAlongXAxis ? 1 : type == PartSmoothingType.smoothAlongYAxis ? 2 : type == PartSmoothingType.smoothAlongZAxis ? 3 : 0;
			Vector3 axis = which == 1 ? Vector3.UNIT_X : which == 2 ? Vector3.UNIT_Y : Vector3.UNIT_Z;
			int[][] nb = neighbours;
			List<Vertex> vs = smoothedVh.Vertices;
			int n = vs.Count;
			Vector3[] pos = vs.Select(v => v.pos).ToArray();
			Vector3[] normal = new Vector3[n];
			foreach(int[] t in tris)
			{
				Vector3 tn = (pos[t[2]] - pos[t[0]]).CrossProduct(pos[t[1]] - pos[t[0]]);
				foreach(int i in t)
					normal[i] += tn;
			}
			Vector3[] average = new Vector3[n];
			double[] edge2 = new double[n], target = new double[n], next = new double[n];
			for(int i = 0; i < n; i++)
			{
				if(normal[i].LengthSq() > 0)
					normal[i].Normalize();
				if(nb[i].Length == 0)
					continue;
				double length = 0;
				foreach(int j in nb[i])
				{
					average[i] += pos[j];
					length += pos[i].Distance(pos[j]);
				}
				average[i] /= nb[i].Length;
				length /= nb[i].Length;
				edge2[i] = length * length;
				target[i] = edge2[i] > 0 ? (pos[i] - average[i]).Dot(normal[i]) / edge2[i] : 0;
			}
			for(int round = 0; round < CurvatureDiffusionRounds; round++)
			{
				for(int i = 0; i < n; i++)
				{
					next[i] = target[i];
					if(!free[i] || nb[i].Length == 0)
						continue;
					foreach(int j in nb[i])
						next[i] += target[j];
					next[i] /= nb[i].Length + 1;
				}
				double[] swap = target;
				target = next;
				next = swap;
			}
			Matrix4x4 back = movedBy.Inverse;
			for(int i = 0; i < n; i++)
			{
				if(!free[i] || nb[i].Length == 0)
					continue;
				Vector3 move = (average[i] + normal[i] * (target[i] * edge2[i]) - pos[i]) * 0.5;
				if(which != 0)
					move = axis * (move.Dot(normal[i]) * normal[i].Dot(axis));
				vs[i].pos = Clamp(pos[i] + move, back);
			}
		}

		// Keeps a point inside the silhouettes the hull was drawn with.
		Vector3 Clamp(Vector3 p, Matrix4x4 back)
		{
			if(clampSilhouettes.Count == 0)
				return p;
			Vector3 q = back * p;
			bool moved = false;
			foreach(Pair<Matrix4x4, List<Vector2>> sil in clampSilhouettes)
			{
				Vector3 s = sil.a.Transpose * q;
				List<List<Vector2>> loops = new List<List<Vector2>>() { sil.b };
				if(Inside(loops, s.Vector2))
					continue;
				Vector2 best = s.Vector2;
				double bestDistance = double.MaxValue, distance;
				for(int i = 0; i < sil.b.Count; i++)
				{
					Vector2 c = GeometryFuncs.NearestPointOnLineSegment(sil.b[i], sil.b[(i + 1) % sil.b.Count], s.Vector2, out distance);
					if(distance < bestDistance)
					{
						bestDistance = distance;
						best = c;
					}
				}
				q = sil.a * new Vector3(best, s.Z);
				moved = true;
			}
			return moved ? movedBy * q : p;
		}

		#endregion

		public void ApplyTransformation(Matrix4x4 m)
		{
			Matrix4x4 r = m.RotationPart;
			foreach(Polyhedron p in new Polyhedron[] { vh, remeshedVh, smoothedVh })
			{
				if(p == null)
					continue;
				p.ApplyTransformation(m);
				foreach(Vertex v in p.Vertices)
					v.Normal = Turned(r, v.Normal);
				foreach(Facet f in p.Facets)
				{
					f.Normal = Turned(r, f.Normal);
					foreach(Facet t in f.tesselatedTriangles)
						if(t != f)
							t.Normal = Turned(r, t.Normal);
				}
			}
			movedBy = m * movedBy;
		}

		static Vector3 Turned(Matrix4x4 r, Vector3 n)
		{
			Vector3 t = r * n;
			return t.LengthSq() > 0 ? t.NormalizedCopy() : t;
		}
	}
}
