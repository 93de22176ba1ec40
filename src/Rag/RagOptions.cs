namespace ValdeMex.Rag;

/// <summary>
/// Configuración del subsistema RAG de ValdeMex.
/// </summary>
public class RagOptions
{
    /// <summary>Proveedor de embeddings.</summary>
    public RagEmbeddingProvider EmbeddingProvider { get; set; }

    /// <summary>Modelo de embeddings a usar.</summary>
    public string EmbeddingModel { get; set; } = "text-embedding-3-large";

    /// <summary>Si se debe registrar IRagStore (PostgresRagStore).</summary>
    public bool RegisterPostgresRagStore { get; set; } = true;

    /// <summary>Si se deben registrar servicios de chunking.</summary>
    public bool RegisterChunkingServices { get; set; } = true;

    /// <summary>Si se debe registrar el servicio de ingesta.</summary>
    public bool RegisterIngestionService { get; set; } = true;

    /// <summary>Modelo de tokenizador para chunking (por defecto: cl100k_base).</summary>
    public string TokenizerModel { get; set; } = "cl100k_base";
}
