using ValdeMex.Tools.Metrics;

namespace ValdeMex.Tools.Orchestration;

/// <summary>
/// Settings for one RunAsync call. When none are passed, the runner uses a default instance with
/// fail-fast on, no explicit aggregator and no metadata.
/// </summary>
public sealed record AgentGraphRunOptions
{
    /// <summary>
    /// When true (the default), the runner stops scheduling new levels once
    /// any node in a level has failed. When false, it keeps going and records
    /// every failure so callers can decide.
    /// </summary>
    public bool FailFast { get; init; } = true;

    /// <summary>
    /// Optional aggregator to populate with per-node metrics. If null, the
    /// runner resolves <see cref="IAgentMetricsAggregator"/> from the
    /// service provider passed to <see cref="AgentGraphRunner.RunAsync"/>.
    /// </summary>
    public IAgentMetricsAggregator? MetricsAggregator { get; init; }

    /// <summary>
    /// Extra metadata (e.g. ticketNumber) propagated to every node context.
    /// </summary>
    public IReadOnlyDictionary<string, string>? Metadata { get; init; }
}
