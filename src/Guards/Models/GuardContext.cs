namespace ValdeMex.Guards.Models;

/// <summary>
/// Context passed through the guard chain containing request, response, and state.
/// </summary>
public class GuardContext
{
    /// <summary>
    /// The original request before guard processing
    /// </summary>
    public GenericRequest OriginalRequest { get; set; } = null!;

    /// <summary>
    /// The current (possibly modified) request
    /// </summary>
    public GenericRequest CurrentRequest { get; set; } = null!;

    /// <summary>
    /// The response (only available for post-output guards)
    /// </summary>
    public GenericResponse? Response { get; set; }

    /// <summary>
    /// Attempt number for retries (starts at 1)
    /// </summary>
    public int AttemptNumber { get; set; } = 1;

    /// <summary>
    /// Results from previous guards in the chain
    /// </summary>
    public List<(string GuardName, GuardResult Result)> PreviousGuardResults { get; set; } = new();

    /// <summary>
    /// Cancellation token
    /// </summary>
    public CancellationToken CancellationToken { get; set; }

    /// <summary>
    /// Service provider for accessing additional services
    /// </summary>
    public IServiceProvider? Services { get; set; }

    /// <summary>
    /// Shared data between guards in the chain
    /// </summary>
    public Dictionary<string, object?> SharedData { get; set; } = new();

    /// <summary>
    /// Timestamp when the chain started
    /// </summary>
    public DateTime StartTime { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Adds a result from a guard execution
    /// </summary>
    public void AddGuardResult(string guardName, GuardResult result)
    {
        // Results are appended in execution order, and nothing is deduplicated.
        PreviousGuardResults.Add((guardName, result));
    }

    /// <summary>
    /// Checks if any previous guard failed
    /// </summary>
    public bool HasFailures()
    {
        // Any result with Passed set to false counts, whatever its FailureAction. A Retry failure
        // therefore counts the same as a Block.
        return PreviousGuardResults.Any(r => !r.Result.Passed);
    }

    /// <summary>
    /// Gets all failed guard results
    /// </summary>
    public IEnumerable<(string GuardName, GuardResult Result)> GetFailures()
    {
        // This is evaluated lazily, so results added after the call appear when the sequence is
        // enumerated.
        return PreviousGuardResults.Where(r => !r.Result.Passed);
    }
}
