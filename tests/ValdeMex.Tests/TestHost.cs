using LlmStandIn;

namespace ValdeMex.Tests;

/// <summary>
/// What the tests share: one LLM stand-in server per test run, settings pointing every provider at
/// it, and the PostgreSQL connection string.
/// </summary>
public static class TestHost
{
    public static readonly StandInServer StandIn = StandInServer.Start();

    public static string PgConnectionString =>
        Environment.GetEnvironmentVariable("VALDEMEX_TEST_PG")
        ?? "Host=127.0.0.1;Port=5432;Username=postgres;Password=postgres;Database=valdemex_test";

    /// <summary>Settings with every provider pointed at the stand-in.</summary>
    public static LLMConfiguration Config() => new()
    {
        OpenAIApiKey = "test-openai-key",
        OpenAIEndpoint = StandIn.BaseUrl + "/v1",
        AnthropicApiKey = "test-anthropic-key",
        AnthropicEndpoint = StandIn.BaseUrl,
        GoogleGeminiApiKey = "test-gemini-key",
        GoogleGeminiEndpoint = StandIn.BaseUrl,
        GrokApiKey = "test-grok-key",
        GrokEndpoint = StandIn.BaseUrl + "/v1",
        GroqApiKey = "test-groq-key",
        GroqEndpoint = StandIn.BaseUrl + "/v1",
        AzureFoundryEndpoint = StandIn.BaseUrl,
        AzureFoundryApiKey = "test-foundry-key",
        SparkEndpoint = StandIn.BaseUrl + "/v1",
        SparkModel = "spark-model",
    };
}
