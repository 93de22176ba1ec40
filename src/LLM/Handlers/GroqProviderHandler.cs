/*
 * Sends chat requests to Groq through the OpenAI .NET client, mapping the provider-neutral
 * GenericRequest onto chat messages and options, and mapping the reply back onto a
 * GenericResponse. The non-streaming path can attach tools looked up from the service provider,
 * run the model's tool calls through an executor, feed the results back and ask again. It can also
 * pull JSON out of the final text and validate it. The streaming path builds the same conversation
 * without tools or structured-output instructions and yields text fragments as they arrive. Image
 * requests are refused, and token counting is done locally without any request.
 */
using Microsoft.Extensions.Logging;
using ValdeMex.LLM.Interfaces;
using ValdeMex.Tools.Adapters;
using ValdeMex.Tools.Interfaces;
using ValdeMex.Tools.Models;
using Newtonsoft.Json.Linq;
using OpenAI;
using OpenAI.Chat;
using System;
using System.ClientModel;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using ValdeMex.Helpers;

namespace ValdeMex.LLM.Handlers
{
    /// <summary>
    /// Handler para el proveedor Groq (compatible con OpenAI SDK).
    /// </summary>
    internal class GroqProviderHandler : ILLMProviderHandler
    {
        /// <summary>
        /// Read on every call for the endpoint and API key; a fresh client is built from these
        /// settings each time instead of being kept in a field.
        /// </summary>
        private readonly LLMConfiguration _configuration;
        private readonly ILogger _logger;
        /// <summary>
        /// Resolves the tool registry and executor at request time and is handed to tools as their
        /// service context; when it is null, tools are never set up.
        /// </summary>
        private readonly IServiceProvider _serviceProvider;

        public GroqProviderHandler(LLMConfiguration configuration, ILogger logger, IServiceProvider serviceProvider)
        {
            _configuration = configuration;
            _logger = logger;
            _serviceProvider = serviceProvider;
        }

        public async Task<GenericResponse> ChatCompletionAsync(
            GenericRequest request,
            CancellationToken cancellationToken)
        {
            try
            {
                // With no endpoint configured, the fixed default endpoint is used; the streaming
                // method repeats the same choice.
                var options = new OpenAIClientOptions
                {
                    Endpoint = new Uri(string.IsNullOrWhiteSpace(_configuration.GroqEndpoint) ? "https://api.groq.com/openai/v1" : _configuration.GroqEndpoint)
                };

                var client = new OpenAIClient(
                    new ApiKeyCredential(_configuration.GroqApiKey ?? string.Empty),
                    options);

                // The model name from the request selects the chat client, so each call can target
                // a different model.
                var chatClient = client.GetChatClient(request.Model);

                // Preparar mensajes
                var chatMessages = new List<OpenAI.Chat.ChatMessage>();

                if (!string.IsNullOrWhiteSpace(request.SystemPrompt))
                {
                    chatMessages.Add(new SystemChatMessage(request.SystemPrompt));
                }

                // Agregar instrucciones de Structured Output si está habilitado
                if (request.UseStructuredOutput && !string.IsNullOrWhiteSpace(request.JsonSchema))
                {
                    // The schema instructions go in as a second system message, after the
                    // request's own system prompt and before every conversation message.
                    var structuredPrompt = JsonSchemaHelper.GenerateStructuredPrompt(request.JsonSchema);
                    chatMessages.Add(new SystemChatMessage(structuredPrompt));
                }

                // A non-empty Messages list takes precedence and Prompt is then ignored; with
                // neither, the list holds only system messages or nothing at all.
                if (request.Messages != null && request.Messages.Any())
                {
                    foreach (var msg in request.Messages)
                    {
                        // Roles are compared after lowercasing; any role other than system or
                        // assistant, for example "tool" or "User", is sent as a user message.
                        chatMessages.Add(msg.Role.ToLower() switch
                        {
                            "system" => new SystemChatMessage(msg.Content),
                            "assistant" => new AssistantChatMessage(msg.Content),
                            _ => new UserChatMessage(msg.Content)
                        });
                    }
                }
                else if (!string.IsNullOrWhiteSpace(request.Prompt))
                {
                    chatMessages.Add(new UserChatMessage(request.Prompt));
                }

                var chatOptions = new ChatCompletionOptions
                {
                    Temperature = (float?)request.Temperature,
                    MaxOutputTokenCount = request.MaxTokens
                };

                // Configurar herramientas si están habilitadas
                IToolRegistry? registry = null;
                IToolExecutor? executor = null;
                IToolAdapter? adapter = null;
                List<LLMToolDescriptor>? descriptors = null;

                // Tools are set up once per call, and the loop below sends the same chatOptions,
                // with the same tool list, on every request.
                if (request.ToolsEnabled && _serviceProvider != null)
                {
                    try
                    {
                        // Both services are optional; if either is missing, or the factory reports
                        // no tool support for Groq, adapter stays null and the loop never runs
                        // tool calls.
                        registry = _serviceProvider.GetService(typeof(IToolRegistry)) as IToolRegistry;
                        executor = _serviceProvider.GetService(typeof(IToolExecutor)) as IToolExecutor;

                        if (registry != null && executor != null &&
                            ToolAdapterFactory.SupportsTools(LLMProvider.Groq))
                        {
                            adapter = ToolAdapterFactory.GetAdapter(LLMProvider.Groq);

                            // Obtener descriptores de herramientas
                            if (request.ToolNames != null && request.ToolNames.Length > 0)
                            {
                                descriptors = new List<LLMToolDescriptor>();
                                // Names not found in the registry are dropped silently; if none
                                // match, descriptors stays empty and no tools are attached.
                                foreach (var name in request.ToolNames)
                                {
                                    if (registry.TryGet(name, out var descriptor) && descriptor != null)
                                    {
                                        descriptors.Add(descriptor);
                                    }
                                }
                            }
                            else
                            {
                                // A null or empty ToolNames array exposes every registered tool.
                                descriptors = registry.ListAll().ToList();
                            }

                            // Agregar herramientas a las opciones
                            if (descriptors.Any())
                            {
                                // Only a result that is a List of ChatTool is copied into the
                                // options; any other result adds nothing.
                                var tools = adapter.DescribeTools(descriptors) as List<ChatTool>;
                                if (tools != null && tools.Any())
                                {
                                    foreach (var tool in tools)
                                    {
                                        chatOptions.Tools.Add(tool);
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure while setting up tools is only logged, so the chat still runs,
                        // keeping whatever tools were attached before the error.
                        _logger.LogWarning(ex, "[GroqHandler] Error al configurar herramientas");
                    }
                }

                if (request.EnableDebugLogging)
                {
                    _logger.LogDebug(
                        "[GroqHandler] Solicitando ChatCompletion para el modelo {Model}",
                        request.Model);
                }

                // Loop para ejecutar múltiples iteraciones de herramientas
                var toolIteration = 0;
                // These gather every executed call and its result across all rounds, so the
                // response reports the whole run and not just the last round.
                var allToolCalls = new List<ToolCallRequest>();
                var allToolResults = new List<ToolResult>();
                // Stays null only when MaxToolIterations is zero or less, because then the loop
                // sends no request.
                ClientResult<ChatCompletion>? completion = null;
                string? finishReason = null;

                // Each pass sends the whole conversation so far. The loop ends when a reply has no
                // tool calls to run, or once MaxToolIterations tool rounds have run. If the limit
                // is reached right after a tool round, no follow-up request is sent and the call
                // fails below.
                while (toolIteration < request.MaxToolIterations)
                {
                    completion = await chatClient.CompleteChatAsync(
                        chatMessages,
                        chatOptions,
                        cancellationToken).ConfigureAwait(false);

                    // Overwritten every round, so the response carries the finish reason of the
                    // last completion only.
                    finishReason = completion.Value.FinishReason.ToString();

                    // Verificar si hay tool calls
                    if (adapter != null && adapter.HasToolCalls(completion.Value) && request.AutoExecuteTools && executor != null)
                    {
                        // Tool calls run only when AutoExecuteTools is set; otherwise the loop
                        // stops, the reply with its unrun calls becomes the response, and
                        // ToolCalls stays null.
                        var toolCalls = adapter.ExtractToolCalls(completion.Value);

                        if (toolCalls.Any())
                        {
                            allToolCalls.AddRange(toolCalls);

                            // Ejecutar herramientas
                            var toolContext = new ToolCallContext
                            {
                                Services = _serviceProvider,
                                CancellationToken = cancellationToken,
                                Metadata = request.ToolMetadata ?? new Dictionary<string, string>()
                            };

                            // Without an override, tools run with up to five in parallel, with
                            // automatic retry and result caching enabled.
                            var policy = request.ToolPolicyOverride ?? new ToolExecutionPolicy
                            {
                                MaxParallelism = 5,
                                EnableAutoRetry = true,
                                EnableResultCaching = true
                            };

                            // All calls of this round run as one batch; the cancellation token
                            // reaches the tools through the context, not as a separate argument.
                            var toolResults = await executor.ExecuteBatchAsync(
                                toolCalls,
                                toolContext,
                                policy).ConfigureAwait(false);

                            allToolResults.AddRange(toolResults);

                            // Agregar respuesta del asistente y resultados de herramientas al chat
                            chatMessages.Add(new AssistantChatMessage(completion.Value));

                            // The assistant message added just above carries the tool calls from
                            // the completion, and the results follow it, because the chat API
                            // expects tool results right after the assistant message that
                            // requested them.
                            var toolResultMsgs = adapter.BuildToolResultMessage(toolResults) as IEnumerable<OpenAI.Chat.ChatMessage>;
                            if (toolResultMsgs != null)
                            {
                                chatMessages.AddRange(toolResultMsgs);
                            }

                            // Example: with MaxToolIterations = 3 and a model that asks for tools
                            // every time, three requests and three rounds run, toolIteration
                            // reaches 3, and the call fails below without a fourth request.
                            toolIteration++;
                            continue; // Volver a iterar
                        }
                    }

                    // No hay más tool calls, salir del loop
                    break;
                }

                // Example: MaxToolIterations = 0 skips the loop entirely, so this failure comes
                // back without Groq being contacted.
                if (completion == null)
                {
                    return new GenericResponse
                    {
                        Success = false,
                        ErrorMessage = "No se pudo obtener respuesta de Groq",
                        Provider = LLMProvider.Groq
                    };
                }

                // The last completion asked for tools whose results were never sent: no answer yet.
                if (toolIteration >= request.MaxToolIterations)
                {
                    return new GenericResponse
                    {
                        Success = false,
                        ErrorMessage = "La respuesta de herramientas excedió el límite de iteraciones.",
                        Provider = LLMProvider.Groq
                    };
                }

                // Token counts come from the last completion only and are not summed across tool
                // rounds; Content is the text of the first content part, or null when the reply
                // has none.
                var response = new GenericResponse
                {
                    Success = true,
                    Content = completion.Value.Content.FirstOrDefault()?.Text,
                    Model = completion.Value.Model,
                    PromptTokens = completion.Value.Usage.InputTokenCount,
                    CompletionTokens = completion.Value.Usage.OutputTokenCount,
                    TotalTokens = completion.Value.Usage.TotalTokenCount,
                    Provider = LLMProvider.Groq,
                    ToolCalls = allToolCalls.Any() ? allToolCalls : null,
                    ToolResults = allToolResults.Any() ? allToolResults : null,
                    FinishReason = finishReason,
                    ToolIterations = toolIteration > 0 ? toolIteration : null
                };

                // Procesar respuesta estructurada si está habilitado
                if (request.UseStructuredOutput)
                {
                    // Runs whenever UseStructuredOutput is set, even without a schema; a null
                    // Content is checked as an empty string.
                    var jsonContent = JsonSchemaHelper.ExtractJson(response.Content ?? string.Empty);
                    response.IsValidJson = JsonSchemaHelper.IsValidJson(jsonContent);

                    if (response.IsValidJson == true)
                    {
                        try
                        {
                            // If parsing throws after a positive IsValidJson check, the flag is
                            // downgraded to false and StructuredData stays unset.
                            response.StructuredData = JToken.Parse(jsonContent);
                        }
                        catch
                        {
                            response.IsValidJson = false;
                        }

                        // Validar contra schema si está disponible
                        if (response.IsValidJson == true && !string.IsNullOrWhiteSpace(request.JsonSchema))
                        {
                            // Schema validation runs only on JSON that parsed, and its result
                            // replaces IsValidJson, so false can mean either bad syntax or a
                            // schema mismatch.
                            response.IsValidJson = JsonSchemaHelper.ValidateAgainstSchema(jsonContent, request.JsonSchema);
                        }
                    }
                }

                return response;
            }
            catch (Exception ex)
            {
                // Every exception, cancellation included, ends here and becomes a failed response
                // instead of propagating; the log gets a redacted form, while ErrorMessage carries
                // the exception message.
                _logger.LogError("[GroqHandler] Error en ChatCompletionAsync: {Error}", SafeLog.Redact(ex));
                return new GenericResponse
                {
                    Success = false,
                    ErrorMessage = ex.Message,
                    Provider = LLMProvider.Groq
                };
            }
        }

        /// <summary>
        /// Has no tool setup, structured-output prompt or try block, so failures and cancellation
        /// surface as exceptions while the caller enumerates; the EnumeratorCancellation attribute
        /// lets a token passed through WithCancellation reach the request.
        /// </summary>
        public async IAsyncEnumerable<string> ChatCompletionStreamAsync(
             GenericRequest request,
             [EnumeratorCancellation] CancellationToken cancellationToken)
        {
            // As an async iterator, none of this runs until the caller starts enumerating.
            var options = new OpenAIClientOptions
            {
                Endpoint = new Uri(string.IsNullOrWhiteSpace(_configuration.GroqEndpoint) ? "https://api.groq.com/openai/v1" : _configuration.GroqEndpoint)
            };
            var client = new OpenAIClient(new ApiKeyCredential(_configuration.GroqApiKey ?? string.Empty), options);
            var chatClient = client.GetChatClient(request.Model);

            var chatMessages = new List<OpenAI.Chat.ChatMessage>();
            if (!string.IsNullOrWhiteSpace(request.SystemPrompt))
                chatMessages.Add(new SystemChatMessage(request.SystemPrompt));

            if (request.Messages != null && request.Messages.Any())
            {
                foreach (var msg in request.Messages)
                {
                    chatMessages.Add(msg.Role.ToLower() switch
                    {
                        "system" => new SystemChatMessage(msg.Content),
                        "assistant" => new AssistantChatMessage(msg.Content),
                        _ => new UserChatMessage(msg.Content)
                    });
                }
            }
            else if (!string.IsNullOrWhiteSpace(request.Prompt))
            {
                chatMessages.Add(new UserChatMessage(request.Prompt));
            }

            var chatOptions = new ChatCompletionOptions
            {
                Temperature = (float?)request.Temperature,
                MaxOutputTokenCount = request.MaxTokens
            };

            var stream = chatClient.CompleteChatStreamingAsync(chatMessages, chatOptions, cancellationToken);

            await foreach (var update in stream)
            {
                // An update may hold several content parts or none, so each update yields zero or
                // more fragments.
                foreach (var content in update.ContentUpdate)
                {
                    yield return content.Text;
                }
            }
        }

        /// <summary>
        /// Both image methods return an already completed failed response and send nothing.
        /// </summary>
        public Task<GenericResponse> GenerateImageAsync(GenericRequest request, CancellationToken ct)
            => Task.FromResult(new GenericResponse { Success = false, ErrorMessage = "Groq no soporta generacion de imagenes", Provider = LLMProvider.Groq });

        public Task<GenericResponse> AnalyzeImageAsync(GenericRequest request, CancellationToken ct)
            => Task.FromResult(new GenericResponse { Success = false, ErrorMessage = "Groq no soporta vision actualmente en esta libreria", Provider = LLMProvider.Groq });

        public Task<int> CountTokensAsync(string text, string? model = null, CancellationToken ct = default)
        {
            try
            {
                // Counts tokens locally with the SharpToken cl100k_base encoding; the model
                // argument is not used.
                var encoding = SharpToken.GptEncoding.GetEncoding("cl100k_base");
                return Task.FromResult(encoding.Encode(text, null, null).Count);
            }
            catch
            {
                // If encoding throws, this falls back to a quarter of the character count,
                // truncated by integer division: a 10-character text gives 2.
                return Task.FromResult(text.Length / 4);
            }
        }
    }
}
