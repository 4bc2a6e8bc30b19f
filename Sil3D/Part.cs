/*
 * Holds a part's silhouettes, each a spline with a projection matrix, and builds its 3D mesh in
 * part3D. ReceiveSilhouette keeps one silhouette per projection by replacing near-identical ones.
 * GenerateVisualHull builds only on root parts: a non-root part clears its own mesh and forwards
 * to the part whose ID equals its targetId. That root converts its silhouettes to GenSilhouettes,
 * adds re-projected silhouettes of matching child part instances as union or subtraction hulls,
 * and builds the mesh. Update then runs one LaplacianSmooth call per invocation until the reported
 * change drops below a size-relative cutoff; SmoothingType changes and GenerateVisualHull restart
 * that process.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelsaTor;
using static MelsaTor.Mesh;
using Tao.OpenGl;
using System.Xml.Serialization;
using System.Drawing;

namespace Sil3D {
	public class Part {
		public enum Type {
			Root, Union, Subtraction
		}

		public int ID = -1;
		/// <summary>
		/// ID of the root part this part is merged into; GenerateVisualHull finds the root by
		/// matching it against each part's ID.
		/// </summary>
		public int targetId = -1;
		public Type type; // Only relevant if it has a parent in the Part Hierarchy list

		public List<Silhouette> silhouettes = new List<Silhouette>();
		private PartSmoothingType smoothingType;

		[XmlIgnore]
		public Material Material = new Material();

		public Part3D part3D = new Part3D();

		// Stores the easing variables
		public int Beveling;

		/// <summary>
		/// Starting at MaxValue makes the first check in Update pass, so a new or reset hull is
		/// always smoothed at least once.
		/// </summary>
		private double changeSinceLastSmooth = double.MaxValue;
        private int numTimesCurrentHullSmoothed;
        /// <summary>
        /// Relative cutoff: Update multiplies it by the longest bounding box side, e.g. 0.0001 ×
        /// 200 = 0.02.
        /// </summary>
        public double SmoothingChangeCutoff = 0.0001;

		// Used for mirroring
		public static Matrix4x4[] transformations = new Matrix4x4[] {
			Matrix4x4.IDENTITY,
			Matrix4x4.SIDE_VIEW,
			Matrix4x4.TOP_VIEW
		};
		
		public Part() {
			Material.diffuse = Color.LightGray;
		}

		/// <summary>
		/// The clone keeps the same ID and targetId, copies each spline through Spline's copy
		/// constructor and feeds it through ReceiveSilhouette. It starts with a fresh Part3D, and
		/// the smoothing type is written to the field, so ResetSmoothing is not called.
		/// </summary>
		public Part GenerateClone() {
			Part part = new Part();
			part.type = type;
			part.targetId = targetId;
			part.ID = ID;
			foreach(Silhouette s in silhouettes) {
				Silhouette sil = new Silhouette();
				sil.spline = new Spline(s.spline);
				sil.part = part;
				sil.projection = s.projection;
				part.ReceiveSilhouette(sil);
			}
			part.smoothingType = SmoothingType;
			part.Material = new Material(Material);
			return part;
		}

		// Generates silhouettes for export
		public List<GenSilhouette> GenerateSilhouettes() {
			// Generate the silhouettes differently if we basically have cylinders and teapots
			List<GenSilhouette> output = new List<GenSilhouette>();

			// Generate individual silhouettes
			bool simpleCylinder = silhouettes.Count == 1;
			simpleCylinder = false;
			if(!simpleCylinder) {
				foreach(Silhouette sil in silhouettes) {
					Spline s = sil.spline;

					GenSilhouette gsil = new GenSilhouette();
					gsil.projection = sil.projection;
					// Each smoothed edge attached to a handle becomes one segment; the part-level
					// SmoothingType decides all segments: noSmoothing gives Sharp, any other value
					// gives Smooth.
					for(int i = 0; i < s.handles.Count; i++) {
						Spline.Handle handle = s.handles[i];
						Spline.Handle nextHandle = s.handles[(i + 1) % s.handles.Count];
						// Bulge where we need to
						foreach(Edge2 e in handle.associatedSmoothedEdges) {
							SilhouetteSegment ss = new SilhouetteSegment();
							ss.a = e.a.pos;
							ss.b = e.b.pos;
							if(SmoothingType == PartSmoothingType.noSmoothing) {
								ss.smoothingType = FacetSmoothingType.Sharp;
							} else {
								ss.smoothingType = FacetSmoothingType.Smooth;
							}

							ss.parent = gsil;
							gsil.segments.Add(ss);
						}
					}

					// Output silhouettes are made clockwise, the same rule applied to the
					// re-projected child silhouettes in GenerateVisualHull.
					if(!gsil.Clockwise) {
						gsil.Reverse();
					}

					output.Add(gsil);
				}
			} else {
				// Otherwise generate rotations of a convex hull
				Silhouette sil = silhouettes[0];
				Spline s = sil.spline;

				if(s.SmoothPolygon == null) return new List<GenSilhouette>();
				Polygon poly = s.SmoothPolygon;
				Polygon reflect = new Polygon(poly);
				double originx = poly.BoundingBox.min.X;
				foreach(var v in reflect.vertices) {
					v.pos.X = originx - (v.pos.X - originx);
				}
				Polygon cent = Polygon.Union(poly, reflect);
				cent.GenerateEdges();

				int num = 10;
				for(int i = 0; i < num; i++) {
					double frac = (double)i / (double)num;
					double rotation = frac * 2 * Math.PI / 2;
					Matrix4x4 projMat = Matrix4x4.RotationMatrixY(rotation);
					Polygon rotatedPolygon = new Polygon(cent);
					double movex = Math.Cos(rotation);
					rotatedPolygon.ApplyTransformation(Matrix4x4.TranslationMatrix(new Vector3((-1 + movex) * originx, 0, 0)));

					GenSilhouette gsil = new GenSilhouette();
					gsil.projection = projMat;

					foreach(var e in rotatedPolygon.edges) {
						SilhouetteSegment ss = new SilhouetteSegment();
						ss.a = e.a.pos;
						ss.b = e.b.pos;
						ss.smoothingType = FacetSmoothingType.Sharp;

						ss.parent = gsil;
						gsil.segments.Add(ss);
					}

					output.Add(gsil);
				}
			}

			return output;
		}

		/// <summary>
		/// True when every handle of every silhouette that has a spline is Sharp; a part with no
		/// silhouettes is also all sharp.
		/// </summary>
		public bool AllSharp {
			get {
				foreach(Silhouette s in silhouettes) {
					if(s.spline != null) {
						if(s.spline.handles.Any(h => h.segmentToNextHandleSurfaceType != FacetSmoothingType.Sharp)) {
							return false;
						}
					}
				}
				return true;
			}
		}

		public void NotifySilhouetteUpdate(Spline sil) {
            
		}

		public bool Selected {
			get {
				return Program.window.SelectedParts.Contains(this);
			}
		}

		public BoundingBox3 FindBoundingBox() {
			return FindBoundingBox(Vector3.ZERO);
		}

		/// <summary>
		/// Starts from a ±100000 box and clips it with four halfspaces per silhouette, built from
		/// its smooth polygon's 2D bounds mapped through the projection. A silhouette is skipped
		/// when its normalized view axis has a dot product with ignoreView above 0.999; with
		/// Vector3.ZERO that dot product is 0, so none are skipped. The depth axis of a silhouette
		/// is never clipped by it, so a one-silhouette part keeps a 200000-long side along that
		/// axis.
		/// </summary>
		public BoundingBox3 FindBoundingBox(Vector3 ignoreView) {
			BoundingBox3 bBox = new BoundingBox3();
			bBox.min = new Vector3(-100000, -100000, -100000);
			bBox.max = new Vector3(100000, 100000, 100000);

			foreach(Silhouette sil in silhouettes) {
				Vector3 sz=sil.projection * Vector3.UNIT_Z;

				if(sz.NormalizedCopy().Dot(ignoreView) > 0.999) continue;

				if(sil.spline.SmoothPolygon == null) continue;
				var bb = sil.spline.SmoothPolygon.BoundingBox;

				// The four halfspaces, in order, are the bottom edge facing +Y, the top edge
				// facing -Y, the left edge facing +X and the right edge facing -X, each applied to
				// both box corners.
				Halfspace hs = Halfspace.FromPointAndOrientedNormal(sil.projection*new Vector3(bb.min,0), sil.projection*new Vector3(0,1,0));
				bBox.min = hs.ProjectPointIntoHalfspace(bBox.min);
				bBox.max = hs.ProjectPointIntoHalfspace(bBox.max);
				hs = Halfspace.FromPointAndOrientedNormal(sil.projection*new Vector3(bb.max,0), sil.projection*new Vector3(0,-1,0));
				bBox.min = hs.ProjectPointIntoHalfspace(bBox.min);
				bBox.max = hs.ProjectPointIntoHalfspace(bBox.max);
				hs = Halfspace.FromPointAndOrientedNormal(sil.projection*new Vector3(bb.min,0), sil.projection*new Vector3(1,0,0));
				bBox.min = hs.ProjectPointIntoHalfspace(bBox.min);
				bBox.max = hs.ProjectPointIntoHalfspace(bBox.max);
				hs = Halfspace.FromPointAndOrientedNormal(sil.projection*new Vector3(bb.max,0), sil.projection*new Vector3(-1,0,0));
				bBox.min = hs.ProjectPointIntoHalfspace(bBox.min);
				bBox.max = hs.ProjectPointIntoHalfspace(bBox.max);
			}

			return bBox;
		}
		
		public BoundingBox3 FindAveragedBoundingBox() {
		return FindBoundingBox();
		}

		public void MakeAllSharp() {
			// The list is copied because ReceiveSilhouette removes each silhouette, whose
			// projection matches itself, and adds it back, which would break enumeration of the
			// live list.
			List<Silhouette> l = new List<Silhouette>(silhouettes);
			foreach(Silhouette ss in l) {
				foreach(Spline.Handle h in ss.spline.handles) {
					h.segmentToNextHandleSurfaceType = FacetSmoothingType.Sharp;
				}
				ReceiveSilhouette(ss);
			}
			Program.window.InvalidateAll();
		}
		
		public void MakeAllSmooth() {
			List<Silhouette> l = new List<Silhouette>(silhouettes);
			foreach(Silhouette ss in l) {
				foreach(Spline.Handle h in ss.spline.handles) {
					h.segmentToNextHandleSurfaceType = FacetSmoothingType.Smooth;
				}
				ReceiveSilhouette(ss);
			}
			Program.window.InvalidateAll();
		}

		// Recieves a new silhouette and merges it into the part
		public void ReceiveSilhouette(Silhouette sil) {
			// Remove any that are parallel to it
			silhouettes.RemoveAll(s => (s.projection - sil.projection).AbsSum() < 0.01);

			sil.part = this;

			// If the silhouette is empty - remove this part and return.
			if(sil.spline == null) {
				// A null spline acts as a delete: the matching view is removed, and the whole part
				// is removed from the window once it has no silhouettes left.
				if(silhouettes.Count == 0) {
					Program.window.RemovePart(this);
				}
				return;
			}

			silhouettes.Add(sil);
		}

		public PartSmoothingType SmoothingType {
			get {
				return smoothingType;
			}
			set {
				// Smoothing restarts only on an actual change of value.
				if(smoothingType != value) {
					smoothingType = value;
					ResetSmoothing();
				}
			}
		}

		public void ResetSmoothing() {
			// The smoothed mesh restarts as a copy of the remeshed hull when one exists, otherwise
			// as an empty polyhedron.
			part3D.smoothedVh = new Polyhedron();

			if(part3D.remeshedVh != null) {
				part3D.smoothedVh.ClonePolyhedron(part3D.remeshedVh);
			}

			numTimesCurrentHullSmoothed = 0;
			changeSinceLastSmooth = double.MaxValue;
		}

		public void GenerateVisualHull() {
			// If we are not a root - defer to our root.
			if(type != Type.Root) {
                // A non-root part's own mesh is emptied; if no part has the target ID, nothing is
                // rebuilt.
                part3D = new Part3D(); // the root's model holds this part
                Part rootPart = Program.window.AllParts.FirstOrDefault(p => p.ID == targetId);

                if(rootPart != null) rootPart.GenerateVisualHull();
                return;
			}

			// Generate visual hull for the root solid
            part3D = new Part3D();

            List<GenSilhouette> genSil = GenerateSilhouettes();
            VisualHull vh = new VisualHull(genSil);
            vh.material = Material;
            // The root's own hull is always typed Union; child hulls below take their part's type.
            vh.type = Type.Union;

            List<VisualHull> visualHulls = new List<VisualHull>();
            visualHulls.Add(vh);

            List<ComponentInstance> componentInstances = Program.window.worldInstance.GenerateComponentInstances();
            ComponentInstance root = componentInstances.FirstOrDefault(c => c.Component.parts.Contains(this));

            // With no component instance containing this part, part3D stays empty.
            if(root == null) return;
               
			// Generate transformed silhouettes for global csg
			List<PartInstance> parts = Program.window.worldInstance.GeneratePartInstances();
			List<PartInstance> ourParts = new List<PartInstance>();
			foreach (PartInstance p in parts)
			{
				// Children are part instances that target this ID, are not roots themselves, and
				// whose component instance has the root instance as an ancestor.
				if (p.part.targetId == ID && p.part.type != Type.Root && p.componentInstance.HasAncestor(root))
				{
					ourParts.Add(p);
				}
			}

			// For every part instance that is in our component as a child and we have as target
			foreach (PartInstance part in ourParts) {
				List<GenSilhouette> gsils = part.part.GenerateSilhouettes();
				List<GenSilhouette> newGsils = new List<GenSilhouette>();
				foreach (GenSilhouette gsil in gsils) {
					// Calculate the relative coordinate system of the part instance in the root coordinate system,
					// determine the plane of the silhouette in the component coordinate system, and create a new GenSilhouette with this projection

					Plane silPlane = Plane.FromPointAndNormal(gsil.Positions3D[0], gsil.projection * Vector3.UNIT_Z);
					// Maps the child instance's coordinates into the root component instance's
					// coordinate system.
					Matrix4x4 rel = root.transformation.Inverse * part.Transformation;

					Plane relPlane = Plane.FromPointAndNormal(rel * silPlane.Origin, (rel.RotationPart * silPlane.n).NormalizedCopy());

					GenSilhouette newGsil = new GenSilhouette();

					Matrix4x4 projIntoPlane = relPlane.GenerateProjectionIntoPlaneSpace();
					newGsil.projection = projIntoPlane.Transpose;
					// now transform the points
					foreach (SilhouetteSegment segment in gsil.segments) {
						SilhouetteSegment seg = new SilhouetteSegment();
						seg.parent = newGsil;
						seg.smoothingType = segment.smoothingType;

						// Each 3D endpoint is moved into root space by rel, then into the
						// relocated plane's space, and its 2D part becomes the new segment
						// endpoint.
						seg.a = (projIntoPlane * rel * segment.a3D).Vector2;
						seg.b = (projIntoPlane * rel * segment.b3D).Vector2;
						newGsil.segments.Add(seg);
					}

					// reorient clockwise
					if (!newGsil.Clockwise)
						newGsil.Reverse();

					newGsils.Add(newGsil);
				}
                VisualHull newVh = new VisualHull(newGsils);
                newVh.type = part.part.type;
                newVh.material = part.part.Material;

                visualHulls.Add(newVh);
            }

            // AllSharp checks only this root's own silhouettes, not those of the child parts added
            // above.
            if(AllSharp) {
                // If all the meshes we just got are sharp, then don't bevel them.
                part3D.GenerateFromVisualHulls(visualHulls, 0);
            } else {
                part3D.GenerateFromVisualHulls(visualHulls, Beveling);
            }
			

			// Restarts the smoothing loop in Update for the newly built hull.
			numTimesCurrentHullSmoothed = 0;
			changeSinceLastSmooth = double.MaxValue;
		}

		/// <summary>
		/// Returns true when a smoothing pass ran and false when there is no smoothed mesh or the
		/// last change is already below the cutoff. For bounding sides (4, 2, 1) the threshold is
		/// 0.0001 × 4 = 0.0004.
		/// </summary>
		public bool Update() {
			if(part3D.smoothedVh == null) return false;

			double maxBoundsLength = 0;
			Vector3 bounds = FindBoundingBox().Side;
			maxBoundsLength = Math.Max(Math.Max(bounds.X, bounds.Y), bounds.Z);

			if(changeSinceLastSmooth > SmoothingChangeCutoff * maxBoundsLength) {
				// LaplacianSmooth's return value becomes the change that the next call compares
				// against.
				changeSinceLastSmooth = part3D.LaplacianSmooth(SmoothingType, 10);
				return true;
			}
			return false;
		}
	}
}
