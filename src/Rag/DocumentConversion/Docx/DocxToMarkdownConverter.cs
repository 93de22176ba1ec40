/*
 * Converts a DOCX package into Markdown in two stages: the Open XML body is walked in order and
 * written as a simple HTML document, and ReverseMarkdown then turns that HTML into Markdown, which
 * is tidied by two regex passes. Both public entry points end in ConvertCore, which opens the
 * buffered package read-only, extracts metadata, builds the HTML and returns a result holding the
 * Markdown, the HTML, the metadata, the timing and any warnings. While GenerateHtml runs, open
 * lists are tracked on a stack of "ul"/"ol" tag names that is threaded by ref through paragraph
 * handling and emptied before each table and at the end.
 */
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.ExtendedProperties;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Microsoft.Extensions.Logging;
using ValdeMex.Rag.DocumentConversion.Interfaces;
using ReverseMarkdown;

namespace ValdeMex.Rag.DocumentConversion.Docx;

/// <summary>
/// Servicio de conversión de documentos DOCX a Markdown usando Open-XML-SDK
/// </summary>
public partial class DocxToMarkdownConverter : IDocumentConverter
{
    /// <summary>
    /// Mapeo de estilos de Word a niveles de heading
    /// </summary>
    private static readonly Dictionary<string, int> HeadingStyleMap = new(StringComparer.OrdinalIgnoreCase)
    {
        { "Heading1", 1 }, { "Heading 1", 1 }, { "Título1", 1 }, { "Título 1", 1 },
        { "Heading2", 2 }, { "Heading 2", 2 }, { "Título2", 2 }, { "Título 2", 2 },
        { "Heading3", 3 }, { "Heading 3", 3 }, { "Título3", 3 }, { "Título 3", 3 },
        { "Heading4", 4 }, { "Heading 4", 4 }, { "Título4", 4 }, { "Título 4", 4 },
        { "Heading5", 5 }, { "Heading 5", 5 }, { "Título5", 5 }, { "Título 5", 5 },
        { "Heading6", 6 }, { "Heading 6", 6 }, { "Título6", 6 }, { "Título 6", 6 },
        { "Title", 1 }, { "Título", 1 }, { "Subtitle", 2 }, { "Subtítulo", 2 }
    };

    /// <summary>
    /// Optional; every log call uses ?. so the converter also works with no logger.
    /// </summary>
    private readonly ILogger<DocxToMarkdownConverter>? _logger;

    /// <summary>
    /// Blank-line runs (3+) in the generated markdown, collapsed to a
    /// single blank line.
    /// </summary>
    private static readonly Regex _multipleBlankLinesPattern = DocumentConversionGuard.CreateRegex(@"\n{3,}", RegexOptions.None);

    /// <summary>
    /// Trailing horizontal whitespace before a line break, removed on cleanup.
    /// </summary>
    private static readonly Regex _trailingWhitespacePattern = DocumentConversionGuard.CreateRegex(@"[ \t]+\n", RegexOptions.None);

    /// <summary>
    /// The logger defaults to null, so the converter can be built directly without DI.
    /// </summary>
    public DocxToMarkdownConverter(ILogger<DocxToMarkdownConverter>? logger = null)
    {
        _logger = logger;
    }

    public IReadOnlyCollection<string> SupportedExtensions => _supportedExtensions;

    private static readonly string[] _supportedExtensions = [".docx"];

    public bool SupportsExtension(string extension)
    {
        // The extension is accepted with or without a leading dot and in any case, so "DOCX",
        // ".docx" and "docx" all match.
        var ext = extension.StartsWith('.') ? extension : "." + extension;
        return _supportedExtensions.Contains(ext.ToLowerInvariant());
    }

    /// <summary>
    /// Size is checked on the byte length before any parsing; the wrapping MemoryStream is disposed
    /// once the awaited stream overload returns.
    /// </summary>
    public async Task<DocumentConversionResult> ConvertToMarkdownAsync(
        byte[] content,
        DocumentConversionOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        options ??= new DocumentConversionOptions();
        DocumentConversionGuard.EnsureSizeWithinLimit(content.Length, options, "DOCX");

        using var memoryStream = new MemoryStream(content);
        return await ConvertToMarkdownAsync(memoryStream, options, cancellationToken);
    }

    /// <summary>
    /// A missing options object becomes a default instance, and the input is copied into a
    /// MemoryStream through the guard before any parsing.
    /// </summary>
    public async Task<DocumentConversionResult> ConvertToMarkdownAsync(
        Stream stream,
        DocumentConversionOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        options ??= new DocumentConversionOptions();

        var memoryStream = await DocumentConversionGuard.BufferWithLimitAsync(stream, options, "DOCX", cancellationToken);

        // ConvertCore is synchronous, so it is wrapped in Task.FromResult; the guard supplies the
        // token ct that the body loop checks between elements.
        return await DocumentConversionGuard.RunWithTimeoutAsync(ct =>
            Task.FromResult(ConvertCore(memoryStream, options, ct)), options, "DOCX", cancellationToken);
    }

    /// <summary>
    /// Returns an error result rather than throwing for bad input, except for cancellation.
    /// </summary>
    private DocumentConversionResult ConvertCore(
        MemoryStream memoryStream,
        DocumentConversionOptions options,
        CancellationToken cancellationToken)
    {
        var stopwatch = Stopwatch.StartNew();

        try
        {
            _logger?.LogDebug("Iniciando conversión de DOCX a Markdown");

            var warnings = new List<string>();

            // Opened with isEditable false, so the buffered package is only read.
            using var wordDocument = WordprocessingDocument.Open(memoryStream, false);

            // A package with no main part, document or body yields an error result before metadata
            // or HTML work starts.
            if (wordDocument.MainDocumentPart?.Document?.Body == null)
            {
                return DocumentConversionResult.Error("El documento DOCX no tiene contenido válido");
            }

            // Extraer metadatos
            var metadata = ExtractMetadata(wordDocument, memoryStream.Length);

            // Generar HTML intermedio usando elementos salientes
            var html = GenerateHtml(wordDocument, options, warnings, cancellationToken);

            // Convertir HTML a Markdown usando ReverseMarkdown
            var markdown = ConvertHtmlToMarkdown(html, options);

            // Limpiar y normalizar
            markdown = CleanupMarkdown(markdown);

            // The stopwatch covers parsing, HTML generation, Markdown conversion and cleanup.
            stopwatch.Stop();

            _logger?.LogDebug("Conversión DOCX completada en {Time}ms", stopwatch.ElapsedMilliseconds);

            // PagesProcessed falls back to 1 when the package reports no usable page count; for
            // example, with no Pages property, PageCount is 0 and 1 is reported.
            return new DocumentConversionResult
            {
                Success = true,
                Markdown = markdown,
                HtmlIntermedio = html,
                Metadata = metadata,
                PagesProcessed = metadata.PageCount > 0 ? metadata.PageCount : 1,
                ProcessingTimeMs = stopwatch.ElapsedMilliseconds,
                Warnings = warnings
            };
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so that callers and the timeout guard see it, instead of it
            // becoming a failed result like other exceptions.
            throw;
        }
        catch (Exception ex)
        {
            // Other exceptions become a failed result that carries the exception message and the
            // elapsed time, but no Markdown or metadata.
            stopwatch.Stop();
            _logger?.LogError(ex, "Error durante la conversión de DOCX a Markdown");

            return new DocumentConversionResult
            {
                Success = false,
                ErrorMessage = $"Error al convertir DOCX: {ex.Message}",
                ProcessingTimeMs = stopwatch.ElapsedMilliseconds
            };
        }
    }

    /// <summary>
    /// Core properties supply title, author, subject, keywords and dates; the extended properties
    /// part supplies the application name and page count.
    /// </summary>
    private DocumentMetadata ExtractMetadata(WordprocessingDocument document, long fileSize)
    {
        var packageProperties = document.PackageProperties;
        var extendedProperties = document.ExtendedFilePropertiesPart?.Properties;

        var pageCount = 0;
        // A missing or non-numeric Pages value leaves pageCount at 0.
        if (extendedProperties?.Pages != null && int.TryParse(extendedProperties.Pages.InnerText, out var pages))
        {
            pageCount = pages;
        }

        return new DocumentMetadata
        {
            Title = packageProperties.Title,
            Author = packageProperties.Creator,
            Subject = packageProperties.Subject,
            Keywords = packageProperties.Keywords,
            Creator = extendedProperties?.Application?.Text,
            CreationDate = packageProperties.Created,
            ModificationDate = packageProperties.Modified,
            PageCount = pageCount,
            FileSizeBytes = fileSize
        };
    }

    /// <summary>
    /// Builds a complete HTML page so that ReverseMarkdown receives a well-formed document, with
    /// lists and tables already closed.
    /// </summary>
    private string GenerateHtml(
        WordprocessingDocument document,
        DocumentConversionOptions options,
        List<string> warnings,
        CancellationToken cancellationToken)
    {
        var sb = new StringBuilder();
        sb.AppendLine("<!DOCTYPE html>");
        sb.AppendLine("<html><head><meta charset=\"utf-8\"></head><body>");

        var body = document.MainDocumentPart!.Document!.Body!;
        var stylesPart = document.MainDocumentPart.StyleDefinitionsPart;
        var numberingPart = document.MainDocumentPart.NumberingDefinitionsPart;

        // Iterar por los elementos hijos directos del body para mantener el orden
        var listStack = new Stack<string>();
        // -1 means that no list is open.
        var currentListLevel = -1;

        // Only direct children of the body are visited, which keeps document order; paragraphs and
        // tables are handled, and any other element type is skipped.
        foreach (var element in body.ChildElements)
        {
            // Checked once per body element, so cancellation takes effect between paragraphs or
            // tables, not within one.
            cancellationToken.ThrowIfCancellationRequested();

            // listStack and currentListLevel are passed by ref so that list state carries over
            // from one paragraph to the next.
            if (element is Paragraph paragraph)
            {
                ProcessParagraph(paragraph, stylesPart, numberingPart, sb, ref listStack, ref currentListLevel, options);
            }
            else if (element is Table table && options.ExtractTables)
            {
                // Cerrar listas abiertas antes de procesar tabla
                CloseAllLists(sb, listStack);
                // Lists are closed before the table so that the table is not emitted inside a
                // list; when ExtractTables is false the table is dropped and open lists stay open.
                currentListLevel = -1;

                ProcessTable(table, sb, options);
            }
        }

        // Cerrar listas abiertas
        CloseAllLists(sb, listStack);

        sb.AppendLine("</body></html>");

        return sb.ToString();
    }

    /// <summary>
    /// Resolves a heading level from 1 to 6, or 0 for a normal paragraph, trying in order: the
    /// style id in HeadingStyleMap, the style's display name, the style's outline level, the
    /// paragraph's own outline level, and finally a bold-text heuristic.
    /// </summary>
    private int DetectHeadingLevel(Paragraph paragraph, StyleDefinitionsPart? stylesPart, DocumentConversionOptions options)
    {
        var paragraphProperties = paragraph.ParagraphProperties;
        var styleId = paragraphProperties?.ParagraphStyleId?.Val?.Value;

        if (!string.IsNullOrEmpty(styleId))
        {
            // Buscar en el mapa de estilos conocidos
            if (HeadingStyleMap.TryGetValue(styleId, out var level))
            {
                // Matched case-insensitively, for example "heading 2" gives 2.
                return level;
            }

            // Buscar en la definición del estilo
            if (stylesPart?.Styles != null)
            {
                var style = stylesPart.Styles.Elements<Style>()
                    .FirstOrDefault(s => s.StyleId?.Value == styleId);

                if (style != null)
                {
                    var styleName = style.StyleName?.Val?.Value;
                    if (styleName != null && HeadingStyleMap.TryGetValue(styleName, out level))
                    {
                        return level;
                    }

                    // Verificar si tiene outline level
                    var outlineLevel = style.StyleParagraphProperties?.OutlineLevel?.Val?.Value;
                    // Outline levels are zero-based, so only 0 to 5 map to headings 1 to 6; a
                    // higher value, such as 9, is not treated as a heading.
                    if (outlineLevel != null && outlineLevel < 6)
                    {
                        return outlineLevel.Value + 1;
                    }
                }
            }
        }

        // Verificar outline level directo en el párrafo
        var directOutlineLevel = paragraphProperties?.OutlineLevel?.Val?.Value;
        if (directOutlineLevel != null && directOutlineLevel < 6)
        {
            // Direct paragraph outline levels follow the same rule, for example 2 gives heading 3.
            return directOutlineLevel.Value + 1;
        }

        // Detección inteligente basada en formato (si está habilitada)
        if (options.PreserveStructure)
        {
            // The heuristic applies only with PreserveStructure: a paragraph whose runs are all
            // bold, that is shorter than 100 characters and that does not end with a period
            // becomes heading 3.
            var text = GetParagraphText(paragraph);
            var isBold = IsParagraphBold(paragraph);

            if (isBold && text.Length < 100 && !text.TrimEnd().EndsWith('.'))
            {
                return 3; // Heading 3
            }
        }

        return 0;
    }

    /// <summary>
    /// Every run must be bold, either the plain or the complex-script property; a paragraph with no
    /// runs is not bold.
    /// </summary>
    private bool IsParagraphBold(Paragraph paragraph)
    {
        var runs = paragraph.Descendants<Run>().ToList();
        if (runs.Count == 0) return false;

        return runs.All(run =>
        {
            var props = run.RunProperties;
            return IsOn(props?.Bold) || IsOn(props?.BoldComplexScript);
        });
    }

    /// <summary>
    /// A toggle property is on when present, unless its val turns it off (w:val="0"/"false").
    /// </summary>
    private static bool IsOn(OnOffType? property) => property != null && (property.Val?.Value ?? true);

    /// <summary>
    /// Collects plain text from all runs, including runs nested deeper than the paragraph's direct
    /// children. Within each run, text comes first, then tabs, then breaks, so a run holding "a", a
    /// break and "b" yields "ab\n".
    /// </summary>
    private string GetParagraphText(Paragraph paragraph)
    {
        var sb = new StringBuilder();

        foreach (var run in paragraph.Descendants<Run>())
        {
            foreach (var text in run.Descendants<Text>())
            {
                sb.Append(text.Text);
            }

            // Manejar tabs y breaks
            foreach (var tab in run.Descendants<TabChar>())
            {
                sb.Append('\t');
            }

            foreach (var br in run.Descendants<Break>())
            {
                sb.Append('\n');
            }
        }

        return sb.ToString();
    }

    /// <summary>
    /// Builds inline HTML per run; runs with no Text elements are skipped, so tab-only or
    /// break-only runs add nothing here.
    /// </summary>
    private string GetFormattedParagraphHtml(Paragraph paragraph)
    {
        var sb = new StringBuilder();

        foreach (var run in paragraph.Descendants<Run>())
        {
            var props = run.RunProperties;
            var runContent = new StringBuilder();

            foreach (var text in run.Descendants<Text>())
            {
                runContent.Append(text.Text);
            }

            if (runContent.Length == 0) continue;

            // Text is escaped before the formatting tags are added, so only the added tags remain
            // live HTML.
            var runHtml = EscapeHtml(runContent.ToString());

            // Aplicar formato - el HTML intermedio se genera para procesar con ReverseMarkdown
            var isBold = IsOn(props?.Bold) || IsOn(props?.BoldComplexScript);
            var isItalic = IsOn(props?.Italic) || IsOn(props?.ItalicComplexScript);
            var isStrike = IsOn(props?.Strike);
            // Underline counts only when a val is present and is not "none"; an underline element
            // without a val is ignored.
            var isUnderline = props?.Underline?.Val?.Value != null &&
                              props.Underline.Val.Value != UnderlineValues.None;

            // Siempre usar HTML para preservar el formato
            // El ReverseMarkdown con GFM convertirá esto a Markdown
            if (isBold)
            {
                // Wrapping order puts strong innermost and u outermost; a bold, italic run "x"
                // becomes <em><strong>x</strong></em>.
                runHtml = $"<strong>{runHtml}</strong>";
            }

            if (isItalic)
            {
                runHtml = $"<em>{runHtml}</em>";
            }

            if (isStrike)
            {
                runHtml = $"<del>{runHtml}</del>";
            }

            if (isUnderline)
            {
                runHtml = $"<u>{runHtml}</u>";
            }

            sb.Append(runHtml);
        }

        return sb.ToString();
    }

    /// <summary>
    /// listLevel is zero-based, so the stack depth must be listLevel + 1. Going from depth 3 to
    /// level 0 closes two lists, and going from depth 1 to level 2 opens two lists. Any new lists
    /// take this item's type, while lists already open keep theirs.
    /// </summary>
    private void ProcessListItem(string text, int listLevel, NumberingDefinitionsPart? numberingPart, NumberingProperties numberingProps, StringBuilder sb, ref Stack<string> listStack, ref int currentListLevel)
    {
        var listType = DetermineListType(numberingPart, numberingProps, listLevel);

        // Cerrar listas si cambia el nivel
        while (listStack.Count > listLevel + 1)
        {
            var closedList = listStack.Pop();
            sb.AppendLine($"</{closedList}>");
        }

        // Abrir nueva lista si es necesario
        while (listStack.Count < listLevel + 1)
        {
            listStack.Push(listType);
            sb.AppendLine($"<{listType}>");
        }

        // Item text is escaped plain text, so inline formatting is not carried into list items.
        sb.AppendLine($"<li>{EscapeHtml(text)}</li>");
        currentListLevel = listLevel;
    }

    /// <summary>
    /// Follows the chain numId, numbering instance, abstract definition, and the level with this
    /// index, then its number format. Any missing link, and any exception, yields "ul".
    /// </summary>
    private string DetermineListType(NumberingDefinitionsPart? numberingPart, NumberingProperties numberingProps, int level)
    {
        try
        {
            var numId = numberingProps.NumberingId?.Val?.Value;
            if (numId == null) return "ul";

            var numbering = numberingPart?.Numbering;
            if (numbering == null) return "ul";

            // Buscar la instancia de numeración
            var numInstance = numbering.Elements<NumberingInstance>()
                .FirstOrDefault(n => n.NumberID?.Value == numId);

            if (numInstance?.AbstractNumId?.Val?.Value == null)
                return "ul";

            // Buscar la definición abstracta
            var abstractNum = numbering.Elements<AbstractNum>()
                .FirstOrDefault(a => a.AbstractNumberId?.Value == numInstance.AbstractNumId.Val.Value);

            if (abstractNum == null) return "ul";

            // Buscar el nivel específico
            var levelElement = abstractNum.Elements<Level>()
                .FirstOrDefault(l => l.LevelIndex?.Value == level);

            if (levelElement?.NumberingFormat?.Val?.Value == null)
                return "ul";

            var format = levelElement.NumberingFormat.Val.Value;

            // Determinar si es lista ordenada o con viñetas
            if (format == NumberFormatValues.Bullet)
                return "ul";

            // Only these five formats give an ordered list; every other format, bullets included,
            // gives "ul".
            if (format == NumberFormatValues.Decimal ||
                format == NumberFormatValues.LowerLetter ||
                format == NumberFormatValues.UpperLetter ||
                format == NumberFormatValues.LowerRoman ||
                format == NumberFormatValues.UpperRoman)
                return "ol";

            return "ul";
        }
        catch
        {
            return "ul";
        }
    }

    /// <summary>
    /// The first row is emitted as header cells (th) and every later row as data cells (td).
    /// </summary>
    private void ProcessTable(Table table, StringBuilder sb, DocumentConversionOptions options)
    {
        sb.AppendLine("<table>");

        var isFirstRow = true;

        // Only this table's own rows and cells are walked. A nested table's text is flattened
        // into the cell that holds it, through the cell's paragraphs.
        foreach (var row in table.Elements<TableRow>())
        {
            sb.AppendLine("<tr>");

            var tag = isFirstRow ? "th" : "td";

            foreach (var cell in row.Elements<TableCell>())
            {
                var cellContent = new StringBuilder();

                // Descendants also reaches paragraphs of nested tables, and each paragraph's text
                // is joined with one space, so formatting and line structure inside cells are
                // flattened.
                foreach (var paragraph in cell.Descendants<Paragraph>())
                {
                    if (cellContent.Length > 0)
                    {
                        cellContent.Append(" ");
                    }
                    cellContent.Append(GetParagraphText(paragraph));
                }

                var escaped = EscapeHtml(cellContent.ToString().Trim());
                sb.AppendLine($"<{tag}>{escaped}</{tag}>");
            }

            sb.AppendLine("</tr>");
            isFirstRow = false;
        }

        sb.AppendLine("</table>");
    }

    /// <summary>
    /// Pops every open list, innermost first, so closing tags nest correctly.
    /// </summary>
    private static void CloseAllLists(StringBuilder sb, Stack<string> listStack)
    {
        while (listStack.Count > 0)
        {
            var listType = listStack.Pop();
            sb.AppendLine($"</{listType}>");
        }
    }

    /// <summary>
    /// The ampersand is replaced first so that the entities added by later replacements are not
    /// escaped again; for example "a&lt;b&amp;c" becomes "a&amp;lt;b&amp;amp;c".
    /// </summary>
    private static string EscapeHtml(string text)
    {
        return text
            .Replace("&", "&amp;")
            .Replace("<", "&lt;")
            .Replace(">", "&gt;")
            .Replace("\"", "&quot;")
            .Replace("'", "&#39;");
    }

    /// <summary>
    /// A new converter is built on each call from the options; with Bypass, tags that
    /// ReverseMarkdown has no converter for are dropped while their contents are still converted.
    /// </summary>
    private string ConvertHtmlToMarkdown(string html, DocumentConversionOptions options)
    {
        var config = new Config
        {
            GithubFlavored = options.GitHubFlavored,

            // Configurar conversión de elementos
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
        };

        var converter = new Converter(config);

        return converter.Convert(html);
    }

    /// <summary>
    /// Trailing spaces are removed first, so lines holding only whitespace become empty and then
    /// fold into the blank-line collapse; "a\n  \n\n\nb" becomes "a\n\n\n\nb" and then "a\n\nb".
    /// </summary>
    private static string CleanupMarkdown(string markdown)
    {
        // Eliminar espacios al final de las líneas
        markdown = _trailingWhitespacePattern.Replace(markdown, "\n");

        // Eliminar múltiples líneas en blanco consecutivas
        markdown = _multipleBlankLinesPattern.Replace(markdown, "\n\n");

        // The final Trim removes leading and trailing blank lines left by the HTML wrapper.
        return markdown.Trim();
    }
}
