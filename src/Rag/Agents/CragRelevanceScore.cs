namespace ValdeMex.Rag.Agents;

/// <summary>
/// CRAG agent score for knowledge relevance.
/// </summary>
public enum CragRelevanceScore
{
    /// <summary>Document is relevant.</summary>
    Relevant,
    /// <summary>Document is irrelevant.</summary>
    Irrelevant,
    /// <summary>Ambiguous, could be relevant.</summary>
    Ambiguous
}
