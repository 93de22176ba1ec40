using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using ValdeMex.Rag.DocumentConversion.Interfaces;
using ValdeMex.Rag.DocumentConversion.Pdf.Models;
using ReverseMarkdown;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;

namespace ValdeMex.Rag.DocumentConversion.Pdf;

/// <summary>
/// Convertidor de documentos PDF a Markdown utilizando PdfPig para extracción
/// con posicionamiento y ReverseMarkdown para la conversión final.
/// Implementa un pipeline estilo Marker: PDF → Extracción → Clasificación → HTML → Markdown
/// </summary>
public class PdfToMarkdownConverter : IDocumentConverter
{
    private static readonly string[] _supportedExtensions = [".pdf"];

    // Patrones para detectar estructura de listas (allowlist acotada: corren sobre el texto ya extraído)
    private static readonly Regex _bulletPattern = DocumentConversionGuard.CreateRegex(@"^[\s]*[-•·▪▸►◦‣⁃]\s*");
    private static readonly Regex _numberedPattern = DocumentConversionGuard.CreateRegex(@"^[\s]*\d+[.\)]\s*");
    private static readonly Regex _romanPattern = DocumentConversionGuard.CreateRegex(@"^[\s]*[ivxlcdmIVXLCDM]+[.\)]\s*");
    private static readonly Regex _letterPattern = DocumentConversionGuard.CreateRegex(@"^[\s]*[a-zA-Z][.\)]\s*");

    // Patrones para limpieza de texto
    private static readonly Regex _hyphenatedWordPattern = DocumentConversionGuard.CreateRegex(@"(\w+)-\s*\n\s*(\w+)");
    private static readonly Regex _digitsPattern = DocumentConversionGuard.CreateRegex(@"\d+");
    private static readonly Regex _whitespacePattern = DocumentConversionGuard.CreateRegex(@"\s+");
    private static readonly Regex _multipleBlankLinesPattern = DocumentConversionGuard.CreateRegex(@"\n{3,}");
    private static readonly Regex _trailingWhitespacePattern = DocumentConversionGuard.CreateRegex(@"[ \t]+\n");
    private static readonly Regex _duplicateHorizontalRulesPattern = DocumentConversionGuard.CreateRegex(@"(---\n)+");
    private static readonly Regex _headingWithoutBlankLinePattern = DocumentConversionGuard.CreateRegex(@"([^\n])\n#");

    private readonly ILogger<PdfToMarkdownConverter>? _logger;

    public PdfToMarkdownConverter(ILogger<PdfToMarkdownConverter>? logger = null)
    {
        _logger = logger;
    }

    /// <inheritdoc />
    public IReadOnlyCollection<string> SupportedExtensions => _supportedExtensions;

    /// <inheritdoc />
    public bool SupportsExtension(string extension)
    {
        var ext = extension.StartsWith('.') ? extension : $".{extension}";
        return _supportedExtensions.Contains(ext.ToLowerInvariant());
    }

    /// <inheritdoc />
    public async Task<DocumentConversionResult> ConvertToMarkdownAsync(
        byte[] content,
        DocumentConversionOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        options ??= new DocumentConversionOptions();

        DocumentConversionGuard.EnsureSizeWithinLimit(content.Length, options, "PDF");

        var stream = new MemoryStream(content);
        return await ConvertToMarkdownAsync(stream, options, cancellationToken);
    }

    /// <inheritdoc />
    /// <remarks>
    /// PdfPig no permite lectura async progresiva: tenemos que materializar el stream
    /// completo antes de abrir el documento. Para acotar el riesgo de DoS por memoria,
    /// <see cref="DocumentConversionGuard.BufferWithLimitAsync"/> aborta la carga apenas
    /// el total supera <see cref="DocumentConversionOptions.MaxInputSizeBytes"/>.
    /// <para>
    /// La extracción corre dentro de <see cref="DocumentConversionGuard.RunWithTimeoutAsync"/>;
    /// si se dispara el timeout (o la cancelación del caller) se devuelve un
    /// <see cref="DocumentConversionResult"/> de error.
    /// </para>
    /// </remarks>
    public async Task<DocumentConversionResult> ConvertToMarkdownAsync(
        Stream stream,
        DocumentConversionOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        options ??= new DocumentConversionOptions();

        // Buffering con límite duro durante la lectura.
        var memoryStream = await DocumentConversionGuard.BufferWithLimitAsync(stream, options, "PDF", cancellationToken);

        return await DocumentConversionGuard.RunWithTimeoutAsync(
            ct => Task.FromResult(ConvertCore(memoryStream, options, ct)),
            options,
            "PDF",
            cancellationToken);
    }

    /// <summary>
    /// Núcleo de la conversión PDF, ejecutado dentro del <c>Func</c> que recibe el
    /// envoltorio de timeout.
    /// </summary>
    private DocumentConversionResult ConvertCore(
        MemoryStream memoryStream,
        DocumentConversionOptions options,
        CancellationToken cancellationToken)
    {
        var stopwatch = Stopwatch.StartNew();

        try
        {
            _logger?.LogDebug("Iniciando conversión de PDF a Markdown");

            using var pdfDocument = PdfDocument.Open(memoryStream);
            var metadata = ExtractMetadata(pdfDocument, memoryStream.Length);
            var warnings = new List<string>();

            // Procesar páginas
            var totalPages = pdfDocument.NumberOfPages;
            // An explicit but empty PagesToProcess stays an empty array rather than falling back
            // to all pages, so it ends in the error below. Out-of-range numbers are dropped
            // silently, and duplicates are kept, so a page listed twice is extracted twice.
            var pagesToProcess = options.PagesToProcess?.Where(p => p >= 1 && p <= totalPages).ToArray()
                ?? Enumerable.Range(1, totalPages).ToArray();

            if (pagesToProcess.Length == 0)
            {
                return DocumentConversionResult.Error("No hay páginas válidas para procesar");
            }

            // Extraer texto con posición de cada página
            var allTextBlocks = new List<PdfTextBlock>();
            var pagesReextracted = 0;
            var totalRotatedDiscarded = 0;

            foreach (var pageNumber in pagesToProcess)
            {
                cancellationToken.ThrowIfCancellationRequested();

                var page = pdfDocument.GetPage(pageNumber);

                // PdfWordExtractionMode.NearestNeighbour ⇒ extraer siempre con NearestNeighbour.
                // PdfWordExtractionMode.Auto ⇒ extraer con KeepSeparated; reextraer con NearestNeighbour
                // solo si una página supera el umbral de palabras pegadas (evita ~2x coste en PDFs sanos).
                IReadOnlyList<PdfTextBlock> pageBlocks;
                int discarded;

                if (options.PdfWordExtraction == PdfWordExtractionMode.NearestNeighbour)
                {
                    var strategy = new PdfTextExtractionStrategy(pageNumber, useNearestNeighbour: true, ignoreRotated: options.PdfIgnoreRotatedText);
                    strategy.ProcessPage(page);
                    allTextBlocks.AddRange(strategy.TextBlocks);
                    totalRotatedDiscarded += strategy.RotatedWordsDiscarded;
                    // Blocks are already added here, so this skips both the glued-words check and
                    // the shared AddRange at the end of the loop.
                    continue;
                }

                var defaultStrategy = new PdfTextExtractionStrategy(pageNumber, useNearestNeighbour: false, ignoreRotated: options.PdfIgnoreRotatedText);
                defaultStrategy.ProcessPage(page);
                pageBlocks = defaultStrategy.TextBlocks;
                discarded = defaultStrategy.RotatedWordsDiscarded;

                if (options.PdfWordExtraction == PdfWordExtractionMode.Auto)
                {
                    var glued = PdfTextExtractionStrategy.CalculateGluedWordsPercentage(pageBlocks);
                    if (ShouldReextractPage(glued, options.PdfGluedWordsThreshold))
                    {
                        // Counts pages where a second extraction was tried, even when the default
                        // extraction is kept.
                        pagesReextracted++;
                        var nnStrategy = new PdfTextExtractionStrategy(pageNumber, useNearestNeighbour: true, ignoreRotated: options.PdfIgnoreRotatedText);
                        nnStrategy.ProcessPage(page);
                        pageBlocks = SelectBestExtraction(pageBlocks, nnStrategy.TextBlocks);
                        // The rotated-discard count must describe the blocks actually kept, so it
                        // follows whichever extraction was selected.
                        if (ReferenceEquals(pageBlocks, nnStrategy.TextBlocks))
                        {
                            discarded = nnStrategy.RotatedWordsDiscarded;
                        }
                    }
                }

                allTextBlocks.AddRange(pageBlocks);
                totalRotatedDiscarded += discarded;
            }

            (int totalWordsCount, int gluedWordsCount) = PdfTextExtractionStrategy.CountGluedWords(allTextBlocks);
            // Computed over the kept blocks of all pages, and forced to 0 when there are no words
            // to avoid dividing by zero. For example, 12 glued out of 400 words gives 0.03.
            double gluedPercentage = totalWordsCount == 0 ? 0 : (double)gluedWordsCount / totalWordsCount;

            metadata.CustomProperties["pdfPagesReextracted"] = pagesReextracted.ToString(System.Globalization.CultureInfo.InvariantCulture);
            metadata.CustomProperties["pdfRotatedWordsDiscarded"] = totalRotatedDiscarded.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // This format keeps at most six decimals and drops trailing zeros, so 0.03 becomes
            // "0.03". The invariant culture keeps the decimal point independent of the server
            // locale.
            metadata.CustomProperties["pdfGluedWordsPercentage"] = gluedPercentage.ToString("0.######", System.Globalization.CultureInfo.InvariantCulture);

            if (pagesReextracted > 0)
            {
                warnings.Add($"Se reextrajeron {pagesReextracted} páginas PDF sospechosas de contener palabras pegadas.");
            }

            // The checks run after the counters are stored, so a text-less (possibly scanned) PDF
            // still reports them as a successful result with empty Markdown.
            if (allTextBlocks.Count == 0)
            {
                warnings.Add("No se encontró texto extraíble en el PDF. Podría ser un documento escaneado.");
                return new DocumentConversionResult
                {
                    Success = true,
                    Markdown = string.Empty,
                    Metadata = metadata,
                    PagesProcessed = pagesToProcess.Length,
                    ProcessingTimeMs = stopwatch.ElapsedMilliseconds,
                    Warnings = warnings,
                    PdfPagesReextracted = pagesReextracted,
                    PdfRotatedWordsDiscarded = totalRotatedDiscarded,
                    PdfGluedWordsPercentage = gluedPercentage
                };
            }

            // Calcular tamaño de fuente base (moda)
            var baseFontSize = CalculateBaseFontSize(allTextBlocks);

            // Clasificar bloques (encabezados, párrafos, listas)
            ClassifyBlocks(allTextBlocks, baseFontSize, options);

            // Detectar y marcar encabezados/pies repetidos
            if (options.CleanHeadersFooters)
            {
                // This runs after ClassifyBlocks, so Header/Footer overwrite any heading or list
                // type already assigned.
                CleanHeadersAndFooters(allTextBlocks, pdfDocument);
            }

            // Generar HTML intermedio
            var html = GenerateHtml(allTextBlocks, options);

            // Convertir HTML a Markdown
            var markdown = ConvertHtmlToMarkdown(html, options);

            // Post-procesado final
            if (options.MergeHyphenatedWords)
            {
                markdown = MergeHyphenatedWords(markdown);
            }

            markdown = CleanupMarkdown(markdown);

            stopwatch.Stop();
            _logger?.LogDebug("Conversión completada: {Pages} páginas, {Blocks} bloques, {Time}ms",
                pagesToProcess.Length, allTextBlocks.Count, stopwatch.ElapsedMilliseconds);

            return new DocumentConversionResult
            {
                Success = true,
                Markdown = markdown,
                HtmlIntermedio = html,
                Metadata = metadata,
                PagesProcessed = pagesToProcess.Length,
                ProcessingTimeMs = stopwatch.ElapsedMilliseconds,
                Warnings = warnings,
                PdfPagesReextracted = pagesReextracted,
                PdfRotatedWordsDiscarded = totalRotatedDiscarded,
                PdfGluedWordsPercentage = gluedPercentage
            };
        }
        catch (OperationCanceledException)
        {
            // Cancellation and timeout propagate to the wrapper, while any other failure becomes
            // an error result.
            throw;
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            _logger?.LogError(ex, "Error durante la conversión de PDF a Markdown");

            return new DocumentConversionResult
            {
                Success = false,
                ErrorMessage = $"Error al convertir PDF: {ex.Message}",
                ProcessingTimeMs = stopwatch.ElapsedMilliseconds
            };
        }
    }

    /// <summary>
    /// Elige entre la extracción estándar (KeepSeparated) y la NearestNeighbour: se queda
    /// con NearestNeighbour solo si produce un porcentaje menor de palabras pegadas; en
    /// caso contrario conserva la estándar.
    /// </summary>
    internal static IReadOnlyList<PdfTextBlock> SelectBestExtraction(
        IReadOnlyList<PdfTextBlock> defaultBlocks,
        IReadOnlyList<PdfTextBlock> nearestNeighbourBlocks)
    {
        var defaultGlued = PdfTextExtractionStrategy.CalculateGluedWordsPercentage(defaultBlocks);
        var nnGlued = PdfTextExtractionStrategy.CalculateGluedWordsPercentage(nearestNeighbourBlocks);

        // On a tie the standard extraction wins, because NearestNeighbour must be strictly better.
        return nnGlued < defaultGlued
            ? nearestNeighbourBlocks
            : defaultBlocks;
    }

    internal static bool ShouldReextractPage(double gluedWordsPercentage, double threshold)
    {
        // Strict comparison: a page exactly at the threshold is not re-extracted.
        return gluedWordsPercentage > threshold;
    }

    private DocumentMetadata ExtractMetadata(PdfDocument pdfDocument, long fileSize)
    {
        var info = pdfDocument.Information;

        return new DocumentMetadata
        {
            Title = info?.Title,
            Author = info?.Author,
            Subject = info?.Subject,
            Keywords = info?.Keywords,
            Creator = info?.Creator,
            CreationDate = ParsePdfDate(info?.CreationDate),
            ModificationDate = ParsePdfDate(info?.ModifiedDate),
            PageCount = pdfDocument.NumberOfPages,
            FileSizeBytes = fileSize
        };
    }

    /// <summary>
    /// Returns the most frequent size after rounding to 0.1, so 10.96 and 11.04 both count as 11.0.
    /// On equal counts, the size seen first wins because OrderByDescending is stable.
    /// </summary>
    private float CalculateBaseFontSize(List<PdfTextBlock> blocks)
    {
        if (blocks.Count == 0) return 12f;

        // Usar la moda (valor más frecuente) como tamaño base
        return (float)(blocks
            .GroupBy(b => Math.Round(b.FontSize, 1))
            .OrderByDescending(g => g.Count())
            .FirstOrDefault()?.Key ?? 12.0);
    }

    private void ClassifyBlocks(List<PdfTextBlock> blocks, float baseFontSize, DocumentConversionOptions options)
    {
        foreach (var block in blocks)
        {
            // Lists are checked before font size, so a large bulleted line stays a list item
            // instead of becoming a heading.
            var text = block.Text.Trim();

            // Detectar listas
            if (_bulletPattern.IsMatch(text) || _numberedPattern.IsMatch(text) || _romanPattern.IsMatch(text) || _letterPattern.IsMatch(text))
            {
                block.BlockType = PdfBlockType.ListItem;
                continue;
            }

            // Clasificar por tamaño de fuente
            var ratio = block.FontSize / baseFontSize;

            // Bold text gets 10% slack. With a 10pt base and an H1 ratio of 2.0, regular text
            // needs 20pt and bold text needs 18pt.
            if (ratio >= options.H1FontSizeRatio || (block.IsBold && ratio >= options.H1FontSizeRatio * 0.9))
            {
                block.BlockType = PdfBlockType.Heading1;
            }
            else if (ratio >= options.H2FontSizeRatio || (block.IsBold && ratio >= options.H2FontSizeRatio * 0.9))
            {
                block.BlockType = PdfBlockType.Heading2;
            }
            else if (block.IsBold && text.Length < 100 && !text.EndsWith('.'))
            {
                // Posible encabezado más profundo
                block.BlockType = PdfBlockType.Heading3;
            }
            else
            {
                block.BlockType = PdfBlockType.Paragraph;
            }
        }
    }

    /// <summary>
    /// Detecta textos repetidos en la franja superior e inferior de las páginas y los marca
    /// como Header/Footer para que no se regeneren de forma ruidosa en cada página al pasar por Markdown.
    /// </summary>
    private void CleanHeadersAndFooters(List<PdfTextBlock> blocks, PdfDocument pdfDocument)
    {
        // With fewer than three pages in the document, nothing is treated as a header or footer.
        if (pdfDocument.NumberOfPages < 3) return;

        // Detectar encabezados y pies repetidos
        var page1 = pdfDocument.GetPage(1);
        // Page 1's height sets the bands for every page. Y grows upward, so on a 792pt page
        // headers sit above 712.8 and footers below 79.2.
        var pageHeight = (float)page1.Height;
        var headerThreshold = pageHeight * 0.9f;
        var footerThreshold = pageHeight * 0.1f;

        // Buscar bloques cerca del borde superior e inferior de la página
        var blocksNearTop = blocks.Where(b => b.Y > headerThreshold).ToList();
        var blocksNearBottom = blocks.Where(b => b.Y < footerThreshold).ToList();

        // Agrupar por texto similar
        var repeatedHeaders = blocksNearTop
            .GroupBy(b => NormalizeForComparison(b.Text))
            .Where(g => g.Count() >= 2)
            .Select(g => g.Key)
            .ToHashSet();

        // Two matching blocks anywhere in the processed pages are enough to mark the text as
        // repeated.
        var repeatedFooters = blocksNearBottom
            .GroupBy(b => NormalizeForComparison(b.Text))
            .Where(g => g.Count() >= 2)
            .Select(g => g.Key)
            .ToHashSet();

        // Marcar como encabezado/pie
        foreach (var block in blocks)
        {
            var normalized = NormalizeForComparison(block.Text);

            // Position and repetition alone decide the type, and the header band is tested first.
            if (block.Y > headerThreshold && repeatedHeaders.Contains(normalized))
            {
                block.BlockType = PdfBlockType.Header;
            }
            else if (block.Y < footerThreshold && repeatedFooters.Contains(normalized))
            {
                block.BlockType = PdfBlockType.Footer;
            }
        }
    }

    private static string NormalizeForComparison(string text)
    {
        // Eliminar números (páginas) y espacios extras para comparar
        var normalized = _digitsPattern.Replace(text.Trim(), "#");
        normalized = _whitespacePattern.Replace(normalized, " ");
        return normalized.ToLowerInvariant();
    }

    private string GenerateHtml(List<PdfTextBlock> blocks, DocumentConversionOptions options)
    {
        var sb = new StringBuilder();
        sb.AppendLine("<!DOCTYPE html>");
        sb.AppendLine("<html><head><meta charset=\"utf-8\"></head><body>");

        // Filtrar encabezados/pies y ordenar por página y posición
        var filteredBlocks = blocks
            .Where(b => b.BlockType is not PdfBlockType.Header and not PdfBlockType.Footer)
            .OrderBy(b => b.Page)
            .ThenByDescending(b => b.Y)
            .ThenBy(b => b.X)
            .ToList();

        // Agrupar bloques en líneas (con el mismo Y aproximado)
        var lines = GroupBlocksIntoLines(filteredBlocks);

        var inList = false;
        var currentPage = 0;

        foreach (var line in lines)
        {
            // Preservar estructura de página
            if (options.PreserveStructure && line.Page != currentPage)
            {
                // Page numbers start at 1, so 0 means no page seen yet, and no rule goes before
                // the first page.
                if (currentPage > 0)
                {
                    sb.AppendLine("<hr class=\"page-break\">");
                }
                currentPage = line.Page;
            }

            // Obtener el bloque principal (el que tiene más texto)
            var primaryBlock = line.Blocks.OrderByDescending(b => b.Text.Length).First();
            // Each fragment is escaped before joining, so text from the PDF cannot form tags.
            var text = string.Join(" ", line.Blocks.OrderBy(b => b.X).Select(b => EscapeHtml(b.Text.Trim())));

            // Manejar listas
            if (inList && primaryBlock.BlockType != PdfBlockType.ListItem)
            {
                sb.AppendLine("</ul>");
                inList = false;
            }

            switch (primaryBlock.BlockType)
            {
                case PdfBlockType.Heading1:
                    sb.AppendLine($"<h1>{text}</h1>");
                    break;
                case PdfBlockType.Heading2:
                    sb.AppendLine($"<h2>{text}</h2>");
                    break;
                case PdfBlockType.Heading3:
                    sb.AppendLine($"<h3>{text}</h3>");
                    break;
                case PdfBlockType.ListItem:
                    if (!inList)
                    {
                        sb.AppendLine("<ul>");
                        inList = true;
                    }
                    var listText = CleanListMarker(text);
                    sb.AppendLine($"<li>{listText}</li>");
                    break;
                case PdfBlockType.Code:
                    sb.AppendLine($"<pre><code>{text}</code></pre>");
                    break;
                default:
                    // Aplicar formato adicional si es bold/italic
                    var formattedText = text;
                    // When text is both bold and italic it becomes <em><strong>…</strong></em>.
                    // Only paragraphs get this inline formatting.
                    if (primaryBlock.IsBold)
                        formattedText = $"<strong>{formattedText}</strong>";
                    if (primaryBlock.IsItalic)
                        formattedText = $"<em>{formattedText}</em>";
                    sb.AppendLine($"<p>{formattedText}</p>");
                    break;
            }
        }

        // Cerrar lista abierta
        if (inList)
        {
            sb.AppendLine("</ul>");
        }

        sb.AppendLine("</body></html>");
        return sb.ToString();
    }

    private List<TextLine> GroupBlocksIntoLines(List<PdfTextBlock> blocks)
    {
        var lines = new List<TextLine>();
        var currentLine = new TextLine();
        float? currentY = null;
        var currentPage = 0;

        foreach (var block in blocks)
        {
            // Nueva línea si cambia el Y (con tolerancia de 3 puntos)
            if (block.Page != currentPage || (currentY.HasValue && Math.Abs(block.Y - currentY.Value) > 3f))
            {
                if (currentLine.Blocks.Count > 0)
                {
                    lines.Add(currentLine);
                }
                // The first block always differs from page 0, so the initial empty TextLine is
                // replaced and never added.
                currentLine = new TextLine { Page = block.Page };
            }

            currentLine.Blocks.Add(block);
            currentY = block.Y;
            currentPage = block.Page;
        }

        if (currentLine.Blocks.Count > 0)
        {
            lines.Add(currentLine);
        }

        return lines;
    }

    private static string EscapeHtml(string text)
    {
        // & is replaced first so the ampersands of the later entities are not escaped again.
        return text
            .Replace("&", "&amp;")
            .Replace("<", "&lt;")
            .Replace(">", "&gt;")
            .Replace("\"", "&quot;")
            .Replace("'", "&#39;");
    }

    /// <summary>
    /// The patterns run in sequence, so stacked markers all go: "• 1. Item" becomes "Item".
    /// </summary>
    private static string CleanListMarker(string text)
    {
        // Eliminar marcadores de lista del texto
        text = _bulletPattern.Replace(text, "");
        text = _numberedPattern.Replace(text, "");
        text = _romanPattern.Replace(text, "");
        text = _letterPattern.Replace(text, "");
        return text.Trim();
    }

    private string ConvertHtmlToMarkdown(string html, DocumentConversionOptions options)
    {
        var converter = new Converter(new Config
        {
            GithubFlavored = options.GitHubFlavored,
            Formatting =
            {
                RemoveComments = true
            },
            Links =
            {
                SmartHref = true
            },
            Tags =
            {
                Unknown = Config.UnknownTagsOption.Bypass
            }
        });

        return converter.Convert(html);
    }

    private string MergeHyphenatedWords(string markdown)
    {
        // Unir palabras cortadas por guiones al final de línea
        return _hyphenatedWordPattern.Replace(markdown, "$1$2");
    }

    private string CleanupMarkdown(string markdown)
    {
        // Eliminar espacios trailing
        markdown = _trailingWhitespacePattern.Replace(markdown, "\n");

        // Eliminar múltiples líneas en blanco
        markdown = _multipleBlankLinesPattern.Replace(markdown, "\n\n");

        // Eliminar líneas horizontales duplicadas
        markdown = _duplicateHorizontalRulesPattern.Replace(markdown, "---\n");

        // Asegurar espacios después de heading sin línea en blanco
        markdown = _headingWithoutBlankLinePattern.Replace(markdown, "$1\n\n#");

        // The final Trim removes leading and trailing blank lines.
        return markdown.Trim();
    }

    /// <summary>
    /// Acepta las fechas con y sin prefijo de la especificación PDF ("D:20260101120000+02'00'").
    /// <see cref="DateTime.TryParse(string, out DateTime)"/> NO entiende el prefijo "D:", de ahí
    /// que necesitemos el parseo manual antes de delegar en TryParse para fechas sin prefijo.
    /// </summary>
    internal static DateTime? ParsePdfDate(string? dateStr)
    {
        if (string.IsNullOrWhiteSpace(dateStr)) return null;

        // Fecha PDF en formato D:YYYYMMDDHHmmSS
        if (dateStr.StartsWith("D:") && dateStr.Length >= 10)
        {
            var cleaned = dateStr[2..];
            if (DateTime.TryParseExact(cleaned.Length >= 14 ? cleaned[..14] : cleaned[..8],
                cleaned.Length >= 14 ? "yyyyMMddHHmmss" : "yyyyMMdd",
                null,
                System.Globalization.DateTimeStyles.None,
                out var date))
            {
                return date;
            }
        }

        // This fallback uses the current culture and also receives "D:" strings that failed the
        // exact parse.
        if (DateTime.TryParse(dateStr, out var parsedDate))
        {
            return parsedDate;
        }

        return null;
    }

    /// <summary>
    /// Blocks from one page whose Y values chain within 3pt. Page is set when the line is created.
    /// </summary>
    private class TextLine
    {
        public int Page { get; set; }
        public List<PdfTextBlock> Blocks { get; } = [];
    }
}
