using System.Threading;
using System.Threading.Tasks;

namespace ValdeMex.LLM.Handlers;

/// <summary>
/// Contract internal to each handler: converts the request to the provider SDK
/// and maps the response to GenericResponse.
/// </summary>
internal interface ILLMProviderHandler
{
    /// <summary>
    /// Cancellation tokens are required here, while ILLMService gives them defaults.
    /// </summary>
    Task<GenericResponse> ChatCompletionAsync(GenericRequest request, CancellationToken ct);
    IAsyncEnumerable<string> ChatCompletionStreamAsync(GenericRequest request, CancellationToken ct);
    Task<GenericResponse> GenerateImageAsync(GenericRequest request, CancellationToken ct);
    Task<GenericResponse> AnalyzeImageAsync(GenericRequest request, CancellationToken ct);
    /// <summary>
    /// Takes no provider argument, unlike ILLMService, because each handler is already tied to one
    /// provider.
    /// </summary>
    Task<int> CountTokensAsync(string text, string? model = null, CancellationToken ct = default);
}
