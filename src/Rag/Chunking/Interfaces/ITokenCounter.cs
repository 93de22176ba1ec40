using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ValdeMex.Rag.Chunking.Interfaces;

/// <summary>
/// Abstracción de contador de tokens para chunking.
/// </summary>
public interface ITokenCounter
{
    /// <summary>Cuenta tokens del texto segun el encoder interno.</summary>
    int CountTokens(string text);

    /// <summary>Cuenta tokens de un fragmento sin copiarlo a string.</summary>
    int CountTokens(ReadOnlySpan<char> text);

    /// <summary>Cuenta tokens de forma asincrona (para textos largos).</summary>
    ValueTask<int> CountTokensAsync(string text, CancellationToken ct = default);

    /// <summary>Codifica texto a tokens (lista de IDs enteros).</summary>
    IReadOnlyList<int> Encode(string text);

    /// <summary>Decodifica lista de tokens a texto.</summary>
    string Decode(IReadOnlyList<int> tokens);

    /// <summary>
    /// Devuelve el texto acortado para caber en <paramref name="maxTokens"/>.
    /// </summary>
    string TruncateToTokenLimit(string text, int maxTokens);

    /// <summary>
    /// Divide el texto en segmentos de tokens maximos, solapando
    /// <paramref name="overlap"/> tokens entre segmentos consecutivos.
    /// </summary>
    IEnumerable<string> SplitByTokens(string text, int tokensPerSegment, int overlap = 0);

    /// <summary>Nombre del modelo/encoder en uso.</summary>
    string ModelName { get; }
}
