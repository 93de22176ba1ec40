using ValdeMex.Guards.PostOutput;

namespace ValdeMex.Helpers;

/// <summary>
/// Texto de una excepción apto para logs: tipo y mensaje (también de las internas), con los
/// secretos que detecta SecretRedactorGuard sustituidos. Nunca incluye la traza de pila.
/// </summary>
internal static class SafeLog
{
    // Mismo orden que SecretRedactorGuard: los patrones concretos antes que los genéricos.
    private static readonly System.Text.RegularExpressions.Regex[] SecretRegexes =
    {
        SecretRedactorGuard.BearerTokenRegex, SecretRedactorGuard.SlackTokenRegex,
        SecretRedactorGuard.PrivateKeyRegex, SecretRedactorGuard.OpenAiKeyRegex,
        SecretRedactorGuard.GithubTokenRegex, SecretRedactorGuard.JwtRegex,
        SecretRedactorGuard.AwsKeyRegex, SecretRedactorGuard.ApiKeyRegex,
        SecretRedactorGuard.PasswordRegex, SecretRedactorGuard.GenericSecretRegex
    };

    internal static string Redact(Exception ex)
    {
        var text = ex.InnerException == null
            ? $"{ex.GetType().Name}: {ex.Message}"
            : $"{ex.GetType().Name}: {ex.Message} ---> {Redact(ex.InnerException)}";

        foreach (var regex in SecretRegexes)
        {
            text = regex.Replace(text, "[REDACTED]");
        }
        return text;
    }
}
