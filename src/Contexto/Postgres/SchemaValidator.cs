using Dapper;
using MicroOrmGesg.Interfaces;
using Microsoft.Extensions.Logging;

namespace ValdeMex.Contexto.Postgres;

/// <summary>
/// Comprueba que existen las tablas y funciones que usa el módulo Contexto (schema.sql), en los
/// esquemas del search_path de la sesión.
/// </summary>
public sealed class SchemaValidator
{
    private static readonly string[] Tablas = { "conversacion", "turno", "mensaje", "observacion", "ventana_contexto" };
    private static readonly string[] Funciones = { "crear_conversacion_desde_cero", "reconstruir_ventana_contexto" };

    private readonly IDbSession _db;
    private readonly ILogger<SchemaValidator>? _logger;

    public SchemaValidator(IDbSession db, ILogger<SchemaValidator>? logger = null)
    {
        _db = db ?? throw new ArgumentNullException(nameof(db));
        _logger = logger;
    }

    /// <summary>
    /// Devuelve true si no falta nada. Si falta algo, lanza InvalidOperationException cuando
    /// throwOnError es true; si no, lo registra y devuelve false.
    /// </summary>
    public async Task<bool> ValidarSchemaAsync(bool throwOnError, CancellationToken ct = default)
    {
        const string sql = @"
SELECT 'tabla ' || t FROM unnest(@tablas) AS t
WHERE NOT EXISTS (
    SELECT 1 FROM information_schema.tables
    WHERE table_name = t AND table_schema = ANY (current_schemas(false)))
UNION ALL
SELECT 'función ' || f FROM unnest(@funciones) AS f
WHERE NOT EXISTS (
    SELECT 1 FROM pg_proc p JOIN pg_namespace n ON n.oid = p.pronamespace
    WHERE p.proname = f AND n.nspname = ANY (current_schemas(false)));";

        var conn = await _db.OpenAsync(ct).ConfigureAwait(false);
        var faltan = (await conn.QueryAsync<string>(new CommandDefinition(sql,
            new { tablas = Tablas, funciones = Funciones }, _db.Transaction, cancellationToken: ct)).ConfigureAwait(false)).ToList();

        if (faltan.Count == 0)
        {
            _logger?.LogInformation("Schema de ValdeMex.Contexto válido.");
            return true;
        }

        var mensaje = "Faltan en la base de datos (ver src/Contexto/Postgres/schema.sql): " + string.Join(", ", faltan);
        if (throwOnError)
            throw new InvalidOperationException(mensaje);

        _logger?.LogError("{Mensaje}", mensaje);
        return false;
    }
}
