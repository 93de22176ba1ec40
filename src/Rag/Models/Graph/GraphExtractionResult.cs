namespace ValdeMex.Rag.Models.Graph;

/// <summary>
/// Grafo de conocimiento extraído de un texto: entidades (nodos) y relaciones (aristas).
/// Los nombres de propiedad coinciden con el JSON que pide GraphExtractionAgent.
/// </summary>
public class GraphExtractionResult
{
    public List<GraphNode> Nodes { get; set; } = new();
    public List<GraphRelationship> Relationships { get; set; } = new();
}

public class GraphNode
{
    public string Id { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
    public string? Description { get; set; }
    public Dictionary<string, object> Properties { get; set; } = new();
}

public class GraphRelationship
{
    public string SourceNodeId { get; set; } = string.Empty;
    public string TargetNodeId { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
    public string? Description { get; set; }
    public Dictionary<string, object> Properties { get; set; } = new();
}
