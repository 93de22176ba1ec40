/*
 * Runs database schema validation once at host startup and does nothing on stop. A SchemaValidator
 * is resolved from a new scope, a false result is logged as a warning, and any exception is logged
 * in redacted form. The exception is rethrown only when throwOnError is set, which fails host
 * startup.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using ValdeMex.Helpers;

namespace ValdeMex.Contexto.Postgres;

/// <summary>
/// Validación automática de schema al arrancar la aplicación.
/// </summary>
internal class SchemaValidationHostedService : IHostedService
{
    private readonly IServiceProvider _serviceProvider;
    private readonly bool _throwOnError;
    private readonly ILogger<SchemaValidationHostedService> _logger;

    public SchemaValidationHostedService(
        IServiceProvider serviceProvider,
        bool throwOnError,
        ILogger<SchemaValidationHostedService> logger)
    {
        _serviceProvider = serviceProvider;
        _throwOnError = throwOnError;
        _logger = logger;
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation(
            "🔍 Validando schema de base de datos para ValdeMex.Contexto...");

        try
        {
            // The scope is disposed when validation ends, together with the validator it resolved.
            using var scope = _serviceProvider.CreateScope();
            var validator = scope.ServiceProvider.GetRequiredService<SchemaValidator>();

            var resultado = await validator.ValidarSchemaAsync(
                _throwOnError,
                cancellationToken);

            if (!resultado)
            {
                _logger.LogWarning(
                    "⚠️ Schema de base de datos tiene problemas. Revisa los logs.");
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(
                "❌ Error al validar schema de base de datos: {Error}",
                SafeLog.Redact(ex));

            // When throwOnError is false, startup continues after the error is logged.
            if (_throwOnError)
            {
                throw;
            }
        }
    }

    public Task StopAsync(CancellationToken cancellationToken)
        => Task.CompletedTask;
}
