using System.Text.Json.Nodes;
using Dapper;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using ValdeMex.Contexto.Interfaces;
using Xunit;

namespace ValdeMex.Tests.Contexto;

public class ConversacionManagerTests
{
    private const string Modelo = "gpt-4o-mini";

    /// <summary>
    /// Creates a conversation with the given system message and returns only its id.
    /// </summary>
    private static async Task<Guid> CrearAsync(IServiceProvider sp, string sistema, int? ventanaTokens = null) =>
        (await sp.GetRequiredService<IConversacionesService>()
            .CrearConversacionAsync(1, mensajeSistema: sistema, ventanaTokens: ventanaTokens)).conversacionId;

    /// <summary>(estado, roles of its messages in order) of each turn, oldest first.</summary>
    private static async Task<List<(string Estado, string Roles)>> TurnosAsync(Guid conversacionId)
    {
        // A separate connection, outside the scope's DbSession, so under PostgreSQL it sees only
        // committed rows.
        await using var conn = new NpgsqlConnection(TestHost.PgConnectionString);
        // The inner join leaves out any turn without messages. Turns are ordered by their first
        // message's orden and roles are joined in orden, so a system turn followed by one exchange
        // gives [("ok","system"), ("ok","user,assistant")].
        var filas = await conn.QueryAsync<(string, string)>(@"
select t.estado, string_agg(m.rol, ',' order by m.orden)
from turno t join mensaje m on m.turno_id = t.id
where t.conversacion_id = @conversacionId
group by t.id, t.iniciado_en order by min(m.orden)", new { conversacionId });
        return filas.ToList();
    }

    [Fact]
    public async Task EnviarMensaje_dos_veces_guarda_cada_turno_y_la_segunda_lleva_el_primer_intercambio()
    {
        await using var sp = ContextoServicios.Build();
        await using var scope = sp.CreateAsyncScope();
        var manager = scope.ServiceProvider.GetRequiredService<IConversacionManager>();
        var id = await CrearAsync(scope.ServiceProvider, "Eres un asistente breve.");
        var primero = $"Me llamo Ana {Guid.NewGuid():N}";
        var segundo = $"¿Cómo me llamo? {Guid.NewGuid():N}";

        var r1 = await manager.EnviarMensajeAsync(id, primero, LLMProvider.OpenAI, Modelo);
        var r2 = await manager.EnviarMensajeAsync(id, segundo, LLMProvider.OpenAI, Modelo);

        Assert.Equal("Respuesta a: " + primero, r1.Response.Content);
        Assert.Equal("Respuesta a: " + segundo, r2.Response.Content);
        // The system message is stored as its own turn when the conversation is created; each send
        // then adds one user,assistant turn.
        Assert.Equal(new[] { ("ok", "system"), ("ok", "user,assistant"), ("ok", "user,assistant") }, await TurnosAsync(id));

        JsonArray enviados;
        lock (TestHost.StandIn.Received)
            enviados = TestHost.StandIn.Received.Select(r => r.Body?["messages"] as JsonArray)
                .Last(ms => ms?.Any(m => m?["content"]?.ToString() == segundo) == true)!;
        Assert.Equal(
            new[] { "system:Eres un asistente breve.", "user:" + primero, "assistant:Respuesta a: " + primero, "user:" + segundo },
            enviados.Select(m => $"{m!["role"]}:{m["content"]}"));
    }

    [Fact]
    public async Task EnviarRequest_guarda_el_ultimo_mensaje_y_la_respuesta()
    {
        await using var sp = ContextoServicios.Build();
        await using var scope = sp.CreateAsyncScope();
        var manager = scope.ServiceProvider.GetRequiredService<IConversacionManager>();
        var id = await CrearAsync(scope.ServiceProvider, "Sistema.");
        var request = new GenericRequest
        {
            Provider = LLMProvider.OpenAI,
            Model = Modelo,
            RequestType = RequestType.ChatCompletion,
            SystemPrompt = "Responde en una línea.",
            Messages = new List<Message> { new() { Role = "user", Content = "Hola desde un GenericRequest" } }
        };

        var respuesta = await manager.EnviarRequestAsync(id, request);

        Assert.True(respuesta.Response.Success);
        var contexto = await manager.ObtenerContextoAsync(id);
        // The request's own SystemPrompt is not stored in the context: the conversation's system
        // message stays, followed by the request's last message and the reply.
        Assert.Equal(
            new[] { "system:Sistema.", "user:Hola desde un GenericRequest", "assistant:Respuesta a: Hola desde un GenericRequest" },
            contexto.Mensajes.Select(m => $"{m.Rol}:{m.ObtenerTextoCompleto()}"));
    }

    [Fact]
    public async Task Llamada_fallida_se_guarda_como_turno_fallido_con_su_observacion_y_no_entra_en_la_ventana()
    {
        var config = TestHost.Config();
        // With the OpenAI key blanked, the send is expected to fail, as the Success assertion
        // below checks.
        config.OpenAIApiKey = "";
        await using var sp = ContextoServicios.Build(config);
        await using var scope = sp.CreateAsyncScope();
        var manager = scope.ServiceProvider.GetRequiredService<IConversacionManager>();
        var id = await CrearAsync(scope.ServiceProvider, "Sistema.");

        var respuesta = await manager.EnviarMensajeAsync(id, "Hola", LLMProvider.OpenAI, Modelo);

        Assert.False(respuesta.Response.Success);
        // Index 1 is the turn of the failed send, stored with estado "error" and no assistant
        // message.
        Assert.Equal(("error", "system,user"), (await TurnosAsync(id))[1]);
        await using var conn = new NpgsqlConnection(TestHost.PgConnectionString);
        var (tipo, texto, etiquetas) = await conn.QuerySingleAsync<(string, string, string[])>(
            "select tipo, texto, etiquetas from observacion where conversacion_id = @id", new { id });
        Assert.Equal("issue", tipo);
        // The observation text is the response's error message with a fixed prefix; etiquetas
        // comes back as a text array.
        Assert.Equal("Error en LLM: " + respuesta.Response.ErrorMessage, texto);
        Assert.Equal(new[] { "error", "llm" }, etiquetas);
        // The failed turn's user message stays out of the window, leaving only the system message.
        Assert.Equal("system", Assert.Single((await manager.ObtenerContextoAsync(id)).Mensajes).Rol);
    }

    [Fact]
    public async Task Ventana_sobre_el_umbral_se_condensa_y_el_resumen_queda_en_resumen_pasado()
    {
        await using var sp = ContextoServicios.Build();
        await using var scope = sp.CreateAsyncScope();
        var manager = scope.ServiceProvider.GetRequiredService<IConversacionManager>();
        // ~1700 tokens of system message: past 80% of the conversation's 2000-token window (the
        // default 6000 would not reach its threshold).
        var sistema = "Regla: responde siempre en español. " + string.Concat(Enumerable.Repeat("contexto ", 750));
        var id = await CrearAsync(scope.ServiceProvider, sistema, ventanaTokens: 2000);

        await manager.EnviarMensajeAsync(id, "Primera pregunta", LLMProvider.OpenAI, Modelo);
        Assert.Null((await manager.ObtenerContextoAsync(id)).ResumenPasado);
        await manager.EnviarMensajeAsync(id, "Segunda pregunta", LLMProvider.OpenAI, Modelo);

        string? resumen = null;
        // The summary is written in the background, so this polls up to 100 times, 100 ms apart
        // (about 10 s); the delay runs in the loop's iterator. If no summary ever appears, resumen
        // stays null and StartsWith fails.
        for (var i = 0; i < 100 && resumen == null; i++, await Task.Delay(100))
            resumen = (await manager.ObtenerContextoAsync(id)).ResumenPasado;
        // The stand-in answers the condenser's prompt, which lists the oldest half of the window.
        Assert.StartsWith("Respuesta a: ### NUEVA CONVERSACIÓN A RESUMIR:\n[SYSTEM]: Regla: responde siempre en español.", resumen);

        // The next turn sends the summary with the system prompt.
        var marca = "Tercera pregunta " + id;
        await manager.EnviarMensajeAsync(id, marca, LLMProvider.OpenAI, Modelo);
        lock (TestHost.StandIn.Received)
            Assert.Contains(TestHost.StandIn.Received, r => r.Body?.ToJsonString() is { } b
                && b.Contains(marca) && b.Contains("### RESUMEN DE LA CONVERSACI"));
        // That turn condenses again in the background: the session must outlive its summary write.
        for (var i = 0; i < 100 && (await manager.ObtenerContextoAsync(id)).ResumenPasado == resumen; i++) await Task.Delay(100);
    }
}
