namespace ValdeMex.Contexto.Interfaces;

/// <summary>
/// Conversation management.
/// </summary>
public interface IConversacionesService
{
    /// <summary>
    /// Creates a conversation and returns its GUID and an optional second GUID.
    /// </summary>
    Task<(Guid conversacionId, Guid? turnoSystemId)> CrearConversacionAsync(
        int entidadId,
        string? titulo = null,
        string? proposito = null,
        int? ventanaTokens = null,
        int? turnosMax = null,
        int? diasRetencion = null,
        string? mensajeSistema = null,
        CancellationToken ct = default);
}
