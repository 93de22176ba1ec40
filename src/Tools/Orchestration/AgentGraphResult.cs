/*
 * Immutable outcome of one graph run: per-node outputs, skipped ids, error messages, an optional
 * metrics summary and total elapsed milliseconds.
 */
using Newtonsoft.Json.Linq;
using ValdeMex.Tools.Metrics;

namespace ValdeMex.Tools.Orchestration;

public sealed record AgentGraphResult
{
    public required bool Success { get; init; }

    public required IReadOnlyDictionary<string, JToken> Outputs { get; init; }

    public required IReadOnlyList<string> SkippedNodes { get; init; }

    public required IReadOnlyDictionary<string, string> NodeErrors { get; init; }

    public AgentMetricsSummary? MetricsSummary { get; init; }

    public required long WallClockMs { get; init; }
}
