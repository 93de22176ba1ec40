using ValdeMex.Guards.Models;

namespace ValdeMex.Guards.Interfaces;

/// <summary>
/// Guard that runs BEFORE sending the prompt to the LLM.
/// </summary>
public interface IPrePromptGuard : IGuard
{
    /// <summary>
    /// Validates the input prompt.
    /// </summary>
    /// <param name="context">Guard context.</param>
    /// <returns>The validation result.</returns>
    Task<GuardResult> ValidateAsync(GuardContext context);
}
