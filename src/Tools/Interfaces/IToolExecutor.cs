using System.Collections.Generic;
using System.Threading.Tasks;
using ValdeMex.Tools.Models;

namespace ValdeMex.Tools.Interfaces;

/// <summary>
/// Ejecuta llamadas a herramientas LLM bajo una política de ejecución.
/// </summary>
public interface IToolExecutor
{
    /// <summary>
    /// Ejecuta una llamada a herramienta.
    /// </summary>
    Task<ToolResult> ExecuteAsync(ToolCallRequest call, ToolCallContext context, ToolExecutionPolicy? policy = null);

    /// <summary>
    /// Ejecuta varias llamadas a herramientas.
    /// </summary>
    Task<IReadOnlyList<ToolResult>> ExecuteBatchAsync(IEnumerable<ToolCallRequest> calls, ToolCallContext context, ToolExecutionPolicy? policy = null);

    /// <summary>
    /// Valida si una llamada puede ejecutarse sin ejecutarla.
    /// </summary>
    Task<(bool IsValid, string? Error)> ValidateExecutionAsync(ToolCallRequest call, ToolCallContext context, ToolExecutionPolicy? policy = null);
}
