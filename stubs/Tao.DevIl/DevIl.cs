// Stand-in for the Tao.DevIl binding (classes Tao.DevIl.Il and Tao.DevIl.Ilut).
// Only the members that MelsaTor's sGl.cs calls, as P/Invokes into Debian's DevIL
// (package libdevil1c2: libIL.so.1 and libILUT.so.1). Constant values are DevIL's
// own, from IL/il.h and IL/ilut.h. ILboolean is an unsigned char, ILuint/ILenum are
// 32-bit, ILsizei is size_t, and file names are char strings (DevIL built without _UNICODE).
using System;
using System.Runtime.InteropServices;

namespace Tao.DevIl
{
	public static class Il
	{
		const string Lib = "libIL.so.1";

		public const int IL_BGRA = 0x80E1;
		public const int IL_UNSIGNED_BYTE = 0x1401;
		public const int IL_IMAGE_WIDTH = 0x0DE4;
		public const int IL_IMAGE_HEIGHT = 0x0DE5;

		[DllImport(Lib, EntryPoint = "ilInit")]
		public static extern void ilInit();

		[DllImport(Lib, EntryPoint = "ilShutDown")]
		public static extern void ilShutDown();

		[DllImport(Lib, EntryPoint = "ilGenImages")]
		static extern void ilGenImagesNative(UIntPtr num, out int images);

		public static void ilGenImages(int num, out int images)
		{
			ilGenImagesNative((UIntPtr)(uint)num, out images);
		}

		[DllImport(Lib, EntryPoint = "ilBindImage")]
		public static extern void ilBindImage(int image);

		[DllImport(Lib, EntryPoint = "ilLoadImage")]
		[return: MarshalAs(UnmanagedType.U1)]
		public static extern bool ilLoadImage([MarshalAs(UnmanagedType.LPStr)] string fileName);

		[DllImport(Lib, EntryPoint = "ilGetInteger")]
		public static extern int ilGetInteger(int mode);

		[DllImport(Lib, EntryPoint = "ilCopyPixels")]
		public static extern int ilCopyPixels(int xOff, int yOff, int zOff, int width, int height, int depth, int format, int type, IntPtr data);

		[DllImport(Lib, EntryPoint = "ilDeleteImage")]
		public static extern void ilDeleteImage(int image);
	}

	public static class Ilut
	{
		const string Lib = "libILUT.so.1";

		public const int ILUT_OPENGL = 0;

		[DllImport(Lib, EntryPoint = "ilutInit")]
		public static extern void ilutInit();

		[DllImport(Lib, EntryPoint = "ilutRenderer")]
		[return: MarshalAs(UnmanagedType.U1)]
		public static extern bool ilutRenderer(int renderer);

		[DllImport(Lib, EntryPoint = "ilutGLBindTexImage")]
		public static extern int ilutGLBindTexImage();
	}
}
