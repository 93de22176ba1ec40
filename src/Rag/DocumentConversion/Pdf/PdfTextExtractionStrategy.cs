using ValdeMex.Rag.DocumentConversion.Pdf.Models;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.DocumentLayoutAnalysis.WordExtractor;

namespace ValdeMex.Rag.DocumentConversion.Pdf;

/// <summary>
/// Extracts text blocks from a PDF page:
/// - Returns PdfTextBlock objects instead of PdfPig Word objects
/// - ShouldDiscardWord filter (rotated text)
/// - Merging of adjacent same-line blocks to reduce glued words
/// - Diagnostic glued word measurement
/// </summary>
internal class PdfTextExtractionStrategy
{
    private readonly List<PdfTextBlock> _rawBlocks = [];
    private readonly int _pageNumber;
    private readonly bool _useNearestNeighbour;
    private readonly bool _ignoreRotatedText;
    private List<PdfTextBlock>? _mergedBlocks;

    // Adjacent words on the same line within this horizontal gap are merged
    // into a single block, preventing glued words after ToUpperInvariant()
    // loses case boundaries.
    //
    // ARCHITECTURAL NOTE:
    // 3pt vertical tolerance: words on the same line have nearly identical Y baselines
    // (within subscript/superscript range). This is the strictest check — prevents
    // merging words from different lines. If PDFs have unusual line heights, adjust this.
    private const float LINE_TOLERANCE = 3f;

    // Maximum horizontal gap (as fraction of average character width) for merging.
    // 0.15 = 15% of font size. Character spacing in justified text is typically 0-0.5pt,
    // word spacing is 3-5pt. This catches char-spacing glue while preserving word boundaries.
    private const float CHAR_SPACING_FACTOR = 0.15f;

    // Gap threshold above which a space is inserted between merged blocks.
    // Any gap > FontSize * 0.08 gets a space. Character-spacing typically produces
    // gaps of 0.0–0.4pt; even the widest regular spacing for common fonts is well
    // under this threshold. This prevents micro-gap glue after ToUpperInvariant().
    private const float SPACE_THRESHOLD_FACTOR = 0.08f;

    /// <param name="useNearestNeighbour">
    /// Use NearestNeighbourWordExtractor instead of DefaultWordExtractor.
    /// </param>
    public PdfTextExtractionStrategy(int pageNumber, bool useNearestNeighbour = false, bool ignoreRotated = true)
    {
        _pageNumber = pageNumber;
        _useNearestNeighbour = useNearestNeighbour;
        _ignoreRotatedText = ignoreRotated;
    }

    /// <summary>
    /// Merged lazily and cached. Raw blocks are only ever cloned, never changed, so rebuilding
    /// after another ProcessPage call starts from unmerged input.
    /// </summary>
    public IReadOnlyList<PdfTextBlock> TextBlocks =>
        _mergedBlocks ??= MergeAdjacentBlocks();

    public int RotatedWordsDiscarded { get; private set; }

    /// <summary>
    /// Each call appends to the same raw list, so blocks from repeated calls are merged together.
    /// </summary>
    public void ProcessPage(Page page)
    {
        var words = _useNearestNeighbour
            ? NearestNeighbourWordExtractor.Instance.GetWords(page.Letters)
            : page.GetWords();

        foreach (var word in words)
        {
            // Discard words whose letters are not predominantly horizontal.
            if (ShouldDiscardWord(word.Letters.Select(letter => letter.TextOrientation), _ignoreRotatedText))
            {
                RotatedWordsDiscarded++;
                continue;
            }

            var text = word.Text;
            if (string.IsNullOrWhiteSpace(text))
            {
                continue;
            }

            var fontName = word.FontName ?? "Unknown";
            var fontLower = fontName.ToLowerInvariant();
            // Plain substring match on the lowercased font name. The "Unknown" fallback is neither
            // bold nor italic.
            var isBold = fontLower.Contains("bold") || fontLower.Contains("black") || fontLower.Contains("heavy");
            var isItalic = fontLower.Contains("italic") || fontLower.Contains("oblique");

            var fontSize = (float)word.BoundingBox.Height;
            var x = (float)word.BoundingBox.Left;
            var y = (float)word.BoundingBox.Bottom;
            var width = (float)word.BoundingBox.Width;
            var height = (float)word.BoundingBox.Height;

            _rawBlocks.Add(new PdfTextBlock
            {
                Text = text,
                Page = _pageNumber,
                X = x,
                Y = y,
                Width = width,
                Height = Math.Max(height, fontSize),
                FontSize = fontSize,
                FontName = fontName,
                IsBold = isBold,
                IsItalic = isItalic,
            });
        }

        // Clears the cached merge so the next read of TextBlocks rebuilds it from all raw blocks,
        // including those this call added.
        _mergedBlocks = null;
    }

    /// <summary>
    /// Rotated text is watermark-prone and duplicates rotated-bold text
    /// ("CONFIDENTIAL", "DRAFT"). A word is discarded when it has no horizontal
    /// letters or when another orientation occurs more often than horizontal.
    /// </summary>
    internal static bool ShouldDiscardWord(IEnumerable<TextOrientation> letterOrientations, bool ignoreRotatedText)
    {
        if (!ignoreRotatedText)
        {
            return false;
        }

        var counts = letterOrientations
            .GroupBy(orientation => orientation)
            .ToDictionary(group => group.Key, group => group.Count());

        // A word with no letters is kept and falls through to the whitespace check below.
        if (counts.Count == 0)
        {
            return false;
        }

        var maxCount = counts.Values.Max();
        // A tie keeps the word. For example, 3 horizontal and 3 rotated letters are kept, while 2
        // horizontal and 3 rotated are discarded.
        return !counts.TryGetValue(TextOrientation.Horizontal, out var horizontalCount) || horizontalCount < maxCount;
    }

    internal static (int Total, int Glued) CountGluedWords(IEnumerable<PdfTextBlock> blocks)
    {
        var total = 0;
        var glued = 0;
        foreach (var block in blocks)
        {
            // A null separator splits on any whitespace.
            foreach (var word in block.Text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
            {
                total++;
                // A glued word needs 25 letters in a row. Any non-letter, such as a hyphen or
                // digit, resets the count.
                if (HasConsecutiveLetters(word, 25))
                {
                    glued++;
                }
            }
        }

        return (total, glued);
    }

    internal static double CalculateGluedWordsPercentage(IEnumerable<PdfTextBlock> blocks)
    {
        var (total, glued) = CountGluedWords(blocks);

        if (total == 0)
        {
            return 0;
        }

        // Returns a fraction from 0 to 1. For example, 3 glued words out of 60 gives 0.05.
        return (double)glued / total;
    }

    private static bool HasConsecutiveLetters(string text, int minimumLength)
    {
        var consecutiveLetters = 0;
        foreach (var ch in text)
        {
            if (char.IsLetter(ch))
            {
                consecutiveLetters++;
                if (consecutiveLetters >= minimumLength)
                {
                    return true;
                }
            }
            else
            {
                consecutiveLetters = 0;
            }
        }

        return false;
    }

    private List<PdfTextBlock> MergeAdjacentBlocks()
    {
        if (_rawBlocks.Count == 0)
        {
            return [];
        }

        // Sort top-to-bottom (Y descending in PDF coords), then left-to-right (X ascending) within
        // each line: blocks within LINE_TOLERANCE of the line's top block belong to that line, so
        // descenders (slightly lower bottoms) do not reorder words on the same line.
        var sorted = new List<PdfTextBlock>();
        var line = new List<PdfTextBlock>();
        foreach (var block in _rawBlocks.OrderByDescending(b => b.Y))
        {
            if (line.Count > 0 && line[0].Y - block.Y > LINE_TOLERANCE)
            {
                sorted.AddRange(line.OrderBy(b => b.X));
                line.Clear();
            }

            line.Add(block);
        }

        sorted.AddRange(line.OrderBy(b => b.X));

        var merged = new List<PdfTextBlock>();
        PdfTextBlock? current = null;

        foreach (var next in sorted)
        {
            if (current is null)
            {
                // Cloned because Text, Width and formatting are changed in place during merging.
                current = CloneBlock(next);
                continue;
            }

            // Decide merge BEFORE updating current, so the right operand is still
            // the pre-extension block.
            var sameLine = Math.Abs(next.Y - current.Y) <= LINE_TOLERANCE;

            // For a 10pt font, a gap of up to 1.5pt merges. Gaps above 0.8pt also get a space, so
            // only gaps between 0.8 and 1.5pt are joined with a space.
            var charWidth = current.FontSize * CHAR_SPACING_FACTOR;
            // Measured from the right edge of the block merged so far, so each fragment chains
            // onto the previous one.
            var gap = next.X - (current.X + current.Width);
            // -1pt tolerance handles slight overlaps from sub-pixel PDF positioning.
            var adjacent = gap >= -1f && gap <= charWidth;

            if (sameLine && adjacent)
            {
                // Insert a space only for meaningfully wide gaps. Character-spacing
                // adjustments (typically 0.0–0.5pt) and kerning (0.1–0.8pt) produce
                // gaps ≤ 0.4pt; regular word spacing is ≥5pt.
                if (gap > current.FontSize * SPACE_THRESHOLD_FACTOR)
                {
                    current.Text += " ";
                }

                current.Text += next.Text;
                // current.X never moves, so the width spans from the first fragment's left edge to
                // this fragment's right edge.
                current.Width = next.X + next.Width - current.X;

                // Preserve formatting: if either part was bold/italic/larger, propagate
                if (next.IsBold)
                {
                    current.IsBold = true;
                }

                if (next.IsItalic)
                {
                    current.IsItalic = true;
                }

                // A larger FontSize also widens the merge and space thresholds for later fragments
                // in the same block.
                if (next.FontSize > current.FontSize)
                {
                    current.FontSize = next.FontSize;
                    current.FontName = next.FontName;
                }
            }
            else
            {
                merged.Add(current);
                current = CloneBlock(next);
            }
        }

        if (current is not null)
        {
            merged.Add(current);
        }

        return merged;
    }

    private static PdfTextBlock CloneBlock(PdfTextBlock source)
    {
        return new PdfTextBlock
        {
            Text = source.Text,
            Page = source.Page,
            X = source.X,
            Y = source.Y,
            Width = source.Width,
            Height = source.Height,
            FontSize = source.FontSize,
            FontName = source.FontName,
            IsBold = source.IsBold,
            IsItalic = source.IsItalic,
            BlockType = source.BlockType,
        };
    }
}
