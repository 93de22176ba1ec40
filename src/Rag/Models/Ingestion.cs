using ValdeMex.Rag.Chunking.Models;

namespace ValdeMex.Rag.Models;

/// <summary>
/// Petición de ingesta de un documento Markdown.
/// </summary>
public class IngestionRequest
{
    public int ClientId { get; set; }
    public string Identidad { get; set; } = string.Empty;
    public Guid CollectionId { get; set; }
    public string DocumentId { get; set; } = string.Empty;
    public string MarkdownContent { get; set; } = string.Empty;
    public string DocType { get; set; } = string.Empty;
    public IDictionary<string, object> BaseMetadata { get; set; } = new Dictionary<string, object>();

    /// <summary>Opciones de chunking; null usa las del tipo de documento.</summary>
    public ChunkingOptions? ChunkingOptions { get; set; }

    /// <summary>Solo trocea y devuelve un avance, sin vectorizar ni guardar.</summary>
    public bool DryRun { get; set; }
    public bool DeduplicarChunks { get; set; } = true;
    public int EmbeddingBatchSize { get; set; } = 100;
    /// <summary>Antepone el ContextPath al texto que se vectoriza.</summary>
    public bool UsarPrefijoContextualEnEmbedding { get; set; }

    public bool ExtractGraphData { get; set; }
    public string? GraphSchemaDefinition { get; set; }
}

/// <summary>
/// Resultado de una ingesta.
/// </summary>
public class IngestionResult
{
    public bool Success { get; set; }
    public string DocumentId { get; set; } = string.Empty;
    public string? ErrorMessage { get; set; }
    public int ChunksCreated { get; set; }
    public int ChunksDeleted { get; set; }
    public int ChunksDuplicadosDescartados { get; set; }
    public int TotalTokens { get; set; }
    public string StrategyUsed { get; set; } = string.Empty;
    public bool UsedFallback { get; set; }
    public long ChunkingTimeMs { get; set; }
    public long EmbeddingTimeMs { get; set; }
    public long StorageTimeMs { get; set; }
    public long TotalTimeMs { get; set; }
    public int EmbeddingBatches { get; set; }
    public int GraphNodesExtracted { get; set; }
    public int GraphRelationshipsExtracted { get; set; }
    public IReadOnlyList<string> Warnings { get; set; } = Array.Empty<string>();
    public IReadOnlyList<string> SampleContextPaths { get; set; } = Array.Empty<string>();

    public static IngestionResult Failed(string documentId, string error) => new()
    {
        Success = false,
        DocumentId = documentId,
        ErrorMessage = error
    };
}
