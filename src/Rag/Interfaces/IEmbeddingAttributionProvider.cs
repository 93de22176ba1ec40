namespace ValdeMex.Rag.Interfaces;

/// <summary>
/// Proveedor del <c>EntityId</c> asociado a una solicitud de embedding.
/// La implementación real se inyecta vía DI.
/// </summary>
public interface IEmbeddingAttributionProvider
{
    /// <summary>
    /// May return null when no EntityId applies to the request.
    /// </summary>
    string? ResolveEntityId(EmbeddingRequestContext context);
}
