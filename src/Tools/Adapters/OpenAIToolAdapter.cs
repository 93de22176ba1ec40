/*
 * Translates between the app's provider-neutral tool model and the OpenAI chat SDK types. Outgoing
 * tool descriptors become function tools whose parameter schema is serialized to compact UTF-8
 * JSON. Incoming tool calls in a completion are parsed into requests; oversized or malformed
 * arguments become an error object in place of an exception, so one bad call does not drop the
 * others. Tool results go back as one tool message per result, keyed by call id. Streaming updates
 * become per-fragment deltas, which the caller combines by index.
 */
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ValdeMex.Tools.Helpers;
using ValdeMex.Tools.Interfaces;
using ValdeMex.Tools.Models;
using OpenAI.Chat;

namespace ValdeMex.Tools.Adapters
{
    /// <summary>
    /// Tool adapter for OpenAI-compatible APIs.
    /// Compatible with OpenAI, Groq (cloud + self-hosted), and other OpenAI-compatible endpoints.
    /// </summary>
    public class OpenAIToolAdapter : IToolAdapter
    {
        /// <summary>
        /// This reports OpenAI even when ToolAdapterFactory hands the same class out for Groq.
        /// </summary>
        public LLMProvider Provider => LLMProvider.OpenAI;

        public object DescribeTools(IEnumerable<LLMToolDescriptor> tools)
        {
            var chatTools = new List<ChatTool>();

            foreach (var tool in tools)
            {
                // Convert JSON schema to BinaryData
                var schemaBytes = System.Text.Encoding.UTF8.GetBytes(tool.ParametersSchema.ToString(Newtonsoft.Json.Formatting.None));
                // Formatting.None yields compact JSON, and those bytes are what the SDK receives
                // as the function's parameter schema.
                var schemaBinaryData = System.BinaryData.FromBytes(schemaBytes);

                var chatTool = ChatTool.CreateFunctionTool(
                    functionName: tool.Name,
                    functionDescription: tool.Description,
                    functionParameters: schemaBinaryData
                );

                chatTools.Add(chatTool);
            }

            return chatTools;
        }

        public IReadOnlyList<ToolCallRequest> ExtractToolCalls(object providerResponse)
        {
            // A response of any other type yields an empty list rather than an error.
            if (providerResponse is not ChatCompletion completion)
            {
                return Array.Empty<ToolCallRequest>();
            }

            var toolCalls = new List<ToolCallRequest>();

            // A completion with no tool calls returns a shared empty array instead of the list
            // created above.
            if (completion.ToolCalls == null || completion.ToolCalls.Count == 0)
            {
                return Array.Empty<ToolCallRequest>();
            }

            // Index records each call's position in the completion, including calls whose
            // arguments fail to parse.
            for (int i = 0; i < completion.ToolCalls.Count; i++)
            {
                var toolCall = completion.ToolCalls[i];

                try
                {
                    // Arguments arrive as binary data and are decoded as UTF-8 text before any
                    // size check.
                    var argsText = System.Text.Encoding.UTF8.GetString(toolCall.FunctionArguments.ToArray());

                    // Guardarraíl: un LLM no debe poder mandar argumentos
                    // arbitrariamente grandes a las tools. Se acota a ~256 KB, muy por encima de
                    // cualquier `arguments` legítimo observado.
                    const int maxArgumentsLength = ToolHelpers.MaxArgumentPayloadChars; // 256 KB
                    // The limit counts UTF-16 characters, not bytes. Going over it throws into the
                    // catch below, so the call still appears as an error entry instead of
                    // vanishing.
                    if (argsText.Length > maxArgumentsLength)
                    {
                        throw new JsonReaderException(
                            $"Argumentos de tool demasiado grandes ({argsText.Length} caracteres; máximo {maxArgumentsLength})");
                    }

                    // JObject.Parse also throws when the text is valid JSON but not an object,
                    // such as an array. The catch turns that case into an error entry as well.
                    var args = JObject.Parse(argsText);
                    // CallId and ProviderCallId both receive the OpenAI call id.
                    // BuildToolResultMessage later uses CallId to tie each result back to its
                    // call.
                    toolCalls.Add(new ToolCallRequest
                    {
                        Name = toolCall.FunctionName,
                        Arguments = args,
                        CallId = toolCall.Id,
                        ProviderCallId = toolCall.Id,
                        Index = i
                    });
                }
                catch (Exception ex)
                {
                    // The text is decoded again because the variable from the try block is out of
                    // scope here. For example, a 5000-character payload is echoed as its first
                    // 2048 characters plus the truncation marker.
                    var argsText = System.Text.Encoding.UTF8.GetString(toolCall.FunctionArguments.ToArray());
                    // Truncar el eco del raw a 2048 chars: evita devolver al LLM (y a los logs)
                    // bases de 64KB de argumentos maliciosos reflejados.
                    var ecoRaw = argsText.Length <= 2048 ? argsText : argsText.Substring(0, 2048) + "…[truncado]";
                    // The error entry keeps the tool name, ids and index, so the failed call stays
                    // matched to its id and position. The exception message travels alongside the
                    // truncated raw text.
                    toolCalls.Add(new ToolCallRequest
                    {
                        Name = toolCall.FunctionName,
                        Arguments = new JObject
                        {
                            ["error"] = "Invalid JSON arguments",
                            ["raw"] = ecoRaw,
                            ["exception"] = ex.Message
                        },
                        CallId = toolCall.Id,
                        ProviderCallId = toolCall.Id,
                        Index = i
                    });
                }
            }

            return toolCalls;
        }

        public object BuildToolResultMessage(IEnumerable<ToolResult> results)
        {
            var messages = new List<ChatMessage>();

            foreach (var result in results)
            {
                // A null Result is sent as the JSON literal null, so every result still produces a
                // message.
                var resultText = (result.Result ?? JValue.CreateNull()).ToString(Newtonsoft.Json.Formatting.None);
                // The tool call id must match the id from the assistant's tool call, or the chat
                // API will not pair the result with its call.
                var message = new ToolChatMessage(result.CallId, resultText);
                messages.Add(message);
            }

            return messages;
        }

        public IReadOnlyList<ToolCallDelta> ExtractToolDeltas(object streamChunk)
        {
            if (streamChunk is not StreamingChatCompletionUpdate update)
            {
                return Array.Empty<ToolCallDelta>();
            }

            var deltas = new List<ToolCallDelta>();

            // An update without tool call fragments returns a shared empty array, as in
            // ExtractToolCalls.
            if (update.ToolCallUpdates == null || update.ToolCallUpdates.Count == 0)
            {
                return Array.Empty<ToolCallDelta>();
            }

            foreach (var toolCallUpdate in update.ToolCallUpdates)
            {
                // Each delta carries only this chunk's fragment, and fields absent from the chunk
                // stay null. The chunk's finish reason is copied onto every delta it produces.
                deltas.Add(new ToolCallDelta
                {
                    CallId = toolCallUpdate.ToolCallId,
                    Name = toolCallUpdate.FunctionName,
                    ArgumentsDelta = toolCallUpdate.FunctionArgumentsUpdate?.ToString(),
                    Index = toolCallUpdate.Index,
                    FinishReason = update.FinishReason?.ToString()
                });
            }

            return deltas;
        }

        public bool HasToolCalls(object providerResponse)
        {
            if (providerResponse is not ChatCompletion completion)
            {
                return false;
            }

            // A completion of any other type counts as having no tool calls.
            return completion.ToolCalls != null && completion.ToolCalls.Count > 0;
        }

        public string? GetFinishReason(object providerResponse)
        {
            if (providerResponse is not ChatCompletion completion)
            {
                return null;
            }

            // The SDK's finish reason is returned as its name, with no null check on the
            // completion's value.
            return completion.FinishReason.ToString();
        }
    }
}
