/*
 * Stores a graph's nodes and edges, built through FindOrGenerateNode and FindOrGenerateEdge, which
 * return an existing match instead of adding a duplicate. The graph can list its cycles as Path
 * objects. The cycle search grows every simple path breadth-first from each node, then drops
 * repeated node sets. The maximal search then keeps only cycles that no larger cycle contains.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelsaTor {
	public class Path<T> {
		public List<Node<T>> nodes = new List<Node<T>>();
		public Node<T> Head {
			get {
				return nodes[0];
			}
		}
		public Node<T> Tail {
			get {
				return nodes[nodes.Count - 1];
			}
		}
		public Path() { }
		public Path(Path<T> r) {
			// Copies the list, so adding nodes to the new path leaves the source path unchanged.
			nodes = new List<Node<T>>(r.nodes);
		}

	}

	public class Graph<T> {
		public List<Node<T>> nodes = new List<Node<T>>();
		public List<GraphEdge<T>> edges = new List<GraphEdge<T>>();
		public List<Path<T>> FindAllUniqueCycles() {
			List<Path<T>> result = new List<Path<T>>();
			List<Path<T>> minimalPaths = new List<Path<T>>();
			Queue<Path<T>> paths = new Queue<Path<T>>();
			for (int i = 0; i < nodes.Count; i++) {
				// Indices are reassigned on every call because the extension step below compares
				// them.
				nodes[i].index = i;
				Path<T> path = new Path<T>();
				path.nodes.Add(nodes[i]);
				paths.Enqueue(path);
			}
			while (paths.Count > 0) {
				Path<T> path = paths.Dequeue();
				// A path of at least three nodes whose tail links back to its head closes a cycle.
				if (path.nodes.Count > 2 && edges.Any(e=>e.HasNodes(path.Tail,path.Head)))	{
					result.Add(path);
				}
				foreach (Node<T> vertex in nodes) {
					// Only nodes with a higher index than the head are appended. Each cycle is
					// therefore built from its lowest-index node, not again from every other node
					// on it.
					if (vertex.index > path.Head.index && !path.nodes.Contains(vertex) && edges.Any(e => e.HasNodes(path.Tail, vertex))) {
						Path<T> newPath = new Path<T>(path);
						newPath.nodes.Add(vertex);
						paths.Enqueue(newPath);
					}
				}
			}

			for (int i = 0; i < result.Count; i++) {
				Path<T> pathA = result[i];
				bool add = true;
				for (int j = i + 1; j < result.Count; j++) {
					Path<T> pathB = result[j];
					// Equal length plus full overlap means the same node set. For example, [0,1,2]
					// and [0,2,1] match, so only the later path is kept.
					if (pathA.nodes.Count == pathB.nodes.Count && pathA.nodes.Intersect(pathB.nodes).Count() == pathA.nodes.Count) {
						add = false;
						break;
					}
				}
				if (add) {
					minimalPaths.Add(pathA);
				}
			}
			return minimalPaths;
		}

		/// <summary>
		/// Find distinct paths in a graph that perfectly enclose a section, i.e. loops
		/// </summary>
		public List<Path<T>> FindAllMaximalCycles() {
			List<Path<T>> uniques = FindAllUniqueCycles();
			List<Path<T>> maximals = new List<Path<T>>();

			foreach (Path<T> path in uniques) {
				// A cycle is dropped when a longer cycle holds all of its nodes.
				if (!uniques.Any(p => p.nodes.Count > path.nodes.Count && p.nodes.Intersect(path.nodes).Count() == path.nodes.Count)) {
					maximals.Add(path);
				}
			}

			return maximals;
		}
		public Node<T> FindOrGenerateNode(T datum) {
			if (nodes.Any(n => n.data.Equals(datum))) {
				return nodes.Find(n => n.data.Equals(datum));
			}			
			Node<T>POI = new Node<T>();
			POI.data = datum;
			nodes.Add(POI);
			return POI;
		}

		public GraphEdge<T> FindOrGenerateEdge(Node<T> a, Node<T> b) {
			if (edges.Any(e => e.HasNodes(a,b))) {
				return edges.First(e => e.HasNodes(a, b));
			}
			GraphEdge<T> newEdge = new GraphEdge<T>();
			newEdge.a = a;
			newEdge.b = b;
			edges.Add(newEdge);
			return newEdge;
		}
	}
}
