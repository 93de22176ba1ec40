// Example: a host joining ValdeMex's parts. Needs the LLM stand-in (or real providers) and a
// PostgreSQL database with both schemas loaded; see the README's "Example" section.
using Microsoft.Extensions.DependencyInjection;
using MicroOrmGesg;
using MicroOrmGesg.Interfaces;
using ValdeMex;
using ValdeMex.Contexto;
using ValdeMex.Contexto.Interfaces;
using ValdeMex.Guards.Interfaces;
using ValdeMex.LLM;
using ValdeMex.LLM.Interfaces;
using ValdeMex.Rag;
using ValdeMex.Rag.Interfaces;
using ValdeMex.Rag.Models;
using ValdeMex.Tools;

var llmUrl = Environment.GetEnvironmentVariable("VALDEMEX_LLM_URL") ?? "http://127.0.0.1:5055";
var connectionString = Environment.GetEnvironmentVariable("VALDEMEX_PG")
    ?? "Host=127.0.0.1;Port=5432;Username=postgres;Password=postgres;Database=valdemex_example";
const string model = "gpt-5-mini";

var services = new ServiceCollection().AddLogging();
services.Configure<LLMConfiguration>(c =>
{
    c.OpenAIApiKey = Environment.GetEnvironmentVariable("OPENAI_API_KEY") ?? "local";
    c.OpenAIEndpoint = llmUrl + "/v1";
});
services.AddSingleton<ILLMService, NeuralNetGess>();
services.AddScoped<IGuardedLLMService, GuardedLLMService>();
services.AddValdeMexTools();
services.AddValdeMexRag();
services.AddScoped<IDbSession>(_ => new DbSession(connectionString));
services.AddValdeMexContexto();

await using var provider = services.BuildServiceProvider();
await using var scope = provider.CreateAsyncScope();
var sp = scope.ServiceProvider;

// 1. A chat.
var chat = await sp.GetRequiredService<ILLMService>().ChatCompletionAsync(new GenericRequest
{
    Provider = LLMProvider.OpenAI, Model = model, Prompt = "Hola, ¿qué es ValdeMex?"
});
Console.WriteLine($"Chat: {(chat.Success ? chat.Content : chat.ErrorMessage)}");

// 2. A short markdown document ingested, and a question answered from it.
var collectionId = await sp.GetRequiredService<IRagStore>().CreateCollectionAsync(
    new RagCollectionDefinition { Name = "ejemplo", Dimensions = 1536 });
const string markdown = """
    # Horario de la biblioteca

    ## Entre semana
    La biblioteca abre de lunes a viernes de 9:00 a 21:00.

    ## Fines de semana
    Los sábados abre de 10:00 a 14:00 y los domingos permanece cerrada.
    """;
var ingested = await sp.GetRequiredService<IRagIngestionService>().IndexDocumentAsync(
    1, "1", collectionId, "horario-biblioteca", markdown, "Normativa");
Console.WriteLine($"Ingesta: {ingested.ChunksCreated} fragmentos ({(ingested.Success ? "ok" : ingested.ErrorMessage)})");

var answer = await sp.GetRequiredService<IRagOrchestrator>().AnswerAsync(new RagQuestion
{
    ClientId = 1, Identidad = "1", CollectionId = collectionId,
    Question = "¿Abre la biblioteca los sábados?", Model = model
});
Console.WriteLine($"Respuesta RAG: {(answer.Success ? answer.Answer : answer.ErrorMessage)}");
if (answer.Sources.Count > 0) Console.WriteLine($"  Fuente: {answer.Sources[0].Content}");

// 3. A message in a new conversation.
var (conversacionId, _) = await sp.GetRequiredService<IConversacionesService>()
    .CrearConversacionAsync(1, titulo: "Ejemplo", mensajeSistema: "Eres un asistente breve.");
var reply = await sp.GetRequiredService<IConversacionManager>()
    .EnviarMensajeAsync(conversacionId, "¿Me recuerdas el horario?", LLMProvider.OpenAI, model);
Console.WriteLine($"Conversación {conversacionId}: {reply.Response?.Content}");
