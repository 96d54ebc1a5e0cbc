using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using MeldaRo.Application.Common.Interfaces;

namespace MeldaRo.Infrastructure.Services;

/// <summary>
/// Runs the auto-backup that the backup settings describe: while backups are enabled (offline
/// mode) and AutoBackupEnabled is on, one CreateBackupNow IntervalHours after the newest backup.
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
            // The next backup falls due IntervalHours after the newest one, at once when there is
            // none; settings and backups are read again every minute, so a change applies at once.
            try
            {
                var settings = _settings.GetSettings();
                var newest = _backupManager.ListBackups().Select(b => b.CreatedAt).DefaultIfEmpty(DateTime.MinValue).Max();
                if (settings.AutoBackupEnabled && DateTime.Now >= newest.AddHours(Math.Max(1, settings.IntervalHours)))
                    _backupManager.CreateBackupNow();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Auto-backup failed");
            }
            await Task.Delay(TimeSpan.FromMinutes(1), stoppingToken);
        }
    }
}
