/*
 * Provider-neutral contract for chat, streamed chat, image generation, image analysis and token
 * counting, exchanging GenericRequest and GenericResponse.
 */
using System.Threading;
using System.Threading.Tasks;

namespace ValdeMex.LLM.Interfaces;

/// <summary>
/// Unified entry point for LLM requests across providers.
/// </summary>
public interface ILLMService
{
    Task<GenericResponse> ChatCompletionAsync(GenericRequest request, CancellationToken cancellationToken = default);
    IAsyncEnumerable<string> ChatCompletionStreamAsync(GenericRequest request, CancellationToken cancellationToken = default);
    Task<GenericResponse> GenerateImageAsync(GenericRequest request, CancellationToken cancellationToken = default);
    Task<GenericResponse> AnalyzeImageAsync(GenericRequest request, CancellationToken cancellationToken = default);
    /// <summary>
    /// Unlike the request-based methods, token counting takes the provider explicitly, with an
    /// optional model name.
    /// </summary>
    Task<int> CountTokensAsync(string text, LLMProvider provider, string? model = null, CancellationToken ct = default);
    /// <summary>
    /// Lets callers check a provider before sending to it.
    /// </summary>
    bool IsProviderAvailable(LLMProvider provider);
}
