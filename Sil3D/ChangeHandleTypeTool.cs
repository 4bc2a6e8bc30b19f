using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Tao.OpenGl;
using Tao.Platform.Windows;
using MelsaTor;

namespace Sil3D
{
	public class ChangeHandleTypeTool : Tool
	{
		public const double EDIT_HANDLE_DISTANCE = 10; //in pixels

		public override void LmbDown(InputHandler input)
		{
			if (Enabled && Program.window.SelectedParts.Count > 0)
			{
				Sil3DEditorPanel editor = input.target as Sil3DEditorPanel;

				List<SilhouetteInstance> silhouettes = Program.window.GenerateSilhouettesInView(editor.ProjectionMatrix);


				//FIND OUT WHICH HANDLE WE'RE EDITING

				//First find the closest handle
				var handles = from s in silhouettes where s.selected && s.editable from h in s.spline.handles select h;
				Spline.Handle closestHandle = handles.ArgMin(h => h.position.DistanceSq(input.MouseWorldPos));
				if (closestHandle == null)
					return;
				double closestHandleDistance = closestHandle.position.Distance(input.MouseWorldPos);

				SilhouetteInstance closestHandleSil = silhouettes.First(s => s.spline.handles.Contains(closestHandle));

				//Find the closest line connected to a handle
				SilhouetteInstance closestEdgeSil = null;
				double minDist = double.MaxValue;
				Spline.Handle closestEdgeHandle = null;
				foreach (SilhouetteInstance sil in silhouettes) if (sil.selected && sil.editable)
						foreach (Spline.Handle h in sil.spline.handles)
						{
							List<Edge2> edges = h.associatedSmoothedEdges;
							double d = edges.Min(e => e.LineSegment2.NearestPointOnSegment(input.MouseWorldPos).Distance(input.MouseWorldPos));
							if (d < minDist) { closestEdgeHandle = h; closestEdgeSil = sil; minDist = d; }
						}

				double distToClosestHandle = closestHandle.position.Distance(input.MouseWorldPos);
				if (distToClosestHandle < minDist + 5 && distToClosestHandle * input.Zoom < EDIT_HANDLE_DISTANCE)
				{//We're closer to the handle than the closest edge
					if (closestHandle.smoothingType == Spline.SmoothingType.Smooth) //if it's currently smooth
						closestHandle.smoothingType = Spline.SmoothingType.Sharp; //then change to poly
					else //if it's currently poly
					{
						closestHandle.smoothingType = Spline.SmoothingType.Smooth;
						var prevHandle = closestHandleSil.spline.handles.GetCircularOffset(closestHandle, -1);
						if (prevHandle.segmentToNextHandleSmoothingType == Spline.SmoothingType.Sharp && closestHandle.segmentToNextHandleSmoothingType == Spline.SmoothingType.Sharp)
						{ prevHandle.segmentToNextHandleSmoothingType = Spline.SmoothingType.Smooth; closestHandle.segmentToNextHandleSmoothingType = Spline.SmoothingType.Smooth; }
					}

					closestHandleSil.spline.UpdateHandleTypes();
					closestHandleSil.spline.GeneratePolygon();
					closestHandleSil.ReceiveSpline(closestHandleSil.spline);
					Program.window.ConstructPart(closestHandleSil.partInstance.part);
					Program.window.InvalidateAll();
				}
				else
				if (minDist * input.Zoom < EDIT_HANDLE_DISTANCE)
				{ //we're closer to the edge than the closest handle!
					if (closestEdgeHandle.segmentToNextHandleSmoothingType == Spline.SmoothingType.Smooth) //if it's currently smooth
						closestEdgeHandle.segmentToNextHandleSmoothingType = Spline.SmoothingType.Sharp; //then change to poly
					else
					{ //it's currently poly
						closestEdgeHandle.segmentToNextHandleSmoothingType = Spline.SmoothingType.Smooth; //make it smooth
																						   //make the next and previous handle smooth, which will cause bending around handles like that to look nicer
						Spline.Handle nextHandle = closestEdgeSil.spline.handles.GetCircularOffset(closestEdgeHandle, 1);
						if (closestEdgeHandle.smoothingType == Spline.SmoothingType.Sharp && nextHandle.smoothingType == Spline.SmoothingType.Sharp)
						{ closestEdgeHandle.smoothingType = Spline.SmoothingType.Smooth; nextHandle.smoothingType = Spline.SmoothingType.Smooth; }
					}

					closestEdgeSil.spline.UpdateHandleTypes();
					closestEdgeSil.spline.GeneratePolygon();
					closestEdgeSil.ReceiveSpline(closestEdgeSil.spline);
					Program.window.ConstructPart(closestEdgeSil.partInstance.part);
					Program.window.InvalidateAll();
				}



			}
		}
	}
}
