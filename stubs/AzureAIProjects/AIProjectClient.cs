// Stand-in for Azure.AI.Projects and Azure.AI.Extensions.OpenAI (not served here): only what the
// library calls. AIProjectClient(endpoint, tokenProvider) hands out a ProjectOpenAIClient, an
// OpenAIClient on the project's OpenAI-compatible route, endpoint + "/openai/v1". The Entra sign-in
// is not rebuilt: the token provider is never asked for a token, and the requests carry a
// placeholder key instead, which is what a server such as stubs/LlmStandIn accepts.
using System.ClientModel;
using Azure.AI.Extensions.OpenAI;
using Azure.Core;
using OpenAI;

namespace Azure.AI.Projects
{
    public class AIProjectClient
    {
        public AIProjectClient(Uri endpoint, TokenCredential tokenProvider)
        {
            ArgumentNullException.ThrowIfNull(endpoint);
            ArgumentNullException.ThrowIfNull(tokenProvider);
            ProjectOpenAIClient = new ProjectOpenAIClient(endpoint);
        }

        /// <summary>The OpenAI client of the project (chat, images, embeddings).</summary>
        public ProjectOpenAIClient ProjectOpenAIClient { get; }
    }
}

namespace Azure.AI.Extensions.OpenAI
{
    public class ProjectOpenAIClient : OpenAIClient
    {
        internal ProjectOpenAIClient(Uri projectEndpoint)
            : base(new ApiKeyCredential("entra-sign-in-not-rebuilt"), new OpenAIClientOptions
            {
                Endpoint = new Uri(projectEndpoint.ToString().TrimEnd('/') + "/openai/v1")
            })
        {
        }
    }
}
