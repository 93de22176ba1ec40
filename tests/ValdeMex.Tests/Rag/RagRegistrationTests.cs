/*
 * For each embedding provider, checks that AddValdeMexRag resolves the retriever, the
 * orchestrator, the ingestion service and the four agents to their concrete types. It also checks
 * that the embedding service matching that provider is wired in. The theory then embeds one text
 * and a batch, and uses RagTestHost.Sent to confirm the request reached that provider's path on
 * the test server.
 */
using Microsoft.Extensions.DependencyInjection;
using ValdeMex.Rag;
using ValdeMex.Rag.Agents;
using ValdeMex.Rag.Graph;
using ValdeMex.Rag.Interfaces;
using ValdeMex.Rag.Orchestration;
using ValdeMex.Rag.Querying;
using ValdeMex.Rag.Services;
using Xunit;

namespace ValdeMex.Tests.Rag;

public class RagRegistrationTests
{
    [Theory]
    [InlineData(RagEmbeddingProvider.OpenAI, "OpenAIEmbeddingService", "/v1/embeddings")]
    [InlineData(RagEmbeddingProvider.Google, "GeminiEmbeddingService", "gemini-embedding-001:")]
    [InlineData(RagEmbeddingProvider.AzureFoundry, "AzureFoundryEmbeddingService", "/openai/v1/embeddings")]
    [InlineData(RagEmbeddingProvider.Spark, "SparkRagEmbeddingService", "/v1/embeddings")]
    public async Task AddValdeMexRag_ResolvesThePipeline_AndEmbedsThroughTheChosenProvider(RagEmbeddingProvider provider, string service, string path)
    {
        using var sp = RagTestHost.Build(provider);
        using var scope = sp.CreateScope();
        var s = scope.ServiceProvider;
        Assert.IsType<ValdeMex.DefaultRagRetriever>(s.GetRequiredService<IRagRetriever>());
        Assert.IsType<DefaultRagOrchestrator>(s.GetRequiredService<IRagOrchestrator>());
        Assert.IsType<RagIngestionService>(s.GetRequiredService<IRagIngestionService>());
        Assert.IsType<SelfQueryingAgent>(s.GetRequiredService<ISelfQueryingAgent>());
        Assert.IsType<GraphExtractionAgent>(s.GetRequiredService<IGraphExtractionAgent>());
        Assert.IsType<CragEvaluatorAgent>(s.GetRequiredService<ICragEvaluatorAgent>());
        Assert.IsType<SemanticRouterAgent>(s.GetRequiredService<IRagRouterAgent>());

        var embeddings = s.GetRequiredService<IEmbeddingService>();
        Assert.Equal(service, embeddings.GetType().Name);
        // The marker includes the provider name, so each theory row finds only its own requests.
        var marker = "marca" + provider;
        var one = await embeddings.EmbedAsync("licencias de obra " + marker);
        var batch = await embeddings.EmbedBatchAsync(new[] { "licencias de obra " + marker, "bases de la subvencion" });
        Assert.NotEmpty(RagTestHost.Sent(path, marker));
        Assert.NotEmpty(one);
        Assert.Equal(2, batch.Count);
        // A text embeds to the same vector whether it is sent alone or in a batch, while two
        // different texts give different vectors.
        Assert.Equal(one, batch[0]);
        Assert.NotEqual(batch[0], batch[1]);
        // Whitespace-only input is rejected with ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => embeddings.EmbedAsync("  "));
    }
}
