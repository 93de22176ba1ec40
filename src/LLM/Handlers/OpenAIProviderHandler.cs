/*
 * Implements the OpenAI provider handler. Each operation builds a fresh SDK client from
 * configuration, converts the generic request into chat messages and options, calls the SDK, and
 * maps the reply into a GenericResponse. Chat completion can run a tool loop: tools from the
 * registry are described through the OpenAI adapter, and the model is called repeatedly while it
 * asks for tool calls. Each round is executed by the tool executor and its results are appended as
 * tool messages. Streaming yields raw text fragments without tools or structured output. The image
 * methods catch exceptions and return failed responses, while the chat methods let them propagate.
 * Token counting uses SharpToken with a fallback encoding.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;
using ValdeMex.Tools.Models;
using ValdeMex.Tools.Interfaces;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Channels;
using ValdeMex.LLM.Models;
using ValdeMex.Helpers;
using ValdeMex.Tools.Adapters;
using Newtonsoft.Json.Linq;

namespace ValdeMex.LLM.Handlers;

/// <summary>
/// Handler para proveedor OpenAI
/// </summary>
internal class OpenAIProviderHandler : ILLMProviderHandler
{
    private readonly LLMConfiguration _configuration;
    private readonly ILogger _logger;
    private readonly IServiceProvider _serviceProvider;

    public OpenAIProviderHandler(LLMConfiguration configuration, ILogger logger, IServiceProvider serviceProvider)
    {
        _configuration = configuration;
        _logger = logger;
        _serviceProvider = serviceProvider;
    }

    /// <summary>
    /// A blank OpenAIEndpoint keeps the SDK's default host.
    /// </summary>
    private OpenAI.OpenAIClient CreateClient() => string.IsNullOrWhiteSpace(_configuration.OpenAIEndpoint)
        ? new OpenAI.OpenAIClient(_configuration.OpenAIApiKey)
        : new OpenAI.OpenAIClient(new System.ClientModel.ApiKeyCredential(_configuration.OpenAIApiKey), new OpenAI.OpenAIClientOptions { Endpoint = new Uri(_configuration.OpenAIEndpoint) });

    public async Task<GenericResponse> ChatCompletionAsync(GenericRequest request, CancellationToken cancellationToken)
    {
        // A new client is created on every call, and nothing is cached between requests.
        var client = CreateClient();
        var chatClient = client.GetChatClient(request.Model);

        // Construir mensajes
        var messages = new List<OpenAI.Chat.ChatMessage>();

        // The system prompt is added first, so it precedes every conversation message.
        if (!string.IsNullOrWhiteSpace(request.SystemPrompt))
        {
            messages.Add(new OpenAI.Chat.SystemChatMessage(request.SystemPrompt));
        }

        // When Messages is non-null, Prompt is ignored entirely. An empty Messages list with
        // Prompt "hi" therefore sends only the system prompt, if there is one.
        if (request.Messages != null)
        {
            foreach (var msg in request.Messages)
            {
                // Roles are matched after ToLower, so "Assistant" maps to an assistant message.
                // Any other role, such as "tool" or a misspelling, is sent as a user message.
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

        // Opciones
        var options = new OpenAI.Chat.ChatCompletionOptions();
        // For models that IsReasoningModel flags, neither temperature nor the output token limit
        // is sent.
        if (!request.Model.IsReasoningModel())
        {
            options.Temperature = (float?)request.Temperature;
            options.MaxOutputTokenCount = request.MaxTokens;
        }
        // The response format is set only on this non-streaming path. The same options object is
        // reused for every tool round.
        if (request.UseStructuredOutput) options.ResponseFormat = JsonSchemaHelper.OpenAIResponseFormat(request.JsonSchema);

        // Tools are sent only if ToolsEnabled is set and both IToolRegistry and IToolExecutor
        // resolve from the provider; ToolNames, when given, picks the registered tools to offer.
        // Otherwise one plain completion is made.
        var executor = _serviceProvider.GetService(typeof(IToolExecutor)) as IToolExecutor;
        var registry = _serviceProvider.GetService(typeof(IToolRegistry)) as IToolRegistry;
        var adapter = ToolAdapterFactory.GetAdapter(LLMProvider.OpenAI);
        // Tools is null when ToolsEnabled is false or no registry resolves. ToolNames filtering
        // uses exact, case-sensitive name equality, so ToolNames ["search"] offers only a tool
        // named exactly "search".
        var tools = request.ToolsEnabled && registry != null
            ? (request.ToolNames?.Length > 0 ? registry.List(t => request.ToolNames.Contains(t.Name)) : registry.ListAll())
            : null;
        // An empty tool list, or a missing executor, falls through to the single plain completion
        // below, and no tools are attached to the options.
        if (tools?.Count > 0 && executor != null)
        {
            // The cast requires the OpenAI adapter's DescribeTools to return a List of ChatTool.
            foreach (var tool in (List<OpenAI.Chat.ChatTool>)adapter.DescribeTools(tools)) options.Tools.Add(tool);
            // With a limit of 3, at most three completions are requested. Tool results from the
            // third round are appended but never sent before the failure response below. A limit
            // of zero or less falls back to the default.
            for (var iteration = 0; iteration < (request.MaxToolIterations > 0 ? request.MaxToolIterations : ValdeMexToolDefaults.MaxToolIterations); iteration++)
            {
                // Each round sends the whole accumulated message list, including earlier tool
                // calls and their results.
                var toolCompletionResult = await chatClient.CompleteChatAsync(messages, options, cancellationToken).ConfigureAwait(false);
                var completion = toolCompletionResult.Value;
                // The first round with no tool calls ends the loop, and that completion's first
                // content part becomes the answer. Usage is read null-conditionally here, and
                // FinishReason is filled in only on this path.
                if (completion.ToolCalls.Count == 0)
                    return Structured(new GenericResponse { Success = true, Content = completion.Content[0].Text, Model = completion.Model, PromptTokens = completion.Usage?.InputTokenCount, CompletionTokens = completion.Usage?.OutputTokenCount, TotalTokens = completion.Usage?.TotalTokenCount, FinishReason = completion.FinishReason.ToString(), Provider = LLMProvider.OpenAI }, request);
                // The assistant message carrying the tool calls must come before the tool messages
                // that answer them, because each tool message refers to a call id in it.
                messages.Add(new OpenAI.Chat.AssistantChatMessage(completion.ToolCalls));
                var llamadas = adapter.ExtractToolCalls(completion);
                // All calls of one round run through a single ExecuteBatchAsync call.
                var contexto = new ToolCallContext { Services = _serviceProvider, CancellationToken = cancellationToken, Metadata = request.ToolMetadata ?? new Dictionary<string, string>() };
                var resultados = (await executor.ExecuteBatchAsync(llamadas, contexto, request.ToolPolicyOverride).ConfigureAwait(false)).ToList();
                // Results are matched to calls by id with ordinal comparison, so the order
                // ExecuteBatchAsync returns them in does not matter. Each one becomes JSON of the
                // form {success, data} or {success, error}.
                foreach (var llamada in completion.ToolCalls) { var resultado = resultados.First(item => string.Equals(item.CallId, llamada.Id, StringComparison.Ordinal)); messages.Add(new OpenAI.Chat.ToolChatMessage(llamada.Id, resultado.Success ? new JObject { ["success"] = true, ["data"] = resultado.Result }.ToString(Newtonsoft.Json.Formatting.None) : new JObject { ["success"] = false, ["error"] = resultado.Error }.ToString(Newtonsoft.Json.Formatting.None))); }
            }
            // This is reached only after every allowed round requested tools. It returns a failure
            // rather than throwing, with no Content or token counts.
            return new GenericResponse { Success = false, ErrorMessage = "La respuesta de herramientas excedió el límite de iteraciones.", Provider = LLMProvider.OpenAI };
        }

        // This is the plain path: exactly one completion, and the response has no FinishReason.
        var completionResult = await chatClient.CompleteChatAsync(messages, options, cancellationToken).ConfigureAwait(false);
        var completionValue = completionResult.Value;
        return Structured(new GenericResponse
        {
            Success = true,
            Content = completionValue.Content[0].Text,
            Model = completionValue.Model,
            
            PromptTokens = completionValue.Usage.InputTokenCount,
            CompletionTokens = completionValue.Usage.OutputTokenCount,
            TotalTokens = completionValue.Usage.TotalTokenCount,
            Provider = LLMProvider.OpenAI
        }, request);
    }

    /// <summary>
    /// Both successful chat paths pass through here. When structured output was requested,
    /// JsonSchemaHelper.WithStructuredData receives the response and the request's schema. The
    /// image methods do not pass through here.
    /// </summary>
    private static GenericResponse Structured(GenericResponse response, GenericRequest request) =>
        request.UseStructuredOutput ? JsonSchemaHelper.WithStructuredData(response, request.JsonSchema) : response;

    /// <summary>
    /// Streams text fragments in arrival order, and the caller is expected to concatenate them. No
    /// tools or response format are applied, and exceptions propagate to the enumerating caller.
    /// </summary>
    public async IAsyncEnumerable<string> ChatCompletionStreamAsync(GenericRequest request, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var client = CreateClient();
        var chatClient = client.GetChatClient(request.Model);

        var messages = new List<OpenAI.Chat.ChatMessage>();
        
        if (!string.IsNullOrWhiteSpace(request.SystemPrompt))
        {
            messages.Add(new OpenAI.Chat.SystemChatMessage(request.SystemPrompt));
        }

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
        if (!request.Model.IsReasoningModel())
        {
            options.Temperature = (float?)request.Temperature;
            options.MaxOutputTokenCount = request.MaxTokens;
        }

        // The token also flows from WithCancellation on the caller side, because of the
        // EnumeratorCancellation attribute on the parameter.
        await foreach (var update in chatClient.CompleteChatStreamingAsync(messages, options, cancellationToken))
        {
            foreach (var content in update.ContentUpdate)
            {
                yield return content.Text;
            }
        }
    }

    /// <summary>
    /// The size and format are fixed at 1024x1024 with a URL result, whatever the request contains.
    /// A null prompt is sent as an empty string.
    /// </summary>
    public async Task<GenericResponse> GenerateImageAsync(GenericRequest request, CancellationToken cancellationToken)
    {
        try
        {
            var client = CreateClient();
            var imageClient = client.GetImageClient(request.Model);

            var options = new OpenAI.Images.ImageGenerationOptions
            {
                Size = OpenAI.Images.GeneratedImageSize.W1024xH1024,
                ResponseFormat = OpenAI.Images.GeneratedImageFormat.Uri
            };

            var result = await imageClient.GenerateImageAsync(request.Prompt ?? string.Empty, options, cancellationToken).ConfigureAwait(false);

            return new GenericResponse
            {
                Success = true,
                ImageUrl = result.Value.ImageUri?.ToString(),
                Model = request.Model,
                Provider = LLMProvider.OpenAI
            };
        }
        catch (Exception ex)
        {
            // Every exception, cancellation included, becomes a Success=false response. The log
            // gets SafeLog.Redact(ex), while ErrorMessage carries ex.Message.
            _logger.LogError("[OpenAIHandler] Error en GenerateImageAsync: {Error}", ValdeMex.Helpers.SafeLog.Redact(ex));
            return new GenericResponse
            {
                Success = false,
                ErrorMessage = ex.Message,
                Provider = LLMProvider.OpenAI
            };
        }
    }

    public async Task<GenericResponse> AnalyzeImageAsync(GenericRequest request, CancellationToken cancellationToken)
    {
        try
        {
            var client = CreateClient();
            var chatClient = client.GetChatClient(request.Model);

            // The text part comes first. The default prompt is used only when Prompt is null, not
            // when it is empty.
            var contentParts = new List<OpenAI.Chat.ChatMessageContentPart>
            {
                OpenAI.Chat.ChatMessageContentPart.CreateTextPart(request.Prompt ?? "Analiza esta imagen")
            };

            // URL images are added before byte images, and all of them go into a single user
            // message.
            foreach (var imageUrl in request.ImageUrls)
            {
                contentParts.Add(OpenAI.Chat.ChatMessageContentPart.CreateImagePart(new Uri(imageUrl)));
            }

            foreach (var imageData in request.ImagesData)
            {
                // Every byte array is labelled image/png, whatever its actual encoding.
                contentParts.Add(OpenAI.Chat.ChatMessageContentPart.CreateImagePart(BinaryData.FromBytes(imageData), "image/png"));
            }

            var messages = new List<OpenAI.Chat.ChatMessage> { new OpenAI.Chat.UserChatMessage(contentParts) };
            if (!string.IsNullOrWhiteSpace(request.SystemPrompt))
            {
                // Inserting at index 0 puts the system prompt ahead of the single user message.
                messages.Insert(0, new OpenAI.Chat.SystemChatMessage(request.SystemPrompt));
            }

            // Only temperature and the token limit are set here: no tools and no response format.
            var options = new OpenAI.Chat.ChatCompletionOptions();
            if (!request.Model.IsReasoningModel())
            {
                options.Temperature = (float?)request.Temperature;
                options.MaxOutputTokenCount = request.MaxTokens;
            }

            var result = await chatClient.CompleteChatAsync(messages, options, cancellationToken).ConfigureAwait(false);

            return new GenericResponse
            {
                Success = true,
                Content = result.Value.Content[0].Text,
                Model = result.Value.Model,
                PromptTokens = result.Value.Usage.InputTokenCount,
                CompletionTokens = result.Value.Usage.OutputTokenCount,
                TotalTokens = result.Value.Usage.TotalTokenCount,
                Provider = LLMProvider.OpenAI
            };
        }
        catch (Exception ex)
        {
            _logger.LogError("[OpenAIHandler] Error en AnalyzeImageAsync: {Error}", ValdeMex.Helpers.SafeLog.Redact(ex));
            return new GenericResponse
            {
                Success = false,
                ErrorMessage = ex.Message,
                Provider = LLMProvider.OpenAI
            };
        }
    }

    /// <summary>
    /// The work is synchronous and is returned through Task.FromResult. A null model is counted
    /// with the gpt-4o encoding.
    /// </summary>
    public Task<int> CountTokensAsync(string text, string? model = null, CancellationToken ct = default)
    {
        try
        {
            // Any exception, from looking up the model's encoding or from encoding the text, sends
            // the count to the fallback below.
            var encoding = SharpToken.GptEncoding.GetEncodingForModel(model ?? "gpt-4o");
            var tokens = encoding.Encode(text);
            return Task.FromResult(tokens.Count);
        }
        catch
        {
            // Fallback: usar cl100k_base (encoder por defecto de GPT-4/Claude)
            var encoding = SharpToken.GptEncoding.GetEncoding("cl100k_base");
            var tokens = encoding.Encode(text);
            return Task.FromResult(tokens.Count);
        }
    }
}
