// Stand-in for the QuickGraph library, which the NuGet registry here does not serve: only the
// names that Program uses, each handing the work on to QuikGraph, QuickGraph's successor.
using System;
using System.Collections.Generic;

namespace QuickGraph
{
	public delegate bool TryFunc<in T, TResult>(T arg, out TResult result);

	public class TaggedEdge<TVertex, TTag> : QuikGraph.TaggedEdge<TVertex, TTag>
	{
		public TaggedEdge(TVertex source, TVertex target, TTag tag) : base(source, target, tag) { }
	}

	public class AdjacencyGraph<TVertex, TEdge> : QuikGraph.AdjacencyGraph<TVertex, TEdge>
		where TEdge : QuikGraph.IEdge<TVertex>
	{
		public AdjacencyGraph(bool allowParallelEdges) : base(allowParallelEdges) { }
	}
}

namespace QuickGraph.Algorithms
{
	public static class AlgorithmExtensions
	{
		public static TryFunc<TVertex, IEnumerable<TEdge>> ShortestPathsDijkstra<TVertex, TEdge>(
			this AdjacencyGraph<TVertex, TEdge> graph, Func<TEdge, double> edgeWeights, TVertex root)
			where TEdge : QuikGraph.IEdge<TVertex>
		{
			return new TryFunc<TVertex, IEnumerable<TEdge>>(
				QuikGraph.Algorithms.AlgorithmExtensions.ShortestPathsDijkstra(graph, edgeWeights, root));
		}
	}
}
