namespace ValdeMex.Rag.DocumentConversion.Interfaces
{
    /// <summary>
    /// Resultado de la conversión de un documento a Markdown.
    /// </summary>
    public class DocumentConversionResult
    {
        /// <summary>
        /// Indica si la conversión fue exitosa.
        /// </summary>
        public bool Success { get; set; }

        /// <summary>
        /// Contenido del documento en formato Markdown.
        /// </summary>
        public string Markdown { get; set; } = string.Empty;

        /// <summary>
        /// Representación intermedia en HTML saneado, cuando el backend disponga de ella.
        /// </summary>
        public string? HtmlIntermedio { get; set; }

        /// <summary>
        /// Mensaje de error en caso de fallo.
        /// </summary>
        public string? ErrorMessage { get; set; }

        /// <summary>
        /// Metadata extraída del documento original.
        /// </summary>
        public DocumentMetadata? Metadata { get; set; }

        /// <summary>
        /// Número de páginas procesadas.
        /// </summary>
        public int PagesProcessed { get; set; }

        /// <summary>
        /// Tiempo de procesamiento en milisegundos.
        /// </summary>
        public long ProcessingTimeMs { get; set; }

        /// <summary>
        /// Advertencias generadas durante el procesamiento.
        /// </summary>
        public List<string> Warnings { get; set; } = [];

        /// <summary>
        /// Número de páginas del PDF que se re-extrajeron.
        /// </summary>
        public int PdfPagesReextracted { get; set; }

        /// <summary>
        /// Número de palabras rotadas descartadas del PDF.
        /// </summary>
        public int PdfRotatedWordsDiscarded { get; set; }

        /// <summary>
        /// Porcentaje de palabras del documento marcadas como pegadas.
        /// </summary>
        public double PdfGluedWordsPercentage { get; set; }

        /// <summary>
        /// Crea un resultado exitoso.
        /// </summary>
        public static DocumentConversionResult Ok(string markdown, DocumentMetadata? metadata = null)
        {
            // Only Success, Markdown and Metadata are set. PagesProcessed, ProcessingTimeMs and
            // the PDF counters stay at zero, HtmlIntermedio stays null and Warnings stays an empty
            // list, so callers that need them assign them afterwards.
            return new DocumentConversionResult
            {
                Success = true,
                Markdown = markdown,
                Metadata = metadata
            };
        }

        /// <summary>
        /// Crea un resultado de error.
        /// </summary>
        public static DocumentConversionResult Error(string message)
        {
            // Markdown keeps its empty-string default rather than null, so consumers can read it
            // on failure without a null check. Metadata stays null.
            return new DocumentConversionResult
            {
                Success = false,
                ErrorMessage = message
            };
        }
    }
}
