using System.Collections.Generic;
using ValdeMex.Tools.Models;

namespace ValdeMex.Tools.Interfaces;

/// <summary>
/// Convierte entre formatos nativos de cada provider y nuestro modelo unificado.
/// Cada implementación es específica de un LLMProvider.
/// </summary>
public interface IToolAdapter
{
    /// <summary>
    /// Qué provider maneja este adapter.
    /// </summary>
    LLMProvider Provider { get; }

    /// <summary>
    /// Convierte nuestros descriptors al formato de tool declarations que el provider espera.
    /// Retorna un objeto opaco que se pasa al modelo.
    /// </summary>
    object DescribeTools(IEnumerable<LLMToolDescriptor> tools);

    /// <summary>
    /// Extrae tool_calls de la respuesta cruda del modelo.
    /// </summary>
    IReadOnlyList<ToolCallRequest> ExtractToolCalls(object providerResponse);

    /// <summary>
    /// Codifica los resultados de vuelta al formato que el provider espera como entrada.
    /// </summary>
    object BuildToolResultMessage(IEnumerable<ToolResult> results);

    /// <summary>
    /// Extrae deltas incrementales de un stream chunk.
    /// Para streaming con tool calls en progreso.
    /// </summary>
    IReadOnlyList<ToolCallDelta> ExtractToolDeltas(object streamChunk);

    /// <summary>
    /// Determina si una respuesta contiene tool calls.
    /// </summary>
    bool HasToolCalls(object providerResponse);

    /// <summary>
    /// Qué razón de finalización tiene la respuesta.
    /// </summary>
    string GetFinishReason(object providerResponse);
}
