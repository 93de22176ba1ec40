/*
 * Enumerates three ways of handling a query: answer directly, search a collection, or call a tool.
 */
namespace ValdeMex.Rag.Agents;

public enum RouterAction
{
    DirectAnswer,
    SearchCollection,
    ExternalTool
}
