using Newtonsoft.Json.Linq;

namespace ValdeMex.Tools.Models;

/// <summary>
/// Context passed to tools during execution
/// </summary>
public record ToolCallContext
{
    /// <summary>
    /// Well-known metadata key used by adapters to isolate server-side cache scope
    /// for volatile per-request values such as API keys.
    /// </summary>
    public const string CacheIsolationScopeMetadataKey = "tools.cache.scope";

    /// <summary>
    /// Conversation ID (optional)
    /// </summary>
    public Guid? ConversacionId { get; init; }

    /// <summary>
    /// Turn ID (optional)
    /// </summary>
    public Guid? TurnoId { get; init; }

    /// <summary>
    /// User ID (optional)
    /// </summary>
    public string? UserId { get; init; }

    /// <summary>
    /// Stable cache-isolation scope for execution-time volatile inputs.
    /// Populated automatically by provider adapters when volatile cache inputs are present.
    /// </summary>
    public string? CacheIsolationScope { get; init; }

    /// <summary>
    /// Cancellation token
    /// </summary>
    public required CancellationToken CancellationToken { get; init; }

    /// <summary>
    /// Service provider for dependency injection
    /// </summary>
    public required IServiceProvider Services { get; init; }

    /// <summary>
    /// Additional metadata about current execution envelope.
    /// Default empty dictionary is intentionally settable so transport adapters can
    /// enrich context without changing public contracts.
    /// </summary>
    public Dictionary<string, string> Metadata { get; init; } = new();

    /// <summary>
    /// Parsed tool arguments as JObject.
    /// Use this for typed access to arguments without deserializing ArgumentsJson string.
    /// </summary>
    public JObject Arguments { get; init; } = new();

    /// <summary>
    /// Name of the tool being executed.
    /// </summary>
    public string ToolName { get; init; } = string.Empty;
}
