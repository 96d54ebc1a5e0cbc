/*
 * Reads and updates the storage limits: maximum upload size, maximum zip size and maximum zip
 * entry count. GET returns the service's current values as they stand. PUT requires the Admin
 * role, checks each value against an inclusive range, and stores all three through the service. It
 * then reads the settings back rather than echoing the request.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using MeldaRo.Domain.Interfaces.Services;

namespace MeldaRo.API.Controllers
{
    [Route("api/settings")]
    public class SettingsController : BaseApiController
    {
        private readonly IStorageSettingsService _storageSettings;

        public SettingsController(IStorageSettingsService storageSettings)
        {
            _storageSettings = storageSettings;
        }

        [HttpGet("storage")]
        [ProducesResponseType(typeof(StorageSettingsDto), 200)]
        public IActionResult GetStorageSettings()
        {
            var s = _storageSettings.GetCurrent();
            return Ok(new StorageSettingsDto(
                s.MaxUploadSizeBytes,
                s.MaxZipSizeBytes,
                s.MaxZipEntries));
        }

        [HttpPut("storage")]
        [Authorize(Roles = "Admin")]
        [ProducesResponseType(typeof(StorageSettingsDto), 200)]
        [ProducesResponseType(400)]
        [ProducesResponseType(403)]
        public async Task<IActionResult> UpdateStorageSettings([FromBody] UpdateStorageSettingsDto dto)
        {
            // The bounds are inclusive, 1 MB (1048576) to 500 MB (524288000). For example, 1048576
            // is accepted and 1048575 returns 400.
            if (dto.MaxUploadSizeBytes < 1048576 || dto.MaxUploadSizeBytes > 524288000)
                return BadRequest("MaxUploadSizeBytes phải từ 1 MB đến 500 MB.");

            // The upper bound 2147483648 (2 GB) is one more than int.MaxValue, which is why these
            // sizes are long.
            if (dto.MaxZipSizeBytes < 1048576 || dto.MaxZipSizeBytes > 2147483648)
                return BadRequest("MaxZipSizeBytes phải từ 1 MB đến 2 GB.");

            // Range checks run in order, so only the first failing field is reported.
            if (dto.MaxZipEntries < 1 || dto.MaxZipEntries > 10000)
                return BadRequest("MaxZipEntries phải từ 1 đến 10.000.");

            await _storageSettings.UpdateAsync(
                dto.MaxUploadSizeBytes,
                dto.MaxZipSizeBytes,
                dto.MaxZipEntries);

            // Reads the values back after the update, so the response shows what the service now
            // holds rather than the request body.
            var updated = _storageSettings.GetCurrent();
            return Ok(new StorageSettingsDto(
                updated.MaxUploadSizeBytes,
                updated.MaxZipSizeBytes,
                updated.MaxZipEntries));
        }
    }

    public record StorageSettingsDto(
        long MaxUploadSizeBytes,
        long MaxZipSizeBytes,
        int MaxZipEntries);

    public record UpdateStorageSettingsDto(
        long MaxUploadSizeBytes,
        long MaxZipSizeBytes,
        int MaxZipEntries);
}
