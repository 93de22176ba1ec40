using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ValdeMex.Rag.Interfaces;

/// <summary>
/// Servicio de embeddings para RAG. Solo texto plano.
/// </summary>
public interface IEmbeddingService
{
    /// <summary>
    /// Embeds one plain-text string into a float vector.
    /// </summary>
    Task<float[]> EmbedAsync(string text, CancellationToken ct = default);

    /// <summary>
    /// Embeds several texts, returning one vector for each input text.
    /// </summary>
    Task<IReadOnlyList<float[]>> EmbedBatchAsync(
        IEnumerable<string> texts,
        CancellationToken ct = default);
}
