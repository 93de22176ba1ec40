namespace ValdeMex.Rag.Models;

/// <summary>
/// Datos para crear una colección.
/// </summary>
public class RagCollectionDefinition
{
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public int Dimensions { get; set; }
    public string? EmbeddingModel { get; set; }
}

/// <summary>
/// Colección leída de rag_coleccion.
/// </summary>
public class RagCollectionInfo
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public int Dimensions { get; set; }
    public string? EmbeddingModel { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
}
