using System.Text.Json;
using System.Text.Json.Nodes;
using Json.Schema;

namespace ValdeMex.Helpers;

/// <summary>
/// Utilidades de salida estructurada: prompt con el schema, extracción del JSON de una respuesta de
/// modelo y validación contra el schema (JsonSchema.Net).
/// </summary>
internal static class JsonSchemaHelper
{
    /// <summary>Palabras clave de JSON Schema que el response schema de Gemini no acepta.</summary>
    private static readonly string[] GeminiUnsupportedKeywords =
    {
        "$schema", "$id", "$ref", "$defs", "definitions", "additionalProperties", "default", "examples", "title", "const"
    };

    internal static string GenerateStructuredPrompt(string jsonSchema) =>
        "Responde únicamente con un objeto JSON válido que cumpla este JSON Schema, sin texto adicional ni bloques de código:\n" +
        jsonSchema;

    /// <summary>
    /// Devuelve el JSON de una respuesta: el contenido de un bloque ```json``` si lo hay, si no el
    /// texto entre la primera llave (o corchete) y la última. Vacío si no hay ninguno.
    /// </summary>
    internal static string ExtractJson(string content)
    {
        if (string.IsNullOrWhiteSpace(content)) return string.Empty;

        var text = content.Trim();
        var fence = text.IndexOf("```", StringComparison.Ordinal);
        if (fence >= 0)
        {
            var start = text.IndexOf('\n', fence);
            var end = start < 0 ? -1 : text.IndexOf("```", start, StringComparison.Ordinal);
            if (end > start) text = text[(start + 1)..end].Trim();
        }

        var first = text.IndexOfAny(new[] { '{', '[' });
        if (first < 0) return string.Empty;
        var last = text.LastIndexOf(text[first] == '{' ? '}' : ']');
        return last > first ? text[first..(last + 1)] : string.Empty;
    }

    internal static bool IsValidJson(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return false;
        try
        {
            using var _ = HardenedJson.Parse(json);
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    internal static bool ValidateAgainstSchema(string json, string jsonSchema)
    {
        if (!IsValidJson(json)) return false;
        var schema = JsonSchema.FromText(jsonSchema);
        using var document = HardenedJson.Parse(json);
        return schema.Evaluate(document.RootElement).IsValid;
    }

    /// <summary>
    /// Completa la salida estructurada de una respuesta: StructuredData con el JSON extraído del
    /// contenido e IsValidJson (JSON válido y, si hay schema, conforme a él).
    /// </summary>
    internal static GenericResponse WithStructuredData(GenericResponse response, string? jsonSchema)
    {
        var json = ExtractJson(response.Content ?? string.Empty);
        response.IsValidJson = IsValidJson(json);
        if (response.IsValidJson == true)
        {
            response.StructuredData = Newtonsoft.Json.Linq.JToken.Parse(json);
            if (!string.IsNullOrWhiteSpace(jsonSchema)) response.IsValidJson = ValidateAgainstSchema(json, jsonSchema);
        }
        return response;
    }

    /// <summary>
    /// El formato de respuesta de la API de chat de OpenAI para la salida estructurada: el schema
    /// cuando lo hay, si no un objeto JSON.
    /// </summary>
    internal static OpenAI.Chat.ChatResponseFormat OpenAIResponseFormat(string? jsonSchema) =>
        string.IsNullOrWhiteSpace(jsonSchema)
            ? OpenAI.Chat.ChatResponseFormat.CreateJsonObjectFormat()
            : OpenAI.Chat.ChatResponseFormat.CreateJsonSchemaFormat("respuesta", BinaryData.FromString(jsonSchema));

    /// <summary>Quita del schema, a cualquier profundidad, las palabras clave que Gemini rechaza.</summary>
    internal static string CleanSchemaForGemini(string jsonSchema)
    {
        var node = JsonNode.Parse(jsonSchema, documentOptions: HardenedJson.DocumentOptionsEsquemas);
        Clean(node);
        return node?.ToJsonString() ?? jsonSchema;
    }

    // Bajo "properties" las claves son nombres de campo (p. ej. "title"), no palabras clave.
    private static void Clean(JsonNode? node, bool isPropertyMap = false)
    {
        switch (node)
        {
            case JsonObject obj:
                if (!isPropertyMap)
                    foreach (var keyword in GeminiUnsupportedKeywords) obj.Remove(keyword);
                foreach (var child in obj.ToList()) Clean(child.Value, !isPropertyMap && child.Key == "properties");
                break;
            case JsonArray array:
                foreach (var item in array) Clean(item);
                break;
        }
    }
}
