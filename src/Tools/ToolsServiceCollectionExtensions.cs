using System;
using Microsoft.Extensions.DependencyInjection;
using ValdeMex.Tools.Execution;
using ValdeMex.Tools.Interfaces;
using ValdeMex.Tools.Metrics;
using ValdeMex.Tools.Registry;

namespace ValdeMex.Tools
{
    /// <summary>
    /// Extension methods for registering Tools in dependency injection.
    /// </summary>
    public static class ToolsServiceCollectionExtensions
    {
        /// <summary>
        /// Registers the Tool system including registry and executor.
        /// </summary>
        public static IServiceCollection AddValdeMexTools(this IServiceCollection services)
        {
            // Registry as singleton (shared across requests)
            services.AddSingleton<IToolRegistry, ToolRegistry>();
            
            // Cache for idempotent tools
            services.AddMemoryCache();
            
            // Executor as scoped (may need per-request context)
            services.AddScoped<IToolExecutor, ToolExecutor>();

            // Metrics of agent tools and graph runs (resolved by the builders and the runner)
            services.AddSingleton<IAgentMetricsAggregator, AgentMetricsAggregator>();
            
            return services;
        }

        /// <summary>
        /// Registers the Tool system and configures built-in tools.
        /// </summary>
        public static IServiceCollection AddValdeMexTools(
            this IServiceCollection services,
            Action<IToolRegistry> configureTools)
        {
            // This adds a plain ToolRegistry first. The factory below is registered later and wins
            // when a single IToolRegistry is resolved, while GetServices returns both.
            services.AddValdeMexTools();
            
            // Build registry and configure tools
            services.AddSingleton<IToolRegistry>(sp =>
            {
                // ActivatorUtilities fills constructor parameters from the container. This factory
                // and configureTools run once, when the singleton is first resolved, not at
                // startup.
                var registry = ActivatorUtilities.CreateInstance<ToolRegistry>(sp);
                configureTools(registry);
                return registry;
            });
            
            return services;
        }
    }
}
