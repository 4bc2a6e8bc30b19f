/*
 * Exercises the library's Windows Forms pieces: InputHandler's handler dispatch and coordinate
 * mapping, texture loading inside a live OpenGL context, and the named Timing stopwatches. Tests
 * that create controls run their body through OnUiThread, which gives each one a fresh STA thread
 * and carries any failure back to the xUnit thread. Pad turns plain coordinates into the mouse
 * events a real control would raise, so the InputHandler attached to it reacts as it would to a
 * user.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using MelsaTor;
using Tao.Platform.Windows;
using Xunit;
using static Sil3D.Tests.Near;

namespace Sil3D.Tests
{
	// textures, mouse input, timers: Windows Forms work on an STA thread
	[Collection("Library")]
	public class LibraryUiTests
	{
		/// <summary>
		/// Runs the body on a new STA thread and waits for it. An exception is caught on that
		/// thread and rethrown here, wrapped, so it fails the test instead of ending the process as
		/// an unhandled thread exception would.
		/// </summary>
		static void OnUiThread(Action test)
		{
			Exception error = null;
			Thread t = new Thread(() => { try { test(); } catch (Exception e) { error = e; } });
			t.SetApartmentState(ApartmentState.STA);
			t.Start();
			t.Join();
			if (error != null) throw new Exception(error.Message, error);
		}

		class Pad : Control
		{
			public void Mouse(bool down, MouseButtons b, int x, int y)
			{
				var e = new MouseEventArgs(b, 1, x, y, 0);
				// Button None stands for a plain move; otherwise the flag picks down or up.
				if (b == 0) OnMouseMove(e); else if (down) OnMouseDown(e); else OnMouseUp(e);
			}
		}

		[Fact]
		public void PressFiresHandlersInPriorityOrder()
		{
			OnUiThread(() =>
			{
				Pad pad = new Pad { Width = 800, Height = 600 };
				InputHandler input = new InputHandler { Zoom = 2, ScreenCenter = P(10, 0) };
				input.Initialize(pad);
				var log = new List<string>();
				// Priority 5 handlers run before priority 1, and of equal priority the one added
				// first runs first; the MouseOwner that "high" sets stays visible to later
				// handlers and to the following LmbUp.
				input.LmbDown.AddDelegate(i => log.Add("low " + i.MouseWorldPos), 1);
				input.LmbDown.AddDelegate(i => { log.Add("high " + i.MouseWorldPos); i.MouseOwner = "high"; }, 5);
				input.LmbDown.AddDelegate(i => log.Add("high2 " + i.MouseOwner), 5);
				input.LmbUp.AddDelegate(i => log.Add("up " + i.MouseOwner), 0);
				input.RmbDown.AddDelegate(i => log.Add("right"), 0);
				input.MouseMove.AddDelegate(i => log.Add("move " + i.MousePos), 0);
				pad.Mouse(false, MouseButtons.None, 500, 300);
				pad.Mouse(false, MouseButtons.None, 500, 300); // no change, no event
				pad.Mouse(true, MouseButtons.Left, 500, 300);
				pad.Mouse(false, MouseButtons.Left, 500, 300);
				pad.Mouse(true, MouseButtons.Right, 500, 300);
				// Taking the pad's centre as (400, 300), with Zoom 2 and ScreenCenter (10, 0), the
				// press at (500, 300) maps to ((500 − 400) / 2 + 10, 0) = (60, 0).
				Assert.Equal(new[] { "move (500, 300)", "high (60, 0)", "high2 high", "low (60, 0)", "up high", "right" }, log);
				// (60 − 10) × 2 = 100: the world point comes back as an offset from the pad's
				// centre.
				Assert.Equal(P(100, 0), input.WorldSpaceToScreenSpace(P(60, 0)));
				Assert.Equal(P(60, 0), input.ScreenSpaceToWorldSpace(P(500, 300)));
				input.FlipMouseY = true;
				// Flipped, y is measured from the bottom: 600 − 100 = 500.
				pad.Mouse(false, MouseButtons.None, 500, 100);
				Assert.Equal(P(500, 500), input.MousePos);
				pad.Dispose();
			});
		}

		[Fact]
		public void PngLoadsAsATextureOfItsSize()
		{
			// A GUID name keeps runs from sharing the file; the finally block removes it even when
			// an assertion fails.
			string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".png");
			using (Bitmap bmp = new Bitmap(7, 5)) bmp.Save(file, ImageFormat.Png);
			try
			{
				OnUiThread(() =>
				{
					using (Form f = new Form { Width = 200, Height = 200 })
					{
						SimpleOpenGlControl gl = new SimpleOpenGlControl { Dock = DockStyle.Fill };
						f.Controls.Add(gl);
						f.Show();
						// The form is shown and the contexts initialised before LoadTexture, since
						// OpenGL calls need a current context.
						gl.InitializeContexts();
						TextureInfo t = sGl.LoadTexture(file);
						Assert.Equal(new Point(7, 5), t.size.Point);
						Assert.True(t.id > 0);
						Mesh.Submesh s = new Mesh.Submesh { material = new Mesh.Material { diffuse = new MyColor(1, 0, 0, 0.5) } };
						s.RenderGL(1);
						Assert.Equal(new MyColor(1, 0, 0, 0.5), s.material.diffuse); // rendering keeps the material's colour
					}
				});
			}
			finally { File.Delete(file); }
		}

		[Fact]
		public void TimersAccumulate()
		{
			// A unique name keeps this timer apart from timers that other tests start.
			string name = "timer " + Guid.NewGuid();
			Timing.StartTimer(name); Thread.Sleep(30); Timing.StopTimer(name);
			Timing.StopTimer(name + "?"); // unknown: nothing happens
			Timing.StartTimer(name); Thread.Sleep(30); Timing.StopTimer(name);
			// Two 30 ms runs add up to about 60; the lower bound of 55 leaves room for timer
			// granularity while still failing if the second run replaced the first.
			Assert.InRange(Timing.timers[name].ElapsedMilliseconds, 55, 9999);
		}
	}
}
