using ValdeMex.Guards.Interfaces;
using ValdeMex.Guards.Models;
using ValdeMex.Helpers;
using Newtonsoft.Json.Linq;

namespace ValdeMex.Guards.PostOutput;

/// <summary>
/// Post-output guard that validates the response against a JSON schema.
/// 
/// If the LLMService already produced StructuredData with IsValidJson = true,
/// that validation is trusted and the guard passes.
/// Failed LLM calls are skipped. Otherwise the JSON is extracted from the
/// response content and validated against the schema locally.
/// </summary>
public class SchemaValidatorGuard : IPostOutputGuard
{
    public string Name => "SchemaValidator";
    public string Description => "Valida la respuesta contra un esquema JSON";
    public int Priority => 10;
    public bool Enabled { get; set; } = true;

    private readonly bool _autoRepair;
    private readonly bool _strictValidation;

    public SchemaValidatorGuard(bool autoRepair = true, bool strictValidation = false)
    {
        _autoRepair = autoRepair;
        _strictValidation = strictValidation;
    }

    public Task<GuardResult> ValidateAsync(GuardContext context)
    {
        // Unlike the other post-output guards, a null response blocks here instead of passing.
        if (context.Response == null)
            return Task.FromResult(GuardResult.Failure(
                "No response to validate",
                GuardFailureAction.Block,
                GuardSeverity.Error));

        // If structured output was not requested, skip validation
        if (!context.OriginalRequest.UseStructuredOutput)
        {
            // This check comes before the Success check, so requests without structured output
            // pass even when the call failed.
            return Task.FromResult(GuardResult.Success());
        }

        var response = context.Response;

        // Case 1: LLM call failed (timeout, error, etc.) - skip schema validation
        // No point in validating schema if we don't have a valid response to validate
        if (!response.Success)
        {
            // A failed call passes as skipped, so this guard never adds a retry or block on top of
            // the call's own failure. The error is kept in metadata.
            var skipResult = GuardResult.Success();
            skipResult.Metadata["skipped"] = true;
            skipResult.Metadata["reason"] = "LLM call failed";
            skipResult.Metadata["llm_error"] = response.ErrorMessage ?? "Unknown error";
            return Task.FromResult(skipResult);
        }

        // No JSON schema provided, may be just structured output (text only)
        if (string.IsNullOrWhiteSpace(context.OriginalRequest.JsonSchema))
            return Task.FromResult(GuardResult.Success());

        // =================================================================
        // Case 2: LLMService already validated successfully
        // StructuredData is populated and IsValidJson is true = NO RETRY NEEDED
        // =================================================================
        if (response.StructuredData != null && response.IsValidJson == true)
        {
            // The LLMService result is accepted as is, and the schema is not checked again here.
            var result = GuardResult.Success();
            result.Metadata["json_validated"] = true;
            result.Metadata["validated_by"] = "LLMService";
            return Task.FromResult(result);
        }

        // =================================================================
        // Case 3: StructuredData is null and IsValidJson is false
        // This means LLMService tried to extract JSON but failed
        // Try local extraction as fallback
        // =================================================================
        if ((response.IsValidJson == false || response.IsValidJson == null) && response.StructuredData == null)
        {
            // This step only decides whether any JSON can be found. On success it falls through to
            // the schema check below, which extracts the JSON again.
            try
            {
                var content = response.Content ?? string.Empty;
                var extractedJson = JsonSchemaHelper.ExtractJson(content);

                if (string.IsNullOrWhiteSpace(extractedJson) || !JsonSchemaHelper.IsValidJson(extractedJson))
                {
                    // A retry is requested only on the first attempt and only with auto-repair
                    // enabled. Every later attempt blocks.
                    if (context.AttemptNumber > 1 || !_autoRepair)
                    {
                        var contentFailResult = GuardResult.Failure(
                            "No valid JSON found in response",
                            GuardFailureAction.Block,
                            GuardSeverity.Error);
                        contentFailResult.Metadata["content_length"] = content.Length;
                        return Task.FromResult(contentFailResult);
                    }

                    return Task.FromResult(GuardResult.Failure(
                        "No valid JSON found, requesting retry",
                        GuardFailureAction.Retry,
                        GuardSeverity.Error));
                }
            }
            catch
            {
                // Any exception from extraction gets the same retry-or-block decision as finding
                // no JSON.
                if (context.AttemptNumber > 1 || !_autoRepair)
                {
                    var errorFailResult = GuardResult.Failure(
                        "Error extracting JSON",
                        GuardFailureAction.Block,
                        GuardSeverity.Error);
                    return Task.FromResult(errorFailResult);
                }

                return Task.FromResult(GuardResult.Failure(
                    "Error extracting JSON, retrying",
                    GuardFailureAction.Retry,
                    GuardSeverity.Error));
            }
        }

        // =================================================================
        // Case 4: We have a JSON (either from LLMService extraction or local fallback)
        // Validate against schema locally
        // =================================================================
        try
        {
            // This point is also reached when StructuredData is set but IsValidJson is not true.
            // In that case the JSON comes from Content, not from StructuredData.
            var jsonContent = JsonSchemaHelper.ExtractJson(response.Content ?? string.Empty);

            if (string.IsNullOrWhiteSpace(jsonContent))
            {
                return Task.FromResult(GuardResult.Failure(
                    "No valid JSON found in response",
                    _autoRepair && context.AttemptNumber == 1 ? GuardFailureAction.Retry : GuardFailureAction.Block,
                    GuardSeverity.Error));
            }

            // Validate against schema
            if (!JsonSchemaHelper.ValidateAgainstSchema(jsonContent, context.OriginalRequest.JsonSchema))
            {
                // The first-attempt retry is reported as a Warning, and the final block as an
                // Error. Both include the extracted JSON.
                var validationError = "JSON validation failed: Response does not match the expected schema";

                if (_autoRepair && context.AttemptNumber == 1)
                {
                    var failResult = GuardResult.Failure(
                        validationError,
                        GuardFailureAction.Retry,
                        GuardSeverity.Warning);
                    failResult.Metadata["extracted_json"] = jsonContent;
                    return Task.FromResult(failResult);
                }

                var blockResult = GuardResult.Failure(
                    validationError,
                    GuardFailureAction.Block,
                    GuardSeverity.Error);
                blockResult.Metadata["extracted_json"] = jsonContent;
                return Task.FromResult(blockResult);
            }

            // Validation successful at guard level
            var parsedJson = JToken.Parse(jsonContent);

            // This copies every field into a new response. A field added to GenericResponse must
            // be added here too or it is dropped. StructuredData is replaced by the locally parsed
            // token.
            var finalResult = GuardResult.Success(
                new GenericResponse
                {
                    Success = response.Success,
                    Content = response.Content,
                    ImageUrl = response.ImageUrl,
                    ImageData = response.ImageData,
                    ErrorMessage = response.ErrorMessage,
                    PromptTokens = response.PromptTokens,
                    CompletionTokens = response.CompletionTokens,
                    TotalTokens = response.TotalTokens,
                    Model = response.Model,
                    Provider = response.Provider,
                    // Update StructuredData and IsValidJson with guard validation
                    StructuredData = parsedJson,
                    IsValidJson = true,
                    ReasoningTokens = response.ReasoningTokens,
                    ToolCalls = response.ToolCalls,
                    ToolResults = response.ToolResults,
                    FinishReason = response.FinishReason,
                    ToolIterations = response.ToolIterations
                });

            finalResult.Metadata["json_validated"] = true;
            finalResult.Metadata["validated_by"] = "SchemaValidatorGuard";

            return Task.FromResult(finalResult);
        }
        catch (Exception ex)
        {
            // This also catches errors from JToken.Parse and from schema validation. It uses the
            // same first-attempt retry rule.
            return Task.FromResult(GuardResult.Failure(
                $"Schema validation error: {ex.Message}",
                _autoRepair && context.AttemptNumber == 1 ? GuardFailureAction.Retry : GuardFailureAction.Block,
                GuardSeverity.Error));
        }
    }
}
