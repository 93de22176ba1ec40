/*
 * Carries a search query text together with the metadata filters extracted from it.
 */
using ValdeMex.Rag.Models;

namespace ValdeMex.Rag.Querying;

public class SelfQueryingResult
{
    public string OptimizedQuery { get; set; } = string.Empty;
    public IReadOnlyList<MetadataFilter> ExtractedFilters { get; set; } = new List<MetadataFilter>();
}
