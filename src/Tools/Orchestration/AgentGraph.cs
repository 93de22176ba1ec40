/*
 * Holds a built agent graph: node lookup by id, plus a topological order and execution levels
 * stored as given by the internal constructor. Code outside the assembly cannot construct it
 * directly; Builder() returns a new AgentGraphBuilder.
 */
using System.Collections.Generic;

namespace ValdeMex.Tools.Orchestration
{
    public sealed class AgentGraph
    {
        private readonly Dictionary<string, AgentNode> _nodes;

        public IReadOnlyList<AgentNode> TopologicalOrder { get; }

        public IReadOnlyList<IReadOnlyList<AgentNode>> ExecutionLevels { get; }

        internal AgentGraph(
            Dictionary<string, AgentNode> nodes,
            IReadOnlyList<AgentNode> topo,
            IReadOnlyList<IReadOnlyList<AgentNode>> levels)
        {
            _nodes = nodes;
            TopologicalOrder = topo;
            ExecutionLevels = levels;
        }

        public AgentNode GetNode(string nodeId)
        {
            // An unknown id throws KeyNotFoundException naming that id, instead of returning null.
            if (!_nodes.TryGetValue(nodeId, out var node))
                throw new KeyNotFoundException($"Node '{nodeId}' not found in graph.");
            return node;
        }

        public static AgentGraphBuilder Builder() => new();
    }
}
