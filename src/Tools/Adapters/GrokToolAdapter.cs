using ValdeMex.Tools.Interfaces;
using ValdeMex.Tools.Models;

namespace ValdeMex.Tools.Adapters;

/// <summary>
/// Adapter for Grok (xAI) tools. Grok uses a format compatible with OpenAI.
/// </summary>
public class GrokToolAdapter : OpenAIToolAdapter, IToolAdapter
{
    /// <summary>
    /// Only the provider reported through IToolAdapter differs; all tool translation is inherited
    /// from OpenAIToolAdapter.
    /// </summary>
    LLMProvider IToolAdapter.Provider => LLMProvider.Grok;
}
