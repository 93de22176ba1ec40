namespace ValdeMex.Tools.Metrics;

/// <summary>
/// Metrics for a single agent invocation.
/// </summary>
public record AgentInvocationMetric
{
    /// <summary>
    /// Name of the agent that was invoked.
    /// </summary>
    public required string AgentName { get; init; }

    /// <summary>
    /// Model used for this invocation.
    /// </summary>
    public required string Model { get; init; }

    /// <summary>
    /// Provider used (e.g., "Gemini", "OpenAI", "Anthropic").
    /// </summary>
    public required LLMProvider Provider { get; init; }

    /// <summary>
    /// Number of input tokens consumed.
    /// </summary>
    public int PromptTokens { get; init; }

    /// <summary>
    /// Number of output tokens generated.
    /// </summary>
    public int CompletionTokens { get; init; }

    /// <summary>
    /// Total tokens (prompt + completion).
    /// </summary>
    public int TotalTokens { get; init; }

    /// <summary>
    /// Number of reasoning tokens (for thinking/reasoning models).
    /// </summary>
    public int ReasoningTokens { get; init; }

    /// <summary>
    /// Latency in milliseconds.
    /// </summary>
    public long LatencyMs { get; init; }

    /// <summary>
    /// Number of tool iterations during this invocation.
    /// </summary>
    public int ToolIterations { get; init; }

    /// <summary>
    /// Whether the invocation completed successfully.
    /// </summary>
    public bool Success { get; init; }

    /// <summary>
    /// If Success is false, the error message.
    /// </summary>
    public string? Error { get; init; }

    /// <summary>
    /// When the invocation occurred (UTC).
    /// </summary>
    public DateTimeOffset Timestamp { get; init; } = DateTimeOffset.UtcNow;

    /// <summary>
    /// Parent agent name if this is a nested invocation.
    /// </summary>
    public string? ParentAgent { get; init; }
}
