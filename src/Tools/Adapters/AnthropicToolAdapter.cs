using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ValdeMex.Tools.Helpers;
using ValdeMex.Tools.Interfaces;
using ValdeMex.Tools.Models;
using Anthropic.Models.Messages;

namespace ValdeMex.Tools.Adapters;

/// <summary>
/// Adapter for Anthropic Claude that exchanges requests with the LLM using the wire format
/// documented at https://docs.anthropic.com/en/api/messages. Tool schemas follow the
/// canonical {name, description, input_schema} shape (provider-specific serialization is
/// owned by Anthropic.Models.Messages; the adapter shapes it with Newtonsoft.Json).
/// </summary>
public class AnthropicToolAdapter : IToolAdapter
{
    public LLMProvider Provider => LLMProvider.Anthropic;

    public object DescribeTools(IEnumerable<LLMToolDescriptor> tools)
    {
        var anthropicTools = new List<Tool>();
        foreach (var tool in tools)
        {
            // Anthropic schema format - remove additionalProperties and $schema if present
            var inputSchema = tool.ParametersSchema.DeepClone() as JObject;
            inputSchema?.Remove("additionalProperties");
            inputSchema?.Remove("$schema");

            // Serialize tool to JSON and deserialize to Tool
            var toolData = new
            {
                name = tool.Name,
                description = tool.Description,
                input_schema = inputSchema?.ToObject<object>()
            };
            // Round-trips through JSON to get the SDK Tool type from a plain shape whose
            // snake_case names match the wire format; the SDK type reads it with System.Text.Json.
            var toolJson = JsonConvert.SerializeObject(toolData);
            var anthropicTool = System.Text.Json.JsonSerializer.Deserialize<Tool>(toolJson)!;
            anthropicTools.Add(anthropicTool);
        }
        return anthropicTools;
    }

    public IReadOnlyList<ToolCallRequest> ExtractToolCalls(object providerResponse)
    {
        // Anything other than a Message yields an empty list rather than an exception.
        if (providerResponse is not Anthropic.Models.Messages.Message msg) return Array.Empty<ToolCallRequest>();

        var results = new List<ToolCallRequest>();
        var idx = 0;

        if (msg.Content == null) return results;

        foreach (var content in msg.Content)
        {
            if (content.TryPickToolUse(out var toolUse))
            {
                var raw = toolUse.Input is null ? null : System.Text.Json.JsonSerializer.Serialize(toolUse.Input);
                JObject argsJ;
                // Missing or whitespace input is treated as a call with no arguments.
                if (string.IsNullOrWhiteSpace(raw))
                {
                    argsJ = new JObject();
                }
                else
                {
                    var parsed = ToolHelpers.TryParseJObject(raw);
                    // Unparseable input is still passed on as an error object, so the call gets a
                    // result. The raw text is capped at 2048 characters plus a marker.
                    if (parsed is null)
                    {
                        parsed = new JObject { ["error"] = "Invalid JSON arguments" };
                        parsed["raw"] = raw.Length <= 2048 ? raw : raw[..2048] + "…[truncado]";
                    }
                    argsJ = parsed;
                }

                results.Add(new ToolCallRequest
                {
                    CallId = toolUse.ID,
                    ProviderCallId = toolUse.ID,
                    Name = toolUse.Name,
                    Arguments = argsJ,
                    Index = idx++
                });
            }
        }
        return results;
    }

    public object BuildToolResultMessage(IEnumerable<ToolResult> results)
    {
        var contentBlocks = new List<ContentBlockParam>();

        foreach (var result in results)
        {
            // A null Result is sent as the literal text "null".
            var content = result.Result?.ToString(Newtonsoft.Json.Formatting.None) ?? "null";

            var toolResult = new ToolResultBlockParam
            {
                ToolUseID = result.CallId,
                Content = content,
                IsError = !result.Success
            };
            var param = new ContentBlockParam(toolResult);
            contentBlocks.Add(param);
        }

        return contentBlocks;
    }

    public bool HasToolCalls(object providerResponse)
    {
        if (providerResponse is not Anthropic.Models.Messages.Message msg) return false;
        return msg.Content.Any(c => c.TryPickToolUse(out _));
    }

    public string? GetFinishReason(object providerResponse)
    {
        if (providerResponse is not Anthropic.Models.Messages.Message msg) return null;
        return msg.StopReason?.Raw();
    }

    public IReadOnlyList<ToolCallDelta> ExtractToolDeltas(object streamChunk)
    {
        // AnthropicToolAdapter no soporta streaming de tool calls
        return Array.Empty<ToolCallDelta>();
    }

    public string GetToolStopReason(object providerResponse)
    {
        // Anthropic usa "tool_use" como stop reason
        if (providerResponse is Anthropic.Models.Messages.Message msg)
        {
            var stopReason = msg.StopReason?.Raw();
            // "tool_use" is mapped to "tool_calls" so callers can test one value across providers.
            // Other reasons pass through unchanged, and null becomes "".
            return stopReason == "tool_use" ? "tool_calls" : stopReason ?? "";
        }
        return "";
    }
}
