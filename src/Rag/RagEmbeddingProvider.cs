/*
 * Names the providers that can supply embeddings for retrieval.
 */
namespace ValdeMex.Rag;

public enum RagEmbeddingProvider
{
    OpenAI,
    Google,
    AzureFoundry,
    Spark
}
