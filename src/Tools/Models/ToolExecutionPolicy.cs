namespace ValdeMex.Tools.Models;

/// <summary>
/// Execution policy for tool orchestration.
/// Configures parallelism, timeouts, retries, and other execution constraints.
/// </summary>
public record ToolExecutionPolicy
{
    /// <summary>
    /// Maximum number of tool calls allowed per agent turn.
    /// Prevents infinite loops. Default: 10.
    /// </summary>
    public int MaxToolCallsPerTurn { get; init; } = 10;

    /// <summary>
    /// Overall timeout for the agent's entire turn (all iterations combined).
    /// Default: 0 (no timeout - let work complete).
    /// </summary>
    public TimeSpan GlobalTimeout { get; init; } = TimeSpan.Zero;

    /// <summary>
    /// Whether to automatically retry failed tool calls.
    /// Default: true.
    /// </summary>
    public bool EnableAutoRetry { get; init; } = true;

    /// <summary>
    /// Maximum number of retries per tool call.
    /// Default: 2 (total 3 attempts).
    /// </summary>
    public int MaxRetries { get; init; } = 2;

    /// <summary>
    /// Whether to enable parallel execution of independent tool calls.
    /// If false, tools execute sequentially. Default: true.
    /// </summary>
    public bool EnableParallelExecution { get; init; } = true;

    /// <summary>
    /// Maximum number of tools to execute in parallel.
    /// Only applies if EnableParallelExecution is true.
    /// Default: 4.
    /// </summary>
    public int MaxParallelism { get; init; } = 4;

    /// <summary>
    /// Whether to require explicit permission for each tool.
    /// Default: true.
    /// </summary>
    public bool RequireExplicitPermissions { get; init; } = true;

    /// <summary>
    /// Whether to cache tool results for a short time.
    /// Default: true.
    /// </summary>
    public bool EnableResultCaching { get; init; } = true;

    /// <summary>
    /// Time-to-live for cached tool results.
    /// Default: 5 minutes.
    /// </summary>
    public TimeSpan CacheTTL { get; init; } = TimeSpan.FromMinutes(5);
}
