namespace ValdeMex.Rag.Models;

/// <summary>
/// Operador para filtros de metadata.
/// </summary>
public enum MetadataFilterOperator
{
    /// <summary>
    /// Comparison operators allowed in metadata filters.
    /// </summary>
    Equals,
    NotEquals,
    GreaterThan,
    GreaterThanOrEqual,
    LessThan,
    LessThanOrEqual,
    Contains,
    In
}
