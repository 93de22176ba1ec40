using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using ValdeMex.Rag.Chunking.Interfaces;
using ValdeMex.Rag.Chunking.Strategies;

namespace ValdeMex.Rag.Chunking;

/// <summary>
/// Extension methods for registering chunking services in DI container.
/// </summary>
public static class ChunkingServiceCollectionExtensions
{
    /// <summary>
    /// Adds ValdeMex Document Chunking services with default configuration.
    /// Registers strategies: MarkdownStructureStrategy + RecursiveFallbackStrategy.
    /// Registers IDocumentChunkingAgent as singleton.
    /// </summary>
    public static IServiceCollection AddValdeMexChunking(
        this IServiceCollection services)
    {
        return services.AddValdeMexChunking(_ => { });
    }

    /// <summary>
    /// Adds ValdeMex Document Chunking services with configuration.
    /// </summary>
    public static IServiceCollection AddValdeMexChunking(
        this IServiceCollection services,
        Action<ChunkingServiceOptions> configure)
    {
        var options = new ChunkingServiceOptions();
        // The options are filled in once, here, and the factory lambdas below read this same
        // instance later, when the services are first resolved.
        configure(options);

        // Register token counter
        services.TryAddSingleton<ITokenCounter>(sp => 
            new Services.TokenCounterService(options.TokenizerModel));

        // Register strategies based on configuration
        if (options.RegisterMarkdownStrategy)
        {
            // AddSingleton appends, so every call of this method adds another instance of each
            // strategy.
            services.AddSingleton<IChunkingStrategy>(sp => 
                new MarkdownStructureStrategy(sp.GetRequiredService<ITokenCounter>()));
        }

        // Without this registration the agent takes the last registered strategy as its fallback.
        // With no strategies at all, resolving the agent throws.
        if (options.RegisterFallbackStrategy)
        {
            services.AddSingleton<IChunkingStrategy>(sp => 
                new RecursiveFallbackStrategy(sp.GetRequiredService<ITokenCounter>()));
        }

        // Register custom strategies
        foreach (var strategyFactory in options.CustomStrategies)
        {
            services.AddSingleton(strategyFactory);
        }

        // Register agent (collects all IChunkingStrategy instances)
        services.TryAddSingleton<IDocumentChunkingAgent>(sp =>
        {
            // The agent is built on first resolve, so strategies registered after this method are
            // included too.
            var strategies = sp.GetServices<IChunkingStrategy>();
            // GetService rather than GetRequiredService, so the agent still resolves, with a null
            // logger, when logging is not registered.
            var logger = sp.GetService<Microsoft.Extensions.Logging.ILogger<DocumentChunkingAgent>>();
            return new DocumentChunkingAgent(strategies, logger);
        });

        return services;
    }

    /// <summary>
    /// Registers a specific chunking strategy implementation.
    /// </summary>
    public static IServiceCollection AddChunkingStrategy<TStrategy>(
        this IServiceCollection services)
        where TStrategy : class, IChunkingStrategy
    {
        services.AddSingleton<IChunkingStrategy, TStrategy>();
        return services;
    }

    /// <summary>
    /// Registers a chunking strategy using a factory function.
    /// </summary>
    public static IServiceCollection AddChunkingStrategy(
        this IServiceCollection services,
        Func<IServiceProvider, IChunkingStrategy> factory)
    {
        // TService is inferred as IChunkingStrategy, so the strategy joins the set the agent
        // collects.
        services.AddSingleton(factory);
        return services;
    }
}
