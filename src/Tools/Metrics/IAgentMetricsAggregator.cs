using System.Collections.Generic;

namespace ValdeMex.Tools.Metrics;

/// <summary>
/// Interfaz del agregador de métricas de agentes.
/// </summary>
public interface IAgentMetricsAggregator
{
    /// <summary>
    /// Registra una métrica de invocación.
    /// </summary>
    void Record(AgentInvocationMetric metric);

    /// <summary>
    /// Obtiene todas las métricas registradas.
    /// </summary>
    IReadOnlyList<AgentInvocationMetric> GetAll();

    /// <summary>
    /// Obtiene métricas filtradas por agente.
    /// </summary>
    IReadOnlyList<AgentInvocationMetric> GetByAgent(string agentName);

    /// <summary>
    /// Obtiene resumen agregado de todas las métricas.
    /// </summary>
    AgentMetricsSummary GetSummary();

    /// <summary>
    /// Limpia todas las métricas registradas.
    /// </summary>
    void Reset();
}
