using Newtonsoft.Json.Linq;

namespace ValdeMex.Tools.Orchestration;

/// <summary>
/// Shared state passed to every <see cref="AgentNode"/>'s argument-mapping
/// function. Exposes the original input, all upstream outputs accumulated
/// so far, and the cancellation/service plumbing the tool needs to run.
/// </summary>
public record AgentNodeContext
{
    /// <summary>The original input JSON passed to the graph run.</summary>
    public required JObject InitialInput { get; init; }

    /// <summary>
    /// Outputs from nodes that have <i>already completed</i> in this run,
    /// keyed by <see cref="AgentNode.NodeId"/>. Read-only view — the
    /// orchestrator owns the dictionary and only a node's downstream
    /// dependents can see its output. Side effects can't leak backwards
    /// through the DAG.
    /// </summary>
    public required IReadOnlyDictionary<string, JToken> Outputs { get; init; }

    /// <summary>DI scope the whole run is operating under.</summary>
    public required IServiceProvider Services { get; init; }

    /// <summary>Cancels in-flight tool calls across the graph.</summary>
    public required CancellationToken CancellationToken { get; init; }

    /// <summary>Arbitrary key/value pairs callers can attach per-run.</summary>
    public IReadOnlyDictionary<string, string> Metadata { get; init; } =
        new Dictionary<string, string>();

    /// <summary>
    /// Looks up an upstream node's output by id. Returns the recorded
    /// JToken, or throws <see cref="KeyNotFoundException"/> if the
    /// node hasn't run yet / was skipped due to its Condition predicate.
    /// </summary>
    public JToken GetOutput(string nodeId) =>
        Outputs.TryGetValue(nodeId, out var output)
            ? output
            : throw new KeyNotFoundException($"Node '{nodeId}' has no output (not yet executed or skipped).");

    /// <summary>
    /// Non-throwing variant — returns null when the node hasn't
    /// produced an output yet (skipped or not run).
    /// </summary>
    public JToken? TryGetOutput(string nodeId) =>
        Outputs.TryGetValue(nodeId, out var output) ? output : null;

    /// <summary>
    /// Id of the node currently being processed by the orchestrator.
    /// Set per-invocation so custom node-level serializers, loggers,
    /// and span-emitters can thread a node identifier without each
    /// AgentNode having to stash its own id in closure state.
    /// </summary>
    public required string NodeId { get; init; }
}
