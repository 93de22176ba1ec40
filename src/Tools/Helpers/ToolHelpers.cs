using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ValdeMex.Tools.Models;

namespace ValdeMex.Tools.Helpers;

/// <summary>
/// Utility methods for tool definition, execution, and result handling.
/// </summary>
public static class ToolHelpers
{
    /// <summary>Maximum accumulated tool-argument payload that is attempted to parse.</summary>
    public const int MaxArgumentPayloadChars = 262_144;

    /// <summary>
    /// Extracts a typed argument from the tool call context.
    /// </summary>
    /// <typeparam name="T">The type to deserialize to</typeparam>
    /// <param name="context">The tool call context</param>
    /// <param name="name">The argument name</param>
    /// <returns>The deserialized argument value</returns>
    /// <exception cref="ArgumentException">If the argument is not found</exception>
    public static T GetArgument<T>(this ToolCallContext context, string name)
    {
        // A missing name is an ArgumentException; a null value found below is an
        // InvalidOperationException, so callers can tell the two apart.
        if (!context.Arguments.TryGetValue(name, out var value))
        {
            throw new ArgumentException($"Required argument '{name}' not found in tool call");
        }

        try
        {
            var result = value.ToObject<T>();
            return result ?? throw new InvalidOperationException($"Argument '{name}' is null");
        }
        catch (JsonException ex)
        {
            throw new ArgumentException(
                $"Failed to deserialize argument '{name}' to type {typeof(T).Name}", ex);
        }
    }

    /// <summary>
    /// Extracts a typed argument, returning default if not found.
    /// </summary>
    public static T? TryGetArgument<T>(this ToolCallContext context, string name, T? defaultValue = default)
    {
        if (!context.Arguments.TryGetValue(name, out var value))
        {
            return defaultValue;
        }

        try
        {
            // Returns the default for a missing name, a null result, or any conversion failure,
            // since the catch swallows every exception type.
            return value.ToObject<T?>() ?? defaultValue;
        }
        catch
        {
            return defaultValue;
        }
    }

    /// <summary>
    /// Checks if an argument exists.
    /// </summary>
    public static bool HasArgument(this ToolCallContext context, string name)
    {
        return context.Arguments.ContainsKey(name);
    }

    /// <summary>
    /// Creates a successful tool result.
    /// </summary>
    public static ToolResult CreateSuccess(
        string callId,
        string toolName,
        object result,
        long? executionTimeMs = null)
    {
        // JToken.FromObject needs a non-null object, so a null result cannot be wrapped here.
        var jsonToken = JToken.FromObject(result);
        return new ToolResult
        {
            CallId = callId,
            Name = toolName,
            Result = jsonToken,
            Success = true,
            ExecutionTimeMs = executionTimeMs
        };
    }

    /// <summary>
    /// Creates a failed tool result.
    /// </summary>
    public static ToolResult CreateError(
        string callId,
        string toolName,
        string error,
        long? executionTimeMs = null)
    {
        var resultObj = new JObject { ["error"] = error };
        return new ToolResult
        {
            CallId = callId,
            Name = toolName,
            Result = resultObj,
            Success = false,
            Error = error,
            ExecutionTimeMs = executionTimeMs
        };
    }

    /// <summary>
    /// Generates a deterministic call ID from tool name and arguments.
    /// Used when provider doesn't supply a call ID.
    /// </summary>
    public static string ComputeDeterministicCallId(string toolName, JObject arguments)
    {
        var canonicalContent = CreateCanonicalToolContent(toolName, arguments);
        var hash = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(canonicalContent));
        // SHA-256 gives 32 bytes, which Base64 writes as 44 characters, so the 16-character prefix
        // below always applies and keeps 96 bits. The ID can contain '+', '/' and '='.
        var hashString = Convert.ToBase64String(hash);
        // Take the first 16 characters of the Base64 hash
        return hashString.Substring(0, Math.Min(16, hashString.Length));
    }

    /// <summary>
    /// Generates a scoped, privacy-safe cache key for a normalized tool call.
    /// The key deliberately contains only a scope-key hash and tool-call hash rather than raw identifiers.
    /// </summary>
    internal static string ComputeToolResultCacheKey(
        string toolName,
        JObject arguments,
        string cacheIsolationScope)
    {
        // A blank scope is rejected so that every cache entry belongs to some isolation scope.
        ArgumentException.ThrowIfNullOrWhiteSpace(cacheIsolationScope);

        var canonicalContent = CreateCanonicalToolContent(toolName, arguments);
        // Length prefixes keep the split unambiguous. Scope "ab" with content "c" gives "2:ab1:c",
        // which differs from scope "a" with content "bc" ("1:a2:bc").
        var scopedKey = $"{cacheIsolationScope.Length}:{cacheIsolationScope}" +
                        $"{canonicalContent.Length}:{canonicalContent}";
        // The key holds only a 64-character lowercase hex digest, so neither the scope nor the
        // argument values appear in it.
        return "tool_result:" + ComputeSha256(scopedKey);
    }

    /// <summary>
    /// Normalizes provider-supplied or computed call ID.
    /// If provider supplied one, returns it. Otherwise generates deterministic ID.
    /// </summary>
    public static string NormalizeCallId(
        string? providerCallId,
        string toolName,
        JObject arguments)
    {
        // A whitespace-only provider ID counts as absent. A non-blank ID is returned unchanged,
        // without trimming.
        return string.IsNullOrWhiteSpace(providerCallId)
            ? ComputeDeterministicCallId(toolName, arguments)
            : providerCallId;
    }

    private static string CreateCanonicalToolContent(string toolName, JObject arguments)
    {
        // Both the call ID and the cache key pass through here, so a null name or null arguments
        // fail before any hashing.
        ArgumentNullException.ThrowIfNull(toolName);
        ArgumentNullException.ThrowIfNull(arguments);

        // Object property order is semantically irrelevant for JSON tool arguments.
        // Canonicalize so that reordered arguments yield the same ID and cache key.
        var canonicalArguments = CanonicalizeToken(arguments);
        // Example: tool "get" with {"b":1,"a":2} becomes 3:get{"a":2,"b":1}. The length prefix
        // stops a tool name from running into the argument text.
        return $"{toolName.Length}:{toolName}{canonicalArguments.ToString(Formatting.None)}";
    }

    /// <summary>
    /// Object keys are sorted ordinally at every depth, so the result does not depend on culture.
    /// Array order is kept because it carries meaning. Leaves are cloned so the result shares no
    /// nodes with the input.
    /// </summary>
    private static JToken CanonicalizeToken(JToken token)
    {
        return token switch
        {
            JObject obj => new JObject(obj.Properties()
                .OrderBy(property => property.Name, StringComparer.Ordinal)
                .Select(property => new JProperty(property.Name, CanonicalizeToken(property.Value)))),
            JArray array => new JArray(array.Select(CanonicalizeToken)),
            _ => token.DeepClone()
        };
    }

    private static string ComputeSha256(string input)
    {
        return Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(input))).ToLowerInvariant();
    }

    /// <summary>
    /// Validates tool arguments against a schema.
    /// </summary>
    public static (bool IsValid, List<string> Errors) ValidateArguments(
        JObject arguments,
        JObject schema)
    {
        var errors = new List<string>();

        // Check required properties
        if (schema.TryGetValue("required", out var requiredToken) && requiredToken is JArray requiredArray)
        {
            foreach (var required in requiredArray)
            {
                // Entries are stringified and blank names are skipped. Any number of missing names
                // are all reported.
                var requiredName = required.ToString();
                if (!string.IsNullOrEmpty(requiredName) && !arguments.ContainsKey(requiredName))
                {
                    errors.Add($"Required property '{requiredName}' is missing");
                }
            }
        }

        // Check property types
        if (schema.TryGetValue("properties", out var propertiesToken) && propertiesToken is JObject properties)
        {
            // Only arguments whose schema entry declares a "type" are checked. Undeclared
            // arguments and nested items are not inspected.
            foreach (var property in arguments.Properties())
            {
                if (properties.TryGetValue(property.Name, out var propSchemaToken) &&
                    propSchemaToken is JObject propSchema &&
                    propSchema.TryGetValue("type", out var typeToken))
                {
                    var expectedType = typeToken.ToString();
                    var actualValue = property.Value;
                    
                    // "number" accepts integers, but "integer" rejects a literal like 2.0 because
                    // it parses as Float. Unknown or non-string types pass.
                    var typeMatches = expectedType switch
                    {
                        "string" => actualValue.Type == JTokenType.String,
                        "number" => actualValue.Type == JTokenType.Float || actualValue.Type == JTokenType.Integer,
                        "integer" => actualValue.Type == JTokenType.Integer,
                        "boolean" => actualValue.Type == JTokenType.Boolean,
                        "object" => actualValue.Type == JTokenType.Object,
                        "array" => actualValue.Type == JTokenType.Array,
                        _ => true // Unknown type, assume valid
                    };

                    if (!typeMatches)
                    {
                        errors.Add(
                            $"Property '{property.Name}' has invalid type. Expected: {expectedType}, Got: {actualValue.Type}");
                    }
                }
            }
        }

        // All errors are collected rather than stopping at the first one, and the result is valid
        // exactly when none were found.
        return (errors.Count == 0, errors);
    }

    /// <summary>
    /// Creates a simple schema for common tool patterns.
    /// </summary>
    public static JObject CreateSimpleSchema(Dictionary<string, (string Type, string Description, bool Required)> properties)
    {
        var requiredProps = new JArray(properties
            .Where(p => p.Value.Required)
            .Select(p => p.Key));

        var propsObj = new JObject();
        foreach (var (propName, (type, description, _)) in properties)
        {
            var propObj = new JObject
            {
                ["type"] = type,
                ["description"] = description
            };

            // Explicitly define items schema for arrays if needed
            if (type == "array")
            {
                // The tuple cannot express an item type, so every array property is declared as an
                // array of strings.
                propObj["items"] = new JObject
                {
                    ["type"] = "string"
                };
            }

            propsObj[propName] = propObj;
        }
        
        // Undeclared arguments are disallowed for any consumer that enforces the schema.
        var schema = new JObject
        {
            ["type"] = "object",
            ["properties"] = propsObj,
            ["additionalProperties"] = false
        };

        // When nothing is required, "required" is left out rather than written as an empty array.
        if (requiredProps.Count > 0)
        {
            schema["required"] = requiredProps;
        }

        return schema;
    }

    /// <summary>
    /// Attempts to parse a JSON string into a JObject.
    /// </summary>
    public static JObject? TryParseJObject(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        // The cap counts UTF-16 chars of the whole payload and is checked before parsing.
        // Oversized, blank, malformed and non-object JSON all return null alike.
        if (json.Length > MaxArgumentPayloadChars)
        {
            return null;
        }

        try
        {
            return JObject.Parse(json);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Accumulates tool argument deltas from streaming events.
    /// Some providers send arguments incrementally.
    /// </summary>
    public static JObject? AccumulateArgumentDeltas(List<string> deltas)
    {
        if (deltas.Count == 0)
        {
            return null;
        }

        // Fragments are joined in list order with no separator. An unfinished stream fails to
        // parse and yields null.
        var accumulated = string.Concat(deltas);
        return TryParseJObject(accumulated);
    }
}
