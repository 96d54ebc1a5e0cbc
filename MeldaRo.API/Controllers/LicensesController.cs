using MediatR;
using Microsoft.AspNetCore.Mvc;
using MeldaRo.Application.Common.Interfaces;
using MeldaRo.Application.DTOs.Licenses;
using MeldaRo.Application.Features.Licenses.Commands.ActivateMachineLicense;
using MeldaRo.Application.Features.Licenses.Commands.RedeemLicense;
using MeldaRo.Application.Features.Licenses.Queries.GetMachineCode;
using MeldaRo.Application.Features.Licenses.Queries.GetRedeemedLicenses;

namespace MeldaRo.API.Controllers;

/// <summary>
/// Tenant license management — redeem package tokens, inspect redemption history
/// and activate machine licenses.
/// </summary>
public class LicensesController : BaseApiController
{
    /// <summary>
    /// Redeems a license token for the given hardware fingerprint.
    /// Not available when the machine-key edition is enabled.
    /// </summary>
    /// <response code="200">License redeemed.</response>
    /// <response code="401">Missing or invalid JWT token.</response>
    /// <response code="404">Not available in this edition, or product not found.</response>
    /// <response code="422">Token could not be redeemed.</response>
    [HttpPost("redeem")]
    [ProducesResponseType(typeof(RedeemLicenseResult), 200)]
    [ProducesResponseType(401)]
    [ProducesResponseType(404)]
    [ProducesResponseType(422)]
    public async Task<IActionResult> Redeem(
        [FromBody] RedeemLicenseRequest dto,
        [FromServices] IMachineKeyService machineKeyService,
        CancellationToken cancellationToken = default)
    {
        // Token redemption and machine activation are exclusive editions, so each endpoint returns
        // 404 in the other.
        if (machineKeyService.IsEditionEnabled)
            return NotFound();

        // The handler ties the redemption to the caller's tenant and the supplied hardware
        // fingerprint.
        RedeemLicenseResult result = await Mediator.Send(
            new RedeemLicenseCommand(CurrentUserId, dto.Token, dto.HwFingerprint),
            cancellationToken);

        return Ok(result);
    }

    /// <summary>Returns the tenant's redemption history.</summary>
    /// <response code="200">List of redeemed packages.</response>
    [HttpGet("history")]
    [ProducesResponseType(typeof(IReadOnlyList<RedeemedLicenseDto>), 200)]
    public async Task<IActionResult> History(CancellationToken cancellationToken = default)
    {
        // Scoped to the current tenant by user id.
        IReadOnlyList<RedeemedLicenseDto> result = await Mediator.Send(
            new GetRedeemedLicensesQuery(CurrentUserId),
            cancellationToken);

        return Ok(result);
    }

    /// <summary>
    /// Unlike the other actions this one has no edition guard here, so any 404 or 409 must come
    /// from the handler.
    /// </summary>
    [HttpGet("machine-code")]
    [ProducesResponseType(typeof(MachineCodeDto), 200)]
    [ProducesResponseType(404)]
    [ProducesResponseType(409)]
    public async Task<IActionResult> GetMachineCode(CancellationToken cancellationToken = default)
    {
        // The query takes no tenant id, so the code it returns does not depend on the caller.
        MachineCodeDto result = await Mediator.Send(new GetMachineCodeQuery(), cancellationToken);
        return Ok(result);
    }

    [HttpPost("activate-machine")]
    [ProducesResponseType(typeof(ActivateMachineLicenseResult), 200)]
    [ProducesResponseType(404)]
    [ProducesResponseType(409)]
    [ProducesResponseType(422)]
    public async Task<IActionResult> ActivateMachine(
        [FromBody] ActivateMachineLicenseRequest dto,
        [FromServices] IMachineKeyService machineKeyService,
        CancellationToken cancellationToken = default)
    {
        // Only available in the machine-key edition, the reverse of Redeem.
        if (!machineKeyService.IsEditionEnabled)
            return NotFound();

        ActivateMachineLicenseResult result = await Mediator.Send(
            new ActivateMachineLicenseCommand(CurrentUserId, dto.Key),
            cancellationToken);

        return Ok(result);
    }
}
