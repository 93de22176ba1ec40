using LlmStandIn;
using Newtonsoft.Json.Linq;
using ValdeMex.LLM.Interfaces;
using ValdeMex.Tools.Helpers;
using ValdeMex.Tools.Models;
using Xunit;

namespace ValdeMex.Tests.Llm;

/// <summary>The Anthropic provider through NeuralNetGess against the stand-in's messages protocol.</summary>
public class AnthropicTests
{
    private const string Model = "claude-sonnet-4-5";

    private static GenericRequest Request(string prompt) =>
        new() { Provider = LLMProvider.Anthropic, Model = Model, Prompt = prompt };

    [Fact]
    public async Task Chat_SendsSystemPromptWithTheUserTextAndReadsUsage()
    {
        var llm = LlmTestServices.Llm();
        var request = Request("Hola Claude");
        request.SystemPrompt = "Sé breve";

        var response = await llm.ChatCompletionAsync(request);

        Assert.True(response.Success, response.ErrorMessage);
        Assert.Equal(Answers.Reply("System Instructions:\nSé breve\n\nHola Claude"), response.Content);
        Assert.Equal(Model, response.Model);
        Assert.Equal("end_turn", response.FinishReason);
        Assert.True(response.PromptTokens > 0 && response.CompletionTokens > 0);
        Assert.Equal(response.PromptTokens + response.CompletionTokens, response.TotalTokens);
    }

    [Fact]
    public async Task Stream_YieldsTheTextDeltas()
    {
        var llm = LlmTestServices.Llm();
        var chunks = new List<string>();
        await foreach (var chunk in llm.ChatCompletionStreamAsync(Request("Cuenta hasta tres por favor")))
            chunks.Add(chunk);

        Assert.True(chunks.Count > 1);
        Assert.Equal(Answers.Reply("Cuenta hasta tres por favor"), string.Concat(chunks));
    }

    [Fact]
    public async Task StructuredOutput_ParsesAndValidatesTheJson()
    {
        var llm = LlmTestServices.Llm();
        var request = Request("Resume el informe anual");
        request.UseStructuredOutput = true;
        request.JsonSchema = """{"type":"object","properties":{"titulo":{"type":"string"},"palabras":{"type":"integer"}},"required":["titulo","palabras"]}""";

        var response = await llm.ChatCompletionAsync(request);

        Assert.True(response.Success, response.ErrorMessage);
        Assert.True(response.IsValidJson);
        Assert.Equal("Resume el informe anual", (string)response.StructuredData["titulo"]);
        Assert.Equal(4, (int)response.StructuredData["palabras"]);
    }

    [Fact]
    public async Task ToolChat_RunsTheToolAndSendsToolUseAndResultBack()
    {
        var llm = LlmTestServices.Llm(registry => registry.Register(SumTool()));
        var request = Request("Usa sumar con a=2 b=3");
        request.ToolsEnabled = true;

        var response = await llm.ChatCompletionAsync(request);

        Assert.True(response.Success, response.ErrorMessage);
        var call = Assert.Single(response.ToolCalls);
        Assert.Equal("sumar", call.Name);
        Assert.Equal(2d, (double)call.Arguments["a"]);
        Assert.True(Assert.Single(response.ToolResults).Success);
        Assert.Equal(1, response.ToolIterations);
        Assert.Equal(Answers.AfterToolResult("sumar", """{"suma":5.0}"""), response.Content);

        // The second request carries the assistant's tool_use and the user's tool_result for it.
        List<(string Path, System.Text.Json.Nodes.JsonNode? Body)> received;
        lock (TestHost.StandIn.Received) received = TestHost.StandIn.Received.ToList();
        var sent = received.Last(r =>
            r.Path == "/v1/messages" && r.Body?["messages"]?.AsArray().Count == 3 &&
            r.Body["messages"]![0]!["content"]!.ToString().Contains("a=2 b=3")).Body!;
        var toolUse = sent["messages"]![1]!["content"]![0]!;
        var toolResult = sent["messages"]![2]!["content"]![0]!;
        Assert.Equal("tool_use", toolUse["type"]!.ToString());
        Assert.Equal("tool_result", toolResult["type"]!.ToString());
        Assert.Equal(toolUse["id"]!.ToString(), toolResult["tool_use_id"]!.ToString());
    }

    [Fact]
    public async Task Thinking_LeavesRoomForTheBudgetAndReadsTheTextAfterTheThinkingBlock()
    {
        var llm = LlmTestServices.Llm();
        foreach (var level in new[] { NivelDePensamiento.Minimo, NivelDePensamiento.Medio, NivelDePensamiento.Maximo })
        {
            var request = Request("Piensa antes de responder");
            request.NivelPensamiento = level;

            var response = await llm.ChatCompletionAsync(request);

            Assert.True(response.Success, $"{level}: {response.ErrorMessage}");
            Assert.Equal(Answers.Reply("Piensa antes de responder"), response.Content);
        }
    }

    [Fact]
    public async Task Images_AnalysisSendsTheImagesAndGenerationIsUnsupported()
    {
        var llm = LlmTestServices.Llm();
        var analyze = Request("Describe la foto");
        analyze.ImageData = Answers.Png("foto");
        analyze.ImageUrls.Add("https://example.com/foto.png");

        var analysis = await llm.AnalyzeImageAsync(analyze);
        var generation = await llm.GenerateImageAsync(Request("Un gato"));

        Assert.True(analysis.Success, analysis.ErrorMessage);
        Assert.Equal(Answers.Reply("Describe la foto", 2), analysis.Content);
        Assert.False(generation.Success);
        Assert.Equal(LLMProvider.Anthropic, generation.Provider);
        Assert.False(string.IsNullOrEmpty(generation.ErrorMessage));
    }

    [Fact]
    public async Task CountTokens_CountsEmptyAsZeroAndTextAsMore()
    {
        var llm = LlmTestServices.Llm();

        Assert.Equal(0, await llm.CountTokensAsync("", LLMProvider.Anthropic));
        Assert.True(await llm.CountTokensAsync("Hola, ¿cómo estás hoy?", LLMProvider.Anthropic, Model) > 0);
    }

    internal static LLMToolDescriptor SumTool() => new()
    {
        Name = "sumar",
        Description = "Suma a y b",
        ParametersSchema = JObject.Parse("""{"type":"object","properties":{"a":{"type":"number"},"b":{"type":"number"}},"required":["a","b"]}"""),
        Executor = ctx => Task.FromResult(ToolHelpers.CreateSuccess(ctx.ToolName, ctx.ToolName,
            new { suma = (double)ctx.Arguments["a"] + (double)ctx.Arguments["b"] }))
    };
}
