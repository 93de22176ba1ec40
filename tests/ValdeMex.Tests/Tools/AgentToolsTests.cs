/*
 * Tests agents wrapped as tools. AgentBuilder, TypedAgentBuilder and StatefulAgentBuilder each
 * turn an LLM request blueprint into a tool that the registry and IToolExecutor run like any
 * other. The test server answers "Respuesta a: " followed by the prompt text, so each response
 * shows what the agent sent. Invocations are followed into IAgentMetricsAggregator, either the
 * container's or one passed in graph run options. The tests cover parent tracking for nested
 * calls, cycle refusal, injected history and conversation state kept through IConversacionManager.
 */
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using ValdeMex.Contexto.Interfaces;
using ValdeMex.LLM.Interfaces;
using ValdeMex.Tests.Contexto;
using ValdeMex.Tests.Llm;
using ValdeMex.Tests.Rag;
using ValdeMex.Tools.Builders;
using ValdeMex.Tools.Execution;
using ValdeMex.Tools.Interfaces;
using ValdeMex.Tools.Metrics;
using ValdeMex.Tools.Models;
using ValdeMex.Tools.Orchestration;
using Xunit;

namespace ValdeMex.Tests.Tools;

public class AgentToolsTests
{
    /// <summary>
    /// Builds the GenericRequest an agent tool sends. Tools are enabled only when names are given,
    /// which lets that agent's model call them.
    /// </summary>
    private static GenericRequest Blueprint(params string[] tools) => new()
    {
        Provider = LLMProvider.OpenAI,
        Model = "gpt-4o-mini",
        SystemPrompt = "Eres un perito.",
        ToolsEnabled = tools.Length > 0,
        ToolNames = tools
    };

    /// <summary>
    /// Runs a tool through the executor with the given metadata, which is where an agent call stack
    /// travels.
    /// </summary>
    private static Task<ToolResult> Run(IServiceProvider sp, string tool, JObject args, Dictionary<string, string>? metadata = null) =>
        sp.GetRequiredService<IToolExecutor>().ExecuteAsync(
            new ToolCallRequest { Name = tool, Arguments = args },
            new ToolCallContext { CancellationToken = default, Services = sp, Metadata = metadata ?? new() });

    [Fact]
    public async Task AgentTools_AnswerThroughTheLlm_NestWithAParent_AndRefuseCycles()
    {
        using var sp = LlmTestServices.Build();
        var llm = sp.GetRequiredService<ILLMService>();
        var registry = sp.GetRequiredService<IToolRegistry>();
        registry.Register(AgentBuilder.CreateToolFromAgent("Perito", "Perito de caminos", llm, Blueprint()));
        // Jefe lists perito and itself as callable tools, which makes possible both the nested
        // call and the self-call tested below.
        registry.Register(AgentBuilder.CreateToolFromAgent("Jefe", "Reparte el trabajo", llm, Blueprint("perito", "jefe")));
        // The typed agent's schema requires ciudad, its prompt builder turns the arguments into
        // the user text, and its history provider adds a fixed two-message exchange.
        registry.Register(TypedAgentBuilder.CreateTypedToolFromAgent("Clima", "Parte del tiempo",
            JObject.Parse("""{"type":"object","properties":{"ciudad":{"type":"string"}},"required":["ciudad"]}"""),
            (_, args) => $"Clima en {args["ciudad"]}", llm, Blueprint(),
            historyProvider: (_, _) => [new("user", "Hola"), new("assistant", "Dime la ciudad")]));
        var aggregator = sp.GetRequiredService<IAgentMetricsAggregator>();

        var perito = await Run(sp, "perito", new JObject { ["query"] = "estado del camino" });
        Assert.True(perito.Success, perito.Error);
        Assert.Equal("Respuesta a: estado del camino", (string)perito.Result["response"]!);
        // agent_role reports the role in lower case, matching the tool name used to call it.
        Assert.Equal("perito", (string)perito.Result["agent_role"]!);

        var clima = await Run(sp, "clima", new JObject { ["ciudad"] = "Madrid" });
        Assert.Equal("Respuesta a: Clima en Madrid", (string)clima.Result["response"]!);
        System.Text.Json.Nodes.JsonNode sent;
        lock (TestHost.StandIn.Received)
            sent = TestHost.StandIn.Received.Last(r => r.Body?.ToJsonString().Contains("Clima en Madrid") == true).Body!;
        // Index 2 is the injected assistant message, after the system prompt at 0 and the injected
        // user turn at 1, so history comes before the typed prompt.
        Assert.Equal("Dime la ciudad", (string)sent["messages"]![2]!["content"]!);

        // The orchestrator's model calls the sub-agent as a tool; the sub-agent records its parent.
        var jefe = await Run(sp, "jefe", new JObject { ["query"] = "pregunta a perito query=puente" });
        Assert.Contains("Resultado de perito", (string)jefe.Result["response"]!);
        Assert.Contains("Respuesta a: puente", (string)jefe.Result["response"]!);
        Assert.Equal("jefe", aggregator.GetByAgent("perito").Last().ParentAgent);

        // An agent that calls itself is refused before its model is asked again.
        var cycle = await Run(sp, "jefe", new JObject { ["query"] = "llama a jefe query=otra" });
        Assert.Contains("Cyclic agent call detected", (string)cycle.Result["response"]!);
        // Metadata whose stack already holds perito makes even a top-level perito call fail with a
        // cyclic-call error.
        var refused = await Run(sp, "perito", new JObject { ["query"] = "x" },
            AgentCallStackTracker.Push(null, "perito"));
        Assert.False(refused.Success);
        Assert.Contains("Cyclic", refused.Error);

        var summary = aggregator.GetSummary();
        // There are five counted invocations: perito alone, clima, jefe with its nested perito,
        // and jefe in the cycle case. The refused calls add neither invocations nor failures.
        Assert.Equal(5, summary.TotalInvocations);
        Assert.Equal((2, 2, 1), (summary.ByAgent["perito"].Invocations, summary.ByAgent["jefe"].Invocations,
            summary.ByAgent["clima"].Invocations));
        Assert.Equal(0, summary.FailedInvocations);
        Assert.True(summary.ByAgent["perito"].TotalTokens > 0);
        // The total token count is the sum of prompt and completion tokens.
        Assert.Equal(summary.TotalPromptTokens + summary.TotalCompletionTokens, summary.TotalTokens);
    }

    [Fact]
    public async Task GraphRun_HandsTheOptionsAggregatorToAgentNodes()
    {
        using var sp = LlmTestServices.Build();
        // One perito tool backs both graph nodes, and revision builds its query from consulta's
        // response.
        var perito = AgentBuilder.CreateToolFromAgent("Perito", "Perito", sp.GetRequiredService<ILLMService>(), Blueprint());
        var graph = AgentGraph.Builder()
            .Add(AgentNode.FromTool("consulta", perito, ctx => new JObject { ["query"] = ctx.InitialInput["q"] }))
            .Add(AgentNode.FromTool("revision", perito,
                ctx => new JObject { ["query"] = "revisa " + ctx.GetOutput("consulta")["response"] }, dependsOn: ["consulta"]))
            .Build();
        var own = new AgentMetricsAggregator();

        var result = await new AgentGraphRunner().RunAsync(graph, new JObject { ["q"] = "puente" }, sp,
            new AgentGraphRunOptions { MetricsAggregator = own });

        Assert.True(result.Success);
        // consulta answers "Respuesta a: puente", and revision sends that answer prefixed with
        // "revisa ", so the two answers nest.
        Assert.Equal("Respuesta a: revisa Respuesta a: puente", (string)result.Outputs["revision"]!["response"]!);
        Assert.Equal(2, result.MetricsSummary!.ByAgent["perito"].Invocations);
        Assert.Equal(2, own.GetAll().Count);
        // All metrics went to the aggregator given in the run options, so the container's
        // aggregator stays empty.
        Assert.Empty(sp.GetRequiredService<IAgentMetricsAggregator>().GetAll());
    }

    [Fact]
    public async Task StatefulAgentTool_KeepsItsConversationInContexto()
    {
        // ContextoServicios.Build supplies the conversation services, and the conversation is
        // created with its own system message.
        await using var sp = ContextoServicios.Build();
        await using var scope = sp.CreateAsyncScope();
        var manager = scope.ServiceProvider.GetRequiredService<IConversacionManager>();
        var (id, _) = await scope.ServiceProvider.GetRequiredService<IConversacionesService>()
            .CrearConversacionAsync(1, mensajeSistema: "Llevas expedientes.");
        // A random case id makes the prompts unique, so Sent matches only this test's requests.
        var caso = Guid.NewGuid().ToString("N");
        sp.GetRequiredService<IToolRegistry>().Register(StatefulAgentBuilder.CreateStatefulToolFromAgent(
            "Expediente", "Lleva un expediente",
            JObject.Parse("""{"type":"object","properties":{"nota":{"type":"string"}},"required":["nota"]}"""),
            (_, args) => $"Caso {caso}: {args["nota"]}", manager, (_, _) => id, Blueprint()));

        var first = await Run(scope.ServiceProvider, "expediente", new JObject { ["nota"] = "alta" });
        var second = await Run(scope.ServiceProvider, "expediente", new JObject { ["nota"] = "cierre" });

        Assert.True(second.Success, second.Error);
        Assert.Equal(id, (Guid)second.Result["conversacion_id"]!);
        Assert.Equal($"Respuesta a: Caso {caso}: cierre", (string)second.Result["response"]!);
        Assert.True((bool)second.Result["all_guards_passed"]!);
        // The second call sends the first exchange, and each turn stores the user's text and the reply.
        var sent = System.Text.Json.Nodes.JsonNode.Parse(RagTestHost.Sent("/chat/completions", $"Caso {caso}: cierre").Last())!;
        // The model request uses the blueprint's system prompt instead of the conversation's, then
        // the stored first exchange, then the new user turn.
        Assert.Equal(new[] { "system:Eres un perito.", $"user:Caso {caso}: alta", $"assistant:Respuesta a: Caso {caso}: alta", $"user:Caso {caso}: cierre" },
            sent["messages"]!.AsArray().Select(m => $"{m!["role"]}:{m["content"]}"));
        var contexto = await manager.ObtenerContextoAsync(id);
        // The stored conversation keeps its own system message, followed by both turns and their
        // replies.
        Assert.Equal(new[] { "system:Llevas expedientes.", $"user:Caso {caso}: alta", $"assistant:Respuesta a: Caso {caso}: alta",
                $"user:Caso {caso}: cierre", $"assistant:Respuesta a: Caso {caso}: cierre" },
            contexto.Mensajes.Select(m => $"{m.Rol}:{m.ObtenerTextoCompleto()}"));
        // Both calls are recorded as successes under the tool name expediente in the container's
        // aggregator.
        Assert.Equal(2, sp.GetRequiredService<IAgentMetricsAggregator>().GetByAgent("expediente").Count(m => m.Success));
        Assert.True(first.Success);
    }
}
