/*
 * Mouse tool where a left click zooms in and a right click zooms out. It claims the mouse only
 * when enabled and when nothing else owns it. Over a 2D editor panel, it first moves the shared
 * editor view centre to line up with the clicked point, and Alt swaps the direction. Anywhere else
 * it scales the 3D zoom by a fixed factor, and Control makes that step smaller.
 */
using System;
using System.Windows.Forms;
using MelsaTor;

namespace Sil3D
{
	public class ZoomTool : Tool
	{
		public override void LmbDown(InputHandler input)
		{
			if (Enabled && input.MouseOwner == null)
			{
				input.MouseOwner = this;
				if (input.target is Sil3DEditorPanel)
				{
					Sil3DEditorPanel e = input.target as Sil3DEditorPanel;
					Vector3 fp = e.SilhouetteSpaceToWorldSpace(input.MouseWorldPos);
					// This line passes through the clicked point along the panel's depth axis.
					Line line = new Line(fp, e.ProjectionMatrix * Vector3.UNIT_Z);
					// Taking the point on that line nearest the old centre moves the centre only
					// across the view, keeping its depth.
					fp = line.NearestPointOnLine(Program.window.EditorsViewCenter);
					Program.window.EditorsViewCenter = fp;

					if (Control.ModifierKeys == Keys.Alt) Program.window.EditorZoomOut();
					else Program.window.EditorZoomIn();
				}
				else
				{
					// A factor of e^0.5 is about 1.649; with Control it becomes (1.649 + 3)/4,
					// about 1.162.
					double zoomAmount = Math.Exp(0.5);
					if (Control.ModifierKeys == Keys.Control)
						zoomAmount = (zoomAmount + 3) / 4; //this makes it so that we have the same factor of change, but only 1/4 the amount changes
					Program.window.zoom3D *= zoomAmount;
					Program.window.InvalidateRenderBox();
				}
			}
		}

		public override void RmbDown(InputHandler input)
		{
			if (Enabled && input.MouseOwner == null)
			{
				input.MouseOwner = this;
				if (input.target is Sil3DEditorPanel)
				{
					Sil3DEditorPanel e = input.target as Sil3DEditorPanel;
					Vector3 fp = e.SilhouetteSpaceToWorldSpace(input.MouseWorldPos);
					Line line = new Line(fp, e.ProjectionMatrix * Vector3.UNIT_Z);
					fp = line.NearestPointOnLine(Program.window.EditorsViewCenter);
					Program.window.EditorsViewCenter = fp;

					if (Control.ModifierKeys == Keys.Alt) Program.window.EditorZoomIn();
					else Program.window.EditorZoomOut();
				}
				else
				{
					// A factor of e^-0.5 is about 0.607; with Control it becomes (0.607 + 3)/4,
					// about 0.902.
					double zoomAmount = Math.Exp(-0.5);
					if (Control.ModifierKeys == Keys.Control)
						zoomAmount = (zoomAmount + 3) / 4; //this makes it so that we have the same factor of change, but only 1/4 the amount changes
					Program.window.zoom3D *= zoomAmount;
					Program.window.UpdateRenderBox();
				}
			}
		}
	}
}
