/*
 * Sends chat, streaming, image generation and image analysis requests to an Azure AI Foundry
 * project through its OpenAI-compatible client, and counts tokens locally with SharpToken. Each
 * call builds a new project client from the configured endpoint and DefaultAzureCredential. The
 * chat methods build the same message list: a system prompt, then either the message history or a
 * single prompt. Only ChatCompletionAsync offers tools, looping until the model stops asking for
 * tool calls or a round limit is hit. The non-streaming methods log failures and return an
 * unsuccessful GenericResponse instead of throwing, while streaming lets exceptions reach the
 * consumer.
 */
using Azure.AI.Extensions.OpenAI;
using Azure.AI.Projects;
using Azure.Identity;
using Microsoft.Extensions.Logging;
using SharpToken;
using ValdeMex.Helpers;
using ValdeMex.Tools;
using ValdeMex.Tools.Adapters;
using ValdeMex.Tools.Interfaces;
using ValdeMex.Tools.Models;

namespace ValdeMex.LLM.Handlers;

internal class FoundryProviderHandler : ILLMProviderHandler
{
    private readonly LLMConfiguration _configuration;
    private readonly ILogger _logger;
    private readonly IServiceProvider _serviceProvider;

    public FoundryProviderHandler(LLMConfiguration configuration, ILogger logger, IServiceProvider serviceProvider)
    {
        _configuration = configuration;
        _logger = logger;
        _serviceProvider = serviceProvider;
    }

    /// <summary>
    /// A blank endpoint throws ArgumentNullException, and a malformed one makes the Uri constructor
    /// throw. Both happen inside the callers' try blocks, except in streaming, where they escape to
    /// the enumerating code.
    /// </summary>
    private ProjectOpenAIClient GetClient()
    {
        if (string.IsNullOrWhiteSpace(_configuration.AzureFoundryEndpoint))
            throw new ArgumentNullException(nameof(_configuration.AzureFoundryEndpoint), "Azure Foundry Endpoint no configurado.");

        var endpoint = new Uri(_configuration.AzureFoundryEndpoint);
        var credential = new DefaultAzureCredential();
        
        // Extract ProjectOpenAIClient from AIProjectClient
        var projectClient = new AIProjectClient(
            endpoint: endpoint,
            tokenProvider: credential
        );

        return projectClient.ProjectOpenAIClient;
    }
    public async Task<GenericResponse> ChatCompletionAsync(GenericRequest request, CancellationToken cancellationToken)
    {
        // Counts only completions that ask for tools. Rounds 1 to 10 run tools; if an eleventh
        // completion still asks for tools, the counter reaches 11 and the call fails. At most
        // eleven CompleteChatAsync calls are made.
        const int maxToolCallRounds = 10;

        try
        {
            var client = GetClient().GetChatClient(request.Model);

            var messages = new List<OpenAI.Chat.ChatMessage>();
            if (!string.IsNullOrWhiteSpace(request.SystemPrompt))
                messages.Add(new OpenAI.Chat.SystemChatMessage(request.SystemPrompt));

            // Messages wins over Prompt: a non-null but empty Messages list drops Prompt, leaving
            // at most the system prompt. Roles are compared lower-cased, and any role other than
            // system or assistant, "tool" included, is sent as a user message.
            if (request.Messages != null)
            {
                foreach (var msg in request.Messages)
                {
                    messages.Add(msg.Role.ToLower() switch
                    {
                        "system" => new OpenAI.Chat.SystemChatMessage(msg.Content),
                        "assistant" => new OpenAI.Chat.AssistantChatMessage(msg.Content),
                        _ => new OpenAI.Chat.UserChatMessage(msg.Content)
                    });
                }
            }
            else if (!string.IsNullOrWhiteSpace(request.Prompt))
            {
                messages.Add(new OpenAI.Chat.UserChatMessage(request.Prompt));
            }

            var options = new OpenAI.Chat.ChatCompletionOptions();

            // Aplicar Temperature del request (Foundry/OpenAI exposes Float32)
            if (!ModelHelper.IsReasoningModel(request.Model))
            {
                options.Temperature = request.Temperature.HasValue ? (float?)request.Temperature.Value : null;
                // For reasoning models neither temperature nor the output limit is set, so the
                // service defaults apply.
                options.MaxOutputTokenCount = request.MaxTokens;
            }
            // The same schema is applied again when the final response is built, so both places
            // must get the same JsonSchema.
            if (request.UseStructuredOutput) options.ResponseFormat = JsonSchemaHelper.OpenAIResponseFormat(request.JsonSchema);

            // Tools are offered only when the request enables them, an IToolExecutor and an
            // IToolRegistry are registered, and the registry lists at least one tool. Otherwise no
            // tools are added and tool calls in a completion are never executed.
            IToolExecutor? toolExecutor = request.ToolsEnabled
                ? _serviceProvider.GetService(typeof(IToolExecutor)) as IToolExecutor 
                : null;
            // The registry is resolved even when tools are disabled, but without an executor the
            // adapter stays null and the registry goes unused.
            var registry = _serviceProvider.GetService(typeof(IToolRegistry)) as IToolRegistry;

            IToolAdapter? adapter = toolExecutor != null && registry != null && registry.ListAll().Any()
                ? new OpenAIToolAdapter()
                : null;

            if (adapter != null)
            {
                foreach (var t in registry!.ListAll())
                {
                    try
                    {
                        // Tools are converted one at a time so that a failing tool, including a
                        // cast failure when the adapter returns another type, is logged and
                        // skipped while the rest are still offered.
                        foreach (var tool in (List<OpenAI.Chat.ChatTool>)adapter.DescribeTools(new[] { t })) options.Tools.Add(tool);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "[FoundryHandler] Tool {Tool} could not be converted and will be skipped.", t.Name);
                    }
                }
            }

            int toolCallRounds = 0;

            while (true)
            {
                // Each round resends the whole accumulated conversation, including earlier tool
                // calls and results.
                var result = await client.CompleteChatAsync(messages, options, cancellationToken).ConfigureAwait(false);
                var completion = result.Value;

                // ── Tool-call loop ────────────────────────────────────────
                if (toolExecutor != null && adapter != null && completion.ToolCalls.Count > 0)
                {
                    toolCallRounds++;
                    if (toolCallRounds > maxToolCallRounds)
                    {
                        _logger.LogWarning("[FoundryHandler] Max tool-call rounds ({Max}) reached — aborting loop.", maxToolCallRounds);
                        return new GenericResponse { Success = false, ErrorMessage = $"Tool-call loop exceeded maximum of {maxToolCallRounds} rounds.", Provider = LLMProvider.AzureFoundry };
                    }
                    var toolCallRequests = adapter.ExtractToolCalls(completion);
                    // Missing ToolMetadata becomes an empty dictionary, so tools always get a
                    // non-null Metadata. The policy override is passed as given.
                    var toolResults = await toolExecutor.ExecuteBatchAsync(
                        toolCallRequests, new ToolCallContext { Services = _serviceProvider, CancellationToken = cancellationToken, Metadata = request.ToolMetadata ?? new Dictionary<string, string>() }, request.ToolPolicyOverride).ConfigureAwait(false);

                    // The assistant turn holding the tool calls is added before the tool results,
                    // because the service pairs each result with a call id from the preceding
                    // assistant message.
                    messages.Add(new OpenAI.Chat.AssistantChatMessage(completion));
                    // If the adapter returns something that is not a ChatMessage sequence, the
                    // cast throws and the outer catch turns it into a failed response.
                    messages.AddRange((IEnumerable<OpenAI.Chat.ChatMessage>)adapter.BuildToolResultMessage(toolResults));

                    continue; // re-send with tool results
                }

                // Only the first content part's text is used. A completion with no content parts
                // makes this index throw, which ends in the catch below.
                var response = new GenericResponse
                {
                    Success = true,
                    Content = completion.Content[0].Text,
                    Model = completion.Model,
                    PromptTokens = completion.Usage.InputTokenCount,
                    CompletionTokens = completion.Usage.OutputTokenCount,
                    TotalTokens = completion.Usage.TotalTokenCount,
                    Provider = LLMProvider.AzureFoundry
                };
                return request.UseStructuredOutput ? JsonSchemaHelper.WithStructuredData(response, request.JsonSchema) : response;
            }
        }
        catch (Exception ex)
        {
            // The log receives the redacted exception, while the returned ErrorMessage carries
            // ex.Message as is.
            _logger.LogError("[FoundryHandler] Error in ChatCompletionAsync: {Error}", SafeLog.Redact(ex));
            return new GenericResponse
            {
                Success = false,
                ErrorMessage = ex.Message,
                Provider = LLMProvider.AzureFoundry
            };
        }
    }

    /// <summary>
    /// Uses the same message and option rules as ChatCompletionAsync, but without tools, structured
    /// output or error handling. The EnumeratorCancellation attribute lets a token given through
    /// WithCancellation reach the streaming call.
    /// </summary>
    public async IAsyncEnumerable<string> ChatCompletionStreamAsync(GenericRequest request, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var client = GetClient().GetChatClient(request.Model);

        var messages = new List<OpenAI.Chat.ChatMessage>();
        if (!string.IsNullOrWhiteSpace(request.SystemPrompt))
            messages.Add(new OpenAI.Chat.SystemChatMessage(request.SystemPrompt));

        if (request.Messages != null)
        {
            foreach (var msg in request.Messages)
            {
                messages.Add(msg.Role.ToLower() switch
                {
                    "system" => new OpenAI.Chat.SystemChatMessage(msg.Content),
                    "assistant" => new OpenAI.Chat.AssistantChatMessage(msg.Content),
                    _ => new OpenAI.Chat.UserChatMessage(msg.Content)
                });
            }
        }
        else if (!string.IsNullOrWhiteSpace(request.Prompt))
        {
            messages.Add(new OpenAI.Chat.UserChatMessage(request.Prompt));
        }

        var options = new OpenAI.Chat.ChatCompletionOptions();
        if (!ModelHelper.IsReasoningModel(request.Model))
        {
            options.Temperature = request.Temperature.HasValue ? (float?)request.Temperature.Value : null;
            options.MaxOutputTokenCount = request.MaxTokens;
        }

        // Updates without text parts, such as role or finish updates, yield nothing, so the
        // consumer sees only text fragments in arrival order.
        await foreach (var update in client.CompleteChatStreamingAsync(messages, options, cancellationToken))
        {
            foreach (var contentPart in update.ContentUpdate)
            {
                if (contentPart.Text != null)
                    yield return contentPart.Text;
            }
        }
    }

    /// <summary>
    /// Size and response format are fixed at 1024x1024 and URI. A null Prompt is sent as an empty
    /// string. The response reports the requested model name, and ImageUrl is null when the service
    /// returns no URI.
    /// </summary>
    public async Task<GenericResponse> GenerateImageAsync(GenericRequest request, CancellationToken cancellationToken)
    {
        try
        {
            var client = GetClient().GetImageClient(request.Model);
            var result = await client.GenerateImageAsync(request.Prompt ?? string.Empty, new OpenAI.Images.ImageGenerationOptions
            {
                Size = OpenAI.Images.GeneratedImageSize.W1024xH1024,
                ResponseFormat = OpenAI.Images.GeneratedImageFormat.Uri
            }, cancellationToken).ConfigureAwait(false);

            return new GenericResponse { Success = true, ImageUrl = result.Value.ImageUri?.ToString(), Model = request.Model, Provider = LLMProvider.AzureFoundry };
        }
        catch (Exception ex)
        {
            _logger.LogError("[FoundryHandler] Error en GenerateImageAsync: {Error}", SafeLog.Redact(ex));
            return new GenericResponse { Success = false, ErrorMessage = ex.Message, Provider = LLMProvider.AzureFoundry };
        }
    }

    public async Task<GenericResponse> AnalyzeImageAsync(GenericRequest request, CancellationToken cancellationToken)
    {
        try
        {
            var client = GetClient().GetChatClient(request.Model);
            // The text part comes first, followed by URL images and then byte images, in
            // collection order. A null Prompt is replaced by a fixed default instruction.
            var parts = new List<OpenAI.Chat.ChatMessageContentPart>
            {
                OpenAI.Chat.ChatMessageContentPart.CreateTextPart(request.Prompt ?? "Analiza esta imagen")
            };
            foreach (var url in request.ImageUrls)  parts.Add(OpenAI.Chat.ChatMessageContentPart.CreateImagePart(new Uri(url)));
            // Every byte image is labeled image/png, whatever its real format.
            foreach (var data in request.ImagesData) parts.Add(OpenAI.Chat.ChatMessageContentPart.CreateImagePart(BinaryData.FromBytes(data), "image/png"));

            var messages = new List<OpenAI.Chat.ChatMessage> { new OpenAI.Chat.UserChatMessage(parts) };
            // Inserting at index 0 puts the system prompt ahead of the user message built above.
            if (!string.IsNullOrWhiteSpace(request.SystemPrompt)) messages.Insert(0, new OpenAI.Chat.SystemChatMessage(request.SystemPrompt));

            var options = new OpenAI.Chat.ChatCompletionOptions();
            if (!ModelHelper.IsReasoningModel(request.Model))
            {
                options.Temperature = request.Temperature.HasValue ? (float?)request.Temperature.Value : null;
                options.MaxOutputTokenCount = request.MaxTokens;
            }

            var result = await client.CompleteChatAsync(messages, options, cancellationToken).ConfigureAwait(false);
            // As in ChatCompletionAsync, only the first content part is returned, and an empty
            // content list throws into the catch.
            return new GenericResponse { Success = true, Content = result.Value.Content[0].Text, Model = result.Value.Model, PromptTokens = result.Value.Usage.InputTokenCount, CompletionTokens = result.Value.Usage.OutputTokenCount, TotalTokens = result.Value.Usage.TotalTokenCount, Provider = LLMProvider.AzureFoundry };
        }
        catch (Exception ex)
        {
            _logger.LogError("[FoundryHandler] Error en AnalyzeImageAsync: {Error}", SafeLog.Redact(ex));
            return new GenericResponse { Success = false, ErrorMessage = ex.Message, Provider = LLMProvider.AzureFoundry };
        }
    }

    /// <summary>
    /// Runs synchronously and wraps the count in a completed task. A null model is counted with the
    /// gpt-4o encoding. If looking up the model or encoding throws, as with an unrecognized
    /// deployment name, the count falls back to cl100k_base.
    /// </summary>
    public Task<int> CountTokensAsync(string text, string? model = null, CancellationToken ct = default)
    {
        try
        {
            var encoding = GptEncoding.GetEncodingForModel(model ?? "gpt-4o");
            return Task.FromResult(encoding.Encode(text, null, null).Count);
        }
        catch
        {
            // An exception thrown here is not caught and leaves the method directly, not as a
            // faulted task.
            return Task.FromResult(GptEncoding.GetEncoding("cl100k_base").Encode(text, null, null).Count);
        }
    }
}
