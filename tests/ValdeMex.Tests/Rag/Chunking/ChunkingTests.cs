/*
 * Runs the chunking library through its DI registration and pins down its behaviour. Each test
 * builds a service provider with AddValdeMexChunking and resolves either the chunking agent or the
 * token counter. Markdown and plain text then go through it under varied ChunkingOptions. The
 * assertions cover which strategy is chosen, contiguous chunk numbering, heading context paths,
 * overlap between neighbouring chunks, splitting of blocks past MaxTokens, small-to-big parent
 * grouping, and token counting, truncation and splitting. A new provider is built for every
 * resolution, so no registered instance is shared between runs.
 */
using Microsoft.Extensions.DependencyInjection;
using ValdeMex.Rag.Chunking;
using ValdeMex.Rag.Chunking.Interfaces;
using ValdeMex.Rag.Chunking.Models;
using ValdeMex.Rag.Chunking.Services;
using Xunit;

namespace ValdeMex.Tests.Rag.Chunking;

public class ChunkingTests
{
    /// <summary>
    /// Three sections: a level-one heading and two level-two headings, each followed by short
    /// paragraphs. The bold word shows whether PreserveMarkdown keeps the source markup. The
    /// closing delimiter's indentation is stripped from every line.
    /// </summary>
    private const string Structured = """
        # Guía

        Esta guía explica la **instalación** del producto paso a paso.

        ## Instalación

        Descargue el paquete desde el servidor interno de la empresa.

        Ejecute el instalador con permisos de administrador del equipo.

        ## Uso

        Abra la aplicación y elija el proyecto que desea revisar hoy.
        """;

    /// <summary>
    /// Builds a whole new provider on each call, so even singleton registrations are fresh for each
    /// agent returned.
    /// </summary>
    private static IDocumentChunkingAgent Agent()
        => new ServiceCollection().AddValdeMexChunking().BuildServiceProvider().GetRequiredService<IDocumentChunkingAgent>();

    [Fact]
    public async Task AddValdeMexChunking_StructuredMarkdownUsesHeadingsAndTarget()
    {
        var agent = Agent();
        // Strategies are reported in registration order, with the markdown one ahead of the
        // fallback.
        Assert.Equal(new[] { "MarkdownStructure", "RecursiveFallback" }, agent.GetRegisteredStrategies().Select(s => s.Name));

        // With MinTokens and MinTokensBeforeBoundary at 1, no short section is merged into a
        // neighbour. Overlap is 0, so each heading section becomes exactly one chunk, three in
        // all.
        var options = new ChunkingOptions { MinTokens = 1, MinTokensBeforeBoundary = 1, OverlapTokens = 0 };
        var result = await agent.ProcessDocumentAsync(Structured, "Manual", options);

        Assert.Equal("MarkdownStructure", result.StrategyUsed);
        Assert.False(result.UsedFallback);
        Assert.Equal(3, result.TotalChunks);
        Assert.Contains("**instalación**", result.Chunks[0].Content); // PreserveMarkdown keeps the source markdown
        // ContextPath joins the heading chain from the root with " > ".
        Assert.Equal("Guía > Instalación", result.Chunks[1].ContextPath);
        Assert.Contains("administrador", result.Chunks[1].Content);
        // The total equals the per-chunk sum here only because overlap is 0 and no tokens are
        // carried between chunks.
        Assert.Equal(result.Chunks.Sum(c => c.TokenCount), result.TotalTokens);

        // The same options object is mutated, so MinTokens 1 and MinTokensBeforeBoundary 1 still
        // apply to this second run.
        options.PreserveMarkdown = false;
        options.TargetTokens = 15; // every paragraph over the target starts a new chunk
        options.OverlapTokens = 3;
        var small = await agent.ProcessDocumentAsync(Structured, "Manual", options);
        Assert.DoesNotContain(small.Chunks, c => c.Content.Contains("**"));
        var download = small.Chunks.Single(c => c.Content.Contains("Descargue"));
        var install = small.Chunks.Single(c => c.Content.Contains("Ejecute"));
        Assert.DoesNotContain("Ejecute", download.Content);
        // With OverlapTokens 3, the "Ejecute" chunk is prefixed by the closing tokens of the
        // "Descargue" paragraph, so it begins with its last words.
        Assert.StartsWith("la empresa.", install.Content.TrimStart()); // overlap from the chunk just before

        // Paragraphs past MaxTokens are cut into pieces that keep numbering the chunks.
        var split = await agent.ProcessDocumentAsync(Structured, "Manual",
            new ChunkingOptions { MaxTokens = 8, MinTokens = 1, MinTokensBeforeBoundary = 1, OverlapTokens = 0 });
        // Pieces cut from an oversized paragraph carry the splitFromLargeBlock metadata key.
        Assert.Contains(split.Chunks, c => c.Metadata.ContainsKey("splitFromLargeBlock"));
        // Split pieces are numbered in sequence with the other chunks, leaving no gap or repeat
        // from 0 to TotalChunks - 1.
        Assert.Equal(Enumerable.Range(0, split.TotalChunks), split.Chunks.Select(c => c.ChunkIndex));
        Assert.All(split.Chunks.Where(c => c.Metadata.ContainsKey("splitFromLargeBlock")),
            c => Assert.True(c.SourceStartPosition > 0 && c.SourceEndPosition > c.SourceStartPosition)); // the split block's span
    }

    [Fact]
    public async Task Structure_KeepsEachHeadingWithItsTextAndNumbersOnlyKeptChunks()
    {
        // Articles 2 and 5 have one-word bodies, far below MinTokens 10. They exercise how
        // undersized text is carried forward rather than dropped.
        const string ordenanza = """
            # Ordenanza de riego

            ## Artículo 1

            Los turnos de riego se asignan cada semana por la comunidad de regantes del valle.

            ## Artículo 2

            Derogado.

            ## Artículo 3

            Las acequias se limpian cada primavera con la ayuda de todos los vecinos del pueblo.

            ## Artículo 4

            Las multas por regar fuera de turno se pagan en la oficina de la comunidad.

            ## Artículo 5

            Sin efecto.
            """;
        // TargetTokens 20 with MinTokens 10. Each full article is near the target, and the
        // one-word articles fall under the minimum.
        var options = new ChunkingOptions { TargetTokens = 20, MinTokens = 10, OverlapTokens = 0 };

        var result = await Agent().ProcessDocumentAsync(ordenanza, DocumentTypes.Ordenanza, options);

        Assert.Equal("MarkdownStructure", result.StrategyUsed);
        // Only emitted chunks get indices, so merged-away text leaves no hole in the sequence.
        Assert.Equal(Enumerable.Range(0, result.TotalChunks), result.Chunks.Select(c => c.ChunkIndex));
        // Text under MinTokens is kept: in the next chunk, or alone at the end or before a split block.
        Assert.Contains(result.Chunks, c => c.Content.Contains("Derogado."));
        // Article 5 has nothing after it to merge into, so it ends the last chunk as its heading
        // text, a single newline, and its body.
        Assert.EndsWith("Artículo 5\nSin efecto.", result.Chunks[^1].Content);
        // Each full article must land in exactly one chunk together with its own heading, and that
        // chunk's path must be the document title, " > ", then the article.
        foreach (var (article, text) in new[] { ("Artículo 1", "turnos"), ("Artículo 3", "acequias"), ("Artículo 4", "multas") })
        {
            var chunk = Assert.Single(result.Chunks, c => c.Content.Contains(text));
            Assert.Contains(article, chunk.Content);
            Assert.Equal("Ordenanza de riego > " + article, chunk.ContextPath);
        }

        // Raising MinTokensBeforeBoundary lets the short "Derogado." chunk close at the next
        // heading; the text must still appear somewhere.
        options.MinTokensBeforeBoundary = 5; // "Derogado." now closes at a heading boundary
        Assert.Contains((await Agent().ProcessDocumentAsync(ordenanza, DocumentTypes.Ordenanza, options)).Chunks, c => c.Content.Contains("Derogado."));
        // This sentence is longer than MaxTokens 15, so each annex body is split. That leaves
        // "Anexo II" as a lone heading just before a split block.
        var obra = "Las obras de la presa se pagan entre todos los regantes según las hanegadas que riega cada uno.";
        // A lone heading before a block past MaxTokens
        var anexos = await Agent().ProcessDocumentAsync($"# Anexos\n\n## Anexo I\n\n{obra}\n\n## Anexo II\n\n{obra}",
            DocumentTypes.Ordenanza, new ChunkingOptions { MaxTokens = 15, MinTokens = 10, OverlapTokens = 0 });
        Assert.Contains(anexos.Chunks, c => c.Content.Contains("Anexo II"));
    }

    [Fact]
    public async Task PlainTextFallsBack_WithSmallToBigParents()
    {
        var agent = Agent();
        // Eight paragraphs joined by blank lines with no markdown headings, so the markdown
        // strategy does not apply.
        var text = string.Join("\n\n", Enumerable.Range(1, 8).Select(i => $"El párrafo número {i} describe una parte distinta del contrato firmado."));

        // Default options: the whole text fits one chunk.
        var plain = await agent.ProcessDocumentAsync(text, "Manual");
        Assert.Equal("RecursiveFallback", plain.StrategyUsed);
        Assert.True(plain.UsedFallback);
        // The whole text comes back as its one chunk, with no extra chunk made of carried overlap.
        Assert.Equal(text, Assert.Single(plain.Chunks).Content); // the carried overlap is no chunk of its own
        // The Noticia document type forces the fallback even for text that does have headings.
        Assert.Equal("RecursiveFallback", agent.SelectStrategy(Structured, DocumentTypes.Noticia).SelectedStrategy);

        // With MaxTokens 40 the text yields several children. ParentTokensMultiplier 4 makes the
        // parent size large enough to hold the whole text as one parent.
        var options = new ChunkingOptions { MaxTokens = 40, MinTokens = 5, OverlapTokens = 0, EnableSmallToBig = true, ParentTokensMultiplier = 4 };
        var result = await agent.ProcessDocumentAsync(text, "Manual", options);

        // Parent chunks are emitted alongside their children in the same list and are marked with
        // IsParentChunk.
        var parent = Assert.Single(result.Chunks, c => c.IsParentChunk);
        Assert.Equal(text, parent.Content);
        var children = result.Chunks.Where(c => !c.IsParentChunk).ToList();
        Assert.True(children.Count >= 4);
        Assert.All(children, c => Assert.Equal(parent.Id, c.ParentId));
        // Every child stays within [MinTokens, MaxTokens], here 5 to 40 tokens.
        Assert.All(children, c => Assert.InRange(c.TokenCount, options.MinTokens, options.MaxTokens));

        // A last piece under MinTokens after other chunks is still emitted.
        var ended = await agent.ProcessDocumentAsync(text + "\n\nFin.", "Manual", new ChunkingOptions { MaxTokens = 36, MinTokens = 5, OverlapTokens = 0 });
        Assert.Equal("Fin.", ended.Chunks[^1].Content);

        // A text past the parent size is grouped into several parents, each with its children.
        options.ParentTokensMultiplier = 2;
        var grouped = await agent.ProcessDocumentAsync(text, "Manual", options);
        var parents = grouped.Chunks.Where(c => c.IsParentChunk).ToList();
        Assert.True(parents.Count >= 2);
        Assert.All(parents, p => Assert.Contains(grouped.Chunks, c => c.ParentId == p.Id));
        // Parent linkage holds both ways: every parent has at least one child, and every child's
        // ParentId names an emitted parent.
        Assert.All(grouped.Chunks.Where(c => !c.IsParentChunk), c => Assert.Contains(parents, p => p.Id == c.ParentId));

        // The overlap carried into the next chunk is not glued to its first word.
        options.EnableSmallToBig = false;
        options.OverlapTokens = 6;
        var overlapped = await agent.ProcessDocumentAsync(text, "Manual", options);
        Assert.True(overlapped.TotalChunks > 1);
        // Every word after the first in a chunk must be a word of the source. An overlap glued
        // onto the next chunk's first word would create a token not in this set. The first word is
        // skipped because the overlap may start mid-word.
        var words = text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).ToHashSet();
        Assert.All(overlapped.Chunks.SelectMany(c => c.Content.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Skip(1)),
            w => Assert.Contains(w, words));
    }

    [Fact]
    public void TokenCounter_CountsTruncatesAndSplits()
    {
        // Resolves the counter with the default encoding the registration configures.
        var counter = new ServiceCollection().AddValdeMexChunking().BuildServiceProvider().GetRequiredService<ITokenCounter>();
        Assert.Equal(2, counter.CountTokens("hello world"));
        Assert.Equal(0, counter.CountTokens(""));

        // Truncation keeps the leading tokens; text already within the limit comes back unchanged.
        Assert.Equal("hello world", counter.TruncateToTokenLimit("hello world again", 2));
        Assert.Equal("hello world", counter.TruncateToTokenLimit("hello world", 5));

        const string text = "one two three four five six seven eight nine ten";
        // Segments of 4 tokens with 1 token of overlap. Each later segment starts with the last
        // token of the previous one, leading space included: four, then seven. The ten words fit
        // in 4 + 3 + 3, so no segment holds only overlap.
        var segments = counter.SplitByTokens(text, 4, 1).ToList();
        Assert.Equal(new[] { "one two three four", " four five six seven", " seven eight nine ten" }, segments); // no trailing overlap-only segment
        Assert.Equal(new[] { "one two three four" }, counter.SplitByTokens("one two three four", 4, 1));
        // An overlap equal to the segment size is rejected with ArgumentException. The exception
        // only appears when the sequence is enumerated, so ToList is needed.
        Assert.Throws<ArgumentException>(() => counter.SplitByTokens(text, 4, 4).ToList());

        // The other encodings load their data packages at run time.
        Assert.Equal(2, new TokenCounterService("o200k_base").CountTokens("hello world"));
        Assert.Equal(2, new TokenCounterService("r50k_base").CountTokens("hello world"));
    }
}
