using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ValdeMex.Rag.Chunking.Models;

namespace ValdeMex.Rag.Chunking.Interfaces;

/// <summary>
/// Interfaz principal del agente de chunking documental.
///
/// Recibe Markdown ya convertido + tipo de documento, aplica la mejor estrategia
/// de chunking y devuelve chunks.
/// </summary>
public interface IDocumentChunkingAgent
{
    /// <summary>
    /// Flujo completo: detecta estrategia → divide → retorna chunks.
    /// </summary>
    Task<ChunkingResult> ProcessDocumentAsync(
        string markdown,
        string docType,
        ChunkingOptions? options = null,
        CancellationToken ct = default);

    /// <summary>
    /// Streaming async: retorna chunks uno a uno conforme se generan.
    /// Útil para pipelines downstream que pueden empezar a trabajar
    /// antes de tener todo el documento procesado.
    /// </summary>
    IAsyncEnumerable<DocumentChunk> ProcessDocumentStreamAsync(
        string markdown,
        string docType,
        ChunkingOptions? options = null,
        CancellationToken ct = default);

    /// <summary>
    /// Detecta qué estrategia usar sin ejecutarla.
    /// Útil para debugging, logging o validación previa al chunking.
    /// </summary>
    StrategySelectionResult SelectStrategy(string markdown, string docType);

    /// <summary>
    /// Estrategias disponibles actualmente.
    /// </summary>
    IReadOnlyList<StrategyInfo> GetRegisteredStrategies();
}
