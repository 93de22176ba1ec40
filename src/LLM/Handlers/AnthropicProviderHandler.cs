/*
 * Adapts generic chat, image-analysis and token-count requests to the Anthropic Messages API.
 * ChatCompletionAsync turns a GenericRequest into Anthropic messages, with the system prompt
 * folded into the first user turn and images on the last one. It sets a thinking budget and can
 * attach tools resolved from the service provider. It then loops: it calls the API, runs any
 * tool_use calls through the executor and feeds the results back, until a reply needs no tools or
 * the iteration limit is hit. After that it maps text, usage, tool data and structured-output
 * validation into a GenericResponse. The streaming path builds a simpler request and yields only
 * text deltas, and every API call gets a fresh client from CreateClient.
 */
using Anthropic;
using Anthropic.Models.Messages;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ValdeMex.Helpers;
using ValdeMex.Tools.Adapters;
using ValdeMex.Tools.Interfaces;
using ValdeMex.Tools.Models;
using System.Runtime.CompilerServices;
using AnthropicMessage = Anthropic.Models.Messages.Message;

namespace ValdeMex.LLM.Handlers;

/// <summary>
/// Holds no per-request state; only the injected configuration, logger and service provider are
/// kept between calls.
/// </summary>
internal class AnthropicProviderHandler : ILLMProviderHandler
{
    private readonly LLMConfiguration _configuration;
    private readonly ILogger _logger;
    /// <summary>
    /// Used to resolve the tool registry and executor and passed into each ToolCallContext; when it
    /// is null, tool support is skipped entirely.
    /// </summary>
    private readonly IServiceProvider _serviceProvider;

    public AnthropicProviderHandler(LLMConfiguration configuration, ILogger logger, IServiceProvider serviceProvider)
    {
        _configuration = configuration;
        _logger = logger;
        _serviceProvider = serviceProvider;
    }

    /// <summary>
    /// Returns a failed response without contacting the API, so callers must check Success rather
    /// than expect an exception.
    /// </summary>
    public async Task<GenericResponse> GenerateImageAsync(GenericRequest request, CancellationToken ct)
    {
        return await Task.FromResult(new GenericResponse
        {
            Success = false,
            ErrorMessage = "Anthropic no soporta generación de imágenes.",
            Provider = LLMProvider.Anthropic
        });
    }

    public async Task<GenericResponse> AnalyzeImageAsync(GenericRequest request, CancellationToken ct)
    {
        // Goes through the chat path, which attaches the images to the last user turn.
        return await ChatCompletionAsync(request, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// The text alone, or, when the request has images, one image block per image (base64 PNG for
    /// ImagesData, URL source for ImageUrls) followed by the text.
    /// </summary>
    private static MessageParamContent WithImages(GenericRequest request, string text)
    {
        // Without images the plain string is returned and converted implicitly, so text-only turns
        // stay simple string content.
        if (!request.HasImages) return text;
        // Byte images come first, then URL images, and the text block is always last.
        var blocks = request.ImagesData
            .Select(data => new ContentBlockParam(new ImageBlockParam { Source = new Base64ImageSource { Data = Convert.ToBase64String(data), MediaType = MediaType.ImagePng } }))
            .Concat(request.ImageUrls.Select(url => new ContentBlockParam(new ImageBlockParam { Source = new UrlImageSource { Url = url } })))
            .Append(new ContentBlockParam(new TextBlockParam { Text = text }))
            .ToList();
        return blocks;
    }

    public async Task<GenericResponse> ChatCompletionAsync(
        GenericRequest request,
        CancellationToken cancellationToken)
    {
        // Any exception from building messages, calling the API or running tools is caught below
        // and returned as a failed GenericResponse instead of being thrown.
        try
        {
            var client = CreateClient();

            var anthropicMessages = new List<MessageParam>();
            // The system prompt is never sent through the System parameter; it is built here as a
            // prefix and prepended to the first user turn.
            var systemContent = string.Empty;
            if (!string.IsNullOrWhiteSpace(request.SystemPrompt))
            {
                systemContent = "System Instructions:\n" + request.SystemPrompt + "\n\n";
            }

            // Agregar soporte para Structured Output
            if (request.UseStructuredOutput && !string.IsNullOrWhiteSpace(request.JsonSchema))
            {
                // The structured-output instructions join the same prefix, so they still reach the
                // model when SystemPrompt is blank.
                systemContent += JsonSchemaHelper.GenerateStructuredPrompt(request.JsonSchema) + "\n\n";
            }

            if (request.Messages?.Any() == true)
            {
                // Images attach only to this message; if the conversation has no user message, the
                // images are not sent at all.
                var lastUser = request.Messages.LastOrDefault(m => m.Role.ToLower() == "user");
                foreach (var msg in request.Messages)
                {
                    // System-role entries inside Messages are dropped, so only
                    // request.SystemPrompt reaches the model.
                    if (msg.Role.ToLower() == "system") continue;

                    var fullContent = msg.Content;
                    // The prefix goes into the first user message only; if no message has the user
                    // role, it is never sent.
                    if (msg.Role.ToLower() == "user" && !string.IsNullOrEmpty(systemContent))
                    {
                        fullContent = systemContent + fullContent;
                        systemContent = string.Empty; // Solo se inyecta una vez
                    }

                    // Every role other than user, after system is skipped, is mapped to Assistant.
                    anthropicMessages.Add(new MessageParam
                    {
                        Role = msg.Role.ToLower() == "user" ? global::Anthropic.Models.Messages.Role.User : global::Anthropic.Models.Messages.Role.Assistant,
                        Content = msg == lastUser ? WithImages(request, fullContent) : fullContent
                    });
                }
            }
            else if (!string.IsNullOrWhiteSpace(request.Prompt))
            {
                // Used only when Messages is null or empty; if Prompt is blank too, the message
                // list stays empty.
                anthropicMessages.Add(new MessageParam
                {
                    Role = global::Anthropic.Models.Messages.Role.User,
                    Content = WithImages(request, systemContent + request.Prompt)
                });
            }

            // Nivel de Pensamiento (Extended Thinking) para Claude 3.7 / 4.0
            ThinkingConfigParam? thinking = null;
            // Every level except Ninguno turns thinking on, and temperature is then omitted.
            var thinkingEnabled = request.NivelPensamiento != NivelDePensamiento.Ninguno;

            // Minimo, Medio and Maximo get fixed budgets of 1024, 8000 and 20000 tokens; any other
            // non-Ninguno level falls to adaptive thinking, which has no budget.
            if (thinkingEnabled)
            {
                // Nota: En Anthropic, Thinking.Type.Enabled suele requerir el budget.
                // En casos donde el modelo no lo soporta, podría lanzar error, pero lo configuramos según el pedido.
                thinking = request.NivelPensamiento switch
                {
                    NivelDePensamiento.Minimo => new ThinkingConfigParam(new ThinkingConfigEnabled { BudgetTokens = 1024 }),
                    NivelDePensamiento.Medio => new ThinkingConfigParam(new ThinkingConfigEnabled { BudgetTokens = 8000 }),
                    NivelDePensamiento.Maximo => new ThinkingConfigParam(new ThinkingConfigEnabled { BudgetTokens = 20000 }),
                    _ => new ThinkingConfigParam(new ThinkingConfigAdaptive())
                };
            }
            // La API exige budget_tokens < max_tokens: sin MaxTokens, el límite deja 4096 tokens de
            // respuesta además del presupuesto de pensamiento.
            var maxTokens = request.MaxTokens ?? 4096 + (thinking?.TryPickEnabled(out var enabledThinking) == true ? enabledThinking.BudgetTokens : 0);

            // Because ?? binds more loosely than +, an explicit MaxTokens is used unchanged;
            // otherwise Medio gives 4096 + 8000 = 12096, Minimo 5120, Maximo 24096, and adaptive
            // thinking 4096. Temperature is left null whenever thinking is on.
            var parameters = new MessageCreateParams
            {
                Model = request.Model,
                MaxTokens = maxTokens,
                Temperature = thinkingEnabled ? null : request.Temperature,
                System = null, // El prompt ya se inyecta dentro de los mensajes
                Messages = anthropicMessages,
                Thinking = thinking
            };

            // ── Tools support (Claude tool_use) ─────────────────────────────────
            IToolRegistry? toolRegistry = null;
            IToolExecutor? toolExecutor = null;
            IToolAdapter? toolAdapter = null;

            // Tools are considered only when the request enables them and a service provider
            // exists; otherwise toolAdapter stays null and the loop below makes one call.
            if (request.ToolsEnabled && _serviceProvider is not null)
            {
                try
                {
                    // Usar GetService en lugar de GetRequiredService para evitar excepciones
                    toolRegistry = _serviceProvider.GetService(typeof(IToolRegistry)) as IToolRegistry;
                    toolExecutor = _serviceProvider.GetService(typeof(IToolExecutor)) as IToolExecutor;

                    // The registry, the executor and adapter support for Anthropic are all
                    // required; if any is missing, the request goes out without tools.
                    if (toolRegistry is not null && toolExecutor is not null &&
                        ToolAdapterFactory.SupportsTools(LLMProvider.Anthropic))
                    {
                        // Requested names missing from the registry are silently dropped; with no
                        // ToolNames, every registered tool is offered, and if nothing remains no
                        // tools are attached.
                        toolAdapter = ToolAdapterFactory.GetAdapter(LLMProvider.Anthropic);

                        // Construir declaraciones de herramientas para Claude
                        var availableTools = request.ToolNames is { Length: > 0 }
                            ? request.ToolNames
                                .Select(name => { toolRegistry.TryGet(name, out var t); return t; })
                                .Where(t => t is not null).ToList()
                            : toolRegistry.ListAll().ToList();

                        if (availableTools.Any())
                        {
                            var claudeTools = new List<ToolUnion>();
                            foreach (var tool in availableTools)
                            {
                                // Anthropic's tool_input_schema does not accept additionalProperties or $schema
                                // We must clean the schema before deserializing
                                var cleanSchema = tool.ParametersSchema.DeepClone() as Newtonsoft.Json.Linq.JObject;
                                // Cloning leaves the registry's stored schema untouched; a schema
                                // that is not a JObject becomes null here and is sent as "{}".
                                cleanSchema?.Remove("additionalProperties");
                                cleanSchema?.Remove("$schema");
                                
                                // The Newtonsoft schema text is deserialized with System.Text.Json
                                // into the SDK's InputSchema, and a null result falls back to an
                                // empty InputSchema.
                                var t = new Anthropic.Models.Messages.Tool
                                {
                                    Name = tool.Name,
                                    Description = tool.Description,
                                    InputSchema = System.Text.Json.JsonSerializer.Deserialize<InputSchema>(cleanSchema?.ToString() ?? "{}", ValdeMex.Helpers.HardenedJson.SerializerOptionsEsquemas) ?? new InputSchema()
                                };
                                claudeTools.Add(t);
                            }

                            // Tool choice
                            var toolChoice = request.ToolChoice?.ToLower() == "any"
                                ? new ToolChoice(new ToolChoiceAny())
                                : new ToolChoice(new ToolChoiceAuto());

                            // The params are rebuilt with the same values plus Tools and
                            // ToolChoice; ToolChoice is "any" only for a case-insensitive "any"
                            // and auto for everything else, including null.
                            parameters = new MessageCreateParams
                            {
                                Model = request.Model,
                                MaxTokens = maxTokens,
                                Temperature = thinkingEnabled ? null : request.Temperature,
                                System = null,
                                Messages = anthropicMessages,
                                Tools = claudeTools,
                                ToolChoice = toolChoice,
                                Thinking = thinking
                            };
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The failure is logged as a warning and the chat still runs without tools.
                    _logger.LogWarning(ex, "[AnthropicHandler] Error al configurar herramientas");
                }
            }

            // Tool execution loop
            var toolIteration = 0;
            var allToolCalls = new List<ToolCallRequest>();
            var allToolResults = new List<ToolResult>();
            AnthropicMessage? response = null;

            // Each pass runs one round of tools. With MaxToolIterations = 2: a tool_use reply,
            // tools run, count 1; a second tool_use reply, tools run, count 2; the loop ends and
            // the limit check below fails the call. A text reply on the second call breaks at
            // count 1 instead.
            while (toolIteration < request.MaxToolIterations)
            {
                // Each call sends the whole accumulated conversation, including earlier assistant
                // tool_use turns and their results.
                response = await client.Messages.Create(parameters, cancellationToken).ConfigureAwait(false);

                // Si no hay tool calls o las herramientas están desactivadas, salir del loop
                if (toolAdapter is null || !toolAdapter.HasToolCalls(response) || !request.AutoExecuteTools || toolExecutor is null)
                    break;

                // Reaching this line needs an adapter, a tool_use reply, AutoExecuteTools and an
                // executor; when AutoExecuteTools is false, the reply is returned with its
                // tool_use blocks never run.
                var toolCalls = toolAdapter.ExtractToolCalls(response);
                if (!toolCalls.Any()) break;

                allToolCalls.AddRange(toolCalls);

                var context = new ToolCallContext
                {
                    Services = _serviceProvider,
                    CancellationToken = cancellationToken,
                    Metadata = request.ToolMetadata ?? new Dictionary<string, string>()
                };

                // With no override, up to 5 tools run in parallel, with automatic retry and result
                // caching turned on.
                var effectivePolicy = request.ToolPolicyOverride ?? new ToolExecutionPolicy
                {
                    MaxParallelism = 5,
                    EnableAutoRetry = true,
                    EnableResultCaching = true
                };

                // All tool calls from this reply run as one batch, and their results are gathered
                // in one list for the reply message.
                var results = await toolExecutor.ExecuteBatchAsync(toolCalls, context, effectivePolicy).ConfigureAwait(false);
                allToolResults.AddRange(results);

                // Añadir respuesta del asistente (con sus bloques tool_use) + resultados a mensajes
                var assistantBlocks = new List<ContentBlockParam>();
                // Only thinking, text and tool_use blocks are copied back; thinking keeps its
                // signature so the turn is replayed as the model produced it, and any other block
                // type is dropped.
                foreach (var block in response.Content)
                {
                    if (block.TryPickThinking(out var thinkingBlock))
                        assistantBlocks.Add(new ThinkingBlockParam { Thinking = thinkingBlock.Thinking, Signature = thinkingBlock.Signature });
                    else if (block.TryPickText(out var respText))
                        assistantBlocks.Add(new TextBlockParam { Text = respText.Text });
                    else if (block.TryPickToolUse(out var toolUse))
                        assistantBlocks.Add(new ToolUseBlockParam { ID = toolUse.ID, Name = toolUse.Name, Input = toolUse.Input });
                }
                // The assistant turn is appended before the results, so the tool_result user
                // message directly follows the turn holding the matching tool_use IDs.
                anthropicMessages.Add(new MessageParam
                {
                    Role = global::Anthropic.Models.Messages.Role.Assistant,
                    Content = assistantBlocks
                });

                // The results go back as tool_result blocks in one user message.
                if (toolAdapter.BuildToolResultMessage(results) is List<ContentBlockParam> toolResultBlocks)
                    anthropicMessages.Add(new MessageParam
                    {
                        Role = global::Anthropic.Models.Messages.Role.User,
                        Content = toolResultBlocks
                    });
                // The params keep a copy of the list they were given, so the next call takes the grown one.
                parameters = parameters with { Messages = anthropicMessages };

                // The counter rises only after a full round of tools, so ToolIterations reports
                // rounds executed, not API calls.
                toolIteration++;
            }

            // Every allowed round asked for more tools: the last reply is a tool_use turn, not an answer.
            if (response != null && toolIteration >= request.MaxToolIterations)
                return new GenericResponse { Success = false, ErrorMessage = "La respuesta de herramientas excedió el límite de iteraciones.", Provider = LLMProvider.Anthropic };

            // With MaxToolIterations at zero or below, no request is sent and response stays null,
            // so the result is a success with null Content and zero tokens.
            string? content = null;
            // The text blocks are read (a thinking block may come first). With no text block,
            // Content stays null.
            var textBlocks = response?.Content?.Select(b => b.TryPickText(out var t) ? t.Text : null).Where(t => t != null).ToList();
            if (textBlocks?.Count > 0)
            {
                // Text blocks are joined with no separator.
                content = string.Concat(textBlocks);
            }

            // Extracción de UsageMetadata de Anthropic

            var result = new GenericResponse
            {
                Success = true,
                Content = content,
                Model = response?.Model?.Raw(),
                PromptTokens = (int)(response?.Usage.InputTokens ?? 0),
                CompletionTokens = (int)(response?.Usage.OutputTokens ?? 0),
                TotalTokens = (int)((response?.Usage.InputTokens ?? 0) + (response?.Usage.OutputTokens ?? 0)),
                Provider = LLMProvider.Anthropic,
                // Metadatos de Tools
                ToolCalls = allToolCalls.Any() ? allToolCalls : null,
                ToolResults = allToolResults.Any() ? allToolResults : null,
                FinishReason = response?.StopReason?.Raw(),
                ToolIterations = toolIteration > 0 ? toolIteration : null
            };

            // Validar respuesta de Structured Output
            if (request.UseStructuredOutput)
            {
                // Missing content is treated as an empty string, so extraction is still attempted
                // and the JSON check decides the outcome.
                var extractedJson = JsonSchemaHelper.ExtractJson(content ?? string.Empty);
                if (JsonSchemaHelper.IsValidJson(extractedJson))
                {
                    try
                    {
                        // If parsing throws, IsValidJson is left unset and the schema check is
                        // skipped; in every case Success stays true whatever the JSON outcome.
                        result.StructuredData = Newtonsoft.Json.Linq.JToken.Parse(extractedJson);
                        result.IsValidJson = true;
                    }
                    catch { }

                    // Si soporta esquema explícito, validar contra el esquema
                    if (result.IsValidJson == true && !string.IsNullOrWhiteSpace(request.JsonSchema))
                    {
                        // Replaces the parse-only result with the schema check, so valid JSON that
                        // breaks the schema ends as false.
                        result.IsValidJson = JsonSchemaHelper.ValidateAgainstSchema(extractedJson, request.JsonSchema);
                    }
                }
            }

            // Token counts and FinishReason come only from the last API call, not summed over the
            // tool rounds.
            return result;
        }
        catch (Exception ex)
        {
            // The log gets the SafeLog.Redact form, while ErrorMessage carries ex.Message itself.
            _logger.LogError("[AnthropicHandler] Error en ChatCompletionAsync: {Error}", SafeLog.Redact(ex));
            return new GenericResponse
            {
                Success = false,
                ErrorMessage = ex.Message,
                Provider = LLMProvider.Anthropic
            };
        }
    }

    /// <summary>
    /// Unlike ChatCompletionAsync, this adds no structured-output prompt, images, thinking or
    /// tools, always sends Temperature, and sets MaxTokens to 4096 when none is given.
    /// </summary>
    public async IAsyncEnumerable<string> ChatCompletionStreamAsync(
        GenericRequest request,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        IAsyncEnumerable<RawMessageStreamEvent>? streamEvents = null;
        var hasError = false;
        // C# allows no yield return inside a try with a catch, so only request setup is guarded;
        // errors raised while enumerating the stream reach the caller.
        try
        {
            var client = CreateClient();

            var messages = new List<MessageParam>();
            var systemContent = string.Empty;

            if (!string.IsNullOrWhiteSpace(request.SystemPrompt))
            {
                systemContent = $"System Instructions:\n{request.SystemPrompt}\n\n";
            }

            if (request.Messages?.Any() == true)
            {
                foreach (var msg in request.Messages)
                {
                    if (msg.Role.ToLower() == "system") continue;

                    var fullContent = msg.Content;
                    if (msg.Role.ToLower() == "user" && !string.IsNullOrEmpty(systemContent))
                    {
                        fullContent = systemContent + fullContent;
                        systemContent = string.Empty; // Solo se inyecta una vez
                    }

                    messages.Add(new MessageParam
                    {
                        Role = msg.Role.ToLower() == "user" ? global::Anthropic.Models.Messages.Role.User : global::Anthropic.Models.Messages.Role.Assistant,
                        Content = fullContent
                    });
                }
            }
            else if (!string.IsNullOrWhiteSpace(request.Prompt))
            {
                messages.Add(new MessageParam
                {
                    Role = global::Anthropic.Models.Messages.Role.User,
                    Content = systemContent + request.Prompt
                });
            }

            var parameters = new MessageCreateParams
            {
                Model = request.Model,
                MaxTokens = request.MaxTokens ?? 4096,
                Temperature = request.Temperature,
                Messages = messages
            };

            streamEvents = client.Messages.CreateStreaming(parameters, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError("[AnthropicHandler] Error al inicializar streaming: {Error}", SafeLog.Redact(ex));
            // A setup failure is only logged, and the caller sees an empty stream rather than an
            // exception.
            hasError = true;
        }

        if (!hasError)
        {
            await foreach (var streamEvent in streamEvents!.WithCancellation(cancellationToken))
            {
                // Only non-empty text deltas are yielded; thinking deltas, tool input and
                // start/stop events are ignored.
                if (streamEvent.TryPickContentBlockDelta(out var delta) &&
                    delta.Delta.TryPickText(out var textDelta) &&
                    !string.IsNullOrEmpty(textDelta.Text))
                {
                    yield return textDelta.Text;
                }
            }
        }
    }

    /// <summary>
    /// AnthropicEndpoint, when set, replaces the SDK's default host.
    /// </summary>
    private AnthropicClient CreateClient()
    {
        // A new client is built on every call, so configuration changes apply to the next request.
        var options = new global::Anthropic.Core.ClientOptions { ApiKey = _configuration.AnthropicApiKey };
        if (!string.IsNullOrWhiteSpace(_configuration.AnthropicEndpoint))
            options.BaseUrl = _configuration.AnthropicEndpoint;
        return new AnthropicClient(options);
    }

    public Task<int> CountTokensAsync(string text, string? model = null, CancellationToken ct = default)
    {
        // Null or empty text counts as zero without touching the encoder.
        if (string.IsNullOrEmpty(text)) return Task.FromResult(0);

        try
        {
            // If getting the encoding or encoding the text throws, the estimate is the length
            // divided by 3.5, rounded up: 10 characters give 2.857, which becomes 3.
            var encoding = SharpToken.GptEncoding.GetEncoding("claude");
            var count = encoding.Encode(text).Count;
            return Task.FromResult(count);
        }
        catch
        {
            // Estimación aproximada: caracteres / 3.5
            return Task.FromResult((int)Math.Ceiling(text.Length / 3.5));
        }
    }
}
