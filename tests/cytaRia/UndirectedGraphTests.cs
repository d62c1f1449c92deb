using System.Linq;
using cytaRia;
using Xunit;

namespace cymeRo.Tests.cytaRia
{
    public class UndirectedGraphTests
    {
        [Fact]
        public void ComponentsAndTheirMinimalSpanningTrees()
        {
            var graph = new UndirectedGraph<int, double>();
            graph.AddEdge(1, 2, 5);
            graph.AddEdge(2, 3, 1);
            graph.AddEdge(3, 1, 2);
            graph.AddEdge(7, 8, -1);

            var components = graph.GetConnectedComponents();

            Assert.Equal(2, components.Length);
            Assert.Equal(new[] { 1, 2, 3 }, components[0].Vertices.OrderBy(v => v));
            Assert.True(components[0].IsCompleted);
            var tree = components[0].GetMinimalSpanningTree();
            Assert.Equal(new[] { 1.0, 2.0 }, tree.Edges.Select(e => e.Weight).OrderBy(w => w));
            Assert.Equal(3, tree.Vertices.Count);
            Assert.Equal(new[] { 7, 8 }, components[1].Vertices.OrderBy(v => v));
        }

        [Fact]
        public void EdgesBetweenTwoVerticesAreFoundAndRemovedInEitherDirection()
        {
            var graph = new UndirectedGraph<int, double>();
            graph.AddEdge(1, 2, 5);
            graph.AddEdge(2, 1, 6);
            graph.AddEdge(2, 3, 1);

            Assert.Equal(2, graph.GetEdgesBetween(2, 1).Count());
            graph.RemoveEdgesBetween(1, 2);

            Assert.Empty(graph.GetEdgesBetween(1, 2));
            Assert.False(graph.IsCompleted);
            Assert.Equal(2, graph.GetConnectedComponents().Length);
        }
    }
}
