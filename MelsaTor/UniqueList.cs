/*
 * A list whose AddUnique skips items already present. Because it uses Contains, each add is a
 * linear scan. Plain Add still allows duplicates.
 */
using System.Collections.Generic;
namespace MelsaTor
{
	public class UniqueList<T> : List<T>
	{
		public UniqueList()
		{
		}
		
		public void AddUnique(T item)
		{
			if(!Contains(item))
				Add(item);
		}//end AddUnique
		
		public void AddRangeUnique(IEnumerable<T> list)
		{
			foreach(T item in list)
				AddUnique(item);
		}//end AddRangeUnique
	}
}
