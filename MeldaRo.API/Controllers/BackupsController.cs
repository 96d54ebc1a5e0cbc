/*
 * Wraps IBackupManager and IBackupSettingsService as JSON endpoints, turning their results into
 * the record DTOs declared at the end. Manual creation returns 400 when the manager yields no
 * backup, and a delete the manager reports as failed returns 404. Settings writes go through a
 * BackupSettings object and are read back from the service for the response.
 */
using MeldaRo.Application.Common.Interfaces;
using Microsoft.AspNetCore.Mvc;

namespace MeldaRo.API.Controllers;

/// <summary>
/// Backup management endpoints. Only meaningful in local single-user mode
/// (where SQLite data.db is the active store). All endpoints return
/// 404 if <see cref="IBackupManager.IsEnabled"/> is false.
/// </summary>
[Route("api/backups")]
public sealed class BackupsController : BaseApiController
{
    private readonly IBackupManager _backupManager;
    private readonly IBackupSettingsService _settings;

    public BackupsController(
        IBackupManager backupManager,
        IBackupSettingsService settings)
    {
        _backupManager = backupManager;
        _settings = settings;
    }

    /// <summary>List existing backup files.</summary>
    [HttpGet]
    public IActionResult List()
    {
        if (!_backupManager.IsEnabled)
        {
            return NotFound();
        }

        var files = _backupManager.ListBackups()
            .Select(b => new BackupDto(b.Filename, b.SizeBytes, b.CreatedAt))
            .ToList();

        // The active backup directory is returned with the list, so the client can show where the
        // files live.
        return Ok(new BackupListDto(files, _backupManager.BackupDirectory));
    }

    /// <summary>Force an immediate backup (independent of auto-backup interval).</summary>
    [HttpPost("create-now")]
    public IActionResult CreateNow()
    {
        if (!_backupManager.IsEnabled)
        {
            return NotFound();
        }

        // A null result means no backup was produced, which the error message attributes to
        // data.db being missing or locked.
        var result = _backupManager.CreateBackupNow();
        if (result is null)
        {
            return BadRequest(new { error = "Không thể tạo backup — data.db không tồn tại hoặc đang bị khóa." });
        }

        return Ok(new BackupDto(result.Filename, result.SizeBytes, result.CreatedAt));
    }

    /// <summary>Delete a single backup file by filename.</summary>
    [HttpDelete("{filename}")]
    public IActionResult Delete(string filename)
    {
        if (!_backupManager.IsEnabled)
        {
            return NotFound();
        }

        // The filename comes straight from the route, and any false from the manager (missing or
        // rejected name) is reported as 404.
        var deleted = _backupManager.DeleteBackup(filename);
        if (!deleted)
        {
            return NotFound(new { error = "File backup không tồn tại hoặc tên không hợp lệ." });
        }

        return NoContent();
    }

    /// <summary>Read persisted backup settings.</summary>
    [HttpGet("settings")]
    public IActionResult GetSettings()
    {
        if (!_backupManager.IsEnabled)
        {
            return NotFound();
        }

        var settings = _settings.GetSettings();
        return Ok(ToDto(settings));
    }

    /// <summary>Persist backup settings.</summary>
    [HttpPut("settings")]
    public IActionResult UpdateSettings([FromBody] BackupSettingsDto dto)
    {
        if (!_backupManager.IsEnabled)
        {
            return NotFound();
        }

        // Every field is copied from the request as sent, so omitted values take their defaults
        // rather than keeping stored ones.
        var settings = new BackupSettings
        {
            AutoBackupEnabled = dto.AutoBackupEnabled,
            IntervalHours = dto.IntervalHours,
            RetentionDays = dto.RetentionDays,
            CompressionEnabled = dto.CompressionEnabled,
            BackupDirectoryOverride = dto.BackupDirectoryOverride,
        };

        _settings.SaveSettings(settings);
        // The response is read back through GetSettings after saving rather than echoed from the
        // request.
        return Ok(ToDto(_settings.GetSettings()));
    }

    /// <summary>
    /// Return suggested folder presets the user can pick from
    /// instead of typing a path manually.
    /// </summary>
    [HttpGet("folder-presets")]
    public IActionResult GetFolderPresets()
    {
        if (!_backupManager.IsEnabled)
        {
            return NotFound();
        }

        var presets = _settings.GetFolderPresets()
            .Select(p => new BackupFolderPresetDto(p.Id, p.Label, p.Path, p.IsDefault))
            .ToList();

        return Ok(presets);
    }

    /// <summary>Return info about legacy backups, if any remain.</summary>
    [HttpGet("legacy")]
    public IActionResult GetLegacy()
    {
        if (!_backupManager.IsEnabled)
        {
            return NotFound();
        }

        var info = _backupManager.GetLegacyBackups();
        if (info is null)
        {
            // When no legacy backups remain, a null path with zero counts keeps the response shape
            // the same as the populated case.
            return Ok(new LegacyBackupsDto(null, 0, 0));
        }

        return Ok(new LegacyBackupsDto(info.SourcePath, info.FileCount, info.TotalSizeBytes));
    }

    /// <summary>Move all legacy backups into the active directory.</summary>
    [HttpPost("migrate-legacy")]
    public IActionResult MigrateLegacy()
    {
        if (!_backupManager.IsEnabled)
        {
            return NotFound();
        }

        var moved = _backupManager.MigrateLegacyBackups();
        // The value from MigrateLegacyBackups is returned under the key "moved".
        return Ok(new { moved });
    }

    /// <summary>
    /// Arguments are positional, so their order must match the parameters of BackupSettingsDto.
    /// </summary>
    private static BackupSettingsDto ToDto(BackupSettings s) => new(
        s.AutoBackupEnabled,
        s.IntervalHours,
        s.RetentionDays,
        s.CompressionEnabled,
        s.BackupDirectoryOverride);
}

public sealed record BackupDto(string Filename, long SizeBytes, DateTime CreatedAt);

public sealed record BackupListDto(IReadOnlyList<BackupDto> Items, string Directory);

/// <summary>
/// Its fields mirror BackupSettings one to one, and UpdateSettings copies them in both directions.
/// </summary>
public sealed record BackupSettingsDto(
    bool AutoBackupEnabled,
    int IntervalHours,
    int RetentionDays,
    bool CompressionEnabled,
    string? BackupDirectoryOverride);
