using ValdeMex.Contexto.Modelos;

namespace ValdeMex.Contexto.Helpers;

/// <summary>
/// Helpers para conversión entre LLMGK (Message, GenericRequest, GenericResponse)
/// y sistema de Contexto (MensajeContexto, SobreContexto, TurnoContexto).
/// </summary>
public static class ConversionExtensions
{
    #region GenericRequest -> Contexto

    /// <summary>
    /// Convierte un GenericRequest a lista de MensajeContexto.
    /// </summary>
    public static List<MensajeContexto> ToMensajesContexto(this GenericRequest request)
    {
        var mensajes = new List<MensajeContexto>();

        // Si hay SystemPrompt, agregarlo como mensaje de sistema
        if (!string.IsNullOrWhiteSpace(request.SystemPrompt))
        {
            // System text is estimated alone; the per-message overhead added by
            // TokenizadorHelper.EstimarTokensMensaje is not included in stored estimates.
            var tokensEstimados = TokenizadorHelper.EstimarTokens(
                request.SystemPrompt,
                request.Provider,
                request.Model
            );

            // Each conversion assigns fresh Guids, so converting the same request twice yields
            // messages with different ids.
            mensajes.Add(new MensajeContexto(
                Guid.NewGuid(),
                "system",
                new[] { new TextoParte(request.SystemPrompt) },
                tokensEstimados
            ));
        }

        // Si hay un prompt principal (compatibilidad con API antigua)
        if (!string.IsNullOrWhiteSpace(request.Prompt))
        {
            // The output order is system prompt, then the legacy Prompt with its images, then
            // Messages. Both Prompt and Messages can be present, and both are kept.
            var partes = new List<MensajeParte>
            {
                new TextoParte(request.Prompt)
            };

            // Agregar imágenes si las hay
            foreach (var url in request.ImageUrls)
            {
                // Blank URLs get no part here, and so no image tokens below.
                if (!string.IsNullOrWhiteSpace(url))
                {
                    partes.Add(new ImagenParte(url, null, null));
                }
            }

            // Si hay datos de imagen (byte[]), convertirlos a base64
            foreach (var imageData in request.ImagesData)
            {
                // Raw bytes are always labelled image/jpeg, whatever format they actually hold.
                if (imageData != null && imageData.Length > 0)
                {
                    // Convertir a base64 con mime type JPEG
                    var base64 = Convert.ToBase64String(imageData);
                    var dataUrl = $"data:image/jpeg;base64,{base64}";
                    partes.Add(new ImagenParte(dataUrl, "image/jpeg", null));
                }
            }

            // Image tokens are a flat per-image amount added to the text estimate. For example, 2
            // images with OpenAI add 2 × 765 = 1530.
            var tokensEstimados = TokenizadorHelper.EstimarTokens(
                request.Prompt,
                request.Provider,
                request.Model
            );

            // Agregar tokens de imágenes
            var totalImagenes = partes.OfType<ImagenParte>().Count();
            if (totalImagenes > 0)
            {
                tokensEstimados += TokenizadorHelper.EstimarTokensImagen(request.Provider)
                    * totalImagenes;
            }

            mensajes.Add(new MensajeContexto(
                Guid.NewGuid(),
                "user",
                partes,
                tokensEstimados
            ));
        }

        // Si hay lista de mensajes (API nueva)
        if (request.Messages != null && request.Messages.Count > 0)
        {
            // Each message keeps only its text. Role is copied as given, so a "system" entry here
            // becomes a second system message after the one from SystemPrompt.
            foreach (var msg in request.Messages)
            {
                var tokensEstimados = TokenizadorHelper.EstimarTokens(
                    msg.Content,
                    request.Provider,
                    request.Model
                );

                mensajes.Add(new MensajeContexto(
                    Guid.NewGuid(),
                    msg.Role,
                    new[] { new TextoParte(msg.Content) },
                    tokensEstimados
                ));
            }
        }

        return mensajes;
    }

    #endregion

    #region GenericResponse -> Contexto

    /// <summary>
    /// Convierte un GenericResponse a un MensajeContexto (rol: assistant).
    /// </summary>
    public static MensajeContexto ToMensajeContexto(this GenericResponse response)
    {
        // If the content is blank and there is no image, the message has no parts.
        var partes = new List<MensajeParte>();

        // Texto principal
        if (!string.IsNullOrWhiteSpace(response.Content))
        {
            partes.Add(new TextoParte(response.Content));
        }

        // Imagen generada (URL)
        if (!string.IsNullOrWhiteSpace(response.ImageUrl))
        {
            partes.Add(new ImagenParte(response.ImageUrl, null, null));
        }

        // Imagen generada (bytes) -> convertir a data URL
        if (response.ImageData != null)
        {
            // Generated image bytes are always labelled image/png, unlike request bytes, which are
            // labelled JPEG.
            var base64 = Convert.ToBase64String(response.ImageData);
            var dataUrl = $"data:image/png;base64,{base64}";
            partes.Add(new ImagenParte(dataUrl, "image/png", null));
        }

        // The provider-reported completion count is used when present. Otherwise the text content
        // is estimated, and image parts add nothing.
        var tokensEstimados = response.CompletionTokens ?? TokenizadorHelper.EstimarTokens(
            response.Content ?? "",
            response.Provider,
            response.Model ?? ""
        );

        return new MensajeContexto(
            Guid.NewGuid(),
            "assistant",
            partes,
            tokensEstimados
        );
    }

    #endregion

    #region Contexto -> Generic (LLMGK)

    /// <summary>
    /// Convierte mensajes de Contexto a Messages para usar con LLMGKService.
    /// </summary>
    public static List<Message> ToGenericMessages(this IEnumerable<MensajeContexto> mensajes)
    {
        // The system prompt travels separately in GenericRequest.SystemPrompt, so it is dropped
        // here. Only Role and Content are set.
        return mensajes
            .Where(m => m.Rol != "system") // system prompt se maneja aparte
            .Select(m => new Message
            {
                Role = m.Rol,
                Content = m.ObtenerTextoCompleto()
            })
            .ToList();
    }

    /// <summary>
    /// Extrae el system prompt de una lista de mensajes de contexto.
    /// </summary>
    public static string? ExtraerSystemPrompt(this IEnumerable<MensajeContexto> mensajes)
    {
        // Only the first system message is used. The result is null when there is none.
        return mensajes
            .FirstOrDefault(m => m.Rol == "system")
            ?.ObtenerTextoCompleto();
    }

    #endregion

    #region GenericRequest con Contexto

    /// <summary>
    /// Crea un GenericRequest desde un SobreContexto y un texto de usuario.
    /// </summary>
    public static GenericRequest CrearRequestConContexto(
        this SobreContexto contexto,
        string textoUsuario,
        LLMProvider proveedor,
        string modelo,
        List<string>? imageUrls = null,
        double? temperature = null,
        int? maxTokens = null,
        bool useStructuredOutput = false,
        string? jsonSchema = null)
    {
        // Stored history comes first and the new user text goes last. CrearTurnoContexto relies on
        // that, because it records Messages.Last() as the turn's input.
        var request = new GenericRequest
        {
            Provider = proveedor,
            Model = modelo,
            RequestType = RequestType.ChatCompletion, // Por defecto, se puede ajustar
            Temperature = temperature,
            MaxTokens = maxTokens,
            UseStructuredOutput = useStructuredOutput,
            JsonSchema = jsonSchema
        };

        // Extraer system prompt
        request.SystemPrompt = contexto.Mensajes.ExtraerSystemPrompt();

        // El resumen de la memoria condensada acompaña al system prompt.
        if (!string.IsNullOrWhiteSpace(contexto.ResumenPasado))
        {
            var resumen = "### RESUMEN DE LA CONVERSACIÓN ANTERIOR:\n" + contexto.ResumenPasado;
            request.SystemPrompt = string.IsNullOrEmpty(request.SystemPrompt) ? resumen : $"{request.SystemPrompt}\n\n{resumen}";
        }

        // Construir mensajes del contexto
        var messages = contexto.Mensajes
            .Where(m => m.Rol != "system")
            .ToGenericMessages();

        // Agregar el mensaje del usuario (nuevo turno)
        var mensajeUsuario = new Message
        {
            Role = "user",
            Content = textoUsuario
        };
        messages.Add(mensajeUsuario);

        request.Messages = messages;

        // Imágenes si las hay
        if (imageUrls != null && imageUrls.Count > 0)
        {
            // The images go on the request's ImageUrls, not on the new user Message.
            request.ImageUrls.AddRange(imageUrls);
        }

        return request;
    }

    #endregion

    #region GenericResponse -> TurnoContexto

    /// <summary>
    /// Crea un TurnoContexto a partir de un GenericRequest y GenericResponse.
    /// </summary>
    public static TurnoContexto CrearTurnoContexto(
        this GenericRequest request,
        GenericResponse response,
        Guid conversacionId,
        long latenciaMs)
    {
        // The turn records only the newest input message plus the reply, not the whole history. A
        // request that uses only Prompt records just the reply.
        var mensajesInteraccion = new List<MensajeContexto>();

        // Mensaje de entrada (último del request)
        if (request.Messages != null && request.Messages.Count > 0)
        {
            var ultimoMensaje = request.Messages.Last();
            var tokensUltimoMensaje = TokenizadorHelper.EstimarTokens(
                ultimoMensaje.Content,
                request.Provider,
                request.Model
            );

            mensajesInteraccion.Add(new MensajeContexto(
                Guid.NewGuid(),
                ultimoMensaje.Role,
                new[] { new TextoParte(ultimoMensaje.Content) },
                tokensUltimoMensaje
            ));
        }

        // Mensaje de respuesta
        mensajesInteraccion.Add(response.ToMensajeContexto());

        // Calcular tokens reales si están disponibles
        var (tokensEntradaReales, tokensSalidaReales) = TokenizadorHelper.ObtenerTokensReales(response);

        // A reported prompt count of 0 is treated as missing and replaced by an estimate of the
        // whole request. Output tokens are never estimated; missing means 0.
        var tokensEntrada = tokensEntradaReales != 0
            ? tokensEntradaReales
            : TokenizadorHelper.EstimarTokensRequest(request);

        // Determinar resultado
        var resultado = response.Success ? "ok" : "error";

        // Calcular coste aproximado (simplificado)
        var costeCentimos = CalcularCosteCentimos(
            request.Provider,
            request.Model,
            tokensEntrada,
            tokensSalidaReales
        );

        // Proveedor is stored as the lowercase enum name, for example "openai".
        return new TurnoContexto(
            conversacionId: conversacionId,
            proveedor: request.Provider.ToString().ToLowerInvariant(),
            modelo: request.Model,
            estado: resultado,
            tokensEntrada: tokensEntrada,
            tokensSalida: tokensSalidaReales,
            costeCentimos: costeCentimos,
            latenciaMs: (int)latenciaMs,
            mensajes: mensajesInteraccion
        );
    }

    #endregion

    #region Helpers

    /// <summary>
    /// Calcula el coste aproximado en centimos de euro para un uso de LLM.
    /// Tarifas aproximadas (actualizar con precios reales).
    /// </summary>
    private static int CalcularCosteCentimos(
        LLMProvider proveedor,
        string modelo,
        int tokensEntrada,
        int tokensSalida)
    {
        // Tarifas aproximadas por millon de tokens (USD)
        var (precioEntrada, precioSalida) = proveedor switch
        {
            LLMProvider.OpenAI => ObtenerTarifaOpenAI(modelo),
            LLMProvider.Anthropic => ObtenerTarifaAnthropic(modelo),
            LLMProvider.GoogleGemini => ObtenerTarifaGemini(modelo),
            _ => (0.0, 0.0)
        };

        // Example: 1,000 input and 500 output tokens at (2.50, 10.00) cost 0.0025 + 0.005 = 0.0075
        // USD. That becomes 0.69 cents, and the ceiling gives 1.
        var costeUSD = (tokensEntrada / 1_000_000.0 * precioEntrada) +
                       (tokensSalida / 1_000_000.0 * precioSalida);

        // Convertir a centimos de euro (1 USD ~ 0.92 EUR, 1 EUR = 100 centimos)
        return (int)Math.Ceiling(costeUSD * 0.92 * 100);
    }

    /// <summary>
    /// Tarifas aproximadas OpenAI (USD por millon de tokens).
    /// </summary>
    private static (double entrada, double salida) ObtenerTarifaOpenAI(string modelo)
    {
        var modeloLower = modelo.ToLowerInvariant();

        // The arms are matched in order. "gpt-4-turbo" must come before "gpt-4", because it also
        // contains "gpt-4". Names such as "gpt-4o" take the gpt-4 rate.
        return modeloLower switch
        {
            _ when modeloLower.Contains("gpt-5") => (2.50, 10.00),
            _ when modeloLower.Contains("gpt-4-turbo") => (10.00, 30.00),
            _ when modeloLower.Contains("gpt-4") => (30.00, 60.00),
            _ when modeloLower.Contains("gpt-3.5-turbo") => (0.50, 1.50),
            _ when modeloLower.Contains("o1") || modeloLower.Contains("o3") => (15.00, 60.00),
            _ => (1.00, 2.00) // Promedio genérico
        };
    }

    /// <summary>
    /// Tarifas aproximadas Anthropic (USD por millon de tokens).
    /// </summary>
    private static (double entrada, double salida) ObtenerTarifaAnthropic(string modelo)
    {
        var modeloLower = modelo.ToLowerInvariant();

        // Any unrecognised Claude name gets the sonnet rates.
        return modeloLower switch
        {
            _ when modeloLower.Contains("claude-3-opus") => (15.00, 75.00),
            _ when modeloLower.Contains("claude-3-sonnet") => (3.00, 15.00),
            _ when modeloLower.Contains("claude-3-haiku") => (0.25, 1.25),
            _ => (3.00, 15.00) // Promedio genérico
        };
    }

    /// <summary>
    /// Tarifas aproximadas Google Gemini (USD por millon de tokens).
    /// </summary>
    private static (double entrada, double salida) ObtenerTarifaGemini(string modelo)
    {
        var modeloLower = modelo.ToLowerInvariant();

        return modeloLower switch
        {
            _ when modeloLower.Contains("gemini-1.5-pro") => (3.50, 10.50),
            _ when modeloLower.Contains("gemini-1.5-flash") => (0.35, 1.05),
            _ => (1.00, 3.00) // Promedio genérico
        };
    }

    /// <summary>
    /// Estima tokens para una imagen según el proveedor (promedio).
    /// </summary>
    private static int EstimarTokensImagen(LLMProvider proveedor)
    {
        // These figures are the same as TokenizadorHelper.EstimarTokensImagen, which is the
        // version the conversions call.
        return proveedor switch
        {
            LLMProvider.OpenAI => 765, // Ejemplo para imagen 512x512
            LLMProvider.Anthropic => 1600, // Imagen típica
            LLMProvider.GoogleGemini => 258, // Ejemplo
            _ => 500
        };
    }

    #endregion
}
