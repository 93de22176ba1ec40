namespace ValdeMex.Guards.Models;

/// <summary>
/// Represents the result of a guard validation.
/// </summary>
public class GuardResult
{
    /// <summary>
    /// Indicates if the guard passed validation
    /// </summary>
    public bool Passed { get; set; }

    /// <summary>
    /// Error or information message
    /// </summary>
    public string? Message { get; set; }

    /// <summary>
    /// Type of severity for the issue (if any)
    /// </summary>
    public GuardSeverity Severity { get; set; } = GuardSeverity.Error;

    /// <summary>
    /// Additional metadata (personal data, confidence scores, etc.)
    /// </summary>
    public Dictionary<string, object?> Metadata { get; set; } = new();

    /// <summary>
    /// Possible modified data (for example, data with personal information masked)
    /// </summary>
    public object? ModifiedData { get; set; }

    /// <summary>
    /// Action to take if the guard fails
    /// </summary>
    public GuardFailureAction FailureAction { get; set; } = GuardFailureAction.Block;

    /// <summary>
    /// Create a successful result
    /// </summary>
    public static GuardResult Success(object? modifiedData = null)
    {
        // Success overrides the default Error severity with Info. FailureAction keeps its Block
        // default, but it only applies to failed results.
        return new GuardResult
        {
            Passed = true,
            ModifiedData = modifiedData,
            Severity = GuardSeverity.Info
        };
    }

    /// <summary>
    /// Create a failed result
    /// </summary>
    public static GuardResult Failure(
        string message,
        GuardFailureAction action = GuardFailureAction.Block,
        GuardSeverity severity = GuardSeverity.Error)
    {
        // By default a failure blocks at Error severity.
        return new GuardResult
        {
            Passed = false,
            Message = message,
            FailureAction = action,
            Severity = severity
        };
    }
}
