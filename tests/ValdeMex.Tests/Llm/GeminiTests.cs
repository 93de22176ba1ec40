using LlmStandIn;
using Microsoft.Extensions.AI;
using Newtonsoft.Json.Linq;
using ValdeMex.LLM.Adapters;
using ValdeMex.LLM.Interfaces;
using Xunit;

namespace ValdeMex.Tests.Llm;

/// <summary>The Google Gemini provider through NeuralNetGess against the stand-in's Gemini protocol.</summary>
public class GeminiTests
{
    private const string Model = "gemini-2.5-flash";

    private static GenericRequest Request(string prompt) =>
        new() { Provider = LLMProvider.GoogleGemini, Model = Model, Prompt = prompt };

    [Fact]
    public async Task Chat_AnswersWithUsageSummed()
    {
        var llm = LlmTestServices.Llm();
        var request = Request("Hola Gemini");
        request.SystemPrompt = "Sé breve";

        var response = await llm.ChatCompletionAsync(request);

        Assert.True(response.Success, response.ErrorMessage);
        Assert.Equal(Answers.Reply("Hola Gemini"), response.Content);
        Assert.True(response.PromptTokens > 0 && response.CompletionTokens > 0);
        Assert.Equal(response.PromptTokens + response.CompletionTokens, response.TotalTokens);
    }

    [Fact]
    public async Task Stream_YieldsEachSseChunk()
    {
        var llm = LlmTestServices.Llm();
        var chunks = new List<string>();
        await foreach (var chunk in llm.ChatCompletionStreamAsync(Request("Cuenta hasta tres por favor")))
            chunks.Add(chunk);

        Assert.True(chunks.Count > 1);
        Assert.Equal(Answers.Reply("Cuenta hasta tres por favor"), string.Concat(chunks));
    }

    [Fact]
    public async Task Stream_SendsTheMessagesAndTheSystemText()
    {
        var llm = LlmTestServices.Llm();
        var request = new GenericRequest
        {
            Provider = LLMProvider.GoogleGemini, Model = Model,
            SystemPrompt = """Responde con {"type":"object","properties":{"tema":{"type":"string"}}}""",
            Messages = [new() { Role = "user", Content = "Hola" }, new() { Role = "assistant", Content = "Dime" },
                new() { Role = "user", Content = "Habla del riego" }]
        };
        var json = "";
        await foreach (var chunk in llm.ChatCompletionStreamAsync(request))
            json += chunk;
        Assert.Equal("Habla del riego", (string)JObject.Parse(json)["tema"]);

        // AsChatClient streams its messages as Messages, the system one as the system text.
        var text = "";
        await foreach (var update in llm.AsChatClient(LLMProvider.GoogleGemini, Model).GetStreamingResponseAsync(
            [new ChatMessage(ChatRole.System, "Sé breve"), new ChatMessage(ChatRole.User, "¿Qué tal?")]))
            text += update.Text;
        Assert.Equal(Answers.Reply("¿Qué tal?"), text);
    }

    [Fact]
    public async Task StructuredOutput_SendsTheSchemaAndValidatesTheJson()
    {
        var llm = LlmTestServices.Llm();
        var request = Request("Resume el informe anual");
        request.UseStructuredOutput = true;
        request.JsonSchema = """{"type":"object","properties":{"titulo":{"type":"string"},"palabras":{"type":"integer"}},"required":["titulo","palabras"],"additionalProperties":false}""";

        var response = await llm.ChatCompletionAsync(request);

        Assert.True(response.Success, response.ErrorMessage);
        Assert.True(response.IsValidJson);
        Assert.Equal("Resume el informe anual", (string)response.StructuredData["titulo"]);
        Assert.Equal(4, (int)response.StructuredData["palabras"]);
    }

    [Fact]
    public async Task ToolChat_RunsTheToolAndAnswersFromItsResult()
    {
        var llm = LlmTestServices.Llm(registry => registry.Register(AnthropicTests.SumTool()));
        var request = Request("Usa sumar con a=4 b=5");
        request.ToolsEnabled = true;

        var response = await llm.ChatCompletionAsync(request);

        Assert.True(response.Success, response.ErrorMessage);
        var call = Assert.Single(response.ToolCalls);
        Assert.Equal("sumar", call.Name);
        Assert.Equal(4d, (double)call.Arguments["a"]);
        Assert.True(Assert.Single(response.ToolResults).Success);
        Assert.Equal(1, response.ToolIterations);
        Assert.Equal(Answers.AfterToolResult("sumar", """{"suma":9}"""), response.Content);
    }

    [Fact]
    public async Task Images_GenerationReturnsTheInlinePngAndAnalysisSeesTheImage()
    {
        var llm = LlmTestServices.Llm();
        var analyze = Request("Describe la foto");
        analyze.ImageData = Answers.Png("foto");

        var generation = await llm.GenerateImageAsync(Request("Un gato naranja"));
        var analysis = await llm.AnalyzeImageAsync(analyze);

        Assert.True(generation.Success, generation.ErrorMessage);
        Assert.Equal("data:image/png;base64," + Convert.ToBase64String(Answers.Png("Un gato naranja")), generation.ImageUrl);
        Assert.True(analysis.Success, analysis.ErrorMessage);
        Assert.Equal(Answers.Reply("Describe la foto", 1), analysis.Content);
    }

    [Fact]
    public async Task CountTokens_AsksCountTokens()
    {
        var llm = LlmTestServices.Llm();
        var text = "Hola, ¿cómo estás hoy?";

        Assert.Equal(Answers.CountTokens(text), await llm.CountTokensAsync(text, LLMProvider.GoogleGemini, "models/" + Model));
    }
}
