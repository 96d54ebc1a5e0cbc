using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using MeldaRo.Application.DTOs.Sync;
using MeldaRo.Application.Features.Sync.Queries.GetSyncChanges;

namespace MeldaRo.API.Controllers;

/// <summary>
/// Per-user sync API — pulls changes since the user's last sync.
/// </summary>
public class SyncController : BaseApiController
{
    /// <summary>
    /// Get all entities (template + folder) that changed since the given UTC timestamp.
    /// First call: pass since = "1970-01-01T00:00:00Z" to fetch all.
    /// </summary>
    [HttpGet("changes")]
    [ProducesResponseType(typeof(SyncChangesDto), 200)]
    [ProducesResponseType(StatusCodes.Status400BadRequest)]
    [ProducesResponseType(StatusCodes.Status401Unauthorized)]
    public async Task<IActionResult> GetChanges(
        [FromQuery] string since,
        CancellationToken cancellationToken = default)
    {
        // RoundtripKind keeps a trailing "Z" or offset. A value with neither is read as
        // Unspecified, and ToUniversalTime then treats it as server local time.
        if (string.IsNullOrWhiteSpace(since) ||
            !DateTime.TryParse(since, null, System.Globalization.DateTimeStyles.RoundtripKind, out var sinceUtc))
            return BadRequest("Invalid 'since' parameter, expected ISO 8601 UTC datetime");

        // The user comes from the caller's identity, so one user can never sync another user's
        // changes.
        var result = await Mediator.Send(
            new GetSyncChangesQuery(CurrentUserId, sinceUtc.ToUniversalTime()),
            cancellationToken);
        return Ok(result);
    }
}
