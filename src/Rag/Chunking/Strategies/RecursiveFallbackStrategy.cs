using ValdeMex.Rag.Chunking.Interfaces;
using ValdeMex.Rag.Chunking.Models;
using System.Runtime.CompilerServices;
using System.Text;

namespace ValdeMex.Rag.Chunking.Strategies
{
    /// <summary>
    /// Fallback strategy that recursively splits text by progressively smaller separators.
    /// 
    /// Algorithm:
    /// 1. Try to split by each separator in order: "\n\n" → "\n" → ". " → etc.
    /// 2. If a chunk is still too large, recursively split with smaller separators
    /// 3. Merge small chunks to ensure MinTokens is respected
    /// 
    /// Works for any document type as last resort.
    /// </summary>
    public class RecursiveFallbackStrategy : IChunkingStrategy
    {
        private readonly ITokenCounter _tokenCounter;

        /// <summary>
        /// Ordered coarsest to finest. GetSmallerSeparators relies on this order and on the entries
        /// being distinct, and "\n\n" must precede "\n" or paragraphs would be split as lines.
        /// </summary>
        private static readonly string[] Separators = new[]
        {
            "\n\n",      // Paragraphs
            "\n",        // Lines
            ". ",        // Sentences
            "! ",
            "? ",
            "; ",
            ", ",        // Clauses
            " "          // Words (last resort)
        };

        public RecursiveFallbackStrategy(ITokenCounter tokenCounter)
        {
            _tokenCounter = tokenCounter ?? throw new ArgumentNullException(nameof(tokenCounter));
        }

        public string Name => "RecursiveFallback";
        public int Priority => 100; // Highest number = lowest priority (fallback)

        /// <summary>
        /// Fallback strategy can handle any non-empty document.
        /// </summary>
        public bool CanHandle(string docType, string markdown) => !string.IsNullOrWhiteSpace(markdown);

        /// <summary>
        /// Validates that the document has content to chunk.
        /// </summary>
        public StrategyValidationResult Validate(string markdown, ChunkingOptions options)
        {
            if (string.IsNullOrWhiteSpace(markdown))
            {
                return StrategyValidationResult.Invalid("Markdown content is empty");
            }

            var totalTokens = _tokenCounter.CountTokens(markdown);
            var warnings = new List<string>();

            // Too few tokens is only a warning; the result stays valid.
            if (totalTokens < options.MinTokens)
            {
                warnings.Add($"Document has only {totalTokens} tokens, below minimum of {options.MinTokens}");
            }

            // Estimate only: 2500 tokens with MaxTokens 1000 gives 3. Merging and overlap change
            // the real count.
            var estimatedChunks = Math.Ceiling((double)totalTokens / options.MaxTokens);
            var result = StrategyValidationResult.Valid(0.5); // Low confidence score since it's a fallback
            result.Warnings = warnings;
            result.StructureInfo = new Dictionary<string, object>
            {
                ["TotalTokens"] = totalTokens,
                ["EstimatedChunks"] = estimatedChunks,
                ["HasParagraphs"] = markdown.Contains("\n\n"),
                ["HasLineBreaks"] = markdown.Contains("\n")
            };

            return result;
        }

        /// <summary>
        /// Executes recursive fallback chunking.
        /// </summary>
        public async IAsyncEnumerable<DocumentChunk> ExecuteAsync(
            string markdown,
            ChunkingOptions options,
            [EnumeratorCancellation] CancellationToken ct = default)
        {
            if (string.IsNullOrWhiteSpace(markdown))
            {
                yield break;
            }

            var chunkIndex = 0;
            StringBuilder bufferBuilder = new StringBuilder();
            // How much of the buffer is only the overlap carried from the last emitted chunk.
            var overlapLength = 0;

            await foreach (var chunk in SplitRecursivelyAsync(markdown, options, Separators, ct).ConfigureAwait(false))
            {
                ct.ThrowIfCancellationRequested();
                
                // Parent chunks are passed through without merging
                if (chunk.IsParentChunk)
                {
                    // Parents leave the buffer untouched, so buffered small text carries past a
                    // parent into the next child. Parents still take a ChunkIndex from the same
                    // counter.
                    chunk.Content = chunk.Content.Trim();
                    chunk.TokenCount = _tokenCounter.CountTokens(chunk.Content);
                    chunk.ChunkIndex = chunkIndex++;
                    chunk.StrategyUsed = Name;
                    yield return chunk;
                    continue;
                }

                // If chunk is too small, try to merge with buffer before yielding
                var potentialContent = bufferBuilder.Length > 0 
                    ? bufferBuilder + chunk.Content 
                    : chunk.Content;

                // Small chunks are buffered until buffer plus chunk reaches MinTokens, so an
                // emitted chunk can exceed MaxTokens by up to the buffered amount.
                if (_tokenCounter.CountTokens(potentialContent) < options.MinTokens)
                {
                    // Keep accumulating in buffer
                    bufferBuilder.Append(chunk.Content);
                    continue;
                }

                // Flush and yield buffered content with current chunk
                chunk.Content = potentialContent.Trim();
                // Recounted because joining and trimming change the count relative to the summed
                // piece counts.
                chunk.TokenCount = _tokenCounter.CountTokens(chunk.Content);
                chunk.ChunkIndex = chunkIndex++;
                chunk.StrategyUsed = Name;
                yield return chunk;

                // Clear buffer
                bufferBuilder.Clear();

                // Add overlap for next chunk
                if (options.OverlapTokens > 0)
                {
                    // The next chunk starts with the last OverlapTokens tokens of this one, then a
                    // space before its own text. If this chunk has no more tokens than that, all
                    // of it is repeated.
                    var overlapText = GetOverlapText(chunk.Content, options.OverlapTokens);
                    bufferBuilder.Append(overlapText).Append(' ');
                    overlapLength = bufferBuilder.Length;
                }
            }

            // Don't forget remaining buffer (an overlap alone repeats text already emitted)
            if (bufferBuilder.Length > overlapLength)
            {
                var finalContent = bufferBuilder.ToString().Trim();
                // Leftover under MinTokens is yielded too: it is the document's last text, with no
                // later chunk to merge into.
                var finalTokens = _tokenCounter.CountTokens(finalContent);
                
                // Only yield if more than whitespace follows the carried overlap
                if (!string.IsNullOrWhiteSpace(bufferBuilder.ToString(overlapLength, bufferBuilder.Length - overlapLength)))
                {
                    yield return new DocumentChunk
                    {
                        Content = finalContent,
                        TokenCount = finalTokens,
                        ChunkIndex = chunkIndex,
                        StrategyUsed = Name,
                        Metadata = new Dictionary<string, object>(options.DefaultMetadata)
                    };
                }
            }
        }

        /// <summary>
        /// Recursively splits text using progressively finer separators.
        /// </summary>
        private async IAsyncEnumerable<DocumentChunk> SplitRecursivelyAsync(
            string text,
            ChunkingOptions options,
            string[] separators,
            [EnumeratorCancellation] CancellationToken ct,
            Guid? currentParentId = null,
            bool parentAlreadyYielded = false)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                yield break;
            }

            var textTokens = _tokenCounter.CountTokens(text);

            // Small-to-Big Parent Block Generation
            var maxParentTokens = options.EnableSmallToBig 
                ? (options.MaxTokens * options.ParentTokensMultiplier)
                : options.MaxTokens;

            // A parent is emitted only for text between MaxTokens (exclusive) and MaxTokens ×
            // ParentTokensMultiplier, e.g. 1001–3000 with 1000 and 3. Larger text gets no parent
            // here: its pieces are grouped up to the parent size below, and each group becomes a
            // parent deeper down. Once a parent is out, the flag stops nested parents below it.
            if (options.EnableSmallToBig && !parentAlreadyYielded && textTokens > options.MaxTokens && textTokens <= maxParentTokens)
            {
                var parentChunk = new DocumentChunk
                {
                    Id = Guid.NewGuid(),
                    Content = text,
                    TokenCount = textTokens,
                    IsParentChunk = true,
                    Metadata = new Dictionary<string, object>(options.DefaultMetadata)
                };

                // The parent is yielded before any of its children, so the ParentId target always
                // appears first.
                yield return parentChunk;
                currentParentId = parentChunk.Id;
                parentAlreadyYielded = true;
            }

            // If text fits within limit, return as a small (or standard) chunk
            if (textTokens <= options.MaxTokens)
            {
                yield return new DocumentChunk
                {
                    Id = Guid.NewGuid(),
                    ParentId = currentParentId,
                    IsParentChunk = false,
                    Content = text,
                    TokenCount = textTokens,
                    Metadata = new Dictionary<string, object>(options.DefaultMetadata)
                };
                yield break;
            }

            // No separators left - must split by characters
            if (separators.Length == 0)
            {
                // Reached when even " " produced nothing usable, or GetSmallerSeparators returned
                // none.
                await foreach (var chunk in SplitByCharactersAsync(text, options, ct, currentParentId, parentAlreadyYielded))
                {
                    yield return chunk;
                }
                yield break;
            }

            var currentSeparator = separators[0];
            
            // If separator not found in text, try next separator
            if (!text.Contains(currentSeparator))
            {
                // Slicing drops the separator just tried, so each level of recursion moves
                // strictly toward character splitting.
                await foreach (var chunk in SplitRecursivelyAsync(text, options, separators[1..], ct, currentParentId, parentAlreadyYielded))
                {
                    yield return chunk;
                }
                yield break;
            }

            // Split by current separator
            var pieces = SplitKeepingSeparator(text, currentSeparator);
            
            // Contains alone is not enough: "abc. " splits into the single piece "abc. ", so a
            // separator found only at the end also falls through to the next one.
            if (pieces.Count <= 1)
            {
                // Separator didn't split anything, try next separator
                await foreach (var chunk in SplitRecursivelyAsync(text, options, separators[1..], ct, currentParentId, parentAlreadyYielded))
                {
                    yield return chunk;
                }
                yield break;
            }

            // Accumulate pieces until we reach MaxTokens (the parent size while a parent is due)
            var groupLimit = options.EnableSmallToBig && !parentAlreadyYielded ? maxParentTokens : options.MaxTokens;
            var accumulator = new StringBuilder();
            var accumulatedTokens = 0;

            foreach (var piece in pieces)
            {
                ct.ThrowIfCancellationRequested();

                var pieceTokens = _tokenCounter.CountTokens(piece);

                // If adding this piece would exceed limit, yield accumulated content
                if (accumulatedTokens > 0 && accumulatedTokens + pieceTokens > groupLimit)
                {
                    var content = accumulator.ToString();
                    
                    // Check if we need to recursively split the accumulated content
                    if (accumulatedTokens > options.MaxTokens)
                    {
                        // Content is too big, recursively split with smaller separator
                        await foreach (var chunk in SplitRecursivelyAsync(content, options, GetSmallerSeparators(currentSeparator, separators), ct, currentParentId, parentAlreadyYielded))
                        {
                            yield return chunk;
                        }
                    }
                    else
                    {
                        yield return new DocumentChunk
                        {
                            Id = Guid.NewGuid(),
                            ParentId = currentParentId,
                            Content = content,
                            TokenCount = accumulatedTokens,
                            Metadata = new Dictionary<string, object>(options.DefaultMetadata)
                        };
                    }

                    accumulator.Clear();
                    accumulatedTokens = 0;
                }

                // If single piece exceeds limit, recursively split it
                if (pieceTokens > groupLimit)
                {
                    // Flush accumulator first
                    if (accumulator.Length > 0)
                    {
                        yield return new DocumentChunk
                        {
                            Id = Guid.NewGuid(),
                            ParentId = currentParentId,
                            Content = accumulator.ToString(),
                            TokenCount = accumulatedTokens,
                            Metadata = new Dictionary<string, object>(options.DefaultMetadata)
                        };
                        accumulator.Clear();
                        accumulatedTokens = 0;
                    }

                    // Recursively split large piece
                    await foreach (var chunk in SplitRecursivelyAsync(piece, options, GetSmallerSeparators(currentSeparator, separators), ct, currentParentId, parentAlreadyYielded))
                    {
                        yield return chunk;
                    }
                    // Without continue the oversized piece would also be appended to the
                    // accumulator.
                    continue;
                }

                // Add piece to accumulator
                accumulator.Append(piece);
                accumulatedTokens += pieceTokens;
            }

            // Flush remaining accumulated content
            if (accumulator.Length > 0)
            {
                var content = accumulator.ToString();
                
                if (accumulatedTokens > options.MaxTokens)
                {
                    await foreach (var chunk in SplitRecursivelyAsync(content, options, GetSmallerSeparators(currentSeparator, separators), ct, currentParentId, parentAlreadyYielded))
                    {
                        yield return chunk;
                    }
                }
                else
                {
                    yield return new DocumentChunk
                    {
                        Id = Guid.NewGuid(),
                        ParentId = currentParentId,
                        Content = content,
                        TokenCount = accumulatedTokens,
                        Metadata = new Dictionary<string, object>(options.DefaultMetadata)
                    };
                }
            }
        }

        /// <summary>
        /// Last resort: splits by characters when nothing else works.
        /// </summary>
        private async IAsyncEnumerable<DocumentChunk> SplitByCharactersAsync(
            string text,
            ChunkingOptions options,
            [EnumeratorCancellation] CancellationToken ct,
            Guid? parentId = null,
            bool parentAlreadyYielded = false)
        {
            var charsPerToken = 4; // Approximate
            // Assumes about 4 characters per token: MaxTokens 500 gives 2000-character slices,
            // which are then checked with the real counter.
            var targetCharLength = options.MaxTokens * charsPerToken;
            
            var i = 0;
            while (i < text.Length)
            {
                ct.ThrowIfCancellationRequested();
                
                var length = Math.Min(targetCharLength, text.Length - i);
                var chunk = text.Substring(i, length);
                var chunkTokens = _tokenCounter.CountTokens(chunk);

                // Safety check - if still too big, reduce
                while (chunkTokens > options.MaxTokens && chunk.Length > 10)
                {
                    // Each pass keeps 90% of the slice. It only runs above 10 characters, so the
                    // slice never reaches zero length and i always advances. A slice of 10
                    // characters or fewer is emitted even if still over MaxTokens.
                    chunk = chunk.Substring(0, (int)(chunk.Length * 0.9));
                    chunkTokens = _tokenCounter.CountTokens(chunk);
                }

                yield return new DocumentChunk
                {
                    Id = Guid.NewGuid(),
                    ParentId = parentId,
                    Content = chunk,
                    TokenCount = chunkTokens,
                    Metadata = new Dictionary<string, object>(options.DefaultMetadata)
                };

                i += chunk.Length;
                // This is the only point where the splitting actually yields the thread;
                // everything else runs synchronously inside the await foreach loops.
                await Task.Yield();
            }
        }

        /// <summary>
        /// Splits a string by separator while keeping the separator attached.
        /// </summary>
        private static List<string> SplitKeepingSeparator(string text, string separator)
        {
            var result = new List<string>();
            var pieces = text.Split(new[] { separator }, StringSplitOptions.None);
            
            for (int i = 0; i < pieces.Length; i++)
            {
                var piece = pieces[i];
                
                // Add separator back (except for last piece)
                if (i < pieces.Length - 1)
                {
                    // Re-attaching the separator to every piece but the last means the pieces
                    // concatenate back to the exact input, so no text is lost between chunks.
                    piece += separator;
                }
                
                // Only the last piece can be empty, when the text ends with the separator: "a. b.
                // " gives "a. " and "b. ".
                if (!string.IsNullOrEmpty(piece))
                {
                    result.Add(piece);
                }
            }
            
            return result;
        }

        /// <summary>
        /// Gets smaller separators for recursive splitting.
        /// </summary>
        private static string[] GetSmallerSeparators(string currentSeparator, string[] allSeparators)
        {
            // The array passed in always starts with currentSeparator, so this returns everything
            // after it. Past the last entry (" ") it returns an empty array, which sends the text
            // to character splitting.
            var currentIndex = Array.IndexOf(allSeparators, currentSeparator);
            if (currentIndex < 0 || currentIndex >= allSeparators.Length - 1)
            {
                return Array.Empty<string>();
            }
            
            return allSeparators.Skip(currentIndex + 1).ToArray();
        }

        /// <summary>
        /// Gets overlap text from the end of content.
        /// </summary>
        private string GetOverlapText(string content, int overlapTokens)
        {
            if (string.IsNullOrEmpty(content) || overlapTokens <= 0)
            {
                return string.Empty;
            }

            var tokenIds = _tokenCounter.Encode(content);
            if (tokenIds.Count <= overlapTokens)
            {
                return content;
            }

            // For 120 tokens and OverlapTokens 20 this keeps tokens 100–119 and decodes them back
            // to text.
            var overlapTokenIds = tokenIds.Skip(tokenIds.Count - overlapTokens).ToArray();
            return _tokenCounter.Decode(overlapTokenIds);
        }
    }
}
