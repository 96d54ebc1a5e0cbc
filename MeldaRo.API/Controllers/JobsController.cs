using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using MeldaRo.Application.DTOs.Jobs;
using MeldaRo.Application.Features.Jobs.Queries.GetJobStatus;

namespace MeldaRo.API.Controllers;

/// <summary>Query async job status for long-running operations.</summary>
public class JobsController : BaseApiController
{
    /// <summary>Returns the current status and result of an async job.</summary>
    /// <response code="401">Missing or invalid JWT token.</response>
    /// <response code="404">Job not found or belongs to another tenant.</response>
    [HttpGet("{id:guid}")]
    [ProducesResponseType(typeof(JobDto), 200)]
    [ProducesResponseType(401)]
    [ProducesResponseType(404)]
    public async Task<IActionResult> GetStatus(Guid id, CancellationToken cancellationToken = default)
    {
        // Passing CurrentUserId lets the handler scope the lookup, so another tenant's job id
        // answers 404 instead of exposing it.
        var result = await Mediator.Send(new GetJobStatusQuery(id, CurrentUserId), cancellationToken);
        return Ok(result);
    }
}
