using MicroOrmGesg;
using MicroOrmGesg.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using ValdeMex.Contexto;
using ValdeMex.Guards.Interfaces;
using ValdeMex.LLM;
using ValdeMex.Tests.Llm;

namespace ValdeMex.Tests.Contexto;

/// <summary>
/// Services as a host joins them for Contexto: NeuralNetGess on the stand-in, GuardedLLMService,
/// a DbSession per scope from the connection string, and AddValdeMexContexto.
/// </summary>
internal static class ContextoServicios
{
    public static ServiceProvider Build(LLMConfiguration? config = null, string? connectionString = null,
        bool validateSchema = false) =>
        LlmTestServices.Build(config: config, services: s =>
        {
            s.AddScoped<IGuardedLLMService, GuardedLLMService>();
            s.AddScoped<IDbSession>(_ => new DbSession(connectionString ?? TestHost.PgConnectionString));
            s.AddValdeMexContexto(validateSchema);
        });
}
