#nullable enable
namespace ValdeMex.Rag.Interfaces;

/// <summary>
/// Identifica el propósito/cliente de una llamada de embedding. Se usa para
/// resolver qué API key y qué modelo deben usarse a nivel granular por cliente
/// (gestión / servicios long / servicios short / consultas Rag chat).
///
/// Se intencionó que SIEMPRE sea obligatorio pasar este contexto, aunque el
/// servicio haga fallback al proveedor global cuando un cliente no tiene
/// credenciales propias configuradas.
/// </summary>
/// <param name="Purpose">Propósito de la llamada (obligatorio).</param>
/// <param name="ClientId">ID del cliente si aplica (0 = ninguno, ej. consultas globales).</param>
/// <param name="Identidad">Identidad externa del cliente si aplica (null = ninguna).</param>
public sealed record EmbeddingRequestContext(
    EmbeddingPurpose Purpose,
    int ClientId = 0,
    string? Identidad = null);
