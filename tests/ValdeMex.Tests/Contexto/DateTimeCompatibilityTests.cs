using System.Runtime.CompilerServices;
using System.Runtime.Loader;
using Npgsql;
using ValdeMex.Contexto;
using Xunit;

namespace ValdeMex.Tests.Contexto;

public class DateTimeCompatibilityTests
{
    [Fact]
    public async Task EnableDateTimeCompatibility_lee_timestamptz_como_hora_local()
    {
        // Npgsql reads the switch once per load. The other tests' copy reads it now (off), and a
        // fresh copy of Npgsql, loaded on its own after the call, shows what a host starting with
        // the call gets.
        RuntimeHelpers.RunClassConstructor(typeof(NpgsqlConnection).Assembly.GetType("Npgsql.Util.Statics")!.TypeHandle);
        var carga = new AssemblyLoadContext("npgsql-aparte", isCollectible: true);
        try
        {
            ContextoServiceCollectionExtensions.EnableDateTimeCompatibility();
            var npgsql = carga.LoadFromAssemblyPath(typeof(NpgsqlConnection).Assembly.Location);
            dynamic conn = Activator.CreateInstance(npgsql.GetType("Npgsql.NpgsqlConnection")!, TestHost.PgConnectionString)!;
            await using (conn)
            {
                await conn.OpenAsync();
                dynamic cmd = conn.CreateCommand();
                cmd.CommandText = "select timestamptz '2024-05-01 10:00:00+00'";
                DateTime leido = await cmd.ExecuteScalarAsync();
                Assert.Equal(DateTimeKind.Local, leido.Kind);
                Assert.Equal(new DateTime(2024, 5, 1, 10, 0, 0, DateTimeKind.Utc), leido.ToUniversalTime());
            }
        }
        finally
        {
            AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", false);
            carga.Unload();
        }
    }
}
