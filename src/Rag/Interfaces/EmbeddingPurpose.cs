namespace ValdeMex.Rag.Interfaces;

/// <summary>
/// Propósito de una solicitud de embedding.
/// </summary>
public enum EmbeddingPurpose
{
    /// <summary>
    /// Distinguishes query embeddings from embeddings of indexed chunks.
    /// </summary>
    Consulta,
    Ingesta
}
