/*
 * Wires the RAG subsystem into a dependency injection container from one options object, which the
 * optional callback fills once before any registration happens. The embedding service is a
 * singleton built on first request by a factory that picks an implementation from the chosen
 * provider. The store, retriever, orchestrator, agents and ingestion service are scoped. Chunking
 * and ingestion are registered only when their flags allow it, and ingestion also needs chunking.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using ValdeMex.Rag.Agents;
using ValdeMex.Rag.Chunking;
using ValdeMex.Rag.Embeddings;
using ValdeMex.Rag.Graph;
using ValdeMex.Rag.Interfaces;
using ValdeMex.Rag.Orchestration;
using ValdeMex.Rag.Postgres;
using ValdeMex.Rag.Querying;
using ValdeMex.Rag.Services;

namespace ValdeMex.Rag;

/// <summary>
/// Extensiones para registrar servicios RAG con inyección de dependencias.
/// </summary>
public static class RagServiceCollectionExtensions
{
    /// <summary>
    /// Registra servicios RAG en el contenedor de DI.
    /// </summary>
    public static IServiceCollection AddValdeMexRag(
        this IServiceCollection services,
        Action<RagOptions>? configure = null)
    {
        // Defaults from RagOptions apply when configure is null. The Register flags are read here
        // at registration time, not later when services are resolved.
        var options = new RagOptions();
        configure?.Invoke(options);

        // 1. Registrar proveedor de embeddings
        services.AddSingleton<IEmbeddingService>(sp =>
        {
            // This resolves only when IEmbeddingService is first requested, so LLMConfiguration
            // must be registered by then even though nothing checks it here.
            var config = sp.GetRequiredService<IOptions<LLMConfiguration>>();

            // A provider value that matches none of the three named cases falls back to OpenAI.
            // For Google, the default model name is swapped: "text-embedding-3-large" becomes
            // "gemini-embedding-001", while any other name passes through. The Spark branch
            // requires ISparkEmbeddingService, but the attribution provider and logger come from
            // GetService and may be null.
            return options.EmbeddingProvider switch
            {
                RagEmbeddingProvider.Google =>
                    new GeminiEmbeddingService(config,
                        options.EmbeddingModel == "text-embedding-3-large"
                            ? "gemini-embedding-001"
                            : options.EmbeddingModel),

                RagEmbeddingProvider.AzureFoundry =>
                    new AzureFoundryEmbeddingService(config, options.EmbeddingModel),

                RagEmbeddingProvider.Spark =>
                    new SparkRagEmbeddingService(
                        sp.GetRequiredService<Zenvaren.SparkClient.Embedding.Interfaces.ISparkEmbeddingService>(),
                        sp.GetService<IEmbeddingAttributionProvider>(),
                        sp.GetService<Microsoft.Extensions.Logging.ILogger<SparkRagEmbeddingService>>()),

                _ =>
                    new OpenAIEmbeddingService(config, options.EmbeddingModel)
            };
        });

        // 2. Registrar PostgresRagStore
        if (options.RegisterPostgresRagStore)
        {
            services.AddScoped<IRagStore, PostgresRagStore>();
        }

        // 3. Registrar Retriever y Orchestrator
        services.AddScoped<IRagRetriever, global::ValdeMex.DefaultRagRetriever>();
        services.AddScoped<IRagOrchestrator, DefaultRagOrchestrator>();

        // 4. Registrar servicios de chunking
        if (options.RegisterChunkingServices)
        {
            // Only the tokenizer model is forwarded from RagOptions. Every other chunking setting
            // is left to AddValdeMexChunking.
            services.AddValdeMexChunking(chunkingOptions =>
            {
                chunkingOptions.TokenizerModel = options.TokenizerModel;
            });
        }

        // 5. Registrar agentes RAG
        services.AddScoped<ISelfQueryingAgent, SelfQueryingAgent>();
        services.AddScoped<IGraphExtractionAgent, GraphExtractionAgent>();
        services.AddScoped<ICragEvaluatorAgent, CragEvaluatorAgent>();
        services.AddScoped<IRagRouterAgent, SemanticRouterAgent>();

        // 6. Registrar servicio de ingesta
        if (options.RegisterIngestionService && options.RegisterChunkingServices)
        {
            // Ingestion is skipped whenever RegisterChunkingServices is false, even if
            // RegisterIngestionService is true.
            services.AddScoped<IRagIngestionService, RagIngestionService>();
        }

        // The same collection is returned so registrations can be chained.
        return services;
    }
}
