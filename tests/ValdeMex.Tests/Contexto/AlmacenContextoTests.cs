/*
 * Checks that loading from the context store keeps the system message plus the newest messages
 * that fit the conversation's token window. It also checks that the loaded messages keep their
 * parts and that the last turn id and the input-token total are reported. Finally, it checks that
 * a saved turn keeps the past summary or replaces it, depending on whether it carries one. The
 * single test builds its own service provider and scope through ContextoServicios and creates a
 * fresh conversation. From then on it works only through IAlmacenContexto.
 */
using Microsoft.Extensions.DependencyInjection;
using ValdeMex.Contexto.Interfaces;
using ValdeMex.Contexto.Modelos;
using Xunit;

namespace ValdeMex.Tests.Contexto;

public class AlmacenContextoTests
{
    /// <summary>
    /// Each message gets a fresh Guid, so the assertions can tell messages apart by Id. The token
    /// count is passed in rather than derived from the parts, which keeps the window arithmetic
    /// below in round numbers.
    /// </summary>
    private static MensajeContexto Mensaje(string rol, int tokens, params MensajeParte[] partes) =>
        new(Guid.NewGuid(), rol, partes, tokens);

    [Fact]
    public async Task La_ventana_guarda_los_mensajes_mas_recientes_que_caben_con_sus_partes_y_el_resumen()
    {
        await using var sp = ContextoServicios.Build();
        await using var scope = sp.CreateAsyncScope();
        var almacen = scope.ServiceProvider.GetRequiredService<IAlmacenContexto>();
        var (id, _) = await scope.ServiceProvider.GetRequiredService<IConversacionesService>()
            .CrearConversacionAsync(1, ventanaTokens: 100, mensajeSistema: new string('s', 40)); // 10 tokens
        // Wraps messages in a turn of this conversation; none of the other fixed values are
        // checked by the assertions.
        TurnoContexto Turno(params MensajeContexto[] mensajes) => new(id, "openai", "m", "ok", 1, 1, 0, 1, mensajes);

        var usuario = Mensaje("user", 30, new TextoParte("mira"), new ImagenParte("https://127.0.0.1/a.png", "image/png", "low"));
        var llamada = Mensaje("assistant", 30, new ToolCallParte("c1", "buscar", "{\"q\":\"x\"}"));
        var resultado = Mensaje("tool", 30, new ToolResultParte("c1", "hallado", true));
        var respuesta = Mensaje("assistant", 30, new TextoParte("listo"));
        await almacen.GuardarTurnoAsync(Turno(usuario, llamada));
        // The two turns hold four messages of 30 tokens each. The id returned by the second save
        // is the one expected as UltimoTurnoId.
        var ultimo = await almacen.GuardarTurnoAsync(Turno(resultado, respuesta));

        // 10 + 4 × 30 tokens don't fit in 100: the system message always stays, and with it the
        // three newest, oldest first.
        var contexto = await almacen.CargarAsync(id);
        Assert.Equal(ultimo, contexto.UltimoTurnoId);
        // 10 system tokens + 3 × 30 = 100, exactly the window, so the user message of the first
        // turn is the one dropped; with all four messages the total would be 130.
        Assert.Equal(100, contexto.TokensEntradaTotal);
        Assert.Equal(("system", 10), (contexto.Mensajes.First().Rol, contexto.Mensajes.First().TokensEstimados));
        var esperados = new[] { llamada, resultado, respuesta };
        Assert.Equal(esperados.Select(m => (m.Id, m.Rol, m.TokensEstimados)), contexto.Mensajes.Skip(1).Select(m => (m.Id, m.Rol, m.TokensEstimados)));
        // The image part rides on the dropped user message, so only the tool call, tool result and
        // text parts are compared here, in order.
        Assert.Equal(esperados.SelectMany(m => m.Partes), contexto.Mensajes.Skip(1).SelectMany(m => m.Partes));

        // A turn saved without a summary keeps the stored one; one saved with a summary replaces it.
        await almacen.ActualizarResumenPasadoAsync(id, "resumen 1");
        // A 1-token turn saved without a summary; only ResumenPasado is read afterwards.
        await almacen.GuardarTurnoAsync(Turno(Mensaje("user", 1, new TextoParte("a"))));
        Assert.Equal("resumen 1", (await almacen.CargarAsync(id)).ResumenPasado);
        await almacen.GuardarTurnoAsync(Turno(Mensaje("user", 1, new TextoParte("b"))), "resumen 2");
        Assert.Equal("resumen 2", (await almacen.CargarAsync(id)).ResumenPasado);
    }
}
