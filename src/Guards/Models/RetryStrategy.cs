namespace ValdeMex.Guards.Models;

/// <summary>
/// Defines the retry strategy for failed validations.
/// </summary>
public class RetryStrategy
{
    /// <summary>
    /// Maximum number of correction attempts
    /// </summary>
    public int MaxRetries { get; set; } = 3;

    /// <summary>
    /// Base delay between retries in milliseconds.
    /// </summary>
    public int BaseDelayMs { get; set; } = 1000;

    /// <summary>
    /// Type of backoff for delays
    /// </summary>
    public BackoffType BackoffType { get; set; } = BackoffType.Exponential;

    /// <summary>
    /// Multiplier for exponential backoff
    /// </summary>
    public double BackoffMultiplier { get; set; } = 2.0;

    /// <summary>
    /// Maximum delay allowed
    /// </summary>
    public int MaxDelayMs { get; set; } = 30000;

    /// <summary>
    /// Whether to add random jitter to backoff
    /// </summary>
    public bool UseJitter { get; set; } = true;

    /// <summary>
    /// Whether to retry only when validation errors occur
    /// </summary>
    public bool RetryOnlyOnValidationErrors { get; set; } = false;

    /// <summary>
    /// Template for the correction message sent to the LLM.
    /// </summary>
    public string CorrectionMessageTemplate { get; set; } =
        "La respuesta anterior fue inválida: {error}. Por favor, corrige y responde nuevamente.";

    /// <summary>
    /// Calculates the delay for a given attempt number.
    /// </summary>
    public int GetDelayForAttempt(int attemptNumber)
    {
        // Zero or negative attempts give no delay, and no jitter is added.
        if (attemptNumber <= 0)
            return 0;

        // With base 1000 and multiplier 2, Exponential gives 1000, 2000, 4000 ms for attempts 1 to
        // 3. Linear gives 3000 ms for attempt 3.
        var delay = this.BackoffType switch
        {
            ValdeMex.Guards.Models.BackoffType.Linear => BaseDelayMs * attemptNumber,
            ValdeMex.Guards.Models.BackoffType.Exponential => (int)(BaseDelayMs * Math.Pow(BackoffMultiplier, attemptNumber - 1)),
            ValdeMex.Guards.Models.BackoffType.Constant => BaseDelayMs,
            _ => BaseDelayMs
        };

        // The cap is applied before jitter, so with the default cap of 30000 the result can reach
        // 32999 ms.
        delay = Math.Min(delay, MaxDelayMs);

        if (UseJitter)
        {
            // Jitter is up to 10% of the delay, with an exclusive upper bound. Delays under 10 ms
            // get no jitter, because the bound becomes 0.
            var jitter = Random.Shared.Next(0, (int)(delay * 0.1));
            delay += jitter;
        }

        return delay;
    }

    /// <summary>
    /// Create a default strategy
    /// </summary>
    public static RetryStrategy Default => new();

    /// <summary>
    /// Create a strategy without retries
    /// </summary>
    public static RetryStrategy None => new() { MaxRetries = 0 };

    /// <summary>
    /// Create an aggressive strategy with many retries and short delays
    /// </summary>
    public static RetryStrategy Aggressive => new()
    {
        MaxRetries = 5,
        BaseDelayMs = 500,
        BackoffMultiplier = 1.5
    };
}
