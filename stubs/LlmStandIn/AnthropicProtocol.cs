// Part of the LLM stand-in (see StandInServer.cs): Anthropic's Messages protocol (POST /v1/messages,
// plain or streamed as server-sent events, and /v1/messages/count_tokens). Answers come from
// Answers.cs: a tool_use block when tools are offered and the user text names one, the answer to a
// tool_result built from that result (or the tool again, when the result asks for it), JSON of the
// schema written in the prompt, else the reply; with thinking on, a thinking block first.
using System.Text.Json.Nodes;

namespace LlmStandIn;

public sealed partial class StandInServer
{
    partial void MapAnthropic()
    {
        Map("POST", p => p == "/v1/messages", AnthropicMessagesAsync);
        Map("POST", p => p == "/v1/messages/count_tokens", ex =>
            ex.JsonAsync(new JsonObject { ["input_tokens"] = Answers.CountTokens(AnthropicWire.AllText(ex.Body)) }));
    }

    private static async Task AnthropicMessagesAsync(Exchange ex)
    {
        var body = ex.Body!;
        var model = body["model"]?.ToString() ?? "";
        // As the API does, a thinking budget must stay under max_tokens.
        if (body["thinking"]?["budget_tokens"]?.GetValue<long>() >= body["max_tokens"]?.GetValue<long>())
        {
            await ex.JsonAsync(new JsonObject
            {
                ["type"] = "error",
                ["error"] = new JsonObject { ["type"] = "invalid_request_error", ["message"] = "max_tokens must be greater than thinking.budget_tokens" }
            }, 400);
            return;
        }
        var content = AnthropicWire.Answer(body, out var stopReason);
        var inputTokens = Answers.CountTokens(AnthropicWire.AllText(body));
        var outputTokens = Answers.CountTokens(content.ToJsonString());
        var id = "msg_" + Guid.NewGuid().ToString("N");

        if (body["stream"]?.GetValue<bool>() != true)
        {
            // With thinking on, the reply opens with a thinking block.
            if (body["thinking"]?["type"]?.ToString() == "enabled")
                content.Insert(0, new JsonObject { ["type"] = "thinking", ["thinking"] = "Pensando la respuesta.", ["signature"] = "sig_" + id });
            await ex.JsonAsync(AnthropicWire.Message(id, model, content, stopReason, inputTokens, outputTokens));
            return;
        }

        // message_start, then per block content_block_start / deltas / content_block_stop, then
        // message_delta with the stop reason and message_stop.
        var events = new List<(string?, string)>();
        void Add(string name, JsonObject data)
        {
            data["type"] = name;
            events.Add((name, data.ToJsonString()));
        }
        Add("message_start", new JsonObject { ["message"] = AnthropicWire.Message(id, model, new JsonArray(), null, inputTokens, 0) });
        Add("ping", new JsonObject());
        for (var i = 0; i < content.Count; i++)
        {
            var block = content[i]!.AsObject();
            if (block["type"]!.ToString() == "text")
            {
                Add("content_block_start", new JsonObject { ["index"] = i, ["content_block"] = new JsonObject { ["type"] = "text", ["text"] = "" } });
                foreach (var piece in AnthropicWire.Pieces(block["text"]!.ToString()))
                    Add("content_block_delta", new JsonObject { ["index"] = i, ["delta"] = new JsonObject { ["type"] = "text_delta", ["text"] = piece } });
            }
            else
            {
                var start = block.DeepClone().AsObject();
                start["input"] = new JsonObject();
                Add("content_block_start", new JsonObject { ["index"] = i, ["content_block"] = start });
                Add("content_block_delta", new JsonObject { ["index"] = i, ["delta"] = new JsonObject { ["type"] = "input_json_delta", ["partial_json"] = block["input"]!.ToJsonString() } });
            }
            Add("content_block_stop", new JsonObject { ["index"] = i });
        }
        Add("message_delta", new JsonObject
        {
            ["delta"] = new JsonObject { ["stop_reason"] = stopReason, ["stop_sequence"] = null },
            ["usage"] = new JsonObject { ["output_tokens"] = outputTokens }
        });
        Add("message_stop", new JsonObject());
        await ex.SseAsync(events);
    }
}

internal static class AnthropicWire
{
    public static JsonObject Message(string id, string model, JsonArray content, string? stopReason, int inputTokens, int outputTokens) => new()
    {
        ["id"] = id,
        ["type"] = "message",
        ["role"] = "assistant",
        ["model"] = model,
        ["content"] = content,
        ["stop_reason"] = stopReason,
        ["stop_sequence"] = null,
        ["usage"] = new JsonObject { ["input_tokens"] = inputTokens, ["output_tokens"] = outputTokens }
    };

    /// <summary>The content blocks answering the last user message, and the stop reason.</summary>
    public static JsonArray Answer(JsonNode body, out string stopReason)
    {
        var messages = body["messages"]?.AsArray() ?? new JsonArray();
        var last = messages.LastOrDefault(m => m?["role"]?.ToString() == "user");
        var blocks = Blocks(last?["content"]);
        stopReason = "end_turn";

        // A tool_result answers the tool_use of the same id in an earlier assistant turn, unless it
        // asks for a tool again (see Answers.ToolToCallAgain).
        var offered = (body["tools"]?.AsArray() ?? new JsonArray()).Select(t => t?["name"]?.ToString() ?? "");
        var toolResult = blocks.FirstOrDefault(b => b["type"]?.ToString() == "tool_result");
        var again = toolResult == null ? null : Answers.ToolToCallAgain(offered, ResultText(toolResult["content"]));
        if (toolResult != null && again == null)
        {
            var useId = toolResult["tool_use_id"]?.ToString();
            var toolName = messages
                .SelectMany(m => m?["role"]?.ToString() == "assistant" ? Blocks(m["content"]) : new List<JsonNode>())
                .FirstOrDefault(b => b["type"]?.ToString() == "tool_use" && b["id"]?.ToString() == useId)?["name"]?.ToString() ?? "";
            return Text(Answers.AfterToolResult(toolName, ResultText(toolResult["content"])));
        }

        var userText = string.Join("\n", blocks.Where(b => b["type"]?.ToString() == "text").Select(b => b["text"]?.ToString()));
        var images = blocks.Count(b => b["type"]?.ToString() == "image");

        var tool = again ?? Answers.ToolToCall(offered, userText);
        if (tool != null)
        {
            stopReason = "tool_use";
            return new JsonArray(new JsonObject
            {
                ["type"] = "tool_use",
                ["id"] = "toolu_" + Guid.NewGuid().ToString("N"),
                ["name"] = tool,
                ["input"] = Answers.ToolArguments(userText)
            });
        }

        var schema = Answers.SchemaInText(userText);
        if (schema != null)
        {
            // The user's own words follow the schema in the prompt.
            var rest = userText[(userText.LastIndexOf('}') + 1)..].Trim();
            return Text(Answers.JsonForSchema(schema, rest.Length > 0 ? rest : userText)?.ToJsonString() ?? "null");
        }
        return Text(Answers.Reply(userText, images));
    }

    /// <summary>Every text the request carries (system, messages), for counting tokens.</summary>
    public static string AllText(JsonNode? body)
    {
        var parts = new List<string?>();
        if (body?["system"] is JsonValue system) parts.Add(system.ToString());
        else parts.AddRange(Blocks(body?["system"]).Select(b => b["text"]?.ToString()));
        foreach (var m in body?["messages"]?.AsArray() ?? new JsonArray())
            parts.AddRange(Blocks(m?["content"]).Select(b => b["text"]?.ToString() ?? ResultText(b["content"])));
        return string.Join("\n", parts.Where(p => !string.IsNullOrEmpty(p)));
    }

    /// <summary>Text split into words, each with its following space, for streamed deltas.</summary>
    public static IEnumerable<string> Pieces(string text) =>
        System.Text.RegularExpressions.Regex.Matches(text, @"\S+\s*").Select(m => m.Value);

    // Message content is either a string or a list of blocks.
    private static List<JsonNode> Blocks(JsonNode? content) => content switch
    {
        JsonArray a => a.Where(b => b != null).Select(b => b!).ToList(),
        JsonValue v => new List<JsonNode> { new JsonObject { ["type"] = "text", ["text"] = v.ToString() } },
        _ => new List<JsonNode>()
    };

    private static string ResultText(JsonNode? content) => content switch
    {
        JsonValue v => v.ToString(),
        JsonArray a => string.Join("", a.Select(b => b?["text"]?.ToString())),
        _ => ""
    };

    private static JsonArray Text(string text) =>
        new(new JsonObject { ["type"] = "text", ["text"] = text });
}
