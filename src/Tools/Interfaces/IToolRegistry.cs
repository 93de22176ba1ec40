using System;
using System.Collections.Generic;
using ValdeMex.Tools.Models;

namespace ValdeMex.Tools.Interfaces;

/// <summary>
/// Registro central de herramientas LLM disponibles.
/// Provee registro, descubrimiento y validación de herramientas.
/// </summary>
public interface IToolRegistry
{
    /// <summary>
    /// Registra una herramienta en el registro.
    /// </summary>
    /// <param name="descriptor">Descriptor completo de la herramienta</param>
    void Register(LLMToolDescriptor descriptor);

    /// <summary>
    /// Registra múltiples herramientas a la vez.
    /// </summary>
    void RegisterRange(IEnumerable<LLMToolDescriptor> descriptors);

    /// <summary>
    /// Intenta obtener una herramienta por nombre.
    /// </summary>
    bool TryGet(string name, out LLMToolDescriptor? tool);

    /// <summary>
    /// Obtiene una herramienta por nombre.
    /// </summary>
    LLMToolDescriptor Get(string name);

    /// <summary>
    /// Lista todas las herramientas registradas.
    /// </summary>
    IReadOnlyCollection<LLMToolDescriptor> ListAll();

    /// <summary>
    /// Lista herramientas que cumplen una condición.
    /// </summary>
    IReadOnlyCollection<LLMToolDescriptor> List(Func<LLMToolDescriptor, bool>? predicate = null);

    /// <summary>
    /// Elimina una herramienta del registro.
    /// </summary>
    bool Unregister(string name);

    /// <summary>
    /// Limpia todos los registros.
    /// </summary>
    void Clear();

    /// <summary>
    /// Cantidad de herramientas registradas.
    /// </summary>
    int Count { get; }

    /// <summary>
    /// Verifica si existe una herramienta con ese nombre.
    /// </summary>
    bool Contains(string name);
}
