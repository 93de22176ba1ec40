/*
 * Result types for checking whether a chunking strategy fits a document, and for recording which
 * strategy was selected along with every strategy's validation result.
 */
using ValdeMex.Rag.Chunking.Models;

namespace ValdeMex.Rag.Chunking.Interfaces;

public class StrategyValidationResult
{
    public bool IsValid { get; set; }

    public IReadOnlyList<string> Warnings { get; set; } = Array.Empty<string>();

    public IReadOnlyList<string> Errors { get; set; } = Array.Empty<string>();

    public double Confidence { get; set; }

    public IDictionary<string, object> StructureInfo { get; set; }
        = new Dictionary<string, object>();

    public static StrategyValidationResult Valid(double confidence = 1.0)
        => new() { IsValid = true, Confidence = confidence };

    /// <summary>
    /// Always sets Confidence to 0 and stores the given array as Errors; called with no arguments,
    /// Errors is an empty array.
    /// </summary>
    public static StrategyValidationResult Invalid(params string[] errors)
        => new() { IsValid = false, Errors = errors, Confidence = 0 };

    /// <summary>
    /// Keeps IsValid true while attaching warnings, so a caller can accept the strategy at reduced
    /// confidence.
    /// </summary>
    public static StrategyValidationResult ValidWithWarnings(double confidence, params string[] warnings)
        => new() { IsValid = true, Confidence = confidence, Warnings = warnings };
}

public class StrategySelectionResult
{
    public string SelectedStrategy { get; set; } = string.Empty;

    public double Confidence { get; set; }

    public string Reason { get; set; } = string.Empty;

    public bool IsFallback { get; set; }

    /// <summary>
    /// Keyed by string, with one validation result per checked strategy.
    /// </summary>
    public IDictionary<string, StrategyValidationResult> ValidationResults { get; set; }
        = new Dictionary<string, StrategyValidationResult>();
}
