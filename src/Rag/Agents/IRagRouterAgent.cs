/*
 * Contract that decides how to handle a query, given context about available collections.
 */
using System.Threading;
using System.Threading.Tasks;

namespace ValdeMex.Rag.Agents;

public interface IRagRouterAgent
{
    Task<RouterDecision> RouteQueryAsync(string query, string availableCollectionsContext, CancellationToken ct = default);
}
