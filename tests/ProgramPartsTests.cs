using System.Linq;
using System.Windows.Forms;
using MelsaTor;
using Sil3D;
using Xunit;

namespace Sil3D.Tests
{
	public static class ControlledSettings
	{
		[Controllable(Caption = "Size", Type = ControllableAttribute.ControllerType.Textbox, Min = 0, Max = 10, Integral = true)]
		public static int size = 5;
		[Controllable(Caption = "Shown", Type = ControllableAttribute.ControllerType.Checkbox)]
		public static bool shown;
		public static double notControlled;
	}

	public class ProgramPartsTests
	{
		[Fact]
		public void ControllerPanelEditsControllableStatics()
		{
			ControllerPanel panel = new ControllerPanel();
			panel.AddControllers(typeof(ControlledSettings));
			TextBox text = panel.Controls.OfType<TextBox>().Single();
			CheckBox check = panel.Controls.OfType<CheckBox>().Single();
			Assert.Equal("5", text.Text);
			Assert.Equal(25, check.Top - text.Top + 5);
			text.Text = "12.7";
			Assert.Equal(10, ControlledSettings.size);
			text.Text = "3.9";
			Assert.Equal(3, ControlledSettings.size);
			check.Checked = true;
			Assert.True(ControlledSettings.shown);
		}

		[Fact]
		public void StrokeMeasuresAndIntersectsItsOutline()
		{
			Stroke stroke = new Stroke();
			foreach (Vector2 p in new[] { new Vector2(0, 0), new Vector2(100, 0), new Vector2(100, 100), new Vector2(0, 100) })
				stroke.AddPoint(new Vector3(p, 0));
			Assert.Equal(300, stroke.Length());
			stroke.Closed = true;
			Assert.Equal(400, stroke.Length());
			Vector2 closest; double distance; int previous;
			stroke.FindClosestPoint(new Vector2(50, -10), out closest, out distance, out previous);
			Assert.Equal(new Vector2(50, 0), closest);
			Assert.Equal(10, distance, 9);
			Assert.Equal(0, previous);
			Assert.Equal(new[] { 100.0, 0.0 }, stroke.FindIntersectionsAtY(50).Select(v => v.X));
			GenSilhouette silhouette = GenSilhouette.FromPoints(Matrix4x4.IDENTITY, stroke.points.Select(p => p.Vector2).ToList());
			silhouette.Reverse();
			Assert.Equal(new Vector2(0, 0), silhouette.segments[0].a);
			Assert.Equal(new Vector2(0, 100), silhouette.segments[0].b);
		}
	}
}
