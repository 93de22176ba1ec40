/*
 * Builds an LLMToolDescriptor whose executor runs a sub-agent inside a persistent conversation.
 * Each call pushes the agent name into the call-tracking metadata, resolves a conversation id and
 * a prompt from the call's arguments through caller-supplied delegates, and sends a request cloned
 * from the blueprint through the conversation manager. The LLM reply and the guard verdict are
 * folded into one success flag, and that flag drives the metric record, the JSON feedback and the
 * choice between a success and an error result. Whether calls share history depends only on the
 * resolver handing the same id to the manager; the executor itself keeps nothing between calls.
 */
using ValdeMex.Contexto.Interfaces;
using ValdeMex.Guards.Models;
using ValdeMex.Tools.Execution;
using ValdeMex.Tools.Helpers;
using ValdeMex.Tools.Metrics;
using ValdeMex.Tools.Models;
using Newtonsoft.Json.Linq;
using System.Diagnostics;

namespace ValdeMex.Tools.Builders
{
    /// <summary>
    /// Fabrica herramientas con memoria de conversación usando el gestor de conversaciones.
    /// Pensada para sub-agentes que necesitan historial y Guards, algo que no cabe en el
    /// pipeline one-shot de AgentBuilder.
    /// </summary>
    public static class StatefulAgentBuilder
    {
        /// <summary>
        /// Resuelve el identificador de conversación a partir del contexto y de los argumentos
        /// de la llamada. Un resolvedor determinista permite que re-ejecuciones del mismo agente
        /// sobre el mismo caso preserven el historial.
        /// </summary>
        public delegate Guid ConversationIdResolver(ToolCallContext context, JObject typedArguments);

        /// <summary>
        /// Validates the inputs once and returns a descriptor; nothing reaches the conversation
        /// manager until the host invokes Executor. The caller's parametersSchema is published as
        /// given and is not checked here against the arguments that promptBuilder and
        /// conversationIdResolver later read. sideEffects defaults to None, while Idempotent is
        /// fixed to false.
        /// </summary>
        public static LLMToolDescriptor CreateStatefulToolFromAgent(
            string agentName,
            string agentDescription,
            JObject parametersSchema,
            TypedAgentBuilder.PromptBuilder promptBuilder,
            IConversacionManager conversacionManager,
            ConversationIdResolver conversationIdResolver,
            GenericRequest blueprintRequest,
            IAgentMetricsAggregator? metricsAggregator = null,
            ToolSideEffects sideEffects = ToolSideEffects.None)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(agentName);
            ArgumentException.ThrowIfNullOrWhiteSpace(agentDescription);
            ArgumentNullException.ThrowIfNull(parametersSchema);
            ArgumentNullException.ThrowIfNull(promptBuilder);
            ArgumentNullException.ThrowIfNull(conversacionManager);
            ArgumentNullException.ThrowIfNull(conversationIdResolver);
            ArgumentNullException.ThrowIfNull(blueprintRequest);

            // The lower-cased name is used everywhere afterwards: as the tool Name, as the entry
            // pushed for cycle detection and as AgentName in metrics. So "Perito" and "perito"
            // count as the same agent.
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
                    // Started before the cycle check so that every error result, including the
                    // early ones, carries an elapsed time; the early-return paths read it without
                    // stopping it.
                    var sw = Stopwatch.StartNew();

                    // --- Detección de ciclos / profundidad máxima ---
                    Dictionary<string, string> propagatedMetadata;
                    try
                    {
                        // Push receives the incoming metadata and returns the dictionary forwarded
                        // to the sub-agent. When it throws CyclicAgentCallException, the call ends
                        // here as an error result, before either delegate runs and without a
                        // metric record.
                        propagatedMetadata = AgentCallStackTracker.Push(context.Metadata, normalizedName);
                    }
                    catch (CyclicAgentCallException cycleEx)
                    {
                        return ToolHelpers.CreateError(
                            context.ToolName,
                            normalizedName,
                            cycleEx.Message,
                            sw.ElapsedMilliseconds);
                    }

                    // The parent is read from the caller's incoming metadata, not from the
                    // dictionary returned by Push.
                    var parentAgent = AgentCallStackTracker.GetParentAgent(context.Metadata);

                    // --- Resolución del agregador de métricas (opcional) ---
                    var aggregator = metricsAggregator
                        ?? context.Services?.GetService(typeof(IAgentMetricsAggregator)) as IAgentMetricsAggregator;

                    Guid conversacionId;
                    string subAgentPrompt;
                    try
                    {
                        // Both delegates receive the raw arguments. An exception from either
                        // becomes an error result and, as in the cycle case, records no metric,
                        // because the aggregator is only fed once the manager has been called.
                        conversacionId = conversationIdResolver(context, context.Arguments);
                        subAgentPrompt = promptBuilder(context, context.Arguments);
                    }
                    catch (Exception ex)
                    {
                        return ToolHelpers.CreateError(
                            context.ToolName,
                            normalizedName,
                            $"Failed to resolve conversation/prompt: {ex.Message}",
                            sw.ElapsedMilliseconds);
                    }

                    // Generation, tool, structured-output and guard settings are copied field by
                    // field from the blueprint. Prompt comes from the delegate and ToolMetadata
                    // from the merge, so no property of the shared blueprint is assigned and it
                    // can serve every call.
                    var subAgentRequest = new GenericRequest
                    {
                        Provider = blueprintRequest.Provider,
                        Model = blueprintRequest.Model,
                        SystemPrompt = blueprintRequest.SystemPrompt,
                        Temperature = blueprintRequest.Temperature,
                        MaxTokens = blueprintRequest.MaxTokens,
                        ToolsEnabled = blueprintRequest.ToolsEnabled,
                        ToolNames = blueprintRequest.ToolNames,
                        ToolChoice = blueprintRequest.ToolChoice,
                        DynamicToolChoice = blueprintRequest.DynamicToolChoice,
                        AutoExecuteTools = blueprintRequest.AutoExecuteTools,
                        MaxToolIterations = blueprintRequest.MaxToolIterations,
                        UseStructuredOutput = blueprintRequest.UseStructuredOutput,
                        JsonSchema = blueprintRequest.JsonSchema,
                        BypassGuards = blueprintRequest.BypassGuards,
                        NivelPensamiento = blueprintRequest.NivelPensamiento,
                        HabilitarProteccionModelo = blueprintRequest.HabilitarProteccionModelo,

                        Prompt = subAgentPrompt,
                        ToolPolicyOverride = blueprintRequest.ToolPolicyOverride,
                        ToolMetadata = MergeMetadata(blueprintRequest.ToolMetadata, propagatedMetadata)
                    };

                    GuardedResponse guardedResponse;
                    try
                    {
                        // The manager receives the conversation id together with the request,
                        // which is how calls that resolve to the same id reach the same history.
                        // The tool context's cancellation token is passed through.
                        guardedResponse = await conversacionManager.EnviarRequestAsync(
                            conversacionId,
                            subAgentRequest,
                            context.CancellationToken);
                    }
                    catch (Exception ex)
                    {
                        // After a thrown exception there is no response, so the metric falls back
                        // to the blueprint's Model and Provider, leaves the token fields unset and
                        // marks Success false. The returned error prefixes the exception message.
                        sw.Stop();
                        aggregator?.Record(new AgentInvocationMetric
                        {
                            AgentName = normalizedName,
                            Model = blueprintRequest.Model,
                            Provider = blueprintRequest.Provider,
                            LatencyMs = sw.ElapsedMilliseconds,
                            Success = false,
                            Error = ex.Message,
                            ParentAgent = parentAgent
                        });
                        return ToolHelpers.CreateError(
                            context.ToolName,
                            normalizedName,
                            $"Stateful sub-agent threw: {ex.Message}",
                            sw.ElapsedMilliseconds);
                    }

                    sw.Stop();

                    // --- Registro de métricas del sub-agente stateful ---
                    var underlyingResponse = guardedResponse.Response;
                    // The model reported by the response takes precedence over the blueprint's,
                    // and missing token counts become 0. Success requires both the LLM result and
                    // the guards: a reply with Success true but AllGuardsPassed false is recorded
                    // as a failure.
                    aggregator?.Record(new AgentInvocationMetric
                    {
                        AgentName = normalizedName,
                        Model = underlyingResponse.Model ?? blueprintRequest.Model,
                        Provider = underlyingResponse.Provider,
                        PromptTokens = underlyingResponse.PromptTokens ?? 0,
                        CompletionTokens = underlyingResponse.CompletionTokens ?? 0,
                        TotalTokens = underlyingResponse.TotalTokens ?? 0,
                        ReasoningTokens = underlyingResponse.ReasoningTokens ?? 0,
                        LatencyMs = sw.ElapsedMilliseconds,
                        ToolIterations = underlyingResponse.ToolIterations ?? 0,
                        Success = underlyingResponse.Success && guardedResponse.AllGuardsPassed,
                        Error = underlyingResponse.ErrorMessage,
                        ParentAgent = parentAgent
                    });

                    // The guard verdict and the guards_modified flag are exposed apart from the
                    // combined success flag, so the orchestrating model can tell a guard block
                    // from an LLM error.
                    var expertFeedback = new JObject
                    {
                        ["agent_role"] = normalizedName,
                        ["conversacion_id"] = conversacionId,
                        ["response"] = underlyingResponse.Content ?? string.Empty,
                        ["success"] = underlyingResponse.Success && guardedResponse.AllGuardsPassed,
                        ["error_if_any"] = underlyingResponse.ErrorMessage ?? string.Empty,
                        ["all_guards_passed"] = guardedResponse.AllGuardsPassed,
                        ["guards_modified"] = guardedResponse.WasModified,
                        ["metrics"] = new JObject
                        {
                            ["model_used"] = underlyingResponse.Model,
                            ["prompt_tokens"] = underlyingResponse.PromptTokens ?? 0,
                            ["completion_tokens"] = underlyingResponse.CompletionTokens ?? 0,
                            ["total_tokens"] = underlyingResponse.TotalTokens ?? 0,
                            ["latency_ms"] = sw.ElapsedMilliseconds
                        }
                    };

                    // Si el sub-agente devolvió datos estructurados, se adjuntan como campo nativo
                    // para evitar un doble parseo en el llamante.
                    if (underlyingResponse.StructuredData is not null)
                    {
                        // The key is present only in this case, so readers of the result must
                        // treat structured_data as optional.
                        expertFeedback["structured_data"] = underlyingResponse.StructuredData;
                    }

                    // The same combined condition chooses the result type. When it fails and
                    // ErrorMessage is null, for example when the LLM succeeded but a guard
                    // blocked, the fixed fallback text is returned and expertFeedback is
                    // discarded.
                    return underlyingResponse.Success && guardedResponse.AllGuardsPassed
                        ? ToolHelpers.CreateSuccess(
                            callId: context.ToolName,
                            toolName: normalizedName,
                            result: expertFeedback,
                            executionTimeMs: sw.ElapsedMilliseconds)
                        : ToolHelpers.CreateError(
                            callId: context.ToolName,
                            toolName: normalizedName,
                            error: underlyingResponse.ErrorMessage
                                ?? "Stateful sub-agent failed (LLM error or guards blocked)",
                            executionTimeMs: sw.ElapsedMilliseconds);
                }
            };
        }

        /// <summary>
        /// Returns a new dictionary on each call: blueprint entries are copied first, then
        /// propagated entries overwrite matching keys. For example, blueprint {case: A, lang: es}
        /// with propagated {case: B} yields {case: B, lang: es}. A null blueprint yields only the
        /// propagated entries. The copy uses the default comparer, so keys match case-sensitively
        /// whatever comparer the blueprint dictionary had.
        /// </summary>
        private static Dictionary<string, string> MergeMetadata(
            IDictionary<string, string>? blueprintMetadata,
            IReadOnlyDictionary<string, string> propagated)
        {
            var merged = blueprintMetadata is null
                ? new Dictionary<string, string>()
                : new Dictionary<string, string>(blueprintMetadata);

            foreach (var kv in propagated)
            {
                merged[kv.Key] = kv.Value;
            }

            return merged;
        }
    }
}
