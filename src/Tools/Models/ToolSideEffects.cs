namespace ValdeMex.Tools.Models;

/// <summary>
/// Efectos secundarios de una herramienta.
/// </summary>
public enum ToolSideEffects
{
    /// <summary>
    /// Side-effect levels a tool may declare, from none to irreversible.
    /// </summary>
    Unknown,
    None,
    ReadOnly,
    WriteLocal,
    WriteNetwork,
    WriteExternal,
    Privileged,
    Irreversible
}
