using Dapper;
using MicroOrmGesg;
using MicroOrmGesg.Repository;
using ValdeMex.Contexto.Postgres;
using Xunit;

namespace ValdeMex.Tests.Contexto;

public class ConversacionesTests
{
    [Fact]
    public async Task CrearConversacion_guarda_el_mensaje_de_sistema_como_primer_turno()
    {
        await using var db = new DbSession(TestHost.PgConnectionString);
        var service = new ConversacionesService(db, new DataFunctionsRepository());

        var (conversacionId, turnoId) = await service.CrearConversacionAsync(7, "Soporte", mensajeSistema: "Eres breve.");

        Assert.NotEqual(Guid.Empty, conversacionId);
        Assert.NotNull(turnoId);
        var conn = await db.OpenAsync();
        var rol = await conn.QuerySingleAsync<string>(
            "select rol from mensaje where conversacion_id = @conversacionId and turno_id = @turnoId",
            new { conversacionId, turnoId });
        Assert.Equal("system", rol);
    }
}
