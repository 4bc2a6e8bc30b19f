using System.Collections.Generic;

namespace MelsaTor
{
	/// <summary>
	/// The list that graphs and contours keep their parts in.
	/// </summary>
	public class ManagedList<T> : List<T>
	{
	}
}
