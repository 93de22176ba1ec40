namespace ValdeMex.Rag.DocumentConversion.Interfaces
{
    /// <summary>
    /// Opciones para la conversión de documentos.
    /// </summary>
    public class DocumentConversionOptions
    {
        /// <summary>
        /// Nombre del archivo original (incluyendo extensión).
        /// </summary>
        public string? FileName { get; set; }

        /// <summary>
        /// Indica si se debe preservar la estructura del documento (encabezados, listas, etc.).
        /// </summary>
        public bool PreserveStructure { get; set; } = true;

        /// <summary>
        /// Indica si se deben extraer las tablas del documento.
        /// </summary>
        public bool ExtractTables { get; set; } = true;

        /// <summary>
        /// Indica si se debe incluir la metadata del documento en el resultado.
        /// </summary>
        public bool IncludeMetadata { get; set; } = true;

        /// <summary>
        /// Relación mínima entre tamaños de fuente para encabezado nivel 1.
        /// </summary>
        public double H1FontSizeRatio { get; set; } = 1.5;

        /// <summary>
        /// Relación mínima entre tamaños de fuente para encabezado nivel 2.
        /// </summary>
        public double H2FontSizeRatio { get; set; } = 1.2;

        /// <summary>
        /// Indica si se deben eliminar encabezados y pies de página repetidos.
        /// </summary>
        public bool CleanHeadersFooters { get; set; } = true;

        /// <summary>
        /// Indica si se deben unir palabras cortadas por guiones al final de línea.
        /// </summary>
        public bool MergeHyphenatedWords { get; set; } = true;

        /// <summary>
        /// Páginas específicas a procesar (null = todas).
        /// </summary>
        public int[]? PagesToProcess { get; set; }

        /// <summary>
        /// Umbral de detección de palabras pegadas en el texto extraído de PDF,
        /// expresado como fracción del total de palabras del documento. Por defecto 0.02 (2%).
        /// </summary>
        public double PdfGluedWordsThreshold { get; set; } = 0.02;

        /// <summary>
        /// Cuando es <c>true</c>, el conversor descarta el texto rotado del PDF.
        /// </summary>
        public bool PdfIgnoreRotatedText { get; set; } = true;

        /// <summary>
        /// Modo de extracción de palabras sobre cada página del PDF.
        /// </summary>
        public PdfWordExtractionMode PdfWordExtraction { get; set; }

        /// <summary>
        /// Tamaño máximo permitido del documento de entrada en bytes.
        /// </summary>
        public long MaxInputSizeBytes { get; set; } = 20 * 1024 * 1024;

        /// <summary>
        /// Time limit for one conversion. The HTML converter hands it to
        /// DocumentConversionGuard.RunWithTimeoutAsync together with the caller's token, and only
        /// parsing and conversion run inside that call. Buffering the input happens before it.
        /// </summary>
        public TimeSpan ConversionTimeout { get; set; } = TimeSpan.FromSeconds(30);

        /// <summary>
        /// The HTML converter copies this value into ReverseMarkdown's GithubFlavored setting. A
        /// call with null options builds new options, so it gets true.
        /// </summary>
        public bool GitHubFlavored { get; set; } = true;
    }
}
