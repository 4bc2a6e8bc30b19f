using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using MelsaTor;

namespace Sil3D
{
	public class SetSubtractionTool : Tool
	{
		public const double SELECT_DISTANCE = 30; //arbitrary, can be changed later. Measured in pixels

		public override void OnEnable()
		{
			if (Program.window.SelectedParts.Count == 0)
			{ System.Windows.Forms.MessageBox.Show("You must select a stroke first", "Error"); Program.window.CurrentTool = Program.window.pointerTool; Program.window.pointerRadioButton.Checked = true; }
		}

		public override void LmbDown(InputHandler input)
		{
			if (Enabled && input.MouseOwner == null)
			{
				input.MouseOwner = this;
				Sil3DEditorPanel editor = input.target as Sil3DEditorPanel;

				List<SilhouetteInstance> silhouettes = Program.window.GenerateSilhouettesInView(editor.ProjectionMatrix);

				SilhouetteInstance closestSilhouette = null;
				double closestDistance = SELECT_DISTANCE / input.Zoom;

				//go through each silhouette and find which one is closest to the mouse
				foreach (SilhouetteInstance sil in silhouettes) if (!sil.selected && sil.selectable && !sil.isHint)
				{
						Polygon poly = sil.spline.SmoothPolygon;
						double distance = poly.contours[0].Distance(input.MouseWorldPos);
						if (distance < closestDistance)
						{
							closestDistance = distance;
							closestSilhouette = sil;
						}
					}
				if (closestSilhouette != null)
				{ //we found a silhouette close enough!

					if (closestSilhouette.partInstance.part.type != Part.Type.Root) //ensures that a subtraction part can't be subtracted from
					{ input.LmbState = false; System.Windows.Forms.MessageBox.Show("You cannot make a part a subtraction from a subtraction part (for simplicity's sake).", "Error"); return; }

					//do this to all selected parts!
					foreach (Part part in Program.window.SelectedParts)
					{
						part.type = Part.Type.Subtraction;
						part.targetId = closestSilhouette.partInstance.part.ID;
					}

					//clean up
					Program.window.RebuildSelectedParts();
					Program.window.ConstructPart(closestSilhouette.partInstance.part);
					Program.window.InvalidateAll();
					Program.window.CurrentTool = Program.window.pointerTool;
					Program.window.pointerRadioButton.Checked = true;
				}
				else
				{ //we couldn't find any silhouette to subtract it fromm. Make it a root then, if it's a subtraction.
					bool anySubtractions = false;
					foreach (Part part in Program.window.SelectedParts)
					{
						if (part.type != Part.Type.Root)
						{ part.type = Part.Type.Root; anySubtractions = true; Program.window.AllParts.Where(p => p.ID == part.targetId).ToList().ForEach(Program.window.ConstructPart); }
						if (anySubtractions) { Program.window.CurrentTool = Program.window.pointerTool; Program.window.pointerRadioButton.Checked = true; }
					}
					Program.window.RebuildSelectedParts();
					Program.window.InvalidateAll();
				}
			}
		}
	}
}
