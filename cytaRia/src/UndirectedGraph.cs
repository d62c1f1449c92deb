using System.Collections.Generic;
using System.Linq;

namespace cytaRia
{
    /// <summary>
    /// An undirected graph whose edges carry weights; two vertices may be joined by several edges.
    /// </summary>
    public class UndirectedGraph<TVertex, TWeight>
    {
        readonly List<TVertex> vertices = new List<TVertex>();
        readonly List<Edge> edges = new List<Edge>();

        public IReadOnlyList<TVertex> Vertices {
            get { return vertices; }
        }

        public IEnumerable<Edge> Edges {
            get { return edges; }
        }

        /// <summary>
        /// True when every two vertices are joined by an edge.
        /// </summary>
        public bool IsCompleted {
            get
            {
                for (int i = 0; i < vertices.Count; i++)
                {
                    for (int j = i + 1; j < vertices.Count; j++)
                    {
                        if (!GetEdgesBetween(vertices[i], vertices[j]).Any())
                        {
                            return false;
                        }
                    }
                }
                return true;
            }
        }

        /// <summary>
        /// Adds the edge and those of its vertices that the graph does not hold yet.
        /// </summary>
        public void AddEdge(TVertex vertex1, TVertex vertex2, TWeight weight)
        {
            AddVertex(vertex1);
            AddVertex(vertex2);
            edges.Add(new Edge(vertex1, vertex2, weight));
        }

        public IEnumerable<Edge> GetEdgesBetween(TVertex vertex1, TVertex vertex2)
        {
            return edges.Where(e => e.Joins(vertex1, vertex2)).ToArray();
        }

        /// <summary>
        /// Removes the edges between the two vertices; the vertices stay.
        /// </summary>
        public void RemoveEdgesBetween(TVertex vertex1, TVertex vertex2)
        {
            edges.RemoveAll(e => e.Joins(vertex1, vertex2));
        }

        /// <summary>
        /// One graph per connected component, with its vertices and edges, in the order of their
        /// first vertex.
        /// </summary>
        public UndirectedGraph<TVertex, TWeight>[] GetConnectedComponents()
        {
            var components = new List<UndirectedGraph<TVertex, TWeight>>();
            var visited = new HashSet<TVertex>();
            foreach (TVertex start in vertices)
            {
                if (!visited.Add(start))
                {
                    continue;
                }
                var component = new UndirectedGraph<TVertex, TWeight>();
                var pending = new Stack<TVertex>();
                pending.Push(start);
                while (pending.Count > 0)
                {
                    TVertex vertex = pending.Pop();
                    component.AddVertex(vertex);
                    foreach (Edge edge in edges)
                    {
                        TVertex other;
                        if (edge.TryGetOther(vertex, out other) && visited.Add(other))
                        {
                            pending.Push(other);
                        }
                    }
                }
                component.edges.AddRange(edges.Where(e => component.vertices.Contains(e.Vertex1)));
                components.Add(component);
            }
            return components.ToArray();
        }

        /// <summary>
        /// The spanning forest of least total weight (Kruskal), with all vertices of the graph.
        /// </summary>
        public UndirectedGraph<TVertex, TWeight> GetMinimalSpanningTree()
        {
            var tree = new UndirectedGraph<TVertex, TWeight>();
            var root = new Dictionary<TVertex, TVertex>();
            foreach (TVertex vertex in vertices)
            {
                tree.AddVertex(vertex);
                root[vertex] = vertex;
            }
            foreach (Edge edge in edges.OrderBy(e => e.Weight, Comparer<TWeight>.Default))
            {
                TVertex root1 = FindRoot(root, edge.Vertex1);
                TVertex root2 = FindRoot(root, edge.Vertex2);
                if (!EqualityComparer<TVertex>.Default.Equals(root1, root2))
                {
                    root[root1] = root2;
                    tree.edges.Add(edge);
                }
            }
            return tree;
        }

        void AddVertex(TVertex vertex)
        {
            if (!vertices.Contains(vertex))
            {
                vertices.Add(vertex);
            }
        }

        static TVertex FindRoot(Dictionary<TVertex, TVertex> root, TVertex vertex)
        {
            while (!EqualityComparer<TVertex>.Default.Equals(root[vertex], vertex))
            {
                vertex = root[vertex];
            }
            return vertex;
        }

        public sealed class Edge
        {
            internal Edge(TVertex vertex1, TVertex vertex2, TWeight weight)
            {
                Vertex1 = vertex1;
                Vertex2 = vertex2;
                Weight = weight;
            }

            public TVertex Vertex1 { get; }

            public TVertex Vertex2 { get; }

            public TWeight Weight { get; }

            internal bool Joins(TVertex vertex1, TVertex vertex2)
            {
                var comparer = EqualityComparer<TVertex>.Default;
                return (comparer.Equals(Vertex1, vertex1) && comparer.Equals(Vertex2, vertex2))
                    || (comparer.Equals(Vertex1, vertex2) && comparer.Equals(Vertex2, vertex1));
            }

            internal bool TryGetOther(TVertex vertex, out TVertex other)
            {
                var comparer = EqualityComparer<TVertex>.Default;
                other = comparer.Equals(Vertex1, vertex) ? Vertex2 : Vertex1;
                return comparer.Equals(Vertex1, vertex) || comparer.Equals(Vertex2, vertex);
            }
        }
    }
}
