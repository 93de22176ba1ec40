/*
 * Sends chat, streamed chat, image generation, image analysis and token counting requests to
 * Gemini, in one of two modes. A non-blank GoogleCloudProject selects Vertex AI, and anything else
 * selects the Gemini Studio API. Non-streamed chat goes through the GenAI SDK client in a loop.
 * Each round generates, executes any function calls through the tool executor from the service
 * provider, appends the model and tool-result turns and re-prompts, until text comes back or
 * MaxToolIterations rounds run out. The other operations post hand-built JSON to URLs from
 * BuildRestEndpoint, using either the shared static HttpClient or a per-call client carrying a
 * bearer token. Except for streaming, exceptions are caught and reported as a GenericResponse with
 * Success false or, for token counts, as an estimate.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Google.Apis.Auth.OAuth2;
using Google.GenAI;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ValdeMex.Helpers;
using ValdeMex.Tools.Adapters;
using ValdeMex.Tools.Interfaces;
using ValdeMex.Tools.Models;
using Newtonsoft.Json.Linq;

namespace ValdeMex.LLM.Handlers;

/// <summary>
///     Handler for Google Gemini models using the official GenAI SDK.
/// </summary>
internal class GeminiProviderHandler : ILLMProviderHandler
{
    /// <summary>
    /// Process-wide client. It serves every Studio request and every image download in
    /// AnalyzeImageAsync, and no method here disposes it.
    /// </summary>
    private static readonly HttpClient _httpClient = new();

    /// <summary>
    /// Studio base path, which already ends in "models/". A model id is appended to it directly, so
    /// an id that starts with "models/" would repeat that segment; CountTokensAsync strips the
    /// prefix for this reason.
    /// </summary>
    private const string GeminiRestApiBase = "https://generativelanguage.googleapis.com/v1beta/models/";
    private readonly LLMConfiguration _configuration;

    private readonly ILogger _logger;
    private readonly IServiceProvider? _serviceProvider;

    /// <summary>
    /// Every method branches on this one check, so setting a project switches the endpoints, the
    /// authentication and the routing config together.
    /// </summary>
    private bool IsVertexAI => !string.IsNullOrWhiteSpace(_configuration.GoogleCloudProject);

    public GeminiProviderHandler(LLMConfiguration configuration, ILogger logger, IServiceProvider? serviceProvider)
    {
        _configuration = configuration;
        _logger = logger;
        _serviceProvider = serviceProvider;
    }

    private string BuildRestEndpoint(string model, string action)
    {
        if (IsVertexAI)
        {
            var location = _configuration.GoogleCloudLocation;
            var project = _configuration.GoogleCloudProject;
            return $"https://{location}-aiplatform.googleapis.com/v1/projects/{project}/locations/{location}/publishers/google/models/{model}:{action}";
        }

        // GoogleGeminiEndpoint, when set, replaces the host of GeminiRestApiBase.
        var restBase = string.IsNullOrWhiteSpace(_configuration.GoogleGeminiEndpoint)
            ? GeminiRestApiBase
            : $"{_configuration.GoogleGeminiEndpoint.TrimEnd('/')}/v1beta/models/";
        // The Studio form ends in "?key=...", so a caller that adds more query parameters must
        // start them with "&" here and with "?" under Vertex, as the streaming method does.
        return $"{restBase}{model}:{action}?key={_configuration.GoogleGeminiApiKey}";
    }

    /// <summary>
    /// In Studio mode this returns the shared client, because the API key is already in the URL.
    /// Under Vertex it returns a new client whose default Authorization header carries a freshly
    /// fetched OAuth token, and the caller owns that client. This is why each caller wraps it in a
    /// using declaration that is null in Studio mode. No token is cached between calls.
    /// </summary>
    private async Task<HttpClient> GetAuthenticatedHttpClientAsync()
    {
        if (!IsVertexAI)
            return _httpClient;

        // Fails when no application default credentials can be found. In ChatCompletionAsync-style
        // callers that lands in their catch blocks; in the streaming method it reaches the
        // consumer.
        var credential = (await GoogleCredential.GetApplicationDefaultAsync()).CreateScoped("https://www.googleapis.com/auth/cloud-platform");
        var token = await credential.UnderlyingCredential.GetAccessTokenForRequestAsync();

        return new HttpClient
        {
            DefaultRequestHeaders =
            {
                Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token)
            }
        };
    }

    private Client CreateClient()
    {
        // Google.GenAI.Client autodetecta el modo Vertex/Studio de forma distinta
        // a la REST API de Gen AI (que usamos para el endpoint raw). Si llamamos
        // Client() sin flags explícitos, GenAI intenta Gemini Studio con la API
        // key aunque tengamos ADC configurado → falla con 401 porque la api-key
        // no está autorizada en generativelanguage.googleapis.com.
        //
        // Para forzar correctamente:
        //   - Vertex AI → vertexAI: true + project + location + ADC (que siempre tenemos configurado)
        //   - Gemini Studio → no vertexAI, apiKey solo si está presente
        if (!string.IsNullOrWhiteSpace(_configuration.GoogleCloudProject))
        {
            _logger.LogDebug("[Gemini] Usando Vertex AI — Proyecto: {Project}, Región: {Location}",
                _configuration.GoogleCloudProject, _configuration.GoogleCloudLocation);

            return new Client(
                vertexAI: true,
                project: _configuration.GoogleCloudProject,
                location: _configuration.GoogleCloudLocation);
        }

        // Studio mode (GoogleGeminiEndpoint, when set, replaces the default host)
        return new Client(apiKey: _configuration.GoogleGeminiApiKey,
            httpOptions: string.IsNullOrWhiteSpace(_configuration.GoogleGeminiEndpoint)
                ? null
                : new Google.GenAI.Types.HttpOptions { BaseUrl = _configuration.GoogleGeminiEndpoint });
    }

    public async Task<GenericResponse> ChatCompletionAsync(GenericRequest request, CancellationToken cancellationToken)
    {
        try
        {
            // A new SDK client is built on every call. The normalization below turns
            // "models/gemini-x" into "gemini-x" under Vertex and "gemini-x" into "models/gemini-x"
            // in Studio, while the returned GenericResponse.Model still reports request.Model
            // unchanged.
            var client = CreateClient();

            // Normalizar modelo para el SDK de Google. Cuando estamos en Vertex AI (GCP AI
            // Platform), Google devuelve 404 si el modelo lleva el prefijo "models/" — el SDK
            // de Vertex espera IDs sin prefijo (ej. "gemini-3.1-flash-lite-preview"). En Studio
            // mode el prefijo es obligatorio. Por eso lo strippamos cuando IsVertexAI.
            var model = IsVertexAI
                ? (request.Model.Replace("models/", ""))
                : (request.Model.StartsWith("models/") ? request.Model : $"models/{request.Model}");

            // --- Bridge de Tools: scope ciclo. Resolvemos el registry una sola vez al inicio. ---
            IToolRegistry? toolRegistry = null;
            IToolExecutor? toolExecutor = null;
            GeminiToolAdapter? adapter = null;
            Google.GenAI.Types.Tool? geminiTool = null;

            // Tools are set up only when the request enables them and a service provider exists.
            // If setup throws, the warning is logged and the call goes on with whatever was
            // resolved before the failure, and no tool specs are sent unless geminiTool was set.
            if (request.ToolsEnabled && _serviceProvider != null)
            {
                try
                {
                    // GetService returns null for an unregistered service, so a missing registry
                    // or executor quietly turns tools off for this call.
                    toolRegistry = _serviceProvider.GetService<IToolRegistry>();
                    toolExecutor = _serviceProvider.GetService<IToolExecutor>();
                    if (toolRegistry != null && toolExecutor != null && ToolAdapterFactory.SupportsTools(ValdeMex.LLMProvider.GoogleGemini))
                    {
                        // The cast yields null when the factory returns another adapter type. In
                        // that case no tools are described, no calls are executed and ExtractText
                        // is unavailable, so the text comes from the response's own Text property
                        // later on.
                        adapter = ToolAdapterFactory.GetAdapter(ValdeMex.LLMProvider.GoogleGemini) as GeminiToolAdapter;
                        List<LLMToolDescriptor>? toolsForRequest = null;
                        // A non-empty ToolNames narrows the set, and unknown names are skipped.
                        // For example, ["a", "zzz"] with only "a" registered sends one tool; if no
                        // name matches, the list is empty and no tool is attached. A null or empty
                        // ToolNames sends every registered tool.
                        if (request.ToolNames is { Length: > 0 })
                        {
                            toolsForRequest = new List<LLMToolDescriptor>();
                            foreach (var name in request.ToolNames)
                                if (toolRegistry.TryGet(name, out var d) && d != null) toolsForRequest.Add(d);
                        }
                        else
                        {
                            toolsForRequest = toolRegistry.ListAll().ToList();
                        }
                        if (toolsForRequest.Any() && adapter != null)
                            geminiTool = adapter.DescribeTools(toolsForRequest) as Google.GenAI.Types.Tool;
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "[GeminiHandler] Error al configurar herramientas");
                }
            }

            // Preparar contenidos
            var contents = new List<Google.GenAI.Types.Content>();
            // The system text is assembled in a fixed order, separated by blank lines:
            // SystemPrompt first, then the structured-output prompt, then the content of each
            // system-role message in the order they appear.
            var systemInstruction = request.SystemPrompt;

            // The schema prompt joins the system text whenever structured output is requested,
            // even when tools are attached and no response schema will be set.
            if (request.UseStructuredOutput && !string.IsNullOrWhiteSpace(request.JsonSchema))
            {
                var structuredPrompt = JsonSchemaHelper.GenerateStructuredPrompt(request.JsonSchema);
                systemInstruction = string.IsNullOrEmpty(systemInstruction) ? structuredPrompt : $"{systemInstruction}\n\n{structuredPrompt}";
            }

            // When Messages holds anything, Prompt is ignored. Roles are compared in lower case:
            // "assistant" becomes "model", "system" goes into the system text, and every other
            // role, whatever its name, is sent as "user".
            if (request.Messages != null && request.Messages.Any())
            {
                foreach (var message in request.Messages)
                {
                    if (message.Role.ToLower() == "system")
                    {
                        systemInstruction = string.IsNullOrEmpty(systemInstruction) ? message.Content : $"{systemInstruction}\n\n{message.Content}";
                    }
                    else
                    {
                        var googleRole = message.Role.ToLower() == "assistant" ? "model" : "user";
                        var parts = new List<Google.GenAI.Types.Part>
                        {
                            Google.GenAI.Types.Part.FromText(message.Content)
                        };

                        // If it's the last message and we have images, attach them using IEnumerable of byte[]
                        if (message == request.Messages.Last() && message.Role.ToLower() == "user" && request.HasImages)
                        {
                            // Images go only on the final message and only when that message is a
                            // user turn; if the conversation ends with an assistant turn, no image
                            // is sent. Every image is labeled image/png whatever its bytes are.
                            foreach (var imageBytes in request.ImagesData)
                            {
                                parts.Add(Google.GenAI.Types.Part.FromBytes(imageBytes, "image/png"));
                            }
                        }

                        contents.Add(new Google.GenAI.Types.Content
                        {
                            Role = googleRole,
                            Parts = parts
                        });
                    }
                }
            }
            else if (!string.IsNullOrWhiteSpace(request.Prompt))
            {
                // Prompt path: a single user turn carrying the prompt and every image. If Messages
                // is empty and Prompt is blank, contents stays empty and is still sent.
                var parts = new List<Google.GenAI.Types.Part>
                {
                    Google.GenAI.Types.Part.FromText(request.Prompt)
                };

                if (request.HasImages)
                {
                    foreach (var imageBytes in request.ImagesData)
                    {
                        parts.Add(Google.GenAI.Types.Part.FromBytes(imageBytes, "image/png"));
                    }
                }

                contents.Add(new Google.GenAI.Types.Content
                {
                    Role = "user",
                    Parts = parts
                });
            }

            // Temperature is left null for models ModelHelper treats as reasoning models. The
            // system instruction is omitted when the assembled text is empty, and cost-prioritized
            // routing is requested only under Vertex.
            var config = new Google.GenAI.Types.GenerateContentConfig
            {
                Temperature = ModelHelper.IsReasoningModel(request.Model) ? null : (float?)request.Temperature,
                MaxOutputTokens = request.MaxTokens,
                SystemInstruction = !string.IsNullOrEmpty(systemInstruction)
                    ? new Google.GenAI.Types.Content
                    {
                        Parts = new List<Google.GenAI.Types.Part> { Google.GenAI.Types.Part.FromText(systemInstruction) }
                    }
                    : null,
                RoutingConfig = IsVertexAI
                    ? new Google.GenAI.Types.GenerationConfigRoutingConfig
                    {
                        AutoMode = new Google.GenAI.Types.GenerationConfigRoutingConfigAutoRoutingMode
                        {
                            ModelRoutingPreference = "PRIORITIZE_COST"
                        }
                    }
                    : null
            };

            // GenAI Tools → config.Tools (los specs viajan a Gemini en la configuración)
            if (geminiTool != null)
            {
                // This config object is shared by every round of the loop below, so changes made
                // in the loop carry into later rounds and into the forced final call.
                config.Tools = new List<Google.GenAI.Types.Tool> { geminiTool };
                // Mode is Any only for ToolChoice "any" in any casing; "required" counts only in
                // the dynamic switch inside the loop.
                config.ToolConfig = new Google.GenAI.Types.ToolConfig
                {
                    FunctionCallingConfig = new Google.GenAI.Types.FunctionCallingConfig
                    {
                        Mode = request.ToolChoice?.ToLower() == "any"
                            ? Google.GenAI.Types.FunctionCallingConfigMode.Any
                            : Google.GenAI.Types.FunctionCallingConfigMode.Auto
                    },
                    IncludeServerSideToolInvocations = true
                };
            }

            // Thinking Configuration (Extended Reasoning)
            if (request.NivelPensamiento != NivelDePensamiento.Ninguno)
            {
                // Any level other than Ninguno only turns on returned thoughts; the level sets no
                // thinking budget here.
                config.ThinkingConfig = new Google.GenAI.Types.ThinkingConfig
                {
                    IncludeThoughts = true
                };
            }

            // Vertex AI Model Armor Configuration
            if (request.HabilitarProteccionModelo)
            {
                // An empty ModelArmorConfig is attached, so its settings are whatever the service
                // applies to an empty object.
                config.ModelArmorConfig = new Google.GenAI.Types.ModelArmorConfig();
            }

            // Configuración forzada a JSON si se pide structured output
            if (request.UseStructuredOutput && !string.IsNullOrWhiteSpace(request.JsonSchema) && geminiTool == null)
            {
                // JSON mode and the response schema are applied only when no tool is attached. If
                // the schema cannot be cleaned or converted, the error is swallowed and the mime
                // type stays JSON with no schema.
                config.ResponseMimeType = "application/json";
                try
                {
                    var cleanedSchema = JsonSchemaHelper.CleanSchemaForGemini(request.JsonSchema);

                    // Usar FromJson para permitir propiedades extensibles (como additionalProperties)
                    // ya que el SDK puede no mapear el diccionario complejo al ResponseSchema de forma nativa.
                    config.ResponseSchema = Google.GenAI.Types.Schema.FromJson(cleanedSchema);
                }
                catch { /* ignored */ }
            }

            // --- Loop multi-ciclo de tool calls ---
            var iteration = 0;
            // These accumulators span every round of the loop and the forced final call, so the
            // result reports totals for the whole exchange.
            var allToolCalls = new List<ToolCallRequest>();
            var allToolResults = new List<ValdeMex.Tools.Models.ToolResult>();
            Google.GenAI.Types.GenerateContentResponse? lastGeminiResponse = null;
            var collectedText = string.Empty;
            var cumulativePromptTokens = 0;
            var cumulativeCompletionTokens = 0;
            var cumulativeTotalTokens = 0;

            // Each pass makes exactly one generate call. When MaxToolIterations is zero or
            // negative the loop never runs, lastGeminiResponse stays null, the forced call is
            // skipped, and the result has empty content with an error message.
            while (iteration < request.MaxToolIterations)
            {
                // Si DynamicToolChoice es true, forzamos ANY solo en la primera iteración
                // (si ToolChoice lo pide) y AUTO en las siguientes (síntesis final de texto)
                if (request.DynamicToolChoice && geminiTool != null)
                {
                    if (config.ToolConfig?.FunctionCallingConfig != null)
                    {
                        // With DynamicToolChoice, the first round is forced to call a tool when
                        // ToolChoice is "any" or "required", and later rounds use Auto so the
                        // model can answer in text. Without it, the mode set at configuration time
                        // holds for every round.
                        config.ToolConfig.FunctionCallingConfig.Mode =
                            (iteration == 0 && (request.ToolChoice?.ToLower() == "any" || request.ToolChoice?.ToLower() == "required"))
                            ? Google.GenAI.Types.FunctionCallingConfigMode.Any
                            : Google.GenAI.Types.FunctionCallingConfigMode.Auto;
                    }
                }

                var response = await client.Models.GenerateContentAsync(
                    model,
                    contents,
                    config,
                    cancellationToken
                ).ConfigureAwait(false);

                lastGeminiResponse = response;
                // Each round resends the whole growing history, so prompt counts add up quickly.
                // For example, rounds reporting 100, 150 and 180 prompt tokens total 430.
                cumulativePromptTokens += response.UsageMetadata?.PromptTokenCount ?? 0;
                cumulativeCompletionTokens += response.UsageMetadata?.CandidatesTokenCount ?? 0;
                cumulativeTotalTokens += response.UsageMetadata?.TotalTokenCount ?? 0;

                // Si hay tool calls y el flag está activo, ejecutarlas y re-prompting
                if (adapter != null && adapter.HasToolCalls(response) && request.AutoExecuteTools && toolExecutor != null)
                {
                    // Calls are executed only when AutoExecuteTools is set. Otherwise a response
                    // holding function calls falls through to text extraction, and the loop ends
                    // after one round.
                    var toolCalls = adapter.ExtractToolCalls(response);

                    // If the adapter reports calls but extracts none, the response is treated as a
                    // text answer.
                    if (toolCalls.Any())
                    {
                        allToolCalls.AddRange(toolCalls);

                        // Ejecutar tools a través del bridge compartido
                        var ctx = new ToolCallContext
                        {
                            Services = _serviceProvider,
                            CancellationToken = cancellationToken,
                            Metadata = request.ToolMetadata ?? new Dictionary<string, string?>()
                        };
                        // Without an override, up to five tools run in parallel, with retry and
                        // result caching enabled.
                        var policy = request.ToolPolicyOverride ?? new ToolExecutionPolicy
                        {
                            MaxParallelism = 5,
                            EnableAutoRetry = true,
                            EnableResultCaching = true
                        };
                        // Calls and results from every round are kept in full for the response,
                        // not only the last batch.
                        var batchResult = await toolExecutor.ExecuteBatchAsync(toolCalls, ctx, policy).ConfigureAwait(false);
                        allToolResults.AddRange(batchResult);

                        // Acumular turns: el model turn con tool calls + el function response turn
                        // para que el modelo tenga contexto completo en el siguiente ciclo
                        var modelMsg = adapter.BuildModelMessage(response) as Google.GenAI.Types.Content;
                        // The model's call turn is appended before the result turn so the history
                        // reads call then response. If either builder returns another type, that
                        // turn is left out.
                        if (modelMsg != null) contents.Add(modelMsg);

                        var resultMsg = adapter.BuildToolResultMessage(batchResult) as Google.GenAI.Types.Content;
                        if (resultMsg != null) contents.Add(resultMsg);

                        // Only rounds that executed tools increment the counter; a text round
                        // breaks first. With MaxToolIterations 3, tool rounds one and two followed
                        // by a text round report ToolIterations 2.
                        iteration++;
                        continue; // Re-prompting con tool results en el contexto
                    }
                }

                // Sin tool calls → extraer texto y salir del loop
                collectedText = adapter?.ExtractText(response) ?? string.Empty;
                // Reached with text extracted, or with an empty string when the adapter is null.
                break;
            }

            // Fix anti-perdida de contexto:
            // Si ejecutamos herramientas pero salimos sin texto (agotamos iteraciones), forzamos una llamada final.
            if (string.IsNullOrEmpty(collectedText) && iteration >= request.MaxToolIterations && lastGeminiResponse != null)
            {
                // This runs only when every allowed round executed tools and no text was
                // collected. Removing Tools and ToolConfig from the shared config makes the next
                // call text-only, while the rest of the config stays in force.
                _logger.LogWarning("[GeminiHandler] MaxToolIterations ({Max}) agotadas sin síntesis. Forzando llamada final sin tools.", request.MaxToolIterations);

                // Eliminar tools para que el modelo DEBA responder con texto
                config.Tools = null;
                config.ToolConfig = null;

                // El usuario recibirá la respuesta del modelo forzado a responder en base a todo lo que tenga.
                var finalResponse = await client.Models.GenerateContentAsync(
                    model,
                    contents,
                    config,
                    cancellationToken
                ).ConfigureAwait(false);

                // The forced call's usage is added, but lastGeminiResponse is not replaced, so
                // FinishReason and the fallback below still come from the last tool round.
                cumulativePromptTokens += finalResponse.UsageMetadata?.PromptTokenCount ?? 0;
                cumulativeCompletionTokens += finalResponse.UsageMetadata?.CandidatesTokenCount ?? 0;
                cumulativeTotalTokens += finalResponse.UsageMetadata?.TotalTokenCount ?? 0;

                // Counting the forced call makes ToolIterations one more than MaxToolIterations in
                // this path.
                collectedText = adapter?.ExtractText(finalResponse) ?? finalResponse.Text ?? string.Empty;
                iteration++;
            }

            // Empty call and result lists are reported as null rather than as empty lists.
            // FinishReason is null when there is no adapter or no response.
            var result = new GenericResponse
            {
                Success = true,
                Content = collectedText,
                Model = request.Model,
                PromptTokens = cumulativePromptTokens,
                CompletionTokens = cumulativeCompletionTokens,
                TotalTokens = cumulativeTotalTokens,
                Provider = LLMProvider.GoogleGemini,
                ToolCalls = allToolCalls.Any() ? allToolCalls : null,
                ToolResults = allToolResults.Any() ? allToolResults : null,
                ToolIterations = iteration,
                FinishReason = lastGeminiResponse != null ? adapter?.GetFinishReason(lastGeminiResponse) : null
            };

            // Fallback: if response has ToolCalls but no text content,
            // extract text from the last Gemini response
            if (string.IsNullOrWhiteSpace(collectedText) && lastGeminiResponse is not null)
            {
                // Falls back to the SDK's own concatenated Text for the last loop response, which
                // covers the case where there is no adapter.
                collectedText = lastGeminiResponse.Text ?? string.Empty;
                result.Content = collectedText;
            }

            // If response is empty, record why
            if (string.IsNullOrEmpty(collectedText))
            {
                // Success stays true here; only ErrorMessage records that the content is empty and
                // which finish reason was reported.
                result.ErrorMessage = $"Gemini returned empty content. FinishReason: {result.FinishReason}";
            }

            // Validación de JSON
            if (request.UseStructuredOutput && !string.IsNullOrEmpty(collectedText))
            {
                // Runs only for structured output with non-empty text; otherwise IsValidJson is
                // left unset. The check has three stages: syntax on the extracted JSON, then
                // parsing into StructuredData, then schema validation.
                var extractedJson = JsonSchemaHelper.ExtractJson(collectedText);
                result.IsValidJson = JsonSchemaHelper.IsValidJson(extractedJson);

                if (result.IsValidJson == true)
                {
                    try {
                        result.StructuredData = JToken.Parse(extractedJson);
                    } catch {
                        // A parse failure turns an earlier positive syntax check into false.
                        result.IsValidJson = false;
                    }

                    if (result.IsValidJson == true && !string.IsNullOrWhiteSpace(request.JsonSchema))
                    {
                        // Schema validation can turn the flag to false while StructuredData keeps
                        // the parsed value.
                        result.IsValidJson = JsonSchemaHelper.ValidateAgainstSchema(extractedJson, request.JsonSchema);
                    }
                }
            }

            return result;
        }
        catch (Exception ex)
        {
            // The log gets a redacted form of the exception, while the caller receives the raw
            // ex.Message.
            _logger.LogError("[GeminiHandler] Error en ChatCompletionAsync: {Error}", SafeLog.Redact(ex));
            return new GenericResponse
            {
                Success = false,
                ErrorMessage = ex.Message,
                Provider = LLMProvider.GoogleGemini
            };
        }
    }

    /// <summary>
    /// Posts one streamGenerateContent request over REST and yields the text of each server-sent
    /// event as it is read. A non-success status ends the sequence with no items and no error.
    /// Exceptions from credentials, the post or the read reach the consumer, because nothing here
    /// catches them.
    /// </summary>
    public async IAsyncEnumerable<string> ChatCompletionStreamAsync(
        GenericRequest request,
        [System.Runtime.CompilerServices.EnumeratorCancellation]
        CancellationToken cancellationToken)
    {
        // Studio gives ".../models/gemini-x:streamGenerateContent?key=K&alt=sse", and Vertex gives
        // ".../models/gemini-x:streamGenerateContent?alt=sse".
        var endpoint = BuildRestEndpoint(request.Model, "streamGenerateContent") + (IsVertexAI ? "?alt=sse" : "&alt=sse");

        var httpClient = await GetAuthenticatedHttpClientAsync();
        // Only the client created for this call under Vertex is disposed, however the enumeration
        // ends. The shared static client stays open.
        using var vertexClient = IsVertexAI ? httpClient : null;

        // Messages take priority over Prompt, with roles mapped as in ChatCompletionAsync and
        // system-role messages folded into the system text after SystemPrompt. Images and tools
        // are not sent, and the model name is used as given.
        var contents = new List<object>();
        var systemInstruction = request.SystemPrompt;

        if (request.Messages != null && request.Messages.Any())
        {
            foreach (var message in request.Messages)
            {
                if (message.Role.ToLower() == "system")
                    systemInstruction = string.IsNullOrEmpty(systemInstruction) ? message.Content : $"{systemInstruction}\n\n{message.Content}";
                else
                    contents.Add(new
                    {
                        role = message.Role.ToLower() == "assistant" ? "model" : "user",
                        parts = new[] { new { text = message.Content } }
                    });
            }
        }
        else if (!string.IsNullOrWhiteSpace(request.Prompt))
            contents.Add(new
            {
                role = "user",
                parts = new[] { new { text = request.Prompt } }
            });

        // For reasoning models the "temperature" entry stays in the dictionary with a null value,
        // so System.Text.Json writes it as null rather than leaving it out.
        var generationConfig = new Dictionary<string, object?>
        {
            ["temperature"] = ModelHelper.IsReasoningModel(request.Model) ? null : (float?)request.Temperature,
            ["maxOutputTokens"] = request.MaxTokens
        };

        if (IsVertexAI)
        {
            // Property names are spelled in camelCase because the serializer writes anonymous-type
            // names as they are declared, and these must match the REST field names.
            generationConfig["routingConfig"] = new
            {
                autoMode = new
                {
                    modelRoutingPreference = "PRIORITIZE_COST"
                }
            };
        }

        var requestBody = new Dictionary<string, object>
        {
            ["contents"] = contents,
            ["generationConfig"] = generationConfig
        };
        // The systemInstruction key is added only when the assembled system text is non-empty.
        if (!string.IsNullOrEmpty(systemInstruction))
            requestBody["systemInstruction"] = new { parts = new[] { new { text = systemInstruction } } };

        var content = new StringContent(
            System.Text.Json.JsonSerializer.Serialize(requestBody),
            System.Text.Encoding.UTF8,
            "application/json");

        using var response = await httpClient.PostAsync(endpoint, content, cancellationToken).ConfigureAwait(false);

        if (!response.IsSuccessStatusCode)
            yield break;

        using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        using var reader = new StreamReader(stream);

        string? line;
        // Each line is handled on its own. Blank separators and any line not starting with "data:
        // " are skipped, and a "data: {...}" line has its six-character prefix removed before
        // parsing.
        while ((line = await reader.ReadLineAsync(cancellationToken).ConfigureAwait(false)) != null)
        {
            if (line.StartsWith("data: "))
            {
                var jsonData = line.Substring(6);
                var chunkContent = ParseGeminiStreamingChunk(jsonData);
                // Chunks with no text in their first part, such as a closing chunk, yield nothing.
                if (!string.IsNullOrEmpty(chunkContent))
                {
                    yield return chunkContent;
                }
            }
        }
    }

    /// <summary>
    /// Reads only candidates[0].content.parts[0].text. Malformed JSON, a missing property or an
    /// empty array throws inside the try and yields null, and text in any later part is not
    /// returned.
    /// </summary>
    private string? ParseGeminiStreamingChunk(string jsonData)
    {
        try
        {
            using var doc = JsonDocument.Parse(jsonData, HardenedJson.DocumentOptions);
            return doc.RootElement.GetProperty("candidates")[0]
                .GetProperty("content").GetProperty("parts")[0]
                .GetProperty("text").GetString();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Asks for both text and image output and returns the image as a data URI. Only the first
    /// returned part is read: when it has no inlineData the lookup throws, and the catch returns
    /// Success false with no message.
    /// </summary>
    public async Task<GenericResponse> GenerateImageAsync(GenericRequest request, CancellationToken cancellationToken)
    {
        try
        {
            var httpClient = await GetAuthenticatedHttpClientAsync();
            using var vertexClient = IsVertexAI ? httpClient : null; // the shared client stays open
            // The model name is used as given, so it must not carry a "models/" prefix.
            var endpoint = BuildRestEndpoint(request.Model, "generateContent");

            // Gemini 3 Pro / Nano Banana usan responseModalities TEXT, IMAGE
            var requestBody = new Dictionary<string, object>
            {
                ["contents"] = new[] { new { parts = new[] { new { text = request.Prompt } } } },
                ["generationConfig"] = new { responseModalities = new[] { "TEXT", "IMAGE" } }
            };

            var httpResponse = await httpClient.PostAsync(
                endpoint,
                new StringContent(
                    System.Text.Json.JsonSerializer.Serialize(requestBody),
                    System.Text.Encoding.UTF8,
                    "application/json"),
                cancellationToken);

            // Failures from this method carry no ErrorMessage or status code, only Success false.
            if (!httpResponse.IsSuccessStatusCode)
            {
                return new GenericResponse { Success = false, Provider = LLMProvider.GoogleGemini };
            }

            var jsonResponse = await httpResponse.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            using var doc = System.Text.Json.JsonDocument.Parse(jsonResponse, HardenedJson.DocumentOptions);

            // Navegar el JSON para extraer la imagen en base64
            var firstPart = doc.RootElement
                .GetProperty("candidates")[0]
                .GetProperty("content")
                .GetProperty("parts")[0];

            var imageBase64  = firstPart.GetProperty("inlineData").GetProperty("data").GetString();
            var mimeType     = firstPart.GetProperty("inlineData").GetProperty("mimeType").GetString();

            // A part with mimeType "image/png" becomes "data:image/png;base64," followed by the
            // returned base64 text.
            return new GenericResponse
            {
                Success = true,
                ImageUrl = $"data:{mimeType};base64,{imageBase64}",
                Provider = LLMProvider.GoogleGemini
            };
        }
        catch
        {
            return new GenericResponse { Success = false, Provider = LLMProvider.GoogleGemini };
        }
    }

    /// <summary>
    /// Sends the prompt first, then the images downloaded from ImageUrls, then the raw ImagesData,
    /// all in one user turn. The reply is the text of the first part of the first candidate, and
    /// any error returns Success false with no message. The "Analiza esta imagen" default applies
    /// only when Prompt is null, not when it is blank.
    /// </summary>
    public async Task<GenericResponse> AnalyzeImageAsync(GenericRequest request, CancellationToken cancellationToken)
    {
        try
        {
            var endpoint = BuildRestEndpoint(request.Model, "generateContent");

            var parts = new List<object>
            {
                new { text = request.Prompt ?? "Analiza esta imagen" }
            };

            // Downloads run concurrently on the shared client with no Google credentials, even
            // under Vertex. Results keep the order of ImageUrls, and a single failed download
            // fails the whole call through the catch.
            var imageBytesList = await Task.WhenAll(request.ImageUrls.Select(url => _httpClient.GetByteArrayAsync(url, cancellationToken))).ConfigureAwait(false);

            foreach (var imageBytes in imageBytesList)
            {
                // URL images are labeled image/jpeg and byte images image/png. The snake_case
                // field names are written exactly as declared.
                parts.Add(new
                {
                    inline_data = new
                    {
                        mime_type = "image/jpeg",
                        data = Convert.ToBase64String(imageBytes)
                    }
                });
            }
            
            foreach (var imageBytes in request.ImagesData)
            {
                parts.Add(new
                {
                    inline_data = new
                    {
                        mime_type = "image/png",
                        data = Convert.ToBase64String(imageBytes)
                    }
                });
            }

            var requestBody = new Dictionary<string, object>
            {
                ["contents"] = new[] { new { parts = parts } }
            };

            // The Vertex token is fetched only after every download has finished.
            var httpClient = await GetAuthenticatedHttpClientAsync();
            using var vertexClient = IsVertexAI ? httpClient : null; // the shared client stays open
            var response = await httpClient.PostAsync(
                endpoint,
                new StringContent(
                    System.Text.Json.JsonSerializer.Serialize(requestBody),
                    System.Text.Encoding.UTF8,
                    "application/json"),
                cancellationToken).ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                return new GenericResponse { Success = false, Provider = LLMProvider.GoogleGemini };
            }

            var jsonResponse = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            using var doc = System.Text.Json.JsonDocument.Parse(jsonResponse, HardenedJson.DocumentOptions);

            // Text in any part after the first is not included in Content.
            var content = doc.RootElement
                .GetProperty("candidates")[0]
                .GetProperty("content")
                .GetProperty("parts")[0]
                .GetProperty("text").GetString();

            return new GenericResponse
            {
                Success = true,
                Content = content,
                Model = request.Model,
                Provider = LLMProvider.GoogleGemini
            };
        }
        catch
        {
            return new GenericResponse { Success = false, Provider = LLMProvider.GoogleGemini };
        }
    }

    /// <summary>
    /// Asks the REST countTokens action for an exact count. On a non-success status or any
    /// exception it returns text.Length / 4 instead, so 1000 characters give 250 and, by integer
    /// division, 3 characters give 0.
    /// </summary>
    public async Task<int> CountTokensAsync(string text, string? model = null, CancellationToken ct = default)
    {
        try
        {
            // A null model falls back to "gemini-2.5-flash".
            var modelName = model ?? "gemini-2.5-flash";
            if (modelName.StartsWith("models/"))
                modelName = modelName["models/".Length..];

            var endpoint = BuildRestEndpoint(modelName, "countTokens");

            var httpClient = await GetAuthenticatedHttpClientAsync();
            using var vertexClient = IsVertexAI ? httpClient : null; // the shared client stays open
            var requestBody = new
            {
                contents = new[]
                {
                    new
                    {
                        parts = new[]
                        {
                            new { text = text }
                        }
                    }
                }
            };

            var httpResponse = await httpClient.PostAsync(
                endpoint,
                new StringContent(
                    System.Text.Json.JsonSerializer.Serialize(requestBody),
                    System.Text.Encoding.UTF8,
                    "application/json"),
                ct).ConfigureAwait(false);

            if (!httpResponse.IsSuccessStatusCode)
            {
                // Si falla el endpoint (ej. 404 por versión de API), usar estimación
                return text.Length / 4;
            }

            var jsonResponse = await httpResponse.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            using var doc = System.Text.Json.JsonDocument.Parse(jsonResponse, HardenedJson.DocumentOptions);

            // A missing or non-integer "totalTokens" throws here and is caught, so the caller gets
            // the length-based estimate instead.
            return doc.RootElement.GetProperty("totalTokens").GetInt32();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[GeminiHandler] Error al contar tokens vía REST, usando estimación");
            return text.Length / 4;
        }
    }
}
