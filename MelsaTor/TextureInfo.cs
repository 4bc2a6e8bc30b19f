namespace MelsaTor
{
	/// <summary>
	/// An OpenGL texture loaded by sGl: its id, size in pixels, file and, if asked for, its bitmap.
	/// </summary>
	public class TextureInfo
	{
		public int id;
		public Point2 size;
		public string filename;
		public System.Drawing.Bitmap bmp;
	}
}
