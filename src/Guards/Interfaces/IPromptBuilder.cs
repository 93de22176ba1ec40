using System.Collections.Generic;

namespace ValdeMex.Guards.Interfaces;

/// <summary>
/// Prompt builder based on predefined templates.
/// </summary>
public interface IPromptBuilder
{
    /// <summary>
    /// System prompt configured for this builder instance.
    /// </summary>
    string SystemPrompt { get; }

    /// <summary>
    /// Registers a template identified by name.
    /// </summary>
    /// <param name="name">Unique name for the template.</param>
    /// <param name="template">Text of the template with slots.</param>
    /// <param name="allowedSlots">Allowed slot names.</param>
    void RegisterTemplate(string name, string template, params string[] allowedSlots);

    /// <summary>
    /// Builds the final text from a template by replacing slot values.
    /// </summary>
    /// <param name="templateName">Registered template name.</param>
    /// <param name="slotValues">Dictionary slotName → value.</param>
    /// <returns>Resulting prompt text.</returns>
    string BuildFromTemplate(string templateName, Dictionary<string, string> slotValues);

    /// <summary>
    /// Applies the builder to an existing request.
    /// </summary>
    /// <param name="request">Original request.</param>
    /// <param name="templateName">Template name (optional).</param>
    /// <param name="slotValues">Slot values (optional).</param>
    GenericRequest ApplyToRequest(GenericRequest request, string? templateName = null, Dictionary<string, string>? slotValues = null);

    /// <summary>
    /// Validates a slot value.
    /// </summary>
    bool ValidateSlotValue(string text);
}
