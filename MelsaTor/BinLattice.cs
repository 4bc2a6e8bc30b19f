/*
 * Buckets positions into a fixed 20×20×20 grid of cells, each one spacing wide. Indices wrap, so
 * any coordinate maps to some bin. Insert appends to the bin of the position. FindClose scans that
 * bin and then its 26 neighbours, returning the first entry closer than one cell size, or
 * default(T) if none is.
 */
using System;
using System.Windows.Forms;
using System.Collections.Generic;
using Tao.OpenGl;
namespace MelsaTor
{
	public class BinLattice<T>
	{
		class Bin
		{
			public List<Pair<Vector3, T>> elements = new List<Pair<Vector3, T>>();
		}

		const int numBins = 20;
		double binSize;

		Bin[,,] bins = new Bin[numBins, numBins, numBins];

		public BinLattice(double spacing)
		{
			binSize = spacing;
			for (int x = 0; x < numBins; x++)
			{
				for (int y = 0; y < numBins; y++)
				{
					for (int z = 0; z < numBins; z++)
					{
						bins[x, y, z] = new Bin();
					}
				}
			}
		}

		Point3 GetBinIndex(Vector3 pos)
		{
			Point3 index;
			// The int cast truncates toward zero. With spacing 0.5, X = −0.3 and X = 0.3 both give
			// index 0.
			index.X = (int)(pos.X / binSize);
			index.Y = (int)(pos.Y / binSize);
			index.Z = (int)(pos.Z / binSize);
			
			return index;
		}
		
		Point3 GetBoundedIndex(Point3 index)
		{
			Point3 res;
			// Abs plus modulo folds every index into 0–19. Index 21 and index −1 both become 1, so
			// far-apart points can share a bin; the distance test in FindClose filters them.
			res.X = Math.Abs(index.X) % numBins;
			res.Y = Math.Abs(index.Y) % numBins;
			res.Z = Math.Abs(index.Z) % numBins;

			return res;
		}

		public T FindClose(Vector3 pos)
		{
			Bin bin = GetBin(GetBinIndex(pos));
			foreach (Pair<Vector3, T> pair in bin.elements)
			{
				// The first entry within range wins, not necessarily the nearest one.
				if (pos.DistanceSq(pair.a) < binSize * binSize)
				{
					return pair.b;
				}
			}

			Point3 index = GetBinIndex(pos);
			for (int xOffset = -1; xOffset <= 1; xOffset++)
			{
				for (int yOffset = -1; yOffset <= 1; yOffset++)
				{
					for (int zOffset = -1; zOffset <= 1; zOffset++)
					{
						if (xOffset == 0 && yOffset == 0 && zOffset == 0)
							continue;
						Point3 newIndex;
						newIndex.X = index.X + xOffset;
						newIndex.Y = index.Y + yOffset;
						newIndex.Z = index.Z + zOffset;
						bin = GetBin(newIndex);
						foreach (Pair<Vector3, T> pair in bin.elements)
						{
							if (pos.DistanceSq(pair.a) < binSize * binSize)
							{
								return pair.b;
							}
						}
					}
				}
			}

			// Nothing within binSize was found; for reference types this is null.
			return default(T);
		}

		Bin GetBin(Point3 index)
		{
			Point3 boundedIndex = GetBoundedIndex(index);
			return bins[boundedIndex.X, boundedIndex.Y, boundedIndex.Z];
		}

		public void Insert(Vector3 pos, T t)
		{
			GetBin(GetBinIndex(pos)).elements.Add(new Pair<Vector3, T>(pos, t));
		}

		public void Clear()
		{
			foreach (var bin in bins)
			{
				bin.elements.Clear();
			}
		}
	}
}
