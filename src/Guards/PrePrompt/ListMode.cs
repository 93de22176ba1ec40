namespace ValdeMex.Guards.PrePrompt;

/// <summary>
/// Classification mode for allow-list/deny-list guards.
/// </summary>
public enum ListMode
{
    /// <summary>The listed words are forbidden.</summary>
    DenyList,
    /// <summary>The listed words are allowed.</summary>
    AllowList
}
