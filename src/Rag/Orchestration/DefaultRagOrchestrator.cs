using System.Text;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using ValdeMex.LLM.Interfaces;
using ValdeMex.Rag.Interfaces;
using ValdeMex.Rag.Models;

namespace ValdeMex.Rag.Orchestration;

/// <summary>
/// Orquestador por defecto: recupera fragmentos con IRagRetriever y pide al LLM una respuesta
/// basada solo en ellos. Devuelve la respuesta junto con los fragmentos usados como fuentes.
/// </summary>
public class DefaultRagOrchestrator : IRagOrchestrator
{
    private const string DefaultModel = "gpt-5-mini";

    private const string SystemPrompt =
        "Eres un asistente que responde preguntas usando únicamente los fragmentos de contexto proporcionados. " +
        "Si el contexto no contiene la respuesta, dilo claramente sin inventar datos. " +
        "Cita los fragmentos que uses por su número, por ejemplo [1].";

    private readonly IRagRetriever _retriever;
    private readonly ILLMService _llmService;
    private readonly ILogger<DefaultRagOrchestrator> _logger;

    public DefaultRagOrchestrator(
        IRagRetriever retriever,
        ILLMService llmService,
        ILogger<DefaultRagOrchestrator>? logger = null)
    {
        _retriever = retriever ?? throw new ArgumentNullException(nameof(retriever));
        _llmService = llmService ?? throw new ArgumentNullException(nameof(llmService));
        _logger = logger ?? NullLogger<DefaultRagOrchestrator>.Instance;
    }

    /// <inheritdoc />
    public async Task<RagAnswer> AnswerAsync(RagQuestion question, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(question);

        var retrieval = await _retriever.RetrieveAsync(new RagRetrievalRequest
        {
            ClientId = question.ClientId,
            Identidad = question.Identidad,
            CollectionId = question.CollectionId,
            Query = question.Question,
            TopK = question.TopK,
            Filters = question.Filters
        }, ct).ConfigureAwait(false);

        var context = new StringBuilder();
        for (var i = 0; i < retrieval.Results.Count; i++)
        {
            var r = retrieval.Results[i];
            context.AppendLine($"[{i + 1}] (documento: {r.DocumentId}{(string.IsNullOrWhiteSpace(r.LocalTitle) ? "" : ", sección: " + r.LocalTitle)})");
            context.AppendLine(r.Content);
            context.AppendLine();
        }

        var response = await _llmService.ChatCompletionAsync(new GenericRequest
        {
            Provider = question.Provider,
            Model = question.Model ?? DefaultModel,
            SystemPrompt = SystemPrompt,
            Prompt = $"Contexto:\n{(retrieval.Results.Count == 0 ? "(sin fragmentos relevantes)\n" : context.ToString())}\nPregunta: {question.Question}"
        }, ct).ConfigureAwait(false);

        if (!response.Success)
        {
            _logger.LogWarning("La generación de la respuesta RAG falló: {Error}", response.ErrorMessage);
        }

        return new RagAnswer
        {
            Success = response.Success,
            Answer = response.Content ?? string.Empty,
            Sources = retrieval.Results,
            ErrorMessage = response.ErrorMessage
        };
    }
}
