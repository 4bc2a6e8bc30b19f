using System;
using System.Linq;
using MelsaTor;


namespace Sil3D
{ //an instantiation of a silhouette from a part - forms the view of the part
	public class SilhouetteInstance
	{
		public Silhouette originalSilhouette;
		public Matrix4x4 projectionIntoEditorSpace;

		public PartInstance partInstance;

		public Spline spline; //this isn't const at all! It can be changed.
		public bool mirrored;
		public bool selected;
		public bool editable; //are you allowed to change this part?
		public bool selectable; //can you click on it?
		public bool isHint; //This part is "hinting at" something else
							//higher depths appear behind lower depths.
							//Eg: depth == 0 is drawn last
		public double depth;


		public Polygon boundedPolygon; //the polygon bounded by this silhouette - after it's intersected within the tree.

		public void Select()
		{
			if (Program.window.EditingComponentInstance == partInstance.componentInstance)
			{
				if (!Program.window.SelectedParts.Contains(partInstance.part))
				{ Program.window.SelectedParts.Add(partInstance.part); Program.window.UpdateSelectedParts(); }
			}
			else
				for (ComponentInstance comp = partInstance.componentInstance; comp != Program.window.worldInstance; comp = comp.parent)
					if (comp.parent == Program.window.EditingComponentInstance && !Program.window.SelectedComponentInstances.Contains(comp))
					{ Program.window.SelectedComponentInstances.Add(comp); Program.window.UpdateSelectedParts(); break; }
		}

		//splines received here when you edit the stroke and change the spline
		public void ReceiveSpline(Spline spline)
		{
			Silhouette sil = new Silhouette();
			sil.projection = originalSilhouette.projection;

			if (spline != null)
			{
				spline = new Spline(spline); //deep copy
				spline.ApplyTransformation(projectionIntoEditorSpace.TransformationInverse);
			}

			sil.spline = spline;

			partInstance.part.ReceiveSilhouette(sil);
		}
	}
}
