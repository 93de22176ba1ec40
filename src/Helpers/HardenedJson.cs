using System.Text.Json;

namespace ValdeMex.Helpers;

/// <summary>
/// Opciones de deserialización/parseo con límite de profundidad explícito (CWE-674): el
/// <c>MaxDepth</c> ya es 64 por defecto en .NET, pero hacerlo explícito deja la defensa a la vista
/// y ante futuras configuraciones del serializador. Usar en parseos de documentos/resultados no
/// confiables (modelos LLM, payloads de proveedores).
/// </summary>
internal static class HardenedJson
{
    /// <summary>Profundidad máxima aceptable para documentos de un modelo LLM / respuesta de proveedor.</summary>
    internal const int MaxDepthModelo = 16;

    /// <summary>Profundidad mayor para documentos que pueden traer schemas JSON anidados (tool input_schema).</summary>
    internal const int MaxDepthEsquemas = 32;

    /// <summary>
    /// Deserialize always uses the 16-level limit. The 32-level options apply only where a caller
    /// passes them explicitly. Input nested more deeply throws JsonException instead of parsing.
    /// </summary>
    internal static readonly JsonSerializerOptions SerializerOptions = new() { MaxDepth = MaxDepthModelo };
    internal static readonly JsonSerializerOptions SerializerOptionsEsquemas = new() { MaxDepth = MaxDepthEsquemas };
    internal static readonly JsonDocumentOptions DocumentOptions = new() { MaxDepth = MaxDepthModelo };
    internal static readonly JsonDocumentOptions DocumentOptionsEsquemas = new() { MaxDepth = MaxDepthEsquemas };

    /// <summary>
    /// A JSON null literal yields default(T) rather than an exception, so callers must check the
    /// result.
    /// </summary>
    internal static T? Deserialize<T>(string json) => JsonSerializer.Deserialize<T>(json, SerializerOptions);

    // JsonDocument.Parse es IDisposable: el llamador necesita dispose explícito, de ahí el wrapper.
    internal static JsonDocument Parse(string json) => JsonDocument.Parse(json, DocumentOptions);
}
