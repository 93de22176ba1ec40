namespace ValdeMex.Guards.Interfaces;

/// <summary>
/// Base interface for a guard. A guard validates, filters, or transforms
/// LLM inputs and/or outputs.
/// </summary>
public interface IGuard
{
    /// <summary>Unique guard name.</summary>
    string Name { get; }

    /// <summary>Human-readable description of the guard's responsibility.</summary>
    string Description { get; }

    /// <summary>Execution priority.</summary>
    int Priority { get; }

    /// <summary>Whether the guard is enabled.</summary>
    bool Enabled { get; set; }
}
