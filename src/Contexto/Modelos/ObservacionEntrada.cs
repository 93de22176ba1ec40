using System;

namespace ValdeMex.Contexto.Modelos;

/// <summary>
/// Una observación que el autor quiere dejar asociada a la conversación:
/// una nota interna, una corrección sobre respuestas previas, un agrupador
/// de temas, el resultado de una consulta externa (web, DB) o un adjunto
/// relevante. Se inyecta en el TL vía
/// <see cref="Interfaces.IAlmacenContexto.AgregarObservacionAsync"/>
/// y se evalúa en los siguientes turnos según su tipo + visibilidad.
///
/// Las observaciones son la forma de NEURA de "recordar" conclusiones de
/// consultas externas o de consolidar reglas atómicas sin necesidad de
/// re-derivarlas en cada turno. Combinadas con política determinista
/// (<see cref="Politica.PoliticasEngine"/>) o con prompt_block
/// (<see cref="Prompts.PromptsEngine"/>), producen comportamiento
/// configurable sin re-entrenar el modelo.
///
/// Tipos canónicos (extensible via texto libre en <see cref="Tipo"/>):
/// - <c>note</c> (default): nota libre del autor.
/// - <c>correction</c>: corrección sobre algo dicho antes en la conversación.
/// - <c>grouping</c>: agrupación de temas / señales / hipótesis.
/// - <c>external_query</c>: resultado de una consulta web/DB que vale persistir.
/// - <c>attachment_note</c>: descripción textual de un adjunto remoto.
///
/// Visibilidad:
/// - <c>private</c> (default): solo el autor lo ve y entra en su TL local.
/// - <c>community</c>: lo ven los miembros del mismo grupo.
/// - <c>public</c>: lo ve cualquiera que tenga acceso a la conversación.
/// </summary>
public sealed record ObservacionEntrada
{
    /// <summary>
    /// Only this constructor keeps the defaults: author "system", type "note", visibility "private"
    /// and empty text. Use it with an object initializer to override just some fields.
    /// </summary>
    public ObservacionEntrada() { }

    /// <summary>
    /// Every argument is assigned as given, so a null autor, tipo or texto replaces the default
    /// rather than falling back to it. Tipo and visibilidad are not checked against the canonical
    /// values.
    /// </summary>
    public ObservacionEntrada(
        string autor,
        string tipo,
        string visibilidad,
        string texto,
        string[]? etiquetas = null,
        string[]? adjuntosUri = null,
        Guid? turnoId = null)
    {
        Autor = autor;
        Tipo = tipo;
        Visibilidad = visibilidad;
        Texto = texto;
        Etiquetas = etiquetas;
        AdjuntosUri = adjuntosUri;
        TurnoId = turnoId;
    }

    public string Autor { get; init; } = "system";

    public string Tipo { get; init; } = "note";

    public string Visibilidad { get; init; } = "private";

    public string Texto { get; init; } = string.Empty;

    /// <summary>
    /// Null means no tags; an empty array is kept as is and is not converted to null.
    /// </summary>
    public string[]? Etiquetas { get; init; }

    public string[]? AdjuntosUri { get; init; }

    /// <summary>
    /// Optional; stays null unless a turn is given.
    /// </summary>
    public Guid? TurnoId { get; init; }
}
