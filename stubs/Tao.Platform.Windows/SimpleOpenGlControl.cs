// Stand-in for Tao.Platform.Windows.SimpleOpenGlControl (the members Sil3D's MainWindow uses).
// Debian's own SimpleOpenGlControl asks Windows' GetDC for a device context and fails under
// Mono's X11 Windows Forms; this one makes a GLX context on the control's own X window instead:
// the X Display is Mono's System.Windows.Forms.XplatUIX11.DisplayHandle (internal, reached by
// reflection), the drawable is the control's Handle (the X window id under Mono/X11), and the
// GLX calls are Tao.Platform.X11's Glx (Debian's binding of libGL.so.1).
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Tao.Platform.X11;

namespace Tao.Platform.Windows
{
	public class SimpleOpenGlControl : UserControl
	{
		IntPtr display;
		IntPtr context;

		public SimpleOpenGlControl()
		{
			// GL draws the whole client area: no background erase, no Windows Forms double buffer
			// (it would blit its own bitmap over the GL picture).
			SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.Opaque | ControlStyles.ResizeRedraw, true);
			SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.DoubleBuffer, false);
			DoubleBuffered = false;
		}

		/// <summary>Creates the GLX context for this control's window and makes it current.</summary>
		public void InitializeContexts()
		{
			if (context != IntPtr.Zero)
				return;
			IntPtr window = Handle; // creates the X window if it is not there yet
			display = MonoDisplay();
			// GLX binds a context only to a window of the visual it was made for, so the context is
			// made for the visual Windows Forms gave the window.
			IntPtr visualInfo = VisualInfoOf(display, WindowVisualId(display, window));
			context = Glx.glXCreateContext(display, visualInfo, IntPtr.Zero, true);
			XFree(visualInfo);
			MakeCurrent();
		}

		/// <summary>Releases and destroys the GLX context.</summary>
		public void DestroyContexts()
		{
			if (context == IntPtr.Zero)
				return;
			if (Glx.glXGetCurrentContext() == context)
				Glx.glXMakeCurrent(display, IntPtr.Zero, IntPtr.Zero);
			Glx.glXDestroyContext(display, context);
			context = IntPtr.Zero;
		}

		/// <summary>Makes this control's context current on its window.</summary>
		public void MakeCurrent()
		{
			Glx.glXMakeCurrent(display, Handle, context);
		}

		/// <summary>Shows the back buffer.</summary>
		public void SwapBuffers()
		{
			if (context == IntPtr.Zero)
				return;
			Glx.glXSwapBuffers(display, Handle);
		}

		protected override void OnPaintBackground(PaintEventArgs e)
		{
			// nothing: the Paint handlers draw every pixel with GL
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			if (context == IntPtr.Zero)
			{
				base.OnPaint(e);
				return;
			}
			MakeCurrent();
			base.OnPaint(e); // the Paint event handlers draw with the context current
			SwapBuffers();
		}

		protected override void OnHandleDestroyed(EventArgs e)
		{
			// The context outlives a recreated window (MakeCurrent and SwapBuffers use the
			// current Handle); only let go of the window that is going away.
			if (context != IntPtr.Zero && Glx.glXGetCurrentContext() == context)
				Glx.glXMakeCurrent(display, IntPtr.Zero, IntPtr.Zero);
			base.OnHandleDestroyed(e);
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing) // not from the finalizer thread: the X display belongs to the UI thread
				DestroyContexts();
			base.Dispose(disposing);
		}

		// ---- X11 / GLX plumbing ----

		static IntPtr MonoDisplay()
		{
			Type x11 = typeof(Control).Assembly.GetType("System.Windows.Forms.XplatUIX11");
			return (IntPtr)x11.GetField("DisplayHandle", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public).GetValue(null);
		}

		// XVisualInfo (64-bit Xlib): Visual* visual; VisualID visualid; int screen; int depth; int class; ...
		const int XVisualInfoSize = 64;
		const int XVisualInfoVisualIdOffset = 8;
		// XWindowAttributes: int x, y, width, height, border_width, depth; Visual* visual; ...
		const int XWindowAttributesVisualOffset = 24;
		const int XWindowAttributesSize = 256; // larger than the struct (136 bytes)
		const long VisualIDMask = 0x1;

		static IntPtr WindowVisualId(IntPtr display, IntPtr window)
		{
			IntPtr attributes = Marshal.AllocHGlobal(XWindowAttributesSize);
			try
			{
				if (XGetWindowAttributes(display, window, attributes) == 0)
					return IntPtr.Zero;
				IntPtr visual = Marshal.ReadIntPtr(attributes, XWindowAttributesVisualOffset);
				return visual == IntPtr.Zero ? IntPtr.Zero : XVisualIDFromVisual(visual);
			}
			finally
			{
				Marshal.FreeHGlobal(attributes);
			}
		}

		static IntPtr VisualInfoOf(IntPtr display, IntPtr visualId)
		{
			IntPtr template = Marshal.AllocHGlobal(XVisualInfoSize);
			try
			{
				for (int i = 0; i < XVisualInfoSize; i += 8)
					Marshal.WriteInt64(template, i, 0);
				Marshal.WriteIntPtr(template, XVisualInfoVisualIdOffset, visualId);
				int count;
				IntPtr list = XGetVisualInfo(display, (IntPtr)VisualIDMask, template, out count);
				return count > 0 ? list : IntPtr.Zero;
			}
			finally
			{
				Marshal.FreeHGlobal(template);
			}
		}

		[DllImport("libX11.so.6")]
		static extern int XGetWindowAttributes(IntPtr display, IntPtr window, IntPtr attributes);

		[DllImport("libX11.so.6")]
		static extern IntPtr XVisualIDFromVisual(IntPtr visual);

		[DllImport("libX11.so.6")]
		static extern IntPtr XGetVisualInfo(IntPtr display, IntPtr mask, IntPtr template, out int count);

		[DllImport("libX11.so.6")]
		static extern int XFree(IntPtr data);
	}
}
