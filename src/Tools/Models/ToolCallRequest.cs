using Newtonsoft.Json.Linq;

namespace ValdeMex.Tools.Models;

/// <summary>
/// A tool invocation requested by the model.
/// </summary>
public record ToolCallRequest
{
    /// <summary>Tool name matching an LLMToolDescriptor.Name.</summary>
    public required string Name { get; init; }

    /// <summary>
    /// Arguments as a JObject. Each provider adapter handles its own
    /// serialization shape (Gemini's function_call.args, Anthropic's
    /// input, OpenAI's function.arguments string that's parsed once).
    /// </summary>
    public required JObject Arguments { get; init; }

    /// <summary>
    /// Stable internal call id matching these arguments to a result.
    /// Clients populate this from the provider's native id or synthesise
    /// one. The executor pairs request + result by this id across batch
    /// reorderings.
    /// </summary>
    public string? CallId { get; init; }

    /// <summary>
    /// Provider-side native call id, verbatim — Anthropic's `tu_abc123`,
    /// OpenAI's `call_abc`, Gemini synthesises its own. Required when
    /// replaying the assistant's tool_use message to the provider:
    /// every provider's follow-up request pairs the tool_result back
    /// to a specific call by this exact id, and a mismatch surfaces
    /// as a 400 "tool_use ids must be unique and properly formatted".
    /// Null for models that haven't supplied a stamp; the executor
    /// falls back to CallId for those so they still produce a valid
    /// wire request for replay.
    /// </summary>
    public string? ProviderCallId { get; init; }

    /// <summary>
    /// 0-based position in the model-emitted batch. Preserved so
    /// multi-tool calls are processed in the order the model intended
    /// (a post then a reply, for example, shouldn't race).
    /// </summary>
    public int? Index { get; init; }
}
