using Microsoft.Extensions.AI;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using ValdeMex.LLM.Adapters;
using ValdeMex.LLM.Interfaces;
using ValdeMex.Tools.Helpers;
using ValdeMex.Tools.Interfaces;
using ValdeMex.Tools.Models;
using Xunit;

namespace ValdeMex.Tests.Llm;

public class NeuralNetGessTests
{
    // The OpenAI-protocol providers and a model for each (Spark falls back to SparkModel).
    public static TheoryData<LLMProvider, string> Providers => new()
    {
        { LLMProvider.OpenAI, "gpt-4o-mini" },
        { LLMProvider.Grok, "grok-3" },
        { LLMProvider.Groq, "llama-3.3-70b" },
        { LLMProvider.AzureFoundry, "gpt-4o-mini" },
        { LLMProvider.Spark, "" },
    };

    private static void Sumar(IToolRegistry registry) => registry.Register(new LLMToolDescriptor
    {
        Name = "sumar",
        Description = "Suma a y b",
        ParametersSchema = JObject.Parse("""{"type":"object","properties":{"a":{"type":"number"},"b":{"type":"number"}},"required":["a","b"]}"""),
        Executor = ctx => Task.FromResult(ToolHelpers.CreateSuccess(ctx.ToolName, ctx.ToolName,
            new { suma = ctx.GetArgument<double>("a") + ctx.GetArgument<double>("b") }))
    });

    [Theory]
    [MemberData(nameof(Providers))]
    public async Task ChatCompletion_AndStreaming_AnswerThePrompt(LLMProvider provider, string model)
    {
        var llm = LlmTestServices.Llm();
        var prompt = $"Hola desde {provider}";

        var response = await llm.ChatCompletionAsync(new GenericRequest { Provider = provider, Model = model, Prompt = prompt });
        Assert.True(response.Success, response.ErrorMessage);
        Assert.Equal($"Respuesta a: {prompt}", response.Content);
        Assert.Equal(provider, response.Provider);
        Assert.True(response.PromptTokens > 0 && response.TotalTokens == response.PromptTokens + response.CompletionTokens);

        var streamed = new List<string>();
        await foreach (var piece in llm.ChatCompletionStreamAsync(new GenericRequest { Provider = provider, Model = model, Prompt = prompt }))
            streamed.Add(piece);
        Assert.True(streamed.Count > 1);
        Assert.Equal(response.Content, string.Concat(streamed));
    }

    [Theory]
    [MemberData(nameof(Providers))]
    public async Task ToolCall_RunsTheRegisteredToolAndAnswersWithItsResult(LLMProvider provider, string model)
    {
        var llm = LlmTestServices.Llm(Sumar);

        var response = await llm.ChatCompletionAsync(new GenericRequest
        {
            Provider = provider, Model = model, Prompt = "Usa sumar con a=2 b=3", ToolsEnabled = true
        });

        Assert.True(response.Success, response.ErrorMessage);
        Assert.StartsWith("Resultado de sumar:", response.Content);
        Assert.Contains("\"suma\":5", response.Content);
    }

    [Theory]
    [InlineData(LLMProvider.Grok, "grok-3")]
    [InlineData(LLMProvider.Groq, "llama-3.3-70b")]
    [InlineData(LLMProvider.Spark, "")]
    [InlineData(LLMProvider.Anthropic, "claude-sonnet-4-5")]
    public async Task ToolCall_AskedForInEveryAllowedRound_FailsInsteadOfReturningTheToolTurn(LLMProvider provider, string model)
    {
        // The tool's result asks for it again, so the stand-in does in every round.
        var llm = LlmTestServices.Llm(registry => registry.Register(new LLMToolDescriptor
        {
            Name = "repetir",
            Description = "Pide que se repita",
            ParametersSchema = JObject.Parse("""{"type":"object","properties":{}}"""),
            Executor = ctx => Task.FromResult(ToolHelpers.CreateSuccess(ctx.ToolName, ctx.ToolName, new { siguiente = "otra vez repetir" }))
        }));

        var response = await llm.ChatCompletionAsync(new GenericRequest
        {
            Provider = provider, Model = model, Prompt = "Usa repetir", ToolsEnabled = true, MaxToolIterations = 2
        });

        Assert.False(response.Success);
        Assert.False(string.IsNullOrEmpty(response.ErrorMessage));
    }

    [Theory]
    [InlineData(LLMProvider.Grok, "grok-3")]
    [InlineData(LLMProvider.Groq, "llama-3.3-70b")]
    public async Task Streaming_WithAnEmptyMessageList_SendsThePrompt(LLMProvider provider, string model)
    {
        var llm = LlmTestServices.Llm();
        var streamed = "";
        await foreach (var piece in llm.ChatCompletionStreamAsync(new GenericRequest { Provider = provider, Model = model, Prompt = "Hola", Messages = new() }))
            streamed += piece;

        Assert.Equal("Respuesta a: Hola", streamed);
    }

    [Fact]
    public async Task ToolCall_OffersOnlyEnabledAndNamedTools()
    {
        var llm = LlmTestServices.Llm(Sumar);
        var prompt = "Usa sumar con a=2 b=3";

        var notEnabled = await llm.ChatCompletionAsync(new GenericRequest { Provider = LLMProvider.OpenAI, Model = "gpt-4o-mini", Prompt = prompt });
        var otherNamed = await llm.ChatCompletionAsync(new GenericRequest
        {
            Provider = LLMProvider.OpenAI, Model = "gpt-4o-mini", Prompt = prompt, ToolsEnabled = true, ToolNames = ["restar"]
        });

        Assert.Equal($"Respuesta a: {prompt}", notEnabled.Content);
        Assert.Equal($"Respuesta a: {prompt}", otherNamed.Content);
    }

    [Theory]
    [InlineData(LLMProvider.OpenAI, "gpt-5-mini")]
    [InlineData(LLMProvider.AzureFoundry, "gpt-4o-mini")]
    [InlineData(LLMProvider.Grok, "grok-3")]
    [InlineData(LLMProvider.Groq, "llama-3.3-70b")]
    [InlineData(LLMProvider.Spark, "")]
    public async Task StructuredOutput_GivesJsonOfTheSchema(LLMProvider provider, string model)
    {
        var llm = LlmTestServices.Llm();
        var schema = """{"type":"object","properties":{"ciudad":{"type":"string"},"palabras":{"type":"integer"}},"required":["ciudad","palabras"]}""";

        var response = await llm.ChatCompletionAsync(new GenericRequest
        {
            Provider = provider, Model = model, Prompt = "Madrid es grande", UseStructuredOutput = true, JsonSchema = schema
        });

        Assert.True(response.Success, response.ErrorMessage);
        Assert.True(response.IsValidJson);
        Assert.Equal("Madrid es grande", (string)response.StructuredData!["ciudad"]!);
        Assert.Equal(3, (int)response.StructuredData!["palabras"]!);
    }

    [Fact]
    public async Task Images_GeneratedAndAnalysedWhereTheHandlerOffersThem()
    {
        var llm = LlmTestServices.Llm();
        var png = LlmStandIn.Answers.Png("gato");
        foreach (var provider in new[] { LLMProvider.OpenAI, LLMProvider.AzureFoundry })
        {
            var image = await llm.GenerateImageAsync(new GenericRequest { Provider = provider, Model = "dall-e-3", Prompt = "un gato" });
            Assert.True(image.Success, image.ErrorMessage);
            using var http = new HttpClient();
            Assert.Equal(LlmStandIn.Answers.Png("un gato"), await http.GetByteArrayAsync(image.ImageUrl));

            var analysis = await llm.AnalyzeImageAsync(new GenericRequest
            {
                Provider = provider, Model = "gpt-4o-mini", Prompt = "¿Qué hay?", ImagesData = { png, png }
            });
            Assert.True(analysis.Success, analysis.ErrorMessage);
            Assert.Equal("Veo 2 imagen(es). Respuesta a: ¿Qué hay?", analysis.Content);
        }

        foreach (var provider in new[] { LLMProvider.Grok, LLMProvider.Groq, LLMProvider.Spark })
        {
            Assert.False((await llm.GenerateImageAsync(new GenericRequest { Provider = provider, Prompt = "x" })).Success);
            Assert.False((await llm.AnalyzeImageAsync(new GenericRequest { Provider = provider, Prompt = "x", ImageData = png })).Success);
        }
    }

    [Fact]
    public async Task CountTokens_AndProviderAvailability_FollowTheSettings()
    {
        var llm = LlmTestServices.Llm();
        foreach (var provider in new[] { LLMProvider.OpenAI, LLMProvider.Grok, LLMProvider.Groq, LLMProvider.AzureFoundry, LLMProvider.Spark })
        {
            var shortCount = await llm.CountTokensAsync("hola", provider);
            var longCount = await llm.CountTokensAsync("hola mundo, esto es una frase bastante más larga", provider);
            Assert.True(shortCount > 0 && longCount > shortCount, $"{provider}: {shortCount} / {longCount}");
            Assert.True(llm.IsProviderAvailable(provider));
        }

        var bare = LlmTestServices.Llm(config: new LLMConfiguration { GoogleCloudProject = "proyecto" });
        Assert.True(bare.IsProviderAvailable(LLMProvider.GoogleGemini));
        Assert.All(Enum.GetValues<LLMProvider>().Where(p => p != LLMProvider.GoogleGemini),
            p => Assert.False(bare.IsProviderAvailable(p)));
    }

    [Fact]
    public async Task AsChatClient_AnswersThroughNeuralNetGess()
    {
        using var services = LlmTestServices.Build();
        var client = services.GetRequiredService<ILLMService>().AsChatClient(LLMProvider.Grok, "grok-3");

        var response = await client.GetResponseAsync([new ChatMessage(ChatRole.User, "¿Qué tal?")]);
        Assert.Equal("Respuesta a: ¿Qué tal?", response.Text);
        Assert.Equal(ChatFinishReason.Stop, response.FinishReason);

        var text = "";
        await foreach (var update in client.GetStreamingResponseAsync([new ChatMessage(ChatRole.User, "¿Qué tal?")]))
            text += update.Text;
        Assert.Equal(response.Text, text);
    }
}
