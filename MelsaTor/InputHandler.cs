/*
 * Tracks mouse position and button state for a Windows Forms control and fires prioritized events
 * when they change. Initialize must be called first, since it stores the control and hooks its
 * mouse events. The control's size, ScreenCenter and Zoom then drive the conversion between screen
 * and world coordinates. MouseOwner is cleared on every button press and release.
 */
using System;
using System.Windows.Forms;

namespace MelsaTor
{
    public class InputHandler
    {
        public PrioritizedEvent<LmbDownHandler> LmbDown = new PrioritizedEvent<LmbDownHandler>();
        public PrioritizedEvent<LmbUpHandler> LmbUp = new PrioritizedEvent<LmbUpHandler>();
        public PrioritizedEvent<RmbDownHandler> RmbDown = new PrioritizedEvent<RmbDownHandler>();
        public PrioritizedEvent<RmbUpHandler> RmbUp = new PrioritizedEvent<RmbUpHandler>();
        public PrioritizedEvent<MouseMoveHandler> MouseMove = new PrioritizedEvent<MouseMoveHandler>();

        public Control target;

        public Vector2 RenderBoxCenter
        {
            get { return new Vector2(target.Width/2.0, target.Height/2.0); }
        }

        public Vector2 RenderBoxSize
        {
            get { return new Vector2(target.Width, target.Height); }
        }

        public void Initialize(Control target)
        {
            this.target = target;
            target.MouseDown += renderBox_MouseDown;
            target.MouseMove += renderBox_MouseMove;
            target.MouseUp += renderBox_MouseUp;
        }

        public Vector2 MousePos
        {
            get { return mousePos; }
            set
            {
                if (value != mousePos)
                {
                    mousePos = value;
                    // Fires only when the position actually changes, passing this handler as the
                    // single argument.
                    MouseMove.Fire(new object[] {this});
                }
            }
        }

        public Vector2 MouseWorldPos
        {
            // The offset from the box center is scaled down by Zoom and added to ScreenCenter: an
            // 800x600 box, mouse at (500, 300), Zoom 2 and ScreenCenter (10, 0) give (60, 0).
            get { return ScreenCenter + (mousePos - RenderBoxCenter)/Zoom; }
        }

        public Vector2 ScreenSpaceToWorldSpace(Vector2 pos)
        {
            return ScreenCenter + (pos - RenderBoxCenter)/Zoom;
        }

        public Vector2 WorldSpaceToScreenSpace(Vector2 ws)
        {
            // The result is an offset from the render box center, not an absolute control
            // position: with ScreenCenter (10, 0) and Zoom 2, world (60, 0) gives (100, 0).
            return (ws - ScreenCenter)*Zoom;
        }

        public bool LmbState
        {
            get { return lmbState; }
            set
            {
                if (value != lmbState)
                {
                    lmbState = value;
                    if (lmbState)
                    {
                        // The owner is cleared before LmbDown fires, so a handler can claim the
                        // mouse for this press.
                        MouseOwner = null;
                        if (LmbDown != null)
                            LmbDown.Fire(new object[] {this});
                    }
                    else
                    {
                        if (LmbUp != null)
                            LmbUp.Fire(new object[] {this});
                        // The owner is cleared after LmbUp fires, so release handlers still see
                        // who owned the press.
                        MouseOwner = null;
                    }
                }
            }
        }

        public bool RmbState
        {
            get { return rmbState; }
            set
            {
                if (value != rmbState)
                {
                    rmbState = value;
                    if (rmbState)
                    {
                        MouseOwner = null;
                        if (RmbDown != null)
                            RmbDown.Fire(new object[] {this});
                    }
                    else
                    {
                        if (RmbUp != null)
                            RmbUp.Fire(new object[] {this});
                        MouseOwner = null;
                    }
                }
            }
        }

        public object MouseOwner
        {
            get { return mouseOwner; }
            set { mouseOwner = value; }
        }

        private void renderBox_MouseMove(object sender, MouseEventArgs e)
        {
            if (FlipMouseY)
                MousePos = new Vector2(e.X, target.Height - e.Y);
            else
                MousePos = new Vector2(e.X, e.Y);
        }

        public bool FlipMouseY;

        private void renderBox_MouseDown(object sender, MouseEventArgs e)
        {
            // Holds the Clicks value of the latest press, such as 2 for a double click.
            LastClickCount = e.Clicks;
            if (e.Button == MouseButtons.Left)
            {
                LmbState = true;
            }
            if (e.Button == MouseButtons.Right)
            {
                RmbState = true;
            }
            // Capturing keeps move and up events coming while the cursor is outside the control,
            // so a button release is not lost.
            target.Capture = true;
        }

        private void renderBox_MouseUp(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                LmbState = false;
            }
            if (e.Button == MouseButtons.Right)
            {
                RmbState = false;
            }
            target.Capture = false;
        }

        protected Vector2 mousePos;
        protected bool lmbState;
        protected bool rmbState;

        public int LastClickCount;

        //  shifting
        //  where the mouse cursor on the screen is trying to focus
        public Vector2 ScreenCenter = Vector2.ZERO;

        //  1 is normal zoom, higher numbers mean things zoom more
        public Double Zoom = 1;
        protected object mouseOwner;
    }
}
