/*
 * Holds a box plus a rotation angle and builds grab handles around it. Dragging a handle makes a
 * new box through GenerateTransformBoxIfHandleMoved. GenerateTransformTo then gives the matrix
 * mapping the old box onto the new one. Handles must exist before a move, because the new box
 * keeps a rotation handle only if Handles holds nine.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Forms;
using MelsaTor;
namespace Sil3D
{
	public class TransformBox
	{
		public BoundingBox2 boundingBox;
		public Angle angle = Angle.ZERO;
		public List<Handle> Handles;
		public Sil3DEditorPanel editor;
		
		public class Handle
		{
			public enum Type
			{
    			Corner,
				Side,
    			Rotate
			}
			public Type type;
			public int index;
			public Vector2 pos;
		}
		/// <summary>
		/// Handles 0-3 are corners and 4-7 are midpoints between corner i and i+1, all rotated
		/// about the center; handle 8 lies along the angle at half the width plus 20/zoom, e.g.
		/// width 100 and zoom 2 gives 60.
		/// </summary>
		public void GenerateHandles(bool allowRotation)
		{
			var handles = new List<Handle>();
			for (int i=0; i<4; i++)
			{
				Handle handle = new Handle();
				handle.index = i;
				Vector2 dir = boundingBox.Corners[i] - boundingBox.Center;
				handle.pos = boundingBox.Center + angle.RotateVector(dir);
				handle.type = Handle.Type.Corner;
				handles.Add(handle);
			}
			for (int i=0; i<4; i++)
			{
				Handle handle = new Handle();
				handle.index = 4+i;
				Vector2 middle = (boundingBox.Corners[i] + boundingBox.Corners[(i+1)%4])/2;
				Vector2 dir = middle - boundingBox.Center;
				handle.pos = boundingBox.Center + angle.RotateVector(dir);
				handle.type = Handle.Type.Side;
				handles.Add(handle);
			}
			if (allowRotation)
			{
				Handle handle = new Handle();
				handle.pos = boundingBox.Center + angle.ToVector()*(boundingBox.Side.X*0.5+20.0/editor.input.Zoom);
				handle.index = 8;
				handles.Add(handle);
			}
			Handles = handles;
		}
		public TransformBox GenerateTransformBoxIfHandleMoved(Handle h, Vector2 newPos)
		{
			var r = new TransformBox();
			r.editor = editor;
			r.angle = new Angle(angle.ToVector());
			r.boundingBox = new BoundingBox2(boundingBox);
			// Corner and side handles write newPos straight into min or max in unrotated box
			// coordinates.
			if (h.index == 0)
			{
				r.boundingBox.min.X = newPos.X;
				r.boundingBox.min.Y = newPos.Y;
			}
			else if (h.index == 1)
			{
				r.boundingBox.min.X = newPos.X;
				r.boundingBox.max.Y = newPos.Y;
			}
			else if (h.index == 2)
			{
				r.boundingBox.max.X = newPos.X;
				r.boundingBox.max.Y = newPos.Y;
			}
			else if (h.index == 3)
			{
				r.boundingBox.max.X = newPos.X;
				r.boundingBox.min.Y = newPos.Y;
			}
			else if (h.index == 4)
			{
				r.boundingBox.min.X = newPos.X;
			}
			else if (h.index == 5)
			{
				r.boundingBox.max.Y = newPos.Y;
			}
			else if (h.index == 6)
			{
				r.boundingBox.max.X = newPos.X;
			}
			else if (h.index == 7)
			{
				r.boundingBox.min.Y = newPos.Y;
			}
			else if (h.index == 8)
			{
				// Snaps to multiples of π/64: 0.1 rad divided by about 0.0491 is 2.04, which
				// rounds to 2, giving about 0.098 rad.
				Angle a = new Angle(newPos-boundingBox.Center);
				double snapStep = Math.PI/64;
				double n = a.ToRadians();
				n/=snapStep;
				n = Math.Round(n);
				n*=snapStep;
				r.angle = new Angle(n);
			}
			r.GenerateHandles(Handles.Count == 9);
			return r;
		}
		public Matrix4x4 GenerateTransformTo(TransformBox r)
		{
			// Built right to left: move the old center to the origin, undo the old angle, scale,
			// apply the new angle, and move to the new center. Holding Shift scales uniformly by
			// the width ratio, e.g. 100 to 200 gives 2; otherwise each axis scales separately and
			// Z keeps 1.
			Matrix4x4 m = Matrix4x4.IDENTITY;
			m = Matrix4x4.TranslationMatrix(new Vector3(-boundingBox.Center,0));
			m = Matrix4x4.RotationMatrixZ(-angle.ToRadians())*m;
			if (Control.ModifierKeys == Keys.Shift)
			{
				var s = r.boundingBox.Side.X/boundingBox.Side.X;
				m = Matrix4x4.ScaleMatrix(s)*m;
			}
			else
			{
				m = Matrix4x4.ScaleMatrix(new Vector3(r.boundingBox.Side/boundingBox.Side,1))*m;
			}
			m = Matrix4x4.RotationMatrixZ(r.angle.ToRadians())*m;
			m = Matrix4x4.TranslationMatrix(new Vector3(r.boundingBox.Center,0))*m;
			return m;
		}
	}
}
