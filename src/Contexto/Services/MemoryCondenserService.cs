/*
 * Summarizes a block of older conversation messages into one text and hands back that text for the
 * caller to store. It renders each message as a tagged line, puts any previous summary ahead of
 * them, and sends one request with a fixed system prompt through ILLMService, using the configured
 * provider and model (OpenAI and "gpt-5-mini" unless given). On empty input, an unsuccessful or
 * empty response, or any exception, it returns the previous summary, or an empty string, so a
 * caller can compare the result with what it passed and keep its existing state.
 */
using Microsoft.Extensions.Logging;
using ValdeMex.Contexto.Interfaces;
using ValdeMex.Contexto.Modelos;
using ValdeMex.LLM.Interfaces;
using System.Text;

namespace ValdeMex.Contexto.Services
{
    /// <summary>
    /// Servicio interno para condensar conversaciones usando LLM sin activar guards.
    /// Utilizado internamente por ConversacionManager.
    /// </summary>
    public class MemoryCondenserService : IMemoryCondenserService
    {
        private readonly ILLMService _llmService;
        private readonly ILogger<MemoryCondenserService>? _logger;
        private readonly LLMProvider _provider;
        private readonly string _model;

        /// <summary>
        /// Chains to the full constructor with OpenAI and "gpt-5-mini", so the single-argument form
        /// always uses that pair.
        /// </summary>
        public MemoryCondenserService(ILLMService llmService, ILogger<MemoryCondenserService>? logger = null)
            : this(llmService, logger, LLMProvider.OpenAI, "gpt-5-mini")
        {
        }

        public MemoryCondenserService(
            ILLMService llmService,
            ILogger<MemoryCondenserService>? logger,
            LLMProvider provider,
            string model = "gpt-5-mini")
        {
            _llmService = llmService ?? throw new ArgumentNullException(nameof(llmService));
            _logger = logger;
            _provider = provider;
            // A null or blank model falls back to "gpt-5-mini"; the provider is stored as given.
            _model = string.IsNullOrWhiteSpace(model) ? "gpt-5-mini" : model;
        }

        /// <summary>
        /// Resume un bloque de mensajes usando directamente el API proveedor (SIN guards).
        /// </summary>
        public async Task<string> CondenseMessagesAsync(IReadOnlyList<MensajeContexto> oldMessages, string? previousSummary = null, CancellationToken ct = default)
        {
            // With nothing to condense no request is made and the previous summary comes back
            // unchanged, with null turned into an empty string.
            if (oldMessages == null || oldMessages.Count == 0)
                return previousSummary ?? string.Empty;

            _logger?.LogInformation("Iniciando Condensación de Memoria. Mensajes a condensar: {Count}", oldMessages.Count);

            // Construir el regstro en texto para pasárselo al stateless AI
            var sb = new StringBuilder();
            // Each message becomes one line, and the checks run in order, so a message that has
            // both a tool_result part and a tool_call part is labeled as a tool result.
            foreach (var msg in oldMessages)
            {
                // Introspección para asegurar compatibilidad con SPARK TOOLS
                if (msg.Rol == "tool" || msg.Partes.Any(p => p.Type == "tool_result"))
                {
                    sb.AppendLine($"[SISTEMA_HERRAMIENTA]: Ejecutó operación y obtuvo este resultado -> {msg.ObtenerTextoCompleto()}");
                }
                else if (msg.Partes.Any(p => p.Type == "tool_call") || msg.ObtenerTextoCompleto().Contains("tool_calls"))
                {
                    // A message counts as a tool request when it has a tool_call part or when its
                    // full text merely contains "tool_calls", even as plain words.
                    sb.AppendLine($"[{msg.Rol.ToUpperInvariant()} (Solicitando Herramienta)]: {msg.ObtenerTextoCompleto()}");
                }
                else
                {
                    // Other messages are tagged with their upper-cased role, so a "user" message
                    // becomes "[USER]: " followed by its text.
                    sb.AppendLine($"[{msg.Rol.ToUpperInvariant()}]: {msg.ObtenerTextoCompleto()}");
                }
            }

            // Instrucciones del sistema interno para el condensador
            string condenserSystemMessage = @"
Eres un Condensador de Memoria de IA.
Se te entregará un historial de conversación que va a ser eliminado de la memoria a corto plazo para ahorrar tokens.
Tu trabajo es generar un resumen DENSO y CRÍTICO de los hechos ocurridos, preferencias del usuario, y conclusiones tomadas.

Instrucciones:
- Ignora formalidades. Ignora ""Hola"" o ""Por favor"".
- Conserva nombres de variables explícitos, IDs y fragmentos de código, o resultados clave del RAG obtenidos.
- Si se adjunta un ""Resumen Anterior"", debes fusionarlo lógicamente. NO repitas la información.
";

            string promptData = "### NUEVA CONVERSACIÓN A RESUMIR:\n" + sb.ToString();

            if (!string.IsNullOrWhiteSpace(previousSummary))
            {
                // The previous summary goes first under its own heading, so the model reads the
                // existing summary and then the new block; a blank summary adds nothing.
                promptData = "### RESUMEN ANTERIOR EXISTENTE:\n" + previousSummary + "\n\n" + promptData;
            }

            // 2. Armar el Request "Crudo" sin guards ni interceptación de AI prompts
            var request = new GenericRequest
            {
                Provider = _provider,
                Model = _model,
                SystemPrompt = condenserSystemMessage,
                Prompt = promptData,
                Temperature = 0.1f,
                MaxTokens = 2000,
                EnableThinking = false // No necesitamos reasoning complejo aquí y salen caros
            };

            try
            {
                var response = await _llmService.ChatCompletionAsync(request, ct).ConfigureAwait(false);

                // A failed call or empty content keeps the previous summary rather than throwing,
                // so callers never lose what they already stored.
                if (!response.Success || string.IsNullOrEmpty(response.Content))
                {
                    _logger?.LogWarning("Fallo en MemoryCondenserService. No se pudo condensar. Se conservará el resumen previo. Error: {Error}", response.ErrorMessage);
                    return previousSummary ?? string.Empty;
                }

                // The content is returned as is, without trimming or checking it against the
                // previous summary.
                string resumidoExitoso = response.Content;
                _logger?.LogInformation("Memoria condensada con éxito. Tamaño del nuevo resumen: {Length} caracteres", resumidoExitoso.Length);

                return resumidoExitoso;
            }
            catch (Exception ex)
            {
                // Every exception, including cancellation through ct, is logged in redacted form
                // and swallowed, and the previous summary is returned.
                _logger?.LogError("Excepción inesperada en MemoryCondenserService. Preservando estado original: {Error}", ValdeMex.Helpers.SafeLog.Redact(ex));
                return previousSummary ?? string.Empty;
            }
        }
    }
}
