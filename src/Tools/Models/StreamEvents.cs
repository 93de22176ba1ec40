namespace ValdeMex.Tools.Models;

/// <summary>
/// Delta of tool call from LLM (for streaming)
/// </summary>
public record ToolCallDelta
{
    /// <summary>
    /// Call ID (provided in first delta)
    /// </summary>
    public string? CallId { get; init; }

    /// <summary>
    /// Tool name (provided in first delta)
    /// </summary>
    public string? Name { get; init; }

    /// <summary>
    /// Delta of JSON arguments
    /// </summary>
    public string? ArgumentsDelta { get; init; }

    /// <summary>
    /// Index of tool call (if multiple in same response)
    /// </summary>
    public int? Index { get; init; }

    /// <summary>
    /// Provider finish reason associated with the latest tool-call chunk.
    /// </summary>
    public string? FinishReason { get; init; }
}

/// <summary>
/// Event emitted during streaming with tools
/// </summary>
public abstract record StreamEvent;

/// <summary>
/// Text delta from LLM
/// </summary>
public record TextDelta(string Text) : StreamEvent;

/// <summary>
/// Tool call delta from LLM (for progressive visualization)
/// </summary>
public record ToolCallDeltaEvent(ToolCallDelta Delta) : StreamEvent;

/// <summary>
/// Tool execution result (emitted after executing a tool call)
/// </summary>
public record ToolResultEvent(ToolResult Result) : StreamEvent;

/// <summary>
/// Stream finished
/// </summary>
public record StreamFinished(
    string? Reason,
    int? PromptTokens,
    int? CompletionTokens) : StreamEvent;
