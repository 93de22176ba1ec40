using Newtonsoft.Json.Linq;

namespace ValdeMex.Tools.Models;

/// <summary>
/// Result of tool execution
/// </summary>
public record ToolResult
{
    /// <summary>
    /// Call ID that produced this result
    /// </summary>
    public required string CallId { get; init; }

    /// <summary>
    /// Tool name that was executed
    /// </summary>
    public required string Name { get; init; }

    /// <summary>
    /// Result data (JSON object, string, or any serializable structure)
    /// </summary>
    public required JToken Result { get; init; }

    /// <summary>
    /// MIME type of result (default: application/json)
    /// </summary>
    public string MimeType { get; init; } = "application/json";

    /// <summary>
    /// Whether execution was successful
    /// </summary>
    public bool Success { get; init; } = true;

    /// <summary>
    /// Error message if execution failed
    /// </summary>
    public string? Error { get; init; }

    /// <summary>
    /// Provider-specific call ID for correlation during multi-turn conversations.
    /// - OpenAI/xAI: Original call_id
    /// - Gemini: Auto-generated function_{Name}_{Index}
    /// </summary>
    public string? ProviderCallId { get; init; }

    /// <summary>
    /// Tool execution duration in milliseconds.
    /// Useful for performance monitoring and billing.
    /// </summary>
    public long? ExecutionTimeMs { get; init; }

    /// <summary>
    /// Additional execution metadata (optional).
    /// Can include custom tool-specific information.
    /// </summary>
    public Dictionary<string, string>? Metadata { get; init; }
}
