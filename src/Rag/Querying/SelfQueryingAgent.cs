/*
 * Asks an LLM to turn a natural-language query into a shorter semantic search query plus
 * structured metadata filters. ExtractFiltersAsync builds a prompt, which may include a schema. It
 * sends a zero-temperature, structured-output request and passes the raw reply text to
 * ParseResponse. ParseResponse strips Markdown code fences, deserializes the reply into the
 * private DTOs and maps each usable filter to a MetadataFilter. A blank query, a failed or empty
 * reply, a thrown exception or unparsable JSON each yields a result carrying only the original
 * query. Only cancellation reaches the caller as an exception.
 */
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using ValdeMex.LLM.Interfaces;
using ValdeMex.Rag.Models;

namespace ValdeMex.Rag.Querying;

/// <summary>
/// Agente de Query Optimizer / Self-Querying.
/// Usa un LLM para interpretar la intención del usuario, reescribir la consulta
/// para evitar redundancia y extraer restricciones de metadatos (ej. "los más
/// nuevos del año 2025" → AnioPublicacion >= 2025 + SortBy Date Descending).
/// </summary>
public class SelfQueryingAgent : ISelfQueryingAgent
{
    private readonly ILLMService _llmService;
    private readonly ILogger<SelfQueryingAgent>? _logger;
    /// <summary>
    /// Provider and model are fixed at construction and reused for every request this instance
    /// sends.
    /// </summary>
    private readonly LLMProvider _provider;
    private readonly string _model;

    /// <summary>
    /// Used by the short constructor, and by the full constructor when the given model is null,
    /// empty or whitespace.
    /// </summary>
    private const string DefaultModel = "gpt-5-mini";

    /// <summary>
    /// Inicializa el agente con provider OpenAI por defecto.
    /// </summary>
    public SelfQueryingAgent(ILLMService llmService, ILogger<SelfQueryingAgent>? logger = null)
        : this(llmService, logger, LLMProvider.OpenAI, DefaultModel)
    {
    }

    /// <summary>
    /// Inicializa el agente con el provider y el modelo indicados. Si el modelo está vacío se usa el modelo por defecto.
    /// </summary>
    public SelfQueryingAgent(ILLMService llmService, ILogger<SelfQueryingAgent>? logger, LLMProvider provider, string model = DefaultModel)
    {
        _llmService = llmService ?? throw new ArgumentNullException(nameof(llmService));
        _logger = logger;
        _provider = provider;
        _model = string.IsNullOrWhiteSpace(model) ? DefaultModel : model;
    }

    public async Task<SelfQueryingResult> ExtractFiltersAsync(string query, string? schemaDefinition = null, CancellationToken ct = default)
    {
        // A blank query skips the LLM call and is echoed back unchanged, including when it is
        // null.
        if (string.IsNullOrWhiteSpace(query))
            return new SelfQueryingResult { OptimizedQuery = query };

        try
        {
            var prompt = BuildExtractionPrompt(query, schemaDefinition);
            // Temperature 0 with structured output asks for repeatable JSON, and MaxTokens 500
            // caps the length of the reply.
            var request = new GenericRequest
            {
                Provider = _provider,
                Model = _model,
                Prompt = prompt,
                Temperature = 0.0,
                UseStructuredOutput = true,
                MaxTokens = 500,
                EnableThinking = false
            };

            var response = await _llmService.ChatCompletionAsync(request, ct).ConfigureAwait(false);

            // An unsuccessful call and a successful call with blank content are both logged as a
            // warning and fall back to the original query.
            if (!response.Success || string.IsNullOrWhiteSpace(response.Content))
            {
                _logger?.LogWarning("LLM call para Self-Querying fallo: {Error}", response.ErrorMessage);
                return new SelfQueryingResult { OptimizedQuery = query };
            }

            return ParseResponse(response.Content, query);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // The exception filter lets OperationCanceledException propagate so callers can
            // observe cancellation; any other exception is logged together with the query and
            // swallowed.
            _logger?.LogError(ex, "Error durante Self-Querying en la query '{Query}'", query);
            return new SelfQueryingResult { OptimizedQuery = query };
        }
    }

    private string BuildExtractionPrompt(string query, string? schemaDefinition)
    {
        // Without a schema the prompt suggests example field names; with one, the definition text
        // is appended verbatim after a header line.
        var schemaInfo = string.IsNullOrWhiteSpace(schemaDefinition)
            ? "No tienes restricciones estrictas de esquema, pero trata de inferir los campos lógicos como 'year', 'author', 'status', 'category'."
            : "Los campos de metadatos permitidos y su esquema son:\n" + schemaDefinition;

        // In this verbatim interpolated string, doubled braces produce literal braces for the JSON
        // example and doubled quotes produce literal quotes.
        return $@"
Eres un asistente que debe convertir una consulta en lenguaje natural en una consulta optimizada para busqueda semantica, extrayendo cualquier condicion o filtro explicito como filtros de metadatos.

Instrucciones:
1. 'OptimizedQuery': Remueve las partes de la consulta que hablan de filtros (fechas, autores, estatus explícitos) y deja solo el nucleo semántico para buscar el texto.
2. 'ExtractedFilters': Extrae filtros estructurados si se mencionan. 
{schemaInfo}
3. Operadores permitidos: Equals, NotEquals, GreaterThan, GreaterThanOrEqual, LessThan, LessThanOrEqual, Contains, In.
4. LA RESPUESTA DEBE SER ÚNICAMENTE UN JSON VALIDO sin marcas Markdown. El JSON debe tener esta estructura:

{{
  ""OptimizedQuery"": ""cadena de busqueda limpia"",
  ""ExtractedFilters"": [
    {{
      ""Key"": ""nombre_del_campo"",
      ""Operator"": ""Equals"",
      ""Value"": ""valor""
    }}
  ]
}}

Consulta original: ""{query}""

Respuesta JSON:";
    }

    /// <summary>
    /// Case-insensitive binding lets "optimizedQuery" or "KEY" still fill the DTO properties, and
    /// MaxDepth 16 rejects deeper nesting with an exception that is caught below.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions OpcionesParseoLlm = new()
    {
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter(System.Text.Json.JsonNamingPolicy.CamelCase, allowIntegerValues: true) },
        MaxDepth = 16
    };

    private SelfQueryingResult ParseResponse(string content, string originalQuery)
    {
        try
        {
            var trimmed = content.Trim();
            // For example, "```json\n{...}\n```" loses its 7-character opening marker and
            // 3-character closing marker, leaving "\n{...}\n".
            if (trimmed.StartsWith("```json", StringComparison.OrdinalIgnoreCase))
            {
                trimmed = trimmed.Substring(7);
                if (trimmed.EndsWith("```"))
                    trimmed = trimmed.Substring(0, trimmed.Length - 3);
            }
            // Handles a bare ``` fence without a language tag. After the json branch has run, the
            // text starts with a newline, so this branch does not fire again.
            if (trimmed.StartsWith("```", StringComparison.OrdinalIgnoreCase))
            {
                trimmed = trimmed.Substring(3);
                if (trimmed.EndsWith("```"))
                    trimmed = trimmed.Substring(0, trimmed.Length - 3);
            }
            // Removes the newlines left next to the fence markers before deserialization.
            trimmed = trimmed.Trim();

            var dto = System.Text.Json.JsonSerializer.Deserialize<SelfQueryingResultDto>(trimmed, OpcionesParseoLlm);
            // Deserialize returns null when the reply is the JSON literal null.
            if (dto == null) return new SelfQueryingResult { OptimizedQuery = originalQuery };

            var extractedFilters = new List<MetadataFilter>();
            if (dto.ExtractedFilters != null)
            {
                foreach (var filterDto in dto.ExtractedFilters)
                {
                    // Matching ignores case. A filter whose operator is null or not a member of
                    // the enum is silently dropped instead of failing the whole result.
                    if (Enum.TryParse<MetadataFilterOperator>(filterDto.Operator, true, out var op))
                    {
                        object? parsedValue = null;
                        // Strings stay strings and numbers become double, so 2025 becomes 2025.0.
                        // Booleans map to bool. Arrays become string[] through each element's
                        // ToString, so [2024, 2025] becomes {"2024", "2025"}. A JSON null, an
                        // object or an absent Value (Undefined) leaves the value null.
                        if (filterDto.Value.ValueKind == System.Text.Json.JsonValueKind.String)
                            parsedValue = filterDto.Value.GetString();
                        else if (filterDto.Value.ValueKind == System.Text.Json.JsonValueKind.Number)
                            parsedValue = filterDto.Value.GetDouble();
                        else if (filterDto.Value.ValueKind == System.Text.Json.JsonValueKind.True)
                            parsedValue = true;
                        else if (filterDto.Value.ValueKind == System.Text.Json.JsonValueKind.False)
                            parsedValue = false;
                        else if (filterDto.Value.ValueKind == System.Text.Json.JsonValueKind.Array)
                        {
                            var arr = new List<string>();
                            foreach (var item in filterDto.Value.EnumerateArray())
                            {
                                arr.Add(item.ToString());
                            }
                            parsedValue = arr.ToArray();
                        }

                        // A missing key becomes an empty string, and the filter is still added.
                        extractedFilters.Add(new MetadataFilter
                        {
                            Key = filterDto.Key ?? string.Empty,
                            Operator = op,
                            Value = parsedValue
                        });
                    }
                }
            }

            // A blank OptimizedQuery from the model falls back to the original query.
            return new SelfQueryingResult
            {
                OptimizedQuery = string.IsNullOrWhiteSpace(dto.OptimizedQuery) ? originalQuery : dto.OptimizedQuery,
                ExtractedFilters = extractedFilters
            };
        }
        catch (Exception ex)
        {
            // Parse failures are logged at Debug level, together with the raw reply, and fall back
            // to the original query.
            _logger?.LogDebug(ex, "Fallo el parsing de Self-Querying. Retornando consulta original. Respuesta del LLM: {Content}", content);
            return new SelfQueryingResult { OptimizedQuery = originalQuery };
        }
    }

    /// <summary>
    /// Mirrors the JSON shape that the prompt asks for.
    /// </summary>
    private class SelfQueryingResultDto
    {
        public string? OptimizedQuery { get; set; }
        public List<FilterDto>? ExtractedFilters { get; set; }
    }

    private class FilterDto
    {
        public string? Key { get; set; }
        /// <summary>
        /// Kept as a string, so an unknown operator name does not break deserialization and is
        /// filtered out later by Enum.TryParse.
        /// </summary>
        public string? Operator { get; set; }
        /// <summary>
        /// JsonElement accepts any JSON kind, which lets ParseResponse branch on ValueKind.
        /// </summary>
        public System.Text.Json.JsonElement Value { get; set; }
    }
}
