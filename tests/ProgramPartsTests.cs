/*
 * Covers two program pieces outside the main window flow: ControllerPanel, which builds text boxes
 * and check boxes for static fields marked Controllable and writes edits back to them, and Stroke,
 * the drawn polyline with its measuring, closest-point, intersection, resampling, loop finding and
 * rendering. The fill test renders into a 100 × 100 orthographic viewport, one unit per pixel, and
 * reads pixels back to see what was drawn.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using MelsaTor;
using Sil3D;
using Tao.OpenGl;
using Tao.Platform.Windows;
using Xunit;

namespace Sil3D.Tests
{
	public static class ControlledSettings
	{
		/// <summary>
		/// Min, Max and Integral bound what the text box writes back: 12.7 is clamped to 10 and 3.9
		/// cut to 3.
		/// </summary>
		[Controllable(Caption = "Size", Type = ControllableAttribute.ControllerType.Textbox, Min = 0, Max = 10, Integral = true)]
		public static int size = 5;
		[Controllable(Caption = "Shown", Type = ControllableAttribute.ControllerType.Checkbox)]
		public static bool shown;
		[Controllable(Caption = "Scale", Type = ControllableAttribute.ControllerType.Textbox, Min = -10, Max = 10)]
		public static double scale = 1;
		public static double notControlled;
	}

	public class ProgramPartsTests
	{
		[Fact]
		public void ControllerPanelEditsControllableStatics()
		{
			ControllerPanel panel = new ControllerPanel();
			panel.AddControllers(typeof(ControlledSettings));
			// size is declared first, and its text box shows its value 5.
			TextBox text = panel.Controls.OfType<TextBox>().First();
			CheckBox check = panel.Controls.OfType<CheckBox>().Single();
			Assert.Equal("5", text.Text);
			// The check box sits 20 below the text box, one row down.
			Assert.Equal(25, check.Top - text.Top + 5);
			text.Text = "12.7";
			Assert.Equal(10, ControlledSettings.size);
			text.Text = "3.9";
			// 3.9 is truncated, not rounded, for the integral field.
			Assert.Equal(3, ControlledSettings.size);
			check.Checked = true;
			Assert.True(ControlledSettings.shown);
			// typed keystroke by keystroke, a partial entry is neither rewritten nor reverted
			TextBox scale = panel.Controls.OfType<TextBox>().Last();
			scale.Text = "";
			foreach (char c in "-2.5")
				scale.Text += c;
			Assert.Equal("-2.5", scale.Text);
			Assert.Equal(-2.5, ControlledSettings.scale);
		}

		[Fact]
		public void StrokeMeasuresAndIntersectsItsOutline()
		{
			Stroke stroke = new Stroke();
			foreach (Vector2 p in new[] { new Vector2(0, 0), new Vector2(100, 0), new Vector2(100, 100), new Vector2(0, 100) })
				stroke.AddPoint(new Vector3(p, 0));
			// Open, the length runs over three edges, 3 × 100 = 300; LengthAtIndex(1) is the
			// length up to the second point.
			Assert.Equal(300, stroke.Length());
			Assert.Equal(100, stroke.LengthAtIndex(1));
			stroke.Closed = true;
			// Closing adds the edge back to the start: 400.
			Assert.Equal(400, stroke.Length());
			Vector2 closest; double distance; int previous;
			// (50, −10) is 10 below the first edge, whose start point is index 0.
			stroke.FindClosestPoint(new Vector2(50, -10), out closest, out distance, out previous);
			Assert.Equal(new Vector2(50, 0), closest);
			Assert.Equal(10, distance, 9);
			Assert.Equal(0, previous);
			// At y = 50 the edge x = 100 is found first and the closing edge x = 0 second, in
			// point order.
			Assert.Equal(new[] { 100.0, 0.0 }, stroke.FindIntersectionsAtY(50).Select(v => v.X));
			GenSilhouette silhouette = GenSilhouette.FromPoints(Matrix4x4.IDENTITY, stroke.points.Select(p => p.Vector2).ToList());
			// Reversed, the last segment (0, 100)→(0, 0) comes first and runs the other way.
			silhouette.Reverse();
			Assert.Equal(new Vector2(0, 0), silhouette.segments[0].a);
			Assert.Equal(new Vector2(0, 100), silhouette.segments[0].b);
			// resampling keeps an open stroke's end and a closed stroke's corners
			Stroke line = new Stroke();
			line.AddPoint(new Vector3(0, 0, 0));
			line.AddPoint(new Vector3(100, 0, 0));
			line.ResamplePoints(3);
			// Three points over 100 units: spacing 50, with both ends kept.
			Assert.Equal(new[] { 0.0, 50, 100 }, line.points.Select(p => p.X));
			stroke.ResamplePoints(4);
			// 400 around in four steps of 100 lands back on the corners.
			Assert.Equal(new[] { new Vector2(0, 0), new Vector2(100, 0), new Vector2(100, 100), new Vector2(0, 100) }, stroke.points.Select(p => p.Vector2));
		}

		[Fact]
		public void StrokeFillsTheLoopItCloses()
		{
			Ui.Run(w =>
			{
				using (Form f = new Form { Width = 200, Height = 200 })
				{
					SimpleOpenGlControl gl = new SimpleOpenGlControl { Dock = DockStyle.Fill };
					f.Controls.Add(gl);
					f.Show();
					gl.InitializeContexts();
					// A 100 × 100 viewport with an orthographic 0..100 projection makes one unit
					// one pixel, so stroke coordinates can be read back as pixel positions.
					Gl.glViewport(0, 0, 100, 100);
					Gl.glMatrixMode(Gl.GL_PROJECTION);
					Gl.glLoadIdentity();
					Gl.glOrtho(0, 100, 0, 100, -1, 1);
					Gl.glClear(Gl.GL_COLOR_BUFFER_BIT);
					// a lasso: the tail crosses the start near (20, 20), closing the square 20..80
					Func<Stroke, Stroke> lasso = stroke =>
					{
						// The last segment (21, 20)→(10, 20) crosses the first at (20, 20), so the
						// loop is the square 20..80 and the tails outside it stay unfilled.
						foreach (Vector2 p in new[] { new Vector2(20, 10), new Vector2(20, 80), new Vector2(80, 80), new Vector2(80, 20), new Vector2(21, 20), new Vector2(10, 20) })
							stroke.AddPoint(new Vector3(p, 0));
						return stroke;
					};
					lasso(new Stroke { fillColor = Color.Green }).Render();
					// The loop found has four points.
					Assert.Equal(4, lasso(new Stroke()).FindLoop().points.Count);
					byte[] px = new byte[3];
					// Reads one pixel into the shared 3-byte buffer as red, green, blue.
					Func<int, int, Color> at = (x, y) => { Gl.glReadPixels(x, y, 1, 1, Gl.GL_RGB, Gl.GL_UNSIGNED_BYTE, px); return Color.FromArgb(px[0], px[1], px[2]); };
					// Color.Green is (0, 128, 0); (90, 50) lies right of the loop and (50, 10)
					// below it.
					Assert.Equal(Color.FromArgb(0, 128, 0), at(50, 50));
					Assert.Equal(Color.FromArgb(0, 0, 0), at(90, 50));
					Assert.Equal(Color.FromArgb(0, 0, 0), at(50, 10));
					// the line takes the stroke's colour; with no fill colour nothing is filled or logged
					int logged = Logging.log.messages.Count;
					Stroke line = new Stroke { color = Color.Red };
					// The .5 offsets put the line through the middle of pixel row 95.
					line.AddPoint(new Vector3(10.5, 95.5, 0));
					line.AddPoint(new Vector3(90.5, 95.5, 0));
					line.Render();
					Assert.Equal(Color.FromArgb(255, 0, 0), at(50, 95));
					Gl.glClear(Gl.GL_COLOR_BUFFER_BIT);
					lasso(new Stroke()).Render();
					Assert.Equal(Color.FromArgb(0, 0, 0), at(50, 50));
					Assert.Equal(logged, Logging.log.messages.Count);
					// a closed stroke is its own loop
					Stroke square = new Stroke { fillColor = Color.Red, Closed = true };
					foreach (Vector2 p in new[] { new Vector2(30, 30), new Vector2(70, 30), new Vector2(70, 70), new Vector2(30, 70) })
						square.AddPoint(new Vector3(p, 0));
					square.Render();
					Assert.Equal(Color.FromArgb(255, 0, 0), at(50, 50));
					// a figure eight has no single loop
					Stroke eight = new Stroke { fillColor = Color.Red };
					// The segments (10, 10)→(90, 90) and (90, 10)→(10, 90) cross at (50, 50),
					// giving two lobes.
					foreach (Vector2 p in new[] { new Vector2(10, 10), new Vector2(90, 90), new Vector2(90, 10), new Vector2(10, 90) })
						eight.AddPoint(new Vector3(p, 0));
					eight.Render();
					Assert.Equal("Flood-filling error", Logging.log.messages.Last());
				}
			});
		}
	}
}
