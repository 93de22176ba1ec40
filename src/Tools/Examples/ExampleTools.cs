/*
 * Defines four sample tool descriptors: a clock, a four-operation calculator, a lookup in an
 * in-memory table and a simulated mail send. Each is a static property whose getter builds a new
 * descriptor on every access. Every executor reads its arguments through ToolHelpers and reports
 * success through CreateSuccess, passing the tool name as both call id and tool name. The
 * descriptors differ in side-effect class, idempotency, confirmation flag and timeout, and GetAll
 * enumerates them lazily for registration.
 */
using ValdeMex.Tools.Models;
using ValdeMex.Tools.Helpers;
using Newtonsoft.Json.Linq;

namespace ValdeMex.Tools.Examples
{
    /// <summary>
    /// Colección de herramientas de ejemplo para demostrar el sistema.
    /// </summary>
    public static class ExampleTools
    {
        // ====================================================================
        // Get Current Time (No Side Effect)
        // ====================================================================

        public static LLMToolDescriptor GetCurrentTime => new()
        {
            Name = "get_current_time",
            Description = "Obtiene la fecha y hora actual del sistema",
            ParametersSchema = ToolHelpers.CreateSimpleSchema(
                new Dictionary<string, (string Type, string? Description, bool Required)>
                {
                    // Marked as not required, so a call may omit it and the executor then falls
                    // back to UTC.
                    ["timezone"] = ("string", "Zona horaria (opcional, default: UTC)", false)
                }
            ),
            Executor = async context =>
            {
                var timezone = ToolHelpers.TryGetArgument<string>(context, "timezone") ?? "UTC";
                // "UTC", in any casing, selects UtcNow. Every other value is looked up as a system
                // time zone and the clock is converted to it; an unknown name throws.
                var utcNow = DateTime.UtcNow;
                var now = timezone.ToUpperInvariant() == "UTC"
                    ? utcNow
                    : TimeZoneInfo.ConvertTimeBySystemTimeZoneId(utcNow, timezone);

                // unix_timestamp is the same instant either way, taken from the UTC clock.
                var result = new
                {
                    current_time = now.ToString("o"),
                    timezone = timezone,
                    unix_timestamp = new DateTimeOffset(utcNow).ToUnixTimeSeconds()
                };

                // Called without an execution time. current_time is the ISO 8601 round-trip text
                // of the possibly converted clock, while timezone echoes the name exactly as the
                // caller sent it.
                return ToolHelpers.CreateSuccess(context.ToolName, context.ToolName, result);
            },
            SideEffects = ToolSideEffects.None,
            Idempotent = false,
            Timeout = TimeSpan.FromSeconds(1)
        };

        // ====================================================================
        // Calculator (No Side Effect, Pure Function)
        // ====================================================================

        public static LLMToolDescriptor Calculate => new()
        {
            Name = "calculate",
            Description = "Realiza operaciones matemáticas simples: suma, resta, multiplicación, división",
            ParametersSchema = ToolHelpers.CreateSimpleSchema(
                new Dictionary<string, (string Type, string? Description, bool Required)>
                {
                    ["operation"] = ("string", "Operación: add, subtract, multiply, divide", true),
                    ["a"] = ("number", "Primer operando", true),
                    ["b"] = ("number", "Segundo operando", true)
                }
            ),
            Executor = async context =>
            {
                var operation = ToolHelpers.GetArgument<string>(context, "operation");
                var a = ToolHelpers.GetArgument<double>(context, "a");
                var b = ToolHelpers.GetArgument<double>(context, "b");

                // The operation name is matched case-insensitively through lower-casing. For
                // example, "Divide" with a=6 and b=3 yields 2, while b=0 hits the guard and throws
                // instead of producing Infinity. Unknown operations and division by zero both
                // throw ArgumentException out of the executor; no CreateError result is returned.
                double result = operation.ToLowerInvariant() switch
                {
                    "add" => a + b,
                    "subtract" => a - b,
                    "multiply" => a * b,
                    "divide" when b != 0 => a / b,
                    "divide" => throw new ArgumentException("Cannot divide by zero"),
                    _ => throw new ArgumentException($"Unknown operation: {operation}")
                };

                // The inputs are echoed with the result, so the caller can see which operands and
                // which operation spelling were applied.
                return ToolHelpers.CreateSuccess(context.ToolName, context.ToolName,
                    new { operation, a, b, result });
            },
            SideEffects = ToolSideEffects.None,
            Idempotent = true,
            Timeout = TimeSpan.FromSeconds(2)
        };

        // ====================================================================
        // Search Database (Read-Only, Side Effect Free)
        // ====================================================================

        public static LLMToolDescriptor SearchDatabase => new()
        {
            Name = "search_database",
            Description = "Busca información en una base de datos simulada por ID",
            ParametersSchema = ToolHelpers.CreateSimpleSchema(
                new Dictionary<string, (string Type, string? Description, bool Required)>
                {
                    ["id"] = ("string", "ID del registro a buscar", true),
                    ["fields"] = ("array", "Campos específicos a retornar (opcional)", false)
                }
            ),
            Executor = async context =>
            {
                // id is required, while fields is read with TryGetArgument and may be null.
                var id = ToolHelpers.GetArgument<string>(context, "id");
                var fields = ToolHelpers.TryGetArgument<string[]>(context, "fields");

                // Simulación de búsqueda en BD
                var mockDatabase = new Dictionary<string, object>
                {
                    ["user_1"] = new { name = "Juan Pérez", email = "juan@example.com", role = "admin" },
                    ["user_2"] = new { name = "María García", email = "maria@example.com", role = "user" },
                    ["doc_1"] = new { title = "Manual de Usuario", author = "Tech Team", pages = 45 },
                    ["doc_2"] = new { title = "Guía de API", author = "Dev Team", pages = 120 }
                };

                // The lookup uses the dictionary's default case-sensitive comparer, so "User_1" is
                // not found. A miss returns at once, before the simulated delay.
                if (!mockDatabase.TryGetValue(id, out var record))
                {
                    return ToolHelpers.CreateError(context.ToolName, context.ToolName,
                        $"Record with ID '{id}' not found");
                }

                // If the tool context is cancelled, the wait throws instead of returning a result.
                await Task.Delay(100, context.CancellationToken); // Simular latencia

                // With a non-empty fields array, the record is converted to a JObject and only
                // properties whose names appear in fields are kept. For example, fields
                // ["name","role"] on user_1 returns only name and role, and unknown names are
                // dropped without error. A null or empty array returns the whole record.
                return ToolHelpers.CreateSuccess(context.ToolName, context.ToolName,
                    new { id, found = true, data = fields is { Length: > 0 }
                        ? new JObject(JObject.FromObject(record).Properties().Where(p => fields.Contains(p.Name)))
                        : record });
            },
            SideEffects = ToolSideEffects.ReadOnly,
            Idempotent = true,
            Timeout = TimeSpan.FromSeconds(3)
        };

        // ====================================================================
        // Send Email (Irreversible Side Effect, Requires Confirmation)
        // ====================================================================

        public static LLMToolDescriptor SendEmail => new()
        {
            Name = "send_email",
            Description = "Envía un email a una dirección específica (SIMULADO - no envía realmente)",
            ParametersSchema = ToolHelpers.CreateSimpleSchema(
                new Dictionary<string, (string Type, string? Description, bool Required)>
                {
                    ["to"] = ("string", "Dirección de email destinatario", true),
                    ["subject"] = ("string", "Asunto del email", true),
                    ["body"] = ("string", "Cuerpo del mensaje", true)
                }
            ),
            Executor = async context =>
            {
                // All three arguments are read before any check, and body is never echoed in the
                // result.
                var to = ToolHelpers.GetArgument<string>(context, "to");
                var subject = ToolHelpers.GetArgument<string>(context, "subject");
                var body = ToolHelpers.GetArgument<string>(context, "body");

                // Validación básica
                if (!to.Contains("@"))
                {
                    // The address check is only the presence of '@': "a@b" passes and "ab" is
                    // rejected here, before the simulated delay.
                    return ToolHelpers.CreateError(context.ToolName, context.ToolName,
                        "Invalid email address");
                }

                await Task.Delay(500, context.CancellationToken); // Simular envío

                // Format "N" gives 32 hex digits without hyphens and the range keeps the first 12,
                // so each call returns a fresh 12-character hex id.
                var messageId = Guid.NewGuid().ToString("N")[..12];

                // sent_at is taken after the delay, so it marks when the simulated send finished.
                return ToolHelpers.CreateSuccess(context.ToolName, context.ToolName, new
                {
                    success = true,
                    message_id = messageId,
                    to = to,
                    subject = subject,
                    sent_at = DateTime.UtcNow.ToString("o")
                });
            },
            SideEffects = ToolSideEffects.Irreversible,
            Idempotent = false,
            RequiresConfirmation = true,
            Timeout = TimeSpan.FromSeconds(5)
        };

        // ====================================================================
        // Helper para registrar todas las herramientas
        // ====================================================================

        public static IEnumerable<LLMToolDescriptor> GetAll()
        {
            // Each yield reads a property getter, so every enumeration of GetAll builds four new
            // descriptor instances, and none is built until the sequence is iterated.
            yield return GetCurrentTime;
            yield return Calculate;
            yield return SearchDatabase;
            yield return SendEmail;
        }
    }
}
