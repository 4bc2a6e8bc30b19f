/*
 * Stores a rotation as a 4×4 matrix whose first three columns are the mapped X, Y and Z axes, with
 * no translation. It can be built from axis vectors, from rotation angles, from a general matrix
 * by normalizing its columns, or from a single line. ToRotationAngles reverses the angle
 * construction by peeling off the Z rotation, then X, then Y. Equality compares matrices within a
 * tolerance.
 */
using System;

namespace MelsaTor
{
	public struct Orientation
	{
		private Matrix4x4 data;
		public Matrix4x4 MatrixForm
		{
			get
			{
				return data;
			}
			set
			{
				data = value;
			}
		}

		public Vector3 RotationAngles
		{
			get
			{
				return ToRotationAngles();
			}
		}

		public static Orientation IDENTITY = new Orientation(Matrix4x4.IDENTITY);

		/// <summary>
		/// Calculate the rotation angles that would have resulted in this matrix
		/// </summary>
		/// <returns></returns>
		public Vector3 ToRotationAngles()
		{
			Vector3 angles = Vector3.ZERO;
			Matrix4x4 mat = data;
			// The image of the world Y axis fixes the Z angle: it is the signed angle from (0,1)
			// to that image's XY projection. Left-multiplying by the opposite Z rotation removes
			// it before the X angle is read.
			Vector3 v = mat * new Vector3(0,1,0);

			// When the mapped Y axis has no XY part it lies along Z, the Z angle is undefined, and
			// it is taken as zero.
			if(v.Vector2 == Vector2.ZERO)
				angles.Z = 0;
			else
			{
				angles.Z = Angle.SignedDifference(new Angle(v.Vector2.NormalizedCopy()), new Angle(new Vector2(0,1)));
				mat = Matrix4x4.RotationMatrixZ(-angles.Z) * mat;
			}

			v = mat * new Vector3(0,1,0);
			// With Z removed, the Y axis image is read in the (Z, Y) plane to get the X angle,
			// which is then removed the same way. This reads the negated X the constructor
			// rotated by, so its sign is flipped back below.
			if(new Vector2(v.Z, v.Y) == Vector2.ZERO)
				angles.X = 0;
			else
			{
				angles.X = Angle.SignedDifference(new Angle(new Vector2(0,1)), new Angle(new Vector2(v.Z, v.Y).NormalizedCopy()));
				mat = Matrix4x4.RotationMatrixX(-angles.X) * mat;
			}

			
			Vector3 x = mat * new Vector3(1, 0,0);
			v = mat * new Vector3(0,1,0);
			Vector3 z = mat * new Vector3(0,0,1);
			// Only the Y rotation should remain, so the mapped X axis in the (X, Z) plane gives
			// it; the difference is taken from (1,0), so its sign is flipped here.
			angles.Y = -Angle.SignedDifference(new Angle(new Vector2(1,0)), new Angle(new Vector2(x.X, x.Z)));
			mat = Matrix4x4.RotationMatrixY(-angles.Y) * mat;
			
			//						|x.X	y.X		z.X		0|
			//			Matrix  =	|x.Y	y.Y		z.Y		0|
			//						|x.Z	y.Z		z.Z		0|
			//						|0		0		0		1|
			
			//						|Cy 0 -Sy|				 |1	0		0|	 | Cz	-Sz 0|
			//			RotY =		|0	1	0|	, RotX = | 0	Cx	-Sx| ,RotZ= | Sz	 Cz	0|
			//						|Sy 0  Cy|				 |0	Sx	 Cx|	 | 0	0	1|
			//
			//		-PI <= Y <= PI
			//		-PI/2 <= X <=PI/2
			//		-PI <= Z <= PI
			
			x = mat * new Vector3(1, 0,0);
			v = mat * new Vector3(0,1,0);
			z = mat * new Vector3(0,0,1);
			
			// Results within 0.01 of a full turn for X, or of −π for Y, are snapped to 0 and π
			// respectively.
			if(Math.Abs(angles.X - Math.PI*2) < 0.01)
				angles.X = 0;

			angles.X = -angles.X;
			if(Math.Abs(angles.Y - -Math.PI) < 0.01)
				angles.Y = Math.PI;
			

			return angles;
		}

		public Vector3 X
		{
			get
			{
				return new Vector3(data[0,0], data[1,0], data[2,0]);
			}
		}

		public Vector3 Y
		{
			get
			{
				return new Vector3(data[0,1], data[1,1], data[2,1]);
			}
		}

		public Vector3 Z
		{
			get
			{
				return new Vector3(data[0,2], data[1,2], data[2,2]);
			}
		}

		public Orientation(Vector3 x, Vector3 y, Vector3 z)
		{
			data = new Matrix4x4(
				x.X, y.X, z.X, 0,
				x.Y, y.Y, z.Y, 0,
				x.Z, y.Z, z.Z, 0,
				0,   0,   0,   1);
		}

		/// <summary>
		/// Construct a new orientation from rotating a specified amount 
		/// about the world X, Y, and Z axes
		/// </summary>
		/// <param name="rotX">Counter-clockwise rotation about X (in radians)</param>
		/// <param name="rotY">Counter-clockwise rotation about Y (in radians)</param>
		/// <param name="rotZ">Counter-clockwise rotation about Z (in radians)</param>
		public Orientation(double rotX, double rotY, double rotZ)
		{
			// The X angle is negated before use, and the rotations are multiplied on the right in
			// Z, X, Y order, giving Z·X·Y; another order gives a different orientation for the
			// same angles.
			rotX = -rotX;

			data = Matrix4x4.IDENTITY;
			
			data *= Matrix4x4.RotationMatrixZ(rotZ);
			data *= Matrix4x4.RotationMatrixX(rotX);
			data *= Matrix4x4.RotationMatrixY(rotY);
		}

		/// <summary>
		/// The bool only selects this overload. The matrix is filled directly from the sines and
		/// cosines of the three angles rather than by multiplying rotation matrices, and only [3,3]
		/// is set in the fourth row and column.
		/// </summary>
		public Orientation(double euler_X, double euler_Y, double euler_Z, bool junk)
		{
			double    fCos = Math.Cos(euler_X);
			double    fSin = Math.Sin(euler_X);
			double fCjk = Math.Cos(euler_Y);
			double  fSjk = Math.Sin(euler_Y);
			double  fCik = Math.Cos(euler_Z);
			double   fSik = Math.Sin(euler_Z);
			
			double    fSjkfCos=fCos* fSjk;
			double   fSjkfSi=fSin* fSjk;
			
			data = Matrix4x4.ZERO;
			data[0,0] = fCjk* fCik;			data[0,1] = -fCjk* fSik;				data[0,2] = -fSjk;
			data[1,0] =  -fSjkfSi* fCik + fCos* fSik;	data[1,1] = fSjkfSi* fSik + fCos* fCik;		data[1,2] = -fSin* fCjk;
			data[2,0] =   fSjkfCos* fCik + fSin* fSik;		data[2,1] = -fSjkfCos* fSik + fSin* fCik;	data[2,2] = fCos* fCjk;
			data[3,3] = 1;
		}

		/// <summary>
		/// Keeps only the directions of the first three columns, dropping scale and translation;
		/// the columns are not made perpendicular to each other.
		/// </summary>
		public Orientation(Matrix4x4 transformation)
		{
			//construct x,y,z as unit vectors in new space
			Vector3 x = new Vector3(transformation[0,0], transformation[1,0], transformation[2,0]).NormalizedCopy();
			Vector3 y = new Vector3(transformation[0,1], transformation[1,1], transformation[2,1]).NormalizedCopy();
			Vector3 z = new Vector3(transformation[0,2], transformation[1,2], transformation[2,2]).NormalizedCopy();
			
			
			//create a matrix/orientation from x,y,z
			data = (new Orientation(x,y,z)).MatrixForm;
			
		}

		public Orientation(Orientation r)
		{
			data = new Matrix4x4(r.data);
		}

		/// <summary>
		/// Returns an orientation such that one axis is the line provided, 
		/// and the other two axes are arbitrarily selected but perpendicular
		/// </summary>
		/// <param name="line"></param>
		/// <returns></returns>
		public static Orientation FromLine(Vector3 line)
		{
			Vector3 candidate;
			// The line becomes the Y axis, Z is Y crossed with a helper axis, and X is then Y×Z,
			// which gives three perpendicular unit vectors. When the line points nearly along ±X
			// (dot above 0.99 either way), −Y is the helper instead.
			Vector3 y = line.NormalizedCopy();
			
			if(Math.Abs(y.Dot(Vector3.UNIT_X)) > 0.99) //the line is close to the x axis, so use another axis
				candidate = new Vector3(0,-1,0);
			else
				candidate = new Vector3(1,0,0); //it is always safe to use the x axis initially
			
			Vector3 z = y.CrossProduct(candidate);
			z = z.NormalizedCopy();
			
			candidate = y.CrossProduct(z).NormalizedCopy();
			
			return new Orientation(candidate, y, z);
		}

		public static bool operator ==(Orientation a, Orientation b)
		{
			// Equal when the absolute differences of all matrix entries sum to under 0.01; for
			// example, two entries off by 0.004 each sum to 0.008 and compare equal.
			if(a != null && b != null)
				return (a.data - b.data).AbsSum() < 0.01;
			return false;
		}

		public static bool operator !=(Orientation a, Orientation b)
		{
			return (a == null || b == null || !(a == b));
		}

		public override bool Equals(object obj)
		{
			return obj is Orientation && this == (Orientation)obj;
		}

		public override int GetHashCode()
		{
			return MatrixForm.GetHashCode();
		}

		public override string ToString()
		{
			return "(\t" + data[0,0] + " \t" + data[0,1] + " \t" + data[0,2] + " \t" + data[0,3]
				+ "\n \t" + data[1,0] + " \t" + data[1,1] + " \t" + data[1,2] + " \t" + data[1,3]
				+ "\n \t" + data[2,0] + " \t" + data[2,1] + " \t" + data[2,2] + " \t" + data[2,3]
				+ "\n \t" + data[3,0] + " \t" + data[3,1] + " \t" + data[3,2] + " \t" + data[3,3] + ")";
		}
		
	}
}
