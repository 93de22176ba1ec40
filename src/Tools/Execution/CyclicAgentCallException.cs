using System;
using System.Collections.Generic;

namespace ValdeMex.Tools.Execution;

/// <summary>
/// Exception thrown when agent cycle detection fails (same agent calls another agent that calls it back).
/// </summary>
public sealed class CyclicAgentCallException : InvalidOperationException
{
    /// <summary>
    /// The agent that was attempted to be called.
    /// </summary>
    public string AttemptedAgent { get; }

    /// <summary>
    /// Full call stack when the cycle was detected.
    /// </summary>
    public IReadOnlyList<string> CallStack { get; }

    /// <summary>
    /// Creates a new cyclic agent call exception.
    /// </summary>
    /// <param name="attemptedAgent">Agent that was attempted to be called</param>
    /// <param name="callStack">Full call stack at the time of the cycle</param>
    /// <param name="message">Detailed error message</param>
    public CyclicAgentCallException(
        string attemptedAgent,
        IReadOnlyList<string> callStack,
        string message)
        : base(message)
    {
        // When built by AgentCallStackTracker.Push, CallStack is the stack before AttemptedAgent
        // was added, and for a cycle it already holds that name, compared case-insensitively.
        AttemptedAgent = attemptedAgent;
        CallStack = callStack;
    }
}
