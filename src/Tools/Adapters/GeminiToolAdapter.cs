/*
 * Converts between the shared tool-calling models and Gemini SDK types. Tool descriptors become
 * one Tool holding a FunctionDeclaration each, function-call parts of a response become
 * ToolCallRequests, and ToolResults become a user-role Content of FunctionResponse parts. Every
 * method that reads candidates looks only at the first one, and these response readers catch
 * exceptions, log them and return an empty, false, null or zero value instead of throwing. Results
 * are turned into plain dictionaries and lists by a recursive JsonElement walk, and streaming
 * deltas are not produced.
 */
using Google.GenAI.Types;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using ValdeMex.Helpers;
using ValdeMex.Tools.Interfaces;
using ValdeMex.Tools.Models;
using Newtonsoft.Json.Linq;
using System.Text.Json;

namespace ValdeMex.Tools.Adapters;

/// <summary>
/// Adapter que responde a los requerimientos del proveedor Gemini.
/// Gemini utiliza FunctionDeclarations para las herramientas y FunctionCall/FunctionResponse en las comunicaciones.
/// </summary>
public class GeminiToolAdapter : IToolAdapter
{
    /// <summary>
    /// Falls back to NullLogger when no logger is given, so the catch blocks can log without null
    /// checks.
    /// </summary>
    private readonly ILogger _logger;

    public GeminiToolAdapter(ILogger? logger = null)
    {
        _logger = logger ?? NullLogger.Instance;
    }
    public LLMProvider Provider => LLMProvider.GoogleGemini;

    public object DescribeTools(IEnumerable<LLMToolDescriptor> tools)
    {
        var functionDeclarations = new List<FunctionDeclaration>();

        foreach (var tool in tools)
        {
            var functionDecl = new FunctionDeclaration
            {
                Name = tool.Name,
                Description = tool.Description
            };

            // El schema de parámetros en formato Gemini es un objeto item (generalmente de tipo OBJECT)
            if (tool.ParametersSchema != null && tool.ParametersSchema.HasValues)
            {
                // Convertimos la definición de JSON a un objeto
                var jsonText = tool.ParametersSchema.ToString(Newtonsoft.Json.Formatting.None);
                // The Newtonsoft schema is written to text and read back with System.Text.Json so
                // the SDK receives an object in its own serializer's form; a null or empty schema
                // leaves ParametersJsonSchema unset.
                functionDecl.ParametersJsonSchema = System.Text.Json.JsonSerializer.Deserialize<object>(
                    jsonText, HardenedJson.SerializerOptionsEsquemas);
            }

            functionDeclarations.Add(functionDecl);
        }

        // All declarations share a single Tool instead of one Tool per function.
        return new Tool 
        { 
            FunctionDeclarations = functionDeclarations
        };
    }

    public IReadOnlyList<ToolCallRequest> ExtractToolCalls(object providerResponse)
    {
        if (providerResponse is not GenerateContentResponse response) return Array.Empty<ToolCallRequest>();

        var results = new List<ToolCallRequest>();

        try
        {
            if (response.Candidates == null || response.Candidates.Count == 0)
                return Array.Empty<ToolCallRequest>();

            // Other candidates are ignored, matching HasToolCalls and GetFinishReason.
            var content = response.Candidates[0].Content;
            if (content?.Parts == null)
                return Array.Empty<ToolCallRequest>();

            // The index counts only function-call parts, so parts [text, call, call] give indexes
            // 0 and 1.
            var idx = 0;
            foreach (var part in content.Parts)
            {
                if (part.FunctionCall != null)
                {
                    var call = part.FunctionCall;
                    JObject argsJ;
                    if (call.Args != null)
                    {
                        // Args pass from System.Text.Json to a Newtonsoft JObject; if the text is
                        // not a JSON object, JObject.Parse throws and the catch below handles it.
                        argsJ = JObject.Parse(JsonSerializer.Serialize(call.Args));
                    }
                    else
                    {
                        argsJ = new JObject();
                    }

                    // When Gemini supplies no Id a random one is generated, and both id fields get
                    // the same value, so BuildToolResultMessage can send it back as
                    // FunctionResponse.Id.
                    var toolCallId = call.Id ?? $"gemini_call_{Guid.NewGuid():N}";
                    results.Add(new ToolCallRequest
                    {
                        Name = call.Name ?? string.Empty,
                        Arguments = argsJ,
                        CallId = toolCallId,
                        ProviderCallId = toolCallId,
                        Index = idx++
                    });
                }
            }
        }
        catch (Exception ex)
        {
            // Calls added before the failure stay in results and are still returned.
            _logger.LogError("[GeminiToolAdapter] Error extrayendo tool calls de respuesta Gemini: {Error}", SafeLog.Redact(ex));
        }

        return results;
    }

    public object BuildToolResultMessage(IEnumerable<ToolResult> results)
    {
        var parts = new List<Part>();

        foreach (var r in results)
        {
            // Name and Id are both copied so the model can pair this response with the call it
            // answers.
            var functionResponse = new FunctionResponse
            {
                Name = r.Name,
                Id = r.CallId
            };

            // Response is a Dictionary<string, object>
            if (r.Success)
            {
                if (r.Result != null)
                {
                    // The result is re-parsed so the dictionary holds plain CLR values rather than
                    // Newtonsoft tokens; the document is disposed at the end of each iteration
                    // once converted.
                    using var doc = JsonDocument.Parse(r.Result.ToString(Newtonsoft.Json.Formatting.None), 
                        HardenedJson.DocumentOptionsEsquemas);
                    // Response must be a dictionary, so any result is wrapped under "result": an
                    // array [1, 2] becomes {"result": [1L, 2L]}.
                    functionResponse.Response = new Dictionary<string, object?> { ["result"] = ConvertJsonElementToObject(doc.RootElement) };
                }
                else
                {
                    functionResponse.Response = new Dictionary<string, object?> { ["result"] = null };
                }
            }
            else
            {
                // Failures use an "error" key instead of "result", with a fixed text when Error is
                // null.
                functionResponse.Response = new Dictionary<string, object?> { ["error"] = r.Error ?? "Unknown error" };
            }

            parts.Add(new Part
            {
                FunctionResponse = functionResponse
            });
        }

        // Gemini espera que el resultado de la función se envíe como un mensaje de usuario
        // que contiene parts con FunctionResponse
        return new Content
        {
            Role = "user",
            Parts = parts
        };
    }

    /// <summary>
    /// Assigning through the indexer means a repeated property name keeps its last value instead of
    /// throwing.
    /// </summary>
    private static Dictionary<string, object?> ConvertJsonElementToDict(JsonElement element)
    {
        var dict = new Dictionary<string, object?>();
        
        foreach (var property in element.EnumerateObject())
        {
            dict[property.Name] = ConvertJsonElementToObject(property.Value);
        }
        
        return dict;
    }

    private static object? ConvertJsonElementToObject(JsonElement element)
    {
        // Numbers try Int64 first and fall back to double: 3 gives long 3, while 3.5 or 1e30 give
        // a double.
        return element.ValueKind switch
        {
            JsonValueKind.Object => ConvertJsonElementToDict(element),
            JsonValueKind.Array => element.EnumerateArray().Select(ConvertJsonElementToObject).ToList(),
            JsonValueKind.String => element.GetString() ?? "",
            JsonValueKind.Number => element.TryGetInt64(out var longValue) ? longValue : element.GetDouble(),
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.Null => null,
            _ => element.ToString()
        };
    }

    public IReadOnlyList<ToolCallDelta> ExtractToolDeltas(object streamChunk)
    {
        // GeminiToolAdapter no soporta streaming de tool calls
        return Array.Empty<ToolCallDelta>();
    }

    public bool HasToolCalls(object providerResponse)
    {
        if (providerResponse is not GenerateContentResponse response) return false;

        try
        {
            if (response.Candidates == null || response.Candidates.Count == 0)
                return false;

            var content = response.Candidates[0].Content;
            if (content?.Parts == null)
                return false;

            // True when any part of the first candidate carries a FunctionCall, even alongside
            // text parts.
            return content.Parts.Any(p => p.FunctionCall != null);
        }
        catch (Exception ex)
        {
            _logger.LogError("[GeminiToolAdapter] Error verificando tool calls en respuesta Gemini: {Error}", SafeLog.Redact(ex));
            return false;
        }
    }

    public string? GetFinishReason(object providerResponse)
    {
        if (providerResponse is not GenerateContentResponse response) return null;

        try
        {
            if (response.Candidates == null || response.Candidates.Count == 0)
                return null;

            // Null when there are no candidates or the candidate reports no finish reason.
            return response.Candidates[0].FinishReason?.ToString();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[GeminiToolAdapter] Error obteniendo finish reason de respuesta Gemini");
            return null;
        }
    }

    /// <summary>
    /// Builds the Gemini "model" message from a completed response so the multi-turn
    /// loop can append it to the conversation. Returns null when
    /// the response has no candidates.
    /// </summary>
    public Content? BuildModelMessage(GenerateContentResponse response)
    {
        try
        {
            if (response.Candidates == null || response.Candidates.Count == 0)
                return null;

            var candidate = response.Candidates[0];
            // The candidate's own Content is returned, function-call parts included, so the call
            // the following FunctionResponse answers stays in the conversation.
            return candidate.Content;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[GeminiToolAdapter] Error construyendo mensaje del modelo desde respuesta Gemini");
            return null;
        }
    }

    /// <summary>
    /// Concatenates all text parts from the assistant response. Gemini responses with
    /// thought/tool-call parts can produce multi-part content.
    /// </summary>
    public string ExtractText(GenerateContentResponse response)
    {
        try
        {
            if (response.Candidates == null || response.Candidates.Count == 0)
                return string.Empty;

            var parts = response.Candidates[0].Content?.Parts;
            if (parts is null || parts.Count == 0)
                return string.Empty;

            // Parts without text are dropped and the rest are joined with no separator. For
            // example, "Hola", " ", "mundo" gives "Hola mundo".
            return string.Join("", parts.Where(p => !string.IsNullOrEmpty(p.Text)).Select(p => p.Text));
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[GeminiToolAdapter] Error extrayendo texto de respuesta Gemini");
            return string.Empty;
        }
    }

    /// <summary>
    /// Pulls token usage from <see cref="GenerateContentResponse.UsageMetadata"/>. Falls back to
    /// zero when the response is missing the metadata block (e.g. cancelled mid-stream).
    /// </summary>
    public (int promptTokens, int completionTokens, int totalTokens) ExtractUsage(GenerateContentResponse response)
    {
        try
        {
            var usage = response.UsageMetadata;
            if (usage == null)
                return (0, 0, 0);
            // Each count defaults to zero on its own and total is not recomputed: prompt 10,
            // completion null and total 12 give (10, 0, 12).
            var prompt = usage.PromptTokenCount ?? 0;
            var completion = usage.CandidatesTokenCount ?? 0;
            var total = usage.TotalTokenCount ?? 0;
            return (prompt, completion, total);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[GeminiToolAdapter] Error extrayendo métricas de uso de respuesta Gemini");
            return (0, 0, 0);
        }
    }
}
