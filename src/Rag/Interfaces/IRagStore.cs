using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ValdeMex.Rag.Models;
using ValdeMex.Rag.Models.Graph;

namespace ValdeMex.Rag.Interfaces;

/// <summary>
/// Almacén RAG aislado por cliente, identidad y colección (implementación: PostgresRagStore).
/// </summary>
public interface IRagStore
{
    /// <summary>Crea la colección, o devuelve el id de la existente con ese nombre.</summary>
    Task<Guid> CreateCollectionAsync(RagCollectionDefinition definition, CancellationToken ct = default);

    Task<RagCollectionInfo?> GetCollectionAsync(string name, CancellationToken ct = default);

    Task IndexChunksAsync(int clientId, string identidad, Guid collectionId, IEnumerable<RagChunk> chunks, CancellationToken ct = default);

    /// <summary>Búsqueda vectorial; con keywordQuery, híbrida (RRF) con búsqueda por palabras clave.</summary>
    Task<IReadOnlyList<RagSearchResult>> SearchAsync(
        int clientId,
        string identidad,
        Guid collectionId,
        float[] queryEmbedding,
        int topK = 10,
        RagSearchFilters? filters = null,
        CancellationToken ct = default,
        string? keywordQuery = null,
        float hybridWeight = 0.5f);

    /// <summary>Elimina los chunks de un documento y devuelve cuántos borró.</summary>
    Task<int> DeleteDocumentChunksAsync(int clientId, string identidad, Guid collectionId, string documentId, CancellationToken ct = default);

    /// <summary>Sustituye en una transacción los chunks de un documento; devuelve cuántos antiguos borró.</summary>
    Task<int> ReplaceDocumentChunksAsync(int clientId, string identidad, Guid collectionId, string documentId, IEnumerable<RagChunk> chunks, CancellationToken ct = default);

    Task<bool> DocumentExistsAsync(int clientId, string identidad, Guid collectionId, string documentId, CancellationToken ct = default);

    Task<IReadOnlyList<RagChunk>> GetChunksByDocumentIndicesAsync(int clientId, string identidad, Guid collectionId, string documentId, IEnumerable<int> indices, CancellationToken ct = default);

    Task IndexGraphAsync(int clientId, string identidad, Guid collectionId, GraphExtractionResult graph, CancellationToken ct = default);

    Task<IReadOnlyList<RagChunk>> GetChunksByIdsAsync(int clientId, string identidad, Guid collectionId, IEnumerable<Guid> chunkIds, CancellationToken ct = default);
}
