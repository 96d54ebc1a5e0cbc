using MediatR;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.DependencyInjection;
using MeldaRo.Application.Common.Interfaces;
using MeldaRo.Application.DTOs.Integrations;
using MeldaRo.Application.Features.Integrations.Commands.DeleteAiKey;
using MeldaRo.Application.Features.Integrations.Commands.DeleteGeminiKey;
using MeldaRo.Application.Features.Integrations.Commands.SaveAiKey;
using MeldaRo.Application.Features.Integrations.Commands.SaveAiPreference;
using MeldaRo.Application.Features.Integrations.Commands.SaveGeminiKey;
using MeldaRo.Application.Features.Integrations.Commands.TestAiConnection;
using MeldaRo.Application.Features.Integrations.Queries.GetAiModels;
using MeldaRo.Application.Features.Integrations.Queries.GetIntegrationStatus;

namespace MeldaRo.API.Controllers;

/// <summary>
/// Manages per-tenant third-party API credentials (AI providers).
/// Keys are always write-only — no endpoint returns a plain-text key.
/// </summary>
public class IntegrationsController : BaseApiController, IActionFilter
{
    /// <summary>
    /// Runs before every action here: in the machine-key edition the whole controller answers 404,
    /// including the anonymous model list.
    /// </summary>
    [NonAction]
    public void OnActionExecuting(ActionExecutingContext context)
    {
        // Resolved per request from RequestServices because the filter is the controller instance
        // itself, not a DI-built filter.
        var machineKeyService = context.HttpContext.RequestServices.GetRequiredService<IMachineKeyService>();
        if (machineKeyService.IsEditionEnabled)
            context.Result = new NotFoundResult();
    }

    /// <summary>
    /// Required by IActionFilter; nothing runs after the action.
    /// </summary>
    [NonAction]
    public void OnActionExecuted(ActionExecutedContext context) { }

    /// <summary>Returns configuration status (configured / not) for each provider — never returns the key itself.</summary>
    [HttpGet]
    [ProducesResponseType(typeof(IntegrationStatusDto), 200)]
    [ProducesResponseType(401)]
    public async Task<IActionResult> GetStatus(CancellationToken cancellationToken = default)
    {
        // Only the configured/not-configured status is returned, never key material.
        var result = await Mediator.Send(new GetIntegrationStatusQuery(CurrentUserId), cancellationToken);
        return Ok(result);
    }

    /// <summary>
    /// Saves the provided Gemini API key as the tenant's active Gemini key.
    /// The key is never returned after this call.
    /// </summary>
    /// <param name="request">Request body containing the plain-text Gemini API key.</param>
    /// <param name="cancellationToken">Cancellation signal.</param>
    /// <response code="204">Key saved successfully.</response>
    /// <response code="401">Missing or invalid JWT token.</response>
    /// <response code="422">Request body or key validation failed.</response>
    [HttpPost("gemini-key")]
    [ProducesResponseType(204)]
    [ProducesResponseType(401)]
    [ProducesResponseType(422)]
    public async Task<IActionResult> SaveGeminiKey(
        [FromBody] SaveGeminiKeyRequest request,
        CancellationToken cancellationToken = default)
    {
        // Validation failures are expected to surface as 422 from the pipeline, not from this
        // method.
        await Mediator.Send(new SaveGeminiKeyCommand(CurrentUserId, request.ApiKey), cancellationToken);
        return NoContent();
    }

    /// <summary>Deletes the tenant's active Gemini API key configuration.</summary>
    /// <response code="204">Key deleted successfully.</response>
    /// <response code="401">Missing or invalid JWT token.</response>
    /// <response code="404">No active Gemini key configured for this tenant.</response>
    [HttpDelete("gemini-key")]
    [ProducesResponseType(204)]
    [ProducesResponseType(401)]
    [ProducesResponseType(404)]
    public async Task<IActionResult> DeleteGeminiKey(CancellationToken cancellationToken = default)
    {
        // The 404 for a missing key comes from the handler, since this method always returns 204
        // when Send completes.
        await Mediator.Send(new DeleteGeminiKeyCommand(CurrentUserId), cancellationToken);
        return NoContent();
    }

    /// <summary>
    /// Saves the provided AI key for the given provider.
    /// The key is never returned after this call.
    /// </summary>
    [HttpPost("ai-key")]
    [ProducesResponseType(204)]
    [ProducesResponseType(401)]
    [ProducesResponseType(422)]
    public async Task<IActionResult> SaveAiKey(
        [FromBody] SaveAiKeyRequest request,
        CancellationToken cancellationToken = default)
    {
        // Provider is passed through unchecked; validating it is left to the command pipeline.
        await Mediator.Send(
            new SaveAiKeyCommand(CurrentUserId, request.Provider, request.ApiKey),
            cancellationToken);
        return NoContent();
    }

    /// <summary>Deletes the tenant's active AI key configuration for the specified provider.</summary>
    [HttpDelete("ai-key")]
    [ProducesResponseType(204)]
    [ProducesResponseType(401)]
    [ProducesResponseType(404)]
    [ProducesResponseType(422)]
    public async Task<IActionResult> DeleteAiKey(
        [FromQuery] string provider,
        CancellationToken cancellationToken = default)
    {
        // A null or empty provider from the query string is forwarded as-is, and the handler
        // decides whether that is a 422.
        await Mediator.Send(new DeleteAiKeyCommand(CurrentUserId, provider), cancellationToken);
        return NoContent();
    }

    /// <summary>Tests connectivity for the given provider with a plain-text key without saving it.</summary>
    [HttpPost("ai-test")]
    [ProducesResponseType(typeof(AiTestResultDto), 200)]
    [ProducesResponseType(401)]
    [ProducesResponseType(422)]
    public async Task<IActionResult> TestAiConnection(
        [FromBody] TestAiConnectionRequest request,
        CancellationToken cancellationToken = default)
    {
        // The key is used for the test only and is not persisted; a null ModelId is forwarded
        // unchanged.
        var result = await Mediator.Send(
            new TestAiConnectionCommand(CurrentUserId, request.Provider, request.ApiKey, request.ModelId),
            cancellationToken);
        return Ok(result);
    }

    /// <summary>Persists the tenant's preferred provider and model for AI Chat.</summary>
    [HttpPut("ai-preference")]
    [ProducesResponseType(204)]
    [ProducesResponseType(401)]
    [ProducesResponseType(422)]
    public async Task<IActionResult> SaveAiPreference(
        [FromBody] SaveAiPreferenceRequest request,
        CancellationToken cancellationToken = default)
    {
        // Stores only the provider and model choice; no key is involved.
        await Mediator.Send(
            new SaveAiPreferenceCommand(CurrentUserId, request.Provider, request.ModelId),
            cancellationToken);
        return NoContent();
    }

    /// <summary>Returns available AI models per provider.</summary>
    [HttpGet("ai-models")]
    [AllowAnonymous]
    [ProducesResponseType(typeof(List<AiModelDto>), 200)]
    public async Task<IActionResult> GetAiModels(CancellationToken cancellationToken = default)
    {
        // Not tenant-scoped, so no user id is passed, which is what lets it be anonymous.
        var result = await Mediator.Send(new GetAiModelsQuery(), cancellationToken);
        return Ok(result);
    }
}

/// <summary>
/// Request bodies default to empty strings, so an omitted field reaches validation as "" rather
/// than null.
/// </summary>
public class SaveGeminiKeyRequest
{
    public string ApiKey { get; set; } = string.Empty;
}

public class SaveAiKeyRequest
{
    public string Provider { get; set; } = string.Empty;
    public string ApiKey { get; set; } = string.Empty;
}

public class TestAiConnectionRequest
{
    public string Provider { get; set; } = string.Empty;
    public string ApiKey { get; set; } = string.Empty;
    public string? ModelId { get; set; }
}

public class SaveAiPreferenceRequest
{
    public string Provider { get; set; } = string.Empty;
    public string ModelId { get; set; } = string.Empty;
}
