using System;
using System.Collections.Generic;

namespace ValdeMex.Contexto.Modelos;

/// <summary>
/// Resumen del paquete que se envía al proveedor en un turno. Lo computa el
/// repositorio aplicando ventana deslizante por tokens — no se trata de
/// "perfeccionismo" sino de no superar la ventana efectiva del contexto.
///
/// Convenio temporal:
/// - <see cref="Mensajes"/> va en orden ascendente (cronológico): el más antiguo
///   primero, el más reciente al final. Coincide con el formato que esperan
///   todos los proveedores para prompts multi-turno.
/// - <see cref="ResumenPasado"/> cuando no es nulo representa los turnos
///   excluidos por la ventana — el repositorio lo construye como "pasado
///   condensado" para que el proveedor conozca el contexto histórico sin
///   gastar tokens reales.
/// </summary>
public sealed record SobreContexto
{
    public SobreContexto() { }

    /// <summary>
    /// VentanaTokens is not a parameter, so this path always leaves it at 6000. TokensEntradaTotal
    /// is stored without being compared to that window. Mensajes must not be null, because
    /// EstaVacia reads its Count.
    /// </summary>
    public SobreContexto(
        Guid conversacionId,
        Guid ultimoTurnoId,
        IReadOnlyList<MensajeContexto> mensajes,
        int tokensEntradaTotal,
        string? resumenPasado = null)
    {
        ConversacionId = conversacionId;
        UltimoTurnoId = ultimoTurnoId;
        Mensajes = mensajes;
        TokensEntradaTotal = tokensEntradaTotal;
        ResumenPasado = resumenPasado;
    }

    public Guid ConversacionId { get; init; }

    public Guid UltimoTurnoId { get; init; }

    public IReadOnlyList<MensajeContexto> Mensajes { get; init; } = Array.Empty<MensajeContexto>();

    public int TokensEntradaTotal { get; init; }

    public int VentanaTokens { get; init; } = 6000;

    public string? ResumenPasado { get; init; }

    /// <summary>
    /// A summary that is only whitespace counts as absent.
    /// </summary>
    public bool TieneResumenPasado => !string.IsNullOrWhiteSpace(ResumenPasado);

    /// <summary>
    /// This looks only at Mensajes, so a context with a past summary but no messages still reports
    /// as empty.
    /// </summary>
    public bool EstaVacia => Mensajes.Count == 0;
}
