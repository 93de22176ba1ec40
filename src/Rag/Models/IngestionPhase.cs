namespace ValdeMex.Rag.Models;

/// <summary>
/// Fase actual del pipeline de ingesta.
/// </summary>
public enum IngestionPhase
{
    /// <summary>
    /// Ingestion phases in pipeline order, ending in Completed or Failed.
    /// </summary>
    Preparing,
    Chunking,
    Embedding,
    Storing,
    Completed,
    Failed
}
