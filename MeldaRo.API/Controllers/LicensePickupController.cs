using System.Linq;
using MediatR;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using MeldaRo.Application.Features.Licenses.Queries.PickupLicense;

namespace MeldaRo.API.Controllers;

/// <summary>
/// Anonymous pickup endpoint. Does NOT require a JWT — the lookup is keyed by the
/// buyer's phone number, hence the dedicated controller.
/// </summary>
[ApiController]
[Route("api/licenses")]
[AllowAnonymous]
public class LicensePickupController : ControllerBase
{
    /// <summary>
    /// ISender is enough here: this controller only sends queries and does not publish
    /// notifications.
    /// </summary>
    private readonly ISender _mediator;

    public LicensePickupController(ISender mediator)
    {
        _mediator = mediator;
    }

    /// <summary>
    /// Pickup license by buyer phone number.
    /// </summary>
    /// <param name="phone">Buyer phone number.</param>
    /// <response code="200">License found and returned.</response>
    /// <response code="204">No license on file — refuse without revealing why.</response>
    /// <response code="400">phone query param is missing.</response>
    [HttpGet("pickup")]
    [EnableRateLimiting("license-pickup")]
    [ProducesResponseType(typeof(PickupLicenseResult), 200)]
    [ProducesResponseType(204)]
    [ProducesResponseType(400)]
    public async Task<IActionResult> Pickup(
        [FromQuery] string phone,
        CancellationToken cancellationToken = default)
    {
        // Whitespace-only values are rejected before any lookup, so they never reach the handler.
        if (string.IsNullOrWhiteSpace(phone))
            return BadRequest(new { code = "phone_required" });

        // The connection address is resolved by the hosting pipeline (including any
        // forwarded-headers handling configured for known proxies), not by raw request headers.
        string? ipAddress = HttpContext.Connection.RemoteIpAddress?.ToString();

        // The caller's address goes with the query and is null when the connection has no remote
        // address.
        PickupLicenseResult? result = await _mediator.Send(
            new PickupLicenseQuery(phone, ipAddress), cancellationToken);

        // A missing licence becomes a 204 with no body, so the response does not say why nothing
        // was found.
        if (result is null)
            return NoContent();

        return Ok(result);
    }
}
