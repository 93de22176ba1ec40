namespace ValdeMex.Rag.Embeddings;

/// <summary>
/// Constantes de las operaciones SILBO que gobiernan la emisión LLM de las
/// dos superficies de embeddings.
/// </summary>
public static class SilboEmbeddingOperations
{
    /// <summary>Embedding de query.</summary>
    public const string Consulta = "rag-embeddings-consulta";

    /// <summary>Embedding de chunk indexado.</summary>
    public const string Ingesta = "rag-embeddings-ingesta";
}
