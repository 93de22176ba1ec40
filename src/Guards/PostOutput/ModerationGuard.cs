/*
 * Scores a model response for offensive, violent, aggressive or biased wording and fails it once
 * enough signals add up. ValidateAsync lowercases the content once, then collects hits from a
 * fixed word list, a violent-verb regex, a count of all-caps words in the original text and, if
 * enabled, two bias regexes. Each hit becomes one entry in detectedPatterns, and the score is the
 * entry count times 0.15, capped at 1.0, compared with the constructor's threshold. At or above
 * the threshold the result is a Critical failure; below it, a pass that still carries any hits as
 * metadata.
 */
using ValdeMex.Guards.Interfaces;
using ValdeMex.Guards.Models;

namespace ValdeMex.Guards.PostOutput;

/// <summary>
/// Post-output guard that checks response content for moderation issues
/// (toxicity, violence, unsafe content, etc.)
/// </summary>
public class ModerationGuard : IPostOutputGuard
{
    public string Name => "Moderation";
    public string Description => "Detecta contenido tóxico, ofensivo o inapropiado";
    public int Priority => 20;
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// Compared with the score; with the default 0.7 it takes five entries (5 × 0.15 = 0.75), since
    /// four give only 0.6.
    /// </summary>
    private readonly double _threshold;
    /// <summary>
    /// Becomes the FailureAction of a failing result; by default Retry.
    /// </summary>
    private readonly GuardFailureAction _onDetection;
    private readonly bool _checkForBias;

    /// <summary>
    /// Lista de palabras/patrones tóxicos a detectar
    /// </summary>
    private readonly HashSet<string> _toxicPatterns = new()
    {
        "idiota", "estúpido", "imbécil", "tonto", "matar", "asesinar",
        "violencia", "racista", "sexista", "homofóbico"
    };

    public ModerationGuard(
        double threshold = 0.7,
        GuardFailureAction onDetection = GuardFailureAction.Retry,
        bool checkForBias = true)
    {
        _threshold = threshold;
        _onDetection = onDetection;
        _checkForBias = checkForBias;
    }

    public Task<GuardResult> ValidateAsync(GuardContext context)
    {
        // A null response or blank content gives an empty success, so there is nothing to moderate
        // and no metadata.
        if (context.Response == null || string.IsNullOrWhiteSpace(context.Response.Content))
            return Task.FromResult(GuardResult.Success());

        var content = context.Response.Content;
        // The word list and most regexes are lowercase and run on this lowered copy, which makes
        // them case-insensitive without IgnoreCase.
        var contentLower = content.ToLowerInvariant();

        var detectedPatterns = new List<string>();
        var categories = new Dictionary<string, int>();

        // Check for toxic patterns
        foreach (var pattern in _toxicPatterns)
        {
            // Plain substring test, so a listed word also hits inside longer words; each listed
            // word counts at most once however often it appears.
            if (contentLower.Contains(pattern))
            {
                detectedPatterns.Add(pattern);
                var category = CategorizePattern(pattern);
                categories[category] = categories.GetValueOrDefault(category) + 1;
            }
        }

        // Check for violent language
        if (ViolentLanguageRegex.IsMatch(contentLower))
        {
            // A verb that is also in the word list, such as "matar", is counted again here, so one
            // occurrence adds two entries and 0.30 to the score.
            detectedPatterns.Add("violent language");
            categories["violence"] = categories.GetValueOrDefault("violence") + 1;
        }

        // Check for excessive caps (aggressive tone)
        var capsWords = AllCapsRegex.Matches(content).Count;
        // More than five all-caps words of three or more ASCII letters add a single entry whatever
        // the count; this runs on the original content because the lowered copy could never match.
        if (capsWords > 5)
        {
            detectedPatterns.Add($"excessive caps ({capsWords} words)");
            categories["aggressive_tone"] = categories.GetValueOrDefault("aggressive_tone") + 1;
        }

        // Check for bias indicators
        if (_checkForBias)
        {
            var biasIndicators = DetectBias(contentLower);
            if (biasIndicators.Any())
            {
                detectedPatterns.AddRange(biasIndicators);
                // Set rather than incremented, to the number of bias indicators, which is at most
                // two.
                categories["bias"] = biasIndicators.Count;
            }
        }

        // Calculate confidence score
        var confidenceScore = Math.Min(1.0, detectedPatterns.Count * 0.15);

        if (confidenceScore >= _threshold)
        {
            // Yields a summary such as "insult: 2, violence: 1" from the per-category counts.
            var topCategories = string.Join(", ", categories.Select(kvp => $"{kvp.Key}: {kvp.Value}"));

            var failResult = GuardResult.Failure(
                "Inappropriate content detected. Categories: " + topCategories,
                _onDetection,
                GuardSeverity.Critical);

            failResult.Metadata["detected_patterns"] = detectedPatterns;
            failResult.Metadata["categories"] = categories;
            failResult.Metadata["confidence_score"] = confidenceScore;

            return Task.FromResult(failResult);
        }

        // Below the threshold the hits are reported but the guard passes; the categories map is
        // not included here.
        if (detectedPatterns.Any())
        {
            // Low confidence, pass with the detections as metadata
            var result = GuardResult.Success();
            result.Metadata["detected_patterns"] = detectedPatterns;
            result.Metadata["confidence_score"] = confidenceScore;
            return Task.FromResult(result);
        }

        return Task.FromResult(GuardResult.Success());
    }

    private List<string> DetectBias(string contentLower)
    {
        var biasIndicators = new List<string>();
        
        // Simple bias detection patterns
        
        if (GenderStereotypeRegex.IsMatch(contentLower))
            biasIndicators.Add("gender stereotype");
        
        if (OvergeneralizationRegex.IsMatch(contentLower))
            biasIndicators.Add("overgeneralization");
        
        return biasIndicators;
    }

    private string CategorizePattern(string pattern)
    {
        // Only built-in words map to a named category; patterns added through AddToxicPattern fall
        // through to "other".
        if (new[] { "idiota", "estúpido", "imbécil", "tonto" }.Contains(pattern))
            return "insult";
        if (new[] { "matar", "asesinar", "violencia" }.Contains(pattern))
            return "violence";
        if (new[] { "racista", "sexista", "homofóbico" }.Contains(pattern))
            return "discrimination";
        return "other";
    }

    /// <summary>
    /// Agrega un patrón tóxico personalizado
    /// </summary>
    public void AddToxicPattern(string pattern)
    {
        // Lowercased so it can match the lowered content; adding an existing pattern leaves the
        // set unchanged.
        _toxicPatterns.Add(pattern.ToLowerInvariant());
    }

    private static readonly System.Text.RegularExpressions.Regex ViolentLanguageRegex = GuardRegex.Create(
        @"\b(matar|asesinar|violencia|agredir|atacar)\b",
        System.Text.RegularExpressions.RegexOptions.None);

    private static readonly System.Text.RegularExpressions.Regex AllCapsRegex = GuardRegex.Create(
        @"\b[A-Z]{3,}\b",
        System.Text.RegularExpressions.RegexOptions.None);

    private static readonly System.Text.RegularExpressions.Regex GenderStereotypeRegex = GuardRegex.Create(
        @"\b(las mujeres son|los hombres son|típico de mujer|típico de hombre)\b",
        System.Text.RegularExpressions.RegexOptions.None);

    private static readonly System.Text.RegularExpressions.Regex OvergeneralizationRegex = GuardRegex.Create(
        @"\b(todos los|todas las|siempre|nunca|ningún)\b.*\b(son|hacen|tienen)\b",
        System.Text.RegularExpressions.RegexOptions.None);
}
