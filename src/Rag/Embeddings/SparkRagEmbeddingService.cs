/*
 * Adapts a Spark embedding client to the contextual embedding interface by turning each request's
 * purpose into Spark options. The overloads without a context pick a purpose themselves: single
 * texts are embedded as queries and batches as ingestion. They then forward to the context-aware
 * overloads, which check the input and call Opciones before delegating to the Spark client.
 * Opciones sends queries to the interactive lane and ingestion to the background lane, but
 * downgrades an oversized query to the background lane.
 */
using Zenvaren.SparkClient.Embedding.Interfaces;
using Zenvaren.SparkClient.Embedding.Models;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using ValdeMex.Rag.Interfaces;

namespace ValdeMex.Rag.Embeddings;

internal class SparkRagEmbeddingService : IContextualEmbeddingService
{
    private readonly ISparkEmbeddingService _sparkEmbedding;
    private readonly IEmbeddingAttributionProvider _attribution;
    private readonly ILogger<SparkRagEmbeddingService> _logger;

    public SparkRagEmbeddingService(
        ISparkEmbeddingService sparkEmbedding,
        IEmbeddingAttributionProvider? attribution = null,
        ILogger<SparkRagEmbeddingService>? logger = null)
    {
        _sparkEmbedding = sparkEmbedding ?? throw new ArgumentNullException(nameof(sparkEmbedding));
        // May be null; Opciones then sends a null entity id instead of resolving one.
        _attribution = attribution;
        _logger = logger ?? NullLogger<SparkRagEmbeddingService>.Instance;
    }

    // @llm-doc preset:lmgarage-consulta motivo:"Embedding de consulta RAG – carril interactivo"
    public Task<float[]> EmbedAsync(string text, CancellationToken ct = default)
        => EmbedAsync(text, new EmbeddingRequestContext(EmbeddingPurpose.Consulta), ct);

    // @llm-doc preset:lmgarage-ingesta motivo:"Embedding de ingesta RAG por lotes – carril background por omisión"
    public Task<IReadOnlyList<float[]>> EmbedBatchAsync(
        IEnumerable<string> texts,
        CancellationToken ct = default)
        => EmbedBatchAsync(texts, new EmbeddingRequestContext(EmbeddingPurpose.Ingesta), ct);

    // @llm-doc preset:lmgarage-consulta:secundaria motivo:"Embedding de un texto según el propósito del contexto"
    public async Task<float[]> EmbedAsync(string text, EmbeddingRequestContext context, CancellationToken ct = default)
    {
        // Only the single-text path rejects blank input; the batch overload passes its texts on
        // without checking each one.
        if (string.IsNullOrWhiteSpace(text))
        {
            throw new ArgumentException("El texto no puede ser nulo o vacio.", nameof(text));
        }

        return await _sparkEmbedding.EmbedAsync(text, Opciones(context, [text]), ct).ConfigureAwait(false);
    }

    // @llm-doc preset:lmgarage-ingesta:secundaria motivo:"Embedding por lotes según el propósito del contexto"
    public async Task<IReadOnlyList<float[]>> EmbedBatchAsync(
        IEnumerable<string> texts,
        EmbeddingRequestContext context,
        CancellationToken ct = default)
    {
        var textList = (texts ?? throw new ArgumentNullException(nameof(texts))).ToList();
        // An empty batch returns an empty list without calling the Spark client.
        if (textList.Count == 0)
            return [];

        return await _sparkEmbedding.EmbedBatchAsync(textList, Opciones(context, textList), ct).ConfigureAwait(false);
    }

    internal SparkEmbeddingOptions Opciones(EmbeddingRequestContext context, IReadOnlyList<string> texts)
    {
        var esConsulta = context.Purpose == EmbeddingPurpose.Consulta;
        if (esConsulta)
        {
            // Null entries are skipped in the count. For example, a 20000-code-point query exceeds
            // 16384, so it logs a warning and is sent as background work.
            var puntos = SparkEmbeddingLimits.CountCodePoints(texts.Where(t => t is not null));
            if (puntos > 16384)
            {
                _logger.LogWarning(
                    "[SparkRagEmbed] Consulta de {Puntos} puntos de código: supera el carril interactivo y va por el de lote",
                    puntos);
                esConsulta = false;
            }
        }

        // Both the service class and the operation follow esConsulta, so a downgraded query is
        // labelled as ingestion as well as moved to the background lane.
        return new SparkEmbeddingOptions
        {
            SilboEntityId = _attribution?.ResolveEntityId(context),
            SilboServiceClass = esConsulta ? "interactive" : "background",
            SilboOperation = esConsulta ? SilboEmbeddingOperations.Consulta : SilboEmbeddingOperations.Ingesta,
        };
    }
}
