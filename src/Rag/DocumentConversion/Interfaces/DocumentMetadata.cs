namespace ValdeMex.Rag.DocumentConversion.Interfaces
{
    /// <summary>
    /// Metadata extraída de un documento.
    /// </summary>
    public class DocumentMetadata
    {
        /// <summary>
        /// Título del documento.
        /// </summary>
        public string? Title { get; set; }

        /// <summary>
        /// Autor del documento.
        /// </summary>
        public string? Author { get; set; }

        /// <summary>
        /// Tema o asunto del documento.
        /// </summary>
        public string? Subject { get; set; }

        /// <summary>
        /// Palabras clave del documento.
        /// </summary>
        public string? Keywords { get; set; }

        /// <summary>
        /// Creador/generador del documento.
        /// </summary>
        public string? Creator { get; set; }

        /// <summary>
        /// Fecha de creación.
        /// </summary>
        public DateTime? CreationDate { get; set; }

        /// <summary>
        /// Fecha de última modificación.
        /// </summary>
        public DateTime? ModificationDate { get; set; }

        /// <summary>
        /// Número de páginas del documento.
        /// </summary>
        public int PageCount { get; set; }

        /// <summary>
        /// Tamaño del archivo original en bytes.
        /// </summary>
        public long FileSizeBytes { get; set; }

        /// <summary>
        /// Metadata adicional específica del formato.
        /// </summary>
        public Dictionary<string, string> CustomProperties { get; set; } = [];
    }
}
