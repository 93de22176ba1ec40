using ValdeMex.Contexto.Modelos;

namespace ValdeMex.Contexto.Helpers;

/// <summary>
/// Helper para estimar tokens de mensajes y guardar uso real cuando este disponible.
/// Soporta: OpenAI (cl100k_base/o200k_base via SharpToken), Anthropic (estimacion), Google (estimacion).
/// </summary>
public static class TokenizadorHelper
{
    /// <summary>
    /// This is a plain Dictionary shared across threads, so every read and write must happen under
    /// _lock.
    /// </summary>
    private static readonly Dictionary<string, SharpToken.GptEncoding> _encodingCache = new();
    private static readonly object _lock = new();

    #region Estimacion de tokens

    /// <summary>
    /// Estima el numero de tokens de un texto segun el proveedor y modelo.
    /// </summary>
    public static int EstimarTokens(string texto, LLMProvider proveedor, string modelo)
    {
        // Null or empty text is 0 tokens. That lets callers pass message contents that may be null
        // without checking.
        if (string.IsNullOrEmpty(texto))
            return 0;

        return proveedor switch
        {
            LLMProvider.OpenAI => EstimarTokensOpenAI(texto, modelo),
            LLMProvider.Anthropic => EstimarTokensAnthropic(texto),
            LLMProvider.GoogleGemini => EstimarTokensGemini(texto),
            _ => EstimacionFallback(texto)
        };
    }

    /// <summary>
    /// Estima tokens de un mensaje completo (incluyendo partes).
    /// </summary>
    public static int EstimarTokensMensaje(MensajeContexto mensaje, LLMProvider proveedor, string modelo)
    {
        var totalTokens = 0;

        foreach (var parte in mensaje.Partes)
        {
            // Each image part adds the provider's fixed image cost, whatever its size. A tool call
            // counts its name and arguments joined together.
            totalTokens += parte switch
            {
                TextoParte texto => EstimarTokens(texto.Texto, proveedor, modelo),
                ImagenParte => EstimarTokensImagen(proveedor), // Imagenes = tokens fijos aproximados
                ToolCallParte call => EstimarTokens(call.Name + call.Arguments, proveedor, modelo),
                ToolResultParte result => EstimarTokens(result.Result, proveedor, modelo),
                _ => 0
            };
        }

        // Overhead por mensaje (role tokens + separators)
        return totalTokens + 4;
    }

    /// <summary>
    /// Estima tokens de una lista de mensajes.
    /// </summary>
    public static int EstimarTokensLista(IEnumerable<MensajeContexto> mensajes, LLMProvider proveedor, string modelo)
    {
        // A stored positive TokensEstimados wins. Zero or negative values are recomputed from the
        // parts, with overhead.
        return mensajes.Sum(m => m.TokensEstimados > 0 ? m.TokensEstimados : EstimarTokensMensaje(m, proveedor, modelo));
    }

    #region Tokenizadores por proveedor

    /// <summary>
    /// OpenAI tokenizer usando SharpToken (cl100k_base para GPT-5/GPT-4/3.5, o200k_base para o1/o3).
    /// </summary>
    private static int EstimarTokensOpenAI(string texto, string modelo)
    {
        try
        {
            var encodingName = DeterminarEncodingOpenAI(modelo);

            // Encoding runs inside the lock too, so all OpenAI estimates are serialised.
            lock (_lock)
            {
                if (!_encodingCache.TryGetValue(encodingName, out var encoding))
                {
                    encoding = SharpToken.GptEncoding.GetEncoding(encodingName);
                    _encodingCache[encodingName] = encoding;
                }

                return encoding.Encode(texto).Count;
            }
        }
        catch
        {
            // Fallback si SharpToken falla
            return EstimacionFallback(texto);
        }
    }

    private static string DeterminarEncodingOpenAI(string modelo)
    {
        // Modelos GPT-5, GPT-4, GPT-3.5 usan cl100k_base
        // Modelos o1, o3 usan o200k_base
        var modeloLower = modelo.ToLowerInvariant();

        // GPT names are checked first, so any name containing "gpt-4" (including "gpt-4o") maps to
        // cl100k_base before the o1/o3 test.
        if (modeloLower.Contains("gpt-4") || modeloLower.Contains("gpt-5") || modeloLower.Contains("gpt-3.5-turbo") || modeloLower.Contains("gpt-35-turbo"))
            return "cl100k_base";

        if (modeloLower.Contains("o1") || modeloLower.Contains("o3"))
            return "o200k_base";

        // Embeddings
        if (modeloLower.Contains("embedding"))
            return "cl100k_base";

        // Unknown models fall back to cl100k_base rather than failing.
        return "cl100k_base"; // Default conservador
    }

    /// <summary>
    /// Anthropic tokenizer aproximado (similar a GPT pero algo mas eficiente).
    /// Claude usa ~3.5 caracteres por token en promedio para espanol/ingles.
    /// </summary>
    private static int EstimarTokensAnthropic(string texto)
    {
        // The ceiling means any non-empty text counts at least 1. For example, 100 chars gives
        // 28.57, which rounds up to 29.
        return (int)Math.Ceiling(texto.Length / 3.5);
    }

    /// <summary>
    /// Google Gemini tokenizer aproximado (~3.5 caracteres por token).
    /// </summary>
    private static int EstimarTokensGemini(string texto)
    {
        return (int)Math.Ceiling(texto.Length / 3.5);
    }

    /// <summary>
    /// Fallback generico: ~4 caracteres por token.
    /// </summary>
    private static int EstimacionFallback(string texto)
    {
        // Integer division truncates, so Max keeps non-empty text at 1 or more. For example, 3
        // chars gives 0, raised to 1; 10 chars gives 2.
        return Math.Max(1, texto.Length / 4);
    }

    #endregion

    #region Imagenes

    /// <summary>
    /// Estima tokens para una imagen segun el proveedor (valores aproximados).
    /// </summary>
    public static int EstimarTokensImagen(LLMProvider proveedor)
    {
        return proveedor switch
        {
            LLMProvider.OpenAI => 765, // Ejemplo: imagen 512x512
            LLMProvider.Anthropic => 1600, // Imagen tipica
            LLMProvider.GoogleGemini => 258, // Ejemplo
            _ => 500
        };
    }

    #endregion

    #endregion

    #region Tokens reales desde respuesta

    /// <summary>
    /// Extrae tokens de entrada/salida desde un GenericResponse si estan disponibles.
    /// </summary>
    public static (int tokensEntrada, int tokensSalida) ObtenerTokensReales(GenericResponse response)
    {
        // Missing counts come back as 0, so callers cannot tell "not reported" from a true zero.
        return (
            response.PromptTokens.GetValueOrDefault(),
            response.CompletionTokens.GetValueOrDefault()
        );
    }

    /// <summary>
    /// Estima tokens de un GenericRequest completo.
    /// </summary>
    public static int EstimarTokensRequest(GenericRequest request)
    {
        var totalTokens = 0;

        // System prompt
        if (!string.IsNullOrEmpty(request.SystemPrompt))
            totalTokens += EstimarTokens(request.SystemPrompt, request.Provider, request.Model);

        // Prompt principal
        if (!string.IsNullOrEmpty(request.Prompt))
            totalTokens += EstimarTokens(request.Prompt, request.Provider, request.Model);

        // Mensajes
        if (request.Messages != null)
        {
            foreach (var msg in request.Messages)
            {
                totalTokens += EstimarTokens(msg.Content, request.Provider, request.Model);
                // This uses the same 4-token per-message overhead as EstimarTokensMensaje.
                totalTokens += 4; // Overhead por mensaje
            }
        }

        // Imagenes
        // Each non-blank URL of ImageUrls and each non-empty entry of ImagesData is counted.
        totalTokens += EstimarTokensImagen(request.Provider)
            * (request.ImageUrls.Count(u => !string.IsNullOrWhiteSpace(u))
               + request.ImagesData.Count(d => d != null && d.Length > 0));

        return totalTokens;
    }

    #endregion
}
