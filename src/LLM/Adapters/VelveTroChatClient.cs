using Microsoft.Extensions.AI;
using ValdeMex.LLM.Interfaces;
using System.Runtime.CompilerServices;

namespace ValdeMex.LLM.Adapters;

/// <summary>
/// Adaptador que expone un <see cref="ILLMService"/> de ValdeMex como un
/// <see cref="Microsoft.Extensions.AI.IChatClient"/>: interfaz estándar de MEAI (la capa que también
/// usa <c>Microsoft.Agents.AI</c>).
///
/// Traduce <see cref="ChatMessage"/> ↔ <see cref="GenericRequest"/>/<see cref="GenericResponse"/>,
/// y el streaming de fragmentos → <see cref="ChatResponseUpdate"/>.
///
/// Los tools de MEAI NO se traducen (lanza si se pasan), porque ejecutarlos requiere un bucle del que
/// este cliente no es responsable — para las tools del chat/pipelines de la aplicación se usa el sistema nativo
/// de tools de GenericRequest + ToolCallHandler (catálogo IToolRegistry + bucle del runner).
/// </summary>
public sealed class VelveTroChatClient : IChatClient
{
    private readonly ILLMService _llmService;
    private readonly LLMProvider _provider;
    private readonly string _defaultModel;
    private readonly ChatClientMetadata _metadata;

    public VelveTroChatClient(ILLMService llmService, LLMProvider provider, string defaultModel)
    {
        _llmService = llmService ?? throw new ArgumentNullException(nameof(llmService));
        _provider = provider;
        if (string.IsNullOrWhiteSpace(defaultModel))
            throw new ArgumentException("Se requiere un modelo por defecto.", nameof(defaultModel));
        _defaultModel = defaultModel;
        _metadata = new ChatClientMetadata(
            providerName: $"valdemex.{provider.ToString().ToLowerInvariant()}",
            defaultModelId: defaultModel);
    }

    public async Task<ChatResponse> GetResponseAsync(
        IEnumerable<ChatMessage> messages,
        ChatOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        var request = BuildRequest(messages, options);
        var response = await _llmService.ChatCompletionAsync(request, cancellationToken).ConfigureAwait(false);
        // A failed call throws instead of returning an empty assistant message, so an error is
        // never mistaken for a blank answer.
        if (!response.Success)
            throw new InvalidOperationException($"La petición a {_provider} falló: {response.ErrorMessage ?? "error desconocido"}");

        var result = new ChatResponse(new ChatMessage(ChatRole.Assistant, response.Content ?? string.Empty))
        {
            ModelId = response.Model ?? request.Model,
            FinishReason = MapFinishReason(response.FinishReason),
            Usage = new UsageDetails
            {
                InputTokenCount = response.PromptTokens,   // int? → long? (conversión implícita)
                OutputTokenCount = response.CompletionTokens,
                TotalTokenCount = response.TotalTokens,
            },
        };
        return result;
    }

    public async IAsyncEnumerable<ChatResponseUpdate> GetStreamingResponseAsync(
        IEnumerable<ChatMessage> messages,
        ChatOptions? options = null,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // Because this is an async iterator, BuildRequest runs only on the first MoveNextAsync.
        // Unsupported tools therefore throw when enumeration starts, not when this method is
        // called.
        var request = BuildRequest(messages, options);
        await foreach (var chunk in _llmService.ChatCompletionStreamAsync(request, cancellationToken).ConfigureAwait(false))
        {
            // Each fragment becomes its own update. Streamed updates carry no usage or finish
            // reason, and ModelId is the requested model rather than one reported by the service.
            yield return new ChatResponseUpdate(ChatRole.Assistant, chunk) { ModelId = request.Model };
        }
    }

    public object? GetService(Type serviceType, object? serviceKey = null)
    {
        ArgumentNullException.ThrowIfNull(serviceType);
        // Keyed lookups are never served. Only unkeyed requests can return the metadata, the
        // wrapped service or this client.
        if (serviceKey is not null) return null;

        if (serviceType == typeof(ChatClientMetadata)) return _metadata;
        if (serviceType.IsInstanceOfType(_llmService)) return _llmService;
        return serviceType.IsInstanceOfType(this) ? this : null;
    }

    public void Dispose()
    {
        // No poseemos el ILLMService (lo gestiona el host/DI); no hay nada que liberar aquí.
    }

    private GenericRequest BuildRequest(IEnumerable<ChatMessage> messages, ChatOptions? options)
    {
        // Tools de MEAI no soportados (ver XML del tipo): fallo explícito mejor que ignorarlos en silencio.
        if (options?.Tools is { Count: > 0 })
            throw new NotSupportedException(
                "VelveTroChatClient no traduce ChatOptions.Tools. Usa el sistema nativo de tools de ValdeMex " +
                "(GenericRequest.ToolsEnabled + IToolRegistry) o llama a ILLMService directamente.");

        var request = new GenericRequest
        {
            Provider = _provider,
            Model = options?.ModelId ?? _defaultModel,
            Temperature = options?.Temperature,   // float? → double? (conversión implícita)
            MaxTokens = options?.MaxOutputTokens,
            SystemPrompt = string.IsNullOrWhiteSpace(options?.Instructions) ? null : options!.Instructions,
            Messages = [],
            RequestType = RequestType.ChatCompletion,
        };

        foreach (var msg in messages)
        {
            if (msg.Role == ChatRole.System)
            {
                // System messages are folded into the single system prompt after Instructions,
                // separated by a blank line. For example, Instructions "A" plus system messages
                // "B" and "C" give "A\n\nB\n\nC".
                request.SystemPrompt = string.IsNullOrEmpty(request.SystemPrompt)
                    ? msg.Text
                    : request.SystemPrompt + "\n\n" + msg.Text;
            }
            else
            {
                // Every role other than assistant, including tool, is sent as user, and only the
                // text of each message is carried over.
                request.Messages.Add(new Message
                {
                    Role = msg.Role == ChatRole.Assistant ? "assistant" : "user",
                    Content = msg.Text,
                });
            }
        }

        // Structured output: GenericRequest pide un JSON Schema como string serializado.
        if (options?.ResponseFormat is ChatResponseFormatJson jsonFormat)
        {
            request.UseStructuredOutput = true;
            // A JSON format without a schema still turns structured output on, with JsonSchema
            // left null.
            request.JsonSchema = jsonFormat.Schema?.ToString();
        }

        return request;
    }

    /// <summary>
    /// Matching ignores case, so "STOP" and "stop" both map to Stop.
    /// </summary>
    private static ChatFinishReason? MapFinishReason(string? finishReason) => finishReason?.ToLowerInvariant() switch
    {
        "stop" => ChatFinishReason.Stop,
        "length" => ChatFinishReason.Length,
        "tool_calls" => ChatFinishReason.ToolCalls,
        "content_filter" => ChatFinishReason.ContentFilter,
        _ => null, // null o razones sin equivalente en MEAI (p.ej. "max_tokens" legacy) → sin mapear
    };
}

/// <summary>
/// Extensiones para exponer proveedores LLM de ValdeMex como <see cref="IChatClient"/> de MEAI.
/// </summary>
public static class LLMServiceChatClientExtensions
{
    /// <summary>
    /// Envuelve un <see cref="ILLMService"/> (ej. el servicio del proveedor DeepSeek/Anthropic… que
    /// resuelves por DI/Bridge) como un <see cref="Microsoft.Extensions.AI.IChatClient"/> de MEAI,
    /// versión estándar de Microsoft para clientes LLM. No toma ownership del servicio.
    /// </summary>
    public static IChatClient AsChatClient(this ILLMService llmService, LLMProvider provider, string defaultModel)
        => new VelveTroChatClient(llmService, provider, defaultModel);
}
