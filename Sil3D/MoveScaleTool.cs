/*
 * This tool selects and moves silhouettes, parts and component instances in an editor panel. A
 * left press claims the mouse and picks a mode: grab a transform-box handle, enter a component on
 * a double click, or select the silhouette nearest the cursor. While the button is held, MouseMove
 * either reshapes the selection through the transform box or moves it in grid-snapped steps.
 * Unsmoothed parts are rebuilt at once; smoothed parts are only flagged, and LmbUp rebuilds them
 * once after the button is released.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using MelsaTor;

namespace Sil3D
{
    public class MoveScaleTool : Tool
    {
        /// <summary>
        /// These distances are divided by input.Zoom where they are used. At zoom 2, for example,
        /// SELECT_DISTANCE allows 15 world units.
        /// </summary>
        public const double SELECT_DISTANCE = 30;
        public const double HANDLE_SELECT_DISTANCE = 10;
        public const double TRANSFORM_HANDLE_SELECT_DISTANCE = 5;

        private enum Mode { Selected, EnteredComponent, GrabbedBBHandle }
        /// <summary>
        /// Holds the box as it was after the last applied step. Each move transforms from this box
        /// and then replaces it, so every step is incremental.
        /// </summary>
        public TransformBox originalTransformBox = null;
        public TransformBox.Handle grabbedTransformHandle;

        public Vector2 mouseDownWorldPos = Vector2.ZERO;
        /// <summary>
        /// Holds the total grid-snapped offset already applied since the press. Each move applies
        /// only the difference from this value.
        /// </summary>
        private Vector2 amountIHaveMovedThePolyline = Vector2.ZERO;
        /// <summary>
        /// LmbDown sets this to true on every press that claims the mouse.
        /// </summary>
        public bool draggingPartsGlobally = false;
        private Mode mode = Mode.Selected;

        /// <summary>
        /// Set during a drag when a smoothed part has changed. LmbUp uses it and then clears it.
        /// </summary>
        public bool needToRebuildSmoothSelectedParts = false;

        public override void OnEnable()
        {
            foreach (Sil3DEditorPanel editor in Program.window.editors)
                editor.Cursor = Cursors.Arrow;
        }

        public override void OnDisable()
        {
            foreach (Sil3DEditorPanel editor in Program.window.editors)
                editor.Cursor = Cursors.Default;
        }

        public override void LmbUp(InputHandler input)
        {
            // Smoothed parts are rebuilt only here, after the drag ends. Invalidate(true) also
            // repaints the render box's child controls.
            if (needToRebuildSmoothSelectedParts)
            {
                foreach (Part part in Program.window.SelectedParts)
                    if (part.SmoothingType != PartSmoothingType.noSmoothing)
                        Program.window.ConstructPart(part);
                Program.window.renderBox.Invalidate(true);

                needToRebuildSmoothSelectedParts = false;
            }
        }

        public override void LmbDown(InputHandler input)
        {
            if (!Enabled)
                return;

            // The tool starts a drag only when nobody else owns the mouse.
            if (input.MouseOwner == null)
            {
                input.MouseOwner = this;

                mouseDownWorldPos = input.MouseWorldPos;
                amountIHaveMovedThePolyline = Vector2.ZERO;
                mode = Mode.Selected;
                draggingPartsGlobally = true;

                Sil3DEditorPanel editor = (Sil3DEditorPanel)input.target;
                List<SilhouetteInstance> silhouettes = Program.window.GenerateSilhouettesInView(editor.ProjectionMatrix);

                SilhouetteInstance silhouetteToSelect = null;
                // The threshold starts at the zoomed select distance and shrinks to each closer
                // hit. The loop thus finds the nearest selectable silhouette within range, or
                // none.
                double distance = SELECT_DISTANCE / input.Zoom;

                foreach (SilhouetteInstance silhouette in silhouettes)
                    if (silhouette.selectable)
                    {
                        Polygon poly = silhouette.spline.SmoothPolygon;
                        // Only the first contour of the smooth polygon is measured against the
                        // cursor.
                        double dist = poly.contours[0].Distance(input.MouseWorldPos);
                        if (dist < distance)
                        {
                            distance = dist;
                            silhouetteToSelect = silhouette;
                        }

                    }

                // Transform handles are tested before silhouettes, so a handle within range wins
                // even over a closer silhouette.
                TransformBox transformBox = editor.GenerateTransformBox();
                if (transformBox != null)
                    if (transformBox.Handles.Any(h => (h.pos.Distance(input.MouseWorldPos) < TRANSFORM_HANDLE_SELECT_DISTANCE / input.Zoom)))
                    {
                        // When several handles are within range, the one with the smallest squared
                        // distance is grabbed.
                        grabbedTransformHandle = transformBox.Handles.ArgMin(h => h.pos.DistanceSq(input.MouseWorldPos));
                        originalTransformBox = transformBox;
                        mode = Mode.GrabbedBBHandle;
                        return;
                    }

                if (silhouetteToSelect != null)
                {
                    // Shift alone adds the silhouette to the selection without clearing the
                    // current one.
                    if (Control.ModifierKeys == Keys.Shift)
                    {
                        silhouetteToSelect.Select();
                        mode = Mode.Selected;
                        return;
                    }
                    else if (silhouettes.Any(s => (s.selected && s.spline.SmoothPolygon.Distance(input.MouseWorldPos) < SELECT_DISTANCE / input.Zoom)))
                    {
                        if (Program.window.SelectedComponentInstances.Count == 1 && input.LastClickCount == 2) if (silhouetteToSelect.partInstance.componentInstance.HasAncestor(Program.window.SelectedComponentInstances[0]))
                                {
                                    Program.window.EditingComponentInstance = Program.window.SelectedComponentInstances[0];
                                    mode = Mode.EnteredComponent;
                                    return;
                                }
                    }
                    else
                    {
                        // A press on an unselected silhouette replaces the whole selection with
                        // it.
                        Program.window.SelectedParts.Clear();
                        Program.window.SelectedComponentInstances.Clear();

                        silhouetteToSelect.Select();
                        mode = Mode.Selected;
                        return;
                    }
                }
                else
                {
                    // A press on empty space clears the selection but keeps Mode.Selected, so a
                    // later drag has nothing to move.
                    Program.window.SelectedParts.Clear();
                    Program.window.SelectedComponentInstances.Clear();
                    Program.window.UpdateSelectedParts();
                    mode = Mode.Selected;
                }
            }
        }

        public override void MouseMove(InputHandler input)
        {
            // The tool acts only while the left button is held and this tool owns the mouse.
            if (input.LmbState && input.MouseOwner == this)
            {
                Sil3DEditorPanel editor = (Sil3DEditorPanel)input.target;
                List<SilhouetteInstance> silhouettes = Program.window.GenerateSilhouettesInView(editor.ProjectionMatrix);

                if (mode == Mode.GrabbedBBHandle)
                {
                    // The grabbed handle follows the grid point nearest the mouse, and nothing
                    // happens until that point changes.
                    Vector2 newPos = editor.FindNearestGridPoint(input.MouseWorldPos);
                    if (grabbedTransformHandle.pos != newPos)
                    {
                        TransformBox transformBox = originalTransformBox.GenerateTransformBoxIfHandleMoved(grabbedTransformHandle, newPos);
                        // A box whose width or height is 0.001 or less is rejected. This keeps
                        // degenerate boxes out, for example when a corner is dragged onto the
                        // opposite edge.
                        if (Math.Abs(transformBox.boundingBox.Side.X) > 0.001 && Math.Abs(transformBox.boundingBox.Side.Y) > 0.001)
                        {
                            // The transformation maps the previous box onto the new one in view
                            // coordinates.
                            Matrix4x4 transformation = originalTransformBox.GenerateTransformTo(transformBox);
                            foreach (Part part in Program.window.SelectedParts)
                            {
                                // The loop runs over a copy of part.silhouettes, so it is
                                // unaffected if ReceiveSilhouette changes the list. Only
                                // silhouettes visible in this view are transformed.
                                List<Silhouette> sils = new List<Silhouette>(part.silhouettes);
                                foreach (Silhouette sil in sils)
                                    if (silhouettes.Any(si => (si.originalSilhouette == sil)))
                                    {
                                        sil.spline.ApplyTransformation(transformation);
                                        sil.part.ReceiveSilhouette(sil);
                                    }
                            }

                            foreach (ComponentInstance componentInstance in Program.window.SelectedComponentInstances)
                            {
                                Matrix4x4 frame = Program.window.EditingComponentInstance.transformation;
                                Matrix4x4 inverseFrame = frame.TransformationInverse;

                                Matrix4x4 projectionMatrix = editor.ProjectionMatrix;
                                Matrix4x4 inverseProjectionMatrix = projectionMatrix.Inverse;
                                // The view-space transformation is conjugated into the reference's
                                // local frame. Reading right to left, frame and inverse projection
                                // bring points into view coordinates, transformation acts there,
                                // and projection and inverse frame bring them back.
                                componentInstance.componentReference.transformation = inverseFrame * projectionMatrix * transformation * inverseProjectionMatrix * frame * componentInstance.componentReference.transformation;
                            }

                            // The next step starts from the new box. The grabbed handle is fetched
                            // by its index from that box, because the old handle object belongs to
                            // the replaced box.
                            originalTransformBox = transformBox;
                            grabbedTransformHandle = transformBox.Handles[grabbedTransformHandle.index];

                            // Unsmoothed parts are rebuilt immediately. Smoothed ones are only
                            // flagged and are rebuilt on release.
                            foreach (Part part in Program.window.SelectedParts)
                                if (part.SmoothingType == PartSmoothingType.noSmoothing)
                                    Program.window.ConstructPart(part);
                                else
                                    needToRebuildSmoothSelectedParts = true;

                            Program.window.UpdateAll();
                        }
                    }
                }
                else if (mode == Mode.Selected)
                {
                    Vector2 mouseMove = input.MouseWorldPos - mouseDownWorldPos;
                    double gridSpacing = editor.GetGridSpacingAtZoom(editor.input.Zoom);
                    // Each axis of the offset from the press point is rounded to a multiple of the
                    // current grid spacing. With spacing 10, an offset of (14, -6) becomes (10,
                    // -10).
                    Vector2 gridSnappedMouseMove = new Vector2((Math.Round(mouseMove.X / gridSpacing)) * gridSpacing, (Math.Round(mouseMove.Y / gridSpacing)) * gridSpacing);

                    if (amountIHaveMovedThePolyline != gridSnappedMouseMove)
                    {
                        // Only the part of the snapped offset not yet applied is moved. Snapped
                        // offsets of (10, 0) and then (20, 0) give two moves of (10, 0).
                        Vector2 move = gridSnappedMouseMove - amountIHaveMovedThePolyline;

                        foreach (ComponentInstance componentInstance in Program.window.SelectedComponentInstances)
                        {
                            Matrix4x4 frame = Program.window.EditingComponentInstance.transformation;
                            Matrix4x4 inverseFrame = frame.TransformationInverse;

                            Matrix4x4 projectionMatrix = editor.ProjectionMatrix;
                            // The projection's rotation turns the 2D view move into a 3D
                            // direction. The inverse frame's rotation expresses that direction in
                            // the editing component's axes, and the translation is then applied
                            // before the reference's existing transformation.
                            Vector3 trans1 = projectionMatrix.RotationPart * new Vector3(move, 0);
                            Vector3 trans2 = inverseFrame.RotationPart * trans1;
                            componentInstance.componentReference.transformation = Matrix4x4.TranslationMatrix(trans2) * componentInstance.componentReference.transformation;
                        }

                        if (draggingPartsGlobally)
                        {
                            // In a global drag, the same world-space direction is applied to every
                            // selected instance of a selected part.
                            Vector3 trans1 = editor.ProjectionMatrix.RotationPart * new Vector3(move, 0);
                            foreach (PartInstance partInstance in Program.window.worldInstance.GeneratePartInstances())
                                if (partInstance.selected && Program.window.SelectedParts.Contains(partInstance.part))
                                {
                                    List<Silhouette> sils = new List<Silhouette>(partInstance.part.silhouettes);
                                    foreach (Silhouette sil in sils)
                                    {
                                        // Each silhouette has its own projection. The world move
                                        // is mapped back into that silhouette's 2D plane through
                                        // the inverse of the instance transformation times the
                                        // projection, keeping only the rotation part.
                                        Matrix4x4 transformInverse = (partInstance.Transformation * sil.projection).Inverse;
                                        Vector2 trans2 = (transformInverse.RotationPart * trans1).Vector2;
                                        // Handles, smooth polygon vertices and tessellated
                                        // triangle vertices are all shifted in place by the same
                                        // amount.
                                        foreach (Spline.Handle handle in sil.spline.handles)
                                            handle.position += trans2;
                                        foreach (Vertex2 vertex in sil.spline.SmoothPolygon.vertices)
                                            vertex.pos += trans2;
                                        foreach (Polygon polygon in sil.spline.SmoothPolygon.tesselatedTriangles)
                                            foreach (Vertex2 vertex in polygon.vertices)
                                                vertex.pos += trans2;
                                        sil.part.ReceiveSilhouette(sil);
                                    }
                                    // The part's 3D geometry is moved by the world-space
                                    // translation directly.
                                    partInstance.part.part3D.ApplyTransformation(Matrix4x4.TranslationMatrix(trans1));
                                }
                        }
                        else
                            foreach (SilhouetteInstance silhouette in silhouettes)
                                if (silhouette.selected && silhouette.editable)
                                {
                                    foreach (Spline.Handle handle in silhouette.spline.handles)
                                        handle.position += move;
                                    foreach (Vertex2 vertex in silhouette.spline.SmoothPolygon.vertices)
                                        vertex.pos += move;
                                    foreach (Polygon polygon in silhouette.spline.SmoothPolygon.tesselatedTriangles)
                                        foreach (Vertex2 vertex in polygon.vertices)
                                            vertex.pos += move;
                                    silhouette.ReceiveSpline(silhouette.spline);
                                }

                        // The applied total is recorded, so the next move adds only the new
                        // difference.
                        amountIHaveMovedThePolyline = gridSnappedMouseMove;

                        foreach (Part part in Program.window.SelectedParts)
                            if (part.SmoothingType == PartSmoothingType.noSmoothing)
                                Program.window.ConstructPart(part);
                            else
                                needToRebuildSmoothSelectedParts = true;

                        Program.window.InvalidateAll();

                        editor.Update();

                        // The 3D render box is refreshed only when component instances or globally
                        // dragged parts have moved.
                        if (Program.window.SelectedComponentInstances.Count > 0 || (draggingPartsGlobally && Program.window.SelectedParts.Count > 0))
                            Program.window.UpdateRenderBox();
                    }
                }
            }
        }
    }
}
