// Stand-in for the Spark embedding client library, which isn't served. It has only the members that
// SparkRagEmbeddingService calls, and hands each call on to the OpenAI package's embeddings API on the
// Spark endpoint (an OpenAI-compatible server), sending the Silbo attribution of the options as headers.
using System.ClientModel;
using System.ClientModel.Primitives;
using OpenAI;
using OpenAI.Embeddings;
using Zenvaren.SparkClient.Embedding.Interfaces;
using Zenvaren.SparkClient.Embedding.Models;

namespace Zenvaren.SparkClient.Embedding.Models
{
    /// <summary>Per-call attribution: who the embedding is for, its lane and its operation.</summary>
    public sealed class SparkEmbeddingOptions
    {
        public string? SilboEntityId { get; set; }
        public string? SilboServiceClass { get; set; }
        public string? SilboOperation { get; set; }
    }

    public static class SparkEmbeddingLimits
    {
        /// <summary>Unicode code points over all the texts (a surrogate pair counts once).</summary>
        public static int CountCodePoints(IEnumerable<string> texts) =>
            texts.Sum(t => t.EnumerateRunes().Count());
    }
}

namespace Zenvaren.SparkClient.Embedding.Interfaces
{
    public interface ISparkEmbeddingService
    {
        Task<float[]> EmbedAsync(string text, SparkEmbeddingOptions? options = null, CancellationToken ct = default);

        Task<IReadOnlyList<float[]>> EmbedBatchAsync(IReadOnlyList<string> texts, SparkEmbeddingOptions? options = null, CancellationToken ct = default);
    }
}

namespace Zenvaren.SparkClient.Embedding
{
    /// <summary>Embeddings from the Spark endpoint through the OpenAI embeddings API.</summary>
    public sealed class SparkEmbeddingService : ISparkEmbeddingService
    {
        private readonly Uri _endpoint;
        private readonly string _apiKey;
        private readonly string _model;

        public SparkEmbeddingService(Uri endpoint, string apiKey, string model)
        {
            _endpoint = endpoint ?? throw new ArgumentNullException(nameof(endpoint));
            _apiKey = string.IsNullOrWhiteSpace(apiKey) ? "EMPTY" : apiKey;
            _model = model ?? throw new ArgumentNullException(nameof(model));
        }

        public async Task<float[]> EmbedAsync(string text, SparkEmbeddingOptions? options = null, CancellationToken ct = default)
        {
            var result = await Client(options).GenerateEmbeddingAsync(text, cancellationToken: ct).ConfigureAwait(false);
            return result.Value.ToFloats().ToArray();
        }

        public async Task<IReadOnlyList<float[]>> EmbedBatchAsync(IReadOnlyList<string> texts, SparkEmbeddingOptions? options = null, CancellationToken ct = default)
        {
            var result = await Client(options).GenerateEmbeddingsAsync(texts, cancellationToken: ct).ConfigureAwait(false);
            return result.Value.OrderBy(e => e.Index).Select(e => e.ToFloats().ToArray()).ToArray();
        }

        private EmbeddingClient Client(SparkEmbeddingOptions? options)
        {
            var clientOptions = new OpenAIClientOptions { Endpoint = _endpoint };
            if (options != null) clientOptions.AddPolicy(new SilboHeaders(options), PipelinePosition.PerCall);
            return new OpenAIClient(new ApiKeyCredential(_apiKey), clientOptions).GetEmbeddingClient(_model);
        }

        private sealed class SilboHeaders(SparkEmbeddingOptions options) : PipelinePolicy
        {
            private void Stamp(PipelineMessage message)
            {
                if (options.SilboOperation != null) message.Request.Headers.Set("X-Silbo-Operation", options.SilboOperation);
                if (options.SilboServiceClass != null) message.Request.Headers.Set("X-Silbo-Service-Class", options.SilboServiceClass);
                if (options.SilboEntityId != null) message.Request.Headers.Set("X-Silbo-Entity-Id", options.SilboEntityId);
            }

            public override void Process(PipelineMessage message, IReadOnlyList<PipelinePolicy> pipeline, int currentIndex)
            {
                Stamp(message);
                ProcessNext(message, pipeline, currentIndex);
            }

            public override ValueTask ProcessAsync(PipelineMessage message, IReadOnlyList<PipelinePolicy> pipeline, int currentIndex)
            {
                Stamp(message);
                return ProcessNextAsync(message, pipeline, currentIndex);
            }
        }
    }
}
