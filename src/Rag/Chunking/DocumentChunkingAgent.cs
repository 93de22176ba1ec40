/*
 * Picks one chunking strategy per document and runs it, either collecting the chunks it yields or
 * streaming them. The constructor sorts the strategies by ascending Priority and fixes one of them
 * as the fallback. SelectStrategy validates the strategies against the markdown and doc type and
 * returns the winner's name. ProcessDocumentAsync and ProcessDocumentStreamAsync then look that
 * name up in the sorted list. ProcessDocumentAsync also gathers validation warnings, timing and
 * token totals, and reruns the fallback if the chosen strategy throws; the streaming method yields
 * chunks directly with no such retry.
 */
using System.Diagnostics;
using Microsoft.Extensions.Logging;
using ValdeMex.Rag.Chunking.Interfaces;
using ValdeMex.Rag.Chunking.Models;
using ValdeMex.Rag.Chunking.Strategies;

namespace ValdeMex.Rag.Chunking;

/// <summary>
/// Main agent that orchestrates document chunking using available strategies.
/// Handles strategy selection, validation, and fallback logic.
/// </summary>
public class DocumentChunkingAgent : IDocumentChunkingAgent
{
    /// <summary>
    /// Sorted ascending by Priority. OrderBy is stable, so strategies with equal Priority keep
    /// their given order, which decides both selection ties and lookups by name.
    /// </summary>
    private readonly IReadOnlyList<IChunkingStrategy> _strategies;
    /// <summary>
    /// This is the first RecursiveFallbackStrategy in the given, unsorted order; otherwise it is
    /// the last strategy as given, not the last after sorting. It is also in _strategies and can
    /// win selection normally.
    /// </summary>
    private readonly IChunkingStrategy _fallbackStrategy;
    private readonly ILogger<DocumentChunkingAgent>? _logger;

    /// <summary>
    /// Creates a new DocumentChunkingAgent with specified strategies.
    /// Strategies are ordered by priority; RecursiveFallbackStrategy (or the last given strategy) is the fallback.
    /// </summary>
    /// <param name="strategies">Available chunking strategies</param>
    /// <param name="logger">Optional logger for diagnostics</param>
    /// <exception cref="ArgumentNullException">Thrown if strategies is null</exception>
    /// <exception cref="ArgumentException">Thrown if strategies is empty</exception>
    public DocumentChunkingAgent(
        IEnumerable<IChunkingStrategy> strategies,
        ILogger<DocumentChunkingAgent>? logger = null)
    {
        ArgumentNullException.ThrowIfNull(strategies);

        // The input is materialized once, so the sequence is enumerated a single time and both the
        // sort and the fallback choice see the same items.
        var strategyList = strategies.ToList();
        if (strategyList.Count == 0)
        {
            throw new ArgumentException("At least one chunking strategy is required", nameof(strategies));
        }

        // Sort by priority (lower = higher priority)
        _strategies = strategyList
            .OrderBy(s => s.Priority)
            .ToList();

        // Identify fallback strategy (RecursiveFallbackStrategy, otherwise the last given strategy)
        _fallbackStrategy = strategyList.FirstOrDefault(s => s is RecursiveFallbackStrategy)
            ?? strategyList.Last();

        _logger = logger;
    }

    /// <summary>
    /// Processes a document and returns chunked results with metadata.
    /// Selects strategy based on docType, validates, and falls back if needed.
    /// </summary>
    public async Task<ChunkingResult> ProcessDocumentAsync(
        string markdown,
        string docType,
        ChunkingOptions? options = null,
        CancellationToken ct = default)
    {
        // These options only affect execution; SelectStrategy validates with its own default
        // options, so caller settings never change which strategy is chosen.
        options ??= new ChunkingOptions();
        var stopwatch = Stopwatch.StartNew();
        var warnings = new List<string>();

        // Handle empty document
        if (string.IsNullOrWhiteSpace(markdown))
        {
            // Blank or whitespace-only input returns before any strategy runs, so there are no
            // validation warnings and the strategy name is "None".
            return new ChunkingResult
            {
                Chunks = [],
                TotalTokens = 0,
                StrategyUsed = "None",
                ProcessingTimeMs = 0,
                Warnings = ["Empty document provided"]
            };
        }

        // Step 1: Select strategy
        var selection = SelectStrategy(markdown, docType);
        // Each validation warning gets its strategy name as a prefix. For example, warning "w"
        // from a strategy named "A" becomes "[A] w".
        warnings.AddRange(selection.ValidationResults
            .Where(kvp => kvp.Value.Warnings.Any())
            .SelectMany(kvp => kvp.Value.Warnings.Select(w => $"[{kvp.Key}] {w}")));

        _logger?.LogInformation(
            "Selected strategy '{Strategy}' for docType '{DocType}' (confidence: {Confidence:F2}, fallback: {IsFallback})",
            selection.SelectedStrategy, docType, selection.Confidence, selection.IsFallback);

        // Step 2: Get the selected strategy
        var strategy = _strategies.FirstOrDefault(s => s.Name == selection.SelectedStrategy)
            ?? _fallbackStrategy;

        // Step 3: Execute chunking
        var chunks = new List<DocumentChunk>();
        var totalTokens = 0;

        try
        {
            // Chunks are buffered as they arrive. If the strategy throws partway through, the
            // chunks collected so far are discarded below.
            await foreach (var chunk in strategy.ExecuteAsync(markdown, options, ct).ConfigureAwait(false))
            {
                chunks.Add(chunk);
                totalTokens += chunk.TokenCount;
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // The catch filter excludes cancellation, so an OperationCanceledException propagates
            // without any fallback attempt.
            _logger?.LogWarning(ex, "Strategy '{Strategy}' failed, attempting fallback", strategy.Name);

            // If primary strategy failed and it wasn't the fallback, try fallback
            if (strategy != _fallbackStrategy)
            {
                warnings.Add($"Primary strategy '{strategy.Name}' failed: {ex.Message}. Using fallback.");
                // Drops the chunks and tokens the failed strategy had already produced, so the
                // result holds only fallback output.
                chunks.Clear();
                totalTokens = 0;

                // This run is outside the try, so an exception from the fallback escapes to the
                // caller.
                await foreach (var chunk in _fallbackStrategy.ExecuteAsync(markdown, options, ct).ConfigureAwait(false))
                {
                    chunks.Add(chunk);
                    totalTokens += chunk.TokenCount;
                }

                // Updating the selection makes the result report the strategy that actually
                // produced the chunks, not the one first chosen.
                selection.SelectedStrategy = _fallbackStrategy.Name;
                selection.IsFallback = true;
            }
            else
            {
                // The strategy that failed was already the fallback, so nothing is left to try;
                // the original exception is rethrown with its stack trace.
                throw;
            }
        }

        // Only reached on success; when an exception escapes, no result is returned.
        stopwatch.Stop();

        // Add any warnings about empty results
        if (chunks.Count == 0)
        {
            // Also reached when a strategy finishes normally without yielding anything.
            warnings.Add("No chunks produced - document may be too small or malformed");
        }

        return new ChunkingResult
        {
            Chunks = chunks,
            TotalTokens = totalTokens,
            StrategyUsed = selection.SelectedStrategy,
            UsedFallback = selection.IsFallback,
            ProcessingTimeMs = stopwatch.ElapsedMilliseconds,
            Warnings = warnings
        };
    }

    /// <summary>
    /// Processes a document and streams chunks as they are produced.
    /// </summary>
    public async IAsyncEnumerable<DocumentChunk> ProcessDocumentStreamAsync(
        string markdown,
        string docType,
        ChunkingOptions? options = null,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct = default)
    {
        options ??= new ChunkingOptions();

        if (string.IsNullOrWhiteSpace(markdown))
        {
            // Blank input gives an empty sequence, not an error.
            yield break;
        }

        // Select strategy
        var selection = SelectStrategy(markdown, docType);
        // The name is looked up in priority order, so if names collide, the lowest-Priority
        // strategy with that name runs. A name with no match runs the fallback.
        var strategy = _strategies.FirstOrDefault(s => s.Name == selection.SelectedStrategy)
            ?? _fallbackStrategy;

        // Execute chunking
        await foreach (var chunk in strategy.ExecuteAsync(markdown, options, ct).ConfigureAwait(false))
        {
            // Unlike ProcessDocumentAsync, a failure here is not retried with the fallback. It
            // reaches the consumer mid-stream, after some chunks may already have been yielded.
            yield return chunk;
        }
    }

    /// <summary>
    /// Selects the best strategy for a given document type.
    /// </summary>
    public StrategySelectionResult SelectStrategy(string markdown, string docType)
    {
        // Keyed by strategy name, so a later strategy with the same name overwrites an earlier
        // entry.
        var validationResults = new Dictionary<string, StrategyValidationResult>();

        // Handle empty document
        if (string.IsNullOrWhiteSpace(markdown))
        {
            // This path sets no ValidationResults.
            return new StrategySelectionResult
            {
                SelectedStrategy = _fallbackStrategy.Name,
                IsFallback = true,
                Confidence = 0.0,
                Reason = "Empty document"
            };
        }

        // For simple document types, prefer fallback strategy
        if (DocumentTypes.SimpleTypes.Contains(docType))
        {
            // For simple types the fallback is used even if its validation is invalid. IsFallback
            // is false because it was chosen by preference, not because other strategies failed.
            var fallbackValidation = _fallbackStrategy.Validate(markdown, new ChunkingOptions());
            validationResults[_fallbackStrategy.Name] = fallbackValidation;
            return new StrategySelectionResult
            {
                SelectedStrategy = _fallbackStrategy.Name,
                IsFallback = false,
                Confidence = fallbackValidation.Confidence,
                Reason = $"Document type '{docType}' prefers simple chunking",
                ValidationResults = validationResults
            };
        }

        // Find best strategy
        IChunkingStrategy? bestStrategy = null;
        // Starting at 0.0 means a valid strategy needs a confidence above zero to be taken. One
        // within 0.001 of zero also qualifies if its Priority is below int.MaxValue.
        double bestConfidence = 0.0;
        var bestReason = string.Empty;

        foreach (var strategy in _strategies)
        {
            // Skip strategies that can't handle this doc type
            if (!strategy.CanHandle(docType, markdown))
            {
                validationResults[strategy.Name] = StrategyValidationResult.Invalid(
                    $"Strategy does not handle docType '{docType}'");
                continue;
            }

            // Validation runs with default options, so the score reflects the document and not the
            // caller's settings.
            var validation = strategy.Validate(markdown, new ChunkingOptions());
            validationResults[strategy.Name] = validation;

            // Worked tie: A (Priority 1, confidence 0.80) is followed by B (Priority 2, confidence
            // 0.80). B is not higher and 2 is not below 1, so A stays. If B had 0.81 it would
            // replace A. Because the list is sorted, the priority clause cannot displace an
            // earlier pick; it only admits a first candidate whose confidence is about zero.
            if (validation.IsValid)
            {
                // Prefer higher confidence
                if (validation.Confidence > bestConfidence ||
                    (Math.Abs(validation.Confidence - bestConfidence) < 0.001 && 
                     strategy.Priority < (bestStrategy?.Priority ?? int.MaxValue)))
                {
                    bestStrategy = strategy;
                    bestConfidence = validation.Confidence;
                    bestReason = $"Best confidence ({validation.Confidence:F2}) for docType '{docType}'";
                }
            }
        }

        // Fallback if no strategy validated
        if (bestStrategy == null)
        {
            // Reached when no strategy both handled the doc type and validated. The fallback's own
            // validation replaces any loop entry under its name, and its confidence is reported
            // even if it is invalid.
            var fallbackValidation = _fallbackStrategy.Validate(markdown, new ChunkingOptions());
            validationResults[_fallbackStrategy.Name] = fallbackValidation;
            return new StrategySelectionResult
            {
                SelectedStrategy = _fallbackStrategy.Name,
                IsFallback = true,
                Confidence = fallbackValidation.Confidence,
                Reason = "No strategy validated successfully - using fallback",
                ValidationResults = validationResults
            };
        }

        // IsFallback is also true when the fallback itself won the loop on confidence.
        return new StrategySelectionResult
        {
            SelectedStrategy = bestStrategy.Name,
            IsFallback = bestStrategy == _fallbackStrategy,
            Confidence = bestConfidence,
            Reason = bestReason,
            ValidationResults = validationResults
        };
    }

    /// <summary>
    /// Gets information about registered strategies.
    /// </summary>
    public IReadOnlyList<StrategyInfo> GetRegisteredStrategies()
    {
        // Listed in sorted priority order.
        return _strategies.Select(s => new StrategyInfo
        {
            Name = s.Name,
            Priority = s.Priority,
            Description = GetStrategyDescription(s),
            SupportedDocTypes = GetSupportedDocTypes(s)
        }).ToList();
    }

    /// <summary>
    /// Matching is by runtime type, so subclasses of the two built-in strategies get the same
    /// descriptions.
    /// </summary>
    private static string GetStrategyDescription(IChunkingStrategy strategy) => strategy switch
    {
        MarkdownStructureStrategy => "Structure-aware chunking using Markdig AST. Best for normative documents, legal texts, and structured documentation.",
        RecursiveFallbackStrategy => "Recursive text splitting with multiple separators. Universal fallback for any document type.",
        _ => $"Custom strategy: {strategy.Name}"
    };

    /// <summary>
    /// Other strategy types report an empty list, because what they accept is only expressed
    /// through CanHandle.
    /// </summary>
    private static IReadOnlyList<string> GetSupportedDocTypes(IChunkingStrategy strategy) => strategy switch
    {
        MarkdownStructureStrategy => DocumentTypes.StructuredTypes.ToList(),
        RecursiveFallbackStrategy => ["All types (fallback)"],
        _ => []
    };
}
