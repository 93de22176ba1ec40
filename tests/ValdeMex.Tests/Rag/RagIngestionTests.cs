/*
 * Runs one document through the ingestion service's whole lifecycle against PostgreSQL: a dry run,
 * a real index, a reindex, a delete and an invalid request. The Markdown has a title and three
 * sections, and the last two sections are identical. Overlap is set to zero, so the repeated
 * section yields an identical chunk that deduplication drops. NewScopeAsync gives the test its own
 * collection and tenant, so the existence and chunk checks see only this document's rows.
 */
using Microsoft.Extensions.DependencyInjection;
using ValdeMex.Rag.Chunking.Models;
using ValdeMex.Rag.Interfaces;
using ValdeMex.Rag.Models;
using Xunit;

namespace ValdeMex.Tests.Rag;

public class RagIngestionTests
{
    /// <summary>
    /// Each section is a level-two heading followed by one line holding the sentence repeated
    /// twelve times.
    /// </summary>
    private static string Section(string title, string sentence) =>
        $"## {title}\n\n" + string.Join(" ", Enumerable.Repeat(sentence, 12)) + "\n\n";

    // The annex repeats a section word for word, so (without overlap) one chunk is a duplicate.
    private static readonly string Markdown = "# Ordenanza de convivencia\n\n"
        + Section("Ruidos", "El horario nocturno de ruidos empieza a las veintitres horas y termina a las ocho.")
        + Section("Terrazas", "Las terrazas de los bares cierran a la una de la madrugada todos los dias.")
        + Section("Terrazas", "Las terrazas de los bares cierran a la una de la madrugada todos los dias.");

    [Fact]
    public async Task Ingestion_IndexesDryRunsDeduplicatesReindexesAndDeletes()
    {
        using var sp = RagTestHost.Build();
        var ingestion = sp.GetRequiredService<IRagIngestionService>();
        var store = sp.GetRequiredService<IRagStore>();
        var (collectionId, clientId, identidad) = await RagTestHost.NewScopeAsync(sp);
        // This local factory makes the dry run, the index and the reindex all send the same
        // document. Graph extraction is on so that GraphNodesExtracted can be checked.
        IngestionRequest Request(bool dryRun = false) => new()
        {
            ClientId = clientId, Identidad = identidad, CollectionId = collectionId, DocumentId = "ordenanza",
            MarkdownContent = Markdown, DocType = "Normativa", DryRun = dryRun, ExtractGraphData = true,
            ChunkingOptions = new ChunkingOptions { OverlapTokens = 0 }
        };

        var dry = await ingestion.IndexDocumentAsync(Request(dryRun: true));
        Assert.True(dry.Success, dry.ErrorMessage);
        // A dry run reports success but writes nothing to the store.
        Assert.False(await store.DocumentExistsAsync(clientId, identidad, collectionId, "ordenanza"));

        var indexed = await ingestion.IndexDocumentAsync(Request());
        Assert.True(indexed.Success, indexed.ErrorMessage);
        // The dry run chunks the text the same way as the real index, so both report the same
        // chunk count.
        Assert.Equal(dry.ChunksCreated, indexed.ChunksCreated);
        Assert.Equal(1, indexed.ChunksDuplicadosDescartados);
        // Two chunks are created once the single duplicate is discarded, and both are embedded in
        // one batch.
        Assert.Equal((2, 1), (indexed.ChunksCreated, indexed.EmbeddingBatches));
        // The graph agent ran; in JSON mode the stand-in answers the example graph of its prompt.
        Assert.True(indexed.GraphNodesExtracted > 0);
        Assert.DoesNotContain(indexed.Warnings, w => w.StartsWith("Error extrayendo grafo"));
        // Indices 0 through 9 reach past every chunk created, so the count covers all stored rows
        // of the document.
        var stored = await store.GetChunksByDocumentIndicesAsync(clientId, identidad, collectionId, "ordenanza", Enumerable.Range(0, 10));
        Assert.Equal(indexed.ChunksCreated, stored.Count);
        Assert.Contains(stored, c => c.Content.Contains("terrazas de los bares"));
        // Every stored chunk is tagged with the embedding context mode content-only-v1.
        Assert.All(stored, c => Assert.Equal("content-only-v1", c.Metadata["embeddingContextMode"]));

        var reindexed = await ingestion.ReindexDocumentAsync(Request());
        Assert.True(reindexed.Success, reindexed.ErrorMessage);
        // Reindexing first removes the existing chunks, so ChunksDeleted equals the count from the
        // earlier index.
        Assert.Equal(indexed.ChunksCreated, reindexed.ChunksDeleted);
        // Delete returns the number of chunks removed, which matches the first index's count and
        // so shows that the reindex stored the same number.
        Assert.Equal(indexed.ChunksCreated, await ingestion.DeleteDocumentAsync(clientId, identidad, collectionId, "ordenanza"));
        Assert.False(await store.DocumentExistsAsync(clientId, identidad, collectionId, "ordenanza"));

        // The positional overload with Guid.Empty as the collection fails validation and returns
        // the message below instead of throwing.
        var invalid = await ingestion.IndexDocumentAsync(clientId, identidad, Guid.Empty, "x", Markdown, "Normativa");
        Assert.Equal((false, "CollectionId is required"), (invalid.Success, invalid.ErrorMessage));
    }
}
