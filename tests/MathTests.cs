using System;
using MelsaTor;
using Xunit;

namespace Sil3D.Tests
{
	public class MathTests
	{
		[Fact]
		public void MatrixInverseUndoesTransform()
		{
			Matrix4x4 m = Matrix4x4.TranslationMatrix(new Vector3(1, 2, 3)) * Matrix4x4.RotationMatrixZ(0.3);
			Vector3 p = new Vector3(4, 5, 6);
			Assert.True((m.Inverse * (m * p)).Distance(p) < 1e-9);
		}
	}
}
