using Azure.AI.Extensions.OpenAI;
using Azure.AI.Projects;
using Azure.Identity;
using Microsoft.Extensions.Options;
using ValdeMex.LLM;
using ValdeMex.Rag.Interfaces;
using OpenAI;
using OpenAI.Embeddings;

namespace ValdeMex.Rag.Embeddings;

/// <summary>
/// Azure Foundry embedding service using text-embedding-3-large.
/// Provides Ada-compatible embeddings deployed via Azure AI Foundry.
/// </summary>
public sealed class AzureFoundryEmbeddingService : IEmbeddingService
{
    private readonly EmbeddingClient _client;
    /// <summary>
    /// This is a character cap, not a token count. Longer text is rejected, never truncated.
    /// </summary>
    private const int MaxCharacters = 32000;

    /// <summary>
    /// Initializes a new instance of the <see cref="AzureFoundryEmbeddingService"/> class.
    /// </summary>
    /// <param name="configuration">LLM configuration with Azure Foundry settings.</param>
    /// <param name="embeddingModel">The embedding model to use (default: "text-embedding-3-large" for Ada compatibility).</param>
    public AzureFoundryEmbeddingService(IOptions<LLMConfiguration> configuration, string embeddingModel = "text-embedding-3-large")
    {
        var config = configuration?.Value ?? throw new ArgumentNullException(nameof(configuration));
        if (string.IsNullOrWhiteSpace(config.AzureFoundryEndpoint))
        {
            throw new ArgumentException("AzureFoundryEndpoint no está configurado en LLMConfiguration.");
        }

        // A malformed endpoint string throws UriFormatException here, at construction.
        var projectEndpoint = new Uri(config.AzureFoundryEndpoint);
        // DefaultAzureCredential authenticates through the ambient identity chain, so the
        // configuration holds no key for Foundry.
        var aiClient = new AIProjectClient(projectEndpoint, new DefaultAzureCredential());
        var projectOpenAIClient = aiClient.ProjectOpenAIClient;
        this._client = projectOpenAIClient.GetEmbeddingClient(embeddingModel);
    }

    /// <summary>
    /// Generates a dense embedding for a single text.
    /// </summary>
    /// <param name="text">The text to embed.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>The embedding vector as a float array.</returns>
    /// <exception cref="ArgumentException">Thrown when text is null, empty, or exceeds maximum length.</exception>
    /// <exception cref="InvalidOperationException">Thrown when Azure Foundry API call fails.</exception>
    public async Task<float[]> EmbedAsync(string text, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            throw new ArgumentException("Text cannot be null or empty.", nameof(text));
        }

        if (text.Length > MaxCharacters)
        {
            throw new ArgumentException(
                $"Text exceeds maximum length of {MaxCharacters} characters. " +
                $"Current length: {text.Length}. Please chunk the text before embedding.",
                nameof(text));
        }

        var response = await _client.GenerateEmbeddingAsync(text, cancellationToken: ct);
        // The vector is returned as the service sends it. No normalization is applied here, unlike
        // the Gemini service.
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
        var textList = texts.ToList();
        if (textList.Count == 0)
        {
            return Array.Empty<float[]>();
        }

        // Every text is checked before any request, so one blank or oversized entry rejects the
        // whole batch and nothing is sent.
        foreach (var text in textList)
        {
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

        // The whole list goes in one request. This class sets no batch-size cap of its own.
        var response = await _client.GenerateEmbeddingsAsync(textList, cancellationToken: ct);
        
        // Sorting by Index ties each vector back to its input position, so the output order
        // follows the input whatever order the response uses.
        return response.Value
            .OrderBy(e => e.Index)
            .Select(e => e.ToFloats().ToArray())
            .ToArray();
    }
}
