namespace ValdeMex.Rag.Models;

/// <summary>
/// Petición de recuperación: ámbito (cliente, identidad, colección), consulta y pasos opcionales.
/// </summary>
public class RagRetrievalRequest
{
    public int ClientId { get; set; }
    public string Identidad { get; set; } = string.Empty;
    public Guid CollectionId { get; set; }
    public string Query { get; set; } = string.Empty;
    public int TopK { get; set; } = 5;
    public RagSearchFilters? Filters { get; set; }

    public bool UseReranking { get; set; }
    public LLMProvider RerankProvider { get; set; } = LLMProvider.OpenAI;
    public string? RerankModel { get; set; }

    public bool UseStitching { get; set; }

    public bool UseQueryExpansion { get; set; }
    public int MaxExpandedQueries { get; set; } = 3;
    public LLMProvider ExpansionProvider { get; set; } = LLMProvider.OpenAI;
    public string? ExpansionModel { get; set; }

    public bool UseHybridSearch { get; set; }
    /// <summary>Peso semántico en la fusión híbrida (1 solo vectorial, 0 solo palabras clave).</summary>
    public float HybridSearchWeight { get; set; } = 0.5f;

    public bool UseSelfQuerying { get; set; }
    public string? SelfQueryingSchema { get; set; }

    public bool UseSmallToBig { get; set; }
    public bool UseCragEvaluation { get; set; }
}

/// <summary>
/// Resultado de una recuperación.
/// </summary>
public class RagRetrievalResult
{
    public int ClientId { get; set; }
    public string Identidad { get; set; } = string.Empty;
    public string Query { get; set; } = string.Empty;
    public IReadOnlyList<RagSearchResult> Results { get; set; } = Array.Empty<RagSearchResult>();
    public int TotalCandidates { get; set; }
}
