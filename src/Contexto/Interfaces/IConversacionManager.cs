using ValdeMex.Contexto.Modelos;
using ValdeMex.Guards.Models;

namespace ValdeMex.Contexto.Interfaces;

/// <summary>
/// Use case: receives a user message, assembles context by conversation policy,
/// invokes the LLM, records the turn and returns the response.
/// </summary>
public interface IConversacionManager
{
    /// <summary>
    /// Simple entry point: builds a request with the conversation context
    /// and calls the guarded LLM, then records the turn.
    /// </summary>
    Task<GuardedResponse> EnviarMensajeAsync(
        Guid conversacionId,
        string textoUsuario,
        LLMProvider proveedor,
        string modelo,
        List<string>? imageUrls = null,
        double? temperature = null,
        int? maxTokens = null,
        bool useStructuredOutput = false,
        string? jsonSchema = null,
        CancellationToken ct = default);

    /// <summary>
    /// Full entry point: receives an arbitrary GenericRequest (ChatCompletion,
    /// ImageGeneration, ImageAnalysis), invokes the guarded LLM with the
    /// conversation context, and persists the turn.
    /// </summary>
    Task<GuardedResponse> EnviarRequestAsync(
        Guid conversacionId,
        GenericRequest request,
        CancellationToken ct = default);

    /// <summary>Reads the current context without calling the LLM (e.g. for debug or UI).</summary>
    Task<SobreContexto> ObtenerContextoAsync(Guid conversacionId, CancellationToken ct = default);
}
