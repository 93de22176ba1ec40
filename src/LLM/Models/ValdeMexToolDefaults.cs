namespace ValdeMex.LLM.Models;

/// <summary>
/// Defaults of the tool-calling loop shared by the handlers and GenericRequest.
/// </summary>
public static class ValdeMexToolDefaults
{
    public const int MaxToolIterations = 5;
}
