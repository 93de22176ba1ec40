/*
 * Data models for chunking: the chunk cut from a document, the options that size and bound chunks,
 * the aggregate result of a run, and document-type constants split into a structured set and a
 * simple set. A chunk can point to a parent chunk through ParentId and carries its header trail,
 * token count and source offsets.
 */
namespace ValdeMex.Rag.Chunking.Models;

public class DocumentChunk
{
    public Guid Id { get; set; } = Guid.NewGuid();

    public Guid? ParentId { get; set; }

    public bool IsParentChunk { get; set; }

    public string Content { get; set; } = string.Empty;

    public int TokenCount { get; set; }

    public IReadOnlyList<string> ContextHeaders { get; set; } = Array.Empty<string>();

    /// <summary>
    /// Joins the header trail with " &gt; ", so headers "Part 1" and "Section 3" give "Part 1 &gt;
    /// Section 3". A chunk with no headers gives an empty string.
    /// </summary>
    public string ContextPath =>
        ContextHeaders.Count > 0 ? string.Join(" > ", ContextHeaders) : string.Empty;

    public IDictionary<string, object> Metadata { get; set; } = new Dictionary<string, object>();

    public int ChunkIndex { get; set; }

    public string StrategyUsed { get; set; } = string.Empty;

    public int SourceStartPosition { get; set; }

    public int SourceEndPosition { get; set; }
}

public class ChunkingOptions
{
    public int MaxTokens { get; set; } = 512;

    /// <summary>
    /// Nullable so TargetTokens tracks MaxTokens until it is set. Once set, later changes to
    /// MaxTokens no longer affect it.
    /// </summary>
    private int? _targetTokens;

    /// <summary>
    /// Size the structure strategy fills a chunk up to before starting the next one; MaxTokens
    /// when not set.
    /// </summary>
    public int TargetTokens { get => _targetTokens ?? MaxTokens; set => _targetTokens = value; }

    public int MinTokens { get; set; } = 50;

    public int OverlapTokens { get; set; } = 50;

    public string TokenizerModel { get; set; } = "cl100k_base";

    public bool PreserveMarkdown { get; set; } = true;

    public IReadOnlyList<int> ChunkBoundaryHeaders { get; set; } = new[] { 1, 2 };

    public int MinTokensBeforeBoundary { get; set; } = 100;

    public IDictionary<string, object> DefaultMetadata { get; set; }
        = new Dictionary<string, object>();

    public int ParentTokensMultiplier { get; set; } = 4;

    public bool EnableSmallToBig { get; set; } = false;

    public bool IncludeSourcePositions { get; set; } = true;

    /// <summary>
    /// The presets set only these five values; everything else keeps its default, and TargetTokens
    /// follows the preset MaxTokens, for example 400 here.
    /// </summary>
    public static ChunkingOptions ForNormativeDocuments() => new()
    {
        MaxTokens = 400,
        MinTokens = 80,
        OverlapTokens = 40,
        ChunkBoundaryHeaders = new[] { 1, 2, 3 },
        MinTokensBeforeBoundary = 80
    };

    public static ChunkingOptions ForNewsArticles() => new()
    {
        MaxTokens = 600,
        MinTokens = 100,
        OverlapTokens = 60,
        ChunkBoundaryHeaders = new[] { 1 },
        MinTokensBeforeBoundary = 150
    };

    public static ChunkingOptions ForTechnicalDocs() => new()
    {
        MaxTokens = 512,
        MinTokens = 50,
        OverlapTokens = 50,
        ChunkBoundaryHeaders = new[] { 1, 2 },
        MinTokensBeforeBoundary = 100
    };
}

public class ChunkingResult
{
    public IReadOnlyList<DocumentChunk> Chunks { get; set; } = Array.Empty<DocumentChunk>();

    /// <summary>
    /// Derived from Chunks, so replacing the Chunks list is the only way to change it.
    /// </summary>
    public int TotalChunks => Chunks.Count;

    /// <summary>
    /// Set on its own rather than summed from the chunks, so it need not equal the total of the
    /// chunks' TokenCount values.
    /// </summary>
    public int TotalTokens { get; set; }

    /// <summary>
    /// Returns 0 when there are no chunks, which avoids a division by zero; 1000 tokens over 3
    /// chunks gives about 333.33.
    /// </summary>
    public double AverageTokensPerChunk =>
        TotalChunks > 0 ? (double)TotalTokens / TotalChunks : 0;

    public bool UsedFallback { get; set; }

    public string StrategyUsed { get; set; } = string.Empty;

    public IReadOnlyList<string> Warnings { get; set; } = Array.Empty<string>();

    public long ProcessingTimeMs { get; set; }
}

public static class DocumentTypes
{
    public const string Normativa = "Normativa";
    public const string Ordenanza = "Ordenanza";
    public const string Acta = "Acta";
    public const string Noticia = "Noticia";
    public const string TechnicalDoc = "TechnicalDoc";
    public const string Generic = "Generic";

    /// <summary>
    /// Both sets ignore case, so "normativa" matches Normativa. Each of the six constants belongs
    /// to exactly one of the two sets.
    /// </summary>
    public static readonly IReadOnlySet<string> StructuredTypes = new HashSet<string>(
        StringComparer.OrdinalIgnoreCase) { Normativa, Ordenanza, Acta, TechnicalDoc };

    public static readonly IReadOnlySet<string> SimpleTypes = new HashSet<string>(
        StringComparer.OrdinalIgnoreCase) { Noticia, Generic };
}
