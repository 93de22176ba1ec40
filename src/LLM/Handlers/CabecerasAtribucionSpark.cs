/*
 * Stamps fixed attribution headers onto every outgoing request as a System.ClientModel pipeline
 * policy, then hands the message to the next policy. The constructor stores the values once.
 * Sellar writes them on each Process or ProcessAsync call, so every request through one instance
 * carries the same values. All values except the Silbo service class and entity id go through
 * Sanear, which limits the characters allowed and caps the length per header.
 */
using System.ClientModel.Primitives;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;

namespace ValdeMex.LLM.Handlers;

/// <summary>
/// Añade cabeceras de atribución fijas a todas las peticiones a servicios internos.
/// </summary>
internal sealed class CabecerasAtribucionSpark : PipelinePolicy
{
    /// <summary>
    /// Stored as given. Sanitising happens again on every request in Sellar, not once here.
    /// </summary>
    private readonly string _clientId;
    private readonly string _clientEnv;
    private readonly string _clientOp;
    private readonly string _batchId;
    private readonly string _silboEntityId;
    private readonly string _silboServiceClass;
    private readonly bool _silbo;

    public CabecerasAtribucionSpark(string clientId, string clientEnv, string clientOp, string batchId = null, bool silbo = false, string silboEntityId = null, string silboServiceClass = null)
    {
        _clientId = clientId;
        _clientEnv = clientEnv;
        _clientOp = clientOp;
        _batchId = batchId;
        _silbo = silbo;
        _silboEntityId = silboEntityId;
        _silboServiceClass = silboServiceClass;
    }

    /// <summary>
    /// X-Client-Id is written unconditionally. The optional headers are written only when their
    /// value is not null or whitespace. Each header has its own cap: 32, 8, 32 and 36 characters.
    /// </summary>
    private void Sellar(PipelineMessage mensaje)
    {
        // set → reemplaza. El SDK no trae estas cabeceras, pero si las trajera gana siempre el segundo.
        mensaje.Request.Headers.Set("X-Client-Id", Sanear(_clientId, 32));
        if (!string.IsNullOrWhiteSpace(_clientEnv)) mensaje.Request.Headers.Set("X-Client-Env", Sanear(_clientEnv, 8));
        if (!string.IsNullOrWhiteSpace(_clientOp)) mensaje.Request.Headers.Set("X-Client-Op", Sanear(_clientOp, 32));
        if (!string.IsNullOrWhiteSpace(_batchId)) mensaje.Request.Headers.Set("X-Batch-Id", Sanear(_batchId, 36));
        // X-Silbo-Operation reuses _clientOp, sanitized as for X-Client-Op.
        if (_silbo)
        {
            mensaje.Request.Headers.Set("X-Silbo-Operation", Sanear(_clientOp, 32));
            // These two values are written exactly as passed to the constructor, without Sanear
            // and without a blank check.
            mensaje.Request.Headers.Set("X-Silbo-Service-Class", _silboServiceClass);
            mensaje.Request.Headers.Set("X-Silbo-Entity-Id", _silboEntityId);
        }
    }

    // Léxico del Conector: minúsculas, dígitos, . _ - :
    internal static string Sanear(string valor, int maximo)
    {
        // The capacity comes from the untrimmed length, so it is never smaller than the output
        // before truncation.
        var sb = new StringBuilder(valor.Length);
        foreach (var c in valor.Trim())
        {
            // Only ASCII letters are accepted. Accented or other non-ASCII letters fail this test
            // and become underscores.
            var ok = (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '.' || c == '_' || c == '-' || c == ':';
            sb.Append(ok ? char.ToLowerInvariant(c) : '_');
        }
        // Truncation happens after mapping, so replaced characters count toward the cap. For
        // example, "  Prod Env! " with a cap of 8 trims to "Prod Env!", maps to "prod_env_" (9
        // characters) and is cut to "prod_env".
        return sb.Length > maximo ? sb.ToString(0, maximo) : sb.ToString();
    }

    public override void Process(PipelineMessage message, IReadOnlyList<PipelinePolicy> pipeline, int currentIndex)
    {
        // The headers are set before ProcessNext, so later policies in the pipeline, including the
        // transport, see them.
        Sellar(message);
        ProcessNext(message, pipeline, currentIndex);
    }

    public override ValueTask ProcessAsync(PipelineMessage message, IReadOnlyList<PipelinePolicy> pipeline, int currentIndex)
    {
        // The async path stamps the same headers before continuing, so sync and async requests are
        // identical.
        Sellar(message);
        return ProcessNextAsync(message, pipeline, currentIndex);
    }
}
