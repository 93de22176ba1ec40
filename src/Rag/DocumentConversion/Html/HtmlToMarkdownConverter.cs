/*
 * Converts HTML bytes or streams to Markdown by parsing them with AngleSharp, pruning the DOM, and
 * handing the body HTML to ReverseMarkdown before a regex cleanup pass. Both public entry points
 * go through the stream overload, which buffers the input and runs ConvertCoreAsync under the
 * guard's timeout. ConvertCoreAsync reads the metadata before CleanDom mutates the document, then
 * converts only the body's outer HTML. Failures other than cancellation become an unsuccessful
 * result rather than an exception.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using AngleSharp;
using AngleSharp.Dom;
using AngleSharp.Io;
using Microsoft.Extensions.Logging;
using ReverseMarkdown;
using ValdeMex.Rag.DocumentConversion.Interfaces;

namespace ValdeMex.Rag.DocumentConversion.Html;

/// <summary>
/// Convierte documentos HTML a Markdown usando ReverseMarkdown.
/// </summary>
public class HtmlToMarkdownConverter : IDocumentConverter
{
    private static readonly string[] _supportedExtensions = { ".html", ".htm", ".xhtml" };
    private static readonly IConfiguration _angleConfig = Configuration.Default;
    /// <summary>
    /// One browsing context is created from the default configuration and shared by every instance
    /// and call.
    /// </summary>
    private static readonly IBrowsingContext _angleContext = BrowsingContext.New(_angleConfig);
    /// <summary>
    /// The patterns are built once and used by CleanupMarkdown in the order that method applies
    /// them.
    /// </summary>
    private static readonly Regex _multipleBlankLinesPattern = DocumentConversionGuard.CreateRegex(@"\n{3,}");
    private static readonly Regex _trailingWhitespacePattern = DocumentConversionGuard.CreateRegex(@"[ \t]+\n");
    private static readonly Regex _escapeOnlyLinesPattern = DocumentConversionGuard.CreateRegex(@"^\s*\\+\s*$", RegexOptions.Multiline);
    private static readonly Regex _duplicateHorizontalRulesPattern = DocumentConversionGuard.CreateRegex(@"(---\n)+");
    /// <summary>
    /// Optional; when null, every log call is skipped through the null-conditional operator.
    /// </summary>
    private readonly ILogger<HtmlToMarkdownConverter>? _logger;

    public HtmlToMarkdownConverter(ILogger<HtmlToMarkdownConverter>? logger = null)
    {
        _logger = logger;
    }

    /// <summary>
    /// Extensiones soportadas por el convertidor.
    /// </summary>
    public IReadOnlyCollection<string> SupportedExtensions => _supportedExtensions;

    /// <summary>
    /// Indica si este convertidor acepta la extensión indicada.
    /// </summary>
    public bool SupportsExtension(string extension)
    {
        // A missing leading dot is added and the value is lowercased, so "HTM" becomes ".htm" and
        // matches.
        var normalized = extension.StartsWith('.') ? extension : "." + extension;
        return _supportedExtensions.Contains(normalized.ToLowerInvariant());
    }

    /// <inheritdoc />
    public async Task<DocumentConversionResult> ConvertToMarkdownAsync(
        byte[] content,
        DocumentConversionOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        options ??= new DocumentConversionOptions();

        DocumentConversionGuard.EnsureSizeWithinLimit(content.Length, options, "HTML");
        // The array is wrapped and sent through the stream overload, so the buffering and timeout
        // steps there apply to byte input too.
        var stream = new MemoryStream(content);
        return await ConvertToMarkdownAsync(stream, options, cancellationToken);
    }

    /// <inheritdoc />
    public async Task<DocumentConversionResult> ConvertToMarkdownAsync(
        Stream stream,
        DocumentConversionOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        options ??= new DocumentConversionOptions();

        var buffered = await DocumentConversionGuard.BufferWithLimitAsync(stream, options, "HTML", cancellationToken);
        // The parse and conversion run inside the guard's timeout wrapper, which supplies its own
        // token to ConvertCoreAsync.
        return await DocumentConversionGuard.RunWithTimeoutAsync(
            ct => ConvertCoreAsync(buffered, options, ct),
            options,
            "HTML",
            cancellationToken);
    }

    private async Task<DocumentConversionResult> ConvertCoreAsync(
        MemoryStream stream,
        DocumentConversionOptions options,
        CancellationToken cancellationToken)
    {
        var stopwatch = Stopwatch.StartNew();

        try
        {
            _logger?.LogDebug("Iniciando conversión de HTML a Markdown");

            string html;
            // leaveOpen keeps the stream usable after the reader is disposed, because
            // stream.Length is read again for the metadata; a byte order mark, if present,
            // overrides the UTF-8 default.
            using (var reader = new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true, bufferSize: -1, leaveOpen: true))
            {
                html = reader.ReadToEnd();
            }

            // Whitespace-only input also fails here, and returns without a processing time.
            if (string.IsNullOrWhiteSpace(html))
            {
                return DocumentConversionResult.Error("El documento HTML está vacío");
            }

            var warnings = new List<string>();

            // The HTML is parsed from the string already read, with a blank address as the
            // document URL.
            using var document = await _angleContext.OpenAsync(
                req => req.Content(html).Address("about:blank"),
                cancellationToken).ConfigureAwait(false);

            // Metadata comes from the unpruned DOM, and the size is the buffered byte length, not
            // the character count.
            var metadata = ExtractMetadataFromDom(document, stream.Length);

            CleanDom(document, options, warnings);
            // Only the body is converted, so head content such as the title reaches the result
            // only through metadata.
            var cleanedHtml = document.Body?.OuterHtml ?? document.DocumentElement.OuterHtml;

            var markdown = ConvertHtmlToMarkdown(cleanedHtml, options);
            markdown = CleanupMarkdown(markdown);

            stopwatch.Stop();
            _logger?.LogDebug("Conversión HTML completada en {Time}ms", stopwatch.ElapsedMilliseconds);

            return new DocumentConversionResult
            {
                Success = true,
                Markdown = markdown,
                HtmlIntermedio = cleanedHtml,
                Metadata = metadata,
                PagesProcessed = 1,
                ProcessingTimeMs = stopwatch.ElapsedMilliseconds,
                Warnings = warnings
            };
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            _logger?.LogError(ex, "Error durante la conversión de HTML a Markdown");
            return new DocumentConversionResult
            {
                Success = false,
                ErrorMessage = "Error al convertir HTML: " + ex.Message,
                ProcessingTimeMs = stopwatch.ElapsedMilliseconds
            };
        }
    }

    private DocumentMetadata ExtractMetadataFromDom(IDocument document, long fileSize)
    {
        var metadata = new DocumentMetadata
        {
            FileSizeBytes = fileSize,
            PageCount = 1
        };

        // The title element is set first, so a later og:title cannot replace it.
        if (!string.IsNullOrWhiteSpace(document.Title))
        {
            metadata.Title = document.Title.Trim();
        }

        foreach (var element in document.QuerySelectorAll("meta"))
        {
            // Open Graph tags usually carry their key in "property", so it is used when "name" is
            // absent.
            var name = element.GetAttribute("name") ?? element.GetAttribute("property");
            var content = element.GetAttribute("content");

            if (!string.IsNullOrWhiteSpace(name) && !string.IsNullOrWhiteSpace(content))
            {
                ProcessMetaTag(name, content, metadata);
            }
        }

        return metadata;
    }

    private static void ProcessMetaTag(string name, string content, DocumentMetadata metadata)
    {
        var normalized = name.ToLowerInvariant();
        var decoded = WebUtility.HtmlDecode(content);

        switch (normalized)
        {
            case "author":
            case "og:author":
            case "article:author":
                // The ??= assignments keep the first value seen; with "description" before
                // "og:description", the plain description wins.
                metadata.Author ??= decoded;
                break;
            case "og:description":
            case "description":
                metadata.Subject ??= decoded;
                break;
            case "keywords":
                metadata.Keywords ??= decoded;
                break;
            case "generator":
            case "application-name":
                metadata.Creator ??= decoded;
                break;
            case "og:title":
                metadata.Title ??= decoded;
                break;
            default:
                // Other og: and article: keys are stored under their original casing, and a
                // repeated key overwrites the earlier value; for example "og:image" lands in
                // CustomProperties.
                if (normalized.StartsWith("og:") || normalized.StartsWith("article:"))
                {
                    metadata.CustomProperties[name] = decoded;
                }
                break;
        }
    }

    private void CleanDom(IDocument document, DocumentConversionOptions options, List<string> warnings)
    {
        // Script, style and similar elements go first, so their text is excluded from the
        // before/after lengths measured below.
        foreach (var element in document.QuerySelectorAll("script, style, noscript, svg"))
        {
            element.Remove();
        }

        RemoveComments(document.DocumentElement);

        if (options.CleanHeadersFooters)
        {
            // With 1000 characters before and 400 after, 400 is below 500 and the warning is
            // added; an empty body gives 0 and never warns.
            var textBefore = document.Body?.TextContent.Length ?? 0;
            foreach (var element in document.QuerySelectorAll("nav, header, footer, aside, .advertisement, #cookie-banner"))
            {
                element.Remove();
            }

            var textAfter = document.Body?.TextContent.Length ?? 0;
            if (textBefore > 0 && textAfter < textBefore * 0.5)
            {
                warnings.Add("Se eliminó más del 50% del texto visible al purgar navegación y footers");
            }
        }
    }

    private static void RemoveComments(INode node)
    {
        // Walking children from last to first means removing one does not shift the indices still
        // to be visited.
        for (var i = node.ChildNodes.Length - 1; i >= 0; i--)
        {
            var child = node.ChildNodes[i];
            if (child.NodeType == NodeType.Comment)
            {
                node.RemoveChild(child);
                continue;
            }

            if (child.HasChildNodes)
            {
                RemoveComments(child);
            }
        }
    }

    private string ConvertHtmlToMarkdown(string html, DocumentConversionOptions options)
    {
        // Unknown tags are bypassed, dropping the tag but keeping its content, and a new converter
        // is built per call from these options.
        var converterConfig = new Config
        {
            GithubFlavored = options.GitHubFlavored,
            Formatting = { RemoveComments = true },
            Links = { SmartHref = true },
            Tags = { Unknown = Config.UnknownTagsOption.Bypass },
            Tables = { WithoutHeaderRow = Config.TableWithoutHeaderRowHandlingOption.Default }
        };

        var converter = new Converter(converterConfig);
        return converter.Convert(html);
    }

    private static string CleanupMarkdown(string markdown)
    {
        // Line endings are normalized first because every following pattern matches only "\n".
        markdown = markdown.Replace("\r\n", "\n");
        // Spaces and tabs before a newline are dropped, which also removes two-space hard line
        // breaks.
        markdown = _trailingWhitespacePattern.Replace(markdown, "\n");
        // Lines holding only backslashes, with optional whitespace, are emptied so the next pass
        // can collapse them.
        markdown = _escapeOnlyLinesPattern.Replace(markdown, "");
        // Three or more newlines collapse to a single blank line, after the passes above have
        // emptied the lines they clean.
        markdown = _multipleBlankLinesPattern.Replace(markdown, "\n\n");
        // Only directly adjacent rules merge, so "---\n---\n" becomes "---\n" while rules
        // separated by a blank line stay.
        markdown = _duplicateHorizontalRulesPattern.Replace(markdown, "---\n");

        // Trimming removes the leading and trailing blank lines the collapse passes leave behind.
        return markdown.Trim();
    }
}
