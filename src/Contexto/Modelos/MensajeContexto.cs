using System;
using System.Collections.Generic;
using System.Linq;

namespace ValdeMex.Contexto.Modelos;

/// <summary>
/// Un mensaje del contexto (system, user, assistant o tool) con sus partes. Se guarda en la tabla
/// <c>mensaje</c> (content_parts como jsonb) y viaja en <c>ventana_contexto.mensajes_ventana</c>.
/// </summary>
public sealed record MensajeContexto(
    Guid Id,
    string Rol,
    IReadOnlyList<MensajeParte> Partes,
    int TokensEstimados)
{
    /// <summary>
    /// El texto del mensaje: sus partes de texto y los resultados de herramientas, separados por
    /// salto de línea. Imágenes y llamadas a herramientas no aportan texto.
    /// </summary>
    public string ObtenerTextoCompleto() =>
        string.Join("\n", Partes.Select(p => p switch
        {
            TextoParte t => t.Texto,
            ToolResultParte r => r.Result,
            _ => null
        }).Where(t => t is not null));
}
