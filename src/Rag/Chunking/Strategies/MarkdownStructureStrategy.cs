using System.Runtime.CompilerServices;
using System.Text;
using ValdeMex.Rag.Chunking.Interfaces;
using ValdeMex.Rag.Chunking.Models;
using Markdig;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;

namespace ValdeMex.Rag.Chunking.Strategies;

/// <summary>
/// Chunking strategy for markdown with clear header hierarchy.
/// 
/// This strategy produces the best results when markdown has a consistent heading structure
/// (H1-H3 headers with regular content). It groups related content logically while respecting
/// token limits and maintaining minimum chunk sizes.
/// 
/// Strategy principles:
/// - Break at heading boundaries to maintain topic coherence
/// - Accumulate content under headers until token limit reached
/// - Respect minimum tokens to avoid tiny chunks
/// - Preserve header context in metadata for better retrieval
/// </summary>
public class MarkdownStructureStrategy : IChunkingStrategy
{
    private readonly ITokenCounter _tokenCounter;
    /// <summary>
    /// Built once and shared by every parse in this class, so CanHandle, Validate and ExecuteAsync
    /// all see the same extensions.
    /// </summary>
    private static readonly MarkdownPipeline Pipeline = new MarkdownPipelineBuilder()
        .UseAdvancedExtensions()
        .Build();
    
    public MarkdownStructureStrategy(ITokenCounter tokenCounter)
    {
        _tokenCounter = tokenCounter ?? throw new ArgumentNullException(nameof(tokenCounter));
    }
    
    public string Name => "MarkdownStructure";
    public int Priority => 10; // High priority for structured content
    
    public bool CanHandle(string docType, string markdown)
    {
        // Blank input is rejected before any parsing.
        if (string.IsNullOrWhiteSpace(markdown))
            return false;
        
        // Explicit structured document types
        if (DocumentTypes.StructuredTypes.Contains(docType))
            return true;
        
        // Check for sufficient structure
        return HasSufficientStructure(markdown);
    }
    
    public StrategyValidationResult Validate(string markdown, ChunkingOptions options)
    {
        if (string.IsNullOrWhiteSpace(markdown))
        {
            return StrategyValidationResult.Invalid("Markdown content is empty");
        }
        
        try
        {
            var document = Markdown.Parse(markdown, Pipeline);
            
            // Descendants also finds headings nested in quotes and lists, while ExecuteAsync only
            // breaks on top-level headings, so these counts can exceed the boundaries actually
            // used.
            var headers = document.Descendants<HeadingBlock>().ToList();
            var headerCount = headers.Count;
            
            if (headerCount == 0)
            {
                return StrategyValidationResult.Invalid(
                    "No headers found in document - structural analysis not possible");
            }
            
            var warnings = new List<string>();
            var confidence = CalculateConfidence(document, headers);
            
            // Check for warnings
            if (headerCount < 3)
            {
                warnings.Add($"Low header count ({headerCount}) - may produce suboptimal chunks");
                // The penalty applies after CalculateConfidence's cap, e.g. two headings H1 and H2
                // give (0.7 + 0.2 + 0.05) × 0.8 = 0.76.
                confidence *= 0.8;
            }
            
            // Check for content fragmentation
            var avgBlocksBetweenHeaders = CalculateAverageBlocksBetweenHeaders(document, headers);
            // Example: heading, paragraph, paragraph, heading, paragraph gives 3 / 2 = 1.5 and
            // triggers this warning.
            if (avgBlocksBetweenHeaders < 2)
            {
                warnings.Add("Very frequent headers - content may be fragmented");
            }
            
            // headers is non-empty here, so headers.Max cannot throw.
            return new StrategyValidationResult
            {
                IsValid = true,
                Confidence = confidence,
                Warnings = warnings,
                StructureInfo = new Dictionary<string, object>
                {
                    ["HeaderCount"] = headerCount,
                    ["H1Count"] = headers.Count(h => h.Level == 1),
                    ["H2Count"] = headers.Count(h => h.Level == 2),
                    ["H3Count"] = headers.Count(h => h.Level == 3),
                    ["MaxDepth"] = headers.Max(h => h.Level),
                    ["TotalBlocks"] = document.Count,
                    ["AvgBlocksBetweenHeaders"] = avgBlocksBetweenHeaders
                }
            };
        }
        catch (Exception ex)
        {
            // Any parse exception becomes an invalid result instead of propagating.
            return StrategyValidationResult.Invalid(
                $"Failed to parse markdown: {ex.Message}");
        }
    }
    
    public async IAsyncEnumerable<DocumentChunk> ExecuteAsync(
        string markdown, 
        ChunkingOptions options,
        [EnumeratorCancellation] CancellationToken ct = default)
    {
        // Only top-level blocks are walked below; headings nested inside lists or quotes are
        // treated as part of their container's text.
        var document = Markdown.Parse(markdown, Pipeline);
        var headerStack = new Stack<(int level, string text)>();
        var currentContent = new StringBuilder();
        int accumulatedTokens = 0;
        int chunkStartPosition = 0;
        int chunkIndex = 0;
        string overlap = string.Empty;
        // Where the headings just appended start in the buffer (-1 when the last block was no
        // heading), the tokens and source offset before them, and the header path before them.
        int pendingHeadingsAt = -1, tokensBeforePending = 0, pendingHeadingsStart = 0;
        var headersBeforePending = new Stack<(int level, string text)>();

        foreach (var block in document)
        {
            ct.ThrowIfCancellationRequested();
            
            // Handle headings - potential chunk boundaries
            if (block is HeadingBlock heading)
            {
                var headingText = GetPlainTextFromBlock(heading);
                var headingLevel = heading.Level;
                var headingTokens = _tokenCounter.CountTokens(headingText);
                
                // Check if we should emit current accumulation
                bool shouldEmit = accumulatedTokens > 0 && 
                    ShouldEmitChunkAtHeader(headingLevel, accumulatedTokens, options);
                
                // Headings whose level is not in ChunkBoundaryHeaders, or that arrive before
                // MinTokensBeforeBoundary is reached, never split; they are appended to the
                // current chunk.
                if (shouldEmit)
                {
                    var contentText = currentContent.ToString();
                    // CreateChunk runs before UpdateHeaderStack below, so the emitted chunk
                    // carries the header path of the section it came from, not of the heading that
                    // closes it.
                    var chunk = CreateChunk(
                        contentText, 
                        headerStack, 
                        chunkIndex, 
                        chunkStartPosition,
                        heading.Span.Start, // Chunk ends where this heading starts
                        options,
                        overlap);
                    
                    // A chunk under MinTokens is not emitted; its text stays in the buffer and
                    // goes on with the text after this heading.
                    shouldEmit = chunk != null;
                    if (chunk != null)
                    {
                        chunkIndex++;
                        yield return chunk;

                        // The overlap comes from the raw accumulated text, not from the chunk
                        // content that already starts with the previous overlap, so overlap never
                        // compounds across chunks.
                        overlap = GetOverlapText(contentText, options.OverlapTokens);

                        // Reset accumulation for new chunk
                        currentContent.Clear();
                        accumulatedTokens = 0;
                        // The boundary heading becomes the first line of the next chunk, so that
                        // chunk starts at the heading's source offset.
                        chunkStartPosition = heading.Span.Start;
                    }
                }
                
                if (pendingHeadingsAt < 0 || shouldEmit)
                {
                    pendingHeadingsAt = currentContent.Length;
                    tokensBeforePending = accumulatedTokens;
                    pendingHeadingsStart = heading.Span.Start;
                    headersBeforePending = new Stack<(int level, string text)>(headerStack.Reverse());
                }

                // Update header stack
                UpdateHeaderStack(headerStack, headingLevel, headingText);
                
                // Add heading to current content
                currentContent.AppendLine(headingText);
                accumulatedTokens += headingTokens;
            }
            else
            {
                // Non-heading block - accumulate content
                var blockText = GetPlainTextFromBlock(block);
                // Counted on plain text; the block may later be appended as raw markdown and
                // counted again.
                var blockTokens = _tokenCounter.CountTokens(blockText);
                
                // Check if block alone exceeds max tokens - needs aggressive splitting
                if (blockTokens > options.MaxTokens)
                {
                    // Emit any accumulated content first
                    if (accumulatedTokens > 0)
                    {
                        var contentText = currentContent.ToString();
                        var chunk = CreateChunk(
                            contentText,
                            headerStack,
                            chunkIndex,
                            chunkStartPosition,
                            block.Span.Start,
                            options,
                            overlap,
                            keepShort: true);
                        
                        if (chunk != null)
                        {
                            chunkIndex++;
                            yield return chunk;
                        }

                        overlap = GetOverlapText(contentText, options.OverlapTokens);
                        
                        currentContent.Clear();
                        accumulatedTokens = 0;
                    }
                    
                    // Split oversized block
                    await foreach (var splitChunk in SplitLargeBlockAsync(
                        blockText,
                        headerStack,
                        chunkIndex,
                        options,
                        ct))
                    {
                        // Every piece of the split gets the same overlap prefix. TokenCount is
                        // recounted because that prefix can push a piece past MaxTokens.
                        splitChunk.Content = string.IsNullOrEmpty(overlap) ? splitChunk.Content : overlap + splitChunk.Content;
                        splitChunk.TokenCount = _tokenCounter.CountTokens(splitChunk.Content);
                        (splitChunk.SourceStartPosition, splitChunk.SourceEndPosition) = (block.Span.Start, block.Span.End);
                        yield return splitChunk;
                        chunkIndex++;
                    }
                    
                    // The next chunk's source range starts after the split block.
                    chunkStartPosition = block.Span.End;
                }
                else
                {
                    // Check if adding this block would exceed the target
                    // A buffer of nothing but headings just appended is not flushed.
                    bool shouldEmitBeforeAdding = accumulatedTokens > 0 && pendingHeadingsAt != 0 &&
                        (accumulatedTokens + blockTokens) > options.TargetTokens;
                    
                    // Emitting here keeps chunks near TargetTokens; MaxTokens only caps a single
                    // block. Headings just appended stay for the block that follows them: the
                    // chunk ends before them, under the header path it was written under.
                    if (shouldEmitBeforeAdding)
                    {
                        var headingsKept = pendingHeadingsAt > 0;
                        var contentText = currentContent.ToString(0, headingsKept ? pendingHeadingsAt : currentContent.Length);
                        var endPosition = headingsKept ? pendingHeadingsStart : block.Span.Start;
                        var chunk = CreateChunk(
                            contentText,
                            headingsKept ? headersBeforePending : headerStack,
                            chunkIndex,
                            chunkStartPosition,
                            endPosition,
                            options,
                            overlap);
                        
                        // A chunk under MinTokens is not emitted; its text stays in the buffer
                        // and goes on with this block.
                        if (chunk != null)
                        {
                            chunkIndex++;
                            yield return chunk;

                            overlap = GetOverlapText(contentText, options.OverlapTokens);
                            currentContent.Remove(0, contentText.Length);
                            accumulatedTokens = headingsKept ? accumulatedTokens - tokensBeforePending : 0;
                            chunkStartPosition = endPosition;
                        }
                    }
                    
                    // Append raw markdown when toggle is on , plain text when off
                    var blockMemory = GetBlockMemory(block, markdown, options.PreserveMarkdown);
                    int blockTokenCount = _tokenCounter.CountTokens(blockMemory.Span);
                    
                    // Raw markdown can count more tokens than the plain text checked above, so a
                    // block that passed the first MaxTokens check can still be oversized here.
                    if (blockTokenCount > options.MaxTokens)
                    {
                        // Still oversized even after markdown extraction: flush then hard-split
                        if (accumulatedTokens > 0)
                        {
                            var contentText = currentContent.ToString();
                            var chunk = CreateChunk(
                                contentText,
                                headerStack,
                                chunkIndex,
                                chunkStartPosition,
                                block.Span.Start,
                                options,
                                overlap,
                                keepShort: true);
                            if (chunk != null)
                            {
                                chunkIndex++;
                                yield return chunk;
                            }
                            overlap = GetOverlapText(contentText, options.OverlapTokens);
                            currentContent.Clear();
                            accumulatedTokens = 0;
                        }
                        
                        await foreach (var splitChunk in SplitLargeBlockAsync(
                            blockMemory.ToString(),
                            headerStack,
                            chunkIndex,
                            options,
                            ct))
                        {
                            splitChunk.Content = string.IsNullOrEmpty(overlap) ? splitChunk.Content : overlap + splitChunk.Content;
                            splitChunk.TokenCount = _tokenCounter.CountTokens(splitChunk.Content);
                            (splitChunk.SourceStartPosition, splitChunk.SourceEndPosition) = (block.Span.Start, block.Span.End);
                            yield return splitChunk;
                            chunkIndex++;
                        }
                        
                        chunkStartPosition = block.Span.End;
                    }
                    else
                    {
                        // Appending the span avoids building an intermediate string for the slice.
                        currentContent.Append(blockMemory.Span);
                        currentContent.Append("\n\n"); // Separate blocks with double newline
                        // accumulatedTokens sums per-block counts and leaves out the "\n\n"
                        // separators and the overlap, so it only approximates the final chunk
                        // size.
                        accumulatedTokens += blockTokenCount;
                    }
                }
                pendingHeadingsAt = -1;
            }
        }

        // Emit final chunk if we have accumulated content
        if (accumulatedTokens > 0)
        {
            // No chunkIndex++ since this is the last chunk; the end position is the full markdown
            // length.
            var chunk = CreateChunk(
                currentContent.ToString(),
                headerStack,
                chunkIndex,
                chunkStartPosition,
                markdown.Length,
                options,
                overlap,
                keepShort: true);
            
            if (chunk != null)
            {
                yield return chunk;
            }
        }
    }
    
    /// <summary>
    /// Create a DocumentChunk from accumulated content.
    /// </summary>
    private DocumentChunk? CreateChunk(
        string content,
        Stack<(int level, string text)> headerStack,
        int chunkIndex,
        int startPosition,
        int endPosition,
        ChunkingOptions options,
        string overlap,
        bool keepShort = false)
    {
        // The token count includes the overlap prefix, so the MinTokens check below measures
        // overlap plus content.
        content = string.IsNullOrEmpty(overlap) ? content.Trim() : overlap + content.Trim();
        var tokenCount = _tokenCounter.CountTokens(content);
        
        // Skip chunks that are too small (unless it's the only chunk, or keepShort: no later chunk
        // can take the text)
        if (tokenCount < options.MinTokens && chunkIndex > 0 && !keepShort)
        {
            // Chunk index 0 is always kept, however small. On null callers keep the text in their
            // buffer for the next chunk; only a kept chunk takes an index.
            return null;
        }

        // Build context headers from stack (ordered from root to current)
        var contextHeaders = headerStack.Select(h => h.text).Reverse().ToList();

        // Stack enumerates from the top, so the Reverse above gives root-to-current order, e.g.
        // [Guide, Setup, Linux]. Keys set here overwrite same-named keys from DefaultMetadata.
        return new DocumentChunk
        {
            Content = content,
            TokenCount = tokenCount,
            ContextHeaders = contextHeaders,
            ChunkIndex = chunkIndex,
            SourceStartPosition = startPosition,
            SourceEndPosition = endPosition,
            StrategyUsed = Name,
            Metadata = new Dictionary<string, object>(options.DefaultMetadata)
            {
                ["headerDepth"] = headerStack.Count,
                ["hasStructure"] = true
            }
        };
    }
    
    /// <summary>
    /// Split a large block that exceeds MaxTokens using token-based splitting.
    /// </summary>
    private async IAsyncEnumerable<DocumentChunk> SplitLargeBlockAsync(
        string blockText,
        Stack<(int level, string text)> headerStack,
        int startChunkIndex,
        ChunkingOptions options,
        [EnumeratorCancellation] CancellationToken ct)
    {
        // Split the block into token-sized pieces
        foreach (var piece in _tokenCounter.SplitByTokens(blockText, options.MaxTokens, options.OverlapTokens))
        {
            ct.ThrowIfCancellationRequested();
            
            var pieceTokens = _tokenCounter.CountTokens(piece);
            
            // Create chunk from this piece
            var contextHeaders = headerStack.Select(h => h.text).Reverse().ToList();
            
            yield return new DocumentChunk
            {
                Content = piece.Trim(),
                TokenCount = pieceTokens,
                ContextHeaders = contextHeaders,
                ChunkIndex = startChunkIndex++,
                StrategyUsed = Name,
                Metadata = new Dictionary<string, object>(options.DefaultMetadata)
                {
                    ["headerDepth"] = headerStack.Count,
                    ["splitFromLargeBlock"] = true
                }
            };
            
            // SplitByTokens is enumerated synchronously, so this yields control between pieces.
            await Task.Yield(); // Allow other operations to proceed
        }
    }
    
    /// <summary>
    /// Check if we should emit a chunk at this heading.
    /// </summary>
    private bool ShouldEmitChunkAtHeader(int headingLevel, int accumulatedTokens, ChunkingOptions options)
    {
        // Must meet minimum tokens before emitting
        if (accumulatedTokens < options.MinTokensBeforeBoundary)
            return false;
        
        // Check if this heading level is a boundary
        return options.ChunkBoundaryHeaders.Contains(headingLevel);
    }
    
    /// <summary>
    /// Update the header stack to reflect current position in document.
    /// Pop headers of equal or lower level, then push new header.
    /// </summary>
    private static void UpdateHeaderStack(
        Stack<(int level, string text)> stack,
        int newLevel,
        string newText)
    {
        // Pop all headers at same or lower level (higher or equal number)
        while (stack.Count > 0 && stack.Peek().level >= newLevel)
        {
            // Example: stack H1 A, H2 B, H3 C and a new H2 D pops C and B, leaving A, D. A skipped
            // level (H1 then H3) just pushes, leaving no H2 entry.
            stack.Pop();
        }
        
        // Push current header
        stack.Push((newLevel, newText));
    }
    
    /// <summary>
    /// Return the raw markdown source slice for a block if preserveMarkdown is true
    /// (and source positions are valid), otherwise return extracted plain text.
    /// </summary>
    private static ReadOnlyMemory<char> GetBlockMemory(Block block, string originalMarkdown, bool preserveMarkdown)
    {
        if (preserveMarkdown)
        {
            var span = block.Span;
            // Falls back to plain text when the span lies outside the source; a valid slice is
            // returned without copying the string.
            if (span.Start >= 0 && span.End <= originalMarkdown.Length)
                return originalMarkdown.AsMemory(span.Start, span.Length);
        }
        return GetPlainTextFromBlock(block).AsMemory();
    }
    /// <summary>
    /// Extract plain text from a Markdown block.
    /// </summary>
    private static string GetPlainTextFromBlock(Block block)
    {
        var sb = new StringBuilder();
        
        switch (block)
        {
            case HeadingBlock heading:
                sb.Append(GetInlineText(heading.Inline));
                break;

            case ParagraphBlock paragraph:
                sb.Append(GetInlineText(paragraph.Inline));
                break;

            // List markers and numbering are dropped; each item's sub-blocks go on their own line,
            // recursing into nested lists.
            case ListBlock list:
                foreach (var item in list)
                {
                    if (item is ListItemBlock listItem)
                    {
                        foreach (var subBlock in listItem)
                        {
                            sb.AppendLine(GetPlainTextFromBlock(subBlock));
                        }
                    }
                }
                break;

            case QuoteBlock quote:
                foreach (var subBlock in quote)
                {
                    sb.AppendLine(GetPlainTextFromBlock(subBlock));
                }
                break;

            // FencedCodeBlock derives from CodeBlock, so this case must stay above the CodeBlock
            // case or it would never be reached.
            case FencedCodeBlock fenced:
                sb.Append(fenced.Lines.ToString());
                break;

            case CodeBlock code:
                sb.Append(code.Lines.ToString());
                break;

            case HtmlBlock html:
                sb.Append(html.Lines.ToString());
                break;

            case ThematicBreakBlock:
                sb.AppendLine("---");
                break;

            // Container blocks other than lists and quotes land here and yield empty text, because
            // only leaf blocks carry inlines.
            default:
                if (block is LeafBlock leaf && leaf.Inline != null)
                {
                    sb.Append(GetInlineText(leaf.Inline));
                }
                break;
        }

        return sb.ToString();
    }

    /// <summary>
    /// Extract plain text from inline elements.
    /// </summary>
    private static string GetInlineText(ContainerInline? inline)
    {
        if (inline == null)
            return string.Empty;

        var sb = new StringBuilder();
        
        foreach (var child in inline)
        {
            switch (child)
            {
                case LiteralInline literal:
                    sb.Append(literal.Content);
                    break;

                case CodeInline code:
                    sb.Append(code.Content);
                    break;

                case EmphasisInline emphasis:
                    sb.Append(GetInlineText(emphasis));
                    break;

                // Only the link text is kept; the URL is dropped.
                case LinkInline link:
                    sb.Append(GetInlineText(link));
                    break;

                case LineBreakInline:
                    sb.Append(' ');
                    break;

                // Leaf inlines not listed above, such as inline HTML, contribute nothing.
                default:
                    if (child is ContainerInline container)
                    {
                        sb.Append(GetInlineText(container));
                    }
                    break;
            }
        }

        return sb.ToString();
    }
    
    /// <summary>
    /// Get text that will be used as overlap for next chunk.
    /// </summary>
    private string GetOverlapText(string content, int overlapTokens)
    {
        if (string.IsNullOrEmpty(content) || overlapTokens <= 0)
            return string.Empty;

        var tokens = _tokenCounter.Encode(content);
        // If the content is no longer than the overlap, returning all of it would repeat the whole
        // previous chunk, so no overlap is used.
        if (tokens.Count <= overlapTokens)
            return string.Empty; // Content too small for overlap

        // Example: 500 content tokens with OverlapTokens 50 returns the decoded tokens 450 to 499.
        // Cutting at a token boundary can start mid-word.
        var overlapTokenArray = tokens.Skip(tokens.Count - overlapTokens).ToArray();
        return _tokenCounter.Decode(overlapTokenArray);
    }
    
    /// <summary>
    /// Check if markdown has sufficient structure for this strategy.
    /// </summary>
    private static bool HasSufficientStructure(string markdown)
    {
        try
        {
            // Nested headings count too; a parse failure means the strategy does not claim the
            // document.
            var document = Markdown.Parse(markdown, Pipeline);
            var headers = document.Descendants<HeadingBlock>().ToList();
            
            // Need at least a couple headers to be worthwhile
            return headers.Count >= 2;
        }
        catch
        {
            return false;
        }
    }
    
    /// <summary>
    /// Calculate confidence score based on document structure.
    /// </summary>
    private static double CalculateConfidence(
        MarkdownDocument document, 
        List<HeadingBlock> headers)
    {
        // The result ranges from 0.7 to 1.0; the bonuses add at most exactly 0.3, reached with two
        // or more headings covering H1, H2 and H3.
        double confidence = 0.7; // Base confidence for this strategy
        
        // Boost confidence based on header count
        var headerBonus = Math.Min(headers.Count / 10.0, 0.2);
        // Each heading adds 0.1, capped at 0.2, so two or more headings already earn the full
        // bonus.
        confidence += headerBonus;
        
        // Boost for well-structured documents (mix of header levels)
        var hasH1 = headers.Any(h => h.Level == 1);
        var hasH2 = headers.Any(h => h.Level == 2);
        var hasH3 = headers.Any(h => h.Level == 3);
        
        if (hasH1 && hasH2) confidence += 0.05;
        if (hasH2 && hasH3) confidence += 0.05;
        
        // Cap at 1.0
        return Math.Min(confidence, 1.0);
    }
    
    /// <summary>
    /// Calculate average number of content blocks between headers.
    /// </summary>
    private static double CalculateAverageBlocksBetweenHeaders(
        MarkdownDocument document,
        List<HeadingBlock> headers)
    {
        if (headers.Count <= 1)
            return document.Count; // All blocks are "between headers" if only one/zero headers
        
        var blocks = document.ToList();
        int blocksBetweenSum = 0;
        int headerCount = 0;
        
        // Count content blocks that follow a header
        for (int i = 0; i < blocks.Count; i++)
        {
            // Only top-level blocks are walked. Blocks before the first heading are not counted,
            // and if every heading is nested the result is 0.
            if (blocks[i] is HeadingBlock)
            {
                headerCount++;
            }
            else if (headerCount > 0)
            {
                blocksBetweenSum++;
            }
        }
        
        return headerCount > 0 ? (double)blocksBetweenSum / headerCount : 0;
    }
}
