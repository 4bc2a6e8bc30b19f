/*
 * Handles mouse input in the Sil3D editor panels. Left clicks select silhouettes, draw a new open
 * spline point by point, close it, enter a component, or start a drag; right clicks delete or
 * insert spline handles; Ctrl+left click switches a handle or segment between smooth and sharp.
 * Each handler rebuilds the in-view silhouette instances from the editor's projection and maps the
 * mouse into the editing component's frame. LmbDown sets the mode and the grabbed silhouette or
 * handle, which MouseMove reads while the left button is held and this tool owns the mouse. LmbUp
 * finishes rebuilds that MouseMove deferred. Edits flow through GeneratePolygon, then
 * ReceiveSpline or ReceiveSilhouette, then a part rebuild and a redraw.
 */
using MelsaTor;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Sil3D;

namespace Sil3D
{
	public class PointerTool : Tool
	{
		/// <summary>
		/// Pick radius for silhouettes in screen pixels; callers divide it by input.Zoom, so at
		/// zoom 2 a click within 15 world units of an outline counts.
		/// </summary>
		public const double SELECT_DISTANCE = 30;
		/// <summary>
		/// Pixel radius, scaled by zoom like SELECT_DISTANCE, for grabbing a handle and for closing
		/// a spline on its first handle.
		/// </summary>
		public const double HANDLE_SELECT_DISTANCE = 10;
		public const double TRANSFORM_HANDLE_SELECT_DISTANCE = 5;
		public const double REDRAW_DISTANCE_CUTOFF = 30;
		public const double REDRAW_ENDS_DISTANCE_CUTOFF = 200;
		public const double CLOSED_CUTOFF = 10;
		/// <summary>
		/// Pixel radius for right-click delete/insert and Ctrl toggles; it is tested either as
		/// distance &lt; value / zoom or as distance * zoom &lt; value, which are the same test.
		/// </summary>
		public const double HANDLE_EDIT_DISTANCE = 10;

		/// <summary>
		/// World position of the last left press; GrabbedEdge drags measure their offset from it.
		/// </summary>
		public Vector2 mouseDownWorldPos = Vector2.ZERO;
		/// <summary>
		/// Grid-snapped offset already applied during the current edge drag; MouseMove applies only
		/// the change from it, so repeated move events do not add up. LmbDown resets it.
		/// </summary>
		Vector2 amountIHaveMovedThePolyline = Vector2.ZERO;
		public TransformBox originalTransformBox = null;
		public TransformBox.Handle grabbedTransformHandle = null;

		public bool draggingPartsGlobally = false; // i.e. clicked on a component but no handle or silhouette, so is moving all the selected.


		/// <summary>
		/// What the last left press chose; MouseMove acts only on GrabbedEdge and GrabbedHandle.
		/// </summary>
		enum Mode
		{
			Selected,
			EnteredComponent,
			GrabbedEdge,
			GrabbedHandle,
		}

		Mode mode = Mode.Selected;

		SilhouetteInstance grabbedSilhouette;
		/// <summary>
		/// Stored as an index and re-read from the spline on every move; stays -1 until a handle is
		/// first grabbed.
		/// </summary>
		int grabbedHandleNo = -1;

		public override void Initialize()
		{
			base.Initialize();

			// Subscribed on each Initialize call, so the unselect cleanup below runs on every
			// selection change.
			Program.window.SelectedPartsChanged += window_SelectedPartsChanged;
		}

		/// <summary>
		/// Discards each open, unclosed spline on any part that is no longer selected, by nulling
		/// it and handing the silhouette back to the part. Both loops walk copies, so the iteration
		/// stays valid even if ReceiveSilhouette changes the part's silhouette list.
		/// </summary>
		void window_SelectedPartsChanged()
		{
			var allParts = new List<Part>(Program.window.AllParts);
			foreach (var part in allParts) {
				if (!part.Selected) {
					// finish open ones.
					var silhouettes = new List<Silhouette>(part.silhouettes);
					foreach (var silhouette in silhouettes) {
						if (!silhouette.spline.Closed) {
							silhouette.spline = null; // i.e. remove it.
							part.ReceiveSilhouette(silhouette);
						}
					}
				}
			}
		}

		/// <summary>
		/// Shows the arrow cursor on every editor panel while the tool is active; OnDisable puts
		/// the default cursor back.
		/// </summary>
		public override void OnEnable()
		{
			foreach (var panel in Program.window.editors) {
				panel.Cursor = Cursors.Arrow;
			}
		}
		public override void OnDisable()
		{
			foreach (var panel in Program.window.editors) {
				panel.Cursor = Cursors.Default;
			}
		}

		/// <summary>
		/// Set by handle drags on parts that use smoothing, so those parts are rebuilt once on
		/// release, while unsmoothed parts are rebuilt on each move.
		/// </summary>
		public bool needToRebuildSmoothSelectedParts = false;

		public override void LmbUp(InputHandler input)
		{
			// Rebuilds the smoothed selected parts that handle drags deferred, then redraws;
			// clearing the flag stops the next release from rebuilding them again.
			if (needToRebuildSmoothSelectedParts) {
				foreach (var part in Program.window.SelectedParts) {
					if (part.SmoothingType != PartSmoothingType.noSmoothing)
						Program.window.ConstructPart(part);
				}
				Program.window.renderBox.Invalidate(true);
				needToRebuildSmoothSelectedParts = false;
			}
		}

		/// <summary>
		/// Does nothing while a spline is being drawn for a single selected part. Otherwise it
		/// first tries to delete the nearest handle within the edit radius, and only when none is
		/// close enough tries to insert a handle on the nearest outline.
		/// </summary>
		public override void RmbDown(InputHandler input)
		{
			if (!this.Enabled)
				return;
			var editor = (Sil3DEditorPanel)input.target;

			var localSilhouettes = Program.window.GenerateSilhouettesInView(editor.ProjectionMatrix);

			var matrix = editor.ProjectionMatrix.Inverse * Program.window.EditingComponentInstance.transformation * editor.OriginalProjectionMatrix;
			var cameraMatrix = matrix.TransformationInverse;
			var relativeMouse = (cameraMatrix * new Vector3(input.MouseWorldPos, 0)).Vector2;

			// An open, selected, non-hint silhouette is the one being drawn; it only counts when
			// exactly one part is selected.
			var target = localSilhouettes.FirstOrDefault(sil => !sil.isHint && !sil.spline.Closed && sil.selected);
			if (Program.window.SelectedParts.Count != 1)
				target = null;

			Silhouette silhouette = null;
			if (target != null)
				silhouette = target.originalSilhouette;

			// delete handle.
			if (silhouette == null && localSilhouettes.Any(s => s.selected && s.editable && s.spline.handles.Any(h => h.position.Distance(input.MouseWorldPos) < HANDLE_EDIT_DISTANCE / input.Zoom))) {
				// Chooses the silhouette whose nearest handle is closest to the mouse, then that
				// handle within it.
				var closestSil = localSilhouettes.Where(s => s.selected && s.editable).ArgMin(s => s.spline.handles.Min(h => h.position.DistanceSq(input.MouseWorldPos)));
				var closestHandle = closestSil.spline.handles.ArgMin(h => h.position.DistanceSq(input.MouseWorldPos));
				closestSil.spline.RemoveHandle(closestHandle);
				// Removing the last handle drops the spline entirely; otherwise the polygon is
				// regenerated from the remaining handles.
				if (closestSil.spline.handles.Count == 0)
					closestSil.ReceiveSpline(null);
				else {
					closestSil.spline.GeneratePolygon();
					closestSil.ReceiveSpline(closestSil.spline);
				}
				Program.window.ConstructPart(closestSil.partInstance.part);
				Program.window.InvalidateAll();
				return;
			}
			if (silhouette == null) {
				// insert handle.
				if (localSilhouettes.Where(s => s.selected && s.editable).Any(s => s.spline.SmoothPolygon.Distance(input.MouseWorldPos) * input.Zoom < HANDLE_EDIT_DISTANCE)) {
					var silh = localSilhouettes.Where(s => s.selected && s.editable).ArgMin(s => s.spline.SmoothPolygon.Distance(input.MouseWorldPos));
					Spline.Handle prevHandle = null;
					// The out parameter supplies the handle before the edge nearest the mouse,
					// which InsertHandle uses as the insertion point.
					silh.spline.Distance(input.MouseWorldPos, out prevHandle);

					var closestPoint = silh.spline.SmoothPolygon.ClosestPointOnEdge(input.MouseWorldPos);
					// The new handle sits on the grid point nearest the closest point of the
					// smoothed outline, not at the raw mouse position.
					var targetPos = editor.FindNearestGridPoint(closestPoint);

					// Don't want points on top of each other. Then modifying one will mean you can't modify the other.
					if (!silh.spline.handles.Any(h => silh.spline.handles.IndexOf(h) < silh.spline.handles.Count - 1 && h.position == targetPos)) {
						var closestHandle = silh.spline.InsertHandle(targetPos, prevHandle);
						closestHandle.smoothingType = Spline.SmoothingType.Sharp;
						closestHandle.segmentToNextHandleSmoothingType = Spline.SmoothingType.Sharp;
						silh.spline.GeneratePolygon();
						silh.ReceiveSpline(silh.spline);
						Program.window.ConstructPart(silh.partInstance.part);
						Program.window.InvalidateAll();
					}
				}
			}
		}

		/// <summary>
		/// Returns when another owner holds the mouse, and claims ownership itself, which MouseMove
		/// needs before it will drag. The cases run in order: Ctrl toggles when not drawing; a new
		/// spline when one part is selected and has no selected editable silhouette in view;
		/// extending or closing an open spline; otherwise picking, entering or grabbing.
		/// </summary>
		public override void LmbDown(InputHandler input)
		{
			if (!this.Enabled)
				return;
			if (input.MouseOwner != null)
				return;
			input.MouseOwner = this;

			mouseDownWorldPos = input.MouseWorldPos;
			amountIHaveMovedThePolyline = Vector2.ZERO;

			// Maybe they were previously dragging parts, but we want to reset it now, because they've clicked.
			mode = Mode.Selected;
			draggingPartsGlobally = true;

			var editor = (Sil3DEditorPanel)input.target;

			var localSilhouettes = Program.window.GenerateSilhouettesInView(editor.ProjectionMatrix);

			var matrix = editor.ProjectionMatrix.Inverse * Program.window.EditingComponentInstance.transformation * editor.OriginalProjectionMatrix;
			var cameraMatrix = matrix.TransformationInverse;
			var relativeMouse = (cameraMatrix * new Vector3(input.MouseWorldPos, 0)).Vector2;

			var selectableInstance = localSilhouettes.FirstOrDefault(sil => !sil.isHint && !sil.spline.Closed && sil.selected);
			Silhouette currentlyBuildingSilhouette = null;
			if (selectableInstance != null)
				currentlyBuildingSilhouette = selectableInstance.originalSilhouette;


			// ModifierKeys is compared for equality, so Ctrl together with Shift or Alt does not
			// count as Ctrl here.
			if (Control.ModifierKeys == Keys.Control && currentlyBuildingSilhouette == null) {
				// if not building, toggle segment.
				var closestHandle = localSilhouettes.Where(s => s.selected && s.editable).Select(s => s.spline.handles).SelectMany(l => l).ArgMin(h => h.position.DistanceSq(input.MouseWorldPos));
				if (closestHandle != null) {
					var distClosestHandle = closestHandle.position.Distance(input.MouseWorldPos);

					var closestSil = localSilhouettes.First(s => s.spline.handles.Contains(closestHandle));

					SilhouetteInstance closestSmoothedEdgeSil = null;
					double closestSmoothedEdgeDist = double.MaxValue;
					Spline.Handle closestSmoothedEdgeHandle = null;
					// For each handle, finds the distance from the mouse to its nearest associated
					// smoothed edge, keeping the overall closest edge and its handle.
					foreach (var sil in localSilhouettes) {
						if (sil.selected && sil.editable) {
							foreach (var handle in sil.spline.handles) {
								var dist = handle.associatedSmoothedEdges.Min(e => e.LineSegment2.NearestPointOnSegment(input.MouseWorldPos).Distance(input.MouseWorldPos));
								if (dist < closestSmoothedEdgeDist) {
									closestSmoothedEdgeHandle = handle;
									closestSmoothedEdgeSil = sil;
									closestSmoothedEdgeDist = dist;
								}
							}
						}
					}
					var distHandleEdge = closestHandle.position.Distance(input.MouseWorldPos);
					// The handle wins when it is no more than 5 world units farther than the
					// nearest edge and inside the edit radius. Example at zoom 1: handle at 7 and
					// edge at 3 gives 7 < 8 and 7 < 10, so the handle toggles.
					if ((distHandleEdge < closestSmoothedEdgeDist + 5) && distHandleEdge * input.Zoom < HANDLE_EDIT_DISTANCE) {
						if (closestHandle.smoothingType == Spline.SmoothingType.Smooth)
							closestHandle.smoothingType = Spline.SmoothingType.Sharp;
						else {
							// When a handle becomes smooth and both of its adjoining segments were
							// sharp, both segments become smooth too; if either was already
							// smooth, neither changes.
							closestHandle.smoothingType = Spline.SmoothingType.Smooth;
							var prevHandle = closestSil.spline.handles.GetCircularOffset(closestHandle, -1);
							if (prevHandle.segmentToNextHandleSmoothingType == Spline.SmoothingType.Sharp
								&& closestHandle.segmentToNextHandleSmoothingType == Spline.SmoothingType.Sharp) {
								prevHandle.segmentToNextHandleSmoothingType = Spline.SmoothingType.Smooth;
								closestHandle.segmentToNextHandleSmoothingType = Spline.SmoothingType.Smooth;
							}
						}

						// After either toggle, handle types are updated and the polygon is
						// regenerated before the silhouette and the parts are rebuilt.
						closestSil.spline.UpdateHandleTypes();
						closestSil.spline.GeneratePolygon();
						closestSil.ReceiveSpline(closestSil.spline);
						Program.window.RebuildSelectedParts();
						Program.window.UpdateAll();
					}
					else if (closestSmoothedEdgeDist * input.Zoom < HANDLE_EDIT_DISTANCE) {
						// Toggles the segment that starts at the edge's handle; switching it to
						// smooth also smooths both end handles when both were sharp.
						if (closestSmoothedEdgeHandle.segmentToNextHandleSmoothingType == Spline.SmoothingType.Smooth)
							closestSmoothedEdgeHandle.segmentToNextHandleSmoothingType = Spline.SmoothingType.Sharp;
						else {
							closestSmoothedEdgeHandle.segmentToNextHandleSmoothingType = Spline.SmoothingType.Smooth;
							var nextHandle = closestSmoothedEdgeSil.spline.handles.GetCircularOffset(closestSmoothedEdgeHandle, +1);
							if (closestSmoothedEdgeHandle.smoothingType == Spline.SmoothingType.Sharp && nextHandle.smoothingType == Spline.SmoothingType.Sharp) {
								closestSmoothedEdgeHandle.smoothingType = Spline.SmoothingType.Smooth;
								nextHandle.smoothingType = Spline.SmoothingType.Smooth;
							}
						}
						closestSmoothedEdgeSil.spline.UpdateHandleTypes();
						closestSmoothedEdgeSil.spline.GeneratePolygon();
						closestSmoothedEdgeSil.ReceiveSpline(closestSmoothedEdgeSil.spline);
						Program.window.RebuildSelectedParts();
						Program.window.UpdateAll();
					}
				}

				return;
			}
			else {
				// otherwise, start a new silhouette.
				if (Program.window.SelectedParts.Count == 1 && !localSilhouettes.Any(sil => sil.selected && sil.editable && !sil.isHint)) {
					var spline = new Spline();
					Vector2 pos = (cameraMatrix * new Vector3(input.MouseWorldPos, 0)).Vector2;
					pos = editor.FindNearestGridPoint(pos);

					var handle = spline.AddHandle(pos);
					handle.smoothingType = Spline.SmoothingType.Sharp;
					handle.segmentToNextHandleSmoothingType = Spline.SmoothingType.Sharp;
					if (Control.ModifierKeys == Keys.Control) {
						handle.smoothingType = Spline.SmoothingType.Smooth;
						handle.segmentToNextHandleSmoothingType = Spline.SmoothingType.Smooth;
					}

					var nextHandle = spline.AddHandle(pos);
					nextHandle.smoothingType = Spline.SmoothingType.Sharp;
					nextHandle.segmentToNextHandleSmoothingType = Spline.SmoothingType.Sharp;
					if (Control.ModifierKeys == Keys.Control) {
						nextHandle.smoothingType = Spline.SmoothingType.Smooth;
					}

					spline.Closed = false;
					spline.GeneratePolygon();

					var sil = new Silhouette();
					sil.projection = editor.OriginalProjectionMatrix;
					sil.spline = spline;
					Part selectedPart = null;
					// Index 0 is the single selected part that the Count == 1 test guarantees.
					selectedPart = Program.window.SelectedParts[0];
					sil.part = selectedPart;
					selectedPart.ReceiveSilhouette(sil);
					Program.window.InvalidateAll();
					Program.window.RebuildSelectedParts();
					return;
				}

				if (localSilhouettes.Any(sil => !sil.spline.Closed && sil.selected)) {
					// Add another point to the spline.
					if (currentlyBuildingSilhouette != null && currentlyBuildingSilhouette.spline.handles.Count > 2 && relativeMouse.Distance(currentlyBuildingSilhouette.spline.handles[0].position) < PointerTool.HANDLE_SELECT_DISTANCE / input.Zoom) {
						currentlyBuildingSilhouette.spline.handles.RemoveAt(currentlyBuildingSilhouette.spline.handles.Count - 1);
						currentlyBuildingSilhouette.spline.Closed = true;
						currentlyBuildingSilhouette.spline.GeneratePolygon();
						currentlyBuildingSilhouette.part.ReceiveSilhouette(currentlyBuildingSilhouette);
						Program.window.InvalidateAll();
						Program.window.RebuildSelectedParts();
					}
					else {
						// Otherwise the current preview handle is committed at its spot and a new
						// preview handle is appended at the snapped click point.
						Vector2 pos = relativeMouse;
						pos = editor.FindNearestGridPoint(pos);

						// The duplicate test ignores the last handle, which is the preview, so
						// only a clash with an already committed point blocks the add.
						if (!currentlyBuildingSilhouette.spline.handles.Any(h => currentlyBuildingSilhouette.spline.handles.IndexOf(h) < currentlyBuildingSilhouette.spline.handles.Count - 1 && h.position == pos)) {
							var prevHandle = currentlyBuildingSilhouette.spline.handles.GetLast();
							// With Ctrl the committed point becomes smooth, together with its
							// incoming and outgoing segments; without Ctrl the point and its
							// outgoing segment become sharp.
							if (Control.ModifierKeys == Keys.Control) {
								prevHandle.smoothingType = Spline.SmoothingType.Smooth;
								var nextPrevHandle = currentlyBuildingSilhouette.spline.handles.GetCircularOffset(prevHandle, -1);
								nextPrevHandle.segmentToNextHandleSmoothingType = Spline.SmoothingType.Smooth;
								prevHandle.segmentToNextHandleSmoothingType = Spline.SmoothingType.Smooth;
							}
							else {
								prevHandle.smoothingType = Spline.SmoothingType.Sharp;
								prevHandle.segmentToNextHandleSmoothingType = Spline.SmoothingType.Sharp;
							}
							var handle = currentlyBuildingSilhouette.spline.AddHandle(pos);
							handle.smoothingType = Spline.SmoothingType.Sharp; // preview
							if (Control.ModifierKeys == Keys.Control) {
								handle.smoothingType = Spline.SmoothingType.Smooth;
								handle.segmentToNextHandleSmoothingType = Spline.SmoothingType.Smooth;
							}
							else {
								handle.smoothingType = Spline.SmoothingType.Sharp;
								handle.segmentToNextHandleSmoothingType = Spline.SmoothingType.Sharp;
							}
							currentlyBuildingSilhouette.spline.GeneratePolygon();
							currentlyBuildingSilhouette.part.ReceiveSilhouette(currentlyBuildingSilhouette);

							Program.window.RebuildSelectedParts();
							Program.window.InvalidateAll();
						}
					}
				}
				else {
					SilhouetteInstance clickedSil = null;

					// Starting the search at the pick radius means nothing farther than
					// SELECT_DISTANCE pixels can be picked; only the first contour of each outline
					// is measured.
					double closestDistance = SELECT_DISTANCE / input.Zoom;

					foreach (var sil in localSilhouettes) {
						if (sil.selectable) {
							var p = sil.spline.SmoothPolygon;
							var dist = p.contours[0].Distance(input.MouseWorldPos);
							if (dist < closestDistance) {
								closestDistance = dist;
								clickedSil = sil;
							}
						}
					}
					if (clickedSil != null) {
						// Exactly Shift adds the clicked silhouette to the selection without
						// clearing it.
						if (Control.ModifierKeys == Keys.Shift) {
							clickedSil.Select();
							return;
						}

						// The click is near an already selected outline. A double-click with one
						// selected component enters that component if the clicked silhouette
						// descends from it. Because the grab branch is an else-if, such a
						// double-click never starts a drag.
						if (localSilhouettes.Where(s => s.selected).Any(s => s.spline.SmoothPolygon.Distance(input.MouseWorldPos) < SELECT_DISTANCE / input.Zoom)) {
							// If a part is already selected, and they click inside a part of the selected component, then enter into that component.
							if (Program.window.SelectedComponentInstances.Count == 1 && input.LastClickCount == 2) {
								if (clickedSil.partInstance.componentInstance.HasAncestor(Program.window.SelectedComponentInstances[0])) {
									Program.window.EditingComponentInstance = Program.window.SelectedComponentInstances[0];
									mode = Mode.EnteredComponent;
									return;
								}
							}
							// If they are already clicked inside a part of the selected component then treat it as if they are dragging one of the handles.
							else if (localSilhouettes.Where(s => s.selected && s.editable).Any(s => s.spline.SmoothPolygon.Distance(input.MouseWorldPos) < SELECT_DISTANCE / input.Zoom)) {
								mode = Mode.GrabbedEdge;

								Spline.Handle closestHandle = null;
								SilhouetteInstance closestHandleSil = null;

								// The nearest handle within HANDLE_SELECT_DISTANCE pixels starts a
								// handle drag; if none is that close, the nearest selected
								// editable silhouette is grabbed for an edge drag.
								double closestHandleDistance = HANDLE_SELECT_DISTANCE / input.Zoom;

								foreach (var sil in localSilhouettes) {
									if (sil.selected && sil.editable) {
										foreach (var handle in sil.spline.handles) {
											var dist = handle.position.Distance(input.MouseWorldPos);
											if (dist < closestHandleDistance) {
												closestHandleDistance = dist;
												closestHandle = handle;
												closestHandleSil = sil;
											}
										}
									}
								}
								if (closestHandle != null) {
									mode = Mode.GrabbedHandle;
									grabbedSilhouette = closestHandleSil;
									grabbedHandleNo = closestHandleSil.spline.handles.IndexOf(closestHandle);
								}
								else {
									var closestSilToMouse =
										localSilhouettes.Where(s => s.selected && s.editable).ArgMin(s => s.
											spline.SmoothPolygon.
											Distance(input.MouseWorldPos));

									grabbedSilhouette = closestSilToMouse;
									mode = Mode.GrabbedEdge;
								}
							}
						}
						else {
							// otherwise, make a new selection.
							Program.window.SelectedParts.Clear();
							Program.window.SelectedComponentInstances.Clear();
							clickedSil.Select();
							mode = Mode.Selected;
						}
					}
					else {
						// A click away from every selectable outline clears both the part and the
						// component selections.
						Program.window.SelectedParts.Clear();
						Program.window.SelectedComponentInstances.Clear();
						Program.window.UpdateSelectedParts();
					}
				}
			}
		}

		/// <summary>
		/// While a spline is being drawn, its last handle follows the mouse. Otherwise, with the
		/// left button held and this tool owning the mouse, it carries out the drag that LmbDown
		/// chose.
		/// </summary>
		public override void MouseMove(InputHandler input)
		{
			var editor = (Sil3DEditorPanel)input.target;

			var localSilhouettes = Program.window.GenerateSilhouettesInView(editor.ProjectionMatrix);

			var matrix = editor.ProjectionMatrix.Inverse * Program.window.EditingComponentInstance.transformation * editor.OriginalProjectionMatrix;
			var cameraMatrix = matrix.TransformationInverse;
			var relativeMouse = (cameraMatrix * new Vector3(input.MouseWorldPos, 0)).Vector2;


			var target = localSilhouettes.FirstOrDefault(sil => !sil.isHint && !sil.spline.Closed && sil.selected);
			if (Program.window.SelectedParts.Count != 1)
				target = null;

			Silhouette silhouette = null;
			if (target != null)
				silhouette = target.originalSilhouette;

			if (silhouette != null) {
				var curSpline = silhouette.spline;
				// The last handle is the preview. Ctrl makes it and its incoming segment smooth;
				// without Ctrl only the point goes back to sharp, and the incoming segment keeps
				// its type.
				Spline.Handle lastHandle = curSpline.handles[curSpline.handles.Count - 1];
				Spline.Handle prevHandle = curSpline.handles.GetCircularOffset(lastHandle, -1);
				if (Control.ModifierKeys == Keys.Control) {
					lastHandle.smoothingType = Spline.SmoothingType.Smooth;
					prevHandle.segmentToNextHandleSmoothingType = Spline.SmoothingType.Smooth;
				}
				else
					lastHandle.smoothingType = Spline.SmoothingType.Sharp;

				// The mouse is snapped to the grid in view coordinates and then carried into the
				// editing component's frame.
				var targetPos = (cameraMatrix * new Vector3(editor.FindNearestGridPoint(input.MouseWorldPos), 0)).Vector2;

				lastHandle.position = targetPos;
				curSpline.GeneratePolygon();
				silhouette.part.ReceiveSilhouette(silhouette);
				Program.window.RebuildSelectedParts();
				Program.window.UpdateAll();
			}
			else {
				if (input.LmbState && input.MouseOwner == this) {
					if (mode == Mode.GrabbedEdge) {
						// The total drag is snapped to the grid spacing at the current zoom.
						// Example: spacing 10 and delta (23, -6) give (20, -10); if (10, -10) was
						// already applied, this move shifts by (10, 0).
						Vector2 delta = input.MouseWorldPos - mouseDownWorldPos;
						var gridSpacing = editor.GetGridSpacingAtZoom(editor.input.Zoom);
						Vector2 snappedMove = new Vector2(
							Math.Round(delta.X / gridSpacing) * gridSpacing,
							Math.Round(delta.Y / gridSpacing) * gridSpacing);

						if (amountIHaveMovedThePolyline != snappedMove) {
							Vector2 moveThisTime = snappedMove - amountIHaveMovedThePolyline;

							// Every selected editable silhouette moves, not only the grabbed one.
							// Handles, smoothed polygon vertices and tessellated triangle vertices
							// are shifted directly instead of regenerating the polygon.
							foreach (var sil in localSilhouettes) {
								if (sil.selected && sil.editable) {
									foreach (var handle in sil.spline.handles)
										handle.position += moveThisTime;
									foreach (var vertex in sil.spline.SmoothPolygon.vertices)
										vertex.pos += moveThisTime;
									foreach (var tri in sil.spline.SmoothPolygon.tesselatedTriangles) {
										foreach (var vertex in tri.vertices) {
											vertex.pos += moveThisTime;
										}
									}
									sil.ReceiveSpline(sil.spline);
								}
							}
							amountIHaveMovedThePolyline = snappedMove;
							Program.window.RebuildSelectedParts();
							Program.window.InvalidateAll();
							editor.Update();
						}
					}
					else if (mode == Mode.GrabbedHandle) {
						// The grabbed handle is placed at the grid point nearest the mouse's world
						// position, and the polygon is regenerated from the handles.
						var handle = grabbedSilhouette.spline.handles[grabbedHandleNo];
						var pos = input.MouseWorldPos;
						pos = editor.FindNearestGridPoint(pos);

						handle.position = pos;

						grabbedSilhouette.spline.GeneratePolygon();
						grabbedSilhouette.ReceiveSpline(grabbedSilhouette.spline);

						// Unsmoothed parts are rebuilt on every move; smoothed parts only set the
						// flag that LmbUp acts on.
						foreach (var part in Program.window.SelectedParts) {
							if (part.SmoothingType == PartSmoothingType.noSmoothing)
								Program.window.ConstructPart(part);
							else
								needToRebuildSmoothSelectedParts = true;
						}
						Program.window.renderBox.Invalidate(true);
						Program.window.UpdateAll();
					}
				}
			}
		}
	}
}
