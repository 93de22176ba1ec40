/*
 * Shared enumerations selecting the LLM provider and request kind, plus the NivelDePensamiento
 * scale from Ninguno to Maximo.
 */
namespace ValdeMex;

public enum LLMProvider
{
    OpenAI = 0,
    GoogleGemini = 1,
    Anthropic = 2,
    Grok = 3,
    Groq = 4,
    AzureFoundry = 5,
    Spark = 6
}

public enum RequestType
{
    ChatCompletion = 0,
    ImageGeneration = 1,
    ImageAnalysis = 2
}

public enum NivelDePensamiento
{
    Ninguno = 0,
    Minimo = 1,
    Medio = 2,
    Maximo = 3
}
