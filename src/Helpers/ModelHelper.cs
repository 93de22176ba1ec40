namespace ValdeMex.Helpers;

/// <summary>
/// Model name rules shared by the provider handlers.
/// </summary>
internal static class ModelHelper
{
    private static readonly string[] ReasoningPrefixes = { "o1", "o3", "o4", "gpt-5" };

    /// <summary>
    /// True for reasoning models (o1, o3, o4 and the gpt-5 family, the callers' default
    /// gpt-5-mini included), which reject sampling settings such as temperature.
    /// </summary>
    internal static bool IsReasoningModel(this string? model) =>
        !string.IsNullOrWhiteSpace(model) &&
        ReasoningPrefixes.Any(p => model.Trim().StartsWith(p, StringComparison.OrdinalIgnoreCase));
}
