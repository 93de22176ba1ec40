using Dapper;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using ValdeMex.Contexto.Interfaces;
using Xunit;

namespace ValdeMex.Tests.Contexto;

public class ConversacionesTests
{
    [Fact]
    public async Task CrearConversacion_guarda_el_mensaje_de_sistema_como_primer_turno()
    {
        await using var sp = ContextoServicios.Build();
        await using var scope = sp.CreateAsyncScope();
        var conversaciones = scope.ServiceProvider.GetRequiredService<IConversacionesService>();

        var (conversacionId, turnoId) = await conversaciones.CrearConversacionAsync(7, "Soporte", mensajeSistema: "Eres breve.");

        Assert.NotEqual(Guid.Empty, conversacionId);
        Assert.NotNull(turnoId);
        await using var conn = new NpgsqlConnection(TestHost.PgConnectionString);
        var rol = await conn.QuerySingleAsync<string>(
            "select rol from mensaje where conversacion_id = @conversacionId and turno_id = @turnoId",
            new { conversacionId, turnoId });
        Assert.Equal("system", rol);
        var contexto = await scope.ServiceProvider.GetRequiredService<IConversacionManager>().ObtenerContextoAsync(conversacionId);
        Assert.Equal(turnoId, contexto.UltimoTurnoId);
        Assert.Equal("Eres breve.", Assert.Single(contexto.Mensajes).ObtenerTextoCompleto());
    }
}
