using ValdeMex.Tools.Interfaces;

namespace ValdeMex.Tools.Adapters
{
    /// <summary>
    /// Factory for creating provider-specific tool adapters.
    /// Implements Singleton pattern for stateless adapters.
    /// </summary>
    public static class ToolAdapterFactory
    {
        // Singleton instances (lazy initialization)
        private static readonly Dictionary<LLMProvider, Lazy<IToolAdapter>> _adapters = new()
        {
            [LLMProvider.OpenAI] = new Lazy<IToolAdapter>(() => new OpenAIToolAdapter()),
            [LLMProvider.Anthropic] = new Lazy<IToolAdapter>(() => new AnthropicToolAdapter()),
            [LLMProvider.GoogleGemini] = new Lazy<IToolAdapter>(() => new GeminiToolAdapter()),
            [LLMProvider.Grok] = new Lazy<IToolAdapter>(() => new GrokToolAdapter()),
            [LLMProvider.Groq] = new Lazy<IToolAdapter>(() => new OpenAIToolAdapter()), // Groq uses OpenAI-compatible format
        };

        /// <summary>
        /// Gets the appropriate tool adapter for the specified provider.
        /// Returns a singleton instance for efficiency.
        /// </summary>
        public static IToolAdapter GetAdapter(LLMProvider provider)
        {
            if (_adapters.TryGetValue(provider, out var lazyAdapter))
            {
                // Lazy's default thread-safe mode builds each adapter at most once, on first
                // request. Groq has its own entry, so it gets a separate OpenAIToolAdapter
                // instance.
                return lazyAdapter.Value;
            }

            throw new NotSupportedException($"Tool adapter for provider '{provider}' is not implemented");
        }

        /// <summary>
        /// Checks if a provider supports tools.
        /// </summary>
        public static bool SupportsTools(LLMProvider provider)
        {
            // This is true exactly for the providers GetAdapter accepts, so checking it first
            // avoids the NotSupportedException. It does not construct the adapter.
            return _adapters.ContainsKey(provider);
        }
    }
}
