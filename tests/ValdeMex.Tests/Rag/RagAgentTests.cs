using Microsoft.Extensions.DependencyInjection;
using ValdeMex.LLM.Interfaces;
using ValdeMex.Rag.Agents;
using ValdeMex.Rag.Graph;
using ValdeMex.Rag.Models;
using ValdeMex.Rag.Querying;
using Xunit;

namespace ValdeMex.Tests.Rag;

public class RagAgentTests
{
    [Fact]
    public async Task SemanticRouter_BindsTheStructuredDecision_IncludingTheTargetCollection()
    {
        using var sp = RagTestHost.Build();
        var router = new SemanticRouterAgent(sp.GetRequiredService<ILLMService>(), null, LLMProvider.Groq, "router");

        var decision = await router.RouteQueryAsync("Que dice la ordenanza de ruidos", "normativa: ordenanzas municipales");

        // The stand-in fills every string of the schema with the user text.
        Assert.Equal("Consulta del Usuario: Que dice la ordenanza de ruidos", decision.Reasoning);
        Assert.Equal(decision.Reasoning, decision.TargetCollectionName);
    }

    [Fact]
    public async Task CragEvaluator_GradesEachFragment_AndKeepsThoseNotJudgedIrrelevant()
    {
        using var sp = RagTestHost.Build();
        var crag = new CragEvaluatorAgent(sp.GetRequiredService<ILLMService>(), null, LLMProvider.Groq, "grader");
        var fragments = new[]
        {
            new RagSearchResult { ChunkId = Guid.NewGuid(), Content = "marcacrag uno", Score = 0.2 },
            new RagSearchResult { ChunkId = Guid.NewGuid(), Content = "marcacrag dos", Score = 0.9 }
        };

        var kept = await crag.EvaluateAndFilterAsync("pregunta", fragments);

        Assert.Equal(new[] { "marcacrag dos", "marcacrag uno" }, kept.Select(k => k.Content));
        Assert.Equal(2, RagTestHost.Sent("/chat/completions", "Documento a Evaluar", "marcacrag").Count);
        Assert.Empty(await crag.EvaluateAndFilterAsync("pregunta", Array.Empty<RagSearchResult>()));
    }
}
