/*
 * Pans all editors by dragging. A press records the world position and claims the mouse. Each move
 * shifts the shared view center against the mouse delta, turned into 3D by the projection's
 * rotation.
 */
using MelsaTor;
using Tao.OpenGl;

namespace Sil3D
{
    public class PanViewTool : Tool
    {
        public Vector2 dragStart = Vector2.ZERO;

        public override void LmbDown(InputHandler input)
        {
            base.LmbDown(input);
            if (!Enabled)
                return;
            if (input.MouseOwner == null)
            {
                input.MouseOwner = this;
                dragStart = input.MouseWorldPos;
            }
        }

        public override void MouseMove(InputHandler input)
        {
            if (input.MouseOwner == this && input.target is Sil3DEditorPanel)
            {
                Sil3DEditorPanel editor = (Sil3DEditorPanel)input.target;
                // The negation moves the view center opposite to the mouse, so the content follows
                // the cursor.
                Vector3 trans = -(editor.ProjectionMatrix.RotationPart * new Vector3(input.MouseWorldPos - dragStart, 0));
                Program.window.EditorsViewCenter += trans;
                // dragStart is reset after every step, so each move applies only its own delta.
                dragStart = input.MouseWorldPos;
                Program.window.UpdateAll();
            }
        }
    }
}
