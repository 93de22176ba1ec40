using System;
using System.Text.Json.Serialization;

namespace ValdeMex.Guards.Models;

/// <summary>
/// Guard severity level.
/// </summary>
public enum GuardSeverity
{
    /// <summary>Informational note.</summary>
    Info,
    /// <summary>Minor issue.</summary>
    Warning,
    /// <summary>Error.</summary>
    Error,
    /// <summary>Critical failure.</summary>
    Critical
}

/// <summary>
/// Action to apply when a guard fails validation.
/// </summary>
public enum GuardFailureAction
{
    /// <summary>Rejects the request.</summary>
    Block,
    /// <summary>Attempts to fix the input and passes the fixed version.</summary>
    Fix,
    /// <summary>Logs a warning but lets the request pass unchanged.</summary>
    Warn,
    /// <summary>Indicates the request should be retried.</summary>
    Retry,
    /// <summary>Throws an exception.</summary>
    Throw
}

/// <summary>
/// Backoff strategy between retry attempts.
/// </summary>
public enum BackoffType
{
    /// <summary>Fixed interval between retries.</summary>
    Constant,
    /// <summary>Linearly increasing interval.</summary>
    Linear,
    /// <summary>Exponentially increasing interval.</summary>
    Exponential
}
