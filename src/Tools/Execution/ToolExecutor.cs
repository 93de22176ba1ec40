/*
 * Runs tools looked up by name in a registry and reports most failures as error results rather
 * than exceptions. A single call goes through permission and confirmation checks, a registry
 * lookup, an optional cache lookup, schema validation, and then either one timed run or a retried
 * run. Successful results of idempotent tools are written back to the cache, keyed by tool name,
 * arguments and an isolation scope. Batches are cut to a per-turn limit and then run either one
 * after another or in parallel under a semaphore, with results put back into input order. The
 * registry and the memory cache are shared by every call this instance handles.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json;
using ValdeMex.Tools.Helpers;
using ValdeMex.Tools.Interfaces;
using ValdeMex.Tools.Models;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace ValdeMex.Tools.Execution
{
    /// <summary>
    /// Motor de ejecución de herramientas con soporte para:
    /// - Timeout individual y global
    /// - Paralelismo seguro
    /// - Retry automático (solo para idempotentes)
    /// - Caching de resultados idempotentes
    /// - Validación de argumentos
    /// - Gestión de errores con códigos canónicos
    /// </summary>
    public class ToolExecutor : IToolExecutor
    {
        /// <summary>
        /// Source of tool descriptors; the validation step and the lookup step both query it by
        /// call name.
        /// </summary>
        private readonly IToolRegistry _registry;
        /// <summary>
        /// Holds successful results of idempotent tools, stored under keys that include the
        /// isolation scope, so entries from different scopes never collide.
        /// </summary>
        private readonly IMemoryCache _cache;
        /// <summary>
        /// The constructor puts a no-op logger here when none is given, so after construction the
        /// field is never null.
        /// </summary>
        private readonly ILogger<ToolExecutor>? _logger;
        /// <summary>
        /// Shared instance used by every public method whenever the caller passes no policy.
        /// </summary>
        private static readonly ToolExecutionPolicy DefaultPolicy = new();

        public ToolExecutor(
            IToolRegistry registry,
            IMemoryCache cache,
            ILogger<ToolExecutor>? logger = null)
        {
            _registry = registry ?? throw new ArgumentNullException(nameof(registry));
            _cache = cache ?? throw new ArgumentNullException(nameof(cache));
            _logger = logger ?? NullLogger<ToolExecutor>.Instance;
        }

        /// <summary>
        /// Ejecuta una herramienta individual con validación y gestión de errores.
        /// </summary>
        public async Task<ToolResult> ExecuteAsync(
            ToolCallRequest call,
            ToolCallContext context,
            ToolExecutionPolicy? policy = null)
        {
            // Replaces only the local parameter, so the caller's null argument is left as it was.
            policy ??= DefaultPolicy;
            var stopwatch = Stopwatch.StartNew();
            // Resolver el identificador interno (normalizado, siempre no nulo) en
            // toda la ruta de error; Call.ProviderCallId conserva el id del provider.
            var callId = ToolHelpers.NormalizeCallId(
                call.ProviderCallId ?? call.CallId,
                call.Name,
                call.Arguments);

            // Only the work after the call id is resolved is covered here; any exception from that
            // work, including cancellation passed up from the retry path, comes back as an error
            // result with elapsed time.
            try
            {
                // 1. Validar que la tool está permitida (executor-side, antes de resolver)
                var (isValid, validationError) = await ValidateExecutionAsync(call, context, policy);
                // A failed check ends the call before the tool runs, and the returned message
                // starts with "Execution blocked:" followed by the validator's reason.
                if (!isValid)
                {
                    _logger?.LogWarning(
                        "Tool execution blocked: {ToolName}. Reason: {Reason}",
                        call.Name, validationError);

                    return ToolHelpers.CreateError(
                        callId,
                        call.Name,
                        $"Execution blocked: {validationError}",
                        stopwatch.ElapsedMilliseconds);
                }

                // 2. Buscar herramienta en registry
                if (!_registry.TryGet(call.Name, out var tool) || tool == null)
                {
                    return ToolHelpers.CreateError(
                        callId,
                        call.Name,
                        $"Tool '{call.Name}' not found in registry",
                        stopwatch.ElapsedMilliseconds);
                }

                // 3. Resolver el ámbito de aislamiento de la caché. Una tool
                // "idempotente" nunca significa "independiente del entorno":
                // sin ámbito explícito no se cachea (fail-closed), porque la
                // misma llamada puede dar resultados distintos según la
                // configuración efectiva (ver ToolCallContext.CacheIsolationScope).
                var cacheIsolationScope = ResolveCacheIsolationScope(context);
                // A key exists only if all three hold: caching is enabled, the tool is idempotent,
                // and a scope was resolved. Without a key, both the lookup and the later store are
                // skipped.
                var cacheKey = policy.EnableResultCaching && tool.Idempotent && cacheIsolationScope is not null
                    ? ToolHelpers.ComputeToolResultCacheKey(call.Name, call.Arguments, cacheIsolationScope)
                    : null;

                // Logs the one case where the tool could be cached but is not because no scope was
                // given, so the skipped cache shows up at debug level.
                if (policy.EnableResultCaching && tool.Idempotent && cacheIsolationScope is null)
                {
                    _logger?.LogDebug(
                        "Caché omitida para la tool {ToolName}: no se declaró un ámbito de aislamiento",
                        call.Name);
                }

                // A cache entry counts as a hit only if it is present and non-null; a miss falls
                // through to validation and execution.
                if (cacheKey != null && _cache.TryGetValue<ToolResult>(cacheKey, out var cached) && cached != null)
                {
                    _logger?.LogDebug(
                        "Resultado de la tool recuperado de caché: {ToolName} ({CallId})",
                        call.Name, callId);
                    // The stored entry still holds the id of the call that first produced it. This
                    // copy puts in the current call's ids and the time spent so far, while the
                    // cached entry stays unchanged.
                    return cached with
                    {
                        CallId = callId,
                        ProviderCallId = call.ProviderCallId,
                        ExecutionTimeMs = stopwatch.ElapsedMilliseconds
                    };
                }

                // 5. Validar argumentos contra schema
                var (valid, errors) = ToolHelpers.ValidateArguments(call.Arguments, tool.ParametersSchema);
                // Schema errors are joined with "; ". For example, two errors "a" and "b" produce
                // "Invalid arguments: a; b".
                if (!valid)
                {
                    return ToolHelpers.CreateError(
                        callId,
                        call.Name,
                        $"Invalid arguments: {string.Join("; ", errors)}",
                        stopwatch.ElapsedMilliseconds);
                }

                // 6. Crear contexto con argumentos convertidos
                var executionContext = context with
                {
                    Arguments = call.Arguments,
                    ToolName = call.Name
                };

                // 7. Ejecutar con retry si es idempotente
                ToolResult result;
                // Retries happen only for idempotent tools, because running a tool again repeats
                // its effects. Other tools get a single attempt even when auto retry is on.
                if (tool.Idempotent && policy.EnableAutoRetry)
                {
                    result = await ExecuteWithRetryAsync(tool, executionContext, policy, callId);
                }
                else
                {
                    result = await ExecuteOnceAsync(tool, executionContext, policy, callId);
                }

                // 8. Cachear resultado si es idempotente y exitoso
                if (cacheKey != null && result.Success)
                {
                    // Failed results are never cached, so a later call with the same key runs the
                    // tool again. The stored value is the result before the provider id and timing
                    // are added below.
                    _cache.Set(cacheKey, result, policy.CacheTTL);
                }

                // The final timing covers validation, lookup and every retry attempt, including
                // backoff delays.
                stopwatch.Stop();
                return result with
                {
                    ProviderCallId = call.ProviderCallId,
                    ExecutionTimeMs = stopwatch.ElapsedMilliseconds
                };
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex,
                    "Unexpected error executing tool {ToolName}",
                    call.Name);

                return ToolHelpers.CreateError(
                    callId,
                    call.Name,
                    $"Unexpected error: {ex.Message}",
                    stopwatch.ElapsedMilliseconds);
            }
        }

        /// <summary>
        /// Ejecuta múltiples herramientas respetando políticas de paralelismo.
        /// </summary>
        public async Task<IReadOnlyList<ToolResult>> ExecuteBatchAsync(
            IEnumerable<ToolCallRequest> calls,
            ToolCallContext context,
            ToolExecutionPolicy? policy = null)
        {
            // The list is materialized once, so the input sequence is enumerated a single time.
            policy ??= DefaultPolicy;
            var callList = calls.ToList();

            // An empty batch returns a shared empty array and creates no tasks.
            if (callList.Count == 0)
                return Array.Empty<ToolResult>();

            // Calls beyond the limit are dropped and get no result, so the returned list can be
            // shorter than the input. For example, a limit of 3 with 5 calls gives 3 results.
            if (callList.Count > policy.MaxToolCallsPerTurn)
            {
                _logger?.LogWarning(
                    "Batch size {Count} exceeds MaxToolCallsPerTurn {Max}. Truncating.",
                    callList.Count, policy.MaxToolCallsPerTurn);
                callList = callList.Take(policy.MaxToolCallsPerTurn).ToList();
            }

            // A single call never uses the parallel path, which avoids the semaphore and the
            // reordering step.
            if (policy.EnableParallelExecution && callList.Count > 1)
            {
                return await ExecuteBatchParallelAsync(callList, context, policy);
            }
            else
            {
                var results = new List<ToolResult>();
                // Calls run one at a time in input order, and each one gets the same shared
                // context and policy.
                foreach (var call in callList)
                {
                    var result = await ExecuteAsync(call, context, policy);
                    results.Add(result);
                }
                return results;
            }
        }

        /// <summary>
        /// Valida que una tool y sus argumentos son legales antes de ejecutar.
        /// </summary>
        public async Task<(bool IsValid, string? Error)> ValidateExecutionAsync(
            ToolCallRequest call,
            ToolCallContext context,
            ToolExecutionPolicy? policy = null)
        {
            // This method can also be called on its own, so it applies the same default as
            // ExecuteAsync.
            policy ??= DefaultPolicy;

            // 1. Verificar que el tool existe
            if (!_registry.TryGet(call.Name, out var tool) || tool == null)
            {
                return (false, $"Tool '{call.Name}' not registered");
            }

            // 2. Verificar permisos explícitos si está configurado
            if (policy.RequireExplicitPermissions)
            {
                // Only tools that write externally or need privileges require the write flag, and
                // only when the policy asks for explicit permissions.
                if (tool.SideEffects == ToolSideEffects.WriteExternal ||
                    tool.SideEffects == ToolSideEffects.Privileged)
                {
                    // The metadata value is compared case-insensitively: "True" passes, while a
                    // missing key, null, or "yes" is rejected.
                    if (!context.Metadata.TryGetValue("tools.allow.write", out var allowWrite) ||
                        allowWrite?.ToLowerInvariant() != "true")
                    {
                        return (false, $"Tool '{call.Name}' requires explicit write permission (SideEffects: {tool.SideEffects})");
                    }
                }
            }

            // 3. Verificar confirmación si es peligroso
            if (tool.RequiresConfirmation)
            {
                // Confirmation is stored per tool name, so confirming one tool does not confirm
                // another.
                if (!context.Metadata.TryGetValue($"tools.confirm.{call.Name}", out var confirmed) ||
                    confirmed?.ToLowerInvariant() != "true")
                {
                    return (false, $"Tool '{call.Name}' requires explicit user confirmation");
                }
            }

            // 4. Validar argumentos contra schema
            var (valid, schemaErrors) = ToolHelpers.ValidateArguments(call.Arguments, tool.ParametersSchema);
            if (!valid)
            {
                return (false, $"Invalid arguments: {string.Join("; ", schemaErrors)}");
            }

            // A null error together with true means every check passed.
            return (true, null);
        }

        /// <summary>
        /// Resuelve el ámbito de aislamiento de la caché: prioriza el campo
        /// estructurado <see cref="ToolCallContext.CacheIsolationScope"/> y, por
        /// retrocompatibilidad, cae al metadato libre "tools.cache.scope".
        /// Devuelve null si ninguno viene.
        /// </summary>
        private static string? ResolveCacheIsolationScope(ToolCallContext context)
        {
            // Blank or whitespace-only values count as absent, so they never become part of a
            // cache key.
            if (!string.IsNullOrWhiteSpace(context.CacheIsolationScope))
                return context.CacheIsolationScope;

            // The metadata value is used only when the structured field is blank, and a blank
            // metadata value also gives null, which turns caching off.
            return context.Metadata.TryGetValue(ToolCallContext.CacheIsolationScopeMetadataKey, out var metadataScope)
                && !string.IsNullOrWhiteSpace(metadataScope)
                    ? metadataScope
                    : null;
        }

        /// <summary>
        /// Ejecuta una tool con retry automático (solo para idempotentes).
        /// </summary>
        private async Task<ToolResult> ExecuteWithRetryAsync(
            LLMToolDescriptor tool,
            ToolCallContext context,
            ToolExecutionPolicy policy,
            string callId)
        {
            // Counts failed attempts. The loop allows up to MaxRetries plus one runs, so
            // MaxRetries 2 means at most three runs.
            int attempts = 0;
            Exception? lastException = null;

            // A timeout never reaches this loop as an exception, because ExecuteOnceAsync turns it
            // into an error result, which is returned at once without a retry.
            while (attempts <= policy.MaxRetries)
            {
                try
                {
                    return await ExecuteOnceAsync(tool, context, policy, callId);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation by the caller stops retrying right away; the exception goes up
                    // to ExecuteAsync, which turns it into an error result.
                    throw; // No retry en cancellation
                }
                catch (Exception ex)
                {
                    lastException = ex;
                    attempts++;

                    if (attempts <= policy.MaxRetries)
                    {
                        // The delay doubles after each failure: attempt 1 waits 200 ms, attempt 2
                        // waits 400 ms, attempt 3 waits 800 ms.
                        var delay = TimeSpan.FromMilliseconds(Math.Pow(2, attempts) * 100); // Exponential backoff
                        _logger?.LogWarning(
                            ex,
                            "Tool execution failed (attempt {Attempt}/{MaxRetries}): {ToolName}. Retrying in {Delay}ms",
                            attempts, policy.MaxRetries, tool.Name, delay.TotalMilliseconds);

                        // The wait follows the caller's token, so cancelling during the backoff
                        // throws and ends the retries.
                        await Task.Delay(delay, context.CancellationToken);
                    }
                }
            }

            // Reached only after the final failure; the message reports the attempt count and the
            // last exception's message.
            return ToolHelpers.CreateError(
                callId,
                tool.Name,
                $"Failed after {attempts} attempts: {lastException?.Message}");
        }

        /// <summary>
        /// Ejecuta una tool una sola vez con timeout.
        /// </summary>
        private async Task<ToolResult> ExecuteOnceAsync(
            LLMToolDescriptor tool,
            ToolCallContext context,
            ToolExecutionPolicy policy,
            string callId)
        {
            // The linked source is cancelled either by the caller's token or by the timeout set
            // below, and the using declaration disposes it after every attempt.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(context.CancellationToken);

            // Configurar timeout
            var timeout = tool.Timeout ?? (policy.GlobalTimeout > TimeSpan.Zero ? policy.GlobalTimeout : (TimeSpan?)null);
            if (timeout.HasValue)
            {
                // A per-tool timeout takes precedence. The global one applies only when it is
                // above zero; otherwise the tool runs with no timeout.
                cts.CancelAfter(timeout.Value);
            }

            // The tool receives the linked token, so it can see the timeout as a cancellation.
            var executionContext = context with { CancellationToken = cts.Token };

            try
            {
                _logger?.LogDebug("Executing tool: {ToolName} ({CallId})", tool.Name, callId);
                var result = await tool.Executor(executionContext);
                _logger?.LogDebug(
                    "Tool executed successfully: {ToolName} ({CallId}). Success: {Success}",
                    tool.Name, callId, result.Success);

                // Puts in the executor's normalized id, whatever id the tool itself set.
                return result with { CallId = callId };
            }
            catch (OperationCanceledException) when (cts.Token.IsCancellationRequested && !context.CancellationToken.IsCancellationRequested)
            {
                _logger?.LogWarning("Tool execution timeout: {ToolName} ({CallId})", tool.Name, callId);
                // The filter treats a cancellation as a timeout only when the linked source fired
                // and the caller's token did not. For example, a 30-second limit gives "Execution
                // timeout (30s)".
                return ToolHelpers.CreateError(
                    callId,
                    tool.Name,
                    $"Execution timeout ({timeout?.TotalSeconds}s)");
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Tool execution error: {ToolName} ({CallId})", tool.Name, callId);
                // Other errors are logged and thrown again, so ExecuteWithRetryAsync can retry
                // them or ExecuteAsync can report them.
                throw;
            }
        }

        /// <summary>
        /// Ejecuta múltiples tools en paralelo respetando MaxParallelism.
        /// </summary>
        private async Task<IReadOnlyList<ToolResult>> ExecuteBatchParallelAsync(
            List<ToolCallRequest> calls,
            ToolCallContext context,
            ToolExecutionPolicy policy)
        {
            // Tasks finish in any order, so each result carries its input index for sorting
            // afterwards.
            var results = new ConcurrentBag<(int Index, ToolResult Result)>();
            // A MaxParallelism of zero or less is treated as 1, which makes the batch run one call
            // at a time.
            var parallelismSemaphore = new SemaphoreSlim(Math.Max(1, policy.MaxParallelism));

            try
            {
                var tasks = calls.Select(async (call, index) =>
                {
                    // If the caller cancels while a call waits for a slot, this throws outside
                    // ExecuteAsync's error handling, and Task.WhenAll passes the exception to the
                    // caller.
                    await parallelismSemaphore.WaitAsync(context.CancellationToken);
                    try
                    {
                        var result = await ExecuteAsync(call, context, policy);
                        results.Add((index, result));
                    }
                    finally
                    {
                        // The slot is released even if adding the result fails, so the other
                        // waiting calls can still proceed.
                        parallelismSemaphore.Release();
                    }
                });

                await Task.WhenAll(tasks);

                // Devolver en orden original
                return results
                    .OrderBy(r => r.Index)
                    .Select(r => r.Result)
                    .ToList();
            }
            finally
            {
                // Runs only after all tasks have finished or faulted, so no task is still using
                // the semaphore when it is disposed.
                parallelismSemaphore?.Dispose();
            }
        }
    }
}
