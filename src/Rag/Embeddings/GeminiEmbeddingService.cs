using Google.GenAI;
using Google.GenAI.Types;
using Microsoft.Extensions.Options;
using ValdeMex.LLM;
using ValdeMex.Rag.Interfaces;

namespace ValdeMex.Rag.Embeddings;

/// <summary>
/// Google Gemini embedding service using gemini-embedding-001.
/// Provides free-tier compatible embeddings via Google AI Studio or Vertex AI.
/// </summary>
public sealed class GeminiEmbeddingService : IEmbeddingService
{
    private readonly Client _client;
    private readonly string _model;
    private readonly int _outputDimensionality;

    /// <summary>
    /// Default output dimensionality (768/1536/3072 only).
    /// </summary>
    public const int DefaultEmbeddingDimensions = 768;

    /// <summary>
    /// Default model name.
    /// </summary>
    public const string DefaultModel = "gemini-embedding-001";
    private const int MaxTokens = 2048;
    /// <summary>
    /// Checked in characters, not tokens. The cap is a quarter of the 32000 used by the OpenAI and
    /// Foundry services.
    /// </summary>
    private const int MaxCharacters = 8192;
    /// <summary>
    /// The batch cap and concurrency limit apply only to EmbedBatchAsync. Each text there still
    /// becomes its own EmbedAsync call.
    /// </summary>
    private const int MaxBatchSize = 100;
    private const int MaxConcurrency = 10;

    /// <summary>
    /// Initializes a new instance of the <see cref="GeminiEmbeddingService"/> class.
    /// </summary>
    /// <param name="configuration">LLM configuration with Google Cloud settings.</param>
    /// <param name="embeddingModel">The embedding model to use (default: "gemini-embedding-001").</param>
    /// <param name="outputDimensionality">Output embedding dimensions (default: 768; must be 768/1536/3072).</param>
    public GeminiEmbeddingService(IOptions<LLMConfiguration> configuration, string embeddingModel = DefaultModel, int outputDimensionality = DefaultEmbeddingDimensions)
    {
        var config = configuration?.Value ?? throw new ArgumentNullException(nameof(configuration));
        
        // Validated before any client is built, so a bad dimension fails fast, whatever the
        // credentials.
        ValidateOutputDimensionality(outputDimensionality);

        // GoogleGeminiEndpoint en blanco mantiene el host por defecto del cliente.
        var httpOptions = string.IsNullOrWhiteSpace(config.GoogleGeminiEndpoint)
            ? null
            : new HttpOptions { BaseUrl = config.GoogleGeminiEndpoint };

        // Vertex AI wins when GoogleCloudProject is set, even if GoogleGeminiApiKey is also
        // configured.
        if (!string.IsNullOrWhiteSpace(config.GoogleCloudProject))
        {
            this._client = new Client(
                vertexAI: true,
                project: config.GoogleCloudProject,
                location: config.GoogleCloudLocation,
                httpOptions: httpOptions);
        }
        else if (!string.IsNullOrWhiteSpace(config.GoogleGeminiApiKey))
        {
            this._client = new Client(apiKey: config.GoogleGeminiApiKey, httpOptions: httpOptions);
        }
        else
        {
            throw new ArgumentException(
                "Google Gemini no configurado. Defina GoogleCloudProject (Vertex AI) o GoogleGeminiApiKey (AI Studio).");
        }

        this._model = embeddingModel;
        this._outputDimensionality = outputDimensionality;
    }

    /// <summary>
    /// Initializes a new instance with direct API key (for testing/custom clients).
    /// </summary>
    /// <param name="apiKey">Google AI Studio API key.</param>
    /// <param name="embeddingModel">The embedding model to use.</param>
    /// <param name="outputDimensionality">Output embedding dimensions (default: 768; must be 768/1536/3072).</param>
    public GeminiEmbeddingService(string apiKey, string embeddingModel = DefaultModel, int outputDimensionality = DefaultEmbeddingDimensions)
    {
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            throw new ArgumentException("API key cannot be null or empty.", nameof(apiKey));
        }

        ValidateOutputDimensionality(outputDimensionality);

        this._client = new Client(apiKey: apiKey);
        this._model = embeddingModel;
        this._outputDimensionality = outputDimensionality;
    }

    /// <summary>
    /// Initializes a new instance with a pre-configured client.
    /// </summary>
    /// <param name="client">Pre-configured Google GenAI client.</param>
    /// <param name="embeddingModel">The embedding model to use.</param>
    /// <param name="outputDimensionality">Output embedding dimensions (default: 768; must be 768/1536/3072).</param>
    public GeminiEmbeddingService(Client client, string embeddingModel = DefaultModel, int outputDimensionality = DefaultEmbeddingDimensions)
    {
        this._client = client ?? throw new ArgumentNullException(nameof(client));
        ValidateOutputDimensionality(outputDimensionality);
        this._model = embeddingModel;
        this._outputDimensionality = outputDimensionality;
    }

    /// <summary>
    /// Generates a dense embedding for a single text via Google Gemini.
    /// </summary>
    /// <param name="text">The text to embed.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>The embedding vector as a normalized float array.</returns>
    /// <exception cref="ArgumentException">Thrown when text is null, empty, or exceeds maximum length.</exception>
    /// <exception cref="HttpRequestException">Thrown when Gemini API call fails.</exception>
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

        try
        {
            var response = await _client.Models.EmbedContentAsync(
                _model,
                text,
                new EmbedContentConfig
                {
                    OutputDimensionality = _outputDimensionality
                });

            // An empty embeddings list throws InvalidOperationException, which the catch below
            // lets through unwrapped.
            if (response?.Embeddings == null || response.Embeddings.Count == 0)
            {
                throw new InvalidOperationException("Gemini API returned empty embeddings response.");
            }

            var embedding = response.Embeddings[0];
            if (embedding?.Values == null || embedding.Values.Count == 0)
            {
                throw new InvalidOperationException("Gemini API returned embedding with no values.");
            }

            // The service returns doubles; they are narrowed to float before normalization.
            var values = embedding.Values.Select(v => (float)v).ToArray();

            // Every Gemini vector leaves here at unit length, so dot product and cosine similarity
            // give the same ranking.
            return NormalizeVector(values);
        }
        catch (Exception ex) when (ex is not ArgumentException and not InvalidOperationException)
        {
            throw new HttpRequestException($"Gemini embedding API error: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Generates embeddings for multiple texts in batch with controlled concurrency.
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

        // The size cap is checked before per-text validation, so 101 texts fail on count even if
        // one is also blank.
        if (textList.Count > MaxBatchSize)
        {
            throw new ArgumentException(
                $"Batch size exceeds maximum of {MaxBatchSize}. Current: {textList.Count}.",
                nameof(texts));
        }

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

        // A single text skips the semaphore and task setup.
        if (textList.Count == 1)
        {
            var result = await EmbedAsync(textList[0], ct);
            return new[] { result };
        }

        // At most 10 EmbedAsync calls are in flight at once; 100 texts run in roughly ten waves.
        var semaphore = new SemaphoreSlim(MaxConcurrency);
        try
        {
            var tasks = textList.Select(async (text, index) =>
            {
                // If ct is cancelled while a task waits here, WaitAsync throws and that task never
                // takes a slot.
                await semaphore.WaitAsync(ct);
                try
                {
                    var embedding = await EmbedAsync(text, ct);
                    return (Index: index, Embedding: embedding);
                }
                finally
                {
                    semaphore.Release();
                }
            });

            // WhenAll waits for every call to finish, then rethrows the first failure; no partial
            // list is returned.
            var results = await Task.WhenAll(tasks);
            
            // The captured index keeps each vector aligned with its input text.
            return results
                .OrderBy(r => r.Index)
                .Select(r => r.Embedding)
                .ToArray();
        }
        finally
        {
            // Disposed only after WhenAll, when no task can still wait on or release the
            // semaphore.
            semaphore.Dispose();
        }
    }

    /// <summary>
    /// Only 768, 1536 and 3072 are accepted; any other value throws.
    /// </summary>
    private static void ValidateOutputDimensionality(int dimensionality)
    {
        switch (dimensionality)
        {
            case 768:
            case 1536:
            case 3072:
                break;
            default:
                throw new ArgumentException(
                    $"Output dimensionality must be 768, 1536, or 3072. Got: {dimensionality}",
                    nameof(dimensionality));
        }
    }

    /// <summary>
    /// Scales the vector to unit length (L2) for cosine similarity search.
    /// </summary>
    private static float[] NormalizeVector(float[] vector)
    {
        // Null comes back as an empty array and an empty vector comes back unchanged.
        if (vector == null || vector.Length == 0)
        {
            return vector ?? Array.Empty<float>();
        }

        // Squares are summed in double to limit rounding error over thousands of components.
        double sumSq = 0;
        foreach (var value in vector)
        {
            sumSq += value * value;
        }

        var norm = Math.Sqrt(sumSq);
        // A near-zero vector is returned unscaled, because dividing by its norm would give NaN or
        // Infinity.
        if (norm < 1e-12)
        {
            return vector;
        }

        // Example: [3, 4] has norm 5 and becomes [0.6, 0.8].
        var normalized = new float[vector.Length];
        for (var i = 0; i < vector.Length; i++)
        {
            normalized[i] = (float)(vector[i] / norm);
        }

        return normalized;
    }
}
