/*
 * Carries provider-neutral LLM calls: a configuration object, request, message and response
 * shapes, and NeuralNetGess, which routes each call. NeuralNetGess takes LLMConfiguration from
 * IOptions once, when it is constructed. On every call it builds a new handler chosen by the
 * request's Provider, or by the provider argument when counting tokens. It hands that handler the
 * configuration, the logger and the service provider, and the handler produces the result.
 * GenericRequest keeps its single-image properties in step with its image lists, and Clone gives a
 * copy with its own lists, arrays and dictionary. Provider availability is judged from
 * configuration fields alone, with no network call.
 */
using System.Collections.Generic;
using System.Linq;
using JToken = Newtonsoft.Json.Linq.JToken;
using System.ClientModel.Primitives;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using ValdeMex.LLM.Handlers;
using ValdeMex.LLM.Interfaces;

namespace ValdeMex
{
    /// <summary>
    /// Bound through IOptions and handed whole to each handler. Only the API keys,
    /// GoogleCloudProject, and the Foundry and Spark endpoints feed IsProviderAvailable in
    /// NeuralNetGess.
    /// </summary>
    public class LLMConfiguration
    {
        public string OpenAIApiKey { get; set; }
        public string GoogleGeminiApiKey { get; set; }
        public string GoogleCloudProject { get; set; }
        public string GoogleCloudLocation { get; set; } = "europe-southwest1";
        public string AnthropicApiKey { get; set; }
        public string GrokApiKey { get; set; }
        public string GroqApiKey { get; set; }

        // Endpoints opcionales; en blanco se usa el host de cada proveedor.
        public string OpenAIEndpoint { get; set; }
        public string AnthropicEndpoint { get; set; }
        public string GoogleGeminiEndpoint { get; set; }
        public string GrokEndpoint { get; set; }
        public string GroqEndpoint { get; set; }

        public string AzureFoundryEndpoint { get; set; }
        public string AzureFoundryApiKey { get; set; }
        public string AzureDocumentIntelligenceEndpoint { get; set; }
        public string AzureDocumentIntelligenceApiKey { get; set; }
        public string AzureContentSafetyEndpoint { get; set; }
        public string AzureContentSafetyApiKey { get; set; }
        public string SparkEndpoint { get; set; }
        public string SparkModel { get; set; }
        /// <summary>
        /// Unlike the other keys, this one is non-null by default. Spark availability is judged by
        /// SparkEndpoint, so this value plays no part in IsProviderAvailable.
        /// </summary>
        public string SparkApiKey { get; set; } = "EMPTY";

        // Silbo default fallback config
        public string SilboDefaultEntityId { get; set; }
        public string SilboDefaultServiceClass { get; set; } = "background";

        public string SparkClientId { get; set; }
        public string SparkClientEnv { get; set; }
        public string SparkClientOp { get; set; }

        public string SparkTransportMode { get; set; } = "spark";
    }

    /// <summary>
    /// One request shape for every provider and request type. NeuralNetGess reads only Provider,
    /// and the selected handler receives the whole object.
    /// </summary>
    public class GenericRequest
    {
        public string Model { get; set; } = string.Empty;
        public LLMProvider Provider { get; set; }
        public RequestType RequestType { get; set; }
        public string Prompt { get; set; }
        public List<Message> Messages { get; set; }

        //Multi - Imagenes
        public string ImageUrl
        {
            // Reading gives the first URL, or null when ImageUrls is empty; with ImageUrls = [a,
            // b] it reads a.
            get => ImageUrls.Count > 0 ? ImageUrls[0] : null;
            set
            {
                // A non-blank value replaces index 0, or becomes the first entry if the list is
                // empty, and later URLs stay: [a, b] followed by ImageUrl = c gives [c, b]. Null
                // or blank is ignored, so assigning it never clears the list.
                if (!string.IsNullOrWhiteSpace(value))
                {
                    if (ImageUrls.Count == 0) ImageUrls.Add(value);
                    else ImageUrls[0] = value;
                }
            }
        }

        // Lista de URLs y Multi - Imagenes
        public List<string> ImageUrls { get; set; } = new List<string>();

        // Datos binarios de imagen
        public byte[] ImageData
        {
            // Same pattern as ImageUrl, over ImagesData: reading gives the first array, or null
            // when the list is empty.
            get => ImagesData.Count > 0 ? ImagesData[0] : null;
            set
            {
                // Only null is ignored. An empty byte array is stored like any other, so HasImages
                // becomes true for it.
                if (value != null)
                {
                    if (ImagesData.Count == 0) ImagesData.Add(value);
                    else ImagesData[0] = value;
                }
            }
        }
        public List<byte[]> ImagesData { get; set; } = new List<byte[]>();

        // Helper para verificar si hay imágenes de cualquier tipo
        public bool HasImages => ImageUrls.Count > 0 || ImagesData.Count > 0;

        /// <summary>
        /// The sampling and length settings are nullable so that an unset value can be told apart
        /// from an explicit zero.
        /// </summary>
        public double? Temperature { get; set; }
        public double? TopP { get; set; }
        public int? TopK { get; set; }
        public double? MinP { get; set; }
        public int? MaxTokens { get; set; }
        public string SystemPrompt { get; set; }
        public bool? EnableThinking { get; set; }
        public string ClientOp { get; set; } //Client Operative
        public string BatchId { get; set; } //Client BatchId
        //Campos Opcionales e indentificadores que seleccionar el Entity ID o ClientId
        public string SilboEntityId { get; set; }
        public string SilboServiceClass { get; set; }

        public bool UseStructuredOutput { get; set; }
        public string JsonSchema { get; set; }
        public bool EnableDebugLogging { get; set; }
        public string[] BypassGuards { get; set; }

        //Extensions
        public bool ToolsEnabled { get; set; } = false;

        public string[] ToolNames { get; set; }

        public string ToolChoice { get; set; } = "auto";

        private bool _autoExecuteTools = true;
        public bool AutoExecuteTools
        {
            get => _autoExecuteTools;
            set => _autoExecuteTools = value;
        }

        public int MaxToolIterations { get; set; } = ValdeMex.LLM.Models.ValdeMexToolDefaults.MaxToolIterations;

        public Dictionary<string, string> ToolMetadata { get; set; }

        public ValdeMex.Tools.Models.ToolExecutionPolicy ToolPolicyOverride { get; set; }

        public bool DynamicToolChoice { get; set; } = false;

        public NivelDePensamiento NivelPensamiento { get; set; }
        public bool HabilitarProteccionModelo {  get; set; }
        /// <summary>
        /// Builds a copy in which ImageUrls, ImagesData, the message list, ToolMetadata and the two
        /// string arrays are new containers. Adding, removing or replacing entries in the clone
        /// therefore leaves the original alone. The byte arrays inside ImagesData are the same
        /// objects in both. Messages stays null when null; otherwise each message is rebuilt from
        /// Role and Content. ImageUrls and ImagesData must not be null here, since the List
        /// constructors throw ArgumentNullException for a null source.
        /// </summary>
        public GenericRequest Clone()
        {
            return new GenericRequest
            {
                Provider = Provider,
                RequestType = RequestType,
                Model = Model,
                Prompt = Prompt,
                Messages = Messages?.Select(m => new Message { Role = m.Role, Content = m.Content }).ToList(),
                ImageUrls = new List<string>(ImageUrls),
                ImagesData = new List<byte[]>(ImagesData),
                Temperature = Temperature,
                TopP = TopP,
                TopK = TopK,
                MinP = MinP,
                MaxTokens = MaxTokens,
                SystemPrompt = SystemPrompt,
                EnableThinking = EnableThinking,
                ClientOp = ClientOp,
                BatchId = BatchId,
                SilboEntityId = SilboEntityId,
                SilboServiceClass = SilboServiceClass,
                UseStructuredOutput = UseStructuredOutput,
                JsonSchema = JsonSchema,
                EnableDebugLogging = EnableDebugLogging,
                BypassGuards = BypassGuards?.ToArray(),
                ToolsEnabled = ToolsEnabled,
                ToolNames = ToolNames?.ToArray(),
                ToolChoice = ToolChoice,
                ToolMetadata = ToolMetadata != null ? new Dictionary<string, string>(ToolMetadata) : null,
                ToolPolicyOverride = ToolPolicyOverride, // Shallow reference
                DynamicToolChoice = DynamicToolChoice,
                AutoExecuteTools = AutoExecuteTools,
                MaxToolIterations = MaxToolIterations,
                NivelPensamiento=NivelPensamiento,
                HabilitarProteccionModelo= HabilitarProteccionModelo
            };
        }
    }

    public class Message
    {
        public string Role { get; set; } = string.Empty; // "system", "user", or "assistant"
        public string Content { get; set; } = string.Empty;
    }

    /// <summary>
    /// Returned by the chat, image generation and image analysis calls. The nullable token counts
    /// and IsValidJson can stay unset.
    /// </summary>
    public class GenericResponse
    {
        public bool Success { get; set; }
        public string Content { get; set; }      // Para texto o respuesta completa
        public string ImageUrl { get; set; }     // Para imágenes
        public byte[] ImageData { get; set; }
        public string ErrorMessage { get; set; }
        public int? PromptTokens { get; set; }
        public int? CompletionTokens { get; set; }
        public int? TotalTokens { get; set; }
        public int? ReasoningTokens { get; set; }
        public string Model { get; set; }
        public LLMProvider Provider { get; set; }

        public JToken StructuredData { get; set; }   // JSON parseado
        public bool? IsValidJson { get; set; }

        public List<ValdeMex.Tools.Models.ToolCallRequest> ToolCalls { get; set; }
        public List<ValdeMex.Tools.Models.ToolResult> ToolResults { get; set; }
        public string FinishReason { get; set; }
        public int? ToolIterations { get; set; }
    }

    /// <summary>
    /// ILLMService sobre los siete proveedores: cada llamada va al handler de request.Provider,
    /// construido con la configuración, el logger y el IServiceProvider del que los handlers leen
    /// las herramientas. Un host lo registra como services.AddSingleton&lt;ILLMService, NeuralNetGess&gt;().
    /// </summary>
    public class NeuralNetGess : ILLMService
    {
        private readonly LLMConfiguration _configuration;
        private readonly ILogger<NeuralNetGess> _logger;
        private readonly IServiceProvider _serviceProvider;

        /// <summary>
        /// Value is read once here, so every handler built later receives this same configuration
        /// instance.
        /// </summary>
        public NeuralNetGess(IOptions<LLMConfiguration> configuration, ILogger<NeuralNetGess> logger, IServiceProvider serviceProvider)
        {
            _configuration = configuration.Value;
            _logger = logger;
            _serviceProvider = serviceProvider;
        }

        // Spark toma además el PipelineTransport que el host haya registrado, si lo hay.
        private ILLMProviderHandler Handler(LLMProvider provider) => provider switch
        {
            LLMProvider.OpenAI => new OpenAIProviderHandler(_configuration, _logger, _serviceProvider),
            LLMProvider.GoogleGemini => new GeminiProviderHandler(_configuration, _logger, _serviceProvider),
            LLMProvider.Anthropic => new AnthropicProviderHandler(_configuration, _logger, _serviceProvider),
            LLMProvider.Grok => new GrokProviderHandler(_configuration, _logger, _serviceProvider),
            LLMProvider.Groq => new GroqProviderHandler(_configuration, _logger, _serviceProvider),
            LLMProvider.AzureFoundry => new FoundryProviderHandler(_configuration, _logger, _serviceProvider),
            LLMProvider.Spark => new SparkProviderHandler(_configuration, _logger, _serviceProvider,
                _serviceProvider.GetService(typeof(PipelineTransport)) as PipelineTransport),
            _ => throw new NotSupportedException($"Proveedor no soportado: {provider}")
        };

        /// <summary>
        /// A fresh handler is built for each call and dropped afterwards, so this class keeps
        /// nothing between calls. A Provider outside the seven cases throws NotSupportedException
        /// before any handler runs. A null request fails when request.Provider is read.
        /// </summary>
        public Task<GenericResponse> ChatCompletionAsync(GenericRequest request, CancellationToken cancellationToken = default) =>
            Handler(request.Provider).ChatCompletionAsync(request, cancellationToken);

        /// <summary>
        /// The handler is chosen when this method is called, not when the sequence is enumerated.
        /// An unsupported provider therefore throws at the call, even if nothing is ever read from
        /// the stream.
        /// </summary>
        public IAsyncEnumerable<string> ChatCompletionStreamAsync(GenericRequest request, CancellationToken cancellationToken = default) =>
            Handler(request.Provider).ChatCompletionStreamAsync(request, cancellationToken);

        public Task<GenericResponse> GenerateImageAsync(GenericRequest request, CancellationToken cancellationToken = default) =>
            Handler(request.Provider).GenerateImageAsync(request, cancellationToken);

        public Task<GenericResponse> AnalyzeImageAsync(GenericRequest request, CancellationToken cancellationToken = default) =>
            Handler(request.Provider).AnalyzeImageAsync(request, cancellationToken);

        /// <summary>
        /// The provider comes as an argument instead of from a request. The text, the model (null
        /// included) and the token go to the handler unchanged.
        /// </summary>
        public Task<int> CountTokensAsync(string text, LLMProvider provider, string? model = null, CancellationToken ct = default) =>
            Handler(provider).CountTokensAsync(text, model, ct);

        /// <summary>
        /// Disponible cuando está lo que su handler necesita: la clave de API; en Gemini la clave o
        /// un proyecto de Google Cloud (Vertex AI); en Azure Foundry y Spark su endpoint.
        /// </summary>
        public bool IsProviderAvailable(LLMProvider provider) => provider switch
        {
            LLMProvider.OpenAI => !string.IsNullOrWhiteSpace(_configuration.OpenAIApiKey),
            LLMProvider.GoogleGemini => !string.IsNullOrWhiteSpace(_configuration.GoogleGeminiApiKey)
                || !string.IsNullOrWhiteSpace(_configuration.GoogleCloudProject),
            LLMProvider.Anthropic => !string.IsNullOrWhiteSpace(_configuration.AnthropicApiKey),
            LLMProvider.Grok => !string.IsNullOrWhiteSpace(_configuration.GrokApiKey),
            LLMProvider.Groq => !string.IsNullOrWhiteSpace(_configuration.GroqApiKey),
            LLMProvider.AzureFoundry => !string.IsNullOrWhiteSpace(_configuration.AzureFoundryEndpoint),
            LLMProvider.Spark => !string.IsNullOrWhiteSpace(_configuration.SparkEndpoint),
            _ => false
        };
    }
}
