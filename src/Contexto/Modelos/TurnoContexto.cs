using System;
using System.Collections.Generic;

namespace ValdeMex.Contexto.Modelos;

/// <summary>
/// Metadatos de un turno ya cerrado: qué se envió, qué se recibió, cuánto costó.
/// Se persiste en la tabla <c>turnos</c> y alimenta tanto el guardarraíl de
/// presupuesto determinista como los informes de consumo por cliente.
/// </summary>
public sealed record TurnoContexto
{
    public TurnoContexto() { }

    public TurnoContexto(
        Guid conversacionId,
        string proveedor,
        string modelo,
        string estado,
        int tokensEntrada,
        int tokensSalida,
        int costeCentimos,
        int latenciaMs,
        IReadOnlyList<MensajeContexto> mensajes)
    {
        ConversacionId = conversacionId;
        Proveedor = proveedor;
        Modelo = modelo;
        Estado = estado;
        TokensEntrada = tokensEntrada;
        TokensSalida = tokensSalida;
        CosteCentimos = costeCentimos;
        LatenciaMs = latenciaMs;
        Mensajes = mensajes;
    }

    public Guid ConversacionId { get; init; }

    public string Proveedor { get; init; } = string.Empty;

    public string Modelo { get; init; } = string.Empty;

    public string Estado { get; init; } = "ok";

    public int TokensEntrada { get; init; }

    public int TokensSalida { get; init; }

    /// <summary>
    /// Whole cents, so 250 means 2.50 currency units.
    /// </summary>
    public int CosteCentimos { get; init; }

    public int LatenciaMs { get; init; }

    public IReadOnlyList<MensajeContexto> Mensajes { get; init; } = Array.Empty<MensajeContexto>();

    /// <summary>
    /// Exact, case-sensitive comparison, so "OK" or "Ok" count as not successful.
    /// </summary>
    public bool FueExitoso => Estado == "ok";

    /// <summary>
    /// Plain int addition, for example 1200 + 300 = 1500. In an unchecked context it wraps past
    /// int.MaxValue.
    /// </summary>
    public int TokensTotal => TokensEntrada + TokensSalida;
}
