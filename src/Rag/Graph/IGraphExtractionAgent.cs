/*
 * Extracts graph data from a document's text, optionally guided by a schema definition.
 */
using System.Threading;
using System.Threading.Tasks;
using ValdeMex.Rag.Models.Graph;

namespace ValdeMex.Rag.Graph;

public interface IGraphExtractionAgent
{
    Task<GraphExtractionResult> ExtractGraphAsync(string text, string documentId, string? schemaDefinition = null, CancellationToken ct = default);
}
