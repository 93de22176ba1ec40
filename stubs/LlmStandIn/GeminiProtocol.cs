// Part of the LLM stand-in (see StandInServer.cs): the Gemini REST protocol, as both the GenAI
// client and plain REST calls use it: POST /{version}/models/{model}:{action} with generateContent,
// streamGenerateContent (alt=sse), countTokens, embedContent and batchEmbedContents. Answers come
// from Answers.cs: a functionCall when tools are offered and the user text names one, the answer to
// a functionResponse built from it, an inline PNG when an image is asked for (IMAGE among
// responseModalities, or an image model), JSON of responseSchema/responseJsonSchema, else the reply.
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace LlmStandIn;

public sealed partial class StandInServer
{
    partial void MapGemini()
    {
        Map("POST", p => GeminiWire.Action(p) == "generateContent", ex =>
            ex.JsonAsync(GeminiWire.Response(ex.Body!, GeminiWire.Model(ex.Path), GeminiWire.Answer(ex.Body!, GeminiWire.Model(ex.Path)), true)));

        Map("POST", p => GeminiWire.Action(p) == "streamGenerateContent", ex =>
        {
            // One chunk per word; the last one carries the finish reason and usage.
            var model = GeminiWire.Model(ex.Path);
            var parts = GeminiWire.Answer(ex.Body!, model);
            var chunks = new List<JsonArray>();
            foreach (var part in parts)
            {
                if (part?["text"] is JsonNode text)
                    chunks.AddRange(Regex.Matches(text.ToString(), @"\S+\s*").Select(m => new JsonArray(new JsonObject { ["text"] = m.Value })));
                else
                    chunks.Add(new JsonArray(part!.DeepClone()));
            }
            return ex.SseAsync(chunks.Select((c, i) =>
                ((string?)null, GeminiWire.Response(ex.Body!, model, c, i == chunks.Count - 1).ToJsonString())));
        });

        Map("POST", p => GeminiWire.Action(p) == "countTokens", ex =>
        {
            var request = ex.Body?["generateContentRequest"] ?? ex.Body;
            return ex.JsonAsync(new JsonObject { ["totalTokens"] = Answers.CountTokens(GeminiWire.AllText(request)) });
        });

        Map("POST", p => GeminiWire.Action(p) == "embedContent", ex =>
            ex.JsonAsync(new JsonObject { ["embedding"] = GeminiWire.Embedding(ex.Body!) }));

        Map("POST", p => GeminiWire.Action(p) == "batchEmbedContents", ex =>
            ex.JsonAsync(new JsonObject
            {
                ["embeddings"] = new JsonArray((ex.Body!["requests"]?.AsArray() ?? new JsonArray())
                    .Select(r => (JsonNode?)GeminiWire.Embedding(r!)).ToArray())
            }));
    }
}

internal static class GeminiWire
{
    private static readonly Regex PathPattern = new(@"^/v1[^/]*/models/([^:]+):(\w+)$");

    public static string? Action(string path) => PathPattern.Match(path) is { Success: true } m ? m.Groups[2].Value : null;

    public static string Model(string path) => PathPattern.Match(path).Groups[1].Value;

    public static JsonObject Response(JsonNode body, string model, JsonArray parts, bool last)
    {
        var candidate = new JsonObject
        {
            ["content"] = new JsonObject { ["role"] = "model", ["parts"] = parts },
            ["index"] = 0
        };
        var response = new JsonObject { ["candidates"] = new JsonArray(candidate), ["modelVersion"] = model };
        if (last)
        {
            candidate["finishReason"] = "STOP";
            var prompt = Answers.CountTokens(AllText(body));
            var output = Answers.CountTokens(string.Join("", parts.Select(p => p?["text"]?.ToString())));
            response["usageMetadata"] = new JsonObject
            {
                ["promptTokenCount"] = prompt,
                ["candidatesTokenCount"] = output,
                ["totalTokenCount"] = prompt + output
            };
        }
        return response;
    }

    /// <summary>The parts answering the last user turn.</summary>
    public static JsonArray Answer(JsonNode body, string model)
    {
        var contents = body["contents"]?.AsArray() ?? new JsonArray();
        var lastUser = contents.LastOrDefault(c => (c?["role"]?.ToString() ?? "user") == "user");
        var parts = Parts(lastUser);

        var functionResponse = parts.Select(p => p["functionResponse"] ?? p["function_response"]).FirstOrDefault(f => f != null);
        if (functionResponse != null)
        {
            var response = functionResponse["response"];
            var result = response?["result"] ?? response?["error"] ?? response;
            var resultText = result is JsonValue v && v.TryGetValue<string>(out var s) ? s : result?.ToJsonString() ?? "null";
            return Text(Answers.AfterToolResult(functionResponse["name"]?.ToString() ?? "", resultText));
        }

        var userText = string.Join("\n", parts.Select(p => p["text"]?.ToString()).Where(t => t != null));
        var images = parts.Count(p => p["inlineData"] != null || p["inline_data"] != null);
        var config = body["generationConfig"] ?? body["generation_config"];

        var offered = (body["tools"]?.AsArray() ?? new JsonArray())
            .SelectMany(t => (t?["functionDeclarations"] ?? t?["function_declarations"])?.AsArray() ?? new JsonArray())
            .Select(d => d?["name"]?.ToString() ?? "");
        var tool = Answers.ToolToCall(offered, userText);
        if (tool != null)
            return new JsonArray(new JsonObject
            {
                ["functionCall"] = new JsonObject { ["name"] = tool, ["args"] = Answers.ToolArguments(userText) }
            });

        var modalities = (config?["responseModalities"] ?? config?["response_modalities"])?.AsArray().Select(m => m?.ToString());
        if (modalities?.Contains("IMAGE") == true || model.Contains("image", StringComparison.OrdinalIgnoreCase))
            return new JsonArray(new JsonObject
            {
                ["inlineData"] = new JsonObject { ["mimeType"] = "image/png", ["data"] = Convert.ToBase64String(Answers.Png(userText)) }
            });

        // A schema in the settings, else one written in the system instruction.
        var schema = config?["responseJsonSchema"] ?? config?["responseSchema"] ?? config?["response_schema"]
            ?? Answers.SchemaInText(string.Join("\n", Parts(body["systemInstruction"] ?? body["system_instruction"]).Select(p => p["text"]?.ToString())));
        if (schema != null)
            return Text(Answers.JsonForSchema(LowerTypes(schema.DeepClone()), userText)?.ToJsonString() ?? "null");

        return Text(Answers.Reply(userText, images));
    }

    /// <summary>Every text the request carries, for counting tokens.</summary>
    public static string AllText(JsonNode? request)
    {
        var contents = (request?["contents"]?.AsArray() ?? new JsonArray()).ToList();
        contents.Add(request?["systemInstruction"] ?? request?["system_instruction"]);
        return string.Join("\n", contents.SelectMany(Parts).Select(p => p["text"]?.ToString()).Where(t => t != null));
    }

    public static JsonObject Embedding(JsonNode request)
    {
        var text = string.Join("\n", Parts(request["content"]).Select(p => p["text"]?.ToString()));
        var dimensions = request["outputDimensionality"]?.GetValue<int>() ?? 3072;
        return new JsonObject { ["values"] = new JsonArray(Answers.Embedding(text, dimensions).Select(f => (JsonNode?)JsonValue.Create(f)).ToArray()) };
    }

    private static List<JsonNode> Parts(JsonNode? content) =>
        (content?["parts"]?.AsArray() ?? new JsonArray()).Where(p => p != null).Select(p => p!).ToList();

    private static JsonArray Text(string text) => new(new JsonObject { ["text"] = text });

    // Gemini's own schema spells types in capitals (OBJECT, STRING).
    private static JsonNode LowerTypes(JsonNode node)
    {
        if (node is JsonObject o)
        {
            foreach (var (key, value) in o.ToList())
                if (key == "type" && value is JsonValue t) o[key] = t.ToString().ToLowerInvariant();
                else if (value != null) LowerTypes(value);
        }
        else if (node is JsonArray a)
            foreach (var item in a) if (item != null) LowerTypes(item);
        return node;
    }
}
