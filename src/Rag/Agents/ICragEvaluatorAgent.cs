using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ValdeMex.Rag.Models;

namespace ValdeMex.Rag.Agents;

/// <summary>
/// Narrows retrieved passages to those judged relevant to the query; the returned list may be
/// shorter than the input.
/// </summary>
public interface ICragEvaluatorAgent
{
    /// <summary>
    /// Evaluates the retrieved documents against the query and filters out irrelevant ones.
    /// </summary>
    Task<IReadOnlyList<RagSearchResult>> EvaluateAndFilterAsync(string originalQuery, IReadOnlyList<RagSearchResult> retrievedResults, CancellationToken ct = default);
}
