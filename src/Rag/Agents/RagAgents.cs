/*
 * Two LLM-backed agents, each of which sends a zero-temperature, schema-constrained request
 * through ILLMService and reads the structured reply into a small decision class. The grading
 * agent sends one request per retrieved fragment, all running at once, and collects the fragments
 * it keeps in a shared concurrent bag. It then returns them sorted by score, and drops a fragment
 * only when the reply parses and marks it irrelevant. The routing agent sends one request per
 * query, with the collection list formatted into its system prompt, and turns any failed or
 * unreadable reply into a search-collection decision. In both agents cancellation propagates to
 * the caller, while other exceptions are logged and absorbed.
 */
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using ValdeMex.LLM.Interfaces;
using ValdeMex.Helpers;
using ValdeMex.Rag.Models;

namespace ValdeMex.Rag.Agents;

// ==========================================================
// CORRECTIVE RAG (CRAG) AGENT IMPLEMENTATION
// ==========================================================

public class CragEvaluationDecision
{
    /// <summary>
    /// Filled from the integer "relevance" field that the evaluator's JSON schema requires; the
    /// schema text labels 0, 1 and 2 as relevant, irrelevant and ambiguous.
    /// </summary>
    [JsonPropertyName("relevance")]
    public CragRelevanceScore Relevance { get; set; }

    [JsonPropertyName("reasoning")]
    public string Reasoning { get; set; } = string.Empty;
}

public class CragEvaluatorAgent : ICragEvaluatorAgent
{
    private readonly ILLMService _llmService;
    private readonly ILogger<CragEvaluatorAgent>? _logger;
    private readonly string _systemPrompt;
    private readonly LLMProvider _provider;
    private readonly string _model;

    public CragEvaluatorAgent(
        ILLMService llmService,
        ILogger<CragEvaluatorAgent>? logger = null)
        : this(llmService, logger, LLMProvider.OpenAI, "gpt-5-mini") { }

    public CragEvaluatorAgent(
        ILLMService llmService,
        ILogger<CragEvaluatorAgent>? logger,
        LLMProvider provider,
        string model = "gpt-5-mini")
    {
        _llmService = llmService ?? throw new ArgumentNullException(nameof(llmService));
        _logger = logger;
        _provider = provider;
        // A null, empty or whitespace model name falls back to the same default as the short
        // constructor, so requests never carry a blank model.
        _model = string.IsNullOrWhiteSpace(model) ? "gpt-5-mini" : model;

        // Built once per instance and reused unchanged for every fragment request, so all
        // fragments of a query are graded against identical instructions.
        _systemPrompt = @"
Eres un evaluador crítico de relevancia (Grader).
Debes evaluar si un documento devuelto por una base de datos vectorial es RELEVANTE o IRRELEVANTE para responder a una pregunta específica de un usuario.

Reglas Críticas de Inferencia:
1. Relevante = El documento contiene la respuesta, o parte de ella, o contexto directamente aplicable que evitará que el modelo final alucine.
2. Irrelevante = El documento no tiene relación y confundirá al modelo final.
3. Ambiguo = El documento tiene palabras clave relacionadas pero no responde directamente la pregunta (ej. habla del mismo tema macro, pero no del detalle pedido).

No te inventes la respuesta material, sólo JUZGA AL DOCUMENTO.
Tu salida debe ajustarse ESPECÍFICAMENTE al esquema JSON.
";
    }

    /// <summary>
    /// Null or empty input returns an empty array without any LLM call. Otherwise the result is the
    /// kept subset ordered by Score descending: inputs scored 0.9, 0.4 and 0.7, with the 0.4 one
    /// judged irrelevant, come back as 0.9 then 0.7.
    /// </summary>
    public async Task<IReadOnlyList<RagSearchResult>> EvaluateAndFilterAsync(
        string originalQuery,
        IReadOnlyList<RagSearchResult> retrievedResults,
        CancellationToken ct = default)
    {
        if (retrievedResults == null || retrievedResults.Count == 0)
            return Array.Empty<RagSearchResult>();

        if (_logger is not null)
            _logger.LogInformation("Iniciando evaluación CRAG para {Count} fragmentos obtenidos respecto a la pregunta '{Query}'",
                retrievedResults.Count, originalQuery);

        // One request per fragment, evaluated in parallel.
        var validResults = new System.Collections.Concurrent.ConcurrentBag<RagSearchResult>();

        // There is no concurrency limit, so N fragments mean N simultaneous LLM calls. If any call
        // is cancelled, WhenAll throws and the fragments already accepted are discarded with it.
        await Task.WhenAll(retrievedResults.Select(result => 
            EvaluateSingleChunkAsync(originalQuery, result, validResults, ct)
        )).ConfigureAwait(false);

        // Order by score descending
        var finalResults = validResults.OrderByDescending(r => r.Score).ToList();
        
        if (_logger is not null)
            _logger.LogInformation("CRAG finalizado: {Kept}/{Total} fragmentos retenidos como Gold Context", 
            finalResults.Count, retrievedResults.Count);

        return finalResults;
    }

    /// <summary>
    /// Reports its verdict by adding to the shared bag instead of returning a value. ConcurrentBag
    /// is what lets the many parallel tasks call Add at the same time.
    /// </summary>
    private async Task EvaluateSingleChunkAsync(
        string originalQuery, 
        RagSearchResult chunkData, 
        System.Collections.Concurrent.ConcurrentBag<RagSearchResult> accumulator,
        CancellationToken ct)
    {
        // The fragment content sits between --- delimiters after the question. Temperature 0 and
        // the 300-token cap keep the verdict short and repeatable.
        var request = new GenericRequest
        {
            Provider = _provider,
            Model = _model,
            SystemPrompt = _systemPrompt,
            Prompt = $"Pregunta Usuario: {originalQuery}\n\nDocumento a Evaluar:\n---\n{chunkData.Content}\n---",
            Temperature = 0.0,
            UseStructuredOutput = true,
            MaxTokens = 300,
            EnableThinking = false,
            JsonSchema = @"{""type"":""object"",""properties"":{""relevance"":{""type"":""integer"",""description"":""0=Relevant, 1=Irrelevant, 2=Ambiguous""},""reasoning"":{""type"":""string""}},""required"":[""relevance"",""reasoning""]}"
        };

        try
        {
            // A cancellation during this call is not caught below, so it surfaces from this method.
            var response = await _llmService.ChatCompletionAsync(request, ct).ConfigureAwait(false);
            
            // Only a successful reply that carries valid structured JSON is interpreted; any other
            // reply falls to the keep branch below.
            if (response.Success && response.IsValidJson == true && response.StructuredData != null)
            {
                var decision = response.StructuredData.ToObject<CragEvaluationDecision>();
                
                // Keep if Relevant or Ambiguous (to not lose too much context if it has small bits)
                // Discard if Irrelevant or if the decision could not be read
                if (decision != null && decision.Relevance != CragRelevanceScore.Irrelevant)
                {
                    accumulator.Add(chunkData);
                }
                else
                {
                    _logger?.LogDebug("CRAG descartó DocumentId: {DocId} por motivo: {Reason}", 
                        chunkData.DocumentId, decision?.Reasoning);
                }
            }
            else
            {
                // An unsuccessful or non-JSON reply keeps the fragment, just as the exception path
                // does, so an evaluator outage cannot empty the context.
                accumulator.Add(chunkData);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger?.LogError("Error al evaluar con CRAG el DocumentId: {DocId}: {Error}", 
                chunkData.DocumentId, SafeLog.Redact(ex));
            
            // Default to keep if evaluator fails
            accumulator.Add(chunkData);
        }
    }
}

// ==========================================================
// SEMANTIC ROUTER AGENT IMPLEMENTATION
// ==========================================================

public class RouterDecision
{
    /// <summary>
    /// Filled from the integer "action" field; the schema text labels 0, 1 and 2 as DirectAnswer,
    /// SearchCollection and ExternalTool.
    /// </summary>
    [JsonPropertyName("action")]
    public RouterAction Action { get; set; }

    /// <summary>
    /// Carries both a System.Text.Json name and a Newtonsoft name, so the snake_case key maps to
    /// this property whichever serializer reads the reply. The schema does not require it, so it
    /// may be null.
    /// </summary>
    [JsonPropertyName("target_collection_name")]
    [Newtonsoft.Json.JsonProperty("target_collection_name")]
    public string? TargetCollectionName { get; set; }

    [JsonPropertyName("reasoning")]
    public string Reasoning { get; set; } = string.Empty;
}

public class SemanticRouterAgent : IRagRouterAgent
{
    private readonly ILLMService _llmService;
    private readonly ILogger<SemanticRouterAgent>? _logger;
    private readonly string _systemPrompt;
    private readonly LLMProvider _provider;
    private readonly string _model;

    public SemanticRouterAgent(
        ILLMService llmService,
        ILogger<SemanticRouterAgent>? logger = null)
        : this(llmService, logger, LLMProvider.OpenAI, "gpt-5-mini") { }

    public SemanticRouterAgent(
        ILLMService llmService,
        ILogger<SemanticRouterAgent>? logger,
        LLMProvider provider,
        string model = "gpt-5-mini")
    {
        _llmService = llmService ?? throw new ArgumentNullException(nameof(llmService));
        _logger = logger;
        _provider = provider;
        _model = string.IsNullOrWhiteSpace(model) ? "gpt-5-mini" : model;

        // The {0} placeholder is filled on each call by string.Format in RouteQueryAsync. Any
        // other literal brace added to this text must be doubled, or the Format call throws before
        // the try block is reached.
        _systemPrompt = @"
Eres un Router Semántico experto para un sistema enterprise. Tu único trabajo es leer la pregunta del usuario y decidir CÓMO debe el sistema buscar la respuesta.

Reglas:
1. Si la pregunta requiere buscar datos de la empresa, normativas, facturas, documentos de RRHH, etc. elige ""SearchCollection"".
2. Si la pregunta es conversacional genérica (Ej. ""¡Hola!"", ""¿Qué tal?""), o puede responderse directamente con sentido común básico sin información de la empresa, elige ""DirectAnswer"".
3. Si la pregunta menciona realizar una acción o usar una herramienta activa externa (Ej. ""Envía un correo..."", ""Calcula esto""), elige ""ExternalTool"".

Colecciones disponibles: {0}

Escribe SIEMPRE tu salida usando el JSON Schema requerido. Incluye el 'Reasoning' pensando paso a paso por qué elegiste esa acción. Si elegiste SearchCollection y hay una colección en la lista que parece encajar excepcionalmente bien, puedes sugerirla en 'TargetCollectionName'.
";
    }

    /// <summary>
    /// Never returns null: every failure path except cancellation yields a fresh FallbackDecision.
    /// </summary>
    public async Task<RouterDecision> RouteQueryAsync(
        string query,
        string availableCollectionsContext,
        CancellationToken ct = default)
    {
        _logger?.LogDebug("Routing query semantically: {Query}", query);

        // The collection text is passed as a format argument, so braces inside it are inserted
        // literally. A blank context is replaced by a fixed instruction text.
        var actualPrompt = string.Format(_systemPrompt,
            string.IsNullOrWhiteSpace(availableCollectionsContext)
                ? "Ninguna definida (Elige SearchCollection de todas formas si es conocimiento interno)"
                : availableCollectionsContext);

        var request = new GenericRequest
        {
            Provider = _provider,
            Model = _model,
            SystemPrompt = actualPrompt,
            Prompt = $"Consulta del Usuario: {query}",
            Temperature = 0.0,
            UseStructuredOutput = true,
            MaxTokens = 300,
            EnableThinking = false,
            JsonSchema = @"{""type"":""object"",""properties"":{""action"":{""type"":""integer"",""description"":""0=DirectAnswer, 1=SearchCollection, 2=ExternalTool""},""reasoning"":{""type"":""string""},""target_collection_name"":{""type"":""string""}},""required"":[""action"",""reasoning""]}"
        };

        try
        {
            // A cancellation here is not caught below, so it surfaces as an exception rather than
            // the fallback decision.
            var response = await _llmService.ChatCompletionAsync(request, ct).ConfigureAwait(false);

            // A failed call, invalid JSON or missing structured data each lead to the fallback,
            // and the service's ErrorMessage is logged.
            if (!response.Success || response.IsValidJson != true || response.StructuredData == null)
            {
                _logger?.LogWarning("Error en SemanticRouterAgent o fallo de parsing. Fallback a SearchCollection. Error: {Error}", response.ErrorMessage);
                return FallbackDecision();
            }

            var decision = response.StructuredData.ToObject<RouterDecision>();
            // A reply that deserializes to null also falls back, instead of returning null to the
            // caller.
            if (decision == null) return FallbackDecision();

            _logger?.LogInformation("Semantic Routing finalizado: {Action} (Motivo: {Reasoning})",
                decision.Action, decision.Reasoning);

            return decision;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger?.LogError("Excepción inesperada en SemanticRouterAgent. Fallback a SearchCollection: {Error}",
                SafeLog.Redact(ex));
            return FallbackDecision();
        }
    }

    /// <summary>
    /// Falls back to SearchCollection, so an unroutable query still goes to retrieval. Each call
    /// builds a new instance, so a caller that changes the returned decision cannot alter later
    /// fallbacks.
    /// </summary>
    private static RouterDecision FallbackDecision() => new()
    {
        Action = RouterAction.SearchCollection,
        Reasoning = "Fallback tras error de enrutamiento."
    };
}
