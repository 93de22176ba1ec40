/*
 * Exercises AgentGraph building and AgentGraphRunner. A node can wrap a registered tool, a tool
 * descriptor or a plain function; it can declare dependencies and a run condition, and it reads
 * earlier outputs, the initial input and run metadata through its context. The first test checks
 * topological order, output passing and skipping. The second checks failure handling with and
 * without FailFast, and the cycle check in Build.
 */
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using ValdeMex.Tools;
using ValdeMex.Tools.Examples;
using ValdeMex.Tools.Orchestration;
using Xunit;

namespace ValdeMex.Tests.Tools;

public class AgentGraphTests
{
    /// <summary>
    /// Builds the argument object for the calculate example tool.
    /// </summary>
    private static JObject Calc(string op, JToken a, JToken b) => new() { ["operation"] = op, ["a"] = a, ["b"] = b };

    [Fact]
    public async Task Graph_RunsToolRegistryAndFunctionNodesInDependencyOrder()
    {
        using var sp = new ServiceCollection().AddLogging()
            .AddValdeMexTools(r => r.Register(ExampleTools.Calculate)).BuildServiceProvider();

        // Nodes are added in reverse dependency order so that Build must sort them. Node ids match
        // regardless of case: fmt depends on "double" but reads "Double".
        var graph = AgentGraph.Builder()
            .Add(AgentNode.FromFunction("fmt", ctx => Task.FromResult<JToken>(
                $"{ctx.GetOutput("sum")["result"]} -> {ctx.GetOutput("Double")["result"]} ({ctx.Metadata["ticket"]})"),
                dependsOn: new[] { "sum", "double" }))
            .Add(AgentNode.FromTool("double", ExampleTools.Calculate,
                ctx => Calc("multiply", ctx.GetOutput("sum")["result"]!, 2), dependsOn: new[] { "sum" }))
            .Add(AgentNode.FromRegistry("sum", "calculate", ctx => Calc("add", ctx.InitialInput["a"]!, ctx.InitialInput["b"]!)))
            .Add(AgentNode.FromFunction("optional", _ => Task.FromResult<JToken>(1), condition: _ => false))
            .Add(AgentNode.FromFunction("after_optional", _ => Task.FromResult<JToken>(2), dependsOn: new[] { "optional" }))
            .Build();
        // Only these three are compared, because optional and after_optional have no ordering
        // constraint against them.
        Assert.Equal(new[] { "sum", "double", "fmt" },
            graph.TopologicalOrder.Select(n => n.NodeId).Where(id => id is "sum" or "double" or "fmt"));

        var result = await new AgentGraphRunner().RunAsync(graph, new JObject { ["a"] = 2, ["b"] = 3 }, sp,
            new AgentGraphRunOptions { Metadata = new Dictionary<string, string> { ["ticket"] = "T-1" } });

        Assert.True(result.Success);
        // sum gives 2 + 3 = 5, double multiplies it by 2 to get 10, and fmt joins both results
        // with the metadata value.
        Assert.Equal("5 -> 10 (T-1)", (string)result.Outputs["fmt"]!);
        // optional is skipped by its false condition, and after_optional is skipped because its
        // dependency was skipped.
        Assert.Equal(new[] { "after_optional", "optional" }, result.SkippedNodes.OrderBy(x => x));
        Assert.NotNull(result.MetricsSummary);
    }

    [Fact]
    public async Task Graph_FailuresSkipDependentsAndStopLaterLevelsWhenFailFast()
    {
        using var sp = new ServiceCollection().AddLogging()
            .AddValdeMexTools(r => r.Register(ExampleTools.Calculate)).BuildServiceProvider();
        // divide (division by zero) and unknown (an unregistered tool) fail on the first level
        // while sibling succeeds. child depends on a failed node and later on a successful one.
        var graph = AgentGraph.Builder().AddRange(new[]
        {
            AgentNode.FromRegistry("divide", "calculate", _ => Calc("divide", 1, 0)),
            AgentNode.FromRegistry("unknown", "no_such_tool", _ => new JObject()),
            AgentNode.FromFunction("sibling", _ => Task.FromResult<JToken>("ok")),
            AgentNode.FromFunction("child", _ => Task.FromResult<JToken>("x"), dependsOn: new[] { "divide" }),
            AgentNode.FromFunction("later", _ => Task.FromResult<JToken>("y"), dependsOn: new[] { "sibling" }),
        }).Build();

        // Default options use fail-fast, so later is skipped as well, even though its dependency
        // succeeded.
        var failFast = await new AgentGraphRunner().RunAsync(graph, new JObject(), sp);
        Assert.False(failFast.Success);
        Assert.Contains("divide by zero", failFast.NodeErrors["divide"]);
        Assert.Contains("not registered", failFast.NodeErrors["unknown"]);
        Assert.Equal("ok", (string)failFast.Outputs["sibling"]!);
        Assert.Equal(new[] { "child", "later" }, failFast.SkippedNodes.OrderBy(x => x));

        // With FailFast off, only child, whose dependency failed, is skipped, and later still
        // runs.
        var keepGoing = await new AgentGraphRunner().RunAsync(graph, new JObject(), sp,
            new AgentGraphRunOptions { FailFast = false });
        Assert.Equal("y", (string)keepGoing.Outputs["later"]!);
        Assert.Equal(new[] { "child" }, keepGoing.SkippedNodes);

        // a depends on b, and b depends on "A", which matches a regardless of case, so Build
        // throws InvalidOperationException naming a cycle.
        var cyclic = AgentGraph.Builder()
            .Add(AgentNode.FromFunction("a", _ => Task.FromResult<JToken>(1), dependsOn: new[] { "b" }))
            .Add(AgentNode.FromFunction("b", _ => Task.FromResult<JToken>(1), dependsOn: new[] { "A" }));
        Assert.Contains("cycle", Assert.Throws<InvalidOperationException>(() => cyclic.Build()).Message);
    }
}
