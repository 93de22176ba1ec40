/*
 * Defines a read-only, idempotent tool that lets an LLM agent run a hybrid search over the vector
 * knowledge base, plus an extension that registers it. The executor resolves IRagRetriever from
 * the call's service provider and gathers query, collection, client and identity from the model's
 * arguments and the call metadata. It refuses to search without a client id and an identity, and
 * otherwise asks the retriever for five results. Tenant values found in metadata override anything
 * the model supplies. Hits come back as a compact list of document id, content and score.
 */
using Microsoft.Extensions.DependencyInjection;
using ValdeMex.Rag.Interfaces;
using ValdeMex.Rag.Models;
using ValdeMex.Tools.Helpers;
using ValdeMex.Tools.Interfaces;
using ValdeMex.Tools.Models;

namespace ValdeMex.Rag.Tools
{
    /// <summary>
    /// Tool de RAG que permite a los agentes buscar en la base de datos vectorial.
    /// </summary>
    public static class RagTools
    {
        /// <summary>
        /// Agrega el tool de RAG al registry.
        /// </summary>
        public static IToolRegistry AddRagTools(this IToolRegistry registry)
        {
            // SearchKnowledgeBase is an expression-bodied property, so each read builds a fresh
            // descriptor. The registry receives the single instance created by this read.
            registry.Register(RagTools.SearchKnowledgeBase);
            return registry;
        }

        /// <summary>
        /// Tool que busca en la base de conocimiento vectorial usando hybrid search.
        /// </summary>
        public static LLMToolDescriptor SearchKnowledgeBase => new()
        {
            Name = "search_knowledge_base",
            Description = "Busca información semántica en las bases de datos de la empresa. Úsalo SIEMPRE que necesites responder preguntas sobre normativas, facturas, clientes, o cualquier dato interno en lugar de inventar la respuesta.",
            ParametersSchema = ToolHelpers.CreateSimpleSchema(new Dictionary<string, (string Type, string Description, bool Required)>
            {
                { "query", ("string", "La consulta específica a buscar", true) },
                { "collection_id", ("string", "ID de la colección. Si no lo sabes, se obtiene del contexto global", false) },
                { "client_id", ("number", "ID del cliente. Solo se usa si el contexto no lo provee", false) },
                { "identidad", ("string", "ID de la identidad. Solo se usa si el contexto no la provee", false) }
            }),
            Executor = async context =>
            {
                // Obtener los servicios
                var retriever = context.Services.GetService<IRagRetriever>();
                // A missing retriever is reported as an error result for the model instead of an
                // exception.
                if (retriever == null)
                {
                    return ToolHelpers.CreateError(context.ToolName, context.ToolName,
                        "IRagRetriever no está registrado en los servicios.");
                }

                // Obtener argumentos
                var queryText = ToolHelpers.GetArgument<string>(context, "query");
                
                // The collection comes from the model's argument first, then metadata, then the
                // empty Guid string. A value that cannot be parsed also ends up as Guid.Empty
                // further down.
                var collectionIdStr = ToolHelpers.TryGetArgument<string>(context, "collection_id", null) ?? context.Metadata.GetValueOrDefault("collection_id", Guid.Empty.ToString());
                // La identidad multi-tenant del contexto prevalece sobre los argumentos del modelo
                int? clientIdInt;
                // A client_id key in metadata wins even when it does not parse. For example,
                // metadata "12a" gives null, and the request is rejected below without falling
                // back to the model's argument.
                if (context.Metadata.TryGetValue("client_id", out var metaClientId))
                {
                    clientIdInt = int.TryParse(metaClientId, out int parsedClientId) ? parsedClientId : null;
                }
                else
                {
                    // This is read only when metadata has no client_id key, and it stays null if
                    // the model omitted the argument.
                    clientIdInt = ToolHelpers.TryGetArgument<int?>(context, "client_id", null);
                }
                
                // Without a client id the tool returns an error instead of running a search with
                // no tenant scope.
                if (clientIdInt == null)
                {
                    return ToolHelpers.CreateError(
                        context.ToolName,
                        context.ToolName,
                        "No se ha proporcionado 'client_id'. La búsqueda RAG requiere una identidad multi-tenant explícita.");
                }

                // Identity follows the same precedence as client_id. Any metadata entry is used as
                // is, so a blank metadata value leads to the error below even if the model
                // supplied one.
                var identidad = context.Metadata.TryGetValue("identidad", out var metaIdentidad)
                                ? metaIdentidad
                                : ToolHelpers.TryGetArgument<string>(context, "identidad", null)!;

                if (string.IsNullOrWhiteSpace(identidad))
                {
                    return ToolHelpers.CreateError(
                        context.ToolName,
                        context.ToolName,
                        "No se ha proporcionado 'identidad'. La búsqueda RAG requiere una identidad multi-tenant explícita.");
                }

                // Guid.TryParse failures map to Guid.Empty, so a malformed collection id never
                // throws here.
                var collectionId = Guid.TryParse(collectionIdStr, out var cid) ? cid : Guid.Empty;

                // Crear request de búsqueda
                var request = new RagRetrievalRequest
                {
                    ClientId = clientIdInt.Value,
                    Identidad = identidad,
                    CollectionId = collectionId,
                    Query = queryText,
                    TopK = 5,
                    UseHybridSearch = true,
                    UseQueryExpansion = false
                };

                // Ejecutar búsqueda
                var response = await retriever.RetrieveAsync(request, context.CancellationToken);

                // Formatear resultados para el LLM
                var results = response.Results.Select(r => new
                {
                    documentId = r.DocumentId,
                    content = r.Content,
                    score = r.Score
                }).ToList();

                // Top-K, hybrid search and disabled query expansion are fixed in the request, so
                // the model cannot change them. The payload echoes the query and the hit count,
                // and keeps only document id, content and score from each result.
                return ToolHelpers.CreateSuccess(context.ToolName, context.ToolName, new
                {
                    query = queryText,
                    results_count = results.Count,
                    results = results
                });
            },
            SideEffects = ToolSideEffects.ReadOnly,
            Idempotent = true,
            Timeout = TimeSpan.FromSeconds(30),
            Version = "1.0.0"
        };
    }
}
