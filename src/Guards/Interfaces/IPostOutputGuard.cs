using ValdeMex.Guards.Models;

namespace ValdeMex.Guards.Interfaces;

/// <summary>
/// Guard that runs AFTER the LLM responds and validates the output.
/// </summary>
public interface IPostOutputGuard : IGuard
{
    /// <summary>
    /// Validates the LLM output.
    /// </summary>
    /// <param name="context">Guard context.</param>
    /// <returns>The validation result.</returns>
    Task<GuardResult> ValidateAsync(GuardContext context);
}
