/*
 * Turns a Markdown document into embedded, stored chunks scoped to a client, an entity and a
 * collection, and can also store a knowledge graph extracted from the same text. Both
 * IndexDocumentAsync overloads and ReindexDocumentAsync funnel into IngestDocumentAsync.
 * Reindexing passes replaceExisting, so the store's replace call swaps the document's chunks,
 * while plain indexing adds them through IndexChunksAsync. The pipeline runs in a fixed order:
 * validate, chunk with per-type default options merged with the base metadata, optionally
 * deduplicate, embed in capped batches, map to RagChunk with string-only metadata, persist, then
 * extract the graph. Validation errors and non-cancellation exceptions come back as failed
 * results, whereas cancellation is rethrown.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using ValdeMex.Helpers;
using ValdeMex.Rag.Chunking.Interfaces;
using ValdeMex.Rag.Chunking.Models;
using ValdeMex.Rag.Graph;
using ValdeMex.Rag.Interfaces;
using ValdeMex.Rag.Models;

namespace ValdeMex.Rag.Services;

/// <summary>
/// Service for ingesting documents into the RAG system.
/// Orchestrates document chunking, embedding generation, and storage.
/// </summary>
public class RagIngestionService : IRagIngestionService
{
    private readonly IDocumentChunkingAgent _chunkingAgent;
    private readonly IEmbeddingService _embeddingService;
    private readonly IRagStore _store;
    /// <summary>
    /// Optional; when it is null, a request that asks for graph extraction still succeeds but gets
    /// a warning.
    /// </summary>
    private readonly IGraphExtractionAgent? _graphAgent;
    private readonly ILogger<RagIngestionService>? _logger;
    
    /// <summary>
    /// Upper bound for the request's EmbeddingBatchSize, e.g. a requested 250 becomes 100 per
    /// EmbedBatchAsync call.
    /// </summary>
    private const int MaxEmbeddingBatchSize = 100;

    /// <summary>
    /// Tamaño máximo, en caracteres, del Markdown de un documento a ingerir.
    /// </summary>
    internal const int MaxMarkdownContentChars = 20_000_000;

    /// <summary>
    /// Initializes a new instance of the <see cref="RagIngestionService"/> class.
    /// </summary>
    /// <param name="chunkingAgent">The document chunking agent.</param>
    /// <param name="embeddingService">The embedding service for generating vectors.</param>
    /// <param name="store">The RAG store for persisting chunks.</param>
    /// <param name="graphAgent">Optional knowledge graph extraction agent.</param>
    /// <param name="logger">Optional logger.</param>
    public RagIngestionService(
        IDocumentChunkingAgent chunkingAgent,
        IEmbeddingService embeddingService,
        IRagStore store,
        IGraphExtractionAgent? graphAgent = null,
        ILogger<RagIngestionService>? logger = null)
    {
        // Only the three pipeline dependencies are required; every logger call goes through ?. so
        // a null logger just disables logging.
        _chunkingAgent = chunkingAgent ?? throw new ArgumentNullException(nameof(chunkingAgent));
        _embeddingService = embeddingService ?? throw new ArgumentNullException(nameof(embeddingService));
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _graphAgent = graphAgent;
        _logger = logger;
    }

    /// <inheritdoc />
    public Task<IngestionResult> IndexDocumentAsync(
        int clientId,
        string identidad,
        Guid collectionId,
        string documentId,
        string markdownContent,
        string docType,
        IDictionary<string, object>? baseMetadata = null,
        CancellationToken ct = default)
    {
        // A null baseMetadata becomes an empty dictionary because the pipeline enumerates
        // BaseMetadata unconditionally; request properties not set here keep the IngestionRequest
        // defaults.
        var request = new IngestionRequest
        {
            ClientId = clientId,
            Identidad = identidad,
            CollectionId = collectionId,
            DocumentId = documentId,
            MarkdownContent = markdownContent,
            DocType = docType,
            BaseMetadata = baseMetadata ?? new Dictionary<string, object>()
        };

        return IndexDocumentAsync(request, ct);
    }

    /// <inheritdoc />
    public async Task<IngestionResult> IndexDocumentAsync(IngestionRequest request, CancellationToken ct = default)
    {
        // With replaceExisting false, the chunks go through IndexChunksAsync and this service
        // removes none of the document's earlier chunks.
        return await IngestDocumentAsync(request, replaceExisting: false, ct);
    }

    /// <summary>
    /// Orquesta la ingesta: valida, trocea, deduplica, vectoriza y persiste (y opcionalmente extrae grafo).
    /// </summary>
    private async Task<IngestionResult> IngestDocumentAsync(
        IngestionRequest request,
        bool replaceExisting,
        CancellationToken ct)
    {
        // Started before validation, so TotalTimeMs covers the whole call.
        var totalStopwatch = System.Diagnostics.Stopwatch.StartNew();
        var warnings = new List<string>();

        // Validation runs outside the try block, so an invalid request returns a failed result
        // without any log entry.
        var validationError = ValidateRequest(request);
        if (validationError is not null)
        {
            return IngestionResult.Failed(request.DocumentId, validationError);
        }

        try
        {
            _logger?.LogInformation(
                "Starting ingestion of document '{DocumentId}' (type: {DocType}) for client {ClientId}, entity '{Identidad}'",
                request.DocumentId, request.DocType, request.ClientId, request.Identidad);

            // === Fase de chunking ===
            var chunkingStopwatch = System.Diagnostics.Stopwatch.StartNew();

            // Unknown or unlisted doc types fall back to plain ChunkingOptions; base metadata
            // entries then overwrite DefaultMetadata keys of the same name.
            var chunkingOptions = request.ChunkingOptions ?? GetDefaultOptions(request.DocType);
            foreach (var kvp in request.BaseMetadata)
            {
                chunkingOptions.DefaultMetadata[kvp.Key] = kvp.Value;
            }

            var chunkingResult = await _chunkingAgent.ProcessDocumentAsync(
                request.MarkdownContent,
                request.DocType,
                chunkingOptions,
                ct);

            chunkingStopwatch.Stop();
            warnings.AddRange(chunkingResult.Warnings);

            // Materialized into a list because DeduplicateChunks shrinks it in place and later
            // phases index into it by position.
            var chunks = chunkingResult.Chunks.ToList();

            // Quitamos los chunks repetidos antes de vectorizar, para pagar embeddings y almacenamiento solo una vez.
            var duplicatedChunksDiscarded = request.DeduplicarChunks ? DeduplicateChunks(chunks) : 0;
            if (duplicatedChunksDiscarded > 0)
            {
                warnings.Add($"Se descartaron {duplicatedChunksDiscarded} chunks duplicados dentro del documento.");
            }

            // With deduplication on, tokens are summed over the surviving chunks, so discarded
            // duplicates are not counted, e.g. chunks of 120, 80 and a repeated 120 give 200
            // rather than 320.
            var totalTokens = request.DeduplicarChunks
                ? chunks.Sum(chunk => chunk.TokenCount)
                : chunkingResult.TotalTokens;

            // An empty chunk list is a success, not a failure; when reindexing outside dry-run
            // mode, replacing with an empty array clears the document's old chunks and the store's
            // returned count is reported as ChunksDeleted.
            if (chunks.Count == 0)
            {
                warnings.Add("No chunks produced from document");

                var emptyChunksDeleted = 0;
                if (replaceExisting && !request.DryRun)
                {
                    emptyChunksDeleted = await _store.ReplaceDocumentChunksAsync(
                        request.ClientId,
                        request.Identidad,
                        request.CollectionId,
                        request.DocumentId,
                        Array.Empty<RagChunk>(),
                        ct);
                }

                return new IngestionResult
                {
                    Success = true,
                    DocumentId = request.DocumentId,
                    ChunksCreated = 0,
                    TotalTokens = 0,
                    StrategyUsed = chunkingResult.StrategyUsed,
                    UsedFallback = chunkingResult.UsedFallback,
                    ChunkingTimeMs = chunkingStopwatch.ElapsedMilliseconds,
                    TotalTimeMs = totalStopwatch.ElapsedMilliseconds,
                    Warnings = warnings,
                    ChunksDeleted = emptyChunksDeleted,
                    ChunksDuplicadosDescartados = duplicatedChunksDiscarded
                };
            }

            _logger?.LogDebug(
                "Chunking completed: {ChunkCount} chunks, {TotalTokens} tokens, strategy: {Strategy}",
                chunks.Count, totalTokens, chunkingResult.StrategyUsed);

            // Dry-run: devolvemos un preview sin vectorizar ni escribir nada en el almacén.
            if (request.DryRun)
            {
                totalStopwatch.Stop();
                // The sample takes the first five chunks and then drops empty context paths, so it
                // can hold fewer than five entries.
                return new IngestionResult
                {
                    Success = true,
                    DocumentId = request.DocumentId,
                    ChunksCreated = chunks.Count,
                    TotalTokens = totalTokens,
                    StrategyUsed = chunkingResult.StrategyUsed,
                    UsedFallback = chunkingResult.UsedFallback,
                    ChunkingTimeMs = chunkingStopwatch.ElapsedMilliseconds,
                    TotalTimeMs = totalStopwatch.ElapsedMilliseconds,
                    Warnings = warnings,
                    ChunksDuplicadosDescartados = duplicatedChunksDiscarded,
                    SampleContextPaths = chunks.Take(5)
                        .Select(c => c.ContextPath)
                        .Where(p => !string.IsNullOrEmpty(p))
                        .ToList()!
                };
            }

            // === Fase de embedding (lotes de tamaño fijo) ===
            var embeddingStopwatch = System.Diagnostics.Stopwatch.StartNew();
            // The clamp keeps the batch size between 1 and the cap, e.g. 0 or a negative value
            // becomes 1, 250 becomes 100 and 32 stays 32.
            var batchSize = Math.Max(1, Math.Min(request.EmbeddingBatchSize, MaxEmbeddingBatchSize));
            // Aligned by position with chunks, so the vector for chunks[k] ends up in
            // embeddings[k].
            var embeddings = new float[chunks.Count][];
            var embeddingBatches = 0;

            // For example, 250 chunks with a batch size of 100 give batches starting at 0, 100 and
            // 200, and the last batch holds 50; the log reports a total of 3.
            for (var i = 0; i < chunks.Count; i += batchSize)
            {
                // Checked between batches; the resulting OperationCanceledException reaches the
                // outer handler, which rethrows it.
                ct.ThrowIfCancellationRequested();

                var batch = chunks.Skip(i).Take(batchSize).ToList();
                // The embedded text may carry the context-path prefix; MapToRagChunk records the
                // same decision in metadata, so the way each vector was built can be read back
                // later.
                var batchTexts = batch.Select(c => ConstruirTextoEmbedding(
                    c,
                    request.UsarPrefijoContextualEnEmbedding)).ToList();

                _logger?.LogDebug(
                    "Processing embedding batch {BatchNum}/{TotalBatches} ({ChunkCount} chunks)",
                    embeddingBatches + 1, (int)Math.Ceiling((double)chunks.Count / batchSize), batch.Count);

                var batchEmbeddings = await _embeddingService.EmbedBatchAsync(
                    batchTexts,
                    new EmbeddingRequestContext(EmbeddingPurpose.Ingesta, request.ClientId, request.Identidad),
                    ct);
                
                for (int j = 0; j < batchEmbeddings.Count; j++)
                {
                    // Offset i+j puts each returned vector in the slot of the chunk it came from.
                    embeddings[i + j] = batchEmbeddings[j];
                }
                
                embeddingBatches++;
            }

            embeddingStopwatch.Stop();
            _logger?.LogDebug(
                "Embedding completed: {BatchCount} batches in {ElapsedMs}ms",
                embeddingBatches, embeddingStopwatch.ElapsedMilliseconds);

            // === Fase de persistencia ===
            var storageStopwatch = System.Diagnostics.Stopwatch.StartNew();

            // The Select index pairs each chunk with embeddings[index], which depends on the list
            // order having been kept since embedding.
            var ragChunks = chunks.Select((chunk, index) => MapToRagChunk(
                chunk, 
                request.ClientId,
                request.Identidad,
                request.DocumentId, 
                embeddings[index],
                request.UsarPrefijoContextualEnEmbedding)).ToList();

            // The two write paths never both run: reindexing uses only the replace call and
            // reports its count, and plain indexing uses only IndexChunksAsync with zero
            // deletions.
            var chunksDeleted = replaceExisting
                ? await _store.ReplaceDocumentChunksAsync(
                    request.ClientId,
                    request.Identidad,
                    request.CollectionId,
                    request.DocumentId,
                    ragChunks,
                    ct)
                : 0;

            if (!replaceExisting)
            {
                await _store.IndexChunksAsync(request.ClientId, request.Identidad, request.CollectionId, ragChunks, ct);
            }

            storageStopwatch.Stop();

            // === Extracción opcional de grafo de conocimiento ===
            // Un fallo del agente no invalida los chunks ya persistidos: se registra en warnings.
            var nodesExtracted = 0;
            var relationshipsExtracted = 0;
            // Graph extraction reads the full original Markdown, not the chunks, and runs only
            // after the chunks are already stored.
            if (request.ExtractGraphData && _graphAgent != null)
            {
                _logger?.LogInformation("Iniciando extracción de Grafo de Conocimiento para '{DocumentId}'", request.DocumentId);
                try
                {
                    var graphResult = await _graphAgent.ExtractGraphAsync(
                        request.MarkdownContent, 
                        request.DocumentId, 
                        request.GraphSchemaDefinition,
                        ct);
                    
                    // The graph is stored only when something was extracted; an empty result
                    // leaves both counts at zero and adds a warning.
                    if (graphResult.Nodes.Count > 0 || graphResult.Relationships.Count > 0)
                    {
                        nodesExtracted = graphResult.Nodes.Count;
                        relationshipsExtracted = graphResult.Relationships.Count;
                        
                        await _store.IndexGraphAsync(
                            request.ClientId, 
                            request.Identidad, 
                            request.CollectionId, 
                            graphResult, 
                            ct);
                            
                        _logger?.LogInformation(
                            "Extracción de Grafo completada: {Nodes} nodos, {Edges} aristas", 
                            nodesExtracted, relationshipsExtracted);
                    }
                    else
                    {
                        warnings.Add("La extracción de grafo no arrojó nodos ni relaciones.");
                    }
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // Degradación elegante: el índice vectorial ya está completo.
                    _logger?.LogWarning(ex, "Falló la extracción del grafo para '{DocumentId}'. El documento se indexó de todos modos.", request.DocumentId);
                    // The exception filter above excludes cancellation, so cancellation still
                    // propagates and is not turned into a warning.
                    warnings.Add("Error extrayendo grafo: " + ex.Message);
                }
            }
            else if (request.ExtractGraphData && _graphAgent == null)
            {
                // A request for a graph without an agent is not an error; the ingestion still
                // reports success.
                warnings.Add("ExtractGraphData fue true pero IGraphExtractionAgent no está configurado.");
            }

            totalStopwatch.Stop();

            _logger?.LogInformation(
                "Ingestion completed for '{DocumentId}': {ChunkCount} chunks indexed in {TotalMs}ms",
                request.DocumentId, ragChunks.Count, totalStopwatch.ElapsedMilliseconds);

            return new IngestionResult
            {
                Success = true,
                DocumentId = request.DocumentId,
                ChunksCreated = ragChunks.Count,
                TotalTokens = totalTokens,
                StrategyUsed = chunkingResult.StrategyUsed,
                UsedFallback = chunkingResult.UsedFallback,
                ChunkingTimeMs = chunkingStopwatch.ElapsedMilliseconds,
                EmbeddingTimeMs = embeddingStopwatch.ElapsedMilliseconds,
                StorageTimeMs = storageStopwatch.ElapsedMilliseconds,
                TotalTimeMs = totalStopwatch.ElapsedMilliseconds,
                EmbeddingBatches = embeddingBatches,
                Warnings = warnings,
                ChunksDeleted = chunksDeleted,
                ChunksDuplicadosDescartados = duplicatedChunksDiscarded,
                GraphNodesExtracted = nodesExtracted,
                GraphRelationshipsExtracted = relationshipsExtracted,
                SampleContextPaths = chunks.Take(5)
                    .Select(c => c.ContextPath)
                    .Where(p => !string.IsNullOrEmpty(p))
                    .ToList()!
            };
        }
        catch (OperationCanceledException)
        {
            // Rethrown so callers see the cancellation itself rather than a failed result; chunks
            // persisted before it was raised stay in the store.
            _logger?.LogWarning("Ingestion cancelled for document '{DocumentId}'", request.DocumentId);
            throw;
        }
        catch (Exception ex)
        {
            // The log gets the redacted form of the exception, while the returned result carries
            // the raw exception message.
            _logger?.LogError("Ingestion failed for document '{DocumentId}': {Error}", request.DocumentId, SafeLog.Redact(ex));
            return IngestionResult.Failed(request.DocumentId, ex.Message);
        }
    }

    /// <inheritdoc />
    public async Task<int> DeleteDocumentAsync(
        int clientId,
        string identidad,
        Guid collectionId,
        string documentId,
        CancellationToken ct = default)
    {
        _logger?.LogInformation(
            "Deleting document '{DocumentId}' from collection {CollectionId} for client {ClientId}", 
            documentId, collectionId, clientId);
            
        // No validation is done here; the store receives the arguments as given, and the count it
        // returns is passed straight back.
        var deleted = await _store.DeleteDocumentChunksAsync(clientId, identidad, collectionId, documentId, ct);
        
        _logger?.LogInformation(
            "Deleted {DeletedCount} chunks for document '{DocumentId}'", 
            deleted, documentId);
            
        return deleted;
    }

    /// <inheritdoc />
    public async Task<IngestionResult> ReindexDocumentAsync(IngestionRequest request, CancellationToken ct = default)
    {
        _logger?.LogInformation(
            "Reindexing document '{DocumentId}' for client {ClientId}",
            request.DocumentId, request.ClientId);

        // replaceExisting true sends persistence through ReplaceDocumentChunksAsync, including the
        // case where chunking yields nothing.
        return await IngestDocumentAsync(request, replaceExisting: true, ct);
    }

    /// <summary>
    /// Valida los campos obligatorios y el tamaño del documento antes de procesarlo.
    /// </summary>
    /// <returns>Mensaje de error si la petición es inválida; <c>null</c> si todo es correcto.</returns>
    private static string? ValidateRequest(IngestionRequest request)
    {
        // The checks run in order and only the first failure is reported, e.g. a ClientId of 0
        // together with an empty DocumentId yields just the ClientId message.
        if (request.ClientId <= 0)
        {
            return "ClientId must be greater than zero";
        }
        if (string.IsNullOrWhiteSpace(request.Identidad))
        {
            return "Identidad is required";
        }
        if (request.CollectionId == Guid.Empty)
        {
            return "CollectionId is required";
        }
        if (string.IsNullOrWhiteSpace(request.DocumentId))
        {
            return "DocumentId is required";
        }
        if (string.IsNullOrWhiteSpace(request.MarkdownContent))
        {
            return "MarkdownContent is required";
        }
        // Length counts UTF-16 code units, and the check runs only after the blank-content check
        // has passed.
        if (request.MarkdownContent.Length > MaxMarkdownContentChars)
        {
            return $"MarkdownContent excede el máximo permitido ({request.MarkdownContent.Length:N0} caracteres; " +
                   $"máximo {MaxMarkdownContentChars:N0}). Divide el documento antes de ingerirlo.";
        }
        return null;
    }

    private static ChunkingOptions GetDefaultOptions(string docType)
    {
        // Matching is exact and case-sensitive, so "normativa" gets the default options; the three
        // normative types share one preset.
        return docType switch
        {
            "Normativa" => ChunkingOptions.ForNormativeDocuments(),
            "Ordenanza" => ChunkingOptions.ForNormativeDocuments(),
            "Acta" => ChunkingOptions.ForNormativeDocuments(),
            "TechnicalDoc" => ChunkingOptions.ForTechnicalDocs(),
            "Noticia" => ChunkingOptions.ForNewsArticles(),
            _ => new ChunkingOptions()
        };
    }

    private static RagChunk MapToRagChunk(
        DocumentChunk chunk,
        int clientId,
        string identidad,
        string documentId,
        float[] embedding,
        bool usarPrefijoContextual)
    {
        // Metadata is flattened to strings: strings are kept as is, null becomes empty and
        // anything else is JSON-serialized, e.g. the int 3 becomes "3" and a list of "a" and "b"
        // becomes ["a","b"].
        var metadata = new Dictionary<string, string>();

        foreach (var kvp in chunk.Metadata)
        {
            metadata[kvp.Key] = kvp.Value switch
            {
                string s => s,
                null => string.Empty,
                var value => JsonSerializer.Serialize(value)
            };
        }

        // These keys are written after the chunk's own metadata, so they overwrite any chunk
        // metadata entries with the same names.
        metadata["tokenCount"] = chunk.TokenCount.ToString();
        metadata["strategyUsed"] = chunk.StrategyUsed;
        // Uses the same predicate as ConstruirTextoEmbedding, so the marker always matches the
        // text that was actually embedded.
        metadata[MetadataContextoEmbedding.Clave] = DebeAplicarPrefijoContextual(chunk, usarPrefijoContextual)
            ? MetadataContextoEmbedding.PrefijoContextPathV1
            : MetadataContextoEmbedding.SoloContenidoV1;

        // Written only when they apply; when parentId or isParentChunk is missing, the chunk has
        // no parent or is not a parent.
        if (chunk.ParentId.HasValue)
        {
            metadata["parentId"] = chunk.ParentId.Value.ToString();
        }
        if (chunk.IsParentChunk)
        {
            metadata["isParentChunk"] = "true";
        }
        if (chunk.ContextHeaders.Count > 0)
        {
            metadata["contextHeaders"] = JsonSerializer.Serialize(chunk.ContextHeaders);
        }

        // Content stays the raw chunk text even when the embedding included the context-path
        // prefix; the path is kept separately in LocalTitle.
        return new RagChunk
        {
            Id = chunk.Id,
            ClientId = clientId,
            Identidad = identidad,
            DocumentId = documentId,
            ChunkIndex = chunk.ChunkIndex,
            Content = chunk.Content,
            LocalTitle = chunk.ContextPath,
            Metadata = metadata,
            Embedding = embedding
        };
    }

    /// <summary>
    /// Matches runs of whitespace; it is shared and compiled once because it runs on every chunk
    /// during deduplication.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex _whitespacePattern
        = new(@"\s+", System.Text.RegularExpressions.RegexOptions.Compiled | System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    /// <summary>
    /// Elimina los chunks con contenido idéntico, conservando la primera aparición y reordenando los índices.
    /// El documento fuente no se modifica; solo se evita indexar el mismo contenido varias veces.
    /// </summary>
    /// <returns>Número de chunks descartados.</returns>
    private static int DeduplicateChunks(List<DocumentChunk> chunks)
    {
        // HashSet sobre el contenido normalizado (espacios colapsados + minúsculas) en lugar de
        // comparar cada chunk con todos los anteriores (evita O(n²) en documentos largos).
        var vistos = new HashSet<string>(StringComparer.Ordinal);
        var unicos = new List<DocumentChunk>(chunks.Count);

        foreach (var chunk in chunks)
        {
            // The key collapses whitespace runs, trims and lowercases with the invariant culture,
            // so "Art. 1\n  Texto" and "art. 1 texto" collide and only the first is kept.
            var clave = _whitespacePattern.Replace(chunk.Content, " ").Trim().ToLowerInvariant();

            if (vistos.Add(clave))
            {
                // Survivors are renumbered by their new position, e.g. indexes 0, 1 and 2, where 1
                // is a duplicate of 0, become 0 and 1; the chunk objects themselves are changed.
                chunk.ChunkIndex = unicos.Count;
                unicos.Add(chunk);
            }
        }

        var descartados = chunks.Count - unicos.Count;
        // The caller's list is refilled in place, so the reference the pipeline holds sees only
        // the survivors.
        chunks.Clear();
        chunks.AddRange(unicos);
        return descartados;
    }

    private static string ConstruirTextoEmbedding(DocumentChunk chunk, bool usarPrefijoContextual)
    {
        if (!DebeAplicarPrefijoContextual(chunk, usarPrefijoContextual))
        {
            return chunk.Content;
        }

        // A context path P and content C give the text "P\n\nC".
        return $"{chunk.ContextPath}\n\n{chunk.Content}";
    }

    /// <summary>
    /// The prefix applies only when the option is on and the chunk has a non-blank context path;
    /// otherwise the content is embedded alone.
    /// </summary>
    private static bool DebeAplicarPrefijoContextual(DocumentChunk chunk, bool usarPrefijoContextual)
        => usarPrefijoContextual && !string.IsNullOrWhiteSpace(chunk.ContextPath);
}
