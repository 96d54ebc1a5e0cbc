using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using MeldaRo.Application.Common.Interfaces;

namespace MeldaRo.Infrastructure.Services;

/// <summary>
/// Backup settings kept as {data dir}/backup-settings.json; the defaults of
/// <see cref="BackupSettings"/> hold while the file is missing or unreadable.
/// </summary>
public sealed class BackupSettingsService : IBackupSettingsService
{
    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };
    private readonly object _lock = new();
    private readonly string _dataDir;
    private readonly string _path;
    private readonly ILogger<BackupSettingsService> _logger;
    private BackupSettings _current = new();

    public BackupSettingsService(IConfiguration configuration, ILogger<BackupSettingsService> logger)
    {
        _logger = logger;
        _dataDir = DependencyInjection.ResolveDataDirectory(configuration);
        _path = Path.Combine(_dataDir, "backup-settings.json");
        if (!File.Exists(_path)) return;
        try
        {
            _current = JsonSerializer.Deserialize<BackupSettings>(File.ReadAllText(_path)) ?? _current;
        }
        catch (Exception ex) when (ex is JsonException or IOException)
        {
            _logger.LogWarning(ex, "Failed to load backup settings — using defaults");
        }
    }

    public BackupSettings GetSettings()
    {
        lock (_lock) return _current;
    }

    /// <summary>The interval and the retention are kept at least 1; a blank folder override is none.</summary>
    public void SaveSettings(BackupSettings settings)
    {
        settings.IntervalHours = Math.Max(1, settings.IntervalHours);
        settings.RetentionDays = Math.Max(1, settings.RetentionDays);
        if (string.IsNullOrWhiteSpace(settings.BackupDirectoryOverride)) settings.BackupDirectoryOverride = null;
        lock (_lock)
        {
            Directory.CreateDirectory(_dataDir);
            File.WriteAllText(_path, JsonSerializer.Serialize(settings, JsonOpts));
            _current = settings;
        }
    }

    /// <summary>The default folder (the one BackupManager uses without an override) and Documents.</summary>
    public IReadOnlyList<BackupFolderPreset> GetFolderPresets() =>
    [
        new("default", "Mặc định (thư mục dữ liệu)", Path.Combine(_dataDir, "backups"), true),
        new("documents", "Documents/MeldaRo/backups", Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments, Environment.SpecialFolderOption.DoNotVerify),
            "MeldaRo", "backups"), false),
    ];
}
