/*
 * Persists and reloads a conversation's context in Postgres through one shared session.
 * CargarAsync reads the window row and decodes its JSON message list. GuardarTurnoAsync inserts a
 * turn and its messages, then asks a database function to rebuild the window. The other two
 * writers add an observation or overwrite the latest summary. Every public method first takes the
 * one-slot semaphore through EntrarAsync and holds it until it returns, so calls on one instance
 * run one at a time over the session's connection. SerializarContentParts fixes the JSON written
 * for message parts, and the Deserializar methods fix the shapes accepted on reading.
 */
using System.Data;
using System.Text.Json;
using Dapper;
using MicroOrmGesg.Interfaces;
using ValdeMex.Contexto.Interfaces;
using ValdeMex.Contexto.Modelos;

namespace ValdeMex.Contexto.Postgres;

/// <summary>
/// Implementación Postgres del almacén de contexto para ValdeMex.
///
/// REGLAS DE PERSISTENCIA:
/// 1. Turnos y mensajes se persisten SÍNCRONOS, NUNCA background writer.
/// 2. Por turno se escriben: turno → mensajes.
/// 3. La ventana_contexto se reconstruye dentro de la misma transacción.
///
/// NOTAS:
///   1. La tabla se llama `ventana_contexto` (NO `contexto`)
///   2. content_parts se serializa como jsonb con un wrapper `partes`.
///   3. Aquí NO usamos MicroOrmGesgEntity<T> porque el esquema es
///      polimórfico (múltiples tipos de mensaje) y la serialización
///      tiene requisitos personalizados (content_parts como jsonb).
/// </summary>
public sealed class PgAlmacenContexto : IAlmacenContexto
{
    /// <summary>
    /// Session that owns the connection and the current transaction; GuardarTurnoAsync begins,
    /// commits and rolls back through it and passes _db.Transaction to each of its commands.
    /// </summary>
    private readonly IDbSession _db;
    /// <summary>
    /// Used only to call the reconstruir_ventana_contexto database function, which receives the
    /// same session object.
    /// </summary>
    private readonly IDataFunctions _funcs;

    // ConversacionManager guarda el resumen condensado en segundo plano con esta misma instancia,
    // es decir, con la única conexión de la sesión: las operaciones se turnan para no pisarse.
    private readonly SemaphoreSlim _enUso = new(1, 1);

    /// <summary>
    /// Both dependencies are required; a null argument throws ArgumentNullException at construction
    /// rather than on first use.
    /// </summary>
    public PgAlmacenContexto(IDbSession db, IDataFunctions funcs)
    {
        _db    = db    ?? throw new ArgumentNullException(nameof(db));
        _funcs = funcs ?? throw new ArgumentNullException(nameof(funcs));
    }

    /// <summary>
    /// Carga la ventana activa de una conversación desde store.
    /// La fila se lee como dinámica y mensajes_ventana se
    /// deserializa a MensajeContexto.
    /// </summary>
    public async Task<SobreContexto> CargarAsync(
        Guid conversacionId,
        CancellationToken ct = default)
    {
        // The using declaration keeps the semaphore held until the method returns, including the
        // second query for ventana_tokens_max.
        using var uso = await EntrarAsync(ct).ConfigureAwait(false);
        const string sql = @"
SELECT ultimo_turno_id, mensajes_ventana, tokens_entrada_total, resumen_pasado
FROM ventana_contexto
WHERE conversacion_id = @conversacionId;";

        var conn = await _db.OpenAsync(ct).ConfigureAwait(false);
        // Dapper returns a dynamic row, or null when the conversation has no window row yet; the
        // casts below throw unless mensajes_ventana arrives as a string, ultimo_turno_id as a Guid
        // and tokens_entrada_total as an int.
        var row = await conn.QuerySingleOrDefaultAsync(sql,
            param: new { conversacionId }).ConfigureAwait(false);

        // A conversation with no saved window gets an empty envelope: Guid.Empty as last turn, no
        // messages, zero tokens, no summary, and VentanaTokens left unset.
        if (row is null)
        {
            return new SobreContexto(
                conversacionId,
                Guid.Empty,
                Array.Empty<MensajeContexto>(),
                0,
                resumenPasado: null);
        }

        // The column holds a JSON array of message objects, each carrying its own content_parts.
        IReadOnlyList<MensajeContexto> mensajes = DeserializarMensajes((string)row.mensajes_ventana);

        return new SobreContexto(
            conversacionId,
            (Guid)row.ultimo_turno_id,
            mensajes,
            (int)row.tokens_entrada_total,
            resumenPasado: row.resumen_pasado as string)
        {
            // La ventana configurada de la conversación: ConversacionManager condensa al 80% de ella.
            VentanaTokens = await conn.ExecuteScalarAsync<int>(
                "SELECT ventana_tokens_max FROM conversacion WHERE id = @conversacionId;",
                new { conversacionId }).ConfigureAwait(false)
        };
    }

    /// <summary>
    /// Persiste el resultado de un turno.
    ///
    /// Escribir turno → mensajes → reconstrucción de ventana.
    /// SÍNCRONO con transacción. NUNCA background writer.
    /// </summary>
    public async Task<Guid> GuardarTurnoAsync(
        TurnoContexto turno,
        string? nuevoResumenPasado = null,
        CancellationToken ct = default)
    {
        // The semaphore is taken before the transaction begins and released only after commit or
        // rollback, because the using declaration disposes it when the method exits.
        using var uso = await EntrarAsync(ct).ConfigureAwait(false);
        var conn = await _db.OpenAsync(ct).ConfigureAwait(false);
        // Each insert below passes _db.Transaction, so the turn row and its message rows commit or
        // roll back together.
        await _db.BeginTransactionAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            // The turn id is generated here rather than by the database because each message row
            // and the window rebuild need it before commit, and it is also the method's return
            // value.
            var turnoId = Guid.NewGuid();

            // 1. turno
            const string sqlTurno = @"
INSERT INTO turno
    (id, conversacion_id, proveedor, modelo, estado, tokens_entrada, tokens_salida, coste_centimos, latencia_ms, iniciado_en, finalizado_en)
VALUES
    (@id, @conversacion_id, @proveedor, @modelo, @estado, @tokens_entrada, @tokens_salida, @coste_centimos, @latencia_ms, now(), now());";

            await conn.ExecuteAsync(sqlTurno,
                param: new
                {
                    id = turnoId,
                    conversacion_id = turno.ConversacionId,
                    proveedor = turno.Proveedor,
                    modelo = turno.Modelo,
                    estado = turno.Estado,
                    tokens_entrada = turno.TokensEntrada,
                    tokens_salida = turno.TokensSalida,
                    coste_centimos = turno.CosteCentimos,
                    latencia_ms = turno.LatenciaMs
                },
                transaction: _db.Transaction).ConfigureAwait(false);

            // 2. mensajes
            foreach (var mensaje in turno.Mensajes)
            {
                const string sqlMensaje = @"
INSERT INTO mensaje
    (id, conversacion_id, turno_id, rol, content_parts, tokens_estimados, creado_en)
VALUES
    (@id, @conversacion_id, @turno_id, @rol, @content_parts::jsonb, @tokens_estimados, now());";

                // Throws NotSupportedException for an unknown part type, which reaches the catch
                // below and rolls back the whole turn.
                var partsJson = SerializarContentParts(mensaje);

                await conn.ExecuteAsync(sqlMensaje,
                    param: new
                    {
                        id = mensaje.Id != Guid.Empty ? mensaje.Id : Guid.NewGuid(),
                        conversacion_id = turno.ConversacionId,
                        turno_id = turnoId,
                        rol = mensaje.Rol,
                        content_parts = partsJson,
                        tokens_estimados = mensaje.TokensEstimados
                    },
                    transaction: _db.Transaction).ConfigureAwait(false);
            }

            // 3. reconstrucción de ventana (dentro de la misma transacción)
            var ventanaMax = await conn.ExecuteScalarAsync<int>(@"
SELECT ventana_tokens_max
FROM conversacion
WHERE id = @cid
FOR UPDATE;", new { cid = turno.ConversacionId }, transaction: _db.Transaction).ConfigureAwait(false);

            // The SELECT ... FOR UPDATE above locks this conversation's row until commit or
            // rollback, so another session saving a turn for the same conversation waits there;
            // the limit it reads is passed as tokens_max, and a null summary is passed through as
            // null.
            await _funcs.CallVoidFunctionAsync(_db, "reconstruir_ventana_contexto",
                new { 
                    conversacion_id = turno.ConversacionId,
                    turno_id = turnoId,
                    tokens_max = ventanaMax,
                    resumen = nuevoResumenPasado
                }, null, ct).ConfigureAwait(false);

            await _db.CommitAsync(ct).ConfigureAwait(false);

            return turnoId;
        }
        catch
        {
            // Any exception from the steps above undoes every insert of this call, and the
            // original exception is then rethrown unchanged.
            await _db.RollbackAsync(ct).ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Agrega una observación (nota / intervención humana).
    /// </summary>
    public async Task AgregarObservacionAsync(
        Guid conversacionId,
        ObservacionEntrada obs,
        CancellationToken ct = default)
    {
        using var uso = await EntrarAsync(ct).ConfigureAwait(false);
        // A single insert with no transaction argument.
        var conn = await _db.OpenAsync(ct).ConfigureAwait(false);

        const string sql = @"
INSERT INTO observacion
    (id, conversacion_id, turno_id, autor, tipo, visibilidad, texto, etiquetas, adjuntos_uri, creado_en)
VALUES
    (@id, @conversacion_id, @turno_id, @autor, @tipo, @visibilidad, @texto, @etiquetas, @adjuntos, now());";

        // Blank visibility is stored as "private", and null tag or attachment lists become empty
        // arrays, so those two values are never null; turno_id may be null.
        await conn.ExecuteAsync(sql,
            param: new
            {
                id = Guid.NewGuid(),
                conversacion_id = conversacionId,
                turno_id = obs.TurnoId,
                autor = obs.Autor,
                tipo = obs.Tipo,
                visibilidad = string.IsNullOrWhiteSpace(obs.Visibilidad) ? "private" : obs.Visibilidad,
                texto = obs.Texto,
                etiquetas = obs.Etiquetas ?? Array.Empty<string>(),
                adjuntos = obs.AdjuntosUri ?? Array.Empty<string>()
            }).ConfigureAwait(false);
    }

    /// <summary>
    /// Actualiza el resumen_pasado en la fila más reciente de
    /// ventana_contexto para la conversación.
    /// </summary>
    public async Task ActualizarResumenPasadoAsync(
        Guid conversacionId,
        string resumen,
        CancellationToken ct = default)
    {
        using var uso = await EntrarAsync(ct).ConfigureAwait(false);
        var conn = await _db.OpenAsync(ct).ConfigureAwait(false);

        // Only the newest window row by creado_en is changed; if the conversation has no window
        // row the update affects nothing and no error is raised.
        const string sql = @"
UPDATE ventana_contexto
SET resumen_pasado = @resumen
WHERE conversacion_id = @conversacionId
AND id = (
    SELECT id FROM ventana_contexto 
    WHERE conversacion_id = @conversacionId 
    ORDER BY creado_en DESC 
    LIMIT 1
);";

        await conn.ExecuteAsync(sql,
            param: new { conversacionId, resumen }).ConfigureAwait(false);
    }

    /// <summary>
    /// Cancellation while waiting throws before the slot is taken, so nothing needs releasing; once
    /// acquired, the returned handle must be disposed exactly once, since a second Release on this
    /// one-slot semaphore throws SemaphoreFullException.
    /// </summary>
    private async Task<IDisposable> EntrarAsync(CancellationToken ct)
    {
        await _enUso.WaitAsync(ct).ConfigureAwait(false);
        return new Salida(_enUso);
    }

    /// <summary>
    /// Handle returned by EntrarAsync; disposing it frees the slot for the next waiting call.
    /// </summary>
    private sealed class Salida(SemaphoreSlim enUso) : IDisposable
    {
        public void Dispose() => enUso.Release();
    }

    /// <summary>
    /// Serializa los content_parts de un MensajeContexto a JSONB.
    /// Tipos soportados: texto, imagen, tool_call y tool_result.
    /// </summary>
    internal static string SerializarContentParts(MensajeContexto mensaje)
    {
        var partes = new List<object>();
        foreach (var parte in mensaje.Partes)
        {
            // Each part becomes a {type, value} object; for example a single TextoParte "hola"
            // yields {"partes":[{"type":"text","value":"hola"}]}.
            var dict = parte switch
            {
                TextoParte t => new Dictionary<string, object?>
                {
                    ["type"] = "text",
                    ["value"] = t.Texto
                },
                ImagenParte i => new Dictionary<string, object?>
                {
                    ["type"] = "image",
                    ["value"] = new Dictionary<string, object?>
                    {
                        ["url"] = i.Url,
                        ["mime_type"] = i.MimeType,
                        ["detail"] = i.Detail
                    }
                },
                ToolCallParte tc => new Dictionary<string, object?>
                {
                    ["type"] = "tool_call",
                    ["value"] = new Dictionary<string, object?>
                    {
                        ["tool_call_id"] = tc.ToolCallId,
                        ["name"] = tc.Name,
                        ["arguments"] = tc.Arguments
                    }
                },
                ToolResultParte tr => new Dictionary<string, object?>
                {
                    ["type"] = "tool_result",
                    ["value"] = new Dictionary<string, object?>
                    {
                        ["tool_call_id"] = tr.ToolCallId,
                        ["result"] = tr.Result,
                        ["is_error"] = tr.IsError
                    }
                },
                _ => throw new NotSupportedException($"Tipo de parte no soportado: {parte.GetType().Name}")
            };
            partes.Add(dict);
        }

        // Wrapping the list under partes produces an object, the wrapped form DeserializarMensajes
        // unwraps; an empty Partes list gives {"partes":[]}.
        var wrapper = new { partes };
        return JsonSerializer.Serialize(wrapper);
    }

    /// <summary>
    /// Deserializa content_parts (JSONB) a una lista de MensajeContexto.
    ///
    /// Acepta tanto `{"partes": [...]}` como `[...]` directo.
    /// </summary>
    internal static IReadOnlyList<MensajeContexto> DeserializarMensajes(string json)
    {
        using var doc = JsonDocument.Parse(json, ValdeMex.Helpers.HardenedJson.DocumentOptionsEsquemas);
        var result = new List<MensajeContexto>();

        // The root must be a JSON array of message objects; any other root makes EnumerateArray
        // throw.
        foreach (var element in doc.RootElement.EnumerateArray())
        {
            // id must be a Guid string and rol must be present, or reading throws;
            // tokens_estimados is optional and defaults to 0.
            var id = element.GetProperty("id").GetGuid();
            var rol = element.GetProperty("rol").GetString()!;
            var tokens = element.TryGetProperty("tokens_estimados", out var te) ? te.GetInt32() : 0;

            // content_parts is required; an object without partes falls to the else branch and
            // then throws in DeserializarPartes, since an object cannot be enumerated as an array.
            var contentPartsElement = element.GetProperty("content_parts");
            JsonElement partesElement;

            // Soportar formato {"partes": [...]} y formato [...]
            if (contentPartsElement.ValueKind == JsonValueKind.Object &&
                contentPartsElement.TryGetProperty("partes", out partesElement))
            {
                // formato con wrapper
            }
            else
            {
                partesElement = contentPartsElement;
            }

            var partes = DeserializarPartes(partesElement);
            result.Add(new MensajeContexto(id, rol, partes, tokens));
        }

        return result;
    }

    private static List<MensajeParte> DeserializarPartes(JsonElement partesElement)
    {
        var result = new List<MensajeParte>();

        // A missing type property throws KeyNotFoundException, while parts of an unrecognised type
        // or lacking value come back null and are dropped.
        foreach (var parte in partesElement.EnumerateArray())
        {
            var type = parte.GetProperty("type").GetString()!;
            MensajeParte? mp = type switch
            {
                "text" => DeserializarTextoParte(parte),
                "image" => DeserializarImagenParte(parte),
                "tool_call" => DeserializarToolCallParte(parte),
                "tool_result" => DeserializarToolResultParte(parte),
                _ => null
            };
            if (mp is not null) result.Add(mp);
        }

        return result;
    }

    private static TextoParte? DeserializarTextoParte(JsonElement element)
    {
        if (!element.TryGetProperty("value", out var val)) return null;
        // A non-string value keeps its raw JSON text, so 42 becomes "42" instead of throwing.
        var texto = val.ValueKind == JsonValueKind.String ? val.GetString() ?? "" : val.ToString();
        return new TextoParte(texto);
    }

    private static ImagenParte? DeserializarImagenParte(JsonElement element)
    {
        if (!element.TryGetProperty("value", out var val)) return null;
        var url = val.TryGetProperty("url", out var u) ? u.GetString() : null;
        var mime = val.TryGetProperty("mime_type", out var m) ? m.GetString() : null;
        var detail = val.TryGetProperty("detail", out var d) ? d.GetString() : null;
        // A missing url becomes an empty string while mime_type and detail stay null; a present
        // but non-string field makes GetString throw.
        return new ImagenParte(url ?? "", mime, detail);
    }

    private static ToolCallParte? DeserializarToolCallParte(JsonElement element)
    {
        if (!element.TryGetProperty("value", out var val)) return null;
        var id = val.TryGetProperty("tool_call_id", out var i) ? i.GetString() : null;
        var name = val.TryGetProperty("name", out var n) ? n.GetString() : null;
        var args = val.TryGetProperty("arguments", out var a) ? a.GetString() : null;
        // Each missing field becomes an empty string; arguments must be stored as a JSON string,
        // not an object, or GetString throws.
        return new ToolCallParte(id ?? "", name ?? "", args ?? "");
    }

    private static ToolResultParte? DeserializarToolResultParte(JsonElement element)
    {
        if (!element.TryGetProperty("value", out var val)) return null;
        var id = val.TryGetProperty("tool_call_id", out var i) ? i.GetString() : null;
        var result = val.TryGetProperty("result", out var r) ? r.GetString() : null;
        // An absent is_error reads as false; a non-boolean value throws.
        var isError = val.TryGetProperty("is_error", out var e) && e.GetBoolean();
        return new ToolResultParte(id ?? "", result ?? "", isError);
    }
}
