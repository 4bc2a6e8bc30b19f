/*
 * Small generic holders for two or three values in public fields. PairSame adds a match test on
 * its two same-typed values that ignores their order.
 */
namespace MelsaTor
{
	/// <summary>
	/// Description of Pair.
	/// </summary>
	public class Pair<T>
	{
		public T a;
		public T b;

		public Pair()
		{

		}
	}

    public class Pair<T, U>
    {
        public T a;
        public U b;

        public Pair()
        {

        }

        public Pair(T a, U b)
        {
            this.a = a;
            this.b = b;
        }

        public override string ToString()
        {
            // If a or b is a null reference, calling ToString on it throws a
            // NullReferenceException.
            return a.ToString() + " : " + b.ToString();
        }

    }

	public class PairSame<T>
	{
		public T a;
		public T b;

		public PairSame()
		{

		}

		public PairSame(T a, T b)
		{
			this.a = a;
			this.b = b;
		}

		/// <summary>
		/// Matches in either order, so (x, y) and (y, x) both return true. Comparison uses the
		/// static object.Equals, so two nulls count as equal.
		/// </summary>
		public bool HasElements(T a, T b)
		{
            return (Equals(this.a, a) && Equals(this.b, b)) || (Equals(this.a, b) && Equals(this.b, a));
		}
	}

	public class Triple<T, U, V>
	{
		public T a;
		public U b;
		public V c;

		public Triple()
		{
			
		}

		public Triple(T a, U b, V c)
		{
			this.a = a;
			this.b = b;
			this.c = c;
		}
	}
}
