/*
 * For each provider, gets the adapter from the factory, declares two example tools and unpacks the
 * provider's own declaration objects to check the tool names and the required list of the first
 * schema. It then deserializes a canned tool-calling response in that provider's SDK type. OpenAI,
 * Groq and Grok share the OpenAI-shaped fixture. The adapter must detect the call, extract it with
 * ids, index and arguments normalized, and produce arguments that pass the tool's own schema
 * validation. Objects that are not provider responses must yield no calls.
 */
using System.ClientModel.Primitives;
using System.Text.Json;
using Newtonsoft.Json.Linq;
using ValdeMex.Tools.Adapters;
using ValdeMex.Tools.Examples;
using ValdeMex.Tools.Helpers;
using Xunit;

namespace ValdeMex.Tests.Tools;

public class ToolAdapterTests
{
    /// <summary>
    /// An OpenAI-shaped completion carrying two tool calls: the first has valid arguments, and the
    /// second carries malformed argument JSON.
    /// </summary>
    private const string OpenAIWire = """
        {"id":"c1","object":"chat.completion","created":1,"model":"m","choices":[{"index":0,"finish_reason":"tool_calls",
         "message":{"role":"assistant","content":null,"tool_calls":[
           {"id":"call_1","type":"function","function":{"name":"calculate","arguments":"{\"operation\":\"add\",\"a\":2,\"b\":3.5}"}},
           {"id":"call_2","type":"function","function":{"name":"calculate","arguments":"{not json"}}]}}]}
        """;

    [Theory]
    [InlineData(LLMProvider.OpenAI)]
    [InlineData(LLMProvider.Groq)]
    [InlineData(LLMProvider.Grok)]
    [InlineData(LLMProvider.Anthropic)]
    [InlineData(LLMProvider.GoogleGemini)]
    public void Adapter_DeclaresToolsAndReadsBackToolCalls(LLMProvider provider)
    {
        var adapter = ToolAdapterFactory.GetAdapter(provider);
        // DescribeTools returns an object whose concrete type depends on the provider: a list of
        // Anthropic Tool, a single Gemini Tool holding FunctionDeclarations, or a list of OpenAI
        // ChatTool.
        var declared = adapter.DescribeTools(new[] { ExampleTools.Calculate, ExampleTools.SearchDatabase });

        // The declaration as it goes on the wire: name and the parameter schema's required list.
        var (names, required) = provider switch
        {
            LLMProvider.Anthropic => (((List<Anthropic.Models.Messages.Tool>)declared).Select(t => t.Name),
                JsonSerializer.SerializeToNode(((List<Anthropic.Models.Messages.Tool>)declared)[0].InputSchema)!["required"]!.ToJsonString()),
            LLMProvider.GoogleGemini => (((Google.GenAI.Types.Tool)declared).FunctionDeclarations!.Select(f => f.Name!),
                JsonSerializer.SerializeToNode(((Google.GenAI.Types.Tool)declared).FunctionDeclarations![0].ParametersJsonSchema)!["required"]!.ToJsonString()),
            _ => (((List<OpenAI.Chat.ChatTool>)declared).Select(t => t.FunctionName),
                JsonDocument.Parse(((List<OpenAI.Chat.ChatTool>)declared)[0].FunctionParameters).RootElement.GetProperty("required").GetRawText())
        };
        // Order is kept, and Calculate's required list must serialize compactly as operation, a, b
        // in that order.
        Assert.Equal(new[] { "calculate", "search_database" }, names);
        Assert.Equal("""["operation","a","b"]""", required);

        // The Anthropic and Gemini fixtures put a text part before the tool call, yet the call is
        // still expected at Index 0, so extraction numbers calls rather than content parts.
        object response = provider switch
        {
            LLMProvider.Anthropic => JsonSerializer.Deserialize<Anthropic.Models.Messages.Message>("""
                {"id":"msg_1","type":"message","role":"assistant","model":"m","stop_reason":"tool_use","stop_sequence":null,
                 "usage":{"input_tokens":1,"output_tokens":2},"content":[{"type":"text","text":"voy"},
                 {"type":"tool_use","id":"call_1","name":"calculate","input":{"operation":"add","a":2,"b":3.5}}]}
                """)!,
            LLMProvider.GoogleGemini => JsonSerializer.Deserialize<Google.GenAI.Types.GenerateContentResponse>("""
                {"candidates":[{"content":{"role":"model","parts":[{"text":"voy"},
                 {"functionCall":{"id":"call_1","name":"calculate","args":{"operation":"add","a":2,"b":3.5}}}]},"finishReason":"STOP"}]}
                """)!,
            _ => ModelReaderWriter.Read<OpenAI.Chat.ChatCompletion>(BinaryData.FromString(OpenAIWire))!
        };

        Assert.True(adapter.HasToolCalls(response));
        // The finish reason is checked only for Anthropic, where stop_reason "tool_use" must come
        // back verbatim.
        if (provider == LLMProvider.Anthropic) Assert.Equal("tool_use", adapter.GetFinishReason(response));
        var calls = adapter.ExtractToolCalls(response);
        var call = calls[0];
        // Every fixture uses "call_1", so the normalized CallId and the ProviderCallId are both
        // expected to equal it.
        Assert.Equal(("calculate", "call_1", "call_1", 0), (call.Name, call.CallId, call.ProviderCallId, call.Index));
        // DeepEquals compares the argument trees, so the key order from each provider does not
        // matter.
        Assert.True(JToken.DeepEquals(JObject.Parse("""{"operation":"add","a":2,"b":3.5}"""), call.Arguments));
        Assert.True(ToolHelpers.ValidateArguments(call.Arguments, ExampleTools.Calculate.ParametersSchema).IsValid);
        if (calls.Count > 1) // OpenAI-compatible: unparseable arguments still come back as a call
            Assert.Equal("Invalid JSON arguments", (string)calls[1].Arguments["error"]!);

        // A string or a bare object is not a recognized response: extraction gives an empty list
        // and detection gives false, with no exception.
        Assert.Empty(adapter.ExtractToolCalls("not a provider response"));
        Assert.False(adapter.HasToolCalls(new object()));
    }
}
