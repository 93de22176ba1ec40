/*
 * Answers a retrieval request for a client and identity by embedding the query text, running a
 * vector search in the store, and optionally passing the hits through two further stages. The
 * first optional stage asks a language model to reorder the hits. The second widens each hit with
 * the chunks just before and after it in the same document. Each stage takes the previous stage's
 * list, so the order of calls in RetrieveAsync is the pipeline order. The stage methods are
 * protected virtual, so a subclass can replace any one of them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using ValdeMex.LLM;
using ValdeMex.LLM.Interfaces;
using ValdeMex.Rag.Interfaces;
using ValdeMex.Rag.Models;

namespace ValdeMex.Rag;

public class DefaultRagRetriever : IRagRetriever
{
    private readonly IEmbeddingService _embeddingService;
    private readonly IRagStore _store;
    private readonly ILLMService? _llmService;
    private readonly ILogger<DefaultRagRetriever> _logger;
    /// <summary>
    /// Model name used for reranking when the request gives no RerankModel.
    /// </summary>
    private const string DefaultRerankModel = "gpt-4o-mini";

    /// <summary>
    /// Without a language model service reranking is skipped with a warning, and without a logger a
    /// no-op logger is used.
    /// </summary>
    public DefaultRagRetriever(IEmbeddingService embeddingService, IRagStore store)
        : this(embeddingService, store, null, null)
    {
    }

    public DefaultRagRetriever(
        IEmbeddingService embeddingService, 
        IRagStore store,
        ILLMService? llmService,
        ILogger<DefaultRagRetriever>? logger)
    {
        _embeddingService = embeddingService ?? throw new ArgumentNullException(nameof(embeddingService));
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _llmService = llmService;
        _logger = logger ?? Microsoft.Extensions.Logging.Abstractions.NullLogger<DefaultRagRetriever>.Instance;
    }

    /// <summary>
    /// Rejects a ClientId of zero or below and a blank Identidad or Query before any service is
    /// called. TotalCandidates is the count of the final list, after reranking and stitching, not
    /// the raw search count.
    /// </summary>
    public virtual async Task<RagRetrievalResult> RetrieveAsync(
        RagRetrievalRequest request, 
        CancellationToken ct = default)
    {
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

        var queryEmbedding = await GenerateQueryEmbeddingAsync(request.Query, ct);

        var rawResults = await SearchChunksAsync(
            request.ClientId,
            request.Identidad,
            request.CollectionId,
            queryEmbedding,
            request.TopK,
            request.Filters,
            ct);

        // Reranking runs before stitching, so the model judges the unstitched chunk text.
        var results = request.UseReranking 
            ? await ApplyRerankingAsync(request, rawResults, ct)
            : rawResults;

        // Stitching rebuilds the list ordered by Score descending, so when both options are on,
        // the returned order follows the search scores rather than the reranked order.
        results = request.UseStitching
            ? await ApplyChunkStitchingAsync(
                request.ClientId,
                request.Identidad,
                request.CollectionId,
                results,
                ct)
            : results;

        return new RagRetrievalResult
        {
            ClientId = request.ClientId,
            Identidad = request.Identidad,
            Query = request.Query,
            Results = results,
            TotalCandidates = results.Count
        };
    }

    protected virtual async Task<float[]> GenerateQueryEmbeddingAsync(
        string query, 
        CancellationToken ct)
    {
        return await _embeddingService.EmbedAsync(query, ct);
    }

    protected virtual async Task<IReadOnlyList<RagSearchResult>> SearchChunksAsync(
        int clientId, 
        string identidad, 
        Guid collectionId, 
        float[] queryEmbedding, 
        int topK, 
        RagSearchFilters? filters, 
        CancellationToken ct)
    {
        return await _store.SearchAsync(clientId, identidad, collectionId, queryEmbedding, topK, filters, ct);
    }

    /// <summary>
    /// Every failure path returns the input list unchanged: no model service, an unsuccessful or
    /// empty reply, an unparseable reply, or any exception other than cancellation.
    /// </summary>
    protected virtual async Task<IReadOnlyList<RagSearchResult>> ApplyRerankingAsync(
        RagRetrievalRequest request,
        IReadOnlyList<RagSearchResult> results,
        CancellationToken ct)
    {
        if (_llmService == null)
        {
            _logger.LogWarning(
                "Reranking solicitado pero ILLMService no esta configurado. Retornando orden original.");
            return results;
        }

        // A list of zero or one hit has nothing to reorder, so no model call is made.
        if (results.Count < 2)
        {
            return results;
        }

        try
        {
            var originalTop1 = results[0].ChunkId;
            var prompt = BuildRerankingPrompt(request.Query, results);
            
            // Temperature 0 keeps the ranking as repeatable as the provider allows. MaxTokens 100
            // caps the reply, which is expected to be only an index array.
            var llmRequest = new GenericRequest
            {
                Provider = request.RerankProvider,
                Model = request.RerankModel ?? DefaultRerankModel,
                Prompt = prompt,
                Temperature = 0,
                MaxTokens = 100,
                UseStructuredOutput = false
            };

            var llmResponse = await _llmService.ChatCompletionAsync(llmRequest, ct);

            if (!llmResponse.Success || string.IsNullOrWhiteSpace(llmResponse.Content))
            {
                _logger.LogWarning(
                    "Reranking LLM call failed: {Error}. Retornando orden original.", 
                    llmResponse.ErrorMessage ?? "Empty response");
                return results;
            }

            var rankedIndices = ParseRerankingResponse(llmResponse.Content, results.Count);
            
            if (rankedIndices == null || rankedIndices.Count == 0)
            {
                _logger.LogWarning("No se pudo parsear la respuesta de reranking. Retornando orden original.");
                return results;
            }

            var rerankedResults = new List<RagSearchResult>();
            // The parsed indices are already range-checked, and Distinct keeps only the first
            // mention of a repeated index. With 3 hits and a reply of [2, 0, 2], the list starts
            // as hit 2 then hit 0.
            foreach (var index in rankedIndices.Distinct())
            {
                if (index >= 0 && index < results.Count)
                {
                    rerankedResults.Add(results[index]);
                }
            }

            // Any hit the model left out is appended in its original relative order. Continuing
            // the example, hit 1 follows, giving [2, 0, 1], so no hit is ever dropped.
            var includedIndices = new HashSet<int>(rankedIndices);
            for (int i = 0; i < results.Count; i++)
            {
                if (!includedIndices.Contains(i))
                {
                    rerankedResults.Add(results[i]);
                }
            }

            if (rerankedResults.Count > 0 && rerankedResults[0].ChunkId != originalTop1)
            {
                _logger.LogInformation(
                    "Reranking cambio Top 1: {OldTop1} -> {NewTop1} para query: {Query}",
                    originalTop1, rerankedResults[0].ChunkId, request.Query);
            }

            return rerankedResults;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "Error durante reranking semantico. Retornando orden original.");
            return results;
        }
    }

    /// <summary>
    /// Each hit is labelled with its position in the list, which is the index the model must
    /// return. Content over 500 characters is cut to its first 500 plus an ellipsis to bound prompt
    /// size.
    /// </summary>
    private static string BuildRerankingPrompt(string query, IReadOnlyList<RagSearchResult> results)
    {
        var sb = new System.Text.StringBuilder();
        
        for (int i = 0; i < results.Count; i++)
        {
            var content = results[i].Content;
            if (content.Length > 500)
            {
                content = content[..500] + "...";
            }
            sb.AppendLine($"[{i}] {content}");
            sb.AppendLine();
        }

        return $@"Analiza la relevancia de los siguientes fragmentos para la pregunta: ""{query}""

Fragmentos:
{sb}
Responde UNICAMENTE con un array JSON de numeros enteros representando los indices de los fragmentos ordenados por relevancia (de mayor a menor relevancia).
Ejemplo de formato de respuesta: [2, 0, 1]

Array JSON ordenado por relevancia:";
    }

    /// <summary>
    /// Takes the text from the first '[' to the last ']', so surrounding prose in the reply is
    /// tolerated. A reply of "Orden: [1, 0]" yields [1, 0]. Elements that are not integers make
    /// deserialization throw, and that gives null.
    /// </summary>
    private List<int>? ParseRerankingResponse(string response, int maxIndex)
    {
        try
        {
            var trimmed = response.Trim();
            
            var startIndex = trimmed.IndexOf('[');
            var endIndex = trimmed.LastIndexOf(']');
            
            if (startIndex == -1 || endIndex == -1 || endIndex <= startIndex)
            {
                _logger.LogDebug("No se encontro array JSON en respuesta de reranking: {Response}", response);
                return null;
            }

            var jsonArray = trimmed.Substring(startIndex, endIndex - startIndex + 1);
            var indices = System.Text.Json.JsonSerializer.Deserialize<List<int>>(jsonArray);

            if (indices == null || indices.Count == 0)
            {
                return null;
            }

            // Indices outside 0..maxIndex-1 are dropped silently. Null is returned only when none
            // survive, so a partly valid reply is still used.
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
    /// Makes one store call per distinct document among the hits, and only when that document has
    /// neighbour indices to fetch. Each hit is copied into a new result with stitched Content and
    /// every other field carried over.
    /// </summary>
    protected virtual async Task<IReadOnlyList<RagSearchResult>> ApplyChunkStitchingAsync(
        int clientId,
        string identidad,
        Guid collectionId,
        IReadOnlyList<RagSearchResult> results,
        CancellationToken ct)
    {
        if (results.Count == 0)
        {
            return results;
        }

        var groupedByDocument = results
            .GroupBy(r => r.DocumentId)
            .ToDictionary(g => g.Key, g => g.ToList());

        var enrichedResults = new List<RagSearchResult>();

        foreach (var (documentId, documentResults) in groupedByDocument)
        {
            var chunkIndices = documentResults.Select(r => r.ChunkIndex).ToHashSet();

            var neighborIndices = new HashSet<int>();
            // Collects index-1 (only when above zero) and index+1 for every hit. Index+1 may lie
            // past the document's last chunk, in which case the store is expected to return
            // nothing for it.
            foreach (var index in chunkIndices)
            {
                if (index > 0)
                {
                    neighborIndices.Add(index - 1);
                }
                neighborIndices.Add(index + 1);
            }
            // Indices that are themselves hits are removed, so adjacent hits are not fetched again
            // and are not stitched into each other. With hits at 3 and 4, only 2 and 5 are
            // requested. Chunk 3 gets 2 before it and chunk 4 gets 5 after it.
            neighborIndices.ExceptWith(chunkIndices);

            var adjacentChunks = new Dictionary<int, RagChunk>();
            if (neighborIndices.Count > 0)
            {
                var neighbors = await _store.GetChunksByDocumentIndicesAsync(
                    clientId,
                    identidad,
                    collectionId,
                    documentId,
                    neighborIndices,
                    ct);

                foreach (var neighbor in neighbors)
                {
                    // Keyed by ChunkIndex so BuildStitchedContent can look up the chunks at
                    // index-1 and index+1 directly. A repeated index keeps the last chunk
                    // returned.
                    adjacentChunks[neighbor.ChunkIndex] = neighbor;
                }
            }

            foreach (var result in documentResults)
            {
                var stitchedContent = BuildStitchedContent(result, adjacentChunks);

                enrichedResults.Add(new RagSearchResult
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
                });
            }
        }

        return enrichedResults.OrderByDescending(r => r.Score).ToList();
    }

    private static string BuildStitchedContent(
        RagSearchResult result,
        Dictionary<int, RagChunk> adjacentChunks)
    {
        // Produces previous context, the hit's own text, then next context, separated by blank
        // lines. Each neighbour is wrapped in a marker so the boundary of the original hit stays
        // visible. A missing neighbour simply adds no part.
        var parts = new List<string>();

        if (adjacentChunks.TryGetValue(result.ChunkIndex - 1, out var prevChunk))
        {
            parts.Add($"[...contexto previo...]\n{prevChunk.Content}");
        }

        parts.Add(result.Content);

        if (adjacentChunks.TryGetValue(result.ChunkIndex + 1, out var nextChunk))
        {
            parts.Add($"{nextChunk.Content}\n[...contexto siguiente...]");
        }

        return string.Join("\n\n", parts);
    }
}
