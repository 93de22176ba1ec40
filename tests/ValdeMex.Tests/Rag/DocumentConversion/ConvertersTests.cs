/*
 * Checks the PDF, DOCX and HTML converters against small documents built in memory. The PDF is
 * made with PdfPig's builder, the Word file with the Open XML SDK, and the HTML is UTF-8 bytes.
 * Each test converts its document and checks the title metadata, heading levels, inline formatting
 * and body text. The same bytes then go through both the byte-array and the stream overloads under
 * a 64-byte limit, and both must throw InvalidDataException. One PDF test also checks that words
 * on slightly offset baselines are read as one line in order.
 */
using System.Text;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;
using ValdeMex.Rag.DocumentConversion.Docx;
using ValdeMex.Rag.DocumentConversion.Html;
using ValdeMex.Rag.DocumentConversion.Interfaces;
using ValdeMex.Rag.DocumentConversion.Pdf;
using Xunit;

namespace ValdeMex.Tests.Rag.DocumentConversion;

public class ConvertersTests
{
    /// <summary>
    /// The 64-byte limit is below the size of every document built here, so conversion must always
    /// be refused. The instance is shared across tests and never changed.
    /// </summary>
    private static readonly DocumentConversionOptions Tiny = new() { MaxInputSizeBytes = 64 };

    /// <summary>Both entry points refuse a document past MaxInputSizeBytes.</summary>
    private static async Task AssertRefusesOversized(IDocumentConverter converter, byte[] document)
    {
        await Assert.ThrowsAsync<InvalidDataException>(() => converter.ConvertToMarkdownAsync(document, Tiny));
        // The stream overload is checked separately, so the limit must hold when input arrives as
        // a stream as well as from a byte array.
        await Assert.ThrowsAsync<InvalidDataException>(() => converter.ConvertToMarkdownAsync(new MemoryStream(document), Tiny));
    }

    [Fact]
    public async Task Pdf_TitleHeadingsAndText_AndSizeLimit()
    {
        var builder = new PdfDocumentBuilder();
        builder.DocumentInformation.Title = "Informe anual";
        // The page mixes three sizes. The 26pt line is expected as a level-one heading, the 16pt
        // line as level two, and the 11pt lines as plain text.
        var regular = builder.AddStandard14Font(Standard14Font.Helvetica);
        var page = builder.AddPage(UglyToad.PdfPig.Content.PageSize.A4);
        page.AddText("Informe anual", 26, new PdfPoint(50, 760), regular);
        page.AddText("Resultados", 16, new PdfPoint(50, 720), regular);
        // Body lines start at y 690 and step down 16 points each, the spacing of ordinary
        // consecutive lines.
        var y = 690;
        foreach (var line in new[] { "las ventas subieron durante todo el periodo", "los costes bajaron en cada trimestre del ejercicio", "el equipo cumplio todos los objetivos fijados" })
        {
            page.AddText(line, 11, new PdfPoint(50, y), regular);
            y -= 16;
        }
        var pdf = builder.Build();

        var converter = new PdfToMarkdownConverter();
        var result = await converter.ConvertToMarkdownAsync(pdf);

        Assert.True(result.Success, result.ErrorMessage);
        // The title is read from the PDF document information.
        Assert.Equal("Informe anual", result.Metadata!.Title);
        Assert.Equal(1, result.PagesProcessed);
        Assert.Contains("# Informe anual", result.Markdown);
        Assert.Contains("## Resultados", result.Markdown);
        Assert.Contains("los costes bajaron en cada trimestre", result.Markdown);
        await AssertRefusesOversized(converter, pdf);
    }

    [Fact]
    public async Task Pdf_SameLineWordsOnSlightlyDifferentBaselines_KeepReadingOrder()
    {
        var builder = new PdfDocumentBuilder();
        var regular = builder.AddStandard14Font(Standard14Font.Helvetica);
        var bold = builder.AddStandard14Font(Standard14Font.HelveticaBold);
        var page = builder.AddPage(UglyToad.PdfPig.Content.PageSize.A4);
        // Bold "Riesgo" sits 0.8pt below the regular text set tight after it: one line, since the
        // bottoms differ by less than the 3pt line tolerance.
        var end = page.AddText("Riesgo", 11, new PdfPoint(50, 699.2), bold)[^1].BoundingBox.Right;
        // MeasureText gives the colon's left offset without drawing it. The next text can then
        // start with its colon 0.3pt after "Riesgo", too close to read as a space.
        var colonLeft = page.MeasureText(":", 11, new PdfPoint(0, 700), regular)[0].BoundingBox.Left;
        page.AddText(": alto para todos los pacientes", 11, new PdfPoint(end + 0.3 - colonLeft, 700), regular);

        var result = await new PdfToMarkdownConverter().ConvertToMarkdownAsync(builder.Build());

        Assert.True(result.Success, result.ErrorMessage);
        Assert.Contains("Riesgo: alto para todos los pacientes", result.Markdown);
    }

    [Fact]
    public async Task Docx_TitleHeadingsListsAndFormatting_SupportedExtensions_AndSizeLimit()
    {
        // The memory stream outlives the document. Disposing the WordprocessingDocument at the end
        // of the using block writes the package into it before ToArray runs.
        var stream = new MemoryStream();
        using (var doc = WordprocessingDocument.Create(stream, WordprocessingDocumentType.Document))
        {
            doc.PackageProperties.Title = "Manual de uso";
            var main = doc.AddMainDocumentPart();
            // Abstract numbering 1 is decimal at level 0 and is exposed as instance 7. Item
            // paragraphs refer to id 7 at level 0, so they are expected to come out as "1." and
            // "2.".
            var numbering = main.AddNewPart<NumberingDefinitionsPart>();
            numbering.Numbering = new Numbering(
                new AbstractNum(new Level(new NumberingFormat { Val = NumberFormatValues.Decimal }) { LevelIndex = 0 }) { AbstractNumberId = 1 },
                new NumberingInstance(new AbstractNumId { Val = 1 }) { NumberID = 7 });

            // The paragraph style ids Heading1 and Heading2 are expected to become "#" and "##".
            static Paragraph Styled(string style, string text) => new(
                new ParagraphProperties(new ParagraphStyleId { Val = style }), new Run(new Text(text)));
            static Paragraph Item(string text) => new(
                new ParagraphProperties(new NumberingProperties(new NumberingLevelReference { Val = 0 }, new NumberingId { Val = 7 })),
                new Run(new Text(text)));

            main.Document = new Document(new Body(
                Styled("Heading1", "Instalación"),
                new Paragraph(
                    new Run(new Text("Ejecute el ") { Space = SpaceProcessingModeValues.Preserve }),
                    new Run(new RunProperties(new Bold()), new Text("instalador")),
                    new Run(new Text(" y siga los pasos.") { Space = SpaceProcessingModeValues.Preserve })),
                Item("Descargar"),
                Item("Instalar"),
                Styled("Heading2", "Requisitos"),
                new Paragraph(new Run(new RunProperties(new Bold()), new Text("Nota importante"))),
                new Paragraph(new Run(new Text("Se necesita .NET 10.")))));
        }
        var docx = stream.ToArray();

        var converter = new DocxToMarkdownConverter();
        var result = await converter.ConvertToMarkdownAsync(docx);

        Assert.True(result.Success, result.ErrorMessage);
        Assert.Equal("Manual de uso", result.Metadata!.Title);
        // Line endings are normalised so the multi-line assertion holds whatever newline the
        // converter writes.
        var md = result.Markdown.Replace("\r\n", "\n");
        Assert.Contains("# Instalación", md);
        Assert.Contains("Ejecute el **instalador** y siga los pasos.", md);
        // Consecutive numbered paragraphs come out as one numbered list.
        Assert.Contains("1. Descargar\n2. Instalar", md);
        Assert.Contains("## Requisitos", md);
        Assert.Contains("### Nota importante", md); // short all-bold paragraph taken as a heading
        Assert.Contains("Se necesita .NET 10.", md);
        // The extension check accepts an upper-case name given without a leading dot.
        Assert.True(converter.SupportsExtension("DOCX"));
        Assert.False(converter.SupportsExtension(".doc")); // legacy binary Word is not an Open XML package
        Assert.DoesNotContain(".doc", converter.SupportedExtensions);
        await AssertRefusesOversized(converter, docx);
    }

    [Fact]
    public async Task Html_TitleHeadingsAndText_DropsChrome_SizeLimit()
    {
        // The script in the head and the nav bar in the body are page chrome that the output must
        // not contain. The title comes from the title element.
        var html = Encoding.UTF8.GetBytes("""
            <html><head><title>Guía rápida</title><script>alert(1)</script></head>
            <body><nav>Inicio | Contacto</nav>
            <h1>Primeros pasos</h1><p>Abra la <em>consola</em> y escriba el comando.</p>
            <h2>Opciones</h2><ul><li>rápida</li><li>completa</li></ul></body></html>
            """);

        var converter = new HtmlToMarkdownConverter();
        var result = await converter.ConvertToMarkdownAsync(html);

        Assert.True(result.Success, result.ErrorMessage);
        Assert.Equal("Guía rápida", result.Metadata!.Title);
        Assert.Contains("# Primeros pasos", result.Markdown);
        // An em element becomes single-asterisk emphasis.
        Assert.Contains("Abra la *consola* y escriba el comando.", result.Markdown);
        Assert.Contains("## Opciones", result.Markdown);
        // List items become "- " bullets.
        Assert.Contains("- completa", result.Markdown);
        Assert.DoesNotContain("Contacto", result.Markdown);
        Assert.DoesNotContain("alert", result.Markdown);
        await AssertRefusesOversized(converter, html);
    }
}
