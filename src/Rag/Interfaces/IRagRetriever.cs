/*
 * Contract that turns a retrieval request into a retrieval result, with cancellation support.
 */
using System.Threading;
using System.Threading.Tasks;
using ValdeMex.Rag.Models;

namespace ValdeMex.Rag.Interfaces;

public interface IRagRetriever
{
    Task<RagRetrievalResult> RetrieveAsync(RagRetrievalRequest request, CancellationToken ct = default);
}
