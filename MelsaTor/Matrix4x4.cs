/*
 * A 4x4 matrix indexed [row, column] that transforms column vectors: M * v applies the rotation,
 * scale and translation to the point v (w = 1). A struct with sixteen public fields, row by row,
 * so it copies by value and XmlSerializer saves it. The rotation matrices follow the ones drawn in
 * Orientation.ToRotationAngles.
 */
using System;
using System.Runtime.InteropServices;

namespace MelsaTor
{
	[Serializable]
	[StructLayout(LayoutKind.Sequential)]
	public struct Matrix4x4
	{
		public double M00, M01, M02, M03;
		public double M10, M11, M12, M13;
		public double M20, M21, M22, M23;
		public double M30, M31, M32, M33;

		public static readonly Matrix4x4 ZERO = new Matrix4x4();
		public static readonly Matrix4x4 IDENTITY = ScaleMatrix(new Vector3(1, 1, 1));
		/// <summary>
		/// The side editor looks along -X: its x runs along +Z, its y along +Y.
		/// </summary>
		public static readonly Matrix4x4 SIDE_VIEW = RotationMatrixY(Math.PI / 2);
		/// <summary>
		/// The top editor looks along +Y (Y grows downwards): its x runs along +X, its y along -Z.
		/// </summary>
		public static readonly Matrix4x4 TOP_VIEW = RotationMatrixX(-Math.PI / 2);

		public Matrix4x4(double m00, double m01, double m02, double m03,
			double m10, double m11, double m12, double m13,
			double m20, double m21, double m22, double m23,
			double m30, double m31, double m32, double m33)
		{
			M00 = m00; M01 = m01; M02 = m02; M03 = m03;
			M10 = m10; M11 = m11; M12 = m12; M13 = m13;
			M20 = m20; M21 = m21; M22 = m22; M23 = m23;
			M30 = m30; M31 = m31; M32 = m32; M33 = m33;
		}

		public Matrix4x4(Matrix4x4 r)
		{
			this = r;
		}

		/// <summary>
		/// Takes sixteen values column by column, as OpenGL keeps them.
		/// </summary>
		public Matrix4x4(double[] columnMajor)
		{
			this = new Matrix4x4();
			for (int i = 0; i < 16; i++)
			{
				this[i % 4, i / 4] = columnMajor[i];
			}
		}

		/// <summary>
		/// The axes x, y and z become the first three columns.
		/// </summary>
		public Matrix4x4(Vector3 x, Vector3 y, Vector3 z)
			: this(x.X, y.X, z.X, 0,
				x.Y, y.Y, z.Y, 0,
				x.Z, y.Z, z.Z, 0,
				0, 0, 0, 1)
		{
		}

		public unsafe double this[int row, int column]
		{
			get
			{
				fixed (double* m = &M00)
				{
					return m[row * 4 + column];
				}
			}
			set
			{
				fixed (double* m = &M00)
				{
					m[row * 4 + column] = value;
				}
			}
		}

		public static Matrix4x4 TranslationMatrix(Vector3 t)
		{
			Matrix4x4 m = IDENTITY;
			m.M03 = t.X;
			m.M13 = t.Y;
			m.M23 = t.Z;
			return m;
		}

		public static Matrix4x4 ScaleMatrix(Vector3 s)
		{
			return new Matrix4x4(s.X, 0, 0, 0, 0, s.Y, 0, 0, 0, 0, s.Z, 0, 0, 0, 0, 1);
		}

		public static Matrix4x4 ScaleMatrix(double s)
		{
			return ScaleMatrix(new Vector3(s, s, s));
		}

		public static Matrix4x4 RotationMatrixX(double angle)
		{
			double c = Math.Cos(angle), s = Math.Sin(angle);
			return new Matrix4x4(1, 0, 0, 0, 0, c, -s, 0, 0, s, c, 0, 0, 0, 0, 1);
		}

		public static Matrix4x4 RotationMatrixY(double angle)
		{
			double c = Math.Cos(angle), s = Math.Sin(angle);
			return new Matrix4x4(c, 0, -s, 0, 0, 1, 0, 0, s, 0, c, 0, 0, 0, 0, 1);
		}

		public static Matrix4x4 RotationMatrixZ(double angle)
		{
			double c = Math.Cos(angle), s = Math.Sin(angle);
			return new Matrix4x4(c, -s, 0, 0, s, c, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1);
		}

		public Matrix4x4 Transpose
		{
			get
			{
				Matrix4x4 t = new Matrix4x4();
				for (int i = 0; i < 4; i++)
					for (int j = 0; j < 4; j++)
						t[i, j] = this[j, i];
				return t;
			}
		}

		/// <summary>
		/// The upper 3x3 block, without the translation.
		/// </summary>
		public Matrix4x4 RotationPart
		{
			get
			{
				Matrix4x4 r = this;
				r.M03 = r.M13 = r.M23 = r.M30 = r.M31 = r.M32 = 0;
				r.M33 = 1;
				return r;
			}
		}

		/// <summary>
		/// The inverse by Gauss-Jordan elimination with partial pivoting.
		/// </summary>
		public Matrix4x4 Inverse
		{
			get
			{
				Matrix4x4 a = this;
				Matrix4x4 inv = IDENTITY;
				for (int col = 0; col < 4; col++)
				{
					int pivot = col;
					for (int row = col + 1; row < 4; row++)
						if (Math.Abs(a[row, col]) > Math.Abs(a[pivot, col]))
							pivot = row;
					for (int j = 0; j < 4; j++)
					{
						double t = a[col, j]; a[col, j] = a[pivot, j]; a[pivot, j] = t;
						t = inv[col, j]; inv[col, j] = inv[pivot, j]; inv[pivot, j] = t;
					}
					double p = a[col, col];
					for (int j = 0; j < 4; j++)
					{
						a[col, j] /= p;
						inv[col, j] /= p;
					}
					for (int row = 0; row < 4; row++)
					{
						if (row == col)
							continue;
						double f = a[row, col];
						for (int j = 0; j < 4; j++)
						{
							a[row, j] -= f * a[col, j];
							inv[row, j] -= f * inv[col, j];
						}
					}
				}
				return inv;
			}
		}

		/// <summary>
		/// The inverse of an affine transformation.
		/// </summary>
		public Matrix4x4 TransformationInverse
		{
			get { return Inverse; }
		}

		/// <summary>
		/// The sum of the absolute values of all sixteen entries.
		/// </summary>
		public double AbsSum()
		{
			double sum = 0;
			for (int i = 0; i < 16; i++)
				sum += Math.Abs(this[i / 4, i % 4]);
			return sum;
		}

		public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b)
		{
			Matrix4x4 m = new Matrix4x4();
			for (int i = 0; i < 4; i++)
				for (int j = 0; j < 4; j++)
					for (int k = 0; k < 4; k++)
						m[i, j] += a[i, k] * b[k, j];
			return m;
		}

		public static Vector3 operator *(Matrix4x4 m, Vector3 v)
		{
			return new Vector3(
				m.M00 * v.X + m.M01 * v.Y + m.M02 * v.Z + m.M03,
				m.M10 * v.X + m.M11 * v.Y + m.M12 * v.Z + m.M13,
				m.M20 * v.X + m.M21 * v.Y + m.M22 * v.Z + m.M23);
		}

		public static bool operator ==(Matrix4x4 a, Matrix4x4 b)
		{
			return (a - b).AbsSum() == 0;
		}

		public static bool operator !=(Matrix4x4 a, Matrix4x4 b)
		{
			return !(a == b);
		}

		public override bool Equals(object obj)
		{
			return obj is Matrix4x4 && this == (Matrix4x4)obj;
		}

		public override int GetHashCode()
		{
			return AbsSum().GetHashCode();
		}

		public static Matrix4x4 operator -(Matrix4x4 a, Matrix4x4 b)
		{
			Matrix4x4 m = new Matrix4x4();
			for (int i = 0; i < 16; i++)
				m[i / 4, i % 4] = a[i / 4, i % 4] - b[i / 4, i % 4];
			return m;
		}
	}
}
