using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Npgsql;
using ValdeMex.Contexto.Postgres;
using Xunit;

namespace ValdeMex.Tests.Contexto;

public class SchemaValidationTests
{
    [Fact]
    public async Task Validacion_al_arrancar_pasa_con_el_esquema_y_falla_sin_el()
    {
        await using (var conEsquema = ContextoServicios.Build(validateSchema: true))
            await Assert.Single(conEsquema.GetServices<IHostedService>()).StartAsync(default);

        // A search path naming no existing schema: the same server seen without the tables.
        var sinEsquema = new NpgsqlConnectionStringBuilder(TestHost.PgConnectionString) { SearchPath = "valdemex_sin_esquema" }.ConnectionString;
        await using var sp = ContextoServicios.Build(connectionString: sinEsquema, validateSchema: true);
        var error = await Assert.ThrowsAsync<InvalidOperationException>(
            () => Assert.Single(sp.GetServices<IHostedService>()).StartAsync(default));
        Assert.Contains("tabla ventana_contexto", error.Message);
        Assert.Contains("función reconstruir_ventana_contexto", error.Message);

        await using var scope = sp.CreateAsyncScope();
        Assert.False(await scope.ServiceProvider.GetRequiredService<SchemaValidator>().ValidarSchemaAsync(throwOnError: false, default));
    }
}
