/*
 * Lets the user pick silhouettes in an editor panel and drag either one spline handle or every
 * selected silhouette, snapping moves to the panel's grid. On left button down the tool takes
 * mouse ownership, rebuilds the silhouettes in view for the clicked panel and picks the nearest
 * one within a zoom-scaled distance. The click then sets a mode: Shift selects, a plain click near
 * an already selected silhouette grabs a handle or the edge, and any other hit replaces the
 * selection. MouseMove acts on that mode, using the grabbed silhouette, handle index and running
 * drag offset stored between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using MelsaTor;
using Tao.OpenGl;

namespace Sil3D {
	public class HandlePointerTool : Tool { // A tool to select silhouettes and drag them or their handles around.
		/// <summary>
		/// Both distances are in screen units and are divided by the input zoom to get world units,
		/// e.g. 10 at zoom 2 gives 5 world units.
		/// </summary>
		public const double SELECT_DISTANCE = 10;
		public const double HANDLE_SELECT_DISTANCE = 10;

		/// <summary>
		/// Captured on button down; MouseMove subtracts it from the current mouse position to get
		/// the total drag.
		/// </summary>
		public Vector2 mouseDownWorldPos = Vector2.ZERO;

		/// <summary>
		/// Index into grabbedSilhouette.spline.handles, looked up again on every move in
		/// GrabbedHandle mode.
		/// </summary>
		private int grabbedHandleNo = -1;
		/// <summary>
		/// Grid-snapped offset already applied during the current drag, reset to zero on each
		/// button down so each move applies only the new difference.
		/// </summary>
		private Vector2 amountIHaveMovedThePolyline = Vector2.ZERO;
        private Mode mode;
        private SilhouetteInstance grabbedSilhouette;

		private enum Mode {
			Selected, GrabbedEdge, GrabbedHandle
		}

		public override void OnEnable() {
			foreach (Sil3DEditorPanel panel in Program.window.editors) {
				panel.Cursor = Cursors.Arrow;
			}
		}

		public override void OnDisable() {
			foreach (Sil3DEditorPanel panel in Program.window.editors) {
				panel.Cursor = Cursors.Default;
			}
		}

		public override void LmbDown(InputHandler input) {
			// Select silhouette boundaries and vertices and enable transforms if they're clicked
			if (Enabled && input.MouseOwner == null) {
				input.MouseOwner = this;
				mouseDownWorldPos = input.MouseWorldPos;
				amountIHaveMovedThePolyline = Vector2.ZERO;
				Sil3DEditorPanel panel = (Sil3DEditorPanel)input.target;

				// Generate the silhouettes in view
				List<SilhouetteInstance> silhouettes = Program.window.GenerateSilhouettesInView(panel.ProjectionMatrix);

				// Find the closest silhouette and check that we are within selecting distance
				SilhouetteInstance closestS = null;
				// The best distance starts at the threshold, so only silhouettes strictly closer
				// than it can win; only the first contour of each smooth polygon is measured here.
				double closestD = HandlePointerTool.SELECT_DISTANCE / input.Zoom;
				foreach (SilhouetteInstance s in silhouettes) {
					Polygon poly = s.spline.SmoothPolygon;
					double d = poly.contours [0].Distance(input.MouseWorldPos);
					if (d < closestD) {
						closestD = d;
						closestS = s;
					}
				}
				
				if(closestS != null) {
					if(Control.ModifierKeys == Keys.Shift) { // If shift is pressed we are just selecting
                        closestS.Select();
                        mode = Mode.Selected;
					} else { // If shift isn't pressed, we are moving stuff around
						// The grab only starts if some already selected silhouette is within the
						// select distance of its whole smooth polygon; otherwise the click
						// replaces the selection with the nearest silhouette found above.
						if(silhouettes.Any(s => s.selected && s.spline.SmoothPolygon.Distance(input.MouseWorldPos) < HandlePointerTool.SELECT_DISTANCE / input.Zoom)) {
							mode = Mode.GrabbedEdge;

							// If we are selecting handles we should see if there is one close to the cursor.
							Spline.Handle nearestHandle = null;
							SilhouetteInstance nearestHandleSil = null;
							// Handles of all selected silhouettes are searched and take priority
							// over the edge: the nearest one within the handle distance is
							// grabbed.
							double nearestHandleDist = HandlePointerTool.HANDLE_SELECT_DISTANCE / input.Zoom;
							foreach(SilhouetteInstance si in silhouettes) {
								if(si.selected) {
									foreach(Spline.Handle h in si.spline.handles) {
										double d = h.position.Distance(input.MouseWorldPos);
										if(d < nearestHandleDist) {
											nearestHandleDist = d;
											nearestHandle = h;
											nearestHandleSil = si;
										}
									}
								}
							}
							if(nearestHandle != null) {
                                mode = Mode.GrabbedHandle;
                               
								grabbedSilhouette = nearestHandleSil;
                                // The index, not the handle, is kept; MouseMove reads the handle
                                // back from the grabbed silhouette's list.
                                grabbedHandleNo = nearestHandleSil.spline.handles.IndexOf(nearestHandle);
							} else {
                                // Otherwise we are dragging the spline around

                                SilhouetteInstance closestToMouseSil = silhouettes.Where(s => s.selected).ArgMin(s => s.spline.SmoothPolygon.Distance(input.MouseWorldPos));

                                grabbedSilhouette = closestToMouseSil;
                                mode = Mode.GrabbedEdge;
							}
						} else {
                            // Clearing both selection lists before Select makes a plain click
                            // replace the selection, unlike the Shift branch, which adds to it.
                            Program.window.SelectedParts.Clear();
                            Program.window.SelectedComponentInstances.Clear();
                            closestS.Select();

                            mode = Mode.Selected;
						}
					}
				} else { // If we missed all silhouettes, deselect them all.
                    // A click that hits nothing clears the selection, and UpdateSelectedParts is
                    // then called with the empty lists.
                    Program.window.SelectedParts.Clear();
                    Program.window.SelectedComponentInstances.Clear();

                    Program.window.UpdateSelectedParts();
				}
			}
		}

		public override void MouseMove(InputHandler input) {
			// Moves happen only while the left button is held, this tool owns the mouse, and at
			// least one part is selected.
			if(input.LmbState && input.MouseOwner == this && Program.window.SelectedParts.Count > 0) {
				Sil3DEditorPanel panel = (Sil3DEditorPanel)input.target;

				if(mode == Mode.GrabbedEdge) {
					// Move it
					var total = input.MouseWorldPos-mouseDownWorldPos;

					double gridSpacing = panel.GetGridSpacingAtZoom(panel.input.Zoom);
					// Each axis snaps to the nearest multiple of the grid spacing, e.g. total (23,
					// -7) with spacing 10 gives (20, -10); Math.Round's default rounds exact
					// halves to even.
					Vector2 toMove = new Vector2(Math.Round(total.X/gridSpacing)*gridSpacing, Math.Round(total.Y/gridSpacing)*gridSpacing);

					if(amountIHaveMovedThePolyline != toMove) {
						// Only the change since the last applied step is added, e.g. previously
						// (10, 0), now (20, -10), so (10, -10) is applied; moves that stay within
						// the same grid step do nothing.
						var actuallyMove = toMove-amountIHaveMovedThePolyline;

                        // Move all selected silhouettes
						List<SilhouetteInstance> silhouettes = Program.window.GenerateSilhouettesInView(panel.ProjectionMatrix);
						foreach (SilhouetteInstance s in silhouettes) {
							if(s.selected && s.editable) {
								foreach(Spline.Handle h in s.spline.handles) {
									h.position = h.position+actuallyMove;
								}

								// The cached smooth polygon and its tessellated triangles are
								// shifted in place by the same delta, whereas the handle branch
								// regenerates the polygon with GeneratePolygon.
								foreach(Vertex2 v in s.spline.SmoothPolygon.vertices) {
									v.pos = v.pos+actuallyMove;
								}
								foreach(Polygon p in s.spline.SmoothPolygon.tesselatedTriangles) {
									foreach(Vertex2 v in p.vertices) {
										v.pos = v.pos+actuallyMove;
									}
								}
								s.ReceiveSpline(s.spline);
							}
						}

						amountIHaveMovedThePolyline = toMove;

                        Program.window.RebuildSelectedParts();
                        Program.window.InvalidateAll();
						panel.Update();
					}
				} else if(mode == Mode.GrabbedHandle) {
					// Move the grabbed handle to the mouse position
                    SilhouetteInstance si = grabbedSilhouette;
                    Spline.Handle h = si.spline.handles[grabbedHandleNo];
					Vector2 mouseWorldPos = input.MouseWorldPos;
					// Unlike the edge drag, which snaps the offset, the handle snaps to an
					// absolute grid point.
					mouseWorldPos = panel.FindNearestGridPoint(mouseWorldPos);
					h.position = mouseWorldPos;
                   
					// The polygon is rebuilt from the moved handle before the spline is pushed
					// back into the silhouette and the parts are rebuilt.
					si.spline.GeneratePolygon();
					si.ReceiveSpline(si.spline);

                    Program.window.RebuildSelectedParts();
                    Program.window.UpdateAll();
				}
			}
		}
	}
}
