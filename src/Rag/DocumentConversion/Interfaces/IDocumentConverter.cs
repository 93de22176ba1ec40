/*
 * Contracts for converting document content into Markdown: each converter reports the file
 * extensions it handles, and a factory holds registered converters and hands one back for a given
 * extension.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace ValdeMex.Rag.DocumentConversion.Interfaces;

public interface IDocumentConverter
{
    IReadOnlyCollection<string> SupportedExtensions { get; }

    bool SupportsExtension(string extension);

    Task<DocumentConversionResult> ConvertToMarkdownAsync(
        byte[] content,
        DocumentConversionOptions? options = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Stream overload of the byte-array conversion; both take optional conversion options and a
    /// cancellation token.
    /// </summary>
    Task<DocumentConversionResult> ConvertToMarkdownAsync(
        Stream stream,
        DocumentConversionOptions? options = null,
        CancellationToken cancellationToken = default);
}

public interface IDocumentConverterFactory
{
    /// <summary>
    /// Callers can query HasConverter first to learn whether an extension is covered before asking
    /// for a converter.
    /// </summary>
    IDocumentConverter GetConverter(string extension);
    bool HasConverter(string extension);
    IReadOnlyCollection<string> GetSupportedExtensions();
    void RegisterConverter(IDocumentConverter converter);
}

/// <summary>
/// Modo global de extracción de palabras de PdfPig.
/// </summary>
public enum PdfWordExtractionMode
{
    /// <summary>
    /// Auto-decisión por página.
    /// </summary>
    Auto,

    /// <summary>
    /// Fuerza DefaultWordExtractor.
    /// </summary>
    Default,

    /// <summary>
    /// Fuerza NearestNeighbourWordExtractor.
    /// </summary>
    NearestNeighbour
}
