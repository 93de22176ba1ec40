/*
 * Wraps an ILLMService so that every call passes through guards that are ordered by Priority and
 * run before and after the model call. ChatCompletionAsync clones the request on each attempt and
 * applies the optional prompt builder. It then runs the pre-prompt guards, where a Block stops the
 * call without reaching the model, calls the model and runs the post-output guards. A post-output
 * failure is retried up to MaxRetries times, with a delay and an optional correction message built
 * from a template. Streaming runs only the pre-prompt guards, and the image methods run both guard
 * sets once, with no retries and no prompt builder. One GuardedResponse per call collects guard
 * results, warnings and the WasModified flag, while a GuardContext carries the current request,
 * the response and SharedData between steps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using ValdeMex.Guards.Interfaces;
using ValdeMex.Guards.Models;
using ValdeMex.LLM.Interfaces;

namespace ValdeMex.LLM
{
    /// <summary>
    /// Servicio LLM con capacidades de guardrails que envuelve ILLMService
    /// </summary>
    public class GuardedLLMService : IGuardedLLMService
    {
        /// <summary>
        /// The wrapped service; the four public operations each forward to the matching method on
        /// it once guards allow.
        /// </summary>
        private readonly ILLMService _llmService;
        private readonly ILogger<GuardedLLMService> _logger;
        /// <summary>
        /// Both guard lists are re-sorted by ascending Priority on every registration, so lower
        /// Priority values run first. List.Sort is not stable, so guards with equal Priority have
        /// no guaranteed relative order.
        /// </summary>
        private readonly List<IPrePromptGuard> _prePromptGuards = new();
        private readonly List<IPostOutputGuard> _postOutputGuards = new();
        /// <summary>
        /// RetryStrategy.Default is used until SetRetryStrategy replaces it; only
        /// ChatCompletionAsync reads it.
        /// </summary>
        private RetryStrategy _retryStrategy = RetryStrategy.Default;
        /// <summary>
        /// When null, no prompt building happens. Only the chat and streaming paths apply it; the
        /// image paths ignore it.
        /// </summary>
        private IPromptBuilder? _promptBuilder;

        public GuardedLLMService(
            ILLMService llmService,
            ILogger<GuardedLLMService>? logger = null)
        {
            // The NullLogger fallback lets every logging call below run without null checks.
            _llmService = llmService ?? throw new ArgumentNullException(nameof(llmService));
            _logger = logger ?? NullLogger<GuardedLLMService>.Instance;
        }

        /// <summary>
        /// Servicio LLM subyacente
        /// </summary>
        public ILLMService UnderlyingService => _llmService;

        /// <summary>
        /// Registra un guard pre-prompt
        /// </summary>
        public void RegisterPrePromptGuard(IPrePromptGuard guard)
        {
            if (guard == null)
                throw new ArgumentNullException(nameof(guard));

            _prePromptGuards.Add(guard);
            // Sorting after each Add keeps the list ordered for the foreach in
            // ExecutePrePromptGuardsAsync, which iterates it as is.
            _prePromptGuards.Sort((a, b) => a.Priority.CompareTo(b.Priority));
        }

        /// <summary>
        /// Registra un guard post-output
        /// </summary>
        public void RegisterPostOutputGuard(IPostOutputGuard guard)
        {
            if (guard == null)
                throw new ArgumentNullException(nameof(guard));

            _postOutputGuards.Add(guard);
            // Same ordering rule as pre-prompt guards, applied to the list read by
            // ExecutePostOutputGuardsAsync.
            _postOutputGuards.Sort((a, b) => a.Priority.CompareTo(b.Priority));
        }

        /// <summary>
        /// Establece la estrategia de reintentos global
        /// </summary>
        public void SetRetryStrategy(RetryStrategy strategy)
        {
            // A null strategy is rejected so the retry loop can always read MaxRetries and the
            // delay settings.
            _retryStrategy = strategy ?? throw new ArgumentNullException(nameof(strategy));
        }

        /// <summary>
        /// Establece un constructor de prompts para aplicar al request antes de ejecutar los guardrails
        /// </summary>
        public void SetPromptBuilder(IPromptBuilder builder)
        {
            // Passing null turns prompt building off again, because the call sites check for null
            // before applying it.
            _promptBuilder = builder;
        }

        /// <summary>
        /// Chat completion con guards de validación
        /// </summary>
        public async Task<GuardedResponse> ChatCompletionAsync(
            GenericRequest request,
            CancellationToken cancellationToken = default)
        {
            // One stopwatch and one GuardedResponse span all attempts, so TotalExecutionTime
            // includes retries and delays. The guard result lists keep growing across attempts
            // instead of being reset.
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            var guardedResponse = new GuardedResponse();
            int attempt = 1;
            string? correctionMessage = null;

            // The loop allows MaxRetries + 1 attempts in total. With MaxRetries = 2, attempts 1, 2
            // and 3 run, and only attempts 1 and 2 may retry. If MaxRetries is negative, the body
            // never runs and the fallback at the end returns with no Response.
            while (attempt <= _retryStrategy.MaxRetries + 1)
            {
                try
                {
                    // Crear contexto de guard
                    var context = new GuardContext
                    {
                        OriginalRequest = request,
                        CurrentRequest = CloneRequest(request),
                        AttemptNumber = attempt,
                        CancellationToken = cancellationToken
                    };

                    // El mensaje de corrección del intento anterior se envía al LLM con este.
                    if (correctionMessage != null)
                        AddCorrectionMessage(context.CurrentRequest, correctionMessage);

                    // Debug output is gated by the caller's original flag and compares the
                    // original request with the clone, so changes made by cloning or the prompt
                    // builder show up in the log.
                    if (request.EnableDebugLogging)
                    {
                        _logger.LogDebug("[GuardedLLMService] Original request EnableDebugLogging: {Value}", request.EnableDebugLogging);
                        _logger.LogDebug("[GuardedLLMService] Original request ToolsEnabled: {Value}", request.ToolsEnabled);
                        _logger.LogDebug("[GuardedLLMService] Original request ToolNames: {Value}", request.ToolNames != null ? string.Join(", ", request.ToolNames) : "null");
                        _logger.LogDebug("[GuardedLLMService] Cloned request EnableDebugLogging: {Value}", context.CurrentRequest.EnableDebugLogging);
                        _logger.LogDebug("[GuardedLLMService] Cloned request ToolsEnabled: {Value}", context.CurrentRequest.ToolsEnabled);
                        _logger.LogDebug("[GuardedLLMService] Cloned request ToolNames: {Value}", context.CurrentRequest.ToolNames != null ? string.Join(", ", context.CurrentRequest.ToolNames) : "null");
                    }
                    
                    // Aplicar PromptBuilder si existe
                    if (_promptBuilder != null)
                    {
                        // This runs on every attempt after the correction message is added, so the
                        // builder sees that message. Its last two arguments are always passed as
                        // null here.
                        context.CurrentRequest = _promptBuilder.ApplyToRequest(context.CurrentRequest, null, null);
                        
                        if (request.EnableDebugLogging)
                        {
                            _logger.LogDebug("[GuardedLLMService] After PromptBuilder, EnableDebugLogging: {Value}", context.CurrentRequest.EnableDebugLogging);
                            _logger.LogDebug("[GuardedLLMService] After PromptBuilder, ToolsEnabled: {Value}", context.CurrentRequest.ToolsEnabled);
                            _logger.LogDebug("[GuardedLLMService] After PromptBuilder, ToolNames: {Value}", context.CurrentRequest.ToolNames != null ? string.Join(", ", context.CurrentRequest.ToolNames) : "null");
                        }
                    }

                    // Ejecutar guards pre-prompt
                    bool prePromptGuardsPassed = await ExecutePrePromptGuardsAsync(context, guardedResponse);
                    // A pre-prompt block ends the whole call at once, with no retry and no model
                    // call, and RetriesPerformed is left unset.
                    if (!prePromptGuardsPassed)
                    {
                        // Construir mensaje de error con los guards que fallaron
                        var failedGuards = guardedResponse.GetFailedGuards();
                        // The messages of failed guards are joined with "; " into the text of the
                        // error response, for example "too long; off topic".
                        var errorMessages = failedGuards.Select(g => g.Result.Message).ToList();
                        var errorMessage = string.Join("; ", errorMessages);
                        
                        // Guards fallaron, retornar error sin llamar al LLM
                        guardedResponse.Response = new GenericResponse
                        {
                            Success = false,
                            ErrorMessage = $"Blocked by pre-prompt guards: {errorMessage}",
                            Provider = request.Provider
                        };
                        guardedResponse.AllGuardsPassed = false;
                        guardedResponse.TotalExecutionTime = stopwatch.Elapsed;
                        return guardedResponse;
                    }
                    if (request.EnableDebugLogging)
                    {
                        _logger.LogDebug("[GuardedLLMService] Before calling LLM, EnableDebugLogging: {Value}", context.CurrentRequest.EnableDebugLogging);
                        _logger.LogDebug("[GuardedLLMService] Before calling LLM, ToolsEnabled: {Value}", context.CurrentRequest.ToolsEnabled);
                        _logger.LogDebug("[GuardedLLMService] Before calling LLM, ToolNames: {Value}", context.CurrentRequest.ToolNames != null ? string.Join(", ", context.CurrentRequest.ToolNames) : "null");
                        _logger.LogDebug("[GuardedLLMService] Calling _llmService.ChatCompletionAsync...");
                    }
                    
                    // Ejecutar request al LLM
                    var llmResponse = await _llmService.ChatCompletionAsync(context.CurrentRequest, cancellationToken);
                    // The response is stored on the context because post-output guards read it
                    // from there and may replace it.
                    context.Response = llmResponse;
                    
                    // Ejecutar guards post-output
                    bool postOutputGuardsPassed = await ExecutePostOutputGuardsAsync(context, guardedResponse);
                    if (postOutputGuardsPassed)
                    {
                        // Éxito total
                        guardedResponse.Response = context.Response;
                        guardedResponse.AllGuardsPassed = true;
                        // RetriesPerformed counts attempts beyond the first; success on attempt 3
                        // reports 2.
                        guardedResponse.RetriesPerformed = attempt - 1;
                        guardedResponse.TotalExecutionTime = stopwatch.Elapsed;
                        return guardedResponse;
                    }
                    else
                    {
                        // Guards post-output fallaron
                        if (attempt <= _retryStrategy.MaxRetries)
                        {
                            // Aplicar estrategia de reintentos
                            await ApplyRetryStrategyAsync(context, guardedResponse, attempt);
                            // The correction text is read from this attempt's context. If the
                            // template is blank, nothing is stored, so the value becomes null and
                            // the next attempt sends no correction. Each new attempt starts again
                            // from a fresh clone of the original request, so earlier corrections
                            // do not pile up.
                            correctionMessage = context.SharedData.GetValueOrDefault("CorrectionMessage") as string;
                            attempt++;
                            continue;
                        }
                        else
                        {
                            // Máximo de reintentos alcanzado
                            guardedResponse.Response = context.Response;
                            // After the last allowed attempt, the final unguarded model response
                            // is still returned, with AllGuardsPassed false so callers can tell.
                            guardedResponse.AllGuardsPassed = false;
                            guardedResponse.RetriesPerformed = attempt - 1;
                            guardedResponse.TotalExecutionTime = stopwatch.Elapsed;
                            return guardedResponse;
                        }
                    }
                }
                catch (Exception ex) when (ex is not OperationCanceledException
                    && !guardedResponse.GetFailedGuards().Any(g => g.Result.FailureAction == ValdeMex.Guards.Models.GuardFailureAction.Throw))
                {
                    // Error durante la ejecución (la cancelación y el Throw de un guard llegan al caller)
                    guardedResponse.Response = new GenericResponse
                    {
                        Success = false,
                        ErrorMessage = $"Exception during guarded execution: {ex.Message}",
                        Provider = request.Provider
                    };
                    // This path turns other exceptions, including exceptions from the model call,
                    // into a failed response. The exception filter lets cancellation, including a
                    // cancelled retry delay, and exceptions raised for Throw-action guards reach
                    // the caller instead.
                    guardedResponse.AllGuardsPassed = false;
                    guardedResponse.TotalExecutionTime = stopwatch.Elapsed;
                    return guardedResponse;
                }
            }

            // No debería llegar aquí, pero por si acaso
            guardedResponse.AllGuardsPassed = false;
            // This is only reachable when the loop condition fails on entry, in which case
            // Response is never set.
            guardedResponse.TotalExecutionTime = stopwatch.Elapsed;
            return guardedResponse;
        }

        /// <summary>
        /// Chat completion streaming con guards (solo guards pre-prompt)
        /// </summary>
        public async IAsyncEnumerable<string> ChatCompletionStreamAsync(
            GenericRequest request,
            [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            // Para streaming, solo ejecutamos guards pre-prompt
            // Los guards post-output no se pueden ejecutar en streaming
            
            var context = new GuardContext
            {
                OriginalRequest = request,
                CurrentRequest = CloneRequest(request),
                CancellationToken = cancellationToken
            };
            
            // Aplicar PromptBuilder si existe
            if (_promptBuilder != null)
            {
                // The builder is applied once; there is no retry loop or correction message in
                // streaming.
                context.CurrentRequest = _promptBuilder.ApplyToRequest(context.CurrentRequest, null, null);
            }

            var guardedResponse = new GuardedResponse();
            // Pre-prompt Throw guards propagate out of the enumerator here, because nothing in
            // this method catches them.
            bool guardsPassed = await ExecutePrePromptGuardsAsync(context, guardedResponse);
            
            if (!guardsPassed)
            {
                // A blocked stream does not throw. It yields a single text chunk starting with
                // "[GUARDS FAILED]" followed by the failed guard messages, so consumers must check
                // the content to detect it.
                yield return $"[GUARDS FAILED] {string.Join("; ", guardedResponse.GetFailedGuards().Select(g => g.Result.Message))}";
                yield break;
            }

            // Ejecutar streaming
            await foreach (var chunk in _llmService.ChatCompletionStreamAsync(context.CurrentRequest, cancellationToken))
            {
                // Chunks are passed through unchanged; no post-output check ever sees the
                // assembled text.
                yield return chunk;
            }
        }

        /// <summary>
        /// Generación de imagen con guards
        /// </summary>
        public async Task<GuardedResponse> GenerateImageAsync(
            GenericRequest request,
            CancellationToken cancellationToken = default)
        {
            // Image generation runs each guard set once, with no retries, no prompt builder and no
            // exception catch, so any exception reaches the caller.
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            var guardedResponse = new GuardedResponse();
            
            var context = new GuardContext
            {
                OriginalRequest = request,
                CurrentRequest = CloneRequest(request),
                CancellationToken = cancellationToken
            };

            // Ejecutar guards pre-prompt
            bool preGuardsPassed = await ExecutePrePromptGuardsAsync(context, guardedResponse);
            // On a pre-prompt block, Response is left null here, unlike ChatCompletionAsync, which
            // builds an error GenericResponse.
            if (!preGuardsPassed)
            {
                guardedResponse.AllGuardsPassed = false;
                guardedResponse.TotalExecutionTime = stopwatch.Elapsed;
                return guardedResponse;
            }

            // Ejecutar generación de imagen
            var llmResponse = await _llmService.GenerateImageAsync(context.CurrentRequest, cancellationToken);
            context.Response = llmResponse;

            // Ejecutar guards post-output
            bool postGuardsPassed = await ExecutePostOutputGuardsAsync(context, guardedResponse);

            guardedResponse.Response = context.Response;
            // preGuardsPassed is always true at this point because the false case returned
            // earlier, so the result depends on postGuardsPassed alone.
            guardedResponse.AllGuardsPassed = preGuardsPassed && postGuardsPassed;
            guardedResponse.TotalExecutionTime = stopwatch.Elapsed;
            return guardedResponse;
        }

        /// <summary>
        /// Análisis de imagen con guards
        /// </summary>
        public async Task<GuardedResponse> AnalyzeImageAsync(
            GenericRequest request,
            CancellationToken cancellationToken = default)
        {
            // Same flow as GenerateImageAsync, but forwarded to AnalyzeImageAsync on the wrapped
            // service.
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            var guardedResponse = new GuardedResponse();
            
            var context = new GuardContext
            {
                OriginalRequest = request,
                CurrentRequest = CloneRequest(request),
                CancellationToken = cancellationToken
            };

            // Ejecutar guards pre-prompt
            bool preGuardsPassed = await ExecutePrePromptGuardsAsync(context, guardedResponse);
            if (!preGuardsPassed)
            {
                // As in GenerateImageAsync, a pre-prompt block returns with no Response set.
                guardedResponse.AllGuardsPassed = false;
                guardedResponse.TotalExecutionTime = stopwatch.Elapsed;
                return guardedResponse;
            }

            // Ejecutar análisis de imagen
            var llmResponse = await _llmService.AnalyzeImageAsync(context.CurrentRequest, cancellationToken);
            context.Response = llmResponse;

            // Ejecutar guards post-output
            bool postGuardsPassed = await ExecutePostOutputGuardsAsync(context, guardedResponse);

            guardedResponse.Response = context.Response;
            // A post-output failure still returns the model's response, only flagged through
            // AllGuardsPassed.
            guardedResponse.AllGuardsPassed = preGuardsPassed && postGuardsPassed;
            guardedResponse.TotalExecutionTime = stopwatch.Elapsed;
            return guardedResponse;
        }

        #region Private Methods

        /// <summary>
        /// Runs enabled pre-prompt guards in Priority order and returns false on the first Block or
        /// on any guard exception. Bypassed guards, passes and Warn failures let the loop go on.
        /// Any other FailureAction that is not Warn, Throw or Block also falls through and the loop
        /// continues.
        /// </summary>
        private async Task<bool> ExecutePrePromptGuardsAsync(
            GuardContext context,
            GuardedResponse guardedResponse)
        {
            // Obtener lista de guards a bypassear desde la request
            var bypassGuards = context.OriginalRequest.BypassGuards ?? Array.Empty<string>();

            // The bypass list is read from OriginalRequest, whose BypassGuards a guard's
            // replacement request cannot alter, since that field is copied back from the original.
            foreach (var guard in _prePromptGuards.Where(g => g.Enabled))
            {
                // Verificar si este guard debe ser bypaseado
                if (bypassGuards.Any(bg => bg.Equals(guard.Name, StringComparison.OrdinalIgnoreCase)))
                {
                    // Bypasses are recorded as warnings so the response shows which checks were
                    // skipped; names match without regard to case.
                    guardedResponse.Warnings.Add($"Guard '{guard.Name}' bypassed by request configuration");
                    continue;
                }

                GuardResult result;
                
                try
                {
                    result = await guard.ValidateAsync(context);
                }
                catch (Exception ex)
                {
                    // FAIL SECURE: si un guard lanza una excepción, se bloquea el request.
                    _logger.LogError(ex, "[GuardedLLMService] Guard pre-prompt '{GuardName}' lanzó excepción. Bloqueando request por seguridad.", guard.Name);
                    // The synthetic Critical Block result is recorded in the response but not
                    // passed to context.AddGuardResult, and later guards do not run.
                    var failedResult = GuardResult.Failure(
                        $"Guard '{guard.Name}' threw exception: {ex.Message}",
                        ValdeMex.Guards.Models.GuardFailureAction.Block,
                        ValdeMex.Guards.Models.GuardSeverity.Critical);
                    guardedResponse.PrePromptGuardResults.Add((guard.Name, failedResult));
                    return false;
                }
                
                // Each result goes both into the response, for the caller, and into the context,
                // for later guards and for the caller's failure summary.
                guardedResponse.PrePromptGuardResults.Add((guard.Name, result));
                context.AddGuardResult(guard.Name, result);

                if (!result.Passed)
                {
                    if (result.FailureAction == ValdeMex.Guards.Models.GuardFailureAction.Warn)
                    {
                        // Advertencia pero continuar
                        guardedResponse.Warnings.Add($"{guard.Name}: {result.Message}");
                    }
                    else if (result.FailureAction == ValdeMex.Guards.Models.GuardFailureAction.Throw)
                    {
                        // The thrown exception escapes ChatCompletionAsync because its catch
                        // filter lets exceptions through when a failed guard has FailureAction
                        // Throw.
                        throw new InvalidOperationException($"Guard '{guard.Name}' failed: {result.Message}");
                    }
                    else if (result.FailureAction == ValdeMex.Guards.Models.GuardFailureAction.Block)
                    {
                        // Block detiene la ejecución.
                        // El mensaje final lo construye el caller (ChatCompletionAsync o
                        // ChatCompletionStreamAsync) recorriendo PrePromptGuardResults.
                        return false;
                    }
                }

                // Aplicar datos modificados si los hay
                if (result.ModifiedData != null && result.ModifiedData is GenericRequest modifiedRequest)
                {
                    // Preservar campos que no deben ser modificados por guards
                    modifiedRequest.EnableDebugLogging = context.OriginalRequest.EnableDebugLogging;
                    // Request-control fields are copied from the original request, not from the
                    // current one. So a value the prompt builder set for any of them is reset once
                    // a guard supplies a modified request.
                    modifiedRequest.BypassGuards = context.OriginalRequest.BypassGuards;
                    
                    // Preservar campos de Tool Calling que no deben ser modificados por guards de normalización
                    modifiedRequest.ToolsEnabled = context.OriginalRequest.ToolsEnabled;
                    modifiedRequest.ToolNames = context.OriginalRequest.ToolNames;
                    modifiedRequest.AutoExecuteTools = context.OriginalRequest.AutoExecuteTools;
                    modifiedRequest.MaxToolIterations = context.OriginalRequest.MaxToolIterations;
                    modifiedRequest.ToolChoice = context.OriginalRequest.ToolChoice;
                    modifiedRequest.DynamicToolChoice = context.OriginalRequest.DynamicToolChoice;
                    
                    // Later guards and the model call see the replacement request. This also
                    // applies when the guard failed with Warn and still returned ModifiedData.
                    context.CurrentRequest = modifiedRequest;
                    guardedResponse.WasModified = true;
                }
            }

            return true;
        }


        /// <summary>
        /// Unlike the pre-prompt pass, this runs every enabled guard even after a failure, so all
        /// results are collected before the caller decides whether to retry.
        /// </summary>
        private async Task<bool> ExecutePostOutputGuardsAsync(
            GuardContext context,
            GuardedResponse guardedResponse)
        {
            bool allPassed = true;
            var bypassGuards = context.OriginalRequest.BypassGuards ?? Array.Empty<string>();

            foreach (var guard in _postOutputGuards.Where(g => g.Enabled))
            {
                // Verificar si este guard debe ser bypaseado
                if (bypassGuards.Any(bg => bg.Equals(guard.Name, StringComparison.OrdinalIgnoreCase)))
                {
                    guardedResponse.Warnings.Add($"Guard '{guard.Name}' bypassed by request configuration");
                    continue;
                }

                GuardResult result;

                try
                {
                    result = await guard.ValidateAsync(context);
                }
                catch (Exception ex)
                {
                    // FAIL SECURE (consistencia con pre-prompt): si un guard de salida
                    // lanza, se marca como fallo del guard. El caller decide si reintenta.
                    _logger.LogError(ex, "[GuardedLLMService] Guard post-output '{GuardName}' lanzó excepción. Marcando como fallo.", guard.Name);
                    // A guard exception counts as a Block failure, and the loop continues with the
                    // remaining guards instead of stopping.
                    var failedResult = GuardResult.Failure(
                        $"Guard '{guard.Name}' threw exception: {ex.Message}",
                        ValdeMex.Guards.Models.GuardFailureAction.Block,
                        ValdeMex.Guards.Models.GuardSeverity.Critical);
                    guardedResponse.PostOutputGuardResults.Add((guard.Name, failedResult));
                    // allPassed becomes false here, which makes ChatCompletionAsync retry if
                    // attempts remain.
                    allPassed = false;
                    continue;
                }
                
                guardedResponse.PostOutputGuardResults.Add((guard.Name, result));
                context.AddGuardResult(guard.Name, result);

                if (!result.Passed)
                {
                    // Any failure other than Warn, including Throw and Block, clears allPassed
                    // before the Throw case is checked.
                    if (result.FailureAction != ValdeMex.Guards.Models.GuardFailureAction.Warn)
                        allPassed = false; // Warn no bloquea
                    if (result.FailureAction == ValdeMex.Guards.Models.GuardFailureAction.Throw)
                    {
                        throw new InvalidOperationException($"Guard '{guard.Name}' failed: {result.Message}");
                    }
                    else if (result.FailureAction == ValdeMex.Guards.Models.GuardFailureAction.Warn)
                    {
                        guardedResponse.Warnings.Add($"{guard.Name}: {result.Message}");
                    }
                }

                // Aplicar datos modificados si los hay
                if (result.ModifiedData != null && result.ModifiedData is GenericResponse modifiedResponse)
                {
                    // A replacement response becomes the one later guards inspect and the one
                    // returned to the caller.
                    context.Response = modifiedResponse;
                    guardedResponse.WasModified = true;
                }
            }

            return allPassed;
        }

        /// <summary>
        /// Waits the strategy's delay for this attempt number, then stores a correction text in
        /// context.SharedData for ChatCompletionAsync to pick up.
        /// </summary>
        private async Task ApplyRetryStrategyAsync(
            GuardContext context,
            GuardedResponse guardedResponse,
            int attempt)
        {
            // Aplicar delay si corresponde
            int delay = _retryStrategy.GetDelayForAttempt(attempt);
            if (delay > 0)
            {
                // The delay honours the call's token, and a cancellation here propagates past the
                // catch filter in ChatCompletionAsync.
                await Task.Delay(delay, context.CancellationToken);
            }

            // Agregar mensaje de corrección si está habilitado
            if (!string.IsNullOrWhiteSpace(_retryStrategy.CorrectionMessageTemplate))
            {
                var failedGuards = guardedResponse.GetFailedGuards();
                var errorMessages = failedGuards
                    .Select(f => f.Result.Message)
                    .Where(m => !string.IsNullOrWhiteSpace(m));
                
                // Blank guard messages are dropped before joining. For messages "too long" and "",
                // with template "Fix: {error}", the result is "Fix: too long".
                var errorSummary = string.Join("; ", errorMessages);
                var correctionMessage = _retryStrategy.CorrectionMessageTemplate
                    .Replace("{error}", errorSummary);

                // Guardar en SharedData para uso posterior
                context.SharedData["CorrectionMessage"] = correctionMessage;
            }
        }

        private static GenericRequest CloneRequest(GenericRequest request)
        {
            // The original request is cloned, so steps that write to the clone, such as prompt
            // building or the correction message, go to the clone.
            return request.Clone();
        }

        private static void AddCorrectionMessage(GenericRequest request, string correctionMessage)
        {
            // With existing chat messages, the correction becomes a new user turn. Otherwise it is
            // appended to Prompt after a blank line, and a null Prompt yields just the blank line
            // and the correction.
            if (request.Messages is { Count: > 0 })
                request.Messages.Add(new Message { Role = "user", Content = correctionMessage });
            else
                request.Prompt = $"{request.Prompt}\n\n{correctionMessage}";
        }

        #endregion
    }
}
