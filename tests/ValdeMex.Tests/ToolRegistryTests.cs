/*
 * Registers one tool through the AddValdeMexTools callback, then checks that the resolved
 * IToolRegistry lists it, removes it and no longer contains it.
 */
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using ValdeMex.Tools;
using ValdeMex.Tools.Helpers;
using ValdeMex.Tools.Interfaces;
using ValdeMex.Tools.Models;
using Xunit;

namespace ValdeMex.Tests;

public class ToolRegistryTests
{
    [Fact]
    public void AddValdeMexTools_RegistersListsAndRemovesTools()
    {
        var services = new ServiceCollection().AddLogging();
        services.AddValdeMexTools(registry => registry.Register(new LLMToolDescriptor
        {
            Name = "echo",
            Description = "Devuelve el texto",
            ParametersSchema = new JObject { ["type"] = "object" },
            Executor = ctx => Task.FromResult(ToolHelpers.CreateSuccess(ctx.ToolName, ctx.ToolName, new { ok = true }))
        }));
        using var provider = services.BuildServiceProvider();
        var registry = provider.GetRequiredService<IToolRegistry>();

        Assert.Equal(new[] { "echo" }, registry.ListAll().Select(t => t.Name));
        // Unregister returns true when a tool with that name was present.
        Assert.True(registry.Unregister("echo"));
        Assert.False(registry.Contains("echo"));
    }
}
