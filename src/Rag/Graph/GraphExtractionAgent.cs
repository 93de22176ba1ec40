/*
 * Extracts a knowledge-graph fragment of entities and relationships from one text chunk by
 * prompting an LLM for JSON and deserializing the reply. ExtractGraphAsync builds a Spanish prompt
 * with BuildExtractionPrompt and sends it through ILLMService with fixed settings. It then passes
 * the reply text to ParseResponse, which strips Markdown code fences, deserializes the JSON and
 * tags every node and relationship with the source document id. Blank input, an unsuccessful LLM
 * reply and malformed JSON all yield an empty GraphExtractionResult, so callers only need to check
 * for empty collections.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using ValdeMex.LLM.Interfaces;
using ValdeMex.Rag.Models.Graph;
using System;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ValdeMex.Helpers;

namespace ValdeMex.Rag.Graph
{
    /// <summary>
    /// Agent responsible for extracting entities and relationships from text
    /// using an LLM to populate a GraphRAG structure.
    /// </summary>
    public class GraphExtractionAgent : IGraphExtractionAgent
    {
        private readonly ILLMService _llmService;
        private readonly ILogger<GraphExtractionAgent> _logger;
        private const string DefaultModel = "gpt-5-mini";

        /// <summary>
        /// Uses the OpenAI provider and DefaultModel.
        /// </summary>
        public GraphExtractionAgent(
            ILLMService llmService,
            ILogger<GraphExtractionAgent>? logger = null)
            : this(llmService, logger, LLMProvider.OpenAI, DefaultModel)
        {
        }

        public GraphExtractionAgent(
            ILLMService llmService,
            ILogger<GraphExtractionAgent>? logger,
            LLMProvider provider,
            string model = DefaultModel)
        {
            _llmService = llmService ?? throw new ArgumentNullException(nameof(llmService));
            _logger = logger ?? NullLogger<GraphExtractionAgent>.Instance;
            _provider = provider;
            // A blank or whitespace model name falls back to DefaultModel, so passing "" behaves
            // the same as omitting the argument.
            _model = string.IsNullOrWhiteSpace(model) ? DefaultModel : model;
        }
        // @llm-doc preset:graph-extraction model:gpt-5-mini provider:OpenAI
        private readonly LLMProvider _provider;
        private readonly string _model;

        /// <summary>
        /// Extracts nodes (entities) and relationships from the provided chunk text.
        /// </summary>
        /// <param name="text">The text chunk to analyze.</param>
        /// <param name="documentId">The source document ID.</param>
        /// <param name="schemaDefinition">Optional strict schema definition for the LLM.</param>
        /// <param name="ct">Cancellation token.</param>
        /// <returns>A fragment of the Knowledge Graph extracted from this chunk.</returns>
        public async Task<GraphExtractionResult> ExtractGraphAsync(string text, string documentId, string? schemaDefinition = null, CancellationToken ct = default)
        {
            // Blank text returns an empty result without calling the LLM.
            if (string.IsNullOrWhiteSpace(text))
            {
                return new GraphExtractionResult();
            }

            // Every failure in this block is logged and turned into an empty result, so one bad
            // chunk does not stop the caller. Cancellation through ct is excluded from the catch and
            // reaches the caller as an exception.
            try
            {
                var prompt = BuildExtractionPrompt(text, schemaDefinition);

                var request = new GenericRequest
                {
                    Provider = _provider,
                    Model = _model,
                    Prompt = prompt,
                    Temperature = 0.0, // Deterministic output for structured extraction
                    UseStructuredOutput = true,
                    MaxTokens = 4000,
                    EnableThinking = false
                };

                var response = await _llmService.ChatCompletionAsync(request, ct).ConfigureAwait(false);

                // A failed call or a reply with no content is logged with the service's error
                // message and turned into an empty result.
                if (!response.Success || string.IsNullOrWhiteSpace(response.Content))
                {
                    _logger.LogWarning("LLM call para Graph Extraction falló: {Error}", response.ErrorMessage);
                    return new GraphExtractionResult();
                }

                // ParseResponse catches its own errors, so this line never throws; bad JSON shows
                // up as an empty result.
                return ParseResponse(response.Content, documentId);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogError("Error durante Graph Extraction para el documento '{DocumentId}': {Error}", documentId, SafeLog.Redact(ex));
                return new GraphExtractionResult();
            }
        }

        private string BuildExtractionPrompt(string text, string? schemaDefinition)
        {
            // With no schema the model is told to infer generic types such as person or
            // organization; otherwise the given schema text is inserted verbatim as a strict type
            // list.
            string schemaInstr = string.IsNullOrWhiteSpace(schemaDefinition)
                ? "No hay un esquema estricto, infiere tipos lógicos como 'Persona', 'Organización', 'Ubicación', 'Concepto'."
                : $"Sigue estrictamente el siguiente esquema de tipos:\n{schemaDefinition}";

            // The verbatim interpolated string turns doubled braces and doubled quotes into
            // literal { and " characters. The sample JSON therefore reaches the model with the
            // property names (Nodes, Relationships, Id, SourceNodeId and so on) that
            // GraphExtractionResult is deserialized from.
            return $@"
Eres un experto en extracción de conocimiento. Tu tarea es analizar el siguiente texto y extraer un Grafo de Conocimiento compuesto por Entidades (Nodos) y Relaciones (Aristas).

Instrucciones:
1. Extrae las entidades más importantes. Asigna un 'Id' único (ej. nombre normalizado en minúsculas con guiones bajos).
2. Extrae las relaciones principales entre estas entidades. 'SourceNodeId' y 'TargetNodeId' deben coincidir con los IDs de las entidades.
3. {schemaInstr}
4. LA RESPUESTA DEBE SER ÚNICAMENTE UN JSON VÁLIDO. No uses Markdown. 

Estructura requerida:
{{
  ""Nodes"": [
    {{
      ""Id"": ""satya_nadella"",
      ""Label"": ""Satya Nadella"",
      ""Type"": ""Persona"",
      ""Description"": ""CEO de Microsoft""
    }}
  ],
  ""Relationships"": [
    {{
      ""SourceNodeId"": ""satya_nadella"",
      ""TargetNodeId"": ""microsoft"",
      ""Type"": ""ES_CEO_DE"",
      ""Description"": ""Satya Nadella dirige Microsoft""
    }}
  ]
}}

Texto a analizar:
""{text}""

Respuesta JSON:";
        }

        // Opciones del parseo de la respuesta del LLM: un grafo bien formado cabe con holgura en 16 niveles (Nodos/Relaciones -> objeto -> Properties -> ...).
        private static readonly JsonSerializerOptions OpcionesParseoLlm = new()
        {
            MaxDepth = 16,
            PropertyNameCaseInsensitive = true
        };

        private GraphExtractionResult ParseResponse(string content, string documentId)
        {
            try
            {
                string cleanedContent = content.Trim();

                // For example, "```json\n{...}\n```" loses the leading seven characters and the
                // closing fence. The remainder then starts with a newline, so the plain-fence
                // check below does not strip it a second time.
                if (cleanedContent.StartsWith("```json", StringComparison.OrdinalIgnoreCase))
                {
                    cleanedContent = cleanedContent.Substring(7);
                    if (cleanedContent.EndsWith("```"))
                    {
                        cleanedContent = cleanedContent.Substring(0, cleanedContent.Length - 3);
                    }
                }
                // Handles fences with no language tag; it also runs after the json branch but only
                // matches when backticks remain at the start.
                if (cleanedContent.StartsWith("```", StringComparison.OrdinalIgnoreCase))
                {
                    cleanedContent = cleanedContent.Substring(3);
                    if (cleanedContent.EndsWith("```"))
                    {
                        cleanedContent = cleanedContent.Substring(0, cleanedContent.Length - 3);
                    }
                }

                // Removes the newlines left behind where the fences were cut off.
                cleanedContent = cleanedContent.Trim();

                // A reply consisting of the JSON literal null deserializes to null and is replaced
                // by an empty result.
                var result = JsonSerializer.Deserialize<GraphExtractionResult>(cleanedContent, OpcionesParseoLlm) ?? new GraphExtractionResult();

                // Ensure SourceDocumentId is saved in Properties
                foreach (var node in result.Nodes)
                {
                    // Overwrites any sourceDocumentId the model may have put in Properties, so
                    // provenance always comes from the caller's documentId.
                    node.Properties["sourceDocumentId"] = documentId;
                }
                foreach (var rel in result.Relationships)
                {
                    rel.Properties["sourceDocumentId"] = documentId;
                }

                return result;
            }
            catch (Exception ex)
            {
                // Parse failures are logged at Debug level together with the raw LLM reply, while
                // LLM call failures above are logged at Warning or Error level.
                _logger.LogDebug(ex, "Fallo el parsing de Graph Extraction. Retornando vacío. Respuesta del LLM: {Content}", content);
                return new GraphExtractionResult();
            }
        }
    }
}
