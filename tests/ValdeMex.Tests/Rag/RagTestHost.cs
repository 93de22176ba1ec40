using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using ValdeMex.Tests.Llm;
using ValdeMex.Tools.Interfaces;
using ValdeMex.Rag;
using ValdeMex.Rag.Interfaces;
using ValdeMex.Rag.Models;
using Zenvaren.SparkClient.Embedding;
using Zenvaren.SparkClient.Embedding.Interfaces;

namespace ValdeMex.Tests.Rag;

/// <summary>
/// A host as an application joins the RAG pieces: LlmTestServices (settings, tools, NeuralNetGess),
/// a PostgreSQL data source, the Spark embedding client and AddValdeMexRag.
/// </summary>
internal static class RagTestHost
{
    public static ServiceProvider Build(RagEmbeddingProvider provider = RagEmbeddingProvider.OpenAI, Action<IToolRegistry>? tools = null) =>
        LlmTestServices.Build(tools, services: services =>
        {
            var config = TestHost.Config();
            services.AddSingleton(_ => NpgsqlDataSource.Create(TestHost.PgConnectionString));
            services.AddSingleton<ISparkEmbeddingService>(new SparkEmbeddingService(new Uri(config.SparkEndpoint), config.SparkApiKey, "spark-embedding"));
            services.AddValdeMexRag(o => o.EmbeddingProvider = provider);
        });

    /// <summary>The request bodies the stand-in received on a path that contain all the given texts.</summary>
    public static List<string> Sent(string path, params string[] texts)
    {
        lock (TestHost.StandIn.Received)
            return TestHost.StandIn.Received
                .Where(r => r.Path.Contains(path) && texts.All(t => r.Body?.ToJsonString().Contains(t) == true))
                .Select(r => r.Body!.ToJsonString()).ToList();
    }

    /// <summary>A fresh collection and tenant, so tests never see each other's rows.</summary>
    public static async Task<(Guid CollectionId, int ClientId, string Identidad)> NewScopeAsync(IServiceProvider sp)
    {
        var id = await sp.GetRequiredService<IRagStore>().CreateCollectionAsync(
            new RagCollectionDefinition { Name = "test-" + Guid.NewGuid(), Dimensions = 1536 });
        return (id, Random.Shared.Next(1, int.MaxValue), Random.Shared.Next(1, int.MaxValue).ToString());
    }
}
