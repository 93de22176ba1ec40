using Newtonsoft.Json.Linq;
using ValdeMex.Tools.Interfaces;
using ValdeMex.Tools.Models;

namespace ValdeMex.Tools.Orchestration;

/// <summary>
/// A node in the agent graph. Wraps a single tool
/// invocation with declared dependencies on other nodes — the graph walks
/// the DAG, runs leaves in parallel where possible, and pipes dependency
/// outputs into the argument mapper before executing.
/// Graph-as-nodes pattern inspired by LangGraph / OpenAI Agents SDK.
///
/// <para>For non-tool dependencies (HTTP reads, cached lookups, pure
/// computations), the node can carry a raw <see cref="Executor"/>
/// delegate instead of a <see cref="LLMToolDescriptor"/> — skipping the
/// registry lookup + ToolCallContext machinery when the node is
/// side-effect-free or doesn't need to appear in the registry.</para>
/// </summary>
public sealed record AgentNode
{
    /// <summary>
    /// Unique identifier inside the graph. DependsOn references point
    /// at NodeIds. The orchestrator enforces uniqueness at execution
    /// time — duplicate ids are a DAG validation error.
    /// </summary>
    public required string NodeId { get; init; }

    /// <summary>
    /// Human-readable label for observability / logging. Defaults to
    /// the tool name when derived from a <see cref="LLMToolDescriptor"/>,
    /// but callers can override for clarity in multi-step orchestrations.
    /// </summary>
    public string? Label { get; init; }

    /// <summary>
    /// NodeIds that must complete before this node runs. The graph
    /// pipes each dependency's output into the argument mapper
    /// so the args can be computed from upstream results. Empty list =
    /// leaf node, eligible to run in the first parallel wavefront.
    /// </summary>
    public IReadOnlyList<string> DependsOn { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Optional predicate evaluated after dependencies resolve but
    /// before the tool fires. Skips the node (and marks it as skipped
    /// in outputs) when the predicate returns false. Lets callers
    /// implement "fan-out only if X", "fallback chain when Y" etc.
    /// </summary>
    public Func<AgentNodeContext, bool>? Condition { get; init; }

    /// <summary>
    /// The unified executor — every AgentNode, regardless of how it
    /// was constructed (<see cref="FromTool"/>,
    /// <see cref="FromRegistry"/>, or <see cref="FromFunction"/>), executes through this delegate at run time. Callers writing
    /// custom AgentNodes can set it directly via an object initializer;
    /// the factory methods populate it via their shape-specific
    /// wrappers.
    /// </summary>
    public required Func<AgentNodeContext, Task<JToken>> Executor { get; init; }

    /// <summary>
    /// Wrap a tool into an <see cref="AgentNode"/>. The argumentsMapper
    /// function receives the shared context — including upstream
    /// dependency outputs — and returns the JObject arguments for
    /// the tool call. Keep the mapper side-effect-free; a single
    /// invocation per run.
    /// </summary>
    public static AgentNode FromTool(
        string nodeId,
        LLMToolDescriptor tool,
        Func<AgentNodeContext, JObject> argumentsMapper,
        IReadOnlyList<string>? dependsOn = null,
        Func<AgentNodeContext, bool>? condition = null,
        string? label = null)
    {
        // Null arguments are rejected when the graph is built rather than on the first run. nodeId
        // is not validated here.
        ArgumentNullException.ThrowIfNull(tool);
        ArgumentNullException.ThrowIfNull(argumentsMapper);

        return new AgentNode
        {
            NodeId = nodeId,
            Label = label ?? tool.Name,
            DependsOn = dependsOn ?? Array.Empty<string>(),
            Condition = condition,
            // Closure-captures the descriptor. No registry lookup
            // needed — the descriptor is already resolved at
            // construction time. Tool failures (Success=false) are
            // promoted to exceptions here so the graph's fail-fast
            // logic downstream applies uniformly.
            Executor = async ctx =>
            {
                // The mapper runs inside the executor, so the arguments are built at execution
                // time from whatever upstream outputs the context holds, not when the node is
                // constructed.
                var args = argumentsMapper(ctx);
                // Metadata is copied into a new dictionary for each call, so nothing the tool does
                // to its own metadata reaches the run's shared context.
                var toolCtx = new ToolCallContext
                {
                    CancellationToken = ctx.CancellationToken,
                    Services = ctx.Services,
                    Arguments = args,
                    ToolName = tool.Name,
                    Metadata = new Dictionary<string, string>(ctx.Metadata),
                };
                // Cancellation reaches the tool only through the token on ToolCallContext. This
                // wrapper never checks the token itself.
                var result = await tool.Executor(toolCtx);
                if (!result.Success)
                {
                    // A failed result with a null Error still produces a non-empty message. The
                    // whole ToolResult is kept on the exception for callers that need more than
                    // the text.
                    throw new AgentNodeExecutionException(
                        nodeId,
                        result.Error ?? "Tool returned Success=false without Error message",
                        result);
                }
                // The code treats Success as meaning Result is set. The ! only silences the
                // nullable warning and performs no check.
                return result.Result!;
            },
        };
    }

    /// <summary>
    /// Wrap a raw async function into an <see cref="AgentNode"/> —
    /// no tool registry, no descriptor. Useful for graph nodes that
    /// are pure transformations of upstream outputs: HTTP reads,
    /// string formatting, in-memory lookups, merging multiple
    /// parent outputs into one shape.
    /// </summary>
    public static AgentNode FromFunction(
        string nodeId,
        Func<AgentNodeContext, Task<JToken>> executor,
        IReadOnlyList<string>? dependsOn = null,
        Func<AgentNodeContext, bool>? condition = null,
        string? label = null)
    {
        ArgumentNullException.ThrowIfNull(executor);
        // Unlike the tool factories, Label stays null when none is given, because there is no tool
        // name to fall back on.
        return new AgentNode
        {
            NodeId = nodeId,
            Label = label,
            DependsOn = dependsOn ?? Array.Empty<string>(),
            Condition = condition,
            Executor = executor,
        };
    }

    /// <summary>
    /// Convenience factory: pick a tool by registered name, without
    /// grabbing the descriptor yourself. The name is resolved when the
    /// node executes; an unresolved name throws at that point.
    /// </summary>
    public static AgentNode FromRegistry(
        string nodeId,
        string toolName,
        Func<AgentNodeContext, JObject> argumentsMapper,
        IReadOnlyList<string>? dependsOn = null,
        Func<AgentNodeContext, bool>? condition = null,
        string? label = null)
    {
        // Only the name's shape is checked now. Whether it is registered is decided at execution.
        ArgumentException.ThrowIfNullOrWhiteSpace(toolName);
        ArgumentNullException.ThrowIfNull(argumentsMapper);

        return new AgentNode
        {
            NodeId = nodeId,
            Label = label ?? toolName,
            DependsOn = dependsOn ?? Array.Empty<string>(),
            Condition = condition,
            // Registry lookup is resolved at first run-time execution,
            // not at construction — the caller may register the
            // tool lazily (e.g. after graph construction when the
            // orchestrator assembles the active toolset). Throws if
            // the name is still unresolved at execution time.
            Executor = async ctx =>
            {
                // The registry is resolved from the run's own service provider on every execution.
                // A provider with no IToolRegistry yields null, which is turned into an
                // InvalidOperationException.
                var registry = ctx.Services.GetService(typeof(IToolRegistry)) as IToolRegistry
                    ?? throw new InvalidOperationException(
                        $"Node '{nodeId}' references registered tool '{toolName}' but no IToolRegistry is available in DI.");

                // The null check also covers a registry that reports a hit but hands back no
                // descriptor.
                if (!registry.TryGet(toolName, out var descriptor) || descriptor is null)
                {
                    throw new InvalidOperationException(
                        $"Node '{nodeId}' references tool '{toolName}' that is not registered.");
                }

                // The mapper runs only after the lookup succeeds, so an unregistered tool fails
                // before any argument mapping happens.
                var args = argumentsMapper(ctx);
                var toolCtx = new ToolCallContext
                {
                    CancellationToken = ctx.CancellationToken,
                    Services = ctx.Services,
                    Arguments = args,
                    ToolName = descriptor.Name,
                    Metadata = new Dictionary<string, string>(ctx.Metadata),
                };
                var result = await descriptor.Executor(toolCtx);
                if (!result.Success)
                {
                    // Promote tool-level failure to an exception so
                    // the graph's fail-fast logic downstream
                    // applies uniformly to registered tools too.
                    throw new AgentNodeExecutionException(
                        nodeId,
                        result.Error ?? "Tool returned Success=false without Error message",
                        result);
                }
                return result.Result!;
            },
        };
    }
}

/// <summary>Thrown by a node's executor when the underlying tool reports failure.</summary>
public sealed class AgentNodeExecutionException : Exception
{
    /// <summary>
    /// This lets graph-level handlers attribute a failure to a node without parsing the message.
    /// </summary>
    public string NodeId { get; }
    /// <summary>
    /// This is null when the exception is raised without a tool result behind it.
    /// </summary>
    public ToolResult? UnderlyingResult { get; }

    public AgentNodeExecutionException(string nodeId, string message, ToolResult? underlying = null)
        : base(message)
    {
        NodeId = nodeId;
        UnderlyingResult = underlying;
    }
}
