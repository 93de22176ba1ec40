namespace ValdeMex.Rag.DocumentConversion.Pdf.Models;

/// <summary>
/// Tipo de bloque extraído de una página PDF.
/// </summary>
internal enum PdfBlockType
{
    /// <summary>
    /// Kinds of block recognised on a PDF page, including page headers and footers.
    /// </summary>
    Paragraph,
    Heading1,
    Heading2,
    Heading3,
    ListItem,
    TableRow,
    Code,
    Header,
    Footer
}
