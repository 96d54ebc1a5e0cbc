using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using MeldaRo.Application.Common.Interfaces;

namespace MeldaRo.Infrastructure.Services;

/// <summary>
/// Runs the auto-backup that the backup settings describe: while backups are enabled (offline
/// mode) and AutoBackupEnabled is on, one CreateBackupNow every IntervalHours.
/// </summary>
public sealed class AutoBackupService : BackgroundService
{
    private readonly IBackupManager _backupManager;
    private readonly IBackupSettingsService _settings;
    private readonly ILogger<AutoBackupService> _logger;

    public AutoBackupService(IBackupManager backupManager, IBackupSettingsService settings, ILogger<AutoBackupService> logger)
    {
        _backupManager = backupManager;
        _settings = settings;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        if (!_backupManager.IsEnabled) return;
        while (!stoppingToken.IsCancellationRequested)
        {
            // The interval is read again each round, so a changed setting applies from the next one.
            await Task.Delay(TimeSpan.FromHours(Math.Max(1, _settings.GetSettings().IntervalHours)), stoppingToken);
            if (!_settings.GetSettings().AutoBackupEnabled) continue;
            try
            {
                _backupManager.CreateBackupNow();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Auto-backup failed");
            }
        }
    }
}
