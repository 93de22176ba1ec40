using ValdeMex.Contexto.Modelos;

namespace ValdeMex.Contexto.Interfaces;

/// <summary>
/// Turns old messages into one summary string, merged with any previous summary so it is not lost.
/// </summary>
public interface IMemoryCondenserService
{
    /// <summary>
    /// Summarizes an array of old messages, merging the result with the
    /// existing previous summary.
    /// </summary>
    Task<string> CondenseMessagesAsync(IReadOnlyList<MensajeContexto> oldMessages, string? previousSummary = null, CancellationToken ct = default);
}
