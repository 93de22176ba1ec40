using OpenAI;
using OpenAI.Chat;
using ValdeMex.Helpers;
using ValdeMex.LLM.Handlers;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.ClientModel;
using System.ClientModel.Primitives;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ValdeMex.Tools.Interfaces;
using ValdeMex.Tools.Models;
using ValdeMex.Tools.Adapters;
using Microsoft.Extensions.DependencyInjection;

namespace ValdeMex.LLM.Handlers
{
    /// <summary>
    /// Handler para proveedores LLM auto-hospedados con API compatible con OpenAI
    /// </summary>
    internal class SparkProviderHandler : ILLMProviderHandler
    {
        private readonly LLMConfiguration _configuration;
        private readonly ILogger _logger;
        private readonly IServiceProvider? _serviceProvider;
        /// <summary>
        /// Transporte HTTP inyectable. Si es null se usa el transporte por defecto.
        /// </summary>
        private readonly PipelineTransport? _transport;

        public SparkProviderHandler(LLMConfiguration configuration, ILogger logger, IServiceProvider? serviceProvider, PipelineTransport? transport = null)
        {
            _configuration = configuration;
            _logger = logger;
            _serviceProvider = serviceProvider;
            _transport = transport;
        }

        /// <summary>
        /// Realiza una petición de completación de chat
        /// </summary>
        public async Task<GenericResponse> ChatCompletionAsync(GenericRequest request, CancellationToken cancellationToken)
        {
            // Everything is inside this try, including the Silbo checks and the missing-endpoint
            // throw. Those failures come back as Success=false with the exception message, not as
            // exceptions.
            try
            {
                // Silbo (modo de transporte): valida geometría y clave ANTES de construir nada (fail-closed).
                var esSilbo = EsSilbo();
                (string? silboEntityId, string? silboClase) = esSilbo ? ValidarAtribucionSilbo(request) : (null, null);

                // This is checked after Silbo validation, so in Silbo mode attribution errors are
                // reported before a missing endpoint. An endpoint that is not a valid absolute URI
                // makes new Uri throw, which is also caught below.
                var endpoint = _configuration.SparkEndpoint ?? throw new InvalidOperationException("SparkEndpoint no configurado en LLMConfiguration");

                // Timeout de red de 300 s para no dejar peticiones colgadas indefinidamente.
                var options = new OpenAIClientOptions
                {
                    Endpoint = new Uri(endpoint),
                    NetworkTimeout = TimeSpan.FromSeconds(300)
                };

                // En modo Silbo NO hay reintentos SDK (Spark sí los mantiene).
                if (esSilbo)
                {
                    // With zero retries, a failed Silbo request is sent once by the SDK. Spark
                    // mode keeps the SDK's default retry policy.
                    options.RetryPolicy = new ClientRetryPolicy(maxRetries: 0);
                }

                // Transporte inyectable.
                // Omitido → transporte por defecto del SDK (no cambia el comportamiento de Spark).
                if (_transport != null)
                {
                    options.Transport = _transport;
                }

                // Atribución Silbo: siempre en modo Silbo,
                // y en modo Spark solo si hay ClientId configurado (retrocompatibilidad: sin clientId no se añaden cabeceras).
                var anadirAtribucion = esSilbo || !string.IsNullOrWhiteSpace(_configuration.SparkClientId);
                if (anadirAtribucion)
                {
                    // PerCall places the policy ahead of the retry policy, so it runs once per
                    // call rather than on every retry attempt.
                    options.AddPolicy(
                        new CabecerasAtribucionSpark(
                            _configuration.SparkClientId,
                            _configuration.SparkClientEnv,
                            request.ClientOp ?? _configuration.SparkClientOp,
                            request.BatchId,
                            esSilbo,
                            silboEntityId,
                            silboClase),
                        PipelinePosition.PerCall);
                }

                // A new client and pipeline are built on every call, and the attribution policy
                // holds this request's ClientOp and BatchId.
                var client = new OpenAIClient(new ApiKeyCredential(_configuration.SparkApiKey), options);

                // Seleccionar modelo: según request o configuración por defecto
                var modelId = string.IsNullOrWhiteSpace(request.Model) ?
                    _configuration.SparkModel ?? "Qwen/Qwen3.5-35B-A3B" : request.Model;

                // The model is request.Model when non-blank, else SparkModel, else the built-in
                // id. The same id is the fallback for Model in the response.
                var chatClient = client.GetChatClient(modelId);

                // Construir mensajes; si se proporciona SystemPrompt, añadir un mensaje system al principio
                var messages = new List<ChatMessage>();
                // SystemPrompt always comes first, and system entries in Messages follow it. When
                // Messages has entries, Prompt is ignored; with neither, the list holds only the
                // system prompt or nothing.
                if (!string.IsNullOrWhiteSpace(request.SystemPrompt))
                {
                    messages.Add(new SystemChatMessage(request.SystemPrompt!));
                }
                
                // Si Messages está presente, úsalo; si no, usa Prompt
                if (request.Messages != null && request.Messages.Any())
                {
                    // Convertir mensajes del request a ChatMessage
                    foreach (var msg in request.Messages)
                    {
                        // Any role other than system or assistant, such as "tool", becomes a user
                        // message. A null Role throws, which ends as a failed response.
                        messages.Add(msg.Role.ToLower() switch
                        {
                            "system" => new SystemChatMessage(msg.Content),
                            "assistant" => new AssistantChatMessage(msg.Content),
                            _ => new UserChatMessage(msg.Content)
                        });
                    }
                }
                else if (!string.IsNullOrWhiteSpace(request.Prompt))
                {
                    messages.Add(new UserChatMessage(request.Prompt));
                }

                var chatOptions = new ChatCompletionOptions
                {
                    Temperature = request.Temperature.HasValue ? (float)request.Temperature.Value : null,
                    MaxOutputTokenCount = request.MaxTokens
                };

                // top_p es estándar en ChatCompletionOptions
                if (request.TopP.HasValue)
                {
                    chatOptions.TopP = (float?)request.TopP.Value;
                }

                // top_k NO es estándar de OpenAI, pero vLLM lo soporta como parámetro extra en el body
                if (request.TopK.HasValue)
                {
                    try
                    {
                        // Patch writes a raw field into the JSON body. If that fails, the request
                        // still goes out without it.
                        chatOptions.Patch.Set("$.top_k"u8, request.TopK.Value);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "[SparkHandler] No se pudo configurar top_k; se enviará la petición sin este parámetro");
                    }
                }

                // min_p es extra de vLLM, no estándar en OpenAI
                if (request.MinP.HasValue)
                {
                    try
                    {
                        chatOptions.Patch.Set("$.min_p"u8, request.MinP.Value);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "[SparkHandler] No se pudo configurar min_p; se enviará la petición sin este parámetro");
                    }
                }

                // Thinking mode (vLLM/Qwen-specific): se envía enable_thinking en chat_template_kwargs
                // solo si la petición lo indica explícitamente.
                if (request.EnableThinking.HasValue)
                {
                    try
                    {
                        // The nested path puts enable_thinking inside a chat_template_kwargs
                        // object in the body. Both true and false are sent; only a null value
                        // omits it.
                        chatOptions.Patch.Set("$.chat_template_kwargs.enable_thinking"u8, request.EnableThinking.Value);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "[SparkHandler] No se pudo configurar enable_thinking; se enviará la petición sin este parámetro");
                    }
                }

                // Si se indica UseStructuredOutput y se proporciona JsonSchema, configurar response_format nativo
                if (request.UseStructuredOutput && !string.IsNullOrWhiteSpace(request.JsonSchema))
                {
                    try
                    {
                        // Strict mode is requested. If the schema cannot be applied the request
                        // goes out as free text, but the reply is still checked under
                        // UseStructuredOutput below.
                        chatOptions.ResponseFormat = ChatResponseFormat.CreateJsonSchemaFormat(
                            jsonSchemaFormatName: "structured_output",
                            jsonSchema: BinaryData.FromString(request.JsonSchema!),
                            jsonSchemaFormatDescription: "Respuesta estructurada según el esquema proporcionado",
                            jsonSchemaIsStrict: true);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "[SparkHandler] No se pudo configurar response_format con json_schema; se enviará la petición sin formato estructurado");
                    }
                }

                // Sistema de Tools: configurar herramientas si están disponibles
                IToolRegistry? registry = null;
                IToolExecutor? executor = null;
                IToolAdapter? adapter = null;
                
                if (request.ToolsEnabled && _serviceProvider != null)
                {
                    try
                    {
                        registry = _serviceProvider.GetService<IToolRegistry>();
                        executor = _serviceProvider.GetService<IToolExecutor>();
                        
                        if (registry != null && ToolAdapterFactory.SupportsTools(LLMProvider.OpenAI)) // Spark usa formato OpenAI
                        {
                            adapter = ToolAdapterFactory.GetAdapter(LLMProvider.OpenAI);
                            
                            // Determinar qué tools usar
                            List<LLMToolDescriptor> toolsToUse;
                            if (request.ToolNames != null && request.ToolNames.Length > 0)
                            {
                                // Usar solo las tools especificadas
                                toolsToUse = new List<LLMToolDescriptor>();
                                foreach (var toolName in request.ToolNames)
                                {
                                    // Unknown names are skipped silently, and a name listed twice
                                    // adds the tool twice. If no name resolves, no tools are sent.
                                    if (registry.TryGet(toolName, out var tool) && tool != null)
                                        toolsToUse.Add(tool);
                                }
                            }
                            else
                            {
                                // Usar todas las tools disponibles
                                toolsToUse = registry.ListAll().ToList();
                            }
                            
                            if (toolsToUse.Any() && adapter != null)
                            {
                                // Configurar tools en el formato del proveedor
                                var serializedTools = adapter.DescribeTools(toolsToUse) as IEnumerable<ChatTool>;
                                if (serializedTools != null)
                                {
                                    foreach (var tool in serializedTools)
                                    {
                                        chatOptions.Tools.Add(tool);
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure here keeps whatever tools were added before it, and the
                        // request is still sent.
                        _logger.LogWarning(ex, "[SparkHandler] Error al configurar herramientas");
                    }
                }

                // request.ToolChoice is ignored when no tools were added.
                if (chatOptions.Tools.Any())
                {
                    chatOptions.ToolChoice = ResolveToolChoice(request.ToolChoice);
                }

                // Bucle de tool-calls:
                // Permite que el LLM invoque tools (p.ej. db_query) varias veces seguidas.
                var toolIteration = 0;
                var toolCallAccumulator = new List<ToolCallRequest>();
                var toolResultsAccumulator = new List<ToolResult>();
                ChatCompletion? completion = null;
                string? finalFinishReason = null;

                // A value of 0 or less becomes 1. When the limit is reached right after a round of
                // tool execution, the loop ends without another model call, and the call fails
                // below, since the model never saw the results of the tools it asked for.
                var maxToolIterations = request.MaxToolIterations > 0 ? request.MaxToolIterations : 1;
                while (toolIteration < maxToolIterations)
                {
                    // A failure in any round ends the whole call as Success=false, and results
                    // from earlier rounds are not returned.
                    var response = await chatClient.CompleteChatAsync(messages, chatOptions, cancellationToken).ConfigureAwait(false);
                    completion = response.Value;
                    finalFinishReason = completion.FinishReason.ToString();

                    // Si no hay adapter o el modelo no pidió tools, salimos del bucle.
                    if (adapter == null || !adapter.HasToolCalls(completion))
                        break;

                    // Si no estamos en modo autoejecución, devolvemos la respuesta con solicitudes de tools pendientes.
                    if (!request.AutoExecuteTools || executor == null)
                        break;

                    var requests = adapter.ExtractToolCalls(completion);
                    if (!requests.Any())
                        break;

                    toolCallAccumulator.AddRange(requests);

                    // The null-forgiving operator holds because executor is only resolved when
                    // _serviceProvider is non-null.
                    var execContext = new ToolCallContext
                    {
                        Services = _serviceProvider!,
                        CancellationToken = cancellationToken,
                        Metadata = request.ToolMetadata ?? new Dictionary<string, string>()
                    };

                    // This is the default policy when the request gives none; a new instance is
                    // built each round.
                    var policy = request.ToolPolicyOverride ?? new ToolExecutionPolicy
                    {
                        MaxParallelism = 5,
                        EnableAutoRetry = true,
                        EnableResultCaching = true
                    };

                    var execResults = await executor.ExecuteBatchAsync(requests, execContext, policy).ConfigureAwait(false);
                    toolResultsAccumulator.AddRange(execResults);

                    // Truncar resultados de tools muy grandes antes de reenviar al LLM
                    // para evitar desbordar el contexto del modelo.
                    const int MaxToolResultChars = 40_000;
                    // Only results whose compact JSON exceeds 40,000 chars are replaced, and only
                    // in the copy sent back to the model. toolResultsAccumulator already holds the
                    // untrimmed results that go back to the caller.
                    var execResultsLimited = execResults.Select(tr =>
                    {
                        // Null entries and results without a payload pass through unchanged.
                        if (tr?.Result == null) return tr;
                        string serialized = tr.Result.ToString(Formatting.None);
                        if (serialized.Length <= MaxToolResultChars) return tr;

                        _logger.LogWarning(
                            "[SparkHandler] Tool '{Tool}' devolvió {Chars} chars, recortando a {Cap} para evitar overflow.",
                            tr.Name, serialized.Length, MaxToolResultChars);
                        JToken recortado;
                        try
                        {
                            // Si es array, devolver primeros N items con metadatos
                            if (tr.Result is JArray origArray)
                            {
                                var sample = new JArray();
                                int totalEstimado = 0;
                                foreach (var item in origArray)
                                {
                                    var itemStr = item.ToString(Formatting.None);
                                    // Items are kept in order until the next one would pass the
                                    // cap, and the scan stops there instead of skipping to smaller
                                    // items. With 15,000-char items, two are kept (30,000),
                                    // because a third would reach 45,000. If the first item alone
                                    // is over 40,000, items ends up empty. The wrapper fields are
                                    // not counted, so the result can run slightly past the cap.
                                    if (totalEstimado + itemStr.Length > MaxToolResultChars) break;
                                    sample.Add(item);
                                    totalEstimado += itemStr.Length;
                                }
                                recortado = new JObject
                                {
                                    ["_truncado"] = true,
                                    ["_total_items_originales"] = origArray.Count,
                                    ["_items_devueltos"] = sample.Count,
                                    ["_nota"] = "resultado recortado por tamaño; afina los filtros o pide menos registros",
                                    ["items"] = sample
                                };
                            }
                            else
                            {
                                // For non-arrays the sample is the first 8,000 chars of the
                                // serialized text, stored as a plain string. It can end mid-value,
                                // so it is not parseable JSON.
                                recortado = new JObject
                                {
                                    ["_truncado"] = true,
                                    ["_chars_originales"] = serialized.Length,
                                    ["_nota"] = "resultado demasiado grande; afina filtros o reduce el límite",
                                    ["_muestra"] = serialized.Substring(0, Math.Min(8000, serialized.Length))
                                };
                            }
                        }
                        catch
                        {
                            // This fallback drops the sample and keeps only the original length.
                            recortado = new JObject
                            {
                                ["_truncado"] = true,
                                ["_chars_originales"] = serialized.Length,
                                ["_nota"] = "resultado demasiado grande y no parseable; afina filtros"
                            };
                        }
                        // The with-expression produces a new record, so the entry in
                        // toolResultsAccumulator keeps its full Result.
                        return tr with { Result = recortado };
                    }).ToList();

                    // Agregar mensaje del asistente con tool_calls + entradas de tool-result al contexto.
                    messages.Add(new AssistantChatMessage(completion));
                    // The assistant message with the tool calls goes into the history before the
                    // tool-result messages. The chat protocol matches each result to a call in the
                    // preceding assistant turn.
                    var toolMessages = adapter.BuildToolResultMessage(execResultsLimited) as IEnumerable<ChatMessage>;
                    if (toolMessages != null)
                    {
                        messages.AddRange(toolMessages);
                    }

                    // This counts completed tool rounds. It is reported as ToolIterations and is
                    // null when no tools ran.
                    toolIteration++;

                    // Dynamic tool choice: tras el primer ciclo, relajar la elección forzada para
                    // que el modelo decida si necesita más tools o ya puede responder.
                    if (request.DynamicToolChoice && toolIteration == 1)
                    {
                        // This happens only after the first round. Without DynamicToolChoice, a
                        // forced choice such as "required" stays in effect on every call up to the
                        // limit.
                        chatOptions.ToolChoice = ChatToolChoice.CreateAutoChoice();
                    }
                }

                if (completion == null)
                {
                    return new GenericResponse
                    {
                        Success = false,
                        ErrorMessage = "No se pudo obtener respuesta del Spark (vLLM)",
                        Provider = LLMProvider.Spark
                    };
                }

                // The last completion asked for tools whose results were never sent: no answer yet.
                if (toolIteration >= maxToolIterations)
                {
                    return new GenericResponse
                    {
                        Success = false,
                        ErrorMessage = "La respuesta de herramientas excedió el límite de iteraciones.",
                        Provider = LLMProvider.Spark
                    };
                }

                // Content takes only the first content part. Token counts come from the last
                // completion only, not summed across rounds: calls with 1,000, 1,400 and 1,800
                // prompt tokens report PromptTokens 1,800.
                var result = new GenericResponse
                {
                    Success = true,
                    Content = completion.Content.Count > 0 ? completion.Content[0].Text : string.Empty,
                    Model = completion.Model ?? modelId,
                    PromptTokens = completion.Usage?.InputTokenCount ?? 0,
                    CompletionTokens = completion.Usage?.OutputTokenCount ?? 0,
                    TotalTokens = completion.Usage?.TotalTokenCount ?? 0,
                    Provider = LLMProvider.Spark,
                    ToolCalls = toolCallAccumulator.Any() ? toolCallAccumulator : null,
                    ToolResults = toolResultsAccumulator.Any() ? toolResultsAccumulator : null,
                    FinishReason = finalFinishReason,
                    ToolIterations = toolIteration > 0 ? toolIteration : null
                };

                // This runs whenever UseStructuredOutput is set, even without a schema or when
                // response_format could not be set. In those cases only JSON validity is checked.
                if (request.UseStructuredOutput)
                {
                    var rawPayload = result.Content ?? string.Empty;
                    var cleanedPayload = JsonSchemaHelper.ExtractJson(rawPayload);
                    result.IsValidJson = JsonSchemaHelper.IsValidJson(cleanedPayload);
                    result.StructuredData = null;
                    if (result.IsValidJson == true)
                    {
                        try { result.StructuredData = JToken.Parse(cleanedPayload); }
                        catch { result.IsValidJson = false; result.StructuredData = null; }

                        // Validate against schema if provided
                        if (result.IsValidJson == true && !string.IsNullOrWhiteSpace(request.JsonSchema))
                        {
                            // A schema failure sets IsValidJson to false but keeps the parsed
                            // StructuredData.
                            result.IsValidJson = JsonSchemaHelper.ValidateAgainstSchema(cleanedPayload, request.JsonSchema!);
                        }
                    }
                }

                return result;
            }
            catch (Exception ex)
            {
                // The log gets the redacted exception, while the caller receives ex.Message as is.
                // The Silbo validation messages reach callers this way.
                _logger.LogError("[SparkHandler] Error en ChatCompletionAsync: {Error}", SafeLog.Redact(ex));
                return new GenericResponse
                {
                    Success = false,
                    ErrorMessage = ex.Message,
                    Provider = LLMProvider.Spark
                };
            }
        }

        /// <summary>
        /// Resuelve el tool_choice a mapar ("none", "auto", "required"/"any" o un nombre concreto de función).
        /// </summary>
        private static ChatToolChoice ResolveToolChoice(string? toolChoice)
        {
            if (string.IsNullOrWhiteSpace(toolChoice))
                return ChatToolChoice.CreateAutoChoice();

            // Keywords match after trimming and ignoring case, and "any" is an alias for required.
            // Anything else is treated as a function name, trimmed but with its casing kept.
            return toolChoice!.Trim().ToLowerInvariant() switch
            {
                "none" => ChatToolChoice.CreateNoneChoice(),
                "auto" => ChatToolChoice.CreateAutoChoice(),
                "required" or "any" => ChatToolChoice.CreateRequiredChoice(),
                _ => ChatToolChoice.CreateFunctionChoice(toolChoice!.Trim())
            };
        }

        /// <summary>
        /// Realiza una petición de completación de chat con streaming de respuesta.
        /// Retorna tokens de streaming mientras se genera la respuesta del modelo.
        /// </summary>
        public async IAsyncEnumerable<string> ChatCompletionStreamAsync(
            GenericRequest request,
            [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken)
        {
            // In Silbo mode nothing is streamed. The full non-streaming call runs and its content
            // is yielded as a single chunk. A failed call yields an empty sequence, because
            // ChatCompletionAsync turns errors into Success=false. An unknown SparkTransportMode
            // throws here, on the first MoveNextAsync rather than at the call.
            if (EsSilbo())
            {
                string? payload = null;

                var response = await ChatCompletionAsync(request, cancellationToken).ConfigureAwait(false);
                if (response.Success && !string.IsNullOrEmpty(response.Content))
                {
                    payload = response.Content;
                }

                if (!string.IsNullOrEmpty(payload))
                {
                    yield return payload;
                }

                yield break;
            }

            // This path has no catch, so configuration errors and SDK failures surface to whoever
            // enumerates the stream.
            var endpoint = _configuration.SparkEndpoint ?? throw new InvalidOperationException("SparkEndpoint no configurado en LLMConfiguration");

            // Igual que en ChatCompletionAsync: timeout de red + transporte inyectable.
            var options = new OpenAIClientOptions
            {
                Endpoint = new Uri(endpoint),
                NetworkTimeout = TimeSpan.FromSeconds(300)
            };

            // Transporte inyectable.
            // Omitido → transporte por defecto del SDK (no cambia el comportamiento de Spark).
            if (_transport != null)
            {
                options.Transport = _transport;
            }

            // Atribución en modo Spark (retrocompat: solo si hay ClientId).
            if (!string.IsNullOrWhiteSpace(_configuration.SparkClientId))
            {
                // Silbo requests return above, so this path only adds Spark-mode headers, with no
                // entity or service class.
                options.AddPolicy(
                    new CabecerasAtribucionSpark(
                        _configuration.SparkClientId,
                        _configuration.SparkClientEnv,
                        request.ClientOp ?? _configuration.SparkClientOp,
                        request.BatchId,
                        false,
                        null,
                        null),
                    PipelinePosition.PerCall);
            }

            var client = new OpenAIClient(new ApiKeyCredential(_configuration.SparkApiKey), options);

            var modelId = string.IsNullOrWhiteSpace(request.Model) ?
                _configuration.SparkModel ?? "Qwen/Qwen3.5-35B-A3B" : request.Model;

            var chatClient = client.GetChatClient(modelId);

            var messages = new List<ChatMessage>();
            if (!string.IsNullOrWhiteSpace(request.SystemPrompt))
            {
                messages.Add(new SystemChatMessage(request.SystemPrompt!));
            }

            if (request.Messages != null && request.Messages.Any())
            {
                foreach (var msg in request.Messages)
                {
                    messages.Add(msg.Role.ToLower() switch
                    {
                        "system" => new SystemChatMessage(msg.Content),
                        "assistant" => new AssistantChatMessage(msg.Content),
                        _ => new UserChatMessage(msg.Content)
                    });
                }
            }
            else if (!string.IsNullOrWhiteSpace(request.Prompt))
            {
                messages.Add(new UserChatMessage(request.Prompt));
            }

            var chatOptions = new ChatCompletionOptions
            {
                Temperature = request.Temperature.HasValue ? (float)request.Temperature.Value : null,
                MaxOutputTokenCount = request.MaxTokens
            };

            if (request.TopP.HasValue)
            {
                chatOptions.TopP = (float?)request.TopP.Value;
            }

            if (request.TopK.HasValue)
            {
                try
                {
                    chatOptions.Patch.Set("$.top_k"u8, request.TopK.Value);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "[SparkHandler] No se pudo configurar top_k en streaming; se enviará la petición sin este parámetro");
                }
            }

            if (request.MinP.HasValue)
            {
                try
                {
                    chatOptions.Patch.Set("$.min_p"u8, request.MinP.Value);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "[SparkHandler] No se pudo configurar min_p en streaming; se enviará la petición sin este parámetro");
                }
            }

            // Thinking mode (vLLM/Qwen-specific): mismo bridge que en ChatCompletionAsync (paridad de streaming).
            if (request.EnableThinking.HasValue)
            {
                try
                {
                    chatOptions.Patch.Set("$.chat_template_kwargs.enable_thinking"u8, request.EnableThinking.Value);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "[SparkHandler] No se pudo configurar enable_thinking en streaming; se enviará la petición sin este parámetro");
                }
            }

            if (request.UseStructuredOutput && !string.IsNullOrWhiteSpace(request.JsonSchema))
            {
                try
                {
                    chatOptions.ResponseFormat = ChatResponseFormat.CreateJsonSchemaFormat(
                        jsonSchemaFormatName: "structured_output",
                        jsonSchema: BinaryData.FromString(request.JsonSchema!),
                        jsonSchemaFormatDescription: "Respuesta estructurada según el esquema proporcionado",
                        jsonSchemaIsStrict: true);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "[SparkHandler] No se pudo configurar response_format con json_schema en streaming; se enviará la petición sin formato estructurado");
                }
            }

            // Sistema de Tools: configurar herramientas si están disponibles (todas las registradas)
            if (request.ToolsEnabled && _serviceProvider != null)
            {
                try
                {
                    var registry = _serviceProvider.GetService<IToolRegistry>();
                    if (registry != null && ToolAdapterFactory.SupportsTools(LLMProvider.OpenAI))
                    {
                        var adapter = ToolAdapterFactory.GetAdapter(LLMProvider.OpenAI);
                        // ToolNames is ignored here and every registered tool is offered. Tool
                        // calls are never executed in streaming.
                        var tools = registry.ListAll();

                        if (adapter != null)
                        {
                            var serializedTools = adapter.DescribeTools(tools) as IEnumerable<ChatTool>;
                            if (serializedTools != null)
                            {
                                foreach (var tool in serializedTools)
                                {
                                    chatOptions.Tools.Add(tool);
                                }
                            }
                        }

                        if (chatOptions.Tools.Any())
                        {
                            chatOptions.ToolChoice = ResolveToolChoice(request.ToolChoice);
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "[SparkHandler] Error al configurar herramientas en streaming");
                }
            }

            // Updates that carry only tool-call or finish deltas have no content parts and yield
            // nothing.
            await foreach (var update in chatClient.CompleteChatStreamingAsync(messages, chatOptions, cancellationToken))
            {
                // El texto de la respuesta viene en ContentUpdate (Collection<ChatMessageContentPart>);
                // se emite el texto de cada parte.
                foreach (var part in update.ContentUpdate)
                {
                    yield return part.Text;
                }
            }
        }

        /// <summary>
        /// Genera imágenes - Spark (vLLM) no soporta generación de imágenes
        /// </summary>
        public Task<GenericResponse> GenerateImageAsync(GenericRequest request, CancellationToken ct)
        {
            return Task.FromResult(new GenericResponse
            {
                Success = false,
                ErrorMessage = "Spark (vLLM) no soporta generación de imágenes",
                Provider = LLMProvider.Spark
            });
        }

        /// <summary>
        /// Analiza imágenes - Spark (vLLM) no soporta análisis de imágenes
        /// </summary>
        public Task<GenericResponse> AnalyzeImageAsync(GenericRequest request, CancellationToken ct)
        {
            return Task.FromResult(new GenericResponse
            {
                Success = false,
                ErrorMessage = "Spark (vLLM) no soporta análisis de imágenes actualmente",
                Provider = LLMProvider.Spark
            });
        }

        /// <summary>
        /// Conteo de tokens: usa cl100k_base como aproximación
        /// </summary>
        public Task<int> CountTokensAsync(string text, string? model = null, CancellationToken ct = default)
        {
            try
            {
                // cl100k_base is used for every model, and the model argument is not read.
                var encoding = SharpToken.GptEncoding.GetEncoding("cl100k_base");
                var tokens = encoding.Encode(text);
                return Task.FromResult(tokens.Count);
            }
            catch
            {
                // The fallback estimates four chars per token: 1,000 chars gives 250, and anything
                // under 4 chars gives 0.
                return Task.FromResult(text.Length / 4);
            }
        }

        // ==================== Helpers Silbo ====================
        // Silbo es un MODO de transporte de SparkProviderHandler, no un handler por separado.
        // La activación se resuelve por config vía SparkTransportMode ("spark"|"silbo"); fail-closed si valor
        // desconocido.

        /// <summary>
        /// Interpreta SparkTransportMode ("spark" | "silbo"; nulo equivale a "spark", sin distinguir
        /// mayúsculas y con trim). Cualquier otro valor lanza InvalidOperationException: fail-closed.
        /// </summary>
        private bool EsSilbo()
        {
            // This is read on every call, so a bad value fails each request rather than failing at
            // startup. A value like " Silbo " counts as silbo.
            var modo = (_configuration.SparkTransportMode ?? "spark").Trim().ToLowerInvariant();
            return modo switch
            {
                "spark" => false,
                "silbo" => true,
                _ => throw new InvalidOperationException(
                    "SparkTransportMode debe ser 'spark' o 'silbo'.")
            };
        }

        /// <summary>
        /// Valida la geometría de atribución en modo Silbo antes de construir nada: SparkClientId, ClientOp,
        /// entity como UUID válido y clase de servicio. Devuelve la entity efectiva y la clase de servicio
        /// efectiva para CabecerasAtribucionSpark; lanza con mensaje accionable ante cualquier fallo (fail-closed).
        /// </summary>
        private (string silboEntityId, string silboClase) ValidarAtribucionSilbo(GenericRequest request)
        {
            // The checks run in this order and the first failure is thrown. Nothing is built or
            // sent until all of them pass.
            if (string.IsNullOrWhiteSpace(_configuration.SparkClientId))
            {
                throw new InvalidOperationException("Silbo requiere SparkClientId para atribuir el producto.");
            }

            // ClientOp se toma de la petición o, en su defecto, de la configuración; si falta, fail-closed.
            if (string.IsNullOrWhiteSpace(request.ClientOp ?? _configuration.SparkClientOp))
            {
                throw new InvalidOperationException("Silbo requiere ClientOp en cada petición LLM.");
            }

            var silboEntityId = request.SilboEntityId ?? _configuration.SilboDefaultEntityId;
            // Guid.TryParse accepts several layouts, such as hyphenated, braced or 32 plain hex
            // digits. The string is passed on as given, not normalized. A null entity fails here.
            if (!Guid.TryParse(silboEntityId, out _))
            {
                throw new InvalidOperationException(
                    "Silbo requiere SilboEntityId como UUID válido.");
            }

            // The request's class wins over the default. The trimmed lowercase form is what gets
            // returned and sent.
            var silboClase = (request.SilboServiceClass ?? _configuration.SilboDefaultServiceClass)
                ?.Trim()
                .ToLowerInvariant();
            if (silboClase != "interactive" && silboClase != "background")
            {
                throw new InvalidOperationException(
                    "SilboServiceClass debe ser 'interactive' o 'background'.");
            }

            // The checks above guarantee both values are non-null.
            return (silboEntityId!, silboClase!);
        }
    }
}
