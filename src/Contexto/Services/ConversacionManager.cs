using Microsoft.Extensions.Logging;
using ValdeMex.Contexto.Helpers;
using ValdeMex.Contexto.Interfaces;
using ValdeMex.Contexto.Modelos;
using ValdeMex.Guards.Interfaces;
using ValdeMex.Guards.Models;
using System.Diagnostics;

namespace ValdeMex.Contexto.Services
{
    /// <summary>
    /// Manager central de conversaciones.
    /// Orquesta el flujo completo: cargar contexto -> ejecutar LLM -> guardar turno.
    /// </summary>
    public sealed class ConversacionManager : IConversacionManager
    {
        private readonly IAlmacenContexto _almacen;
        private readonly IGuardedLLMService _llmService;
        private readonly IMemoryCondenserService _condenser;
        private readonly ILogger<ConversacionManager>? _logger;

        /// <summary>
        /// Inicializa una nueva instancia de ConversacionManager
        /// </summary>
        /// <param name="almacen">Servicio de almacenamiento de contexto</param>
        /// <param name="llmService">Servicio de LLM</param>
        /// <param name="condenser">Servicio de condensación de memoria</param>
        /// <param name="logger">Logger (opcional)</param>
        public ConversacionManager(
            IAlmacenContexto almacen,
            IGuardedLLMService llmService,
            IMemoryCondenserService condenser,
            ILogger<ConversacionManager>? logger = null)
        {
            // Dependencies are required, but the logger is optional. That is why every log call
            // below uses the null-conditional operator.
            _almacen = almacen ?? throw new ArgumentNullException(nameof(almacen));
            _llmService = llmService ?? throw new ArgumentNullException(nameof(llmService));
            _condenser = condenser ?? throw new ArgumentNullException(nameof(condenser));
            _logger = logger;
        }

        /// <summary>
        /// Envía un mensaje de usuario con contexto automático.
        /// Esta es la forma más simple de uso: texto + proveedor/modelo.
        /// </summary>
        /// <param name="conversacionId">Identificador de la conversación</param>
        /// <param name="textoUsuario">Texto del mensaje del usuario</param>
        /// <param name="proveedor">Proveedor de LLM a usar (OpenAI, Claude, Gemini) - OBLIGATORIO</param>
        /// <param name="modelo">Modelo a usar (ej: "gpt-5-mini", "claude-3-5-sonnet", "gemini-3-flash-preview") - OBLIGATORIO</param>
        /// <param name="imageUrls">URLs de imágenes a adjuntar (opcional)</param>
        /// <param name="temperature">Temperatura de muestreo (opcional)</param>
        /// <param name="maxTokens">Máximo de tokens en respuesta (opcional)</param>
        /// <param name="useStructuredOutput">Si true, usa structured output</param>
        /// <param name="jsonSchema">Schema JSON si se usa structured output</param>
        /// <param name="ct">Token de cancelación</param>
        /// <returns>Respuesta del LLM con guards ejecutados</returns>
        public async Task<GuardedResponse> EnviarMensajeAsync(
            Guid conversacionId,
            string textoUsuario,
            LLMProvider proveedor,
            string modelo,
            List<string>? imageUrls = null,
            double? temperature = null,
            int? maxTokens = null,
            bool useStructuredOutput = false,
            string? jsonSchema = null,
            CancellationToken ct = default)
        {

            _logger?.LogInformation(
                "Enviando mensaje a conversación {ConversacionId} usando {Proveedor}/{Modelo}",
                conversacionId,
                proveedor,
                modelo);

            // 1. Cargar contexto actual

            var contextoActual = await _almacen.CargarAsync(conversacionId, ct);

            // This load only feeds the request built below. EnviarRequestAsync loads the context
            // again for its own threshold check, so this path reads the store twice per message.
            _logger?.LogDebug(
                "Contexto cargado: {NumMensajes} mensajes, {TokensTotal} tokens",
                contextoActual.Mensajes.Count,
                contextoActual.TokensEntradaTotal);

            // 2. Construir request con contexto
            var request = contextoActual.CrearRequestConContexto(
                textoUsuario,
                proveedor,
                modelo,
                imageUrls,
                temperature,
                maxTokens,
                useStructuredOutput,
                jsonSchema);

            // 3. Enviar a LLM
            return await EnviarRequestAsync(conversacionId, request, ct);
        }

        /// <summary>
        /// Envía un request completo (ya construido) por una conversación.
        /// Útil cuando ya tienes un GenericRequest preparado.
        /// </summary>
        /// <param name="conversacionId">Identificador de la conversación</param>
        /// <param name="request">Request completo a ejecutar</param>
        /// <param name="ct">Token de cancelación</param>
        /// <returns>Respuesta del LLM con guards ejecutados</returns>
        public async Task<GuardedResponse> EnviarRequestAsync(
            Guid conversacionId,
            GenericRequest request,
            CancellationToken ct = default)
        {

            _logger?.LogInformation(
                "Ejecutando request en conversación {ConversacionId}",
                conversacionId);

            // The stopwatch starts before the context load and the condensation check. LatenciaMs
            // therefore includes the store read, not just the provider call.
            var sw = Stopwatch.StartNew();
            string? nuevoResumenPasado = null;

            // 1. Evaluar si la conversación excedió la ventana de contexto antes de ejecutar el LLM
            var contextoActual = await _almacen.CargarAsync(conversacionId, ct);

            // Umbral de condensación: 80% de la ventana configurada en la BD como disparador proactivo.
            var umbralCondensacion = (int)(contextoActual.VentanaTokens * 0.80);

            // Disparamos si la memoria es muy alta o si hay una cantidad masiva de mensajes (20 o más)
            if (umbralCondensacion < 1000) umbralCondensacion = 4000; // Fallback shield

            // Either condition triggers condensation. With the default 6000-token window the
            // threshold is 4800 tokens. Any window under 1250 gives less than 1000, which is
            // replaced by 4000: a 1000 window gives 800, so 4000 is used. Twenty or more messages
            // trigger it regardless of tokens.
            if (contextoActual.TokensEntradaTotal > umbralCondensacion || contextoActual.Mensajes.Count >= 20)
            {
                // Condensamos lo más viejo. Tomamos la mitad de los mensajes ACTUALES como histórico a eliminar.
                int numMensajesCondensar = contextoActual.Mensajes.Count / 2;
                // Integer division takes the oldest half: 21 messages give 10, and 1 message gives
                // 0. ToList copies the selection so the background task does not enumerate the
                // live context.
                var mensajesACondensar = contextoActual.Mensajes.Take(numMensajesCondensar).ToList();
                // The summary is captured before the task starts, so the condenser merges with the
                // summary as it was at load time.
                var resumenActual = contextoActual.ResumenPasado;

                // This is false when only the token threshold fired on a context with 0 or 1
                // message. In that case nothing is scheduled.
                if (mensajesACondensar.Any())
                {
                    _logger?.LogInformation(
                        "Detectado volumen crítico de tokens ({Tokens} > {Umbral}). Disparando Memory Condenser en Background...",
                        contextoActual.TokensEntradaTotal,
                        umbralCondensacion);

                    // Ejecución en segundo plano (Desacoplado, no bloquea el await principal)
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            // CancellationToken.None is used because the task outlives this call.
                            // A request token cancelled after the response returns must not abort
                            // the summary.
                            var nuevoResumen = await _condenser.CondenseMessagesAsync(mensajesACondensar, resumenActual, CancellationToken.None);

                            // The condenser returns the previous summary on empty input, failure
                            // or exception. This equality check turns those cases into no write at
                            // all.
                            if (!string.IsNullOrWhiteSpace(nuevoResumen) && nuevoResumen != resumenActual)
                            {
                                await _almacen.ActualizarResumenPasadoAsync(conversacionId, nuevoResumen, CancellationToken.None);
                                _logger?.LogInformation("Resumen en background guardado exitosamente para conversación {Id}", conversacionId);
                            }
                        }
                        catch (Exception exBackg)
                        {
                            // The task is never awaited. Catching here keeps its exceptions from
                            // going unobserved, and they are only logged, never rethrown.
                            _logger?.LogError("Error crítico durante la condensación asíncrona de memoria para {Id}: {Error}", conversacionId, ValdeMex.Helpers.SafeLog.Redact(exBackg));
                        }
                    });
                }
            }

            // 2. A request without Messages is sent with the conversation: the history, then its
            // Prompt as the new user text, and the conversation's system text where it has none.
            // It keeps its own settings (tools, structured output, thinking, guards).
            if (request.Messages is not { Count: > 0 })
            {
                var conContexto = contextoActual.CrearRequestConContexto(request.Prompt, request.Provider, request.Model);
                request = request.Clone();
                request.Messages = conContexto.Messages;
                if (string.IsNullOrWhiteSpace(request.SystemPrompt)) request.SystemPrompt = conContexto.SystemPrompt;
            }

            // 3. Ejecutar request con guards
            try
            {
                // Condensation may still be running. This request was already built from the
                // earlier load, so a new summary only affects later turns.
                var response = await _llmService.ChatCompletionAsync(request, ct);
                sw.Stop();

                // A failed provider response is not an exception. It is stored as a failed turn
                // and returned to the caller, and the catch block below does not run.
                if (!response.Response.Success)
                {
                    _logger?.LogError(
                        "Error en LLM para conversación {ConversacionId}: {Error}",
                        conversacionId,
                        response.Response.ErrorMessage);

                    // Guardar el turno fallido y registrar la observación del error
                    await GuardarTurnoFallidoAsync(conversacionId, request, response.Response, sw.ElapsedMilliseconds, ct);

                    return response;
                }

                // 5. Crear turno de contexto
                var turno = request.CrearTurnoContexto(
                    response.Response,
                    conversacionId,
                    sw.ElapsedMilliseconds);

                _logger?.LogDebug(
                    "Turno creado: {TokensEntrada} tokens entrada, {TokensSalida} tokens salida, {LatenciaMs}ms",
                    turno.TokensEntrada,
                    turno.TokensSalida,
                    turno.LatenciaMs);

                // 6. Guardar turno en BD
                var turnoId = await _almacen.GuardarTurnoAsync(turno, nuevoResumenPasado, ct);

                _logger?.LogInformation(
                    "Turno {TurnoId} guardado exitosamente para conversación {ConversacionId}",
                    turnoId,
                    conversacionId);

                // 7. Registrar observaciones de guards si hubo alguna activación
                await RegistrarObservacionesGuardsAsync(conversacionId, turnoId, response, ct);

                // Reached only after the turn is stored. Errors from guard observations are caught
                // inside that method, so they never turn a stored turn into an exception.
                return response;
            }
            catch (Exception ex)
            {
                // This also catches failures from GuardarTurnoAsync and from the guard-observation
                // call. A store error after a successful LLM call therefore reaches the caller as
                // an exception.
                sw.Stop();
                _logger?.LogError(ex,
                    "Excepción al procesar request en conversación {ConversacionId}",
                    conversacionId);

                // Registrar observación de la excepción
                await RegistrarObservacionErrorAsync(conversacionId, ex, ct);

                // A bare throw keeps the original stack trace.
                throw;
            }
        }

        /// <summary>
        /// Obtiene el contexto actual de una conversación
        /// </summary>
        /// <param name="conversacionId">Identificador de la conversación</param>
        /// <param name="ct">Token de cancelación</param>
        /// <returns>Contexto hidratado</returns>
        public async Task<SobreContexto> ObtenerContextoAsync(
            Guid conversacionId,
            CancellationToken ct = default)
        {
            return await _almacen.CargarAsync(conversacionId, ct);
        }

        // === Privados ===

        /// <summary>
        /// Guarda un turno fallido con observación de error
        /// </summary>
        private async Task GuardarTurnoFallidoAsync(
            Guid conversacionId,
            GenericRequest request,
            GenericResponse response,
            long latenciaMs,
            CancellationToken ct)
        {
            // The failed turn keeps only the request messages, with every token count at 0 and
            // estado "error". Failures here are logged and swallowed so the caller still
            // gets the failed response.
            try
            {
                // Convertir request a mensajes
                var mensajes = request.ToMensajesContexto();

                // Crear turno fallido
                var turno = new TurnoContexto(
                    conversacionId: conversacionId,
                    proveedor: request.Provider.ToString().ToLowerInvariant(),
                    modelo: request.Model,
                    estado: "error",
                    tokensEntrada: 0,
                    tokensSalida: 0,
                    costeCentimos: 0,
                    latenciaMs: (int)latenciaMs,
                    mensajes: mensajes);

                // Guardar sin actualizar resumen
                await _almacen.GuardarTurnoAsync(turno, null, ct);

                // Registrar observación del error
                await _almacen.AgregarObservacionAsync(
                    conversacionId,
                    new ObservacionEntrada(
                        autor: "system",
                        tipo: "issue",
                        visibilidad: "private",
                        texto: $"Error en LLM: {response.ErrorMessage}",
                        etiquetas: new[] { "error", "llm" }
                    ),
                    ct);
            }
            catch (Exception ex)
            {
                _logger?.LogError("Error al guardar turno fallido: {Error}", ValdeMex.Helpers.SafeLog.Redact(ex));
            }
        }

        /// <summary>
        /// Registra observaciones si guards (deterministas o model-based) fueron activados.
        /// </summary>
        private async Task RegistrarObservacionesGuardsAsync(
            Guid conversacionId,
            Guid turnoId,
            GuardedResponse response,
            CancellationToken ct)
        {
            try
            {
                // A guard counts as activated if it blocked or changed data. Guards that passed
                // without changes are left out of the observation.
                var guardsActivados = response.PrePromptGuardResults
                    .Concat(response.PostOutputGuardResults)
                    .Where(g => !g.Item2.Passed || g.Item2.ModifiedData != null)
                    .ToList();

                // No observation is written when nothing fired.
                if (guardsActivados.Count == 0) return;

                // An example of the text produced is "Guards activados (2): A (bloqueó), B (pasó)
                // [modificó]".
                var resumenGuards = $"Guards activados ({guardsActivados.Count}): " +
                    string.Join(", ", guardsActivados.Select(g =>
                        $"{g.Item1} ({(g.Item2.Passed ? "pasó" : "bloqueó")}){(g.Item2.ModifiedData != null ? " [modificó]" : "")}"));

                // The observation is linked to the saved turn and uses "team" visibility, unlike
                // the "private" error observations.
                await _almacen.AgregarObservacionAsync(
                    conversacionId,
                    new ObservacionEntrada(
                        autor: "system",
                        tipo: "eval",
                        visibilidad: "team",
                        texto: resumenGuards,
                        etiquetas: new[] { "guards", "security" },
                        turnoId: turnoId),
                    ct);
            }
            catch (Exception ex)
            {
                _logger?.LogError("Error al registrar observaciones de guards: {Error}", ValdeMex.Helpers.SafeLog.Redact(ex));
            }
        }

        /// <summary>
        /// Registra observación de excepción
        /// </summary>
        private async Task RegistrarObservacionErrorAsync(
            Guid conversacionId,
            Exception ex,
            CancellationToken ct)
        {
            try
            {
                // This receives the same token as the request. If that token caused the exception,
                // this write may fail too, and the failure is caught below.
                await _almacen.AgregarObservacionAsync(
                    conversacionId,
                    new ObservacionEntrada(
                        autor: "system",
                        tipo: "issue",
                        visibilidad: "private",
                        texto: $"Excepción: {ex.Message}",
                        etiquetas: new[] { "exception", "critical" }
                    ),
                    ct);
            }
            catch (Exception exError)
            {
                _logger?.LogError(exError, "Error al registrar observación de excepción");
            }
        }
    }
}
