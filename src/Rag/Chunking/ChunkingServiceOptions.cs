using Microsoft.Extensions.DependencyInjection;
using ValdeMex.Rag.Chunking.Strategies;

namespace ValdeMex.Rag.Chunking;

/// <summary>
/// Options for registering <see cref="DocumentChunkingAgent"/> with DI.
/// </summary>
public class ChunkingServiceOptions
{
    /// <summary>
    /// Tokenizer model identifier used by <see cref="Services.TokenCounterService"/>.
    /// Defaults to "cl100k_base" (same as text-embedding-3-*, text-embedding-ada-002, gpt-4, gpt-3.5-turbo).
    /// Use "o200k_base" for gpt-4o if needed.
    /// </summary>
    public string TokenizerModel { get; set; } = "cl100k_base";

    /// <summary>
    /// If true (default), registers <see cref="MarkdownStructureStrategy"/> in the resolved
    /// strategies enumerable. The agent ranks strategies by CanHandle and Validate against the
    /// document, so markdown registration is what allows ProcessDocumentAsync(markdown, docType)
    /// to use structural chunking instead of falling back to the generic strategy.
    /// </summary>
    public bool RegisterMarkdownStrategy { get; set; } = true;

    /// <summary>
    /// If true (default), registers <see cref="RecursiveFallbackStrategy"/> as the last-resort strategy.
    /// Set to false if you want to surface unsupported content types as errors instead of silently chunking.
    /// </summary>
    public bool RegisterFallbackStrategy { get; set; } = true;

    /// <summary>
    /// Additional strategies to register alongside the built-ins. The Func form lets each custom strategy
    /// resolve its own dependencies (including IOptions&lt;&gt;) from the provider at construction time.
    /// </summary>
    public IList<Func<IServiceProvider, Interfaces.IChunkingStrategy>> CustomStrategies { get; } = new List<Func<IServiceProvider, Interfaces.IChunkingStrategy>>();
}
