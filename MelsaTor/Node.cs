/*
 * Pairs a data value with an integer index.
 */
using System.Windows;
using System.Xml.Serialization;
namespace MelsaTor
{
	public class Node<T>
	{
		public T data;
		public int index;

		public Node()
		{
		}
	}
}
