using System.Threading;
using System.Threading.Tasks;
using ValdeMex.Rag.Models;

namespace ValdeMex.Rag.Interfaces;

/// <summary>
/// Entry point that turns a question into an answer.
/// </summary>
public interface IRagOrchestrator
{
    /// <summary>
    /// Ejecuta el pipeline completo: recuperación + generación de la respuesta.
    /// </summary>
    Task<RagAnswer> AnswerAsync(RagQuestion question, CancellationToken ct = default);
}
