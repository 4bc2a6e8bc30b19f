/*
 * Holds an undirected edge between two nodes. HasNodes accepts the pair in either order and
 * compares nodes with ==.
 */
namespace MelsaTor
{
    public class GraphEdge<T>
    {
        public Node<T> a, b;

        public bool HasNodes(Node<T> a, Node<T> b)
        {
            if (this.a == a && this.b == b)
                return true;

            if (this.a == b && this.b == a)
                return true;

            return false;
        }
    }
}
