/*
 * Collects agent nodes under case-insensitive ids and turns them into an execution plan. Build
 * checks that each dependency names another registered node, then runs Kahn's algorithm level by
 * level. It produces a flat topological order and a list of levels in which every node depends
 * only on nodes from earlier levels. Empty input, blank ids, unknown or self dependencies and
 * cycles all throw instead of yielding a partial graph.
 */
namespace ValdeMex.Tools.Orchestration;

public sealed class AgentGraphBuilder
{
    private readonly Dictionary<string, AgentNode> _nodes = new(StringComparer.OrdinalIgnoreCase);

    public AgentGraphBuilder Add(AgentNode node)
    {
        ArgumentNullException.ThrowIfNull(node);
        if (string.IsNullOrWhiteSpace(node.NodeId))
        {
            throw new ArgumentException("NodeId cannot be empty", nameof(node));
        }

        // TryAdd uses the case-insensitive comparer, so 'Fetch' and 'fetch' collide; the duplicate
        // throws and the first node stays registered.
        if (!_nodes.TryAdd(node.NodeId, node))
        {
            throw new InvalidOperationException($"Duplicate node id: '{node.NodeId}'.");
        }

        return this;
    }

    public AgentGraphBuilder AddRange(IEnumerable<AgentNode> nodes)
    {
        foreach (AgentNode node in nodes)
        {
            this.Add(node);
        }

        return this;
    }

    public AgentGraph Build()
    {
        if (_nodes.Count == 0)
        {
            throw new InvalidOperationException("Cannot build an empty graph.");
        }

        // Detect unknown dependencies and self-loops at build time so users
        // get a clear error instead of a cryptic topology failure.
        foreach (AgentNode node in _nodes.Values)
        {
            foreach (string dep in node.DependsOn)
            {
                if (!_nodes.ContainsKey(dep))
                {
                    throw new InvalidOperationException(
                        $"Node '{node.NodeId}' depends on '{dep}', which is not in the graph.");
                }

                if (string.Equals(dep, node.NodeId, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException(
                        $"Node '{node.NodeId}' cannot depend on itself.");
                }
            }
        }

        // Compute in-degree and adjacency list.
        Dictionary<string, int> inDegree = _nodes.ToDictionary(
            kv => kv.Key,
            kv => kv.Value.DependsOn.Count,
            StringComparer.OrdinalIgnoreCase);

        // Edges run from dependency to dependant, and the comparer lets a dependency written in
        // different case still match its node id when children are looked up below.
        Dictionary<string, List<string>> adjacency = new(StringComparer.OrdinalIgnoreCase);
        foreach (AgentNode node in _nodes.Values)
        {
            foreach (string dep in node.DependsOn)
            {
                if (!adjacency.TryGetValue(dep, out List<string>? list))
                {
                    list = [];
                    adjacency[dep] = list;
                }

                list.Add(node.NodeId);
            }
        }

        // Kahn's algorithm grouped by level so parallel nodes in the same
        // level can be scheduled together.
        List<AgentNode> topo = new(_nodes.Count);
        List<List<AgentNode>> levels = [];
        var frontier = new Queue<string>(
            inDegree.Where(kv => kv.Value == 0).Select(kv => kv.Key));

        while (frontier.Count > 0)
        {
            // Snapshotting the queue size separates levels, because children enqueued while this
            // level drains belong to the next one. With A and B having no dependencies, C
            // depending on both and D on C, the levels are [A, B], [C], [D]; C is enqueued only
            // when B drops its in-degree from 1 to 0.
            int levelSize = frontier.Count;
            List<AgentNode> currentLevel = new(levelSize);

            for (var i = 0; i < levelSize; i++)
            {
                string current = frontier.Dequeue();
                AgentNode node = _nodes[current];
                topo.Add(node);
                currentLevel.Add(node);

                if (adjacency.TryGetValue(current, out List<string>? children))
                {
                    foreach (string child in children)
                    {
                        inDegree[child]--;
                        if (inDegree[child] == 0)
                        {
                            frontier.Enqueue(child);
                        }
                    }
                }
            }

            levels.Add(currentLevel);
        }

        // Nodes on a cycle never reach in-degree zero and so are missing from topo; the message
        // lists every node left with positive in-degree, which also includes nodes that only
        // depend on a cycle.
        if (topo.Count != _nodes.Count)
        {
            IEnumerable<string> stuck = inDegree.Where(kv => kv.Value > 0).Select(kv => kv.Key);
            throw new InvalidOperationException(
                "Graph contains a cycle. Nodes involved: " + string.Join(", ", stuck) + ".");
        }

        var readonlyLevels = levels.Select(l => (IReadOnlyList<AgentNode>)l.AsReadOnly()).ToList().AsReadOnly();
        return new AgentGraph(_nodes, topo.AsReadOnly(), readonlyLevels);
    }
}
