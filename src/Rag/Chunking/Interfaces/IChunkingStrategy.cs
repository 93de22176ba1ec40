using System.Collections.Generic;
using System.Threading;
using ValdeMex.Rag.Chunking.Models;

namespace ValdeMex.Rag.Chunking.Interfaces;

/// <summary>
/// Interfaz para una estrategia concreta de chunking.
///
/// Las implementaciones concretas se registran en DI y el orquestador las selecciona
/// según CanHandle(docType, markdown).
/// </summary>
public interface IChunkingStrategy
{
    /// <summary>
    /// Nombre descriptivo de la estrategia (para trazabilidad).
    /// </summary>
    string Name { get; }

    /// <summary>
    /// Prioridad de selección. Menor = preferida si múltiples estrategias aplican con la misma confianza.
    /// </summary>
    int Priority { get; }

    /// <summary>
    /// Decide si esta estrategia puede manejar el documento dado.
    /// </summary>
    /// <param name="docType">Tipo de documento del ingestor (pdf, codigo, etc.).</param>
    /// <param name="markdown">Markdown ya normalizado.</param>
    /// <returns>true si la estrategia puede dividir el documento semánticamente.</returns>
    bool CanHandle(string docType, string markdown);

    /// <summary>
    /// Divide el documento en chunks según la estrategia.
    /// </summary>
    /// <param name="markdown">Markdown normalizado y extraído.</param>
    /// <param name="options">Configuración de chunking (maxTokens, overlapTokens).</param>
    /// <param name="ct">Cancellation.</param>
    /// <returns>Secuencia de chunks.</returns>
    IAsyncEnumerable<DocumentChunk> ExecuteAsync(
        string markdown,
        ChunkingOptions options,
        CancellationToken ct = default);

    /// <summary>
    /// Validación rápida de que la estrategia entiende el documento
    /// sin ejecutar el chunking completo.
    /// </summary>
    StrategyValidationResult Validate(string markdown, ChunkingOptions options);
}
