namespace ValdeMex.Rag.Models;

/// <summary>
/// Fragmento de documento tal como se guarda en rag_chunk.
/// </summary>
public class RagChunk
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public int ClientId { get; set; }
    public string Identidad { get; set; } = string.Empty;
    public string DocumentId { get; set; } = string.Empty;
    public int ChunkIndex { get; set; }
    public string Content { get; set; } = string.Empty;
    public string? LocalTitle { get; set; }
    public string? Summary { get; set; }
    public Dictionary<string, string> Metadata { get; set; } = new();

    /// <summary>Vector del chunk; obligatorio al indexar, no se lee de vuelta.</summary>
    public float[]? Embedding { get; set; }
}

/// <summary>
/// Fragmento devuelto por una búsqueda, con su puntuación.
/// </summary>
public class RagSearchResult
{
    public Guid ChunkId { get; set; }
    public int ClientId { get; set; }
    public string Identidad { get; set; } = string.Empty;
    public string DocumentId { get; set; } = string.Empty;
    public int ChunkIndex { get; set; }
    public string Content { get; set; } = string.Empty;
    public string? LocalTitle { get; set; }
    public string? Summary { get; set; }
    public Dictionary<string, string> Metadata { get; set; } = new();

    /// <summary>Similitud coseno (búsqueda vectorial) o puntuación RRF (híbrida).</summary>
    public double Score { get; set; }
}
