/*
 * Counts, encodes, decodes, truncates and splits text by tokens, using a Tiktoken tokenizer from
 * Microsoft.ML.Tokenizers. Every instance takes its tokenizer from a process-wide cache keyed by
 * the name passed in, so instances built with the same name share one tokenizer object. Null or
 * empty text gives a zero count, an empty array or an empty string instead of an error.
 */
using System.Collections.Concurrent;
using Microsoft.ML.Tokenizers;
using ValdeMex.Rag.Chunking.Interfaces;
namespace ValdeMex.Rag.Chunking.Services;

public class TokenCounterService : ITokenCounter
{
    private readonly Tokenizer _tokenizer;
    private readonly string _modelName;

    public TokenCounterService(string modelName = "cl100k_base")
    {
        // Only a null name throws here; an unrecognised name is accepted and mapped to the default
        // tokenizer.
        _modelName = modelName ?? throw new ArgumentNullException(nameof(modelName));
        _tokenizer = GetOrCreateTokenizer(modelName);
    }

    public string ModelName => _modelName;

    public int CountTokens(string text)
    {
        if (string.IsNullOrEmpty(text))
            return 0;

        // Encodes to ids and counts them, while the span overload below asks the tokenizer to
        // count directly.
        return _tokenizer.EncodeToIds(text).Count;
    }

    public int CountTokens(ReadOnlySpan<char> text)
    {
        if (text.IsEmpty)
            return 0;

        return _tokenizer.CountTokens(text);
    }

    /// <summary>
    /// Runs synchronously and checks cancellation once, before counting starts.
    /// </summary>
    public ValueTask<int> CountTokensAsync(string text, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        return ValueTask.FromResult(CountTokens(text));
    }

    public IReadOnlyList<int> Encode(string text)
    {
        if (string.IsNullOrEmpty(text))
            return Array.Empty<int>();

        return _tokenizer.EncodeToIds(text).ToArray();
    }

    public string Decode(IReadOnlyList<int> tokens)
    {
        if (tokens == null || tokens.Count == 0)
            return string.Empty;

        return _tokenizer.Decode(tokens) ?? string.Empty;
    }

    public string TruncateToTokenLimit(string text, int maxTokens)
    {
        if (string.IsNullOrEmpty(text) || maxTokens <= 0)
            return string.Empty;

        // If the text is within the limit it is returned unchanged, not re-decoded. Otherwise, 10
        // tokens with maxTokens 4 give the decoded text of the first 4 tokens.
        var allTokens = _tokenizer.EncodeToIds(text);

        if (allTokens.Count <= maxTokens)
            return text;

        var tokensToKeep = allTokens.Take(maxTokens).ToArray();
        return _tokenizer.Decode(tokensToKeep) ?? string.Empty;
    }

    /// <summary>
    /// An iterator, so the argument checks run on the first enumeration, not at call time. Null or
    /// empty text returns before those checks, so bad arguments paired with empty text never throw.
    /// </summary>
    public IEnumerable<string> SplitByTokens(string text, int tokensPerSegment, int overlap = 0)
    {
        if (string.IsNullOrEmpty(text))
            yield break;

        if (tokensPerSegment <= 0)
            throw new ArgumentOutOfRangeException(nameof(tokensPerSegment), "Must be positive");

        if (overlap < 0)
            throw new ArgumentOutOfRangeException(nameof(overlap), "Cannot be negative");

        if (overlap >= tokensPerSegment)
            throw new ArgumentException("Overlap must be less than tokensPerSegment");

        var allTokens = _tokenizer.EncodeToIds(text).ToArray();

        if (allTokens.Length == 0)
            yield break;

        // The checks above guarantee step is at least 1. With 10 tokens, segment 4 and overlap 1,
        // step is 3: segments start at 0, 3 and 6, and the third reaches token 10, which ends the
        // loop.
        var step = tokensPerSegment - overlap;
        var position = 0;

        while (position < allTokens.Length)
        {
            var tokensSegment = allTokens
                .Skip(position)
                .Take(tokensPerSegment)
                .ToArray();
            var segmentText = _tokenizer.Decode(tokensSegment);

            // Whitespace-only segments are skipped, so fewer segments than positions may be
            // yielded.
            if (!string.IsNullOrWhiteSpace(segmentText))
            {
                yield return segmentText;
            }

            // A segment that reached the last token ends the split; the next one would hold only
            // overlap tokens already in this segment.
            if (position + tokensPerSegment >= allTokens.Length)
                break;

            position += step;

            if (step <= 0)
                break;
        }
    }

    public int[] CountTokensBatch(IEnumerable<string> texts)
    {
        return texts.Select(CountTokens).ToArray();
    }

    public static int EstimateTokens(string text)
    {
        if (string.IsNullOrEmpty(text))
            return 0;

        var wordCount = text.Split(new[] { ' ', '\n', '\r', '\t' },
            StringSplitOptions.RemoveEmptyEntries).Length;
        // A rough estimate at 1.3 tokens per word, with the fraction dropped: 10 words give 13 and
        // a single word gives 1.
        return (int)(wordCount * 1.3);
    }

    public (int Count, IReadOnlyList<int> Tokens) CountAndEncode(string text)
    {
        if (string.IsNullOrEmpty(text))
            return (0, Array.Empty<int>());

        var tokens = _tokenizer.EncodeToIds(text).ToArray();
        return (tokens.Length, tokens);
    }

    private static readonly ConcurrentDictionary<string, Tokenizer> TokenizerCache = new();

    private static Tokenizer GetOrCreateTokenizer(string modelName)
    {
        // The cache key is the name exactly as given, but the switch compares it lowercased. So
        // "CL100K_BASE" and "cl100k_base" become two cache entries holding the same kind of
        // tokenizer, and any unlisted name gets the cl100k_base mapping.
        return TokenizerCache.GetOrAdd(modelName, name =>
        {
            return name.ToLowerInvariant() switch
            {
                "cl100k_base" => TiktokenTokenizer.CreateForModel("gpt-4"),
                "o200k_base" => TiktokenTokenizer.CreateForModel("gpt-4o"),
                "p50k_base" => TiktokenTokenizer.CreateForModel("text-davinci-003"),
                "r50k_base" => TiktokenTokenizer.CreateForModel("davinci"),
                _ => TiktokenTokenizer.CreateForModel("gpt-4")
            };
        });
    }

    public static TokenCounterService ForGPT4() => new TokenCounterService("cl100k_base");
    public static TokenCounterService ForGPT4o() => new TokenCounterService("o200k_base");
}
