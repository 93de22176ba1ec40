using System.Text.RegularExpressions;

namespace ValdeMex.Guards;

/// <summary>
/// Builds the guards' regular expressions with a match timeout, so that no pattern can hang on
/// hostile input (CWE-1333).
/// </summary>
internal static class GuardRegex
{
    internal static readonly TimeSpan MatchTimeout = TimeSpan.FromSeconds(1);

    internal static Regex Create(string pattern, RegexOptions options) =>
        new(pattern, options | RegexOptions.CultureInvariant, MatchTimeout);
}
