/*
 * Calls four RAG agents against the test LLM server. The semantic router and the CRAG grader are
 * built by hand, while the self-querying and graph-extraction agents come from the container. Each
 * test builds its own provider through RagTestHost.Build, calls an agent, and checks the parsed
 * result. It then uses RagTestHost.Sent to find the request bodies that reached /chat/completions,
 * matching on a marker word placed in the input so that only this test's requests are counted.
 */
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
        // The router is constructed directly rather than resolved, with LLMProvider.Groq and the
        // model name "router".
        var router = new SemanticRouterAgent(sp.GetRequiredService<ILLMService>(), null, LLMProvider.Groq, "router");

        var decision = await router.RouteQueryAsync("Que dice la ordenanza de ruidos", "normativa: ordenanzas municipales");

        // The stand-in fills every string of the schema with the user text.
        Assert.Equal("Consulta del Usuario: Que dice la ordenanza de ruidos", decision.Reasoning);
        // Every string field receives the same echoed text, so TargetCollectionName equal to
        // Reasoning shows that the collection field is bound from the structured answer and not
        // left empty.
        Assert.Equal(decision.Reasoning, decision.TargetCollectionName);
    }

    [Fact]
    public async Task CragEvaluator_GradesEachFragment_AndKeepsThoseNotJudgedIrrelevant()
    {
        using var sp = RagTestHost.Build();
        var crag = new CragEvaluatorAgent(sp.GetRequiredService<ILLMService>(), null, LLMProvider.Groq, "grader");
        var fragments = new[]
        {
            new RagSearchResult { ChunkId = Guid.NewGuid(), Content = "marcagrader uno", Score = 0.2 },
            new RagSearchResult { ChunkId = Guid.NewGuid(), Content = "marcagrader dos", Score = 0.9 }
        };

        var kept = await crag.EvaluateAndFilterAsync("pregunta", fragments);

        // Both fragments are kept, and they come back with the 0.9 fragment first, the reverse of
        // their input order.
        Assert.Equal(new[] { "marcagrader dos", "marcagrader uno" }, kept.Select(k => k.Content));
        // Grading sends one request per fragment, so two fragments give exactly two bodies holding
        // both the prompt heading and the marker.
        Assert.Equal(2, RagTestHost.Sent("/chat/completions", "Documento a Evaluar", "marcagrader").Count);
        // An empty fragment array gives an empty result.
        Assert.Empty(await crag.EvaluateAndFilterAsync("pregunta", Array.Empty<RagSearchResult>()));
    }

    [Fact]
    public async Task SelfQueryingAndGraphExtraction_ParseTheJsonTheyAskFor()
    {
        using var sp = RagTestHost.Build();
        var selfQuerying = sp.GetRequiredService<ISelfQueryingAgent>();
        var graph = sp.GetRequiredService<IGraphExtractionAgent>();

        // In JSON mode the stand-in answers the example object each prompt shows.
        var query = await selfQuerying.ExtractFiltersAsync("ordenanzas marcaselfq del 2024", "year: number");
        Assert.Equal("cadena de busqueda limpia", query.OptimizedQuery);
        Assert.Equal(("nombre_del_campo", "valor"), (query.ExtractedFilters[0].Key, query.ExtractedFilters[0].Value?.ToString()));
        Assert.NotEmpty(RagTestHost.Sent("/chat/completions", "ExtractedFilters", "year: number", "marcaselfq", "json_object"));

        var extracted = await graph.ExtractGraphAsync("El alcalde marcagraph dirige el ayuntamiento.", "doc-1");
        Assert.Equal("satya_nadella", extracted.Nodes[0].Id);
        Assert.Equal("ES_CEO_DE", extracted.Relationships[0].Type);
        Assert.NotEmpty(RagTestHost.Sent("/chat/completions", "SourceNodeId", "marcagraph"));

        Assert.Empty((await graph.ExtractGraphAsync("  ", "doc-2")).Nodes);
        Assert.Equal("  ", (await selfQuerying.ExtractFiltersAsync("  ")).OptimizedQuery);
    }
}
