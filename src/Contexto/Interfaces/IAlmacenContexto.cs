using ValdeMex.Contexto.Modelos;

namespace ValdeMex.Contexto.Interfaces;

/// <summary>
/// Persistence abstraction: implementations store
/// conversations, messages, summary, and observations outside the app's execution.
/// </summary>
public interface IAlmacenContexto
{
    /// <summary>
    /// Loads the full context: active conversation, recent turns (ordered),
    /// last past-context summary, and recent observations.
    /// </summary>
    Task<SobreContexto> CargarAsync(Guid conversacionId, CancellationToken ct = default);

    /// <summary>
    /// Saves a user-assistant turn, optionally updating the past-context summary.
    /// </summary>
    Task<Guid> GuardarTurnoAsync(
        TurnoContexto turno,
        string? nuevoResumenPasado = null,
        CancellationToken ct = default);

    /// <summary>Updates only the summary of past context without adding messages.</summary>
    Task ActualizarResumenPasadoAsync(Guid conversacionId, string resumen, CancellationToken ct = default);

    /// <summary>Records an observation: learning, correction, or preference that survives pruning.</summary>
    Task AgregarObservacionAsync(Guid conversacionId, ObservacionEntrada obs, CancellationToken ct = default);
}
