using System.Diagnostics;
using Newtonsoft.Json.Linq;
using ValdeMex.Tools.Execution;
using ValdeMex.Tools.Helpers;
using ValdeMex.Tools.Metrics;
using ValdeMex.Tools.Models;

namespace ValdeMex.Tools.Builders;

/// <summary>
/// Builds typed LLM tools out of LLM sub-agents. The model invokes the tool with a
/// typed JSON object; the descriptor converts those arguments into the natural-language
/// prompt the sub-agent expects, runs the sub-agent, and returns a typed result.
/// The call combines a blueprint (provider/model/system prompt) with a dynamically
/// built user prompt.
/// </summary>
public static class TypedAgentBuilder
{
    /// <summary>
    /// Builds a typed tool that dispatches to an LLM sub-agent.
    /// </summary>
    /// <param name="agentName">Default tool name when the model invokes it. Keep it short and stable (e.g. "procesar_consulta"). Maps to <see cref="LLMToolDescriptor.Name"/>.</param>
    /// <param name="agentDescription">Description shown to the parent LLM so it knows this tool is itself a sub-agent.</param>
    /// <param name="parametersSchema">JSON schema for the typed parameters the model must provide.</param>
    /// <param name="promptBuilder">Callback that converts the typed arguments into the natural-language prompt sent to the sub-agent.</param>
    /// <param name="llmService">LLM service used to invoke the sub-agent.</param>
    /// <param name="blueprintRequest">
    /// Request blueprint providing provider, model, system prompt and sampling defaults. The dynamic prompt
    /// from <paramref name="promptBuilder"/> replaces <see cref="GenericRequest.Prompt"/> for each invocation.
    /// </param>
    /// <param name="historyProvider">
    /// Optional callback that may return prior conversation messages for the sub-agent. When provided and the
    /// returned collection is non-empty, the resulting list is sent as the sub-agent's conversation
    /// (passed to <see cref="GenericRequest.Messages"/>) followed by a final user message containing
    /// the prompt produced by <paramref name="promptBuilder"/>. When the callback returns null or an empty
    /// collection, the sub-agent receives the prompt as a single <see cref="GenericRequest.Prompt"/>.
    /// </param>
    /// <param name="metricsAggregator">
    /// Optional explicit aggregator. When null, the builder resolves <see cref="IAgentMetricsAggregator"/>
    /// from <see cref="ToolCallContext.Services"/> at invocation time.
    /// </param>
    /// <param name="sideEffects">Side effect classification of the underlying tool.</param>
    public static LLMToolDescriptor CreateTypedToolFromAgent(
        string agentName,
        string agentDescription,
        JObject parametersSchema,
        PromptBuilder promptBuilder,
        ValdeMex.LLM.Interfaces.ILLMService llmService,
        GenericRequest blueprintRequest,
        HistoryProvider? historyProvider = null,
        IAgentMetricsAggregator? metricsAggregator = null,
        ToolSideEffects sideEffects = ToolSideEffects.None)
    {
        // Arguments are checked when the descriptor is built, so a bad registration fails at
        // startup instead of on the first model call.
        ArgumentException.ThrowIfNullOrWhiteSpace(agentName);
        ArgumentException.ThrowIfNullOrWhiteSpace(agentDescription);
        ArgumentNullException.ThrowIfNull(parametersSchema);
        ArgumentNullException.ThrowIfNull(promptBuilder);
        ArgumentNullException.ThrowIfNull(llmService);
        ArgumentNullException.ThrowIfNull(blueprintRequest);

        // This single lower-cased value is used as the tool name, the call-stack entry, the
        // metrics AgentName and agent_role, so they always match. For example, "Procesar_Consulta"
        // becomes "procesar_consulta".
        var normalizedName = agentName.ToLowerInvariant();

        return new LLMToolDescriptor
        {
            Name = normalizedName,
            Description = agentDescription,
            ParametersSchema = parametersSchema,
            SideEffects = sideEffects,
            Idempotent = false,
            Executor = async context =>
            {
                // Started before the cycle check so that every error result, including the early
                // ones, carries an elapsed time.
                var sw = Stopwatch.StartNew();

                Dictionary<string, string> propagatedMetadata;
                try
                {
                    // Must run first. If a cycle is detected, an error is returned before any
                    // prompt is built or any sub-agent is called. The returned metadata is
                    // forwarded on the sub-request.
                    propagatedMetadata = AgentCallStackTracker.Push(context.Metadata, normalizedName);
                }
                catch (CyclicAgentCallException cyclicEx)
                {
                    return ToolHelpers.CreateError(
                        context.ToolName,
                        normalizedName,
                        cyclicEx.Message,
                        sw.ElapsedMilliseconds);
                }

                // Read from the incoming metadata, not from propagatedMetadata, so this is the
                // caller of this agent.
                var parentAgent = AgentCallStackTracker.GetParentAgent(context.Metadata);

                // An explicit aggregator wins; otherwise one is resolved for each call. When
                // neither exists, metrics are silently skipped.
                var aggregator = metricsAggregator
                                  ?? context.Services?.GetService(typeof(IAgentMetricsAggregator)) as IAgentMetricsAggregator;

                string subPrompt;
                try
                {
                    // A builder exception becomes an error result, and no metric is recorded on
                    // this path.
                    subPrompt = promptBuilder(context, context.Arguments);
                }
                catch (Exception ex)
                {
                    return ToolHelpers.CreateError(
                        context.ToolName,
                        normalizedName,
                        $"Failed to build prompt from typed arguments: {ex.Message}",
                        sw.ElapsedMilliseconds);
                }

                // A null or empty history leaves conversation null, so the prompt travels alone as
                // Prompt.
                var priorMessages = historyProvider?.Invoke(context, context.Arguments);
                List<Message>? conversation = null;
                if (priorMessages is { Count: > 0 })
                {
                    // The extra slot is for the final user turn. Handoff records are turned into
                    // Message instances here.
                    conversation = new List<Message>(priorMessages.Count + 1);
                    foreach (var msg in priorMessages)
                        conversation.Add(new Message { Role = msg.Role, Content = msg.Content });
                }
                // The prompt is appended only when there is history; otherwise CloneBlueprint
                // places it in Prompt.
                if (conversation is not null)
                    conversation.Add(new Message { Role = "user", Content = subPrompt });

                var subRequest = CloneBlueprint(blueprintRequest, subPrompt, conversation, propagatedMetadata);

                GenericResponse subResponse;
                try
                {
                    // Any exception is caught below, including a cancellation from the token, and
                    // reported as an error result.
                    subResponse = await llmService.ChatCompletionAsync(subRequest, context.CancellationToken);
                }
                catch (Exception ex)
                {
                    // There is no response, so the model and provider come from the blueprint and
                    // the token counts keep their defaults.
                    sw.Stop();
                    aggregator?.Record(new AgentInvocationMetric
                    {
                        AgentName = normalizedName,
                        Model = blueprintRequest.Model,
                        Provider = blueprintRequest.Provider,
                        LatencyMs = sw.ElapsedMilliseconds,
                        Success = false,
                        Error = ex.Message,
                        ParentAgent = parentAgent,
                    });
                    return ToolHelpers.CreateError(
                        context.ToolName,
                        normalizedName,
                        $"Sub-agent threw: {ex.Message}",
                        sw.ElapsedMilliseconds);
                }

                sw.Stop();

                // Missing token counts are recorded as 0, and a missing model falls back to the
                // blueprint's.
                aggregator?.Record(new AgentInvocationMetric
                {
                    AgentName = normalizedName,
                    Model = subResponse.Model ?? blueprintRequest.Model,
                    Provider = subResponse.Provider,
                    PromptTokens = subResponse.PromptTokens ?? 0,
                    CompletionTokens = subResponse.CompletionTokens ?? 0,
                    TotalTokens = subResponse.TotalTokens ?? 0,
                    ReasoningTokens = subResponse.ReasoningTokens ?? 0,
                    LatencyMs = sw.ElapsedMilliseconds,
                    ToolIterations = subResponse.ToolIterations ?? 0,
                    Success = subResponse.Success,
                    Error = subResponse.ErrorMessage,
                    ParentAgent = parentAgent,
                });

                // This is what the parent model sees. It is built on every path but only returned
                // when Success is true.
                var resultObj = new JObject
                {
                    ["agent_role"] = normalizedName,
                    ["response"] = subResponse.Content ?? string.Empty,
                    ["success"] = subResponse.Success,
                    ["error_if_any"] = subResponse.ErrorMessage ?? string.Empty,
                    ["metrics"] = new JObject
                    {
                        ["model_used"] = subResponse.Model,
                        ["prompt_tokens"] = subResponse.PromptTokens ?? 0,
                        ["completion_tokens"] = subResponse.CompletionTokens ?? 0,
                        ["total_tokens"] = subResponse.TotalTokens ?? 0,
                        ["latency_ms"] = sw.ElapsedMilliseconds
                    }
                };

                // The key is present only when the sub-agent returned structured data.
                if (subResponse.StructuredData is not null)
                    resultObj["structured_data"] = subResponse.StructuredData;

                // A failed response returns only the error message; resultObj and its metrics are
                // discarded.
                return subResponse.Success
                    ? ToolHelpers.CreateSuccess(context.ToolName, normalizedName, resultObj, sw.ElapsedMilliseconds)
                    : ToolHelpers.CreateError(context.ToolName, normalizedName,
                        subResponse.ErrorMessage ?? "Unknown sub-agent error", sw.ElapsedMilliseconds);
            }
        };
    }

    /// <summary>
    /// Builds a fresh request for each call, so the shared blueprint itself is never modified
    /// between invocations.
    /// </summary>
    private static GenericRequest CloneBlueprint(
        GenericRequest blueprint,
        string prompt,
        List<Message>? messages,
        IReadOnlyDictionary<string, string> propagatedMetadata) => new()
    {
        Provider = blueprint.Provider,
        Model = blueprint.Model,
        SystemPrompt = blueprint.SystemPrompt,
        Temperature = blueprint.Temperature,
        MaxTokens = blueprint.MaxTokens,
        ToolsEnabled = blueprint.ToolsEnabled,
        ToolNames = blueprint.ToolNames,
        ToolChoice = blueprint.ToolChoice,
        DynamicToolChoice = blueprint.DynamicToolChoice,
        AutoExecuteTools = blueprint.AutoExecuteTools,
        MaxToolIterations = blueprint.MaxToolIterations,
        UseStructuredOutput = blueprint.UseStructuredOutput,
        JsonSchema = blueprint.JsonSchema,
        BypassGuards = blueprint.BypassGuards,
        NivelPensamiento = blueprint.NivelPensamiento,
        HabilitarProteccionModelo = blueprint.HabilitarProteccionModelo,
        EnableDebugLogging = blueprint.EnableDebugLogging,
        ToolPolicyOverride = blueprint.ToolPolicyOverride,
        // Prompt and Messages are mutually exclusive: when a conversation is supplied its
        // last entry already carries the dynamically built user prompt, so clearing Prompt
        // avoids sending the same user turn twice.
        Prompt = messages is null ? prompt : null,
        Messages = messages,
        ToolMetadata = MergeMetadata(blueprint.ToolMetadata, propagatedMetadata),
    };

    /// <summary>
    /// Propagated keys overwrite blueprint keys with the same name, so call-stack metadata from
    /// Push cannot be masked by the blueprint. The blueprint dictionary is copied, not changed.
    /// </summary>
    private static Dictionary<string, string> MergeMetadata(
        IDictionary<string, string>? blueprintMetadata,
        IReadOnlyDictionary<string, string> propagated)
    {
        var merged = blueprintMetadata is null
            ? new Dictionary<string, string>()
            : new Dictionary<string, string>(blueprintMetadata);
        foreach (var kv in propagated)
            merged[kv.Key] = kv.Value;
        return merged;
    }

    /// <summary>
    /// A prior conversation message to replay on the sub-agent call. Carries the same shape
    /// as <see cref="Message"/> but is a distinct type so cross-agent handoff input is not
    /// mistaken for the chat session's full history.
    /// </summary>
    public record HandoffMessage(string Role, string Content);

    /// <summary>
    /// Exceptions thrown by this callback are turned into error results by the executor.
    /// </summary>
    public delegate string PromptBuilder(ToolCallContext context, JObject typedArguments);

    /// <summary>
    /// Optional callback that materializes prior conversation messages for the sub-agent so the
    /// specialist sees the messages that led up to the handoff. Returning null or an empty
    /// collection means no history is forwarded.
    /// </summary>
    public delegate IReadOnlyList<HandoffMessage>? HistoryProvider(ToolCallContext context, JObject typedArguments);
}
