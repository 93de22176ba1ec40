/*
 * Contract that extracts filters from a natural-language query, optionally using a schema
 * definition.
 */
using System.Threading;
using System.Threading.Tasks;

namespace ValdeMex.Rag.Querying;

public interface ISelfQueryingAgent
{
    Task<SelfQueryingResult> ExtractFiltersAsync(string query, string? schemaDefinition = null, CancellationToken ct = default);
}
