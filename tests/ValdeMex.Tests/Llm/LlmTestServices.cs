using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using ValdeMex.LLM.Interfaces;
using ValdeMex.Tools;
using ValdeMex.Tools.Interfaces;

namespace ValdeMex.Tests.Llm;

/// <summary>
/// Builds services as a host would: logging, the settings (TestHost.Config() unless given), the tool
/// system with the given tools, and NeuralNetGess as ILLMService. `services` adds what a test needs
/// on top (guards, Contexto, RAG…).
/// </summary>
public static class LlmTestServices
{
    public static ServiceProvider Build(
        Action<IToolRegistry>? tools = null,
        LLMConfiguration? config = null,
        Action<IServiceCollection>? services = null)
    {
        var collection = new ServiceCollection().AddLogging();
        collection.AddSingleton(Options.Create(config ?? TestHost.Config()));
        if (tools != null) collection.AddValdeMexTools(tools); else collection.AddValdeMexTools();
        collection.AddSingleton<ILLMService, NeuralNetGess>();
        services?.Invoke(collection);
        return collection.BuildServiceProvider();
    }

    /// <summary>The ILLMService of a fresh Build().</summary>
    public static ILLMService Llm(Action<IToolRegistry>? tools = null, LLMConfiguration? config = null) =>
        Build(tools, config).GetRequiredService<ILLMService>();
}
