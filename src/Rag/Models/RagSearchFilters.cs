namespace ValdeMex.Rag.Models;

/// <summary>
/// Filtros de una búsqueda en el almacén RAG; los que quedan en null no se aplican.
/// </summary>
public class RagSearchFilters
{
    /// <summary>Pares que la metadata debe contener (jsonb @>).</summary>
    public Dictionary<string, string>? MetadataContains { get; set; }

    /// <summary>Igualdad de texto por clave (metadata->>'clave' = valor).</summary>
    public Dictionary<string, string>? MetadataEquals { get; set; }

    /// <summary>Restringe la búsqueda a estos documentos.</summary>
    public List<string>? DocumentIds { get; set; }

    /// <summary>Filtros tipados con operador.</summary>
    public List<MetadataFilter>? AdvancedFilters { get; set; }

    /// <summary>Puntuación mínima de los resultados.</summary>
    public double? MinScore { get; set; }
}

/// <summary>
/// Condición sobre una clave de la metadata.
/// </summary>
public class MetadataFilter
{
    public string Key { get; set; } = string.Empty;
    public MetadataFilterOperator Operator { get; set; }
    public object? Value { get; set; }
}
