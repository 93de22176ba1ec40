/*
 * Tests the default retriever's optional steps and the orchestrator over a small corpus stored in
 * PostgreSQL: five chunks of an ordinance, plus a guide whose parent chunk has one child.
 * CorpusAsync embeds and indexes the chunks in a fresh collection and returns a base request with
 * TopK 2. With copies only that request's scope into a new request for each query, so flags set
 * for one call never carry into the next. Steps that ask the model are verified through marker
 * words appended to the query and looked up among the bodies the test server received.
 */
using MicroOrmGesg;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using ValdeMex.LLM.Interfaces;
using ValdeMex.Rag.Agents;
using ValdeMex.Rag.Interfaces;
using ValdeMex.Rag.Models;
using ValdeMex.Rag.Postgres;
using ValdeMex.Rag.Querying;
using ValdeMex.Rag.Tools;
using ValdeMex.Tools.Interfaces;
using ValdeMex.Tools.Models;
using Xunit;

namespace ValdeMex.Tests.Rag;

public class RagRetrievalTests
{
    private static readonly string[] Ordenanza =
    {
        "Capitulo uno. Disposiciones generales de la ordenanza municipal.",
        "El horario nocturno de ruidos empieza a las veintitres horas.",
        "Las terrazas de los bares cierran a la una de la madrugada.",
        "Las sanciones por exceso de ruido van de cien a mil euros.",
        "Disposicion final. La ordenanza entra en vigor al dia siguiente."
    };

    /// <summary>Five chunks of one ordinance, and a parent chunk with one small child in a guide.</summary>
    private static async Task<(RagRetrievalRequest Request, Guid ParentId)> CorpusAsync(IServiceProvider sp)
    {
        var (collectionId, clientId, identidad) = await RagTestHost.NewScopeAsync(sp);
        var embeddings = sp.GetRequiredService<IEmbeddingService>();
        var parent = new RagChunk { DocumentId = "guia", ChunkIndex = 0, Content = "Guia de convivencia: mascotas, parques y limpieza de la via publica." };
        // The child points to its parent through the parentId metadata value, which small-to-big
        // retrieval follows.
        var child = new RagChunk { DocumentId = "guia", ChunkIndex = 1, Content = "El perro debe ir con correa en los parques.", Metadata = new() { ["parentId"] = parent.Id.ToString() } };
        // The last chunk carries the metadata of the filter the stand-in's self-querying answer holds.
        var chunks = Ordenanza.Select((c, i) => new RagChunk { DocumentId = "ordenanza", ChunkIndex = i, Content = c, Metadata = i == 4 ? new() { ["nombre_del_campo"] = "valor" } : new() })
            .Append(parent).Append(child).ToList();
        // All seven chunks are embedded in one batch, and the vectors are assigned back by
        // position before indexing.
        var vectors = await embeddings.EmbedBatchAsync(chunks.Select(c => c.Content));
        for (var i = 0; i < chunks.Count; i++) chunks[i].Embedding = vectors[i];
        await sp.GetRequiredService<IRagStore>().IndexChunksAsync(clientId, identidad, collectionId, chunks);
        // TopK 2 becomes the default for every request copied from this one.
        return (new RagRetrievalRequest { ClientId = clientId, Identidad = identidad, CollectionId = collectionId, TopK = 2 }, parent.Id);
    }

    private static RagRetrievalRequest With(RagRetrievalRequest r, string query, Action<RagRetrievalRequest>? set = null)
    {
        // Only the scope fields, TopK and the query are copied, so every option flag starts at its
        // default; the optional action then sets what a call needs.
        var copy = new RagRetrievalRequest { ClientId = r.ClientId, Identidad = r.Identidad, CollectionId = r.CollectionId, TopK = r.TopK, Query = query };
        set?.Invoke(copy);
        return copy;
    }

    [Fact]
    public async Task RetrieveAsync_PlainAndEachOptionalStep()
    {
        using var sp = RagTestHost.Build();
        var retriever = sp.GetRequiredService<IRagRetriever>();
        var (baseRequest, parentId) = await CorpusAsync(sp);
        const string q = "A que hora empieza el horario nocturno de ruidos";

        var plain = await retriever.RetrieveAsync(With(baseRequest, q));
        // Plain vector search ranks the night-time noise chunk first, and TotalCandidates equals
        // TopK, 2.
        Assert.Equal(Ordenanza[1], plain.Results[0].Content);
        Assert.Equal(2, plain.TotalCandidates);

        // Reranking and expansion ask the model; its answer here is no index/query array, so the order stays.
        var reranked = await retriever.RetrieveAsync(With(baseRequest, q + " marcarerank", r => r.UseReranking = true));
        Assert.Equal(Ordenanza[1], reranked.Results[0].Content);
        Assert.NotEmpty(RagTestHost.Sent("/chat/completions", "Analiza la relevancia", "marcarerank"));
        var expanded = await retriever.RetrieveAsync(With(baseRequest, q + " marcaexpand", r => r.UseQueryExpansion = true));
        Assert.Equal(Ordenanza[1], expanded.Results[0].Content);
        Assert.NotEmpty(RagTestHost.Sent("/chat/completions", "formulaciones alternativas", "marcaexpand"));
        // An array in the query comes back in the echoed answer as the alternatives, searched at once,
        // here through a store on a host's IDbSession (one connection).
        await using var session = new DbSession(TestHost.PgConnectionString);
        var onSession = new ValdeMex.DefaultRagRetriever(sp.GetRequiredService<IEmbeddingService>(), new PostgresRagStore(session), sp.GetRequiredService<ILLMService>(), null);
        // The query carries a JSON array, and the echoed expansion answer returns it, so its two
        // entries become the alternative queries.
        var alternatives = await onSession.RetrieveAsync(With(baseRequest, q + " [\"marcaalt sanciones\", \"marcaalt terrazas\"]", r => r.UseQueryExpansion = true));
        Assert.Equal(2, alternatives.Results.Count);
        Assert.Equal(3, RagTestHost.Sent("/embeddings", "marcaalt").Count);

        var hybrid = await retriever.RetrieveAsync(With(baseRequest, "sanciones euros", r => r.UseHybridSearch = true));
        Assert.Equal(Ordenanza[3], hybrid.Results[0].Content);
        // The score stays below 1/60 (about 0.0167), which a cosine score of the top match would
        // not.
        Assert.True(hybrid.Results[0].Score < 1.0 / 60); // a fused rank score, not a cosine

        // With TopK 1, the single hit, chunk 1, is joined to its neighbours 0 and 2 with blank
        // lines and wrapped in the previous-context and next-context markers.
        var stitched = await retriever.RetrieveAsync(With(baseRequest, q, r => { r.TopK = 1; r.UseStitching = true; }));
        Assert.Equal($"[...contexto previo...]\n{Ordenanza[0]}\n\n{Ordenanza[1]}\n\n{Ordenanza[2]}\n[...contexto siguiente...]", stitched.Results[0].Content);

        // The parent is reached through its child and is itself a hit: it comes back once.
        var big = await retriever.RetrieveAsync(With(baseRequest, "perro con correa en los parques, mascotas y limpieza", r => r.UseSmallToBig = true));
        // Small-to-big swaps the child hit for its parent, and the parent, also a direct hit,
        // still appears only once.
        Assert.Equal(parentId, Assert.Single(big.Results).ChunkId);
        Assert.StartsWith("Guia de convivencia", big.Results[0].Content);

        var selfQueried = await retriever.RetrieveAsync(With(baseRequest, q + " marcaself", r => r.UseSelfQuerying = true));
        // The self-querying answer holds the filter nombre_del_campo = valor, which only chunk 4
        // carries, so exactly that chunk is returned.
        Assert.Equal(Ordenanza[4], Assert.Single(selfQueried.Results).Content);
        Assert.NotEmpty(RagTestHost.Sent("/chat/completions", "Consulta original", "marcaself"));

        // CRAG grades each fragment through a provider that returns structured output.
        var llm = sp.GetRequiredService<ILLMService>();
        // CRAG grading runs on this retriever because the evaluator is passed through the optional
        // cragEvaluatorAgent argument.
        var crag = new ValdeMex.DefaultRagRetriever(sp.GetRequiredService<IEmbeddingService>(), sp.GetRequiredService<IRagStore>(), llm, null,
            cragEvaluatorAgent: new CragEvaluatorAgent(llm, null, LLMProvider.Groq, "grader"));
        var graded = await crag.RetrieveAsync(With(baseRequest, q + " marcacrag", r => r.UseCragEvaluation = true));
        // Both fragments survive grading, and each one produced its own grading request.
        Assert.Equal(2, graded.Results.Count);
        Assert.Equal(2, RagTestHost.Sent("/chat/completions", "Documento a Evaluar", "marcacrag").Count);
    }

    [Fact]
    public async Task Orchestrator_AnswersFromRetrievedChunks_AndSearchToolReturnsThem()
    {
        // AddRagTools registers search_knowledge_base, which the executor calls below.
        using var sp = RagTestHost.Build(tools: registry => registry.AddRagTools());
        var (request, _) = await CorpusAsync(sp);

        var answer = await sp.GetRequiredService<IRagOrchestrator>().AnswerAsync(new RagQuestion
        {
            ClientId = request.ClientId, Identidad = request.Identidad, CollectionId = request.CollectionId,
            Question = "A que hora empieza el horario nocturno de ruidos", TopK = 2
        });
        Assert.True(answer.Success);
        // The orchestrator's first source is the night-time noise chunk, the same one plain
        // retrieval ranks first.
        Assert.Equal(Ordenanza[1], answer.Sources[0].Content);
        Assert.Contains(Ordenanza[1], answer.Answer); // the stand-in echoes the prompt, context included

        var executor = sp.GetRequiredService<IToolExecutor>();
        ToolCallContext Context(Dictionary<string, string> metadata) => new() { Services = sp, CancellationToken = default, Metadata = metadata };
        var call = new ToolCallRequest { Name = "search_knowledge_base", CallId = "c1", Arguments = new JObject { ["query"] = "sanciones por exceso de ruido" } };
        // The tool reads client, tenant and collection from the call metadata, not from its
        // arguments.
        var found = await executor.ExecuteAsync(call, Context(new()
        {
            ["client_id"] = request.ClientId.ToString(), ["identidad"] = request.Identidad, ["collection_id"] = request.CollectionId.ToString()
        }));
        Assert.True(found.Success, found.Error);
        // The result holds a results array whose first entry is the sanctions chunk.
        Assert.Equal(Ordenanza[3], (string?)found.Result["results"]![0]!["content"]);

        // The same call with only identidad in its metadata fails, so the tool needs the full
        // scope there.
        var refused = await executor.ExecuteAsync(call with { CallId = "c2" }, Context(new() { ["identidad"] = request.Identidad }));
        Assert.False(refused.Success);
    }
}
