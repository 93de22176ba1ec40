using System.Text;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using ValdeMex.Rag.DocumentConversion.Interfaces;

namespace ValdeMex.Rag.DocumentConversion.Docx;

public partial class DocxToMarkdownConverter
{
    /// <summary>
    /// Writes one body paragraph into the intermediate HTML: numbered paragraphs become list
    /// items, headings (DetectHeadingLevel) become h1-h6, the rest a &lt;p&gt; with its run formatting.
    /// Empty paragraphs add nothing.
    /// </summary>
    private void ProcessParagraph(
        Paragraph paragraph,
        StyleDefinitionsPart? stylesPart,
        NumberingDefinitionsPart? numberingPart,
        StringBuilder sb,
        ref Stack<string> listStack,
        ref int currentListLevel,
        DocumentConversionOptions options)
    {
        var text = GetParagraphText(paragraph);
        if (string.IsNullOrWhiteSpace(text)) return;

        var numberingProps = paragraph.ParagraphProperties?.NumberingProperties;
        if (numberingProps != null)
        {
            var listLevel = numberingProps.NumberingLevelReference?.Val?.Value ?? 0;
            ProcessListItem(text.Trim(), listLevel, numberingPart, numberingProps, sb, ref listStack, ref currentListLevel);
            return;
        }

        // Any other paragraph ends the open lists.
        CloseAllLists(sb, listStack);
        currentListLevel = -1;

        var headingLevel = DetectHeadingLevel(paragraph, stylesPart, options);
        if (headingLevel > 0)
        {
            sb.AppendLine($"<h{headingLevel}>{EscapeHtml(text.Trim())}</h{headingLevel}>");
            return;
        }

        sb.AppendLine($"<p>{GetFormattedParagraphHtml(paragraph)}</p>");
    }
}
