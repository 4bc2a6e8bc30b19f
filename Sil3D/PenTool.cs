/*
 * Pen tool that draws and edits spline silhouettes in the editor panels through mouse input.
 * LmbDown picks one action per click: close the silhouette being drawn, delete a nearby handle,
 * insert a handle on a nearby outline, start a new silhouette, or append a point. While drawing,
 * the spline's last handle floats: MouseMove keeps it on the snapped cursor, each click fixes it
 * and appends a new one, and closing or mirroring removes it first. The silhouette being drawn
 * lives in currentlyBuildingSilhouette and is bound to the view projection it began in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelsaTor;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Media3D;
using System.Windows.Interop;
using Tao.OpenGl;
using Tao.DevIl;
using Tao.Platform.Windows;
using WinForms = System.Windows.Forms;
namespace Sil3D
{
	public class PenTool : Tool
	{
		public const double REDRAW_DISTANCE_CUTOFF = 30;
		public const double REDRAW_ENDS_DISTANCE_CUTOFF = 200;
		/// <summary>
		/// Radius around the first handle that closes the shape; it is divided by input.Zoom, so at
		/// Zoom 2 a click within 5 units of the first handle closes.
		/// </summary>
		public const double CLOSED_CUTOFF = 10;
		/// <summary>
		/// Pick radius for deleting a handle or splitting an outline; LmbDown divides it by Zoom or
		/// multiplies the distance by Zoom, which is the same test.
		/// </summary>
		public const double HANDLE_EDIT_DISTANCE = 10;
		/// <summary>
		/// Non-null only while drawing; cleared on closing, mirroring or RemoveCurrentlyBuilding,
		/// or when its part or its place in that part disappears.
		/// </summary>
		public Silhouette currentlyBuildingSilhouette;


		public override void Initialize()
		{
			base.Initialize();
		}

		public override void OnEnable()
		{
			foreach (Sil3DEditorPanel editor in Program.window.editors)
			{
				editor.Cursor = WinForms.Cursors.UpArrow;
			}
		}
		public override void OnDisable()
		{
			foreach (Sil3DEditorPanel editor in Program.window.editors)
			{
				editor.Cursor = WinForms.Cursors.Default;
			}
		}

		/// <summary>
		/// Cancels drawing: hands the silhouette back to its part with a null spline, rebuilds the
		/// part and clears the field; does nothing when nothing is being drawn.
		/// </summary>
		public void RemoveCurrentlyBuilding()
		{
			if (currentlyBuildingSilhouette != null)
			{
				currentlyBuildingSilhouette.spline = null;
				currentlyBuildingSilhouette.part.ReceiveSilhouette(currentlyBuildingSilhouette);
				Program.window.ConstructPart(currentlyBuildingSilhouette.part);
				currentlyBuildingSilhouette = null;
				Program.window.InvalidateAll();
			}
		}

		public override void LmbDown(InputHandler input)
		{
			base.LmbDown(input);
			if (Enabled)
			{
				if (input.MouseOwner == null)
				{
					input.MouseOwner = this;
					Sil3DEditorPanel editor = input.target as Sil3DEditorPanel;
					// A silhouette stays in the view it was started in; clicks in another view
					// only beep.
					if (currentlyBuildingSilhouette != null && editor.OriginalProjectionMatrix != currentlyBuildingSilhouette.projection)
					{
						System.Media.SystemSounds.Beep.Play();
						return;
					}
					if (currentlyBuildingSilhouette != null)
					{
						// Forgets the silhouette if its part left the window or it left the part,
						// so the click falls through to the non-drawing branches.
						if (!Program.window.AllParts.Contains(currentlyBuildingSilhouette.part) || !currentlyBuildingSilhouette.part.silhouettes.Contains(currentlyBuildingSilhouette))
							currentlyBuildingSilhouette = null;
					}
					List<SilhouetteInstance> sils = Program.window.GenerateSilhouettesInView(editor.ProjectionMatrix);
					// Combines the view projection inverse, the edited component's transformation
					// and the original projection; the inverse maps the mouse into the space the
					// drawn handles are stored in.
					Matrix4x4 mat = editor.ProjectionMatrix.Inverse * Program.window.EditingComponentInstance.transformation * editor.OriginalProjectionMatrix;
					Matrix4x4 matI = mat.TransformationInverse;

					Vector2 pos = (matI * new Vector3(input.MouseWorldPos, 0)).Vector2;

					// More than two handles means at least two fixed points besides the floating
					// one.
					if (currentlyBuildingSilhouette != null && currentlyBuildingSilhouette.spline.handles.Count > 2 && pos.Distance(currentlyBuildingSilhouette.spline.handles[0].position) < CLOSED_CUTOFF / input.Zoom)
					{
						currentlyBuildingSilhouette.spline.handles.RemoveAt(currentlyBuildingSilhouette.spline.handles.Count - 1);
						currentlyBuildingSilhouette.spline.Closed = true;
						currentlyBuildingSilhouette.spline.GeneratePolygon();
						currentlyBuildingSilhouette.part.ReceiveSilhouette(currentlyBuildingSilhouette);
						Program.window.ConstructPart(currentlyBuildingSilhouette.part);
						Program.window.InvalidateAll();
						currentlyBuildingSilhouette = null;
					}
					else
					{
						// Deletion works only when not drawing and only on selected editable
						// silhouettes; these tests use the raw MouseWorldPos, not pos.
						if (currentlyBuildingSilhouette == null && sils.Where(s => s.selected && s.editable).Any(s => s.spline.handles.Any(h => h.position.Distance(input.MouseWorldPos) < HANDLE_EDIT_DISTANCE / input.Zoom)))
						{
							// Takes the silhouette owning the closest handle, then that handle, so
							// overlapping candidates resolve to one handle.
							SilhouetteInstance sil = sils.Where(s => s.selected && s.editable).ArgMin(s => s.spline.handles.Min(h => h.position.DistanceSq(input.MouseWorldPos)));
							Spline.Handle closest = sil.spline.handles.ArgMin(h => h.position.DistanceSq(input.MouseWorldPos));
							sil.spline.RemoveHandle(closest);
							// With no handles left the silhouette gets a null spline rather than
							// an empty one.
							if (sil.spline.handles.Count == 0)
							{
								sil.ReceiveSpline(null);
							}
							else
							{
								sil.spline.GeneratePolygon();
								sil.ReceiveSpline(sil.spline);
							}
							Program.window.ConstructPart(sil.partInstance.part);
							Program.window.InvalidateAll();
							return;
						}
						else if (currentlyBuildingSilhouette == null && sils.Where(s => s.selected && s.editable).Any(s => s.spline.SmoothPolygon.Distance(input.MouseWorldPos)*input.Zoom < HANDLE_EDIT_DISTANCE))
						{
							// Splits the nearest outline: spline.Distance reports a handle through
							// its out parameter, and InsertHandle receives it with the snapped
							// closest point on the smoothed polygon.
							SilhouetteInstance sil = sils.Where(s => s.selected && s.editable).ArgMin(s => s.spline.SmoothPolygon.Distance(input.MouseWorldPos));
							Spline.Handle handle = null;
							sil.spline.Distance(input.MouseWorldPos, out handle);
							Vector2 targetPos = sil.spline.SmoothPolygon.ClosestPointOnEdge(input.MouseWorldPos);
							targetPos = editor.FindNearestGridPoint(targetPos);
							// No insert when the snapped point equals a handle other than the last
							// one.
							if (sil.spline.handles.Any(h => sil.spline.handles.IndexOf(h) < sil.spline.handles.Count - 1 && h.position == targetPos))
								return;
							Spline.Handle h2 = sil.spline.InsertHandle(targetPos, handle);
							h2.smoothingType = Spline.SmoothingType.Sharp;
							h2.segmentToNextHandleSmoothingType = Spline.SmoothingType.Sharp;
							sil.spline.GeneratePolygon();
							sil.ReceiveSpline(sil.spline);
							Program.window.ConstructPart(sil.partInstance.part);
							Program.window.InvalidateAll();
							return;
							

						}

						else if (Program.window.SelectedParts.Count == 0 || (Program.window.SelectedParts.Count == 1 && !Program.window.SelectedParts[0].silhouettes.Any(s => s.projection == editor.OriginalProjectionMatrix)))
						{

							// Runs when no part is selected, or one selected part lacks a
							// silhouette for this projection. Both handles start on the same
							// snapped point; the second is the floating one.
							Spline spline = new Spline();
							Vector2 targetPos = pos;
							targetPos = editor.FindNearestGridPoint(targetPos);
							Spline.Handle handleA, handleB;
							handleA = spline.AddHandle(targetPos);
							handleA.smoothingType = Spline.SmoothingType.Sharp;
							handleA.segmentToNextHandleSmoothingType = Spline.SmoothingType.Sharp;
							// ModifierKeys is compared with ==, so Ctrl held with Shift or Alt
							// does not count and the handle stays sharp.
							if (WinForms.Control.ModifierKeys == WinForms.Keys.Control)
							{
								handleA.smoothingType = Spline.SmoothingType.Smooth;
								handleA.segmentToNextHandleSmoothingType = Spline.SmoothingType.Smooth;
							}
							handleB = spline.AddHandle(targetPos);
							handleB.smoothingType = Spline.SmoothingType.Sharp;
							handleB.segmentToNextHandleSmoothingType = Spline.SmoothingType.Sharp;
							if (WinForms.Control.ModifierKeys == WinForms.Keys.Control)
								handleB.smoothingType = Spline.SmoothingType.Smooth;
							spline.Closed = false;
							spline.GeneratePolygon();
							currentlyBuildingSilhouette = new Silhouette();
							currentlyBuildingSilhouette.projection = editor.OriginalProjectionMatrix;
							currentlyBuildingSilhouette.spline = spline;
							Part p = null;
							// Reuses the single selected part; otherwise a new part is created and
							// added to the selection.
							if (Program.window.SelectedParts.Count == 1 && !Program.window.SelectedParts[0].silhouettes.Any(s2 => s2.projection == editor.OriginalProjectionMatrix))
							{
								p = Program.window.SelectedParts[0];
							}
							else
							{
								Part newPart = Program.window.CreatePart();
								Program.window.SelectedParts.Add(newPart);
								Program.window.UpdateSelectedParts();
								p = newPart;
							}
							currentlyBuildingSilhouette.part = p;
							p.ReceiveSilhouette(currentlyBuildingSilhouette);
							Program.window.InvalidateAll();
						}
						else
						{
							if (currentlyBuildingSilhouette != null)
							{
								Vector2 targetPos = pos;
								targetPos = editor.FindNearestGridPoint(targetPos);
								// The last handle is left out of the duplicate test because it is
								// the floating one near the cursor.
								if (!currentlyBuildingSilhouette.spline.handles.Any(h => currentlyBuildingSilhouette.spline.handles.IndexOf(h) < currentlyBuildingSilhouette.spline.handles.Count - 1 && h.position == targetPos))
								{
									Spline.Handle h;
									// The floating handle becomes fixed; with Ctrl it and the
									// segment coming into it turn smooth.
									h = currentlyBuildingSilhouette.spline.handles.GetLast();
									if (WinForms.Control.ModifierKeys == WinForms.Keys.Control)
									{
										h.smoothingType = Spline.SmoothingType.Smooth;
										Spline.Handle previous = currentlyBuildingSilhouette.spline.handles.GetCircularOffset(h, -1);
										previous.segmentToNextHandleSmoothingType = Spline.SmoothingType.Smooth;
										h.segmentToNextHandleSmoothingType = Spline.SmoothingType.Smooth;
									}
									else
									{
										h.smoothingType = Spline.SmoothingType.Sharp;
										h.segmentToNextHandleSmoothingType = Spline.SmoothingType.Sharp;
									}
									// The new handle at the click becomes the floating one that
									// MouseMove drags.
									h = currentlyBuildingSilhouette.spline.AddHandle(targetPos);
									h.smoothingType = Spline.SmoothingType.Sharp;
									if (WinForms.Control.ModifierKeys == WinForms.Keys.Control)
									{
										h.smoothingType = Spline.SmoothingType.Smooth;
										h.segmentToNextHandleSmoothingType = Spline.SmoothingType.Smooth;
									}
									else
									{
										h.smoothingType = Spline.SmoothingType.Sharp;
										h.segmentToNextHandleSmoothingType = Spline.SmoothingType.Sharp;
									}
									currentlyBuildingSilhouette.spline.GeneratePolygon();
									currentlyBuildingSilhouette.part.ReceiveSilhouette(currentlyBuildingSilhouette);
									Program.window.InvalidateAll();
								}

							}
						}
					}
				}
			}
		}

		public override void MouseMove(InputHandler input)
		{
			base.MouseMove(input);
			if (Enabled)
			{
				if (currentlyBuildingSilhouette != null)
				{
					// Works only in the panel whose original projection matches the silhouette's.
					if (currentlyBuildingSilhouette.projection == (input.target as Sil3DEditorPanel).OriginalProjectionMatrix)
					{
						Sil3DEditorPanel editor = input.target as Sil3DEditorPanel;
						if (currentlyBuildingSilhouette != null)
						{
							if (!Program.window.AllParts.Contains(currentlyBuildingSilhouette.part) || !currentlyBuildingSilhouette.part.silhouettes.Contains(currentlyBuildingSilhouette))
							{
								currentlyBuildingSilhouette = null;
								return;
							}
						}
						Spline spline = currentlyBuildingSilhouette.spline;
						Spline.Handle h = spline.handles[spline.handles.Count - 1];
						// The handle before the floating one; Ctrl smooths its outgoing segment,
						// while releasing Ctrl resets only the floating handle's own type.
						Spline.Handle otherH = spline.handles.GetCircularOffset(h, -1);
						if (WinForms.Control.ModifierKeys == WinForms.Keys.Control)
						{
							h.smoothingType = Spline.SmoothingType.Smooth;
							otherH.segmentToNextHandleSmoothingType = Spline.SmoothingType.Smooth;
						}
						else
                        {
							h.smoothingType = Spline.SmoothingType.Sharp;
						}

						Matrix4x4 mat = editor.ProjectionMatrix.Inverse * Program.window.EditingComponentInstance.transformation * editor.OriginalProjectionMatrix;
						Matrix4x4 matI = mat.TransformationInverse;

						// Snaps in mouse world space first, then maps through the inverse; LmbDown
						// maps first and then snaps.
						Vector2 renderPos = (matI * new Vector3(editor.FindNearestGridPoint(input.MouseWorldPos), 0)).Vector2;

						h.position = renderPos;
						spline.GeneratePolygon();

						currentlyBuildingSilhouette.part.ReceiveSilhouette(currentlyBuildingSilhouette);
						Program.window.UpdateAll();
					}
				}
			}
		}

		/// <summary>
		/// Ends drawing as an X-mirrored open shape after dropping the floating handle; with
		/// nothing being drawn the first line throws NullReferenceException.
		/// </summary>
		public void MakeCurrentMirrored()
		{
			currentlyBuildingSilhouette.spline.handles.RemoveAt(currentlyBuildingSilhouette.spline.handles.Count - 1);
			currentlyBuildingSilhouette.spline.mirroring = Spline.MirroringType.X;
			currentlyBuildingSilhouette.spline.GeneratePolygon();
			currentlyBuildingSilhouette.part.ReceiveSilhouette(currentlyBuildingSilhouette);
			currentlyBuildingSilhouette = null;
			Program.window.InvalidateAll();
		}



	}
}
