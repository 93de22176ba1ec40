using UglyToad.PdfPig.Content;

namespace ValdeMex.Rag.DocumentConversion.Pdf.Models
{
    /// <summary>
    /// Bloque de texto extraído de un PDF con información geométrica.
    /// </summary>
    internal class PdfTextBlock
    {
        /// <summary>
        /// Número de página (1-indexed).
        /// </summary>
        public int Page { get; set; }

        /// <summary>
        /// Posición X del bloque (desde la izquierda).
        /// </summary>
        public float X { get; set; }

        /// <summary>
        /// Posición Y del bloque (desde abajo según PdfPig).
        /// </summary>
        public float Y { get; set; }

        /// <summary>
        /// Ancho del bloque en puntos.
        /// </summary>
        public float Width { get; set; }

        /// <summary>
        /// Alto del bloque en puntos.
        /// </summary>
        public float Height { get; set; }

        /// <summary>
        /// Tamaño de fuente en puntos.
        /// </summary>
        public float FontSize { get; set; }

        /// <summary>
        /// Indica si el texto está en negrita.
        /// </summary>
        public bool IsBold { get; set; }

        /// <summary>
        /// Indica si el texto está en cursiva.
        /// </summary>
        public bool IsItalic { get; set; }

        /// <summary>
        /// Texto extraído del bloque.
        /// </summary>
        public string Text { get; set; } = string.Empty;

        /// <summary>
        /// Nombre de la fuente usada.
        /// </summary>
        public string FontName { get; set; } = string.Empty;

        /// <summary>
        /// Tipo de bloque detectado (encabezado, párrafo, etc).
        /// </summary>
        public PdfBlockType BlockType { get; set; }
    }
}
