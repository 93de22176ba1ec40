/*
 * Retrieves chunks for a query, always scoped to the request's client and identity, through a
 * fixed pipeline driven from RetrieveAsync. An agent may first rewrite the query and add metadata
 * filters, and an LLM may then add alternative phrasings. Every phrasing is embedded and searched
 * in the store concurrently, and the hits are fused by chunk id, keeping the best score. Behind
 * separate request flags, the hits can then be swapped for their parent chunks, reordered by an
 * LLM, graded by an evaluator agent and stitched with neighbouring chunks of the same document.
 * When an optional collaborator is absent, its step logs a warning (or silently does nothing) and
 * passes results through unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using ValdeMex.LLM.Interfaces;
using ValdeMex.Rag.Interfaces;
using ValdeMex.Rag.Models;
using ValdeMex.Rag.Querying;
using ValdeMex.Rag.Agents;

namespace ValdeMex;

/// <summary>
/// Implementacion por defecto del RAG retriever que utiliza embeddings
/// y busqueda vectorial en el store, respetando ClientId e Identidad.
/// Incluye soporte para Query Expansion.
/// </summary>
public class DefaultRagRetriever : IRagRetriever
{
    /// <summary>
    /// Required collaborators; the constructor throws ArgumentNullException if either is null.
    /// </summary>
    private readonly IEmbeddingService _embeddingService;
    private readonly IRagStore _store;
    /// <summary>
    /// Shared by query expansion and reranking; when null, both steps log a warning and leave the
    /// results as they are.
    /// </summary>
    private readonly ILLMService? _llmService;
    /// <summary>
    /// Optional agents for the self-querying and CRAG steps; each step is skipped with a warning
    /// when its agent is null.
    /// </summary>
    private readonly ISelfQueryingAgent? _selfQueryingAgent;
    private readonly ICragEvaluatorAgent? _cragEvaluatorAgent;
    /// <summary>
    /// Never null after construction, because a missing logger is replaced by NullLogger.
    /// </summary>
    private readonly ILogger<DefaultRagRetriever> _logger;

    /// <summary>
    /// Fallback model name for both query expansion and reranking, used when the request leaves
    /// ExpansionModel or RerankModel null.
    /// </summary>
    private const string DefaultRerankModel = "gpt-5-mini";

    /// <summary>
    /// Builds a retriever with no LLM, agents or logger, so expansion, reranking, self-querying and
    /// CRAG requests are all passed through, and their warnings go to NullLogger.
    /// </summary>
    public DefaultRagRetriever(IEmbeddingService embeddingService, IRagStore store)
        : this(embeddingService, store, null, null, null, null)
    {
    }

    public DefaultRagRetriever(IEmbeddingService embeddingService, IRagStore store, ILLMService? llmService,
        ILogger<DefaultRagRetriever>? logger,
        ISelfQueryingAgent? selfQueryingAgent = null,
        ICragEvaluatorAgent? cragEvaluatorAgent = null)
    {
        _embeddingService = embeddingService ?? throw new ArgumentNullException(nameof(embeddingService));
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _llmService = llmService;
        _logger = logger ?? NullLogger<DefaultRagRetriever>.Instance;
        _selfQueryingAgent = selfQueryingAgent;
        _cragEvaluatorAgent = cragEvaluatorAgent;
    }

    /// <inheritdoc />
    public virtual async Task<RagRetrievalResult> RetrieveAsync(
        RagRetrievalRequest request,
        CancellationToken ct = default)
    {
        // Validation runs before any embedding, store or LLM call; ClientId must be at least 1,
        // and Identidad and Query must not be blank.
        if (request.ClientId <= 0)
        {
            throw new ArgumentException("ClientId must be greater than zero.", nameof(request));
        }

        if (string.IsNullOrWhiteSpace(request.Identidad))
        {
            throw new ArgumentException("Identidad is required.", nameof(request));
        }

        if (string.IsNullOrWhiteSpace(request.Query))
        {
            throw new ArgumentException("Query is required.", nameof(request));
        }

        // Step 0: Self-Querying
        if (request.UseSelfQuerying)
        {
            if (_selfQueryingAgent == null)
            {
                _logger.LogWarning("Self-Querying solicitado pero ISelfQueryingAgent no esta inyectado. Omitiendo.");
            }
            else
            {
                // The agent's OptimizedQuery overwrites request.Query on the caller's object, so
                // expansion, embedding, the reranking prompt, CRAG grading and the returned Query
                // all use the rewritten text.
                var sqResult = await _selfQueryingAgent.ExtractFiltersAsync(request.Query, request.SelfQueryingSchema, ct)
                                                       .ConfigureAwait(false);
                
                // Sobrescribir query original por la optimizada
                request.Query = sqResult.OptimizedQuery;
                
                // Extracted filters are appended after any existing AdvancedFilters in a new list;
                // Filters is created when it is null.
                if (sqResult.ExtractedFilters.Count > 0)
                {
                    request.Filters ??= new RagSearchFilters();
                    var advFilters = new List<MetadataFilter>();
                    if (request.Filters.AdvancedFilters != null)
                        advFilters.AddRange(request.Filters.AdvancedFilters);
                    
                    advFilters.AddRange(sqResult.ExtractedFilters);
                    request.Filters.AdvancedFilters = advFilters;
                    _logger.LogInformation("Self-Querying infirio {Count} filtros dinámicos.", sqResult.ExtractedFilters.Count);
                }
            }
        }

        // The main query is always searched first, and expansions are appended after it; with no
        // expansions, exactly one search runs.
        var queriesToSearch = new List<string> { request.Query };

        // Step 1: Generate expanded queries if QueryExpansion is enabled
        if (request.UseQueryExpansion)
        {
            // A null or empty expansion result leaves the single-query search in place, so an
            // expansion failure never stops retrieval.
            var expandedQueries = await GenerateExpandedQueriesAsync(request, ct).ConfigureAwait(false);
            if (expandedQueries != null && expandedQueries.Count > 0)
            {
                queriesToSearch.AddRange(expandedQueries);
                _logger.LogInformation(
                    "Query Expansion genero {Count} consultas alternativas",
                    expandedQueries.Count);
            }
        }

        // Step 2: Parallel Multi-Query Search & RAG-Fusion
        var searchTasks = queriesToSearch.Select(async query =>
        {
            // Generate embedding for query variant
            var queryEmbedding = await GenerateQueryEmbeddingAsync(query, request, ct).ConfigureAwait(false);

            // Execute vector search for query variant
            return await SearchChunksAsync(
                request.ClientId,
                request.Identidad,
                request.CollectionId,
                queryEmbedding,
                request.TopK,
                request.Filters,
                ct,
                keywordQuery: request.UseHybridSearch ? query : null,
                hybridWeight: request.HybridSearchWeight).ConfigureAwait(false);
        });

        // One embed-then-search task runs per query variant, each asking for TopK hits; with
        // hybrid search, each variant is also its own keyword query. An exception in any task
        // propagates and ends the retrieval.
        var resultsArrays = await Task.WhenAll(searchTasks).ConfigureAwait(false);
        // Fusion trims back to TopK; for example, one query plus three expansions with TopK 5
        // gives up to 20 hits but returns at most 5 distinct chunks.
        var fusedResults = FuseSearchResults(resultsArrays, request.TopK);

        // Step 2.5: Small-to-Big Retrieval
        if (request.UseSmallToBig)
        {
            // Runs after fusion and before reranking, so the reranker and the grader see parent
            // content rather than the small chunks.
            fusedResults = await ApplySmallToBigRetrievalAsync(
                request.ClientId,
                request.Identidad,
                request.CollectionId,
                fusedResults,
                ct).ConfigureAwait(false);
        }

        // Step 3: Apply semantic reranking if enabled
        IReadOnlyList<RagSearchResult> rerankedResults;
        // Reranking only reorders; the fused results come back with the same count, including on
        // any LLM failure.
        if (request.UseReranking)
        {
            rerankedResults = await ApplyRerankingAsync(request, fusedResults, ct).ConfigureAwait(false);
        }
        else
        {
            rerankedResults = fusedResults;
        }

        // Step 3.5: CRAG Evaluation (Document Grader)
        IReadOnlyList<RagSearchResult> gradedResults;
        // The grader runs only when both the flag is set and the agent is present; it receives the
        // possibly rewritten query and may return fewer results.
        if (request.UseCragEvaluation && _cragEvaluatorAgent != null)
        {
            gradedResults = await _cragEvaluatorAgent.EvaluateAndFilterAsync(request.Query, rerankedResults, ct).ConfigureAwait(false);
        }
        else
        {
            gradedResults = rerankedResults;
            if (request.UseCragEvaluation && _cragEvaluatorAgent == null)
            {
                _logger.LogWarning("Evaluación CRAG solicitada pero ICragEvaluatorAgent no está inyectado.");
            }
        }

        // Step 4: Apply Chunk Stitching if enabled
        IReadOnlyList<RagSearchResult> finalResults;
        // Stitching runs last, so it works on the final set and order, and neighbour text is never
        // seen by the reranker or the grader.
        if (request.UseStitching)
        {
            finalResults = await ApplyChunkStitchingAsync(
                request.ClientId,
                request.Identidad,
                request.CollectionId,
                gradedResults,
                ct).ConfigureAwait(false);
        }
        else
        {
            finalResults = gradedResults;
        }

        // TotalCandidates is the count after fusion, filtering and grading, not the number of raw
        // hits from all searches.
        return new RagRetrievalResult
        {
            ClientId = request.ClientId,
            Identidad = request.Identidad,
            Query = request.Query,
            Results = finalResults,
            TotalCandidates = finalResults.Count
        };
    }

    /// <summary>
    /// Genera el embedding vectorial para la consulta de usuario.
    /// </summary>
    protected virtual async Task<float[]> GenerateQueryEmbeddingAsync(
        string query,
        CancellationToken ct)
    {
        // RetrieveAsync uses the overload below, which also passes client and identity context.
        return await _embeddingService.EmbedAsync(query, ct).ConfigureAwait(false);
    }

    protected virtual async Task<float[]> GenerateQueryEmbeddingAsync(
        string query,
        RagRetrievalRequest request,
        CancellationToken ct)
    {
        // Tags the embedding request as a query embedding for this client and identity.
        return await _embeddingService.EmbedAsync(
            query,
            new EmbeddingRequestContext(EmbeddingPurpose.Consulta, request.ClientId, request.Identidad),
            ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Genera consultas alternativas usando un LLM (Query Expansion).
    /// </summary>
    protected virtual async Task<IReadOnlyList<string>?> GenerateExpandedQueriesAsync(
        RagRetrievalRequest request,
        CancellationToken ct)
    {
        // Without an LLM, expansion returns null and RetrieveAsync searches only the main query.
        if (_llmService == null)
        {
            _logger.LogWarning("Query Expansion solicitado pero ILLMService no esta configurado.");
            return null;
        }

        // Any exception but cancellation is logged and turned into null, so retrieval continues
        // with the single query.
        try
        {
            // The prompt asks for MaxExpandedQueries phrasings as a bare JSON array of strings,
            // and inserts the user query verbatim between quotes.
            var prompt =
            $"Genera {request.MaxExpandedQueries} formulaciones alternativas para la siguiente consulta de busqueda.\n" +
            $"El objetivo es maximizar la probabilidad de encontrar documentos relevantes utilizando sinonimos, enfoques abstractos o resolviendo variaciones de vocabulario de la consulta.\n" +
            $"NO respondas nada mas, DEBES DEVOLVER UNICAMENTE un array JSON plano de strings.\n\n" +
            $"Consulta original: \"{request.Query}\"\n\n" +
            $"Array JSON:";

            // A temperature of 0.7 favours varied wording, and MaxTokens caps the reply at 500;
            // the model falls back to DefaultRerankModel.
            var completionRequest = new ValdeMex.GenericRequest 
            {
                Provider = request.ExpansionProvider,
                Model = request.ExpansionModel ?? DefaultRerankModel,
                Prompt = prompt,
                Temperature = 0.7f,
                UseStructuredOutput = false,
                MaxTokens = 500,
                EnableThinking = false
            };

            var response = await _llmService.ChatCompletionAsync(completionRequest, ct).ConfigureAwait(false);

            // A failed call or blank content yields null instead of an exception.
            if (!response.Success || string.IsNullOrWhiteSpace(response.Content))
            {
                _logger.LogWarning("LLM call para Query Expansion fallo: {Error}", response.ErrorMessage);
                return null;
            }

            // The count is capped again while parsing, because the model may return more items
            // than it was asked for.
            return ParseExpandedQueriesResponse(response.Content!, request.MaxExpandedQueries);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError("Excepcion inesperada al generar expansiones de consulta: {Error}",
                ValdeMex.Helpers.SafeLog.Redact(ex));
            return null;
        }
    }

    /// <summary>
    /// Parsea la respuesta del LLM buscando el array JSON plano de consultas expandidas.
    /// </summary>
    private List<string>? ParseExpandedQueriesResponse(string response, int maxQueries)
    {
        try
        {
            // The text from the first '[' to the last ']' is taken, so prose around the array is
            // tolerated; for example, Aqui: ["a","b"] fin yields a and b.
            var trimmed = response.Trim();
            var startIndex = trimmed.IndexOf('[');
            var endIndex = trimmed.LastIndexOf(']');

            // A reply with no bracket pair, or with ']' before '[', returns null.
            if (startIndex == -1 || endIndex == -1 || endIndex <= startIndex)
            {
                _logger.LogDebug("No se encontro array JSON en respuesta de Query Expansion: {Response}", response);
                return null;
            }

            var jsonStr = trimmed.Substring(startIndex, endIndex - startIndex + 1);
            // Only JsonException is caught here; any other exception reaches the catch in
            // GenerateExpandedQueriesAsync, which logs it and returns null.
            var expanded = ValdeMex.Helpers.HardenedJson.Deserialize<List<string>>(jsonStr);

            // Blank entries are dropped before Take, so up to maxQueries non-blank strings remain;
            // a phrasing equal to the main query is kept and searched again.
            return expanded?
                .Where(q => !string.IsNullOrWhiteSpace(q))
                .Take(maxQueries)
                .ToList();
        }
        catch (System.Text.Json.JsonException ex)
        {
            _logger.LogDebug(ex, "Error parseando JSON de Query Expansion: {Response}", response);
            return null;
        }
    }

    /// <summary>
    /// Fusiona los arrays de resultados paralelos conservando el mayor score de cada chunk.
    /// </summary>
    protected virtual IReadOnlyList<RagSearchResult> FuseSearchResults(
        IReadOnlyList<RagSearchResult>[] resultsArrays,
        int topK)
    {
        // Max-score fusion keyed by ChunkId: the whole result object with the highest score wins,
        // and on equal scores the first one seen is kept (strict >).
        var scoreMap = new Dictionary<Guid, RagSearchResult>();

        foreach (var results in resultsArrays)
        {
            foreach (var res in results)
            {
                // For example, if chunk A scores 0.8 for the main query and 0.9 for an expansion,
                // the 0.9 entry is kept.
                if (!scoreMap.TryGetValue(res.ChunkId, out var existing) || res.Score > existing.Score)
                {
                    scoreMap[res.ChunkId] = res;
                }
            }
        }

        // Scores from different query variants are compared directly, then sorted in descending
        // order and cut to topK.
        return scoreMap.Values
            .OrderByDescending(r => r.Score)
            .Take(topK)
            .ToList();
    }

    /// <summary>
    /// Performs Parent Document (Small-to-Big) Retrieval: reemplaza chunks granulares pequeños
    /// por sus bloques contextuales padre más grandes.
    /// </summary>
    protected virtual async Task<IReadOnlyList<RagSearchResult>> ApplySmallToBigRetrievalAsync(
        int clientId,
        string identidad,
        Guid collectionId,
        IReadOnlyList<RagSearchResult> results,
        CancellationToken ct)
    {
        // An empty input returns immediately, without a store call.
        if (results.Count == 0) return results;

        var parentIdsToFetch = new HashSet<Guid>();

        foreach (var res in results)
        {
            // A hit takes part only if its metadata has a parentId value that parses as a Guid;
            // otherwise it is treated as a standalone chunk.
            if (res.Metadata.TryGetValue("parentId", out var parentIdStr) && Guid.TryParse(parentIdStr, out var parentId))
            {
                parentIdsToFetch.Add(parentId);
            }
        }

        if (parentIdsToFetch.Count == 0)
        {
            return results;
        }

        // All distinct parents are fetched in one store call, scoped to the same client, identity
        // and collection.
        var fetchedParentChunks = await _store.GetChunksByIdsAsync(
            clientId,
            identidad,
            collectionId,
            parentIdsToFetch,
            ct).ConfigureAwait(false);

        // Each returned chunk Id must be unique, since ToDictionary throws on a duplicate key.
        var parentMap = fetchedParentChunks.ToDictionary(p => p.Id);

        // Output keeps the incoming score order, with each parent placed at the position of its
        // first child hit.
        var finalResults = new List<RagSearchResult>(results.Count);
        var includedParents = new HashSet<Guid>();

        foreach (var res in results)
        {
            if (res.Metadata.TryGetValue("parentId", out var parentIdStr) && Guid.TryParse(parentIdStr, out var parentId))
            {
                // A child whose parent was not returned by the store is kept as it is.
                if (parentMap.TryGetValue(parentId, out var parentChunk))
                {
                    // Si ya hemos agregado este padre expandido, lo omitimos para evitar redundancia
                    if (!includedParents.Contains(parentId))
                    {
                        includedParents.Add(parentId);

                        // The expanded result takes the parent's id, content and metadata, but
                        // keeps the child's score and its ClientId and Identidad.
                        var expandedRes = new RagSearchResult
                        {
                            ChunkId = parentChunk.Id,
                            ClientId = res.ClientId,
                            Identidad = res.Identidad,
                            DocumentId = parentChunk.DocumentId,
                            ChunkIndex = parentChunk.ChunkIndex,
                            Content = parentChunk.Content,
                            Score = res.Score,
                            LocalTitle = parentChunk.LocalTitle,
                            Summary = parentChunk.Summary,
                            Metadata = parentChunk.Metadata
                        };

                        // For example, hits [c1 (parent P), x, c2 (parent P)] become [P with c1's
                        // score, x], because c2 finds P already included.
                        finalResults.Add(expandedRes);
                    }
                }
                else
                {
                    finalResults.Add(res);
                }
            }
            // A hit that is itself a parent counts as included: it is added once, whichever way
            // it is reached first.
            else if (includedParents.Add(res.ChunkId))
            {
                finalResults.Add(res);
            }
        }

        return finalResults;
    }

    /// <summary>
    /// Busca chunks usando el store proporcionado.
    /// </summary>
    protected virtual async Task<IReadOnlyList<RagSearchResult>> SearchChunksAsync(
        int clientId,
        string identidad,
        Guid collectionId,
        float[] queryEmbedding,
        int topK,
        RagSearchFilters? filters,
        CancellationToken ct,
        string? keywordQuery = null,
        float hybridWeight = 0.5f)
    {
        // Thin pass-through to the store; a null keywordQuery is what RetrieveAsync sends when
        // hybrid search is off, and hybridWeight defaults to 0.5.
        return await _store.SearchAsync(
            clientId,
            identidad,
            collectionId,
            queryEmbedding,
            topK,
            filters,
            ct,
            keywordQuery,
            hybridWeight).ConfigureAwait(false);
    }

    /// <summary>
    /// Aplica reranking semantico usando un LLM.
    /// </summary>
    protected virtual async Task<IReadOnlyList<RagSearchResult>> ApplyRerankingAsync(
        RagRetrievalRequest request,
        IReadOnlyList<RagSearchResult> results,
        CancellationToken ct)
    {
        // Every early exit and the catch below return the input list unchanged, so reranking can
        // only reorder and never drops results.
        if (_llmService == null)
        {
            _logger.LogWarning("Reranking solicitado pero ILLMService no esta configurado. Retornando orden original.");
            return results;
        }

        // With zero or one result there is nothing to reorder, and no LLM call is made.
        if (results.Count < 2)
        {
            // No tiene sentido reranquear un solo resultado
            return results;
        }

        try
        {
            // Guardar el Top 1 original para comparar si el reranking cambia el orden
            var originalTop1 = results[0].ChunkId;

            // The prompt numbers fragments by their zero-based position in results; these
            // positions are the indices the model must return.
            var prompt = BuildRerankingPrompt(request.Query, results);

            // Temperature 0 aims for a repeatable ordering, and the 100-token cap leaves room only
            // for the index array.
            var completionRequest = new GenericRequest
            {
                Provider = request.RerankProvider,
                Model = request.RerankModel ?? DefaultRerankModel,
                Prompt = prompt,
                Temperature = 0f,
                MaxTokens = 100,
                UseStructuredOutput = false
            };

            var response = await _llmService.ChatCompletionAsync(completionRequest, ct).ConfigureAwait(false);

            if (!response.Success || string.IsNullOrWhiteSpace(response.Content))
            {
                _logger.LogWarning("Reranking LLM call failed: {Error}. Retornando orden original.", response.ErrorMessage ?? "Empty response");
                return results;
            }

            // Parsear la respuesta JSON: array de índices ordenados por relevancia
            var rankedIndices = ParseRerankingResponse(response.Content!, results.Count);
            // Null means no array was found, the JSON was invalid or empty, or every index was out
            // of range.
            if (rankedIndices == null || rankedIndices.Count == 0)
            {
                _logger.LogWarning("No se pudo parsear la respuesta de reranking. Retornando orden original.");
                return results;
            }

            // Reordenar según los índices del LLM
            var reranked = new List<RagSearchResult>();
            // Distinct keeps the first occurrence of each index, so the model's order wins over
            // repeats.
            foreach (var idx in rankedIndices.Distinct())
            {
                if (idx >= 0 && idx < results.Count)
                {
                    reranked.Add(results[idx]);
                }
            }

            // Agregar cualquier resultado que no haya sido incluido en el ranking (por seguridad)
            var includedIndices = new HashSet<int>(rankedIndices);
            // Indices the model left out are appended in incoming order, so each input result
            // appears exactly once; for example, with 4 results and a reply of [2, 0, 2], the
            // output is r2, r0, r1, r3.
            for (int i = 0; i < results.Count; i++)
            {
                if (!includedIndices.Contains(i))
                {
                    reranked.Add(results[i]);
                }
            }

            // Log si el Top 1 cambió
            if (reranked.Count > 0 && reranked[0].ChunkId != originalTop1)
            {
                _logger.LogInformation(
                    "Reranking cambio Top 1: {OldTop1} -> {NewTop1} para query: {Query}",
                    originalTop1, reranked[0].ChunkId, request.Query);
            }

            return reranked;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation is excluded from the catch and propagates; any other error falls back
            // to the incoming order.
            _logger.LogError("Error durante reranking semantico. Retornando orden original: {Error}",
                ValdeMex.Helpers.SafeLog.Redact(ex));
            return results;
        }
    }

    /// <summary>
    /// Construye el prompt para reranking con fragmentos concisos.
    /// </summary>
    private static string BuildRerankingPrompt(string query, IReadOnlyList<RagSearchResult> results)
    {
        // Each fragment is cut to 500 characters, with "..." appended, to keep the prompt short;
        // the full content stays in the results.
        var fragmentsText = new System.Text.StringBuilder();
        for (int i = 0; i < results.Count; i++)
        {
            var content = results[i].Content;
            if (content.Length > 500)
            {
                content = content.Substring(0, 500) + "...";
            }
            // Each fragment is labelled with its index in square brackets and followed by a blank
            // line.
            fragmentsText.AppendLine($"[{i}] {content}");
            fragmentsText.AppendLine();
        }

        return $"Analiza la relevancia de los siguientes fragmentos para la pregunta: \"{query}\"\n\n" +
            $"Fragmentos:\n{fragmentsText}\n" +
            "Responde UNICAMENTE con un array JSON de numeros enteros representando los indices de los fragmentos ordenados por relevancia (de mayor a menor relevancia).\n" +
            "Ejemplo de formato de respuesta: [2, 0, 1]\n\n" +
            "Array JSON ordenado por relevancia:";
    }

    /// <summary>
    /// Parsea la respuesta del LLM buscando el array de índices ordenados por relevancia.
    /// </summary>
    private List<int>? ParseRerankingResponse(string response, int maxIndex)
    {
        try
        {
            // Limpiar la respuesta y buscar el array JSON
            var trimmed = response.Trim();

            // Buscar el array JSON en la respuesta (puede venir con texto adicional)
            var startIndex = trimmed.IndexOf('[');
            // As in expansion parsing, the text from the first '[' to the last ']' is read,
            // tolerating extra text around the array.
            var endIndex = trimmed.LastIndexOf(']');

            if (startIndex == -1 || endIndex == -1 || endIndex <= startIndex)
            {
                _logger.LogDebug("No se encontro array JSON en respuesta de reranking: {Response}", response);
                return null;
            }

            var jsonStr = trimmed.Substring(startIndex, endIndex - startIndex + 1);
            // A reply with non-integer items fails to deserialize, and the resulting JsonException
            // returns null.
            var indices = ValdeMex.Helpers.HardenedJson.Deserialize<List<int>>(jsonStr);

            if (indices == null || indices.Count == 0)
            {
                return null;
            }

            // Validar que los índices están dentro del rango válido
            var validIndices = indices.Where(i => i >= 0 && i < maxIndex).ToList();

            if (validIndices.Count == 0)
            {
                _logger.LogDebug("Todos los indices fuera de rango en respuesta: {Response}", response);
                return null;
            }

            return validIndices;
        }
        catch (System.Text.Json.JsonException ex)
        {
            _logger.LogDebug(ex, "Error parseando JSON de reranking: {Response}", response);
            return null;
        }
    }

    /// <summary>
    /// Aplica el Chunk Stitching descargando chunks adyacentes del documento
    /// y combinando el contenido contextual de forma transparente.
    /// </summary>
    protected virtual async Task<IReadOnlyList<RagSearchResult>> ApplyChunkStitchingAsync(
        int clientId,
        string identidad,
        Guid collectionId,
        IReadOnlyList<RagSearchResult> results,
        CancellationToken ct)
    {
        // An empty input returns immediately, without a store call.
        if (results.Count == 0) return results;

        // 1. Agrupar resultados por DocumentId para minimizar consultas a DB
        var documentsGroups = results
            .GroupBy(r => r.DocumentId)
            .ToDictionary(g => g.Key, g => g.ToList());

        // Keyed by reference, so every incoming result object maps to its own enriched copy even
        // if two compare equal, and the final projection can look up each input object.
        var enrichedResults = new Dictionary<RagSearchResult, RagSearchResult>(ReferenceEqualityComparer.Instance);

        // 2. Procesar cada grupo de documentos por separado
        foreach (var (docId, documentResults) in documentsGroups)
        {
            // Obtenemos los índices existentes en esta recuperación
            var foundIndices = documentResults.Select(r => r.ChunkIndex).ToHashSet();

            // Determinamos qué índices adyacentes buscar en la DB
            var adjacentIndices = new HashSet<int>();
            // Every found index contributes its previous (unless it is 0) and next index; for
            // example, found {3, 4} gives {2, 3, 4, 5}, and after excluding found indices, {2, 5}.
            foreach (var index in foundIndices)
            {
                if (index > 0) adjacentIndices.Add(index - 1);
                adjacentIndices.Add(index + 1);
            }

            // Excluir aquellos índices adyacentes que ya están recuperados
            adjacentIndices.ExceptWith(foundIndices);

            // 3. Recuperar de la DB los fragmentos contextuales (prev/next)
            var adjacentChunks = new Dictionary<int, RagChunk>();
            // One store call per document, and only when there are neighbours to fetch.
            if (adjacentIndices.Count > 0)
            {
                var chunksFromDb = await _store.GetChunksByDocumentIndicesAsync(
                    clientId,
                    identidad,
                    collectionId,
                    docId,
                    adjacentIndices,
                    ct).ConfigureAwait(false);

                // Chunks are keyed by ChunkIndex; a later chunk with the same index replaces an
                // earlier one.
                foreach (var c in chunksFromDb)
                {
                    adjacentChunks[c.ChunkIndex] = c;
                }
            }

            // 4. Construir el contenido enriquecido (stitched content)
            foreach (var result in documentResults)
            {
                // Neighbours that are themselves hits were not fetched, so they are not stitched
                // in; with hits 3 and 4, chunk 3 gets 2 before it and chunk 4 gets 5 after it.
                var stitchedContent = BuildStitchedContent(result, adjacentChunks);

                // Only Content changes; the id, score, metadata and other fields are copied from
                // the hit.
                enrichedResults[result] = new RagSearchResult
                {
                    ChunkId = result.ChunkId,
                    ClientId = result.ClientId,
                    Identidad = result.Identidad,
                    DocumentId = result.DocumentId,
                    ChunkIndex = result.ChunkIndex,
                    Content = stitchedContent,
                    LocalTitle = result.LocalTitle,
                    Summary = result.Summary,
                    Metadata = result.Metadata,
                    Score = result.Score
                };
            }
        }

        // Preservar el orden global recibido (fusion, reranking o evaluacion)
        return results.Select(r => enrichedResults[r]).ToList();
    }

    /// <summary>
    /// Construye el contenido combinado del chunk actual junto con su anterior y siguiente.
    /// </summary>
    private static string BuildStitchedContent(
        RagSearchResult result,
        Dictionary<int, RagChunk> adjacentChunks)
    {
        // A missing neighbour, such as one before index 0, past the document's end or not returned
        // by the store, is simply left out.
        var parts = new List<string>();

        // Obtener el fragmento anterior si existe en el mapa
        if (adjacentChunks.TryGetValue(result.ChunkIndex - 1, out var prev))
        {
            // Previous context is marked before its text and next context after it, so a reader
            // can tell neighbour text apart from the hit.
            parts.Add($"[...contexto previo...]\n{prev.Content}");
        }

        // Contenido actual
        parts.Add(result.Content);

        // Obtener el fragmento siguiente si existe en el mapa
        if (adjacentChunks.TryGetValue(result.ChunkIndex + 1, out var next))
        {
            parts.Add($"{next.Content}\n[...contexto siguiente...]");
        }

        // Parts are joined with a blank line; for example, with both neighbours the result is
        // previous block, blank line, hit content, blank line, next block.
        return string.Join("\n\n", parts);
    }
}
