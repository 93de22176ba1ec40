/*
 * Creates a new conversation by opening the injected session and calling the database function
 * crear_conversacion_desde_cero with named parameters. It returns the new conversation id and,
 * when the function supplies one, the id of its initial turn.
 */
using Dapper;

using MicroOrmGesg.Interfaces;

using ValdeMex.Contexto.Interfaces;

namespace ValdeMex.Contexto.Postgres
{
    public sealed class ConversacionesService : IConversacionesService
    {
        private readonly IDbSession _db;
        private readonly IDataFunctions _funcs;

        public ConversacionesService(IDbSession db, IDataFunctions funcs)
        {
            _db = db ?? throw new ArgumentNullException(nameof(db));
            _funcs = funcs ?? throw new ArgumentNullException(nameof(funcs));
        }

        public async Task<(Guid conversacionId, Guid? turnoSystemId)> CrearConversacionAsync(
            int entidadId,
            string? titulo = null,
            string? proposito = null,
            int? ventanaTokens = null,
            int? turnosMax = null,
            int? diasRetencion = null,
            string? mensajeSistema = null,
            CancellationToken ct = default)
        {
            // The session is opened first because the function call below runs on this same
            // session.
            await _db.OpenAsync(ct).ConfigureAwait(false);

            // Omitted limits fall back to 6000 window tokens, 40 turns and 90 retention days,
            // while titulo, proposito and mensajeSistema go through as null.
            var row = await _funcs.CallFunctionAsync<dynamic>(
                _db,
                "crear_conversacion_desde_cero",
                new
                {
                    p_id_entidad = entidadId,
                    p_titulo = titulo,
                    p_proposito = proposito,
                    p_tokens_ventana = ventanaTokens ?? 6000,
                    p_turnos_max = turnosMax ?? 40,
                    p_dias_retencion = diasRetencion ?? 90,
                    p_mensaje_sistema = mensajeSistema
                },
                ct: ct).ConfigureAwait(false);

            if (row == null)
                throw new InvalidOperationException("No se pudo crear la conversación (la función devolvió null).");

            // The direct cast throws if id_conversacion is null or not a Guid, whereas the initial
            // turn id becomes null in that case.
            Guid conversacionId = (Guid)row.id_conversacion!;
            Guid? turnoSystemId = row.id_turno_inicial as Guid?;
            return (conversacionId, turnoSystemId);
        }
    }
}
