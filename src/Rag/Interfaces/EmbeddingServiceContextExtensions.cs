#nullable enable
using System.Threading;

namespace ValdeMex.Rag.Interfaces;

/// <summary>
/// Métodos de extensión sobre <see cref="IEmbeddingService"/> que aceptan un
/// <see cref="EmbeddingRequestContext"/> obligatorio.
///
/// Si la instancia subyacente es <see cref="IContextualEmbeddingService"/>
/// (caso del router), se delega al overload contextual; de lo contrario se
/// cae al método estándar — esto mantiene compatibilidad con cualquier otra
/// implementación de IEmbeddingService que no conozca el contexto.
/// </summary>
public static class EmbeddingServiceContextExtensions
{
    public static System.Threading.Tasks.Task<float[]> EmbedAsync(
        this IEmbeddingService service,
        string text,
        EmbeddingRequestContext context,
        CancellationToken ct = default)
    {
        // Only an IContextualEmbeddingService receives the context. Any other service gets the
        // plain call, which silently drops Purpose, ClientId and Identidad.
        if (service is IContextualEmbeddingService contextual)
            return contextual.EmbedAsync(text, context, ct);

        return service.EmbedAsync(text, ct);
    }

    public static System.Threading.Tasks.Task<System.Collections.Generic.IReadOnlyList<float[]>> EmbedBatchAsync(
        this IEmbeddingService service,
        System.Collections.Generic.IEnumerable<string> texts,
        EmbeddingRequestContext context,
        CancellationToken ct = default)
    {
        // This uses the same dispatch as the single-text overload. The texts are passed on without
        // being enumerated here, so only the receiving service enumerates them.
        if (service is IContextualEmbeddingService contextual)
            return contextual.EmbedBatchAsync(texts, context, ct);

        return service.EmbedBatchAsync(texts, ct);
    }
}
