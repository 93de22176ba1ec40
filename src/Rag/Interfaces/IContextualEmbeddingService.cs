using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ValdeMex.Rag.Interfaces;

/// <summary>
/// Variante contextualizada de <see cref="IEmbeddingService"/>: cada llamada
/// declara su contexto de operación.
/// </summary>
public interface IContextualEmbeddingService : IEmbeddingService
{
    /// <summary>
    /// Same as the base overload, but the caller declares the operation context.
    /// </summary>
    Task<float[]> EmbedAsync(string text, EmbeddingRequestContext context, CancellationToken ct = default);

    /// <summary>
    /// Batch form with one shared context for every text in the batch.
    /// </summary>
    Task<IReadOnlyList<float[]>> EmbedBatchAsync(
        IEnumerable<string> texts,
        EmbeddingRequestContext context,
        CancellationToken ct = default);
}
