/*
 * Starts a new part with one left click in an editor panel. The click point is mapped into the
 * plane of the panel's original projection and snapped to the grid. Two handles at that same point
 * form an open spline, which is wrapped in a silhouette and given to a newly created part. The new
 * part becomes the only selection, and the window switches back to the pointer tool, so one click
 * adds one part. Enabling or disabling the tool changes the cursor on every editor panel.
 */
using System.Collections.Generic;
using MelsaTor;
using System.Windows.Forms;

namespace Sil3D
{
    public class AddNewPartTool : Tool
    {
        public override void OnEnable()
        {
            foreach (Sil3DEditorPanel editor in Program.window.editors)
                editor.Cursor = Cursors.UpArrow;
        }

        public override void OnDisable()
        {
            foreach (Sil3DEditorPanel editor in Program.window.editors)
                editor.Cursor = Cursors.Default;
        }

        public override void LmbDown(InputHandler input)
        {
            // The tool acts only when no other handler owns the mouse.
            if (Enabled && input.MouseOwner == null)
            {
                Sil3DEditorPanel editor = (Sil3DEditorPanel)input.target;
                List<SilhouetteInstance> silhouettes = Program.window.GenerateSilhouettesInView(editor.ProjectionMatrix);

                // The silhouette stores editor.OriginalProjectionMatrix as its projection. This
                // matrix therefore relates the silhouette's plane, placed in the editing
                // component, to the current view, and its inverse below maps the mouse position
                // (with z = 0) into that plane.
                Matrix4x4 otherMatrix = editor.ProjectionMatrix.Inverse * Program.window.EditingComponentInstance.transformation * editor.OriginalProjectionMatrix;
                Matrix4x4 otherMatrixInverse = otherMatrix.TransformationInverse;
                Vector2 pos = (otherMatrixInverse * new Vector3(input.MouseWorldPos, 0)).Vector2;

                // The old selection is cleared first, so the new part ends up as the only selected
                // item.
                Program.window.SelectedParts.Clear();
                Program.window.SelectedComponentInstances.Clear();
                Program.window.UpdateSelectedParts();

                Spline spline = new Spline();

                Vector2 handlePos = pos;
                // Both handles start on the grid point nearest the click, not on the raw mouse
                // position.
                handlePos = editor.FindNearestGridPoint(handlePos);
                Spline.Handle handle1 = spline.AddHandle(handlePos);
                handle1.smoothingType = Spline.SmoothingType.Sharp;
                handle1.segmentToNextHandleSmoothingType = Spline.SmoothingType.Sharp;
                // The == test needs Control alone. Control together with Shift leaves the handles
                // sharp.
                if (Control.ModifierKeys == Keys.Control)
                {
                    handle1.smoothingType = Spline.SmoothingType.Smooth;
                    handle1.segmentToNextHandleSmoothingType = Spline.SmoothingType.Smooth;
                }
                // The second handle sits at the same point as the first. With Control held, only
                // its own smoothing type becomes Smooth, and its segment type stays Sharp.
                Spline.Handle handle2 = spline.AddHandle(handlePos);
                handle2.smoothingType = Spline.SmoothingType.Sharp;
                handle2.segmentToNextHandleSmoothingType = Spline.SmoothingType.Sharp;
                if (Control.ModifierKeys == Keys.Control)
                {
                    handle2.smoothingType = Spline.SmoothingType.Smooth;
                }
                // The spline is left open, so the two handles form a segment, not a loop.
                spline.Closed = false;

                // The polygon is generated before the silhouette reaches the part.
                spline.GeneratePolygon();

                Silhouette silhouette = new Silhouette();
                silhouette.projection = editor.OriginalProjectionMatrix;
                silhouette.spline = spline;

                Part part = null;
                Part newPart = Program.window.CreatePart();

                Program.window.SelectedParts.Add(newPart);
                Program.window.UpdateSelectedParts();
                part = newPart;

                // The link is set both ways: the silhouette points to its part before the part
                // receives it.
                silhouette.part = part;
                part.ReceiveSilhouette(silhouette);

                // The radio button is checked as well, so the toolbar matches the active tool.
                Program.window.CurrentTool = Program.window.pointerTool;
                Program.window.pointerRadioButton.Checked = true;

                Program.window.InvalidateAll();
            }
        }
    }
}
