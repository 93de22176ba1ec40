using System.Net.Http;
using System.Text.Json;
using Microsoft.Extensions.Caching.Memory;
using ValdeMex.Guards.Interfaces;
using ValdeMex.Guards.Models;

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
