using Microsoft.Extensions.Options;
using ValdeMex.LLM;
using ValdeMex.Rag.Interfaces;
using OpenAI;
using OpenAI.Embeddings;

namespace ValdeMex.Rag.Embeddings;

/// <summary>
/// OpenAI embedding service using text-embedding-3-large.
/// Provides Ada-compatible embeddings via OpenAI's direct API.
/// </summary>
public sealed class OpenAIEmbeddingService : IEmbeddingService
{
    private readonly EmbeddingClient _client;
    private readonly string _model;
    /// <summary>
    /// This is a character cap, not a token count; longer text must be chunked by the caller.
    /// </summary>
    private const int MaxCharacters = 32000;

    /// <summary>
    /// Initializes a new instance of the <see cref="OpenAIEmbeddingService"/> class.
    /// </summary>
    /// <param name="configuration">LLM configuration with OpenAI API settings.</param>
    /// <param name="embeddingModel">The embedding model to use (default: "text-embedding-3-large" for Ada compatibility).</param>
    public OpenAIEmbeddingService(IOptions<LLMConfiguration> configuration, string embeddingModel = "text-embedding-3-large")
    {
        var config = configuration?.Value ?? throw new ArgumentNullException(nameof(configuration));
        // A missing key fails at construction rather than on the first embedding call.
        if (string.IsNullOrWhiteSpace(config.OpenAIApiKey))
        {
            throw new ArgumentException("OpenAI API key is not configured. Set LLMConfiguration.OpenAIApiKey.");
        }

        this._model = embeddingModel;
        // OpenAIEndpoint en blanco mantiene el host por defecto del SDK.
        var openAiClient = string.IsNullOrWhiteSpace(config.OpenAIEndpoint)
            ? new OpenAIClient(config.OpenAIApiKey)
            : new OpenAIClient(new System.ClientModel.ApiKeyCredential(config.OpenAIApiKey), new OpenAIClientOptions { Endpoint = new Uri(config.OpenAIEndpoint) });
        // The client is bound to this one model; changing models means building a new service.
        this._client = openAiClient.GetEmbeddingClient(this._model);
    }

    /// <summary>
    /// Initializes a new instance with direct API key (for testing/custom clients).
    /// </summary>
    /// <param name="apiKey">OpenAI API key.</param>
    /// <param name="embeddingModel">The embedding model to use.</param>
    public OpenAIEmbeddingService(string apiKey, string embeddingModel = "text-embedding-3-large")
    {
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            throw new ArgumentException("API key cannot be null or empty.", nameof(apiKey));
        }

        this._model = embeddingModel;
        var openAiClient = new OpenAIClient(apiKey);
        this._client = openAiClient.GetEmbeddingClient(this._model);
    }

    /// <summary>
    /// Generates a dense embedding for a single text via OpenAI.
    /// </summary>
    /// <param name="text">The text to embed.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>The embedding vector as a float array.</returns>
    /// <exception cref="ArgumentException">Thrown when text is null, empty, or exceeds maximum length.</exception>
    /// <exception cref="InvalidOperationException">Thrown when OpenAI API call fails.</exception>
    public async Task<float[]> EmbedAsync(string text, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            throw new ArgumentException("Text cannot be null or empty.", nameof(text));
        }

        // The check counts UTF-16 chars, so text with many surrogate pairs hits the cap earlier in
        // code points.
        if (text.Length > MaxCharacters)
        {
            throw new ArgumentException(
                $"Text exceeds maximum length of {MaxCharacters} characters. " +
                $"Current length: {text.Length}. Please chunk the text before embedding.",
                nameof(text));
        }

        // Direct OpenAI API call
        var response = await _client.GenerateEmbeddingAsync(text, cancellationToken: ct);
        
        // The vector is returned as the API sends it, with no normalization applied here.
        return response.Value.ToFloats().ToArray();
    }

    /// <summary>
    /// Generates embeddings for multiple texts in a single batch request.
    /// </summary>
    /// <param name="texts">The texts to embed.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>Collection of embedding vectors in the same order as input texts.</returns>
    /// <exception cref="ArgumentException">Thrown when texts are invalid or exceed length limits.</exception>
    public async Task<IReadOnlyList<float[]>> EmbedBatchAsync(IEnumerable<string> texts, CancellationToken ct = default)
    {
        // A null sequence throws ArgumentNullException from ToList before any validation.
        var textList = texts.ToList();
        if (textList.Count == 0)
        {
            return Array.Empty<float[]>();
        }

        // Validate all texts before making API call
        foreach (var text in textList)
        {
            // One blank or oversized entry rejects the whole batch, so no request is ever made for
            // part of it.
            if (string.IsNullOrWhiteSpace(text))
            {
                throw new ArgumentException("All texts must be non-empty.", nameof(texts));
            }

            if (text.Length > MaxCharacters)
            {
                throw new ArgumentException(
                    $"Text exceeds maximum length of {MaxCharacters} characters.",
                    nameof(texts));
            }
        }

        // Batch API call - more efficient than individual calls
        var response = await _client.GenerateEmbeddingsAsync(textList, cancellationToken: ct);
        
        // Sorting by Index ties each vector back to its input position, whatever order the
        // response uses.
        return response.Value
            .OrderBy(e => e.Index)
            .Select(e => e.ToFloats().ToArray())
            .ToArray();
    }
}
