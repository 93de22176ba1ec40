namespace ValdeMex.Guards.Models;

/// <summary>
/// Represents a response that has passed through the guard system,
/// including metadata about guard execution.
/// </summary>
public class GuardedResponse
{
    /// <summary>
    /// The genericresponse from the LLM
    /// </summary>
    public GenericResponse Response { get; set; } = null!;

    /// <summary>
    /// Whether all guards passed successfully
    /// </summary>
    public bool AllGuardsPassed { get; set; }

    /// <summary>
    /// Results from pre-prompt guards
    /// </summary>
    public List<(string GuardName, GuardResult Result)> PrePromptGuardResults { get; set; } = new();

    /// <summary>
    /// Results from post-output guards
    /// </summary>
    public List<(string GuardName, GuardResult Result)> PostOutputGuardResults { get; set; } = new();

    /// <summary>
    /// Number of retry attempts performed
    /// </summary>
    public int RetriesPerformed { get; set; }

    /// <summary>
    /// Total execution time including guards
    /// </summary>
    public TimeSpan TotalExecutionTime { get; set; }

    /// <summary>
    /// Additional metadata from guard execution
    /// </summary>
    public Dictionary<string, object?> Metadata { get; set; } = new();

    /// <summary>
    /// Warning messages from guards
    /// </summary>
    public List<string> Warnings { get; set; } = new();

    /// <summary>
    /// Indicates if any guard modified the content
    /// </summary>
    public bool WasModified { get; set; }

    /// <summary>
    /// Gets all failed guard results (both pre and post)
    /// </summary>
    public IEnumerable<(string GuardName, GuardResult Result)> GetFailedGuards()
    {
        // Pre-prompt results come first, then post-output ones. This is evaluated lazily on each
        // enumeration.
        return PrePromptGuardResults.Concat(PostOutputGuardResults)
            .Where(g => !g.Result.Passed);
    }

    /// <summary>
    /// Checks if any critical failures occurred
    /// </summary>
    public bool HasCriticalFailures()
    {
        // Only failed results are checked. A passing result keeps its severity but never counts,
        // whatever that severity is.
        return GetFailedGuards().Any(g => g.Result.Severity == GuardSeverity.Critical);
    }
}
