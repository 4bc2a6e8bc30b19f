/*
 * Counts the starts and ends sharing one parameter t, and pairs two such groups as a segment.
 */
namespace MelsaTor
{
	public class IntersectionGroup
	{
		public int numStarts;
		public int numEnds;
		public double t;
		public bool old;

		public bool IsEnd
		{
			get
			{
				// A tie counts as a start.
				return numEnds > numStarts;
			}
		}

		public bool IsStart
		{
			get
			{
				return !IsEnd;
			}
		}
	}


	public class IntersectingSegment
	{
		public IntersectionGroup a;
		public IntersectionGroup b;
	}
}
