/*
 * Sends chat requests to xAI Grok through the OpenAI .NET SDK and maps the replies onto the shared
 * GenericResponse shape. ChatCompletionAsync builds the message list from the request, can attach
 * tools from an IToolRegistry and run them through an IToolExecutor, and repeats the completion
 * until the model stops asking for tools or the iteration cap is hit. After that it can pull JSON
 * from the reply and check it. ChatCompletionStreamAsync sends plain text deltas with no tools or
 * structured prompt, the image methods always fail, and token counting uses a fixed tokenizer.
 */
#nullable enable

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ValdeMex.Helpers;
using ValdeMex.Tools.Interfaces;
using ValdeMex.Tools.Models;
using ValdeMex.Tools.Adapters;
using OpenAI;
using OpenAI.Chat;
using SharpToken;
using System.ClientModel;
using System.Runtime.CompilerServices;

namespace ValdeMex.LLM.Handlers;

/// <summary>
/// Handler para xAI Grok usando OpenAI SDK compatible API
/// </summary>
internal class GrokProviderHandler : ILLMProviderHandler
{
    private readonly LLMConfiguration _configuration;
    private readonly ILogger _logger;
    /// <summary>
    /// Used only when tools are enabled, to resolve the tool registry and executor for each
    /// request, and passed to every tool call as ToolCallContext.Services.
    /// </summary>
    private readonly IServiceProvider _serviceProvider;

    public GrokProviderHandler(LLMConfiguration configuration, ILogger logger, IServiceProvider serviceProvider)
    {
        _configuration = configuration;
        _logger = logger;
        _serviceProvider = serviceProvider;
    }

    public async Task<GenericResponse> ChatCompletionAsync(GenericRequest request, CancellationToken cancellationToken)
    {
        try
        {
            // A new client is built on every call, so a change to the configured endpoint or key
            // takes effect on the next request; a blank endpoint falls back to the public xAI URL.
            var options = new OpenAIClientOptions
            {
                Endpoint = new Uri(string.IsNullOrWhiteSpace(_configuration.GrokEndpoint) ? "https://api.x.ai/v1" : _configuration.GrokEndpoint)
            };

            var client = new OpenAIClient(new ApiKeyCredential(_configuration.GrokApiKey ?? string.Empty), options);
            var chatClient = client.GetChatClient(request.Model);

            var messages = new List<ChatMessage>();

            // Agregar prompt del sistema
            if (!string.IsNullOrWhiteSpace(request.SystemPrompt))
            {
                messages.Add(new SystemChatMessage(request.SystemPrompt));
            }

            // Si se requiere salida estructurada, agregar el prompt estructurado
            if (request.UseStructuredOutput && !string.IsNullOrWhiteSpace(request.JsonSchema))
            {
                // This goes after SystemPrompt and before the conversation, so the model sees both
                // instructions as separate system messages.
                var structuredPrompt = JsonSchemaHelper.GenerateStructuredPrompt(request.JsonSchema);
                messages.Add(new SystemChatMessage(structuredPrompt));
            }

            // Agregar mensajes
            if (request.Messages != null && request.Messages.Any())
            {
                foreach (var msg in request.Messages)
                {
                    // Roles are compared in lower case, so "System" and "SYSTEM" both map to a
                    // system message; any other role, including "tool", is sent as user text.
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
                // Prompt is ignored whenever Messages has at least one entry.
                messages.Add(new UserChatMessage(request.Prompt));
            }

            var chatOptions = new ChatCompletionOptions
            {
                Temperature = (float?)request.Temperature,
                MaxOutputTokenCount = request.MaxTokens
            };

            IToolRegistry? toolRegistry = null;
            IToolExecutor? toolExecutor = null;
            IToolAdapter? adapter = null;
            List<LLMToolDescriptor>? toolsToDescribe = null;

            // Any exception while setting up tools is only logged, and the request then goes out
            // with whatever tools were already added, possibly none.
            if (request.ToolsEnabled && _serviceProvider != null)
            {
                try
                {
                    toolRegistry = _serviceProvider.GetService<IToolRegistry>();
                    toolExecutor = _serviceProvider.GetService<IToolExecutor>();

                    if (toolRegistry != null && toolExecutor != null && ToolAdapterFactory.SupportsTools(LLMProvider.Grok))
                    {
                        adapter = ToolAdapterFactory.GetAdapter(LLMProvider.Grok);
                        
                        // Names missing from the registry are skipped without notice; if none
                        // match, the list is empty and no tools are sent, although the adapter
                        // stays set.
                        if (request.ToolNames != null && request.ToolNames.Length > 0)
                        {
                            var list = new List<LLMToolDescriptor>();
                            foreach (var name in request.ToolNames)
                            {
                                if (toolRegistry.TryGet(name, out var d) && d != null)
                                {
                                    list.Add(d);
                                }
                            }
                            toolsToDescribe = list;
                        }
                        else
                        {
                            toolsToDescribe = toolRegistry.ListAll().ToList();
                        }

                        if (toolsToDescribe.Any())
                        {
                            // Tools are attached only if the adapter returns an actual
                            // List<ChatTool>; any other return type leaves the request without
                            // tools.
                            var openAiTools = adapter.DescribeTools(toolsToDescribe) as List<ChatTool>;
                            if (openAiTools != null && openAiTools.Any())
                            {
                                foreach (var tool in openAiTools)
                                {
                                    chatOptions.Tools.Add(tool);
                                }
                            }
                        }
                    }
                }
                catch (Exception exTools)
                {
                    _logger.LogWarning(exTools, "[GrokHandler] Error al configurar herramientas");
                }
            }

            if (request.EnableDebugLogging)
            {
                _logger.LogDebug("[GrokHandler] Solicitando ChatCompletion para el modelo {Model} con {ToolCount} herramientas", request.Model, chatOptions.Tools.Count);
            }

            int iterations = 0;
            var callsMade = new List<ToolCallRequest>();
            var resultsProduced = new List<ToolResult>();
            ClientResult<ChatCompletion>? completionResult = null;
            string? finishReason = null;

            // The loop allows at most MaxToolIterations rounds, and each round resends the whole
            // growing history. If MaxToolIterations is zero or less, no request is sent,
            // completionResult stays null and the failure response below is returned. If every
            // allowed round asked for tools, the call fails as well.
            while (iterations < request.MaxToolIterations)
            {
                completionResult = await chatClient.CompleteChatAsync(messages, chatOptions, cancellationToken).ConfigureAwait(false);
                finishReason = completionResult.Value.FinishReason.ToString();

                // Stopping here still counts as success: with AutoExecuteTools off, a reply that
                // asks for tools is returned as is, with no text, and FinishReason shows the tool
                // request.
                if (adapter == null || !adapter.HasToolCalls(completionResult.Value) || !request.AutoExecuteTools || toolExecutor == null)
                {
                    break;
                }

                var calls = adapter.ExtractToolCalls(completionResult.Value);
                if (!calls.Any())
                {
                    break;
                }

                callsMade.AddRange(calls);

                // Metadata defaults to an empty dictionary so tools never receive a null map.
                var execContext = new ToolCallContext
                {
                    Services = _serviceProvider,
                    CancellationToken = cancellationToken,
                    Metadata = request.ToolMetadata ?? new Dictionary<string, string>()
                };

                // These defaults apply only when the request gives no policy override.
                var execPolicy = request.ToolPolicyOverride ?? new ToolExecutionPolicy
                {
                    MaxParallelism = 5,
                    EnableAutoRetry = true,
                    EnableResultCaching = true
                };

                var results = await toolExecutor.ExecuteBatchAsync(calls, execContext, execPolicy).ConfigureAwait(false);
                resultsProduced.AddRange(results);

                // The assistant turn holding the tool calls must come before the tool result
                // messages, because each result refers to a call id that the model has to see
                // first in the history.
                messages.Add(new AssistantChatMessage(completionResult.Value));

                if (adapter.BuildToolResultMessage(results) is IEnumerable<ChatMessage> resultMessages)
                {
                    messages.AddRange(resultMessages);
                }

                // This counts only rounds in which tools ran. If the cap is reached right after a
                // tool round, no further request is made and the call fails below.
                iterations++;
            }

            // This is reached only when the loop body never ran, as the comment on the loop
            // explains.
            if (completionResult == null)
            {
                return new GenericResponse
                {
                    Success = false,
                    ErrorMessage = "No se pudo obtener respuesta de Grok",
                    Provider = LLMProvider.Grok
                };
            }

            // The last completion asked for tools whose results were never sent: no answer yet.
            if (iterations >= request.MaxToolIterations)
            {
                return new GenericResponse
                {
                    Success = false,
                    ErrorMessage = "La respuesta de herramientas excedió el límite de iteraciones.",
                    Provider = LLMProvider.Grok
                };
            }

            // Only the first content part's text is used; a reply without content parts leaves
            // Content null. Tool lists are null rather than empty when nothing ran.
            var response = new GenericResponse
            {
                Success = true,
                Content = completionResult.Value.Content.FirstOrDefault()?.Text,
                Model = completionResult.Value.Model,
                PromptTokens = completionResult.Value.Usage.InputTokenCount,
                CompletionTokens = completionResult.Value.Usage.OutputTokenCount,
                TotalTokens = completionResult.Value.Usage.TotalTokenCount,
                Provider = LLMProvider.Grok,
                ToolCalls = callsMade.Any() ? callsMade : null,
                ToolResults = resultsProduced.Any() ? resultsProduced : null,
                ToolIterations = iterations > 0 ? iterations : null,
                FinishReason = finishReason
            };

            // Si se requiere salida estructurada, extraer y parsear JSON
            if (request.UseStructuredOutput)
            {
                // ExtractJson gets an empty string when Content is null, so the structured checks
                // run and report the result in IsValidJson instead of throwing.
                var jsonString = JsonSchemaHelper.ExtractJson(response.Content ?? string.Empty);
                response.IsValidJson = JsonSchemaHelper.IsValidJson(jsonString);

                if (response.IsValidJson == true)
                {
                    try
                    {
                        response.StructuredData = Newtonsoft.Json.Linq.JToken.Parse(jsonString);
                    }
                    catch
                    {
                        // A parse failure after IsValidJson passed only clears the flag;
                        // StructuredData then stays unset.
                        response.IsValidJson = false;
                    }

                    if (response.IsValidJson == true && !string.IsNullOrWhiteSpace(request.JsonSchema))
                    {
                        // Schema validation runs only on text that already parsed, and its result
                        // replaces IsValidJson.
                        response.IsValidJson = JsonSchemaHelper.ValidateAgainstSchema(jsonString, request.JsonSchema);
                    }
                }
            }

            return response;
        }
        catch (Exception ex)
        {
            // The log gets the exception through SafeLog.Redact, while the caller's ErrorMessage
            // is ex.Message as it stands. Cancellation exceptions are caught here as well and come
            // back as a failed response.
            _logger.LogError("[GrokHandler] Error en ChatCompletionAsync: {Error}", SafeLog.Redact(ex));
            return new GenericResponse
            {
                Success = false,
                ErrorMessage = ex.Message,
                Provider = LLMProvider.Grok
            };
        }
    }

    /// <summary>
    /// Being an async iterator, this method does not build the client or send anything until the
    /// caller starts enumerating. Exceptions are not caught, so they reach the consumer's await
    /// foreach.
    /// </summary>
    public async IAsyncEnumerable<string> ChatCompletionStreamAsync(
        GenericRequest request,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var options = new OpenAIClientOptions
        {
            Endpoint = new Uri(string.IsNullOrWhiteSpace(_configuration.GrokEndpoint) ? "https://api.x.ai/v1" : _configuration.GrokEndpoint)
        };

        var client = new OpenAIClient(new ApiKeyCredential(_configuration.GrokApiKey ?? string.Empty), options);
        var chatClient = client.GetChatClient(request.Model);

        var messages = new List<ChatMessage>();

        if (!string.IsNullOrWhiteSpace(request.SystemPrompt))
        {
            messages.Add(new SystemChatMessage(request.SystemPrompt));
        }

        // As in ChatCompletionAsync, Prompt is used when Messages is null or empty.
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
            Temperature = (float?)request.Temperature,
            MaxOutputTokenCount = request.MaxTokens
        };

        // This path never attaches tools or the structured output prompt, even when the request
        // asks for them.
        var stream = chatClient.CompleteChatStreamingAsync(messages, chatOptions, cancellationToken);

        await foreach (var update in stream)
        {
            // An update with no content parts, such as one that carries only a finish reason or
            // usage data, yields nothing.
            foreach (var part in update.ContentUpdate)
            {
                yield return part.Text;
            }
        }
    }

    public Task<GenericResponse> GenerateImageAsync(GenericRequest request, CancellationToken ct)
    {
        // Returns an already-completed task, so callers get the failure without any network call.
        return Task.FromResult(new GenericResponse
        {
            Success = false,
            ErrorMessage = "Grok no soporta generación de imágenes actualmente",
            Provider = LLMProvider.Grok
        });
    }

    public Task<GenericResponse> AnalyzeImageAsync(GenericRequest request, CancellationToken ct)
    {
        // Always a completed failure; the request content is not inspected.
        return Task.FromResult(new GenericResponse
        {
            Success = false,
            ErrorMessage = "Grok no soporta visión actualmente en esta librería",
            Provider = LLMProvider.Grok
        });
    }

    public Task<int> CountTokensAsync(string text, string? model = null, CancellationToken ct = default)
    {
        try
        {
            // The cl100k_base encoding is used whatever model is passed, so for Grok models the
            // count is only an estimate.
            var encoding = GptEncoding.GetEncoding("cl100k_base");
            var tokens = encoding.Encode(text);
            return Task.FromResult(tokens.Count);
        }
        catch
        {
            // If encoding fails, the count falls back to one token per four characters using
            // integer division: a 10-character string gives 2.
            return Task.FromResult(text.Length / 4);
        }
    }
}
