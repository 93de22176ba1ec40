/*
 * Finds credentials in a model response and either masks them or blocks the response.
 * ValidateAsync passes the content through DetectAndRedact once per pattern in a fixed order, each
 * call recording how many matches that pattern found and, when redaction is on, replacing them
 * before the next pattern runs. No detections give a plain pass. With redaction on, the guard
 * passes with a copy of the response holding the masked content; with it off, it fails with Block
 * and Critical severity, listing each secret type with its count.
 */
using ValdeMex.Guards.Interfaces;
using ValdeMex.Guards.Models;

namespace ValdeMex.Guards.PostOutput;

/// <summary>
/// Post-output guard that detects and redacts secrets (API keys, passwords, tokens) 
/// from LLM responses before returning to the caller.
/// </summary>
public class SecretRedactorGuard : IPostOutputGuard
{
    public string Name => "SecretRedactor";
    public string Description => "Detecta y redacta secretos en las respuestas";
    public int Priority => 5;
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// Substituted for each whole match; Regex.Replace treats it as a substitution pattern, so "$"
    /// sequences in it are expanded.
    /// </summary>
    private readonly string _replacement;
    /// <summary>
    /// Controls both whether matches are replaced and which kind of result ValidateAsync returns.
    /// </summary>
    private readonly bool _autoRedact;

    /// <summary>
    /// Keyword, then any mix of colons, whitespace and "is", an optional quote, and a value of 20
    /// or more letters, digits, underscores or hyphens; shorter values are not caught.
    /// </summary>
    internal static readonly System.Text.RegularExpressions.Regex ApiKeyRegex = GuardRegex.Create(
        @"\b(?:api[_-]?key|apikey|api-token)(?:[:\s]|(?:is))*\s*['""]?([A-Za-z0-9_\-]{20,})['""]?",
        System.Text.RegularExpressions.RegexOptions.IgnoreCase);

    /// <summary>
    /// Requires exactly 48 alphanumerics after "sk-", or at least 48 after "sk-proj-", where
    /// underscores and hyphens are also allowed.
    /// </summary>
    internal static readonly System.Text.RegularExpressions.Regex OpenAiKeyRegex = GuardRegex.Create(
        @"\b(sk-[a-zA-Z0-9]{48}|sk-proj-[a-zA-Z0-9]{48}|sk-proj-[a-zA-Z0-9_-]{48,})\b",
        System.Text.RegularExpressions.RegexOptions.None);

    internal static readonly System.Text.RegularExpressions.Regex AwsKeyRegex = GuardRegex.Create(
        @"\b(AKIA[0-9A-Z]{16})\b",
        System.Text.RegularExpressions.RegexOptions.None);

    internal static readonly System.Text.RegularExpressions.Regex GithubTokenRegex = GuardRegex.Create(
        @"\b(ghp_[a-zA-Z0-9]{36}|github_pat_[a-zA-Z0-9]{22}_[a-zA-Z0-9]{59})\b",
        System.Text.RegularExpressions.RegexOptions.None);

    internal static readonly System.Text.RegularExpressions.Regex JwtRegex = GuardRegex.Create(
        @"\beyJ[a-zA-Z0-9_-]*\.eyJ[a-zA-Z0-9_-]*\.[a-zA-Z0-9_-]*\b",
        System.Text.RegularExpressions.RegexOptions.None);

    /// <summary>
    /// The value is any run of eight or more characters that are neither whitespace nor quotes, so
    /// shorter passwords pass through.
    /// </summary>
    internal static readonly System.Text.RegularExpressions.Regex PasswordRegex = GuardRegex.Create(
        @"\b(?:password|passwd|pwd)(?:[:\s]|(?:is))*\s*['""]?([^\s'""]{8,})['""]?",
        System.Text.RegularExpressions.RegexOptions.IgnoreCase);

    /// <summary>
    /// Has no trailing boundary; the match ends at the first character outside the token set,
    /// keeping any trailing "=" padding.
    /// </summary>
    internal static readonly System.Text.RegularExpressions.Regex BearerTokenRegex = GuardRegex.Create(
        @"\bBearer\s+([A-Za-z0-9\-._~+/.]+=*)",
        System.Text.RegularExpressions.RegexOptions.None);

    /// <summary>
    /// Matches the whole block through its END line (or the end of a cut-short text), key material included.
    /// </summary>
    internal static readonly System.Text.RegularExpressions.Regex PrivateKeyRegex = GuardRegex.Create(
        @"-----BEGIN (?:RSA |EC |OPENSSH )?PRIVATE KEY-----[\s\S]*?(?:-----END (?:RSA |EC |OPENSSH )?PRIVATE KEY-----|\z)",
        System.Text.RegularExpressions.RegexOptions.None);

    internal static readonly System.Text.RegularExpressions.Regex SlackTokenRegex = GuardRegex.Create(
        @"\bxox[baprs]-[0-9]{10,13}-[0-9]{10,13}-[a-zA-Z0-9]{24,}\b",
        System.Text.RegularExpressions.RegexOptions.None);

    /// <summary>
    /// The broadest keyword pattern, which is why it runs last, after the specific shapes have
    /// already been replaced.
    /// </summary>
    internal static readonly System.Text.RegularExpressions.Regex GenericSecretRegex = GuardRegex.Create(
        @"\b(?:secret|token|key|credential)(?:[:\s]|(?:is))*\s*['""]?([A-Za-z0-9_\-+/=]{20,})['""]?",
        System.Text.RegularExpressions.RegexOptions.IgnoreCase);

    public SecretRedactorGuard(bool autoRedact = true, string replacement = "[REDACTED_SECRET]")
    {
        _autoRedact = autoRedact;
        _replacement = replacement;
    }

    public Task<GuardResult> ValidateAsync(GuardContext context)
    {
        if (context.Response == null || string.IsNullOrWhiteSpace(context.Response.Content))
            return Task.FromResult(GuardResult.Success());

        var content = context.Response.Content;
        var detections = new Dictionary<string, int>();
        var redactedContent = content;

        // Order matters: with redaction on, an earlier replacement hides text from later patterns,
        // so "api_key: " followed by an "sk-" key of the right length counts only as openai_key,
        // because api_key then sees just the replacement. With redaction off every pattern sees
        // the original text, so that same string counts under both types.
        redactedContent = DetectAndRedact(redactedContent, BearerTokenRegex, "bearer_token", detections);
        redactedContent = DetectAndRedact(redactedContent, SlackTokenRegex, "slack_token", detections);
        redactedContent = DetectAndRedact(redactedContent, PrivateKeyRegex, "private_key", detections);
        redactedContent = DetectAndRedact(redactedContent, OpenAiKeyRegex, "openai_key", detections);
        redactedContent = DetectAndRedact(redactedContent, GithubTokenRegex, "github_token", detections);
        redactedContent = DetectAndRedact(redactedContent, JwtRegex, "jwt_token", detections);
        redactedContent = DetectAndRedact(redactedContent, AwsKeyRegex, "aws_key", detections);
        redactedContent = DetectAndRedact(redactedContent, ApiKeyRegex, "api_key", detections);
        redactedContent = DetectAndRedact(redactedContent, PasswordRegex, "password", detections);
        redactedContent = DetectAndRedact(redactedContent, GenericSecretRegex, "generic_secret", detections);

        // No pattern matched, so the result is a plain pass with no metadata.
        if (!detections.Any())
        {
            return Task.FromResult(GuardResult.Success());
        }

        if (_autoRedact)
        {
            // Copies every field of the response and changes only Content; Passed stays true, and
            // the masked copy travels in ModifiedData.
            var redactedResponse = GuardResult.Success(new GenericResponse
            {
                Success = context.Response.Success,
                Content = redactedContent,
                ImageUrl = context.Response.ImageUrl,
                ImageData = context.Response.ImageData,
                ErrorMessage = context.Response.ErrorMessage,
                PromptTokens = context.Response.PromptTokens,
                CompletionTokens = context.Response.CompletionTokens,
                TotalTokens = context.Response.TotalTokens,
                Model = context.Response.Model,
                Provider = context.Response.Provider,
                StructuredData = context.Response.StructuredData,
                IsValidJson = context.Response.IsValidJson,
                ReasoningTokens = context.Response.ReasoningTokens,
                ToolCalls = context.Response.ToolCalls,
                ToolResults = context.Response.ToolResults,
                FinishReason = context.Response.FinishReason,
                ToolIterations = context.Response.ToolIterations
            });

            redactedResponse.Metadata["secrets_detected"] = detections;
            redactedResponse.Metadata["action"] = "redacted";
            // Raised from the Info that Success sets, so a passing result still shows that secrets
            // were found.
            redactedResponse.Severity = GuardSeverity.Warning;

            return Task.FromResult(redactedResponse);
        }

        // Lists each type with its match count, for example "Secrets detected in response:
        // jwt_token (1), password (2)".
        var failureMessage = $"Secrets detected in response: {string.Join(", ", detections.Select(kvp => $"{kvp.Key} ({kvp.Value})"))}";
        var failResult = GuardResult.Failure(
            failureMessage,
            GuardFailureAction.Block,
            GuardSeverity.Critical);
        failResult.Metadata["secrets_detected"] = detections;

        return Task.FromResult(failResult);
    }

    private string DetectAndRedact(string content, System.Text.RegularExpressions.Regex regex, string secretType, Dictionary<string, int> detections)
    {
        var matches = regex.Matches(content);
        if (matches.Count > 0)
        {
            // Overwrites rather than adds; each of the ten type keys is written by exactly one
            // call, so no count is merged.
            detections[secretType] = matches.Count;
            if (_autoRedact)
            {
                // Replaces the whole match including any keyword prefix, so "password: abcd1234"
                // becomes just the replacement text.
                content = regex.Replace(content, _replacement);
            }
        }
        // Returned unchanged when nothing matched or when redaction is off.
        return content;
    }
}
