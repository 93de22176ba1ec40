using ValdeMex.LLM.Interfaces;
using ValdeMex.Tools.Execution;
using ValdeMex.Tools.Helpers;
using ValdeMex.Tools.Metrics;
using ValdeMex.Tools.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Diagnostics;

namespace ValdeMex.Tools.Builders
{
    /// <summary>
    /// Factoría para convertir instancias de bajo nivel del Agente en una herramienta consumible
    /// por otro Agente general, creando el efecto de delegación jerárquica de peritos.
    /// </summary>
    public static class AgentBuilder
    {
        /// <summary>
        /// Empaqueta una llamada a <see cref="ILLMService"/> como una herramienta atómica.
        /// </summary>
        /// <param name="agentName">Identificador canónico de la herramienta (ej. "perito_caminos").</param>
        /// <param name="agentDescription">Directrices de competencia y uso para el modelo orquestador.</param>
        /// <param name="llmService">Instancia del motor de IA a usar como sub-agente.</param>
        /// <param name="blueprintRequest">
        /// Parámetros base del <see cref="GenericRequest"/> para el sub-agente
        /// (SystemPrompt, Temperature, MaxTokens, Model, Provider, ToolsEnabled, ToolNames, AutoExecuteTools).
        /// 
        /// Se utiliza para el metapatrón "adapter": la herramienta es creada a partir de
        /// las mismas configuraciones que el agente habría usado en llamada directa
        /// al LLM, pero para sub-agente.
        /// </param>
        public static LLMToolDescriptor CreateToolFromAgent(
            string agentName,
            string agentDescription,
            ILLMService llmService,
            GenericRequest blueprintRequest) =>
            CreateToolFromAgent(agentName, agentDescription, llmService, blueprintRequest, metricsAggregator: null);

        /// <summary>
        /// Overload con un <see cref="IAgentMetricsAggregator"/> explícito. Cuando el sub-agente envuelto
        /// necesita memoria de conversación (en vez de envolver <see cref="ILLMService"/>), prefiera el builder
        /// <c>StatefulAgentBuilder.CreateStatefulToolFromAgent</c>.
        /// </summary>
        public static LLMToolDescriptor CreateToolFromAgent(
            string agentName,
            string agentDescription,
            ILLMService llmService,
            GenericRequest blueprintRequest,
            IAgentMetricsAggregator? metricsAggregator)
        {
            // Validation runs once, when the tool is built, and not on each invocation.
            ArgumentException.ThrowIfNullOrWhiteSpace(agentName);
            ArgumentException.ThrowIfNullOrWhiteSpace(agentDescription);
            ArgumentNullException.ThrowIfNull(llmService);
            ArgumentNullException.ThrowIfNull(blueprintRequest);

            // The lowercased name is both the tool name and the entry pushed onto the agent call
            // stack. Names that differ only in case therefore count as the same agent for cycle
            // detection.
            var normalizedName = agentName.ToLowerInvariant();

            // The schema is fixed: the orchestrator sends one required string, "query". A missing
            // or null query later falls back to a generic instruction.
            JObject parametersSchema = JObject.Parse(@"
        {
            ""type"": ""object"",
            ""properties"": {
                ""query"": {
                    ""type"": ""string"",
                    ""description"": ""La instrucción o pregunta detallada para el sub-agente""
                }
            },
            ""required"": [""query""]
        }");

            // The executor captures llmService and blueprintRequest and reads the blueprint's
            // properties on each invocation. Changes made to that request after building affect
            // later calls.
            return new LLMToolDescriptor
            {
                Name = normalizedName,
                Description = agentDescription,
                ParametersSchema = parametersSchema,
                // Se declaran como no-side-effect por defecto (semántica pura de consulta).
                SideEffects = ToolSideEffects.None,
                Idempotent = false,

                Executor = async context =>
                {
                    var sw = Stopwatch.StartNew();

                    // --- Detección de ciclos / profundidad máxima ---
                    Dictionary<string, string> propagatedMetadata;
                    try
                    {
                        // Push starts from the incoming metadata and returns the metadata
                        // forwarded to the sub-agent. A CyclicAgentCallException stops the call
                        // before the model is contacted, and no metric is recorded on that path.
                        propagatedMetadata = AgentCallStackTracker.Push(context.Metadata, normalizedName);
                    }
                    catch (CyclicAgentCallException cycleEx)
                    {
                        // Prevenir recursión explosiva (p. ej., un agente se llama a sí mismo por error).
                        return ToolHelpers.CreateError(
                            context.ToolName,
                            normalizedName,
                            cycleEx.Message,
                            sw.ElapsedMilliseconds);
                    }

                    // This is read from the caller's metadata, not from propagatedMetadata, so it
                    // reflects whoever invoked this tool.
                    var parentAgent = AgentCallStackTracker.GetParentAgent(context.Metadata);

                    // --- Resolución del agregador de métricas (opcional, desde el constructor o DI) ---
                    var aggregator = metricsAggregator
                        ?? context.Services?.GetService(typeof(IAgentMetricsAggregator)) as IAgentMetricsAggregator;

                    // 1. Extracción de la consulta generada por el agente principal
                    string evaluatedQuery = context.Arguments["query"] is { Type: not JTokenType.Null } query ? query.ToString() : "Analiza esta situación.";

                    // 2. Clonación con inyección de contexto
                    var subAgentRequest = new GenericRequest
                    {
                        Provider = blueprintRequest.Provider,
                        Model = blueprintRequest.Model,
                        SystemPrompt = blueprintRequest.SystemPrompt,
                        Temperature = blueprintRequest.Temperature,
                        MaxTokens = blueprintRequest.MaxTokens,
                        ToolsEnabled = blueprintRequest.ToolsEnabled,
                        ToolNames = blueprintRequest.ToolNames,

                        // Propagar la auto-ejecución de herramientas del blueprint.
                        AutoExecuteTools = blueprintRequest.AutoExecuteTools,

                        // Pregunta real al sub-agente.
                        Prompt = evaluatedQuery,

                        // Propagación explícita de la metadata del llamante hacia el sub-agente.
                        ToolMetadata = MergeMetadata(blueprintRequest.ToolMetadata, propagatedMetadata)
                    };

                    // 3. Ejecución
                    GenericResponse response;
                    try
                    {
                        // Any exception, including cancellation, is caught below. It is returned
                        // as an error result instead of being rethrown.
                        response = await llmService.ChatCompletionAsync(subAgentRequest, context.CancellationToken);
                    }
                    catch (Exception ex)
                    {
                        sw.Stop();
                        // Token counts and tool iterations keep their defaults because no response
                        // exists yet.
                        aggregator?.Record(new AgentInvocationMetric
                        {
                            AgentName = normalizedName,
                            // No hay respuesta aún; aproximamos con lo que se pidió en blueprint.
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
                            $"Sub-agent threw: {ex.Message}",
                            sw.ElapsedMilliseconds);
                    }

                    // Stopping here freezes ElapsedMilliseconds, so the metric, the feedback and
                    // the returned result all carry the same latency.
                    sw.Stop();

                    // 4. Registro de métricas del sub-agente (cuando hay agregador disponible).
                    aggregator?.Record(new AgentInvocationMetric
                    {
                        AgentName = normalizedName,
                        Model = response.Model ?? blueprintRequest.Model,
                        Provider = response.Provider,
                        PromptTokens = response.PromptTokens ?? 0,
                        CompletionTokens = response.CompletionTokens ?? 0,
                        TotalTokens = response.TotalTokens ?? 0,
                        ReasoningTokens = response.ReasoningTokens ?? 0,
                        LatencyMs = sw.ElapsedMilliseconds,
                        ToolIterations = response.ToolIterations ?? 0,
                        Success = response.Success,
                        Error = response.ErrorMessage,
                        ParentAgent = parentAgent
                    });

                    // 5. Empaquetado de metadatos y resumen del pensamiento experto para el core principal
                    var expertFeedback = new JObject
                    {
                        ["agent_role"] = normalizedName,
                        ["response"] = response.Content ?? "Silencio.",
                        ["success"] = response.Success,
                        ["error_if_any"] = response.ErrorMessage ?? string.Empty,
                        ["metrics"] = new JObject
                        {
                            ["model_used"] = response.Model,
                            ["tokens_consumed"] = response.TotalTokens ?? 0,
                            ["latency_ms"] = sw.ElapsedMilliseconds
                        }
                    };

                    // Only response.Success decides the outcome. When the sub-agent gives no error
                    // message, the fixed fallback text is used.
                    return response.Success
                        ? ToolHelpers.CreateSuccess(
                            callId: context.ToolName,
                            toolName: normalizedName,
                            result: expertFeedback,
                            executionTimeMs: sw.ElapsedMilliseconds)
                        : ToolHelpers.CreateError(
                            callId: context.ToolName,
                            toolName: normalizedName,
                            error: response.ErrorMessage ?? "Error desconocido en el sub-agente",
                            executionTimeMs: sw.ElapsedMilliseconds);
                }
            };
        }

        /// <summary>
        /// Combina metadata diseñada en el blueprint con la metadata propagada de runtime.
        /// La metadata propagada tiene prioridad porque lleva el estado del llamante padre.
        /// </summary>
        private static Dictionary<string, string> MergeMetadata(
            IDictionary<string, string>? blueprintMetadata,
            IReadOnlyDictionary<string, string> propagated)
        {
            // A new dictionary is always built, so the blueprint's own metadata is never changed
            // by a call.
            var merged = blueprintMetadata is null
                ? new Dictionary<string, string>()
                : new Dictionary<string, string>(blueprintMetadata);

            // Propagated keys overwrite blueprint keys. Blueprint {a:1, b:2} with propagated {b:9,
            // c:3} gives {a:1, b:9, c:3}.
            foreach (var kv in propagated)
            {
                // Propagación explícita: la metadata del llamante gana sobre cualquier
                // definición estática del blueprint.
                merged[kv.Key] = kv.Value;
            }

            return merged;
        }
    }
}
