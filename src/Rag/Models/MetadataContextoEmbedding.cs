namespace ValdeMex.Rag.Models;

/// <summary>
/// Claves y valores canónicos del campo <c>metadata</c> de los chunks de embedding.
/// </summary>
public static class MetadataContextoEmbedding
{
    /// <summary>Clave JSON del modo de contextualización.</summary>
    public const string Clave = "embeddingContextMode";

    /// <summary>Solo contenido crudo.</summary>
    public const string SoloContenidoV1 = "content-only-v1";

    /// <summary>
    /// Encabezados semánticos (<c>ContextPath</c>) + contenido.
    /// </summary>
    public const string PrefijoContextPathV1 = "context-path-prefix-v1";
}
