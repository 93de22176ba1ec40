/*
 * An integration test against a live PostgreSQL database, run twice: once with the store built
 * over an NpgsqlDataSource and once over a MicroOrmGesg DbSession. It creates a uniquely named
 * collection and indexes chunks for two documents under a random client and identity. It then
 * checks vector ranking, hybrid keyword search, every filter kind, lookups by index and by id, and
 * the counts returned by replace and delete. Last, it indexes a small graph twice and reads the
 * graph tables back with raw SQL to check that node properties merge and the edge is stored.
 */
using MicroOrmGesg;
using Npgsql;
using ValdeMex.Rag.Models;
using ValdeMex.Rag.Models.Graph;
using ValdeMex.Rag.Postgres;
using Xunit;

namespace ValdeMex.Tests.Rag;

public class PostgresRagStoreTests
{
    // Chunk i of document "a" points at angle i/10 in the x-y plane, so a query along x ranks them 0, 1, 2...
    private static float[] Angle(int i) => new[] { MathF.Cos(i / 10f), MathF.Sin(i / 10f), 0f };

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task Store_CollectionsChunksSearchFiltersReplaceDeleteAndGraph(bool withSession)
    {
        await using var dataSource = NpgsqlDataSource.Create(TestHost.PgConnectionString);
        await using var session = new DbSession(TestHost.PgConnectionString);
        var store = withSession ? new PostgresRagStore(session) : new PostgresRagStore(dataSource);

        // A GUID in the name keeps this collection apart from those made by other runs.
        var name = "store-" + Guid.NewGuid();
        var collectionId = await store.CreateCollectionAsync(new RagCollectionDefinition { Name = name, Description = "d", Dimensions = 3, EmbeddingModel = "m" });
        // Creating an existing name returns the existing id. The differing Dimensions is not
        // applied, as the check below still sees 3.
        Assert.Equal(collectionId, await store.CreateCollectionAsync(new RagCollectionDefinition { Name = name, Dimensions = 9 }));
        var info = await store.GetCollectionAsync(name);
        Assert.Equal((collectionId, "d", 3, "m"), (info!.Id, info.Description, info.Dimensions, info.EmbeddingModel));
        Assert.Null(await store.GetCollectionAsync("missing-" + Guid.NewGuid()));

        // A random client and identity scope every row this run writes and searches.
        var clientId = Random.Shared.Next(1, int.MaxValue);
        var identidad = Random.Shared.Next(1, int.MaxValue).ToString();
        // 12 chunks (one unnest insert) for "a", 2 (row by row) for "b".
        var a = Enumerable.Range(0, 12).Select(i => new RagChunk
        {
            DocumentId = "a", ChunkIndex = i, LocalTitle = "Ordenanza",
            Content = i == 11 ? "Bases de la subvención municipal" : $"Artículo {i} sobre licencias de obra",
            Metadata = new() { ["tipo"] = i % 2 == 0 ? "par" : "impar", ["anio"] = (2014 + i).ToString(), ["vigente"] = i < 2 ? "true" : "false" },
            Embedding = Angle(i)
        }).ToList();
        // Document b points along z, orthogonal to the query, so it scores 0. It ranks below every
        // chunk of a, whose lowest score is cos(1.1) ≈ 0.45, and appears only when filtered for.
        var b = Enumerable.Range(0, 2).Select(i => new RagChunk { DocumentId = "b", ChunkIndex = i, Content = $"Acta {i}", Embedding = new[] { 0f, 0f, 1f } }).ToList();
        await store.IndexChunksAsync(clientId, identidad, collectionId, a);
        await store.IndexChunksAsync(clientId, identidad, collectionId, b);
        Assert.True(await store.DocumentExistsAsync(clientId, identidad, collectionId, "b"));
        // The same client with another identity must not see the document.
        Assert.False(await store.DocumentExistsAsync(clientId, (int.Parse(identidad) - 1).ToString(), collectionId, "b"));

        var x = new[] { 1f, 0f, 0f };
        // Maps each hit to a single int, the chunk index for document a and 100 + index for b, so
        // one array states both document and order.
        async Task<int[]> Search(RagSearchFilters? f, int topK = 3, string? keywords = null) =>
            (await store.SearchAsync(clientId, identidad, collectionId, x, topK, f, keywordQuery: keywords))
                .Select(r => r.DocumentId == "a" ? r.ChunkIndex : 100 + r.ChunkIndex).ToArray();

        var top = await store.SearchAsync(clientId, identidad, collectionId, x, 3);
        Assert.Equal(new[] { 0, 1, 2 }, top.Select(r => r.ChunkIndex));
        // Chunk 0 equals the query direction, so its score is 1 to four decimal places.
        Assert.Equal(1.0, top[0].Score, 4);
        Assert.Equal(("Ordenanza", "par", clientId), (top[0].LocalTitle, top[0].Metadata["tipo"], top[0].ClientId));
        // Hybrid: the only chunk that has the keyword wins over the nearest vector.
        Assert.Equal(11, (await Search(null, 3, "subvención"))[0]);

        // The minimum is cos(0.15). Chunk 1 at cos(0.1) passes, and chunk 2 at cos(0.2) falls
        // below it.
        Assert.Equal(new[] { 0, 1 }, await Search(new RagSearchFilters { MinScore = Math.Cos(0.15) }));
        Assert.Equal(new[] { 0, 2, 4 }, await Search(new RagSearchFilters { MetadataContains = new() { ["tipo"] = "par" } }));
        Assert.Equal(new[] { 1, 3, 5 }, await Search(new RagSearchFilters { MetadataEquals = new() { ["tipo"] = "impar" } }));
        // Both b chunks tie at score 0, so their order is not fixed and the result is sorted
        // first.
        Assert.Equal(new[] { 100, 101 }, (await Search(new RagSearchFilters { DocumentIds = new() { "b" } })).Order());
        // The anio values compare as numbers: 2014 + i ≥ 2023 holds for i from 9 to 11.
        Assert.Equal(new[] { 9, 10, 11 }, await Search(new RagSearchFilters { AdvancedFilters = new() { new MetadataFilter { Key = "anio", Operator = MetadataFilterOperator.GreaterThanOrEqual, Value = 2023 } } }));
        Assert.Equal(new[] { 3, 5 }, await Search(new RagSearchFilters { AdvancedFilters = new() { new MetadataFilter { Key = "anio", Operator = MetadataFilterOperator.In, Value = new[] { "2017", "2019" } } } }));
        // Only chunk 0 has anio 2014. With topK 2 the next two nearest remain.
        Assert.Equal(new[] { 1, 2 }, await Search(new RagSearchFilters { AdvancedFilters = new() { new MetadataFilter { Key = "anio", Operator = MetadataFilterOperator.NotEquals, Value = "2014" } } }, 2));
        // Contains looks for the text inside the stored value: "mpa" is only in "impar".
        Assert.Equal(new[] { 1, 3, 5 }, await Search(new RagSearchFilters { AdvancedFilters = new() { new MetadataFilter { Key = "tipo", Operator = MetadataFilterOperator.Contains, Value = "mpa" } } }));
        // Booleans are compared as ingestion stores them ("true"/"false").
        Assert.Equal(new[] { 0, 1 }, await Search(new RagSearchFilters { AdvancedFilters = new() { new MetadataFilter { Key = "vigente", Operator = MetadataFilterOperator.Equals, Value = true } } }));
        // A boolean false matches the stored "false", which chunks 2 and up hold. Top 3 gives 2,
        // 3, 4.
        Assert.Equal(new[] { 2, 3, 4 }, await Search(new RagSearchFilters { AdvancedFilters = new() { new MetadataFilter { Key = "vigente", Operator = MetadataFilterOperator.In, Value = new[] { false } } } }));
        // A metadata key containing a quote is rejected with ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => Search(new RagSearchFilters { MetadataEquals = new() { ["a'b"] = "x" } }));

        // Index 99 does not exist and is left out. The rest come back in ascending index order,
        // not request order.
        var byIndex = await store.GetChunksByDocumentIndicesAsync(clientId, identidad, collectionId, "a", new[] { 3, 1, 99 });
        Assert.Equal(new[] { 1, 3 }, byIndex.Select(c => c.ChunkIndex));
        var byId = await store.GetChunksByIdsAsync(clientId, identidad, collectionId, new[] { a[11].Id, b[0].Id });
        // The order of results by id is not asserted, so the contents are sorted before comparing.
        Assert.Equal(new[] { "Acta 0", "Bases de la subvención municipal" }, byId.Select(c => c.Content).Order());

        // Replacing swaps b's chunks in one go and reports the old ones deleted.
        var deleted = await store.ReplaceDocumentChunksAsync(clientId, identidad, collectionId, "b",
            new[] { new RagChunk { DocumentId = "b", ChunkIndex = 0, Content = "Acta nueva", Embedding = new[] { 0f, 0f, 1f } } });
        // The return value counts b's two old chunks removed by the replacement.
        Assert.Equal(2, deleted);
        Assert.Equal(new[] { "Acta nueva" }, (await store.SearchAsync(clientId, identidad, collectionId, x, 5, new RagSearchFilters { DocumentIds = new() { "b" } })).Select(r => r.Content));
        // Delete returns the number of rows removed, all twelve of a's chunks.
        Assert.Equal(12, await store.DeleteDocumentChunksAsync(clientId, identidad, collectionId, "a"));
        Assert.False(await store.DocumentExistsAsync(clientId, identidad, collectionId, "a"));

        // GUID suffixes keep these node ids from matching rows written by other runs, since the
        // raw query below looks nodes up by id alone.
        var n1 = "ayuntamiento_" + Guid.NewGuid();
        var n2 = "alcalde_" + Guid.NewGuid();
        GraphNode Node(string id, string prop) => new() { Id = id, Label = id, Type = "Organización", Properties = new() { [prop] = "1" } };
        await store.IndexGraphAsync(clientId, identidad, collectionId, new GraphExtractionResult
        {
            Nodes = { Node(n1, "p"), Node(n2, "p") },
            Relationships = { new GraphRelationship { SourceNodeId = n2, TargetNodeId = n1, Type = "DIRIGE" } }
        });
        // Indexing n1 again with a different property must merge it into the stored properties,
        // keeping p as well as adding q.
        await store.IndexGraphAsync(clientId, identidad, collectionId, new GraphExtractionResult { Nodes = { Node(n1, "q") } });
        await using var conn = await dataSource.OpenConnectionAsync();
        // $1 and $2 are positional parameters bound to n1 and n2 in the order they are added. The
        // query reads n1's properties as text and counts DIRIGE edges from n2 to n1.
        await using var cmd = new NpgsqlCommand(
            "SELECT (SELECT properties::text FROM rag_graph_node WHERE id = $1), (SELECT count(*) FROM rag_graph_edge WHERE source_node_id = $2 AND target_node_id = $1 AND type = 'DIRIGE')", conn)
        { Parameters = { new() { Value = n1 }, new() { Value = n2 } } };
        await using var reader = await cmd.ExecuteReaderAsync();
        await reader.ReadAsync();
        // The expected string is the jsonb text form, with a space after each colon. The count
        // comes back as a bigint, hence 1L.
        Assert.Equal(("{\"p\": \"1\", \"q\": \"1\"}", 1L), (reader.GetString(0), reader.GetInt64(1)));
    }
}
