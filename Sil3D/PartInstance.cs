/*
 * Places a part in the scene through a transformation matrix and turns its outlines into instances
 * in editor space. GenerateSilhouettes keeps only outlines whose projection axis, mapped into the
 * editor, points along the editor's Z axis. Each kept outline gets a spline transformed into the
 * editor and a bounded polygon. If no outline lines up and the part has several, each bounding-box
 * face not seen edge-on becomes a non-editable hint quad. Every instance gets the same depth and
 * the part instance's selection flags.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using MelsaTor;
namespace Sil3D
{
	public class PartInstance
	{
		/// <summary>
		/// Static, so the count accumulates across every part instance; it is incremented once per
		/// aligned outline instance.
		/// </summary>
		private static int counter = 0;
		public ComponentInstance componentInstance;
		public Part part;
		public bool selected;
		public bool editable;
		public bool selectable;
		/// <summary>
		/// Maps part space into the scene; starts as identity, which also decides whether outlines
		/// get clipped below.
		/// </summary>
		public Matrix4x4 Transformation = Matrix4x4.IDENTITY;
		
		public BoundingBox3 FindBoundingBox()
		{
			BoundingBox3 box = part.FindBoundingBox();
			box.min = Transformation*box.min;
			box.max = Transformation*box.max;
			return box;
		}
		
		public List<SilhouetteInstance> GenerateSilhouettes(Matrix4x4 editorProjection)
		{
			var box = FindBoundingBox();
			var corner1 = editorProjection.Transpose*box.min;
			var corner2 = editorProjection.Transpose*box.max;
			// The larger editor-space Z of the two box corners, copied to every instance and hint
			// made by this call.
			double depth = Math.Max(corner1.Z, corner2.Z);
			var sils = new List<SilhouetteInstance>();
			foreach (var sil in part.silhouettes)
			{
				var m = editorProjection.Inverse*Transformation*sil.projection;
				Vector3 dir = m.RotationPart*Vector3.UNIT_Z;
				// Kept only if the projected axis has X and Y below 0.001, so (0,0,1) and (0,0,-1)
				// both pass.
				if (Math.Abs(dir.X)<0.001 && Math.Abs(dir.Y)<0.001)
				{
					SilhouetteInstance instance = new SilhouetteInstance();
					counter++;
					Timing.StartTimer("Generating silhouettes -- Copying spline");
					instance.spline = new Spline(sil.spline);
					Timing.StopTimer("Generating silhouettes -- Copying spline");
					Timing.StartTimer("Generating silhouettes -- Transforming spline");
					instance.spline.ApplyTransformation(m);
					Timing.StopTimer("Generating silhouettes -- Transforming spline");
					instance.projectionIntoEditorSpace = m;
					instance.originalSilhouette = sil;
					instance.mirrored = sil.mirrored;
					instance.partInstance = this;
					instance.depth = depth;
					instance.selected = selected;
					instance.editable = editable;
					instance.selectable = selectable;
					// A single outline gets an empty bounded polygon; otherwise the smooth polygon
					// is bounded by the part box as seen in the outline's own plane.
					if (part.silhouettes.Count==1)
					{
						instance.boundedPolygon = new Polygon();
					}
					else
					{
						Polygon panelPolygon = new Polygon();
						var panelPolyContour = panelPolygon.CreateContour();
						var t = Transformation;
						BoundingBox2 panelBox = new BoundingBox2();
						var pBox = part.FindBoundingBox();
						foreach (var p in pBox.Corners)
						{
							// Each part-box corner goes through the placement, then the inverse
							// outline projection; dropping Z gives its 2D point in outline
							// coordinates.
							Vector3 v = sil.projection.Inverse*t*p;
							Vector2 v2 = v.Vector2;
							panelBox.AddPoint(v2);
						}
						for (int p = 0; p < 4; p++)
							panelPolyContour.AddVertex(panelBox.Corners[p]);
						// Clipping to that rectangle happens only for an untransformed part;
						// otherwise the bounded polygon is built from the smooth polygon alone.
						if (Transformation == Matrix4x4.IDENTITY)
							instance.boundedPolygon = Polygon.Intersection(instance.spline.SmoothPolygon, panelPolygon);
						else
							instance.boundedPolygon = new Polygon(instance.spline.SmoothPolygon);
					}
					sils.Add(instance);
				}
			}
			if (sils.Count == 0)
			{
				var box2 = part.FindBoundingBox();
				if (part.silhouettes.Count>1)
				{
					foreach (var face in box2.Facets)
					{
						// Face normal from the cross product of two edges from face[0]; faces
						// whose editor-space normal has near-zero Z are seen edge-on and skipped.
						Vector3 normal = (face[1] - face[0]).CrossProduct(face[2] - face[0]);
						Vector3 n = editorProjection.Transpose*Transformation.RotationPart*normal;
						if (Math.Abs(n.Z) < 0.001) continue;
						SilhouetteInstance sil = new SilhouetteInstance();
						sil.projectionIntoEditorSpace = Matrix4x4.IDENTITY;
						sil.originalSilhouette = null;
						sil.mirrored = false;
						sil.partInstance = this;
						sil.depth = depth;
						sil.selected = selected;
						sil.editable = false;
						sil.selectable = selectable;
						// Projects the face corners into editor 2D; the loop below reads exactly
						// four of them.
						Vector2[] pts = face.Select(v => (editorProjection.Transpose*Transformation*v).Vector2).ToArray();
						sil.spline = new Spline();
						for (int q = 0; q < 4; q++)
						{
							var h = sil.spline.AddHandle(pts[q]);	
							h.smoothingType = Spline.SmoothingType.Sharp;
							h.segmentToNextHandleSmoothingType = Spline.SmoothingType.Sharp;
						}
						// Closing the spline and generating its polygon must come before
						// SmoothPolygon is read for the bounded polygon.
						sil.spline.Closed = true;
						sil.spline.GeneratePolygon();
						sil.isHint = true;
						sil.boundedPolygon = sil.spline.SmoothPolygon;
					    sils.Add(sil);
					}
				}
			}
			return sils;
		}
	}
}
