using System;
using System.Collections.Generic;
using System.Linq;
using cytaRia;
using MatchSpan = RepeatedRangeFinder.MatchSpan;

internal static class PointClusterer
{
    /// <summary>
    /// Fewer than two spans come back as the same array instance.
    /// </summary>
    public static MatchSpan[] SelectRepresentatives(MatchSpan[] spans)
    {
        if (spans.Length < 2)
            return spans;

        var result = new List<MatchSpan>();

        // Groups by index pair packed into one key, e.g. (3, 7) gives 3*65536+7 = 196615. Keys
        // only stay distinct while secondIndex is below 65536.
        foreach (var group in spans.GroupBy(span => (span.firstIndex << 16) + span.secondIndex))
        {
            // Sorted by descending similarity so that the candidate cut below keeps the strongest
            // matches.
            var ordered = group.OrderByDescending(span => span.similarity).ToArray();
            result.Add(FindDensest(ordered));
        }

        return result.ToArray();
    }

    private static MatchSpan FindDensest(MatchSpan[] spans)
    {
        if (spans.Length == 1)
            return spans[0];

        // Caps the candidates: up to 20 are kept as they are; 21..40 keep the top 20; above that,
        // half are kept, e.g. 50 spans gives 25.
        int count = spans.Length <= ClusterConstants.MaxClusterSize
            ? spans.Length
            : spans.Length <= ClusterConstants.MaxClusterSize * 2
                ? ClusterConstants.MaxClusterSize
                : spans.Length / 2;

        var density = new double[count];
        var neighbours = new int[count];

        for (int i = 0; i < count; i++)
        {
            var span = spans[i];
            for (int j = 0; j < count; j++)
            {
                var distance = Distance(span, spans[j]);
                var weight = Kernel(distance);
                // Gaussian kernel density: each candidate adds its similarity, weighted by
                // closeness in duration, to every candidate including itself. Neighbours counts
                // those within one bandwidth (20 ms).
                density[j] += span.similarity * weight;
                if (distance <= ClusterConstants.Bandwidth)
                    neighbours[j]++;
            }
        }

        var bestDensity = density[0];
        var best = 0;
        // On a tie the earlier, more similar candidate wins, because only a strictly greater
        // density replaces it.
        for (int k = 1; k < count; k++)
        {
            if (density[k] > bestDensity)
            {
                bestDensity = density[k];
                best = k;
            }
        }

        // The representative keeps the winner's indices and times, but its similarity field now
        // holds the density and the neighbour count is added.
        return new MatchSpan(spans[best].firstIndex, spans[best].firstTime, spans[best].secondIndex,
            spans[best].secondTime, (float)density[best], neighbours[best]);
    }

    private static double Distance(MatchSpan first, MatchSpan second)
    {
        return Distance(first.GetDuration(), second.GetDuration());
    }

    private static double Distance(TimeSpan first, TimeSpan second)
    {
        return Math.Abs((first - second).TotalMilliseconds);
    }

    private static double Kernel(double distance)
    {
        double scaled = distance / ClusterConstants.Bandwidth;
        // Scaled by the 20 ms bandwidth: a 20 ms difference gives exp(-0.5) ≈ 0.61, and 40 ms
        // gives exp(-2) ≈ 0.14.
        return Math.Exp(-scaled * scaled / 2d);
    }

    private static UndirectedGraph<int, double> BuildGraph(MatchSpan[] spans)
    {
        var graph = new UndirectedGraph<int, double>();

        foreach (var span in spans)
        {
            // Each index pair may appear only once; a duplicate edge throws.
            if (graph.GetEdgesBetween(span.firstIndex, span.secondIndex).Any())
                throw new ArgumentException(EncryptedResourceLoader.GetString(382323434), EncryptedResourceLoader.GetString(382323248));

            // Negated similarity, so the minimal spanning tree prefers the most similar matches.
            graph.AddEdge(span.firstIndex, span.secondIndex, -span.similarity);
        }

        return graph;
    }

    public static int CountClusters(MatchSpan[] spans)
    {
        if (spans.Length == 1)
            return 0;

        return BuildGraph(spans).GetConnectedComponents().Length;
    }

    public static MatchSpan[] SelectSpanningEdges(MatchSpan[] spans)
    {
        if (spans.Length == 1)
            return spans;

        var graph = BuildGraph(spans);
        var result = new List<MatchSpan>();

        foreach (var component in graph.GetConnectedComponents())
        {
            // Only complete components with more than three vertices are reweighted.
            if (component.Vertices.Count > 3 && component.IsCompleted)
                ReweightEdges(component, spans);

            foreach (var edge in component.GetMinimalSpanningTree().Edges)
            {
                result.Add(FindSpan(spans, edge.Vertex1, edge.Vertex2));
            }
        }

        return result.ToArray();
    }

    private static void ReweightEdges(UndirectedGraph<int, double> graph, MatchSpan[] spans)
    {
        var edges = graph.Edges.ToArray();
        var vertices = graph.Vertices.ToArray();

        foreach (var edge in edges)
        {
            // Reweighting adds, for each other vertex, the absolute sum of signed durations around
            // the triangle through it. Consistent timings sum to about 0, so edges that break that
            // consistency cost more. The similarity term is scaled by 50.
            double weight = edge.Weight * 50d;

            foreach (var vertex in vertices)
            {
                if (vertex != edge.Vertex1 && vertex != edge.Vertex2)
                {
                    weight += Math.Abs(SignedDuration(spans, edge.Vertex1, edge.Vertex2) +
                                       SignedDuration(spans, edge.Vertex2, vertex) +
                                       SignedDuration(spans, vertex, edge.Vertex1));
                }
            }

            // Replaced rather than updated in place; the edge list was copied above, so changing
            // the graph does not disturb the loop.
            graph.RemoveEdgesBetween(edge.Vertex1, edge.Vertex2);
            graph.AddEdge(edge.Vertex1, edge.Vertex2, weight);
        }
    }

    private static MatchSpan FindSpan(this IEnumerable<MatchSpan> spans, int sourceVertex, int targetVertex)
    {
        // Single throws unless exactly one span joins the two vertices in either direction.
        return spans.Single(span =>
            (span.firstIndex == sourceVertex && span.secondIndex == targetVertex) ||
            (span.firstIndex == targetVertex && span.secondIndex == sourceVertex));
    }

    private static double SignedDuration(this IEnumerable<MatchSpan> spans, int sourceVertex, int targetVertex)
    {
        var span = FindSpan(spans, sourceVertex, targetVertex);
        double duration = span.GetDuration().TotalMilliseconds;

        // The span's duration is taken to run from firstIndex to secondIndex; going the other way
        // negates it.
        if (span.firstIndex != sourceVertex)
            return -duration;

        return duration;
    }

    private static class ClusterConstants
    {
        public static readonly int MaxClusterSize = 20;
        public static readonly double Bandwidth = 20d;
    }
}
