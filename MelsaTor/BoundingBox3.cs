/*
 * Tracks an axis-aligned 3D box that starts inverted, with min at the largest double and max at
 * the smallest, so the first AddPoint sets both corners and later points or boxes only widen them.
 * Side, Center, Corners and Facets are recomputed from min and max on every read.
 */
using System;

namespace MelsaTor
{
	public class BoundingBox3
	{
		public Vector3 min = new Vector3(double.MaxValue,double.MaxValue,double.MaxValue);
		public Vector3 max = new Vector3(double.MinValue,double.MinValue,double.MinValue);

		public Vector3 Side
		{
			get { return max-min; }
		}

		public Vector3 Center
		{
			get { return min+Side/2.0; }
		}

		public double Area
		{
			get
			{
				// Multiplies only the X and Y extents of Side, so the Z extent plays no part; a
				// box with sides 2, 3 and 5 gives 6.
				return Side.X*Side.Y;
			}
		}


		public Vector3[] Corners
		{
			get
			{
				Vector3[] corners = new Vector3[8];

				int n = 0;
				// With k varying fastest, n = 4i + 2j + k, so corner 0 is min itself and corner 7
				// is built with all three factors at 1.
				for(int i=0;i<2;i++)
					for(int j=0;j<2;j++)
						for(int k=0;k<2;k++)
						{
							corners[n] = min+Side*new Vector3(i,j,k);
							n++;
						}

				return corners;
			}
		}

		public Vector3[][] Facets
		{
			get
			{
				Vector3 TL_T = new Vector3(min.X,max.Y,max.Z);
				Vector3 BL_T = new Vector3(min.X,min.Y,max.Z);
				Vector3 TR_T = new Vector3(max.X,max.Y,max.Z);
				Vector3 BR_T = new Vector3(max.X,min.Y,max.Z);
				Vector3 TL_B = new Vector3(min.X,max.Y,min.Z);
				Vector3 BL_B = new Vector3(min.X,min.Y,min.Z);
				Vector3 TR_B = new Vector3(max.X,max.Y,min.Z);
				Vector3 BR_B = new Vector3(max.X,min.Y,min.Z);


				Vector3[][] newFacets = new Vector3[][]
				{
					new Vector3[]{BR_T, TR_T, TL_T, BL_T},
					new Vector3[]{BR_B, TR_B, TR_T, BR_T},
					new Vector3[]{BL_B, TL_B, TR_B, BR_B},
					new Vector3[]{BL_T, TL_T, TL_B, BL_B},
					new Vector3[]{TR_T, TR_B, TL_B, TL_T},
					new Vector3[]{BR_B, BR_T, BL_T, BL_B}
				};

				return newFacets;
			}
		}

		public void AddBox(BoundingBox3 bb)
		{
			AddPoint(bb.min);
			AddPoint(bb.max);
		}

		public void AddPoint(Vector3 pos)
		{
			min.X = Math.Min(pos.X, min.X);
			min.Y = Math.Min(pos.Y, min.Y);
			min.Z = Math.Min(pos.Z, min.Z);

			max.X = Math.Max(pos.X, max.X);
			max.Y = Math.Max(pos.Y, max.Y);			
			max.Z = Math.Max(pos.Z, max.Z);
		}

		
		public bool Intersects(BoundingBox3 r)
		{
			// Strict comparisons mean boxes that only share a face do not intersect, and a box
			// with no points added never intersects anything.
			return (max.X > r.min.X &&
				max.Y > r.min.Y &&
				max.Z > r.min.Z &&
				min.X < r.max.X &&
				min.Y < r.max.Y &&
				min.Z < r.max.Z);
		}

		
		public bool ContainsPoint(Vector3 point)
		{
			// Unlike Intersects, the bounds here are inclusive, so a point on a face counts as
			// inside.
			return (point.X >= min.X && point.X <= max.X && point.Y >= min.Y && point.Y <= max.Y && point.Z >= min.Z && point.Z <= max.Z);
		}
	}
}
