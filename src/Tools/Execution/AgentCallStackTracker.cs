using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ValdeMex.Tools.Execution;

/// <summary>
/// Tracks agent invocation history through metadata to detect cycles and enforce depth limits.
/// Integrates with BuildRequestContext.Metadata to maintain call stack state across agent boundaries.
/// </summary>
public static class AgentCallStackTracker
{
    /// <summary>
    /// Key used in the request metadata to store the agent call stack.
    /// </summary>
    public const string StackKey = "__agent.callstack";
    /// <summary>
    /// Maximum allowed depth of nested agent calls.
    /// </summary>
    public const int MaxDepth = 10;

    /// <summary>
    /// Gets the current agent call stack from request metadata.
    /// </summary>
    /// <param name="metadata">Request metadata dictionary</param>
    /// <returns>List of agent names in invocation order, or empty if not present</returns>
    public static IReadOnlyList<string> GetStack(IReadOnlyDictionary<string, string>? metadata)
    {
        if (metadata == null)
        {
            return Array.Empty<string>();
        }

        // A missing or blank entry means the call is at the root.
        if (!metadata.TryGetValue(StackKey, out var stackJson) || string.IsNullOrWhiteSpace(stackJson))
        {
            return Array.Empty<string>();
        }

        try
        {
            // The stack is kept as a JSON string array because metadata values are strings.
            var stackArray = JArray.Parse(stackJson);
            // Non-string elements are kept as their JSON text rather than rejected.
            return stackArray.Select(t => t.ToString()).ToList();
        }
        catch (JsonException)
        {
            // If JSON is malformed, return empty stack
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// Checks if calling an agent would create a cycle (duplicate present in stack).
    /// </summary>
    /// <param name="metadata">Current request metadata</param>
    /// <param name="nextAgent">Agent name to be called next</param>
    /// <returns>True if calling this agent would create a cycle</returns>
    public static bool WouldCreateCycle(
        IReadOnlyDictionary<string, string>? metadata,
        string nextAgent)
    {
        if (string.IsNullOrWhiteSpace(nextAgent))
        {
            return false;
        }

        var currentStack = GetStack(metadata);
        // Names compare case-insensitively, so "Planner" and "planner" count as one agent. A blank
        // name never counts as a cycle.
        return currentStack.Any(a => string.Equals(a, nextAgent, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Checks if stack depth would be exceeded by calling another agent.
    /// </summary>
    /// <param name="metadata">Current request metadata</param>
    /// <returns>True if adding another agent would exceed max depth</returns>
    public static bool ExceedsDepth(IReadOnlyDictionary<string, string>? metadata)
    {
        var currentStack = GetStack(metadata);
        // With MaxDepth 10, a stack of 10 names refuses an 11th, so the stack never holds more
        // than 10.
        return currentStack.Count >= MaxDepth;
    }

    /// <summary>
    /// Pushes an agent onto the call stack, returning updated metadata.
    /// Throws CyclicAgentCallException if cycle was detected.
    /// </summary>
    /// <param name="metadata">Current request metadata (may be null)</param>
    /// <param name="agentName">Agent being called</param>
    /// <returns>Updated metadata dictionary with pushed agent</returns>
    /// <exception cref="CyclicAgentCallException">Thrown when cycle is detected or depth exceeded</exception>
    public static Dictionary<string, string> Push(
        IReadOnlyDictionary<string, string>? metadata,
        string agentName)
    {
        if (string.IsNullOrWhiteSpace(agentName))
        {
            throw new ArgumentException("Agent name cannot be empty", nameof(agentName));
        }

        var currentStack = GetStack(metadata).ToList();

        // Cycle detection - compare against CURRENT callers only (before adding new agent)
        if (currentStack.Any(a => string.Equals(a, agentName, StringComparison.OrdinalIgnoreCase)))
        {
            throw new CyclicAgentCallException(
                agentName,
                currentStack,
                $"Cyclic agent call detected: '{agentName}' is already in the call stack [{string.Join(" -> ", currentStack)}]");
        }

        // Depth check
        if (currentStack.Count >= MaxDepth)
        {
            // A depth overrun reuses the cycle exception type, so callers catch one type for both
            // limits.
            throw new CyclicAgentCallException(
                agentName,
                currentStack,
                $"Agent call stack depth exceeded ({currentStack.Count} >= {MaxDepth}): [{string.Join(" -> ", currentStack)} -> {agentName}]");
        }

        // Now safe to add new agent to stack
        currentStack.Add(agentName);

        // Return updated metadata
        var result = metadata is null ? new Dictionary<string, string>() : new Dictionary<string, string>(metadata);
        // The caller's metadata is never changed. A copy keeps its other keys, and the stack entry
        // is replaced.
        result[StackKey] = JsonConvert.SerializeObject(currentStack);
        return result;
    }

    /// <summary>
    /// Gets the parent agent (the one that called the current agent).
    /// </summary>
    /// <param name="metadata">Current request metadata</param>
    /// <returns>Name of parent agent, or null if current is the root</returns>
    public static string? GetParentAgent(IReadOnlyDictionary<string, string>? metadata)
    {
        var currentStack = GetStack(metadata);
        // Null for an empty, missing or malformed stack. Otherwise this is the most recently
        // pushed name.
        return currentStack.Count > 0 ? currentStack[^1] : null;
    }
}
