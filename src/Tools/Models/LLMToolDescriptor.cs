using Newtonsoft.Json.Linq;

namespace ValdeMex.Tools.Models;

/// <summary>
/// Canonical, provider-agnostic description of an LLM-callable tool. Lives
/// here (not in ValdeMex/Models/) because it's tied to the tool
/// subsystem — the rest of the Models directory is for plain data shapes
/// like Message, Conversation, etc.
/// </summary>
public record LLMToolDescriptor
{
    /// <summary>Stable identifier. Must match what's sent to the model and what's used for lookup.</summary>
    public required string Name { get; init; }

    /// <summary>Short prose description — shown to the model and used for tool choice.</summary>
    public required string Description { get; init; }

    /// <summary>
    /// JSON Schema object describing the tool's parameters (the shape of
    /// ToolCallRequest.Arguments). Must be an object schema — top-
    /// level `type: "object"` — and attempts to define a primitive
    /// root will be rejected by providers.
    /// </summary>
    public required JObject ParametersSchema { get; init; }

    /// <summary>The actual function to call when the tool is invoked.</summary>
    public required Func<ToolCallContext, Task<ToolResult>> Executor { get; init; }

    /// <summary>
    /// Declared side-effect category. Drives the executor's fail-
    /// fast behavior (ReadOnly tools can retry, Destructive tools
    /// propagate errors immediately) and is displayed in tool-
    /// selection logs so operators can see what a write-attempt
    /// actually touched.
    /// </summary>
    public ToolSideEffects SideEffects { get; init; } = ToolSideEffects.Unknown;

    /// <summary>
    /// Optional per-call timeout. When set, the executor wraps the
    /// pipeline in a <see cref="CancellationTokenSource.CancelAfter(int)"/>
    /// and maps the resulting <see cref="OperationCanceledException"/>
    /// into a failed <see cref="ToolResult"/> with Reason="timeout".
    /// Null means no timeout beyond the caller's cancellation.
    /// </summary>
    public TimeSpan? Timeout { get; init; }

    /// <summary>
    /// When true, re-invoking this tool with the same arguments is
    /// actually safe (GET-like; POST/DELETE idempotent write). The
    /// LLM orchestrator can retry on transient failures instead of
    /// treating every failure as permanent. Default: true —
    /// read-only tools should be idempotent; non-idempotent
    /// operations must opt out explicitly.
    /// </summary>
    public bool Idempotent { get; init; } = true;

    /// <summary>
    /// Optional version identifier for tool governance, auditability,
    /// and schema migration tracking. Operators can bump this on
    /// breaking changes (renamed params, removed fields) and cross-
    /// reference against session transcripts. Null means the tool
    /// doesn't version itself.
    /// </summary>
    public string? Version { get; init; }

    /// <summary>
    /// Per-tool Human-in-the-Loop gate. When true, the LLM orchestrator
    /// treats this tool like a <see cref="ToolSideEffects.Destructive"/> one
    /// regardless of the declared SideEffects: the request is queued for
    /// explicit approval via
    /// <see cref="Interfaces.ILLMAgentOrchestrator.SubmitConfirmationAsync"/>
    /// and any sibling calls in the same batch don't execute until the
    /// caller resolves the queued entry.
    ///
    /// <para>Use when the tool's intent is already known to be sensitive
    /// (production database writes, billing operations, user account
    /// changes) but the operator doesn't want to gate the whole
    /// orchestrator call — only this specific tool. Default false;
    /// sub-providers opt in per-tool.</para>
    /// </summary>
    public bool RequiresConfirmation { get; init; } = false;

    /// <summary>
    /// Opaque extension bag for mixins or SDK hooks that want to stash
    /// per-tool annotations without requiring a descriptor subclass.
    /// Kept as string → string so ecosystems can serialize it without
    /// a domain-specific contract.
    /// </summary>
    public Dictionary<string, string>? Metadata { get; init; }
}
