/*
 * Contract for indexing, deleting and reindexing documents scoped by client, identity, collection
 * and document id; indexing accepts either separate parameters or a single request object.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ValdeMex.Rag.Models;

namespace ValdeMex.Rag.Interfaces;

public interface IRagIngestionService
{
    /// <summary>
    /// Takes Markdown that has already been converted, plus its document type; base metadata may be
    /// null.
    /// </summary>
    Task<IngestionResult> IndexDocumentAsync(
        int clientId,
        string identidad,
        System.Guid collectionId,
        string documentId,
        string markdownContent,
        string docType,
        IDictionary<string, object?>? baseMetadata = null,
        CancellationToken ct = default);

    Task<IngestionResult> IndexDocumentAsync(
        IngestionRequest request,
        CancellationToken ct = default);

    Task<int> DeleteDocumentAsync(
        int clientId,
        string identidad,
        System.Guid collectionId,
        string documentId,
        CancellationToken ct = default);

    /// <summary>
    /// Reindexing takes the same request type as indexing.
    /// </summary>
    Task<IngestionResult> ReindexDocumentAsync(
        IngestionRequest request,
        CancellationToken ct = default);
}
