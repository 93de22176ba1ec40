using ValdeMex.LLM.Interfaces;
using ValdeMex.Guards.Models;

namespace ValdeMex.Guards.Interfaces;

/// <summary>
/// Decorator over ILLMService that applies guards
/// around each call to any LLM.
/// </summary>
public interface IGuardedLLMService
{
    /// <summary>
    /// Chat completion through the guard pipeline.
    /// </summary>
    Task<GuardedResponse> ChatCompletionAsync(GenericRequest request, CancellationToken cancellationToken = default);

    /// <summary>
    /// Streaming chat completion through the guard pipeline.
    /// </summary>
    IAsyncEnumerable<string> ChatCompletionStreamAsync(GenericRequest request, CancellationToken cancellationToken = default);

    /// <summary>
    /// Image generation through the guard pipeline.
    /// </summary>
    Task<GuardedResponse> GenerateImageAsync(GenericRequest request, CancellationToken cancellationToken = default);

    /// <summary>
    /// Image analysis through the guard pipeline.
    /// </summary>
    Task<GuardedResponse> AnalyzeImageAsync(GenericRequest request, CancellationToken cancellationToken = default);

    /// <summary>Registers a PrePromptGuard (runs before calling the LLM).</summary>
    void RegisterPrePromptGuard(IPrePromptGuard guard);

    /// <summary>Registers a PostOutputGuard (runs after the LLM response arrives).</summary>
    void RegisterPostOutputGuard(IPostOutputGuard guard);

    /// <summary>Sets the retry policy.</summary>
    void SetRetryStrategy(RetryStrategy strategy);

    /// <summary>Assigns a prompt builder.</summary>
    void SetPromptBuilder(IPromptBuilder builder);

    /// <summary>
    /// Exposes the underlying ILLMService in case the client needs to access
    /// features not covered by the decorator (e.g. CountTokensAsync).
    /// </summary>
    ILLMService UnderlyingService { get; }
}
