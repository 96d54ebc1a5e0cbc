/*
 * Gives every derived API controller required authorization, a route of api/<controller name>, a
 * lazily resolved MediatR sender and the caller's id read from the request's claims.
 */
using System.Security.Claims;
using MediatR;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace MeldaRo.API.Controllers;

/// <summary>
/// Base controller. Provides IMediator + CurrentUserId injection.
/// All authenticated controllers inherit from this.
/// </summary>
[ApiController]
[Route("api/[controller]")]
[Authorize]
public abstract class BaseApiController : ControllerBase
{
    private ISender? _mediator;

    /// <summary>
    /// Resolved from the request's services on first use, then cached in _mediator for the rest of
    /// this controller instance.
    /// </summary>
    protected ISender Mediator =>
        _mediator ?? (_mediator = HttpContext.RequestServices.GetRequiredService<ISender>());

    protected Guid CurrentUserId
    {
        get
        {
            // Tries the NameIdentifier claim first, then "sub"; a missing or non-Guid value throws
            // instead of yielding Guid.Empty.
            var claim = User.FindFirstValue(ClaimTypes.NameIdentifier)
                     ?? User.FindFirstValue("sub");
            if (claim is null || !Guid.TryParse(claim, out var id))
                throw new UnauthorizedAccessException("Invalid user identity.");
            return id;
        }
    }
}
