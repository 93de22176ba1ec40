namespace ValdeMex.Rag.Models;

/// <summary>
/// Pregunta para el orquestador RAG: ámbito, texto y el modelo que redacta la respuesta.
/// </summary>
public class RagQuestion
{
    public int ClientId { get; set; }
    public string Identidad { get; set; } = string.Empty;
    public Guid CollectionId { get; set; }
    public string Question { get; set; } = string.Empty;
    public int TopK { get; set; } = 5;
    public RagSearchFilters? Filters { get; set; }
    public LLMProvider Provider { get; set; } = LLMProvider.OpenAI;
    public string? Model { get; set; }
}

/// <summary>
/// Respuesta del orquestador con los fragmentos que la sustentan.
/// </summary>
public class RagAnswer
{
    public bool Success { get; set; }
    public string Answer { get; set; } = string.Empty;
    public IReadOnlyList<RagSearchResult> Sources { get; set; } = Array.Empty<RagSearchResult>();
    public string? ErrorMessage { get; set; }
}
