using MicroOrmGesg.Interfaces;
using MicroOrmGesg.Repository;
using MicroOrmGesg.Utils;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using ValdeMex.Contexto.Interfaces;
using ValdeMex.Contexto.Postgres;
using ValdeMex.Contexto.Services;

namespace ValdeMex.Contexto
{
    /// <summary>
    /// Extensiones para configurar el módulo de Contexto en el contenedor de servicios
    /// </summary>
    public static class ContextoServiceCollectionExtensions
    {
        /// <summary>
        /// Habilita la compatibilidad de Npgsql con timestamps sin zona horaria.
        /// IMPORTANTE: Debe llamarse ANTES de ejecutar cualquier migración o inicializar la base de datos.
        /// </summary>
        public static void EnableDateTimeCompatibility()
        {
            // This is a static, process-wide switch and not a service registration, so
            // AddValdeMexContexto never calls it. Hosts must call it themselves before any
            // database work.
            NpgsqlDateTimeCompatibility.EnableDateTimeCompatibility();
        }
        /// <summary>
        /// Agrega los servicios del módulo de Contexto (memoria persistente + registro inmutable)
        ///
        /// El proveedor y modelo de LLM se especifican por llamada en:
        /// - IConversacionManager.EnviarMensajeAsync(conversacionId, texto, proveedor, modelo)
        /// - IConversacionManager.EnviarRequestAsync(conversacionId, request)
        ///
        /// Esto permite cambiar entre proveedores (OpenAI, Claude, Gemini) manteniendo
        /// el contexto del usuario sin importar qué modelo use en cada mensaje.
        /// </summary>
        /// <param name="services">Colección de servicios</param>
        /// <param name="validateSchema">Si true, valida el esquema al iniciar (default: true)</param>
        /// <param name="throwOnSchemaError">Si true, lanza excepción si el esquema no coincide (default: true)</param>
        public static IServiceCollection AddValdeMexContexto(
            this IServiceCollection services,
            bool validateSchema = true,
            bool throwOnSchemaError = true)
        {
            // Registrar servicios de acceso a datos
            services.AddScoped<IDataFunctions, DataFunctionsRepository>();

            // Registrar servicios de negocio
            services.AddScoped<IAlmacenContexto, PgAlmacenContexto>();
            // ConversacionManager also needs IGuardedLLMService, MemoryCondenserService needs
            // ILLMService, and ConversacionesService needs IDbSession. This method adds none of
            // them, so the host must register them or resolution fails.
            services.AddScoped<IConversacionesService, ConversacionesService>();
            services.AddScoped<IConversacionManager, ConversacionManager>();
            services.AddScoped<IMemoryCondenserService, MemoryCondenserService>();

            // Registrar validador de esquema (requiere los servicios anteriores)
            services.AddScoped<SchemaValidator>();

            // Registrar validación de esquema como servicio hospedado de fondo
            if (validateSchema)
            {
                // A factory is needed because throwOnSchemaError is a plain bool that the
                // container cannot supply by itself.
                services.AddHostedService(sp => new SchemaValidationHostedService(
                    sp,
                    throwOnSchemaError,
                    sp.GetRequiredService<ILogger<SchemaValidationHostedService>>()
                ));
            }

            return services;
        }
    }
}
