using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using ValdeMex.Rag.Models;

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
