/*
 * Describes one chunking strategy by name, priority, supported document types and description.
 */
namespace ValdeMex.Rag.Chunking.Interfaces;

public class StrategyInfo
{
    public string Name { get; set; } = string.Empty;

    public int Priority { get; set; }

    public IReadOnlyList<string> SupportedDocTypes { get; set; } = Array.Empty<string>();

    public string Description { get; set; } = string.Empty;
}
