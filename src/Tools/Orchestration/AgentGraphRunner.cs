/*
 * Runs a built agent graph level by level, starting all runnable nodes of a level concurrently and
 * awaiting them before the next level. Nodes share concurrent collections for outputs, errors and
 * skipped ids. A node runs only when every dependency left an output, so failures and skips
 * cascade downstream. RunNodeAsync records each node's outcome in those collections rather than
 * throwing, and with fail-fast a linked cancellation source stops all later levels.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json.Linq;
using ValdeMex.Helpers;
using ValdeMex.Tools.Metrics;

namespace ValdeMex.Tools.Orchestration;

public sealed class AgentGraphRunner
{
    private readonly ILogger<AgentGraphRunner> _logger;

    public AgentGraphRunner(ILogger<AgentGraphRunner>? logger = null)
    {
        _logger = logger ?? NullLogger<AgentGraphRunner>.Instance;
    }

    /// <summary>
    /// Executes <paramref name="graph"/> against <paramref name="initialInput"/>,
    /// scheduling ready nodes in parallel until every node has either been
    /// executed or skipped (because one of its dependencies failed).
    /// </summary>
    public async Task<AgentGraphResult> RunAsync(
        AgentGraph graph,
        JObject initialInput,
        IServiceProvider services,
        AgentGraphRunOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(graph);
        ArgumentNullException.ThrowIfNull(initialInput);
        ArgumentNullException.ThrowIfNull(services);

        options ??= new AgentGraphRunOptions();

        var sw = System.Diagnostics.Stopwatch.StartNew();
        ConcurrentDictionary<string, JToken?> outputs = new(StringComparer.OrdinalIgnoreCase);
        ConcurrentBag<string> skipped = [];
        ConcurrentDictionary<string, string> errors = new(StringComparer.OrdinalIgnoreCase);

        // Linked so the runner can cancel its own nodes on fail-fast without cancelling the
        // caller's token, while a caller's cancellation still reaches every node.
        using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var ct = linkedCts.Token;

        IAgentMetricsAggregator? aggregator =
            options.MetricsAggregator
            ?? services.GetService(typeof(IAgentMetricsAggregator)) as IAgentMetricsAggregator;

        // Nodes resolve the aggregator from their services, so one given in the options is
        // handed on to them there.
        if (options.MetricsAggregator is not null)
            services = new ServicesWithAggregator(services, options.MetricsAggregator);

        // Copied once and shared by every node context in this run, so later changes to the
        // options' dictionary do not reach the nodes.
        Dictionary<string, string> metadata = options.Metadata is null
            ? []
            : new Dictionary<string, string>(options.Metadata);

        foreach (IReadOnlyList<AgentNode> level in graph.ExecutionLevels)
        {
            // Once cancelled, by the caller or by fail-fast, every node of this and each later
            // level is recorded as skipped without being started.
            if (ct.IsCancellationRequested)
            {
                MarkRemainingAsSkipped(level, skipped);
                continue;
            }

            // Partition nodes in this level into those that can run (all
            // dependencies produced an output) and those that must be skipped.
            List<AgentNode> runnable = new(level.Count);
            foreach (AgentNode node in level)
            {
                // Only successful nodes write to outputs, so a dependency that failed, was skipped
                // or was stopped by a false condition leaves its dependants skipped too.
                if (node.DependsOn.Any(dep => !outputs.ContainsKey(dep)))
                {
                    skipped.Add(node.NodeId);
                    _logger.LogDebug(
                        "Skipping node '{NodeId}': dependency missing.", node.NodeId);
                    continue;
                }

                runnable.Add(node);
            }

            if (runnable.Count == 0)
            {
                continue;
            }

            IEnumerable<Task> tasks = runnable.Select(node =>
                RunNodeAsync(
                    node, initialInput, outputs, skipped, errors, services, metadata, ct, options));

            // RunNodeAsync catches node failures itself, so this await normally completes even
            // when nodes fail, and their outcomes are read from errors afterwards.
            await Task.WhenAll(tasks);

            // The check runs after the whole level finishes, so siblings of a failing node still
            // complete; errors also holds failures from earlier levels.
            if (options.FailFast && !errors.IsEmpty)
            {
                _logger.LogWarning(
                    "Graph aborting (fail-fast) after errors in level. Errors: {Errors}",
                    string.Join("; ", errors.Select(e => $"{e.Key}: {e.Value}")));
                linkedCts.Cancel();
            }
        }

        sw.Stop();

        // Success reflects only errors, so a run whose nodes were all skipped, for example by
        // cancellation before the first level, still reports true.
        return new AgentGraphResult
        {
            Success = errors.IsEmpty,
            Outputs = new Dictionary<string, JToken?>(outputs, StringComparer.OrdinalIgnoreCase),
            SkippedNodes = skipped.Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
            NodeErrors = new Dictionary<string, string>(errors, StringComparer.OrdinalIgnoreCase),
            MetricsSummary = aggregator?.GetSummary(),
            WallClockMs = sw.ElapsedMilliseconds
        };
    }

    private async Task RunNodeAsync(
        AgentNode node,
        JObject initialInput,
        ConcurrentDictionary<string, JToken?> outputs,
        ConcurrentBag<string> skipped,
        ConcurrentDictionary<string, string> errors,
        IServiceProvider services,
        IReadOnlyDictionary<string, string> metadata,
        CancellationToken ct,
        AgentGraphRunOptions options)
    {
        var context = new AgentNodeContext
        {
            NodeId = node.NodeId,
            InitialInput = initialInput,
            Outputs = outputs,
            Services = services,
            CancellationToken = ct,
            Metadata = metadata
        };

        // A condition that throws counts as a node error and one that returns false counts as a
        // skip; in both cases no output is written, so dependants are skipped.
        if (node.Condition is not null)
        {
            bool shouldRun;
            try
            {
                shouldRun = node.Condition(context);
            }
            catch (Exception ex)
            {
                errors[node.NodeId] = $"Condition threw: {ex.Message}";
                _logger.LogError(
                    "Condition threw for node '{NodeId}': {Error}", node.NodeId, SafeLog.Redact(ex));
                return;
            }

            if (!shouldRun)
            {
                skipped.Add(node.NodeId);
                _logger.LogDebug("Node '{NodeId}' skipped by condition.", node.NodeId);
                return;
            }
        }

        var nodeSw = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            JToken? result = await node.Executor(context);
            nodeSw.Stop();
            // A null result is stored as a JSON null, so the node still counts as having produced
            // an output and its dependants run.
            outputs[node.NodeId] = result ?? JValue.CreateNull();
            _logger.LogDebug(
                "Node '{NodeId}' completed in {Ms}ms.", node.NodeId, nodeSw.ElapsedMilliseconds);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // A cancellation exception counts as a skip only when the run's token was cancelled;
            // one raised otherwise reaches the general handler and is recorded as an error.
            skipped.Add(node.NodeId);
        }
        catch (AgentNodeExecutionException ex)
        {
            nodeSw.Stop();
            errors[node.NodeId] = ex.Message;
            _logger.LogError("Node '{NodeId}' failed: {Error}", node.NodeId, ex.Message);
        }
        catch (Exception ex)
        {
            nodeSw.Stop();
            errors[node.NodeId] = ex.Message;
            _logger.LogError(
                "Node '{NodeId}' threw an unexpected exception: {Error}", node.NodeId, SafeLog.Redact(ex));
        }
    }

    private static void MarkRemainingAsSkipped(
        IReadOnlyList<AgentNode> level, ConcurrentBag<string> skipped)
    {
        foreach (AgentNode node in level)
        {
            skipped.Add(node.NodeId);
        }
    }

    /// <summary>
    /// Answers only an exact request for IAgentMetricsAggregator with the aggregator from the
    /// options and forwards every other type to the wrapped provider.
    /// </summary>
    private sealed class ServicesWithAggregator(IServiceProvider inner, IAgentMetricsAggregator aggregator) : IServiceProvider
    {
        public object? GetService(Type serviceType) =>
            serviceType == typeof(IAgentMetricsAggregator) ? aggregator : inner.GetService(serviceType);
    }
}
