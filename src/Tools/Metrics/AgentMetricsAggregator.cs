/*
 * Collects agent invocation records in a concurrent queue and reports them back as a snapshot
 * list, a per-agent filter, or summed totals. Record appends one record, and each read copies the
 * queue when it is called, so records added at the same time may or may not appear. Reset empties
 * the queue. Agent names are matched without regard to case.
 */
using System.Collections.Concurrent;

namespace ValdeMex.Tools.Metrics;

/// <summary>
/// Default implementation of metrics aggregator.
/// Thread-safe; suitable for concurrent agent invocations.
/// </summary>
public sealed class AgentMetricsAggregator : IAgentMetricsAggregator
{
    private readonly ConcurrentQueue<AgentInvocationMetric> _metrics = new();

    /// <inheritdoc />
    public void Record(AgentInvocationMetric metric)
    {
        ArgumentNullException.ThrowIfNull(metric);
        _metrics.Enqueue(metric);
    }

    /// <inheritdoc />
    public IReadOnlyList<AgentInvocationMetric> GetAll() => _metrics.ToArray();

    /// <inheritdoc />
    public IReadOnlyList<AgentInvocationMetric> GetByAgent(string agentName)
    {
        // A null, empty or whitespace name returns an empty array without scanning the queue.
        if (string.IsNullOrWhiteSpace(agentName))
            return Array.Empty<AgentInvocationMetric>();

        return _metrics
            .Where(m => string.Equals(m.AgentName, agentName, StringComparison.OrdinalIgnoreCase))
            .ToArray();
    }

    /// <inheritdoc />
    public AgentMetricsSummary GetSummary()
    {
        // The queue is copied once so the overall totals and the per-agent breakdown come from the
        // same set of records, even while Record runs on other threads.
        var metrics = _metrics.ToArray();

        // Max throws on an empty sequence, so an empty queue returns default totals and an empty
        // ByAgent map.
        if (metrics.Length == 0)
        {
            return new AgentMetricsSummary
            {
                ByAgent = new Dictionary<string, AgentMetricsBreakdown>()
            };
        }

        // Names that differ only in case, such as "Planner" and "planner", merge into one group
        // keyed by whichever spelling the grouping meets first.
        var byAgent = metrics
            .GroupBy(m => m.AgentName, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                g => g.Key,
                g => new AgentMetricsBreakdown
                {
                    AgentName = g.Key,
                    Invocations = g.Count(),
                    PromptTokens = g.Sum(m => m.PromptTokens),
                    CompletionTokens = g.Sum(m => m.CompletionTokens),
                    TotalTokens = g.Sum(m => m.TotalTokens),
                    ReasoningTokens = g.Sum(m => m.ReasoningTokens),
                    TotalLatencyMs = g.Sum(m => m.LatencyMs),
                    MaxLatencyMs = g.Max(m => m.LatencyMs),
                    Failures = g.Count(m => !m.Success)
                },
                StringComparer.OrdinalIgnoreCase
            );

        return new AgentMetricsSummary
        {
            TotalInvocations = metrics.Length,
            TotalPromptTokens = metrics.Sum(m => m.PromptTokens),
            TotalCompletionTokens = metrics.Sum(m => m.CompletionTokens),
            TotalTokens = metrics.Sum(m => m.TotalTokens),
            TotalReasoningTokens = metrics.Sum(m => m.ReasoningTokens),
            TotalLatencyMs = metrics.Sum(m => m.LatencyMs),
            MaxLatencyMs = metrics.Max(m => m.LatencyMs),
            FailedInvocations = metrics.Count(m => !m.Success),
            ByAgent = byAgent
        };
    }

    /// <inheritdoc />
    public void Reset()
    {
        // Records enqueued while the loop runs can also be removed.
        while (_metrics.TryDequeue(out _)) { }
    }
}
