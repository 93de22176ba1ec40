// Part of the LLM stand-in (see StandInServer.cs): the OpenAI wire protocol, as spoken by OpenAI and
// the OpenAI-compatible servers (Grok, Groq, Spark's vLLM, the Azure Foundry project route). Routes
// match by path ending, so any base path (/v1, /openai/v1) works. Answers come from Answers.cs.
using System.Text.Json.Nodes;

namespace LlmStandIn;

public sealed partial class StandInServer
{
    partial void MapOpenAI()
    {
        Map("POST", p => p.EndsWith("/chat/completions"), ChatCompletionsAsync);
        Map("POST", p => p.EndsWith("/images/generations"), ImageGenerationsAsync);
        Map("GET", p => p.EndsWith("/stand-in/image.png"), ImageFileAsync);
        Map("POST", p => p.EndsWith("/embeddings"), EmbeddingsAsync);
    }

    private static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    /// <summary>The text of a message's content: a string, or its text parts joined.</summary>
    private static string TextOf(JsonNode? content) => content switch
    {
        JsonValue v => v.ToString(),
        JsonArray parts => string.Join("\n", parts.Where(p => p?["type"]?.ToString() == "text")
            .Select(p => p!["text"]?.ToString())),
        _ => ""
    };

    private async Task ChatCompletionsAsync(Exchange x)
    {
        var body = x.Body!;
        var model = body["model"]?.ToString() ?? "";
        var messages = body["messages"]?.AsArray().Where(m => m != null).Select(m => m!).ToList() ?? new();
        var lastUser = messages.FindLastIndex(m => m["role"]?.ToString() == "user");
        var userMessage = lastUser >= 0 ? messages[lastUser] : null;
        var userText = TextOf(userMessage?["content"]);
        var images = userMessage?["content"] is JsonArray parts
            ? parts.Count(p => p?["type"]?.ToString() == "image_url")
            : 0;

        string? content;
        JsonArray? toolCalls = null;
        var toolResults = messages.Skip(lastUser + 1).Where(m => m["role"]?.ToString() == "tool").ToList();
        var offered = body["tools"]?.AsArray().Select(t => t?["function"]?["name"]?.ToString())
            .Where(n => n != null).Select(n => n!).ToList() ?? new();
        var schema = body["response_format"]?["type"]?.ToString() == "json_schema"
            ? body["response_format"]!["json_schema"]?["schema"]
            : messages.Where(m => m["role"]?.ToString() is "system" or "developer")
                .Select(m => Answers.SchemaInText(TextOf(m["content"]))).LastOrDefault(s => s != null);

        // A tool result may ask for a tool again (see Answers.ToolToCallAgain).
        var again = Answers.ToolToCallAgain(offered, string.Join("\n", toolResults.Select(r => TextOf(r["content"]))));
        if (toolResults.Count > 0 && again == null)
        {
            // The answer after the tools ran is built from their results.
            var calls = messages.SelectMany(m => m["tool_calls"]?.AsArray() ?? new JsonArray()).ToList();
            content = string.Join("\n", toolResults.Select(r =>
            {
                var id = r["tool_call_id"]?.ToString();
                var name = calls.FirstOrDefault(c => c?["id"]?.ToString() == id)?["function"]?["name"]?.ToString() ?? "tool";
                return Answers.AfterToolResult(name, TextOf(r["content"]));
            }));
        }
        else if (body["tool_choice"]?.ToString() != "none" && (again ?? Answers.ToolToCall(offered, userText)) is { } tool)
        {
            content = null;
            toolCalls = new JsonArray(new JsonObject
            {
                ["id"] = "call_" + Guid.NewGuid().ToString("N")[..12],
                ["type"] = "function",
                ["function"] = new JsonObject
                {
                    ["name"] = tool,
                    ["arguments"] = Answers.ToolArguments(userText).ToJsonString()
                }
            });
        }
        else if (schema != null)
        {
            content = Answers.JsonForSchema(schema, userText)?.ToJsonString() ?? "null";
        }
        else if (body["response_format"]?["type"]?.ToString() == "json_object")
        {
            content = Answers.JsonExampleInText(userText).ToJsonString();
        }
        else
        {
            content = Answers.Reply(userText, images);
        }

        var finish = toolCalls != null ? "tool_calls" : "stop";
        var promptTokens = messages.Sum(m => Answers.CountTokens(TextOf(m["content"])));
        var completionTokens = Answers.CountTokens(content ?? toolCalls!.ToJsonString());
        var usage = new JsonObject
        {
            ["prompt_tokens"] = promptTokens,
            ["completion_tokens"] = completionTokens,
            ["total_tokens"] = promptTokens + completionTokens
        };
        var id = "chatcmpl-" + Guid.NewGuid().ToString("N")[..16];

        if (body["stream"]?.GetValue<bool>() == true)
        {
            // One chunk per word (with its following space), then the finish chunk, then usage
            // when the client asked for it.
            var chunks = new List<(string?, string)>();
            JsonObject Chunk(JsonObject delta, string? finishReason) => new()
            {
                ["id"] = id, ["object"] = "chat.completion.chunk", ["created"] = Now, ["model"] = model,
                ["choices"] = new JsonArray(new JsonObject
                {
                    ["index"] = 0, ["delta"] = delta, ["finish_reason"] = finishReason
                })
            };
            var pieces = System.Text.RegularExpressions.Regex.Matches(content ?? "", @"\S+\s*").Select(m => m.Value).ToList();
            for (var i = 0; i < pieces.Count; i++)
            {
                var delta = new JsonObject { ["content"] = pieces[i] };
                if (i == 0) delta["role"] = "assistant";
                chunks.Add((null, Chunk(delta, null).ToJsonString()));
            }
            chunks.Add((null, Chunk(new JsonObject(), finish).ToJsonString()));
            if (body["stream_options"]?["include_usage"]?.GetValue<bool>() == true)
                chunks.Add((null, new JsonObject
                {
                    ["id"] = id, ["object"] = "chat.completion.chunk", ["created"] = Now, ["model"] = model,
                    ["choices"] = new JsonArray(), ["usage"] = usage
                }.ToJsonString()));
            chunks.Add((null, "[DONE]"));
            await x.SseAsync(chunks);
            return;
        }

        var message = new JsonObject { ["role"] = "assistant", ["content"] = content };
        if (toolCalls != null) message["tool_calls"] = toolCalls;
        await x.JsonAsync(new JsonObject
        {
            ["id"] = id,
            ["object"] = "chat.completion",
            ["created"] = Now,
            ["model"] = model,
            ["choices"] = new JsonArray(new JsonObject
            {
                ["index"] = 0, ["message"] = message, ["finish_reason"] = finish
            }),
            ["usage"] = usage
        });
    }

    private async Task ImageGenerationsAsync(Exchange x)
    {
        var prompt = x.Body?["prompt"]?.ToString() ?? "";
        var n = x.Body?["n"]?.GetValue<int>() ?? 1;
        var asUrl = x.Body?["response_format"]?.ToString() == "url";
        var data = new JsonArray();
        for (var i = 0; i < n; i++)
        {
            // A URL points back at this server, which draws the same PNG from the prompt.
            var image = asUrl
                ? new JsonObject { ["url"] = $"{BaseUrl}{x.Path[..^"/images/generations".Length]}/stand-in/image.png?prompt={Uri.EscapeDataString(prompt)}" }
                : new JsonObject { ["b64_json"] = Convert.ToBase64String(Answers.Png(prompt)) };
            image["revised_prompt"] = prompt;
            data.Add(image);
        }
        await x.JsonAsync(new JsonObject { ["created"] = Now, ["data"] = data });
    }

    private static async Task ImageFileAsync(Exchange x)
    {
        var png = Answers.Png(x.Query("prompt") ?? "");
        x.Context.Response.StatusCode = 200;
        x.Context.Response.ContentType = "image/png";
        x.Context.Response.ContentLength64 = png.Length;
        await x.Context.Response.OutputStream.WriteAsync(png);
    }

    private async Task EmbeddingsAsync(Exchange x)
    {
        var body = x.Body!;
        var inputs = body["input"] is JsonArray list ? list.Select(i => i?.ToString() ?? "").ToList()
            : new List<string> { body["input"]?.ToString() ?? "" };
        var dimensions = body["dimensions"]?.GetValue<int>() ?? 1536;
        var base64 = body["encoding_format"]?.ToString() == "base64";
        var data = new JsonArray();
        for (var i = 0; i < inputs.Count; i++)
        {
            var vector = Answers.Embedding(inputs[i], dimensions);
            JsonNode embedding;
            if (base64)
            {
                var bytes = new byte[vector.Length * 4];
                Buffer.BlockCopy(vector, 0, bytes, 0, bytes.Length);
                embedding = JsonValue.Create(Convert.ToBase64String(bytes))!;
            }
            else
            {
                embedding = new JsonArray(vector.Select(v => (JsonNode?)JsonValue.Create(v)).ToArray());
            }
            data.Add(new JsonObject { ["object"] = "embedding", ["index"] = i, ["embedding"] = embedding });
        }
        var tokens = inputs.Sum(Answers.CountTokens);
        await x.JsonAsync(new JsonObject
        {
            ["object"] = "list",
            ["data"] = data,
            ["model"] = body["model"]?.ToString(),
            ["usage"] = new JsonObject { ["prompt_tokens"] = tokens, ["total_tokens"] = tokens }
        });
    }
}
